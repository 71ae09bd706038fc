/*
 * Harmony postfix on PlacementCursor's invalid placement mask: in sandbox with TerrainUnlock on,
 * the mask becomes 0, so no layer makes placement invalid.
 */
using HarmonyLib;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(PlacementCursor), "get_InvalidUnitPlacementMask")]
    internal static class Patch_InvalidMask
    {
        private static void Postfix(ref LayerMask __result)
        {
            if (ModeGate.Sandbox && Plugin.TerrainUnlock != null && Plugin.TerrainUnlock.Value)
            {
                __result = 0;
            }
        }
    }
}
