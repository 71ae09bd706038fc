/*
 * Harmony postfix on PlacementCursor's primary action mask: in sandbox it ORs in
 * GhostSolid.ExtraMask, so those layers also take primary actions; a zero mask leaves the result
 * unchanged.
 */
using HarmonyLib;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(PlacementCursor), "get_PrimaryActionMask")]
    internal static class Patch_PrimaryMask
    {
        private static void Postfix(ref LayerMask __result)
        {
            if (!ModeGate.Sandbox)
            {
                return;
            }
            int extraMask = GhostSolid.ExtraMask;
            if (extraMask != 0)
            {
                __result = new LayerMask
                {
                    value = __result.value | extraMask
                };
            }
        }
    }
}
