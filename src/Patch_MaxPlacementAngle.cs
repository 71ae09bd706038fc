/*
 * Harmony postfix on PlacementCursor's maximum placement angle: in sandbox with TerrainUnlock on
 * it returns 180 degrees, so surfaces of any tilt are accepted.
 */
using HarmonyLib;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(PlacementCursor), "get_MaxPlacementAngleEuler")]
    internal static class Patch_MaxPlacementAngle
    {
        private static void Postfix(ref float __result)
        {
            if (ModeGate.Sandbox && Plugin.TerrainUnlock != null && Plugin.TerrainUnlock.Value)
            {
                __result = 180f;
            }
        }
    }
}
