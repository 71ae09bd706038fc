/*
 * Harmony prefix that skips the original method whenever GhostSolid.BeforeTransparent returns
 * true.
 */
using HarmonyLib;
using Landfall.TABS.UnitPlacement;

namespace TabsFreePlacement
{
    internal static class Patch_GhostTransparent
    {
        private static bool Prefix()
        {
            return !GhostSolid.BeforeTransparent();
        }
    }
}
