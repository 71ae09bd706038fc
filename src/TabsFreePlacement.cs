/*
 * Hooks unit placement so units placed in the air in sandbox mode stay frozen. A postfix on the
 * brush's Update passes it to AirPlacement.Tick, a postfix on Place tags the placed unit with
 * AirHeld while AirPlacement.SpawningAirborne is set, and a prefix on Unit.UnfreezeBody skips the
 * original for tagged units. Tagging and skipping both require ModeGate.Sandbox and an enabled
 * Plugin.FreezeFloating.
 */
using BepInEx;
using HarmonyLib;
using InControl;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsFreePlacement
{
    // =====================================================================
    // Harmony Patches
    // =====================================================================

    [HarmonyPatch(typeof(UnitPlacementBrush), "Update")]
    internal static class Patch_BrushUpdate
    {
        /// <summary>
        /// Runs after every brush Update, with no mode or setting check here.
        /// </summary>
        private static void Postfix(UnitPlacementBrush __instance) { AirPlacement.Tick(__instance); }
    }

    // Tag a unit placed in the air with AirHeld so its body stays frozen.
    [HarmonyPatch(typeof(BrushBehaviourBase), "Place")]
    internal static class Patch_Place
    {
        private static void Postfix(Unit __result)
        {
            if (!ModeGate.Sandbox) return;
            if (!AirPlacement.SpawningAirborne) return;
            if (__result == null) return;
            // With the setting missing or off, the unit gets no tag, so UnfreezeBody later runs
            // normally for it.
            if (Plugin.FreezeFloating == null || !Plugin.FreezeFloating.Value) return;
            try
            {
                __result.gameObject.AddComponent<AirHeld>();
                Diag.Write("[悬空] 已标记悬空兵种 " + __result.gameObject.name);
            }
            catch { }
        }
    }

    // While AirHeld is present, skip Unit.UnfreezeBody so the air-spawned
    // unit is not unfrozen.
    [HarmonyPatch(typeof(Unit), "UnfreezeBody")]
    internal static class Patch_UnfreezeBody
    {
        /// <summary>
        /// Returning false makes Harmony skip the original UnfreezeBody; an exception falls through
        /// to true, so the original still runs.
        /// </summary>
        private static bool Prefix(Unit __instance)
        {
            if (!ModeGate.Sandbox) return true;
            if (Plugin.FreezeFloating == null || !Plugin.FreezeFloating.Value) return true;
            try
            {
                if (__instance != null && __instance.GetComponent<AirHeld>() != null)
                    return false;
            }
            catch { }
            return true;
        }
    }
}
