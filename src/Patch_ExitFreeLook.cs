/*
 * Harmony postfix: after SandboxPlacementCamera.ExitFreeLook runs, calls GhostSolid.SolidifyNow
 * with forceVisual set.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(SandboxPlacementCamera), "ExitFreeLook")]
    internal static class Patch_ExitFreeLook
    {
        private static void Postfix()
        {
            GhostSolid.SolidifyNow(forceVisual: true);
        }
    }
}
