using System;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    /// <summary>
    /// Polled state that the patches read before changing placement rules. Every failure is
    /// swallowed, so a poll never throws.
    /// </summary>
    internal static class ModeGate
    {
        internal static bool Sandbox;

        internal static bool PlacementState;

        internal static string GameModeName = "";

        private static SandboxPlacementCamera _cam;

        private static float _nextFind;

        private static FieldInfo _fCamMode;

        private static PropertyInfo _pGameModeManager;

        private static PropertyInfo _pGameState;

        private static bool _refsDone;

        /// <summary>
        /// The flag is set before the lookup, so a failed lookup is logged once and not retried on
        /// every poll.
        /// </summary>
        private static void ResolveRefs()
        {
            if (_refsDone)
            {
                return;
            }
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
                if (_cam == null)
                {
                    // While no camera exists, the search runs at most every 0.25 s of unscaled
                    // time, so a paused game still searches. Between searches the flags read false
                    // but the last mode name is kept.
                    if (unscaledTime < _nextFind)
                    {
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
                // Defaults to true: if the mode object or its GameStateManager is null, the
                // placement phase is assumed. A null GameState yields false.
                bool state = true;
                try
                {
                    object obj = ((_fCamMode == null) ? null : _fCamMode.GetValue(_cam));
                    if (obj != null)
                    {
                        modeName = obj.GetType().Name;
                        // Cached from the first mode object seen and reused for later ones.
                        if (_pGameModeManager == null)
                        {
                            _pGameModeManager = obj.GetType().GetProperty("GameStateManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        }
                        object obj2 = ((_pGameModeManager == null) ? null : _pGameModeManager.GetValue(obj, null));
                        if (obj2 != null)
                        {
                            if (_pGameState == null)
                            {
                                _pGameState = obj2.GetType().GetProperty("GameState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            }
                            object obj3 = ((_pGameState == null) ? null : _pGameState.GetValue(obj2, null));
                            // Compares the state's text name, ignoring case.
                            state = obj3 != null && string.Equals(obj3.ToString(), "PlacementState", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                catch { }
                // Sandbox is true only when the mode's type name contains "Sandbox", in any case.
                Set(Has(modeName, "Sandbox"), state, modeName);
            }
            catch { }
        }

        private static bool Has(string s, string part)
        {
            return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Set(bool sandbox, bool placement, string mode)
        {
            string text = mode ?? "";
            // Logs only on change, so polling every frame doesn't flood the log.
            if (Sandbox == sandbox && PlacementState == placement && GameModeName == text)
            {
                return;
            }
            Sandbox = sandbox;
            PlacementState = placement;
            GameModeName = text;
            Diag.Write("[模式] 沙盒=" + sandbox + " 放置阶段=" + placement + "  GameMode=" + ((text.Length == 0) ? "-" : text));
        }
    }
}
