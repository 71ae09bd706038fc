/*
 * Harmony prefix cancelling BrushBehaviourBase.PrimaryActionOnObject in sandbox while over a
 * panel, in air mode, or, outside line editing, under any axis lock or when
 * AirPlacement.ConsumeClick returns false.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;

namespace TabsFreePlacement
{
    [HarmonyPatch(typeof(BrushBehaviourBase), "PrimaryActionOnObject")]
    internal static class Patch_PrimaryActionOnObject
    {
        private static bool Prefix()
        {
            if (!ModeGate.Sandbox)
            {
                return true;
            }
            if (Plugin.MouseOverPanel || Plugin.AirMode || (AxisLock.Any() && !SceneSettings.IsEditingLine) || (!SceneSettings.IsEditingLine && !AirPlacement.ConsumeClick()))
            {
                return false;
            }
            return true;
        }
    }
}
