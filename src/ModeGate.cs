/*
 * Tracks whether the game is in sandbox mode and in its placement phase, for the patches and guide
 * that check Sandbox. Poll finds the SandboxPlacementCamera, reads its current game mode by
 * reflection, and passes the results to Set, which updates the public fields and logs only on
 * change. Reflection lookups are cached after first use.
 */
using System;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    internal static class ModeGate
    {
        internal static bool Sandbox;

        internal static bool PlacementState;

        internal static string GameModeName = "";

        private static SandboxPlacementCamera _cam;

        private static float _nextFind;

        private static FieldInfo _fCamMode;

        private static PropertyInfo _pGameStateManager;

        private static PropertyInfo _pGameState;

        private static bool _refsDone;

        private static void ResolveRefs()
        {
            if (_refsDone)
            {
                return;
            }
            // The flag is set before the lookup, so a failed lookup is not retried.
            _refsDone = true;
            try
            {
                _fCamMode = typeof(SandboxPlacementCamera).GetField("m_currentGameMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception ex)
            {
                Diag.Write("[模式] 反射失败: " + ex.Message);
            }
        }

        internal static void Poll()
        {
            try
            {
                ResolveRefs();
                float unscaledTime = Time.unscaledTime;
                // Unity's null check also catches a destroyed camera; searches are throttled to
                // once per 0.25 s of unscaled time, and sandbox and placement read false until one
                // is found.
                if (_cam == null)
                {
                    if (unscaledTime < _nextFind)
                    {
                        // While throttled, the last mode name is kept.
                        Set(false, false, GameModeName);
                        return;
                    }
                    _nextFind = unscaledTime + 0.25f;
                    _cam = UnityEngine.Object.FindObjectOfType(typeof(SandboxPlacementCamera)) as SandboxPlacementCamera;
                    if (_cam == null)
                    {
                        Set(false, false, "");
                        return;
                    }
                }
                string modeName = "";
                // Placement defaults to true when the mode or its state manager cannot be read.
                bool state = true;
                try
                {
                    object mode = _fCamMode == null ? null : _fCamMode.GetValue(_cam);
                    if (mode != null)
                    {
                        modeName = mode.GetType().Name;
                        if (_pGameStateManager == null)
                        {
                            _pGameStateManager = mode.GetType().GetProperty("GameStateManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        }
                        object stateManager = _pGameStateManager == null ? null : _pGameStateManager.GetValue(mode, null);
                        if (stateManager != null)
                        {
                            if (_pGameState == null)
                            {
                                _pGameState = stateManager.GetType().GetProperty("GameState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            }
                            object gameState = _pGameState == null ? null : _pGameState.GetValue(stateManager, null);
                            // Only a game state whose text equals PlacementState, ignoring case,
                            // counts as the placement phase.
                            state = gameState != null && string.Equals(gameState.ToString(), "PlacementState", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                catch { }
                // Sandbox holds when the mode's type name contains Sandbox in any case.
                Set(Has(modeName, "Sandbox"), state, modeName);
            }
            catch { }
        }

        private static bool Has(string s, string part)
        {
            return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Updates the fields and writes a log line only when one of the three values differs; a
        /// null mode is stored as an empty string.
        /// </summary>
        private static void Set(bool sandbox, bool placement, string mode)
        {
            string text = mode ?? "";
            if (Sandbox == sandbox && PlacementState == placement && GameModeName == text)
            {
                return;
            }
            Sandbox = sandbox;
            PlacementState = placement;
            GameModeName = text;
            Diag.Write("[模式] 沙盒=" + sandbox + " 放置阶段=" + placement + "  GameMode=" + (text.Length == 0 ? "-" : text));
        }
    }
}
