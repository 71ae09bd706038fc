/*
 * Harmony postfix: once SandboxPlacementCamera.Start runs, calls GhostSolid.SolidifyNow with
 * forceVisual set.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(SandboxPlacementCamera), "Start")]
    internal static class Patch_SandboxCamStart
    {
        private static void Postfix()
        {
            GhostSolid.SolidifyNow(forceVisual: true);
        }
    }
}
