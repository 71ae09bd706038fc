/*
 * Extends the game's unit placement so a unit can be put wherever the view ray points, including
 * in the air at an adjustable height above a reference plane. Tick takes a UnitPlacementBrush and
 * reads its private fields through reflection cached by Refresh. It casts the camera ray for
 * ground, preferring a point below water and falling back to a wider layer mask, then derives the
 * cursor point and passes it through AxisLock. It moves the brush's cursor, asks CanPlace, and
 * places the unit itself when ConsumeClick allows a click. KeysTick handles the height and
 * axis-lock keys. The public static fields expose the latest cursor, ground and guide state, and
 * Tick clears most of them at the start of each call.
 */
using System;
using System.Reflection;
using InControl;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS_Input;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsFreePlacement
{
    /// <summary>
    /// All state is static, so there is one shared placement state per process, and Tick's results
    /// from the last frame are what KeysTick, ConsumeClick and SpotOccupied read.
    /// </summary>
    internal static class AirPlacement
    {
        /// <summary>
        /// Tick sets this to false first and sets it to true only when air mode is active and a
        /// cursor point was produced.
        /// </summary>
        internal static bool InAir;
        /// <summary>
        /// Becomes true once the brush, cursor, camera and line-editing checks pass. This happens
        /// before the allowPlacement, pointer-over-UI and panel checks, so it can be true on a
        /// frame that places nothing.
        /// </summary>
        internal static bool PlacementActive;
        /// <summary>
        /// True only for the duration of the PlaceUnit call inside Tick. A finally block resets it
        /// even if PlaceUnit throws.
        /// </summary>
        internal static bool SpawningAirborne;
        /// <summary>
        /// HasRaw and LastRaw hold the last cursor position before axis locks were applied. They
        /// persist across frames and serve both as the input to the lock keys and as the fallback
        /// when the locked position is not finite.
        /// </summary>
        internal static bool HasRaw;
        internal static Vector3 LastRaw;
        /// <summary>
        /// CursorPoint holds the position after AxisLock.Apply. ConsumeClick reads it for the
        /// occupancy check.
        /// </summary>
        internal static bool HasCursorPoint;
        internal static Vector3 CursorPoint;
        /// <summary>
        /// GroundPoint is the point straight below the air cursor. Tick clears HasGroundPoint on
        /// each call, and only air mode sets it.
        /// </summary>
        internal static bool HasGroundPoint;
        internal static Vector3 GroundPoint;
        /// <summary>
        /// GuideBaseY is the plane height before the height offset is added. It falls back to the
        /// ground under the air cursor when the downward cast finds nothing.
        /// </summary>
        internal static bool HasGuideBaseY;
        internal static float GuideBaseY;
        internal static bool GuideActive;
        /// <summary>
        /// _groundY keeps the last ground-hit height across frames that miss. _heightOffset is
        /// always kept within -500 to 50000.
        /// </summary>
        private static float _groundY; private static bool _hasGroundY; private static float _heightOffset;
        /// <summary>
        /// _placeErrors caps PlaceUnit failure logs at five.
        /// </summary>
        private static bool _loggedFirst; private static int _placeErrors;
        /// <summary>
        /// _fPosRoot and _fCursorRenderer are looked up lazily on PlacementCursor. The others are
        /// filled by Refresh from UnitPlacementBrush.
        /// </summary>
        private static FieldInfo _fShould, _fCursor, _fBrush, _fCam, _fSeq, _fCtl, _fAllow, _fTeam, _fPosRoot, _fCursorRenderer;
        /// <summary>
        /// Requires six fields. _fCtl and _fTeam are optional: Tick null-checks _fCtl and wraps the
        /// _fTeam write in try.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Holds the active scene name so that a scene change clears all axis locks once.
        /// </summary>
        private static float _lastAirLog; private static string _lastScene;

        /// <summary>
        /// Each lock key toggles its axis using the current raw cursor position, and the log prints
        /// that component as the locked value. The keys are read in X, Z, Y order. Only the X key
        /// is null-checked up front, and any exception is swallowed.
        /// </summary>
        internal static void HandleLockKeys(Vector3 raw)
        {
            try
            {
                if (Plugin.KeyLockX == null) return;
                if (Input.GetKeyDown(Plugin.KeyLockX.Value)) { AxisLock.Toggle(0, raw); Diag.Write("[锁定] X " + (AxisLock.OnX ? "= " + raw.x.ToString("F2") : "解除")); }
                if (Input.GetKeyDown(Plugin.KeyLockZ.Value)) { AxisLock.Toggle(2, raw); Diag.Write("[锁定] Z " + (AxisLock.OnZ ? "= " + raw.z.ToString("F2") : "解除")); }
                if (Input.GetKeyDown(Plugin.KeyLockY.Value)) { AxisLock.Toggle(1, raw); Diag.Write("[锁定] Y " + (AxisLock.OnY ? "= " + raw.y.ToString("F2") : "解除")); }
                // The clear key is optional: when it is unset or None, the method returns.
                if (Plugin.KeyClearLocks == null || Plugin.KeyClearLocks.Value == KeyCode.None) return;
                if (Input.GetKeyDown(Plugin.KeyClearLocks.Value)) { AxisLock.Clear(); Diag.Write("[锁定] 已清除全部轴锁定"); }
            }
            catch { }
        }

        /// <summary>
        /// A lookup exception sets _ready to false, and Tick calls this again on its next call
        /// whenever _ready is false.
        /// </summary>
        internal static void Refresh()
        {
            try
            {
                Type t = typeof(UnitPlacementBrush);
                _fShould = Field(t, "m_shouldUpdate");
                _fCursor = Field(t, "m_cursor");
                _fBrush = Field(t, "m_brushBehaviour");
                _fCam = Field(t, "m_placementCamera");
                _fSeq = Field(t, "m_sequencer");
                _fCtl = Field(t, "m_cursorController");
                _fAllow = Field(t, "allowPlacement");
                _fTeam = Field(t, "m_cursorPositionTeam");
                _ready = _fShould != null && _fCursor != null && _fBrush != null && _fCam != null && _fSeq != null && _fAllow != null;
                Diag.Write("[悬空] 反射字段就绪=" + _ready);
            }
            catch (Exception ex) { _ready = false; Diag.Write("[悬空] 反射失败: " + ex.Message); }
        }

        /// <summary>
        /// Matches instance fields, public or not, and returns null when the name is absent.
        /// </summary>
        private static FieldInfo Field(Type t, string name) { return t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); }

        /// <summary>
        /// Only ever switches the cursor on. It activates the position root, or the cursor object
        /// itself when that field cannot be read, and it enables the renderer if one is found.
        /// </summary>
        static void EnsureCursorVisible(PlacementCursor cursor)
        {
            try
            {
                if (cursor == null) return;
                if (_fPosRoot == null) _fPosRoot = Field(typeof(PlacementCursor), "m_positionRoot");
                Transform root = _fPosRoot == null ? null : _fPosRoot.GetValue(cursor) as Transform;
                GameObject go = root != null ? root.gameObject : cursor.gameObject;
                if (go != null && !go.activeSelf) go.SetActive(true);
                if (_fCursorRenderer == null) _fCursorRenderer = Field(typeof(PlacementCursor), "m_renderer");
                Renderer r = _fCursorRenderer == null ? null : _fCursorRenderer.GetValue(cursor) as Renderer;
                if (r != null && !r.enabled) r.enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// ResetHeight only zeroes the offset. DoResetHeight also resets the height axis lock.
        /// </summary>
        internal static void ResetHeight() { _heightOffset = 0f; }
        internal static void DoResetHeight() { _heightOffset = 0f; AxisLock.ResetHeightAxis(); }
        /// <summary>
        /// Clamps the value, so 60000 becomes 50000 and -900 becomes -500.
        /// </summary>
        internal static void SetHeightOffset(float v) { _heightOffset = Mathf.Clamp(v, -500f, 50000f); AxisLock.ResetHeightAxis(); }
        /// <summary>
        /// Zero and positive values get a "+" sign, so 3 gives "+3.0". Negative values keep their
        /// own minus, so -2.5 gives "-2.5".
        /// </summary>
        internal static string HeightOffsetText() { string sign = _heightOffset >= 0f ? "+" : ""; return sign + _heightOffset.ToString("F1"); }

        /// <summary>
        /// A press time of -1 means no press has been seen. _nextHeightStep is the unscaled time of
        /// the next auto-repeat.
        /// </summary>
        private static float _heightPressTime = -1f, _nextHeightStep = 0f;

        /// <summary>
        /// The height key works only in air mode, and the lock keys need a raw point. When the
        /// first lock turns on, the current ground height is captured as the base Y, or LastRaw.y
        /// if there is none, so the placement plane stays fixed while locked. The flag is dropped
        /// once no lock remains.
        /// </summary>
        internal static void KeysTick()
        {
            try
            {
                if (Plugin.AirMode) UpdateHeightKey();
                if (HasRaw) HandleLockKeys(LastRaw);
                if (AxisLock.Any() && !AxisLock.HasBaseY)
                { float g = _hasGroundY ? _groundY : LastRaw.y; AxisLock.CaptureBase(g); Diag.Write("[锁定] 放置面基准高度已固定为 " + g.ToString("F2")); }
                else if (!AxisLock.Any() && AxisLock.HasBaseY) AxisLock.HasBaseY = false;
            }
            catch { }
        }

        /// <summary>
        /// Acts only on the frame the remove action is pressed, when the option is on and the brush
        /// allows placement. If the secondary-mask ray hits a unit first, the method returns
        /// without removing anything. Otherwise it casts on the cursor's unit mask up to 500 units
        /// and removes the found unit through the brush behaviour.
        /// </summary>
        static void TryRemove(UnitPlacementBrush brush, PlacementCursor cursor, BrushBehaviourBase bb, Ray ray)
        {
            try
            {
                if (Plugin.AllowAirRemove == null || !Plugin.AllowAirRemove.Value) return;
                PlayerActions pa = PlayerActions.Instance;
                if (pa == null || pa.m_removeUnit == null) return;
                if (!pa.m_removeUnit.WasPressed) return;
                if (!(bool)_fAllow.GetValue(brush)) return;
                int secondary = cursor.SecondaryActionMask.value;
                RaycastHit h;
                if (secondary != 0 && Physics.Raycast(ray, out h, 500f, secondary))
                { if (FindUnit(h) != null) return; }
                int mask = cursor.UnitMask.value;
                if (mask == 0) return;
                if (!Physics.Raycast(ray, out h, 500f, mask)) return;
                Unit u = FindUnit(h);
                if (u == null) return;
                bb.RemoveUnit(u, false);
                Diag.Write("[删除] 删除兵种 " + u.gameObject.name + " pos=" + Fmt(u.transform.position));
            }
            catch (Exception ex) { Diag.Write("[删除] 异常: " + ex.Message); }
        }

        /// <summary>
        /// Unscaled time of the last ground diagnostic. It limits logging to one entry every 2
        /// seconds.
        /// </summary>
        static float _lastHitDiag;

        /// <summary>
        /// On a hit, logs the layer, the slope (the angle between the hit normal and up), the point
        /// and the collider name. On a miss, logs the ray direction.
        /// </summary>
        static void DiagGround(Ray ray, bool groundHit, RaycastHit hit, bool viaWide)
        {
            try
            {
                if (Time.unscaledTime - _lastHitDiag < 2f) return;
                _lastHitDiag = Time.unscaledTime;
                if (!groundHit) { Diag.Write("[放置诊断] 地面射线未命中 视线方向=" + ray.direction.ToString("F2")); return; }
                float ang = Vector3.Angle(hit.normal, Vector3.up);
                Diag.Write("[放置诊断] 命中 图层=" + LayerName(hit) + " 法线倾角=" + ang.ToString("F1") + " 点=" + Fmt(hit.point) + (viaWide ? "（广域射线兜底）" : "") + " 部件=" + (hit.collider == null ? "?" : hit.collider.gameObject.name));
            }
            catch { }
        }

        /// <summary>
        /// Same as the full overload, with unlimited distance.
        /// </summary>
        static bool CastGround(Vector3 origin, Vector3 dir, int primary, PlacementCursor cursor, out RaycastHit result, out bool viaWide)
        {
            return CastGround(origin, dir, primary, cursor, out result, out viaWide, float.PositiveInfinity);
        }

        /// <summary>
        /// First takes the nearest hit on the primary mask, logging with a throttle when only water
        /// was found. If that misses, it retries with WideMask and sets viaWide on success, logging
        /// at most every 3 seconds.
        /// </summary>
        static bool CastGround(Vector3 origin, Vector3 dir, int primary, PlacementCursor cursor, out RaycastHit result, out bool viaWide, float maxDist)
        {
            result = default(RaycastHit);
            viaWide = false;
            bool onWater;
            if (TryNearest(origin, dir, primary, maxDist, out result, out onWater))
            {
                if (onWater) LogWaterOnly(result);
                return true;
            }
            int wide = WideMask(cursor, primary);
            // An empty wide mask means nothing else can be hit.
            if (wide == 0) return false;
            if (TryNearest(origin, dir, wide, maxDist, out result, out onWater))
            {
                viaWide = true;
                if (Time.unscaledTime - _lastAnyLog > 3f)
                {
                    _lastAnyLog = Time.unscaledTime;
                    Diag.Write("[任意地点] 原版射线打不到，已用广域射线接手 图层=" + LayerName(result) + " 点=" + Fmt(result.point) + " 部件=" + (result.collider == null ? "?" : result.collider.gameObject.name));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throttle time for the wide-fallback log.
        /// </summary>
        static float _lastAnyLog;

        /// <summary>
        /// Logs at most once per 5 seconds.
        /// </summary>
        static void LogWaterOnly(RaycastHit h)
        {
            if (Time.unscaledTime - _lastWaterOnlyLog < 5f) return;
            _lastWaterOnlyLog = Time.unscaledTime;
            Diag.Write("[任意地点] 水下没有碰撞体，本次按原版落在水面上 点=" + Fmt(h.point));
        }

        /// <summary>
        /// Earliest unscaled time at which ConsumeClick lets the next placement through.
        /// </summary>
        static float _nextPlaceTime;

        /// <summary>
        /// A shared buffer of 64 hits. Hits beyond 64 are not returned by RaycastNonAlloc, and
        /// non-finite distances are treated as unlimited.
        /// </summary>
        static RaycastHit[] _probeBuf = new RaycastHit[64];

        /// <summary>
        /// Collects every non-trigger hit and returns the nearest non-water one. Water is returned,
        /// with onWater set, only when nothing else was hit. For example, water at 10 and seabed at
        /// 14 gives the seabed, while water alone at 10 gives the water.
        /// </summary>
        static bool TryNearest(Vector3 origin, Vector3 dir, int mask, float maxDist, out RaycastHit best, out bool onWater)
        {
            best = default(RaycastHit);
            onWater = false;
            if (mask == 0) return false;
            try
            {
                if (_probeBuf == null || _probeBuf.Length < 64) _probeBuf = new RaycastHit[64];
                // A zero or negative limit means no limit.
                if (maxDist <= 0f) maxDist = float.PositiveInfinity;
                int n = Physics.RaycastNonAlloc(origin, dir, _probeBuf, maxDist, mask, QueryTriggerInteraction.Ignore);
                if (n < 0) n = 0;
                if (n > _probeBuf.Length) n = _probeBuf.Length;
                float bestDist = float.MaxValue;
                float waterDist = float.MaxValue;
                RaycastHit waterHit = default(RaycastHit);
                bool found = false;
                bool waterFound = false;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = _probeBuf[i];
                    if (h.collider == null) continue;
                    // Ignores hits closer than 0.02 to the origin, so downward probes do not
                    // return the surface they start on.
                    if (h.distance < 0.02f) continue;
                    if (IsWater(h.collider))
                    {
                        if (h.distance < waterDist) { waterDist = h.distance; waterHit = h; waterFound = true; }
                        continue;
                    }
                    if (h.distance < bestDist) { bestDist = h.distance; best = h; found = true; }
                }
                if (found)
                {
                    // Logs the water skip only for the first five occurrences.
                    if (waterFound && _waterSkips < 5)
                    {
                        _waterSkips++;
                        Diag.Write("[任意地点] 已跳过水面、落到水底 水点距离=" + waterDist.ToString("F2") + " 水底图层=" + LayerName(best) + " 点=" + Fmt(best.point));
                    }
                    return true;
                }
                if (waterFound) { best = waterHit; onWater = true; return true; }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts from all layers and removes the cursor's unit layers and layers 2 and 5. It then
        /// ORs the primary bits back, so primary layers are always included. If the cursor cannot
        /// be read, the result is just primary.
        /// </summary>
        static int WideMask(PlacementCursor cursor, int primary)
        {
            int wide = primary;
            try
            {
                int unit = 0;
                try { unit = cursor.UnitMask.value; } catch { }
                wide = -1;
                if (unit != 0) wide &= ~unit;
                wide &= ~(1 << 2);
                wide &= ~(1 << 5);
                wide |= primary;
            }
            catch { wide = primary; }
            return wide;
        }

        /// <summary>
        /// Returns the layer's name, or a label built from the layer index when the layer is
        /// unnamed.
        /// </summary>
        static string LayerName(RaycastHit h)
        {
            try
            {
                if (h.collider == null) return "?";
                int l = h.collider.gameObject.layer;
                string n = LayerMask.LayerToName(l);
                return string.IsNullOrEmpty(n) ? "图层" + l : n;
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Counts water-skip log lines, capped at five.
        /// </summary>
        static int _waterSkips;
        static float _lastWaterOnlyLog;

        /// <summary>
        /// A case-insensitive substring match, checked on the layer name first and then on the
        /// collider's object name. Any exception counts as not water.
        /// </summary>
        static bool IsWater(Collider c)
        {
            try
            {
                if (c == null) return false;
                int layer = c.gameObject.layer;
                string lname = LayerMask.LayerToName(layer);
                if (!string.IsNullOrEmpty(lname))
                {
                    lname = lname.ToLowerInvariant();
                    if (lname.Contains("water") || lname.Contains("river") || lname.Contains("ocean") || lname.Contains("sea") || lname.Contains("lake")) return true;
                }
                string gname = c.gameObject.name.ToLowerInvariant();
                return gname.Contains("water") || gname.Contains("river") || gname.Contains("ocean") || gname.Contains("sea") || gname.Contains("lake") || gname.Contains("水面");
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks the hierarchy root first and then the nearest parent with a Unit component.
        /// </summary>
        static Unit FindUnit(RaycastHit h)
        {
            try
            {
                if (h.collider == null) return null;
                Transform root = h.collider.transform.root;
                Unit u = root.GetComponent<Unit>();
                if (u == null) u = h.collider.GetComponentInParent<Unit>();
                return u;
            }
            catch { return null; }
        }

        /// <summary>
        /// Ctrl plus the key resets the height and does nothing else. Shift reverses the direction.
        /// A press steps once and schedules the repeat after the hold delay (at least 0.05, default
        /// 0.25). While the key stays held, it steps every repeat interval (at least 0.03, default
        /// 0.05). For example, with step 0.5 and the defaults, a press at t=0 gives +0.5, then
        /// repeats run from t≥0.25.
        /// </summary>
        private static void UpdateHeightKey()
        {
            try
            {
                if (Plugin.KeyHeight == null) return;
                KeyCode k = Plugin.KeyHeight.Value;
                if (k == KeyCode.None) return;
                bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                if (ctrl)
                {
                    if (Input.GetKeyDown(k)) { DoResetHeight(); Diag.Write("[重置] Ctrl+" + k + " 已重置 Y 轴高度（偏移归零、高度锁定解除）"); }
                    return;
                }
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                float dir = shift ? -1f : 1f;
                // The step is at least 0.01, so a zero or negative setting still moves the height.
                float step = Mathf.Max(0.01f, Plugin.HeightStep.Value);
                if (Input.GetKeyDown(k))
                {
                    _heightOffset += step * dir;
                    AxisLock.ResetHeightAxis();
                    _heightPressTime = Time.unscaledTime;
                    _nextHeightStep = _heightPressTime + Mathf.Max(0.05f, Plugin.HeightHoldDelay == null ? 0.25f : Plugin.HeightHoldDelay.Value);
                    Diag.Write("[升降] 高度=" + _heightOffset.ToString("F2") + (shift ? "（Shift 降低）" : ""));
                }
                else if (Input.GetKey(k) && _heightPressTime >= 0f && Time.unscaledTime >= _nextHeightStep)
                {
                    _heightOffset += step * dir;
                    AxisLock.ResetHeightAxis();
                    _nextHeightStep = Time.unscaledTime + Mathf.Max(0.03f, Plugin.HeightRepeat == null ? 0.05f : Plugin.HeightRepeat.Value);
                }
                if (Input.GetKeyUp(k)) _heightPressTime = -1f;
                // Clamped every frame, so held repeats stop at -500 or 50000.
                _heightOffset = Mathf.Clamp(_heightOffset, -500f, 50000f);
            }
            catch { }
        }

        internal static void Tick(UnitPlacementBrush brush)
        {
            // Reset first, so every early return below leaves these false for this frame.
            InAir = false; PlacementActive = false; GuideActive = false; HasGroundPoint = false; HasGuideBaseY = false;
            try
            {
                if (brush == null) return;
                bool unlock = Plugin.AirUnlock != null && Plugin.AirUnlock.Value;
                // Nothing happens outside sandbox mode.
                if (!ModeGate.Sandbox) return;
                if (!_ready) Refresh();
                if (!_ready) return;
                // Follows the brush's own update flag.
                if (!(bool)_fShould.GetValue(brush)) return;
                _brush = brush;
                PlacementCursor cursor = _fCursor.GetValue(brush) as PlacementCursor;
                if (cursor == null) return;
                BrushBehaviourBase bb = _fBrush.GetValue(brush) as BrushBehaviourBase;
                if (bb == null) return;
                UnitBlueprint bp = brush.UnitToSpawn;
                SandboxPlacementCamera cam = _fCam.GetValue(brush) as SandboxPlacementCamera;
                if (cam == null) return;
                // Skips frames while the placement camera is in free look, returning or resetting
                // its rotation.
                if (cam.IsInFreeLook() || cam.IsReturning || cam.IsResettingRotation) return;
                if (SceneSettings.IsEditingLine) return;
                EnsureCursorVisible(cursor);
                PlacementActive = true;
                try
                {
                    // The first scene seen is only recorded. A later change of scene clears all
                    // locks.
                    string curScene = SceneManager.GetActiveScene().name;
                    if (_lastScene == null) _lastScene = curScene;
                    else if (_lastScene != curScene) { _lastScene = curScene; AxisLock.Clear(); Diag.Write("[锁定] 场景切换，轴锁定已清空"); }
                }
                catch { }
                if (!(bool)_fAllow.GetValue(brush)) return;
                TFBGames.CursorController ctl = _fCtl == null ? null : _fCtl.GetValue(brush) as TFBGames.CursorController;
                // Stops when the pointer is over UI or a plugin panel.
                if (ctl != null && ctl.IsPointerOverGameObject()) return;
                if (Plugin.MouseOverPanel) return;
                GameSceneSequencer seq = _fSeq.GetValue(brush) as GameSceneSequencer;
                if (seq == null) return;
                Ray ray = seq.GetCameraRay();
                // Removal runs before the blueprint check, so it works with no unit selected.
                TryRemove(brush, cursor, bb, ray);
                if (bp == null) return;
                // Includes the invalid-placement layers so those surfaces still yield a cursor
                // point, and CanPlace then judges whether the spot is valid.
                int primary = cursor.PrimaryActionMask.value | cursor.InvalidUnitPlacementMask.value;
                bool groundHit = CastGround(ray.origin, ray.direction, primary, cursor, out RaycastHit hit, out bool viaWide);
                DiagGround(ray, groundHit, hit, viaWide);
                // The ground height is kept across frames, so a later miss still has a plane to
                // use.
                if (groundHit) { _groundY = hit.point.y; _hasGroundY = true; }
                bool active = Plugin.AirMode && unlock;
                bool lockOn = AxisLock.Any();
                Vector3 final = hit.point;
                if (active)
                {
                    // The plane is the locked base when locks are active, otherwise the last
                    // ground height, otherwise 12 below the camera. The target height is the plane
                    // plus the offset.
                    float planeY = (AxisLock.Any() && AxisLock.HasBaseY) ? AxisLock.LockedBaseY : (_hasGroundY ? _groundY : ray.origin.y - 12f);
                    float y = planeY + _heightOffset;
                    GuideBaseY = planeY; HasGuideBaseY = true;
                    // The search range is at least 5, even with a smaller setting.
                    float maxLine = Mathf.Max(5f, Plugin.MaxDistance.Value);
                    Vector3 cursorPos = Vector3.zero;
                    bool cursorHit = false;
                    // The horizontal position comes from the ground hit. Failing that, a downward
                    // ray is intersected with the plane: with origin y 30, plane 10 and direction
                    // y -0.5, alongY is 40, which is accepted if 40 is within maxLine.
                    if (groundHit) { cursorPos = hit.point; cursorHit = true; }
                    else if (ray.direction.y < -0.0005f)
                    {
                        float alongY = (planeY - ray.origin.y) / ray.direction.y;
                        if (alongY > 0.3f && alongY <= maxLine) { cursorPos = ray.origin + ray.direction * alongY; cursorHit = true; }
                    }
                    if (!cursorHit)
                    {
                        // The last fallback uses a point BaseDistance along the ray, clamped to
                        // between 1 and maxLine, and flattened onto the plane.
                        float dAhead = Mathf.Clamp(Plugin.BaseDistance.Value, 1f, maxLine);
                        cursorPos = ray.origin + ray.direction * dAhead;
                        cursorPos.y = planeY;
                    }
                    if (!Plugin.IsFinite(cursorPos.x) || !Plugin.IsFinite(cursorPos.z) || !Plugin.IsFinite(cursorPos.y)) cursorPos = ray.origin;
                    // The hit's own height is always replaced. A ground hit at y 3 with offset 5
                    // and no lock base gives a final y of 8.
                    final = cursorPos; final.y = y;
                }
                // LastRaw changes only when a usable point exists this frame.
                if (active || groundHit) { LastRaw = final; HasRaw = true; }
                // Outside air mode, Tick continues only with a ground hit and either an active
                // lock or a wide-fallback hit. Otherwise it returns without moving the cursor or
                // placing.
                if (!active && !lockOn && !viaWide) return;
                if (!active && !groundHit) return;
                InAir = active;
                // A non-finite locked result falls back to LastRaw, or ends the frame if there has
                // been no raw point.
                Vector3 raw = AxisLock.Apply(final);
                if (!Plugin.IsFinite(raw.x) || !Plugin.IsFinite(raw.y) || !Plugin.IsFinite(raw.z))
                {
                    if (HasRaw) raw = LastRaw; else return;
                }
                CursorPoint = raw; HasCursorPoint = true;
                // In ground mode, with X or Z locked but not Y, this recasts from 80 above the
                // point down up to 300, so the cursor sits on the surface under the locked column.
                if (!active && !AxisLock.OnY && (AxisLock.OnX || AxisLock.OnZ))
                {
                    try
                    {
                        Vector3 from = new Vector3(raw.x, raw.y + 80f, raw.z);
                        RaycastHit h2; bool wd;
                        if (CastGround(from, Vector3.down, primary, cursor, out h2, out wd, 300f)) raw.y = h2.point.y;
                    }
                    catch { }
                }
                Quaternion rot = Quaternion.identity; Team team = Team.Red;
                // Team and rotation come from the territory at the point. If the lookup throws,
                // the team stays Red and the rotation stays identity.
                try { team = SceneSettings.GetTeamTerritory(raw, ref rot).Team; } catch { }
                cursor.transform.position = raw;
                try { _fTeam.SetValue(brush, team); } catch { }
                Vector3 cur = raw; CursorPoint = raw; HasCursorPoint = true;
                // 地面交点能算出来就提供给跟随线，否则退回 GuideBaseY。
                if (active)
                {
                    GuideActive = true;
                    try
                    {
                        // Casts down from just above the cursor, up to 50000, to find the ground
                        // under an airborne unit.
                        Vector3 from = new Vector3(raw.x, raw.y + 1f, raw.z);
                        RaycastHit h2; bool wd;
                        if (CastGround(from, Vector3.down, primary, cursor, out h2, out wd, 50000f))
                        {
                            GroundPoint = h2.point; HasGroundPoint = true;
                        }
                        else if (HasGuideBaseY)
                        {
                            GroundPoint = new Vector3(raw.x, GuideBaseY, raw.z); HasGroundPoint = true;
                        }
                    }
                    catch { }
                }
                bool ok = true;
                // A CanPlace failure or exception gives the invalid cursor state and ends the
                // frame.
                try { ok = bb.CanPlace(bp, team, ref cur, rot, false); } catch { ok = false; }
                cursor.SetCursorState(ok ? (team == Team.Blue ? PlacementCursorState.Blue : PlacementCursorState.Red) : PlacementCursorState.Invalid);
                if (!ok) return;
                // Nothing is placed unless ConsumeClick accepts this frame's press or hold.
                if (!ConsumeClick()) return;
                Vector3 squareOffset = Vector3.zero;
                Unit u;
                // Only the horizontal part of the placement-square offset is used.
                try { u = bp.UnitBase.GetComponent<Unit>(); if (u != null) { squareOffset = u.PlacementSquare.Offset; squareOffset.y = 0f; } } catch { }
                // The rotated offset is subtracted so the unit's placement square sits on the
                // cursor. For example, an offset of (0,0,1) with identity rotation gives target =
                // raw - (0,0,1).
                Vector3 target = raw - rot * squareOffset;
                SpawningAirborne = active;
                // Computed like ConsumeClick's step: the stack interval defaults to 0.16 with a
                // floor of 0.05, and the cooldown has a floor of 0.01.
                float interval = Plugin.StackMode ? Mathf.Max(0.05f, Plugin.StackInterval == null ? 0.16f : Plugin.StackInterval.Value) : Mathf.Max(0.01f, Plugin.Cooldown.Value);
                try
                {
                    try
                    {
                        bb.PlaceUnit(bp, team, target, rot, false, false, 0);
                    }
                    catch (Exception ex)
                    {
                        if (_placeErrors < 5) { _placeErrors++; Diag.Write("[悬空] 放置调用失败: " + ex.Message); }
                    }
                }
                finally { SpawningAirborne = false; brush.PreventPlacementBuffer(interval); }
                // The first success is logged once to both logs. After that, placements are logged
                // at most once per second.
                if (!_loggedFirst) { _loggedFirst = true; Diag.Write("[悬空] 首次悬空放置成功 虚影=" + Fmt(raw) + " 落点=" + Fmt(target) + " team=" + team); Plugin.Log.LogInfo("[自由放置] 悬空放置已生效"); }
                float now = Time.unscaledTime;
                if (now - _lastAirLog > 1f) { _lastAirLog = now; Diag.Write("[悬空] 放置 虚影=" + Fmt(raw) + " 落点=" + Fmt(target) + " 高度偏移=" + _heightOffset.ToString("F2")); }
            }
            catch (Exception ex) { Diag.Write("[悬空] 异常: " + ex); }
        }

        private static string Fmt(Vector3 v) { return "(" + v.x.ToString("F2") + ", " + v.y.ToString("F2") + ", " + v.z.ToString("F2") + ")"; }

        /// <summary>
        /// Falls back to 1.6 by 1.8 by 1.6 for a null blueprint, a missing Unit, or any dimension
        /// of 0.01 or less.
        /// </summary>
        internal static Vector3 GetSquareSize(UnitBlueprint bp)
        {
            Vector3 def = new Vector3(1.6f, 1.8f, 1.6f);
            if (bp == null) return def;
            try
            {
                Unit u = bp.UnitBase.GetComponent<Unit>();
                if (u != null)
                {
                    Vector3 s = u.PlacementSquare.Size;
                    if (s.x > 0.01f && s.z > 0.01f && s.y > 0.01f) return s;
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Applies the same size rule and default to a unit already in the scene.
        /// </summary>
        private static Vector3 GetUnitSize(Unit u)
        {
            try
            {
                Vector3 s = u.PlacementSquare.Size;
                if (s.x > 0.01f && s.z > 0.01f && s.y > 0.01f) return s;
            }
            catch { }
            return new Vector3(1.6f, 1.8f, 1.6f);
        }

        /// <summary>
        /// The starting value of -1000 makes the first call fill the cache. After that, the unit
        /// list is rescanned at most every 0.25 seconds.
        /// </summary>
        private static float _unitCacheAt = -1000f;
        private static Unit[] _unitCache;
        static void RefreshUnitCache()
        {
            float now = Time.unscaledTime;
            if (_unitCache != null && now - _unitCacheAt < 0.25f) return;
            _unitCacheAt = now;
            try { _unitCache = UnityEngine.Object.FindObjectsOfType<Unit>(); }
            catch { _unitCache = null; }
        }

        /// <summary>
        /// Axis-aligned and ignores rotation. Two default-sized units overlap when dx and dz are
        /// each at most 0.8+0.8+0.15=1.75 and dy is at most 0.9+1.5=2.4.
        /// </summary>
        static bool UnitListOccupied(Vector3 p, Vector3 size)
        {
            try
            {
                RefreshUnitCache();
                if (_unitCache == null) return false;
                Vector3 half = new Vector3(size.x * 0.5f, size.y * 0.5f, size.z * 0.5f);
                for (int i = 0; i < _unitCache.Length; i++)
                {
                    Unit u = _unitCache[i];
                    if (u == null) continue;
                    GameObject go = u.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    Vector3 uPos = u.transform.position;
                    Vector3 uHalf = GetUnitSize(u) * 0.5f;
                    float dx = Mathf.Abs(uPos.x - p.x);
                    float dz = Mathf.Abs(uPos.z - p.z);
                    float dy = Mathf.Abs(uPos.y - p.y);
                    if (dx <= half.x + uHalf.x + 0.15f && dz <= half.z + uHalf.z + 0.15f && dy <= Mathf.Max(half.y, uHalf.y) + 1.5f) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Shared overlap buffer. Overlaps beyond 64 colliders are not returned.
        /// </summary>
        private static Collider[] _overlapBuf = new Collider[64];

        /// <summary>
        /// The size comes from the blueprint of the last brush seen by Tick, or the default size
        /// when there is none.
        /// </summary>
        internal static bool SpotOccupied(Vector3 p)
        {
            Vector3 size = new Vector3(1.6f, 1.8f, 1.6f);
            try { if (_brush != null) size = GetSquareSize(_brush.UnitToSpawn); }
            catch { }
            return SpotOccupied(p, size, Quaternion.identity);
        }

        /// <summary>
        /// The cached list check runs first. The physics box is then centred half its height above
        /// p, so p is treated as the base, and any collider on the unit mask with a Unit parent
        /// counts as occupied.
        /// </summary>
        internal static bool SpotOccupied(Vector3 p, Vector3 size, Quaternion rot)
        {
            if (UnitListOccupied(p, size)) return true;
            try
            {
                if (!_ready || _brush == null) return false;
                PlacementCursor cursor = _fCursor.GetValue(_brush) as PlacementCursor;
                if (cursor == null) return false;
                int mask = cursor.UnitMask.value;
                if (mask == 0) return false;
                if (_overlapBuf == null || _overlapBuf.Length < 64) _overlapBuf = new Collider[64];
                Vector3 half = new Vector3(size.x * 0.5f, size.y * 0.5f, size.z * 0.5f);
                Vector3 c = p + Vector3.up * half.y;
                int n = Physics.OverlapBoxNonAlloc(c, half, _overlapBuf, rot, mask);
                for (int i = 0; i < n; i++)
                {
                    Collider cc = _overlapBuf[i];
                    if (cc == null) continue;
                    Unit u = cc.GetComponentInParent<Unit>();
                    if (u != null) return true;
                }
            }
            catch { }
            return false;
        }

        // 放置键是否按住不放。
        static bool PlacePressed()
        {
            try
            {
                // A missing instance, a missing action or any exception counts as not pressed.
                PlayerActions pa = PlayerActions.Instance;
                if (pa == null) return false;
                PlayerAction a = pa.m_placeUnit;
                return a != null && a.IsPressed;
            }
            catch { return false; }
        }

        // 首次按下时记录时间，按住超过长按阈值后允许放置。
        static float _pressDownTime = -1f;

        /// <summary>
        /// Limits the stack-mode log to once per 3 seconds.
        /// </summary>
        static float _lastStackLog;

        // 按下放置键时做点位过滤；返回 false 表示这一下不放置。
        // 堆叠模式下已有兵种处照样连放，间隔取堆叠间隔。
        internal static bool ConsumeClick()
        {
            // Release clears the press time. A press frame records the time and places at once.
            // Holding places every frame once the hold delay (default 0.15) has passed, limited by
            // cooldown. With hold 0.15 and cooldown 0.2, a press at 0 places, and the next
            // placement happens on the first frame at or after 0.2.
            try
            {
                PlayerActions pa = PlayerActions.Instance;
                if (pa == null) return false;
                PlayerAction act = pa.m_placeUnit;
                if (act == null) return false;
                float now = Time.unscaledTime;
                bool pressed = act.IsPressed;
                if (!pressed) { _pressDownTime = -1f; return false; }
                bool wasPressed = act.WasPressed;
                if (wasPressed || _pressDownTime < 0f) _pressDownTime = now;
                float hold = Plugin.HoldDelay == null ? 0.15f : Mathf.Max(0f, Plugin.HoldDelay.Value);
                bool held = (now - _pressDownTime) >= hold;
                if (!wasPressed && !held) return false;
                Vector3 checkPos = CursorPoint;
                // In air mode, checks the ground spot below the cursor rather than the airborne
                // point.
                if (InAir && HasGroundPoint) checkPos = GroundPoint;
                bool occ = HasCursorPoint && SpotOccupied(checkPos);
                // An occupied spot blocks held repeats unless stack mode is on. A fresh press is
                // never blocked by occupancy.
                if (occ && !Plugin.StackMode && !wasPressed) return false;
                // The cooldown applies to fresh presses too.
                if (now < _nextPlaceTime) return false;
                float step;
                if (Plugin.StackMode) step = Plugin.StackInterval == null ? 0.16f : Mathf.Max(0.05f, Plugin.StackInterval.Value);
                else step = Plugin.Cooldown == null ? 0f : Mathf.Max(0f, Plugin.Cooldown.Value);
                _nextPlaceTime = now + step;
                if (Plugin.StackMode && now - _lastStackLog > 3f)
                { _lastStackLog = now; Diag.Write("[堆叠] 堆叠模式：在已有兵种处连放，间隔=" + step.ToString("F2") + " 秒"); }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The last brush that passed Tick's update-flag check. SpotOccupied reads it to get the
        /// cursor and blueprint.
        /// </summary>
        static UnitPlacementBrush _brush;
    }
}
