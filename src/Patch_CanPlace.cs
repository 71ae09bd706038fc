/*
 * Harmony prefix on BrushBehaviourBase.CanPlace that decides placement itself in sandbox mode;
 * returning true runs the original check, false skips it and uses __result.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(BrushBehaviourBase), "CanPlace")]
    internal static class Patch_CanPlace
    {
        private static bool Prefix(ref bool __result, UnitBlueprint unitToSpawn, Team team, ref Vector3 position, Quaternion rotation, bool forMartianPlayer)
        {
            if (!ModeGate.Sandbox)
            {
                return true;
            }
            // Placement is refused while Plugin.MouseOverPanel is set.
            if (Plugin.MouseOverPanel)
            {
                __result = false;
                return false;
            }
            // With overlap allowed, stack mode accepts every spot; otherwise only an occupied
            // footprint, tested at the ground point for air placement, refuses it. With overlap
            // off, the original check runs.
            if (Plugin.AllowOverlap != null && Plugin.AllowOverlap.Value)
            {
                if (Plugin.StackMode)
                {
                    __result = true;
                    return false;
                }
                Vector3 groundPoint = position;
                if (AirPlacement.InAir && AirPlacement.HasGroundPoint)
                {
                    groundPoint = AirPlacement.GroundPoint;
                }
                Vector3 squareSize = AirPlacement.GetSquareSize(unitToSpawn);
                if (AirPlacement.SpotOccupied(groundPoint, squareSize, rotation))
                {
                    __result = false;
                    return false;
                }
                __result = true;
                return false;
            }
            return true;
        }
    }
}
