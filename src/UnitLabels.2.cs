using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Landfall.TABS;
using UnityEngine;

namespace TabsFreePlacement
{
    // Finds every living Unit and paints a name / current world position label above
    // it, only while the player is positioning units (sandbox battlefield, placement
    // phase, no escape menu).
    internal static class UnitLabels
    {
        private const float FadeInTime = 0.25f;
        private const float FadeOutTime = 0.22f;
        private const float PerUnitIn = 0.22f;
        private const float PerUnitOut = 0.16f;
        private const float StaggerPer = 0.025f;
        private const float StaggerMax = 0.28f;
        private const float BoxGapPx = 22f;
        private const int MaxLabels = 160;
        private const float MaxBoxWidthRatio = 0.55f;

        private sealed class Entry
        {
            internal Unit Unit;
            internal float Prog;       // 0..1 current animated visibility of this unit's label
            internal bool Alive;

            // diagnostics / derived
            internal string Name;      // display name (localized / custom-model name)
            internal string Raw;       // raw name before localization
            internal bool Custom;      // Workshop custom unit (IsCustomUnit / IsModUnit / ModID>0)
            internal bool HasBp;       // a UnitBlueprint was resolved
            internal float HeadOffsetY; // height of the head above the unit origin
            // sample snapshot (logged once per unit to Diag.Write)
            internal string BpName;    // blueprint name
            internal string GoName;    // gameObject.name
            internal bool Sampled;
        }

        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly Regex _tagRegex = new Regex("<[^>]*>");
        private static bool _escapeOpen;
        private static float _nextEscapeCheck;

        // Escape menu component and its members, resolved once by reflection.
        private static Type _escapeType;
        private static FieldInfo _fEscapeGroup;
        private static PropertyInfo _pEscapeActive;

        private static bool _on;
        private static float _alpha;
        private static float _nextScan;
        private static Camera _cam;
        private static bool _loggedEscape;   // one-shot diag: escape-menu probe done

        // Localizer.GetSinglePhrase resolved once by reflection.
        private static Type _localizerType;
        private static MethodInfo _mLocalize;

        // Unit.Head is read by reflection as a field (Transform).
        private static FieldInfo _fUnitHead;

        // styles / textures — lazily built inside OnGUI
        private static GUIStyle _nameStyle;
        private static GUIStyle _coordStyle;
        private static Texture2D _boxTex;
        private static Font _font;

        // one-shot diags
        private static bool _loggedCount;
        private static bool _loggedLocalizer;
        private static bool _loggedCustom;
        private static int _loggedSamples;

        internal static void Tick()
        {
            try
            {
                _nextEscapeCheck -= Time.unscaledDeltaTime;
                // Limits the FindObjectOfType probe to once every 0.5 s.
                if (_nextEscapeCheck <= 0f) { _nextEscapeCheck = 0.5f; _escapeOpen = EscapeMenuOpen(); }
                bool want = Plugin.ShowUnitLabels != null && Plugin.ShowUnitLabels.Value && ModeGate.Sandbox && ModeGate.PlacementState && !_escapeOpen;
                if (want != _on) { _on = want; Diag.Write(want ? "[标注] 兵种位置标注 开启" : "[标注] 兵种位置标注 关闭（Sandbox=" + ModeGate.Sandbox + " 放置阶段=" + ModeGate.PlacementState + " ESC=" + _escapeOpen + " 配置=" + (Plugin.ShowUnitLabels != null && Plugin.ShowUnitLabels.Value) + "）"); }

                float targetA = _on ? 1f : 0f;
                // Global fade runs in unscaled time, so it keeps working when the time scale is
                // zero. The rate is per second: 4 reaches full in 0.25 s, and 4.5454545 empties in
                // 0.22 s (1 / 0.22).
                _alpha = Mathf.MoveTowards(_alpha, targetA, (_on ? 4f : 4.5454545F) * Time.unscaledDeltaTime);

                // Once fully faded out, the list is dropped and the per-activation diagnostics are
                // re-armed, so the next activation logs again. The localizer and escape-menu logs
                // stay one-shot.
                if (_alpha <= 0.001f && !_on)
                {
                    if (_entries.Count > 0) _entries.Clear();
                    _loggedCount = false; _loggedCustom = false; _loggedSamples = 0;
                    return;
                }

                _nextScan -= Time.unscaledDeltaTime;
                // Scans run every 0.5 s and continue during fade-out, until alpha reaches zero.
                if (_nextScan <= 0f) { _nextScan = 0.5f; Scan(); }

                // Per-label rates follow the same idea: 4.5454545 fades a label in over 0.22 s,
                // and 6.25 fades it out over 0.16 s.
                float perUnit = (_on ? 4.5454545F : 6.25f) * Time.unscaledDeltaTime;
                for (int i = _entries.Count - 1; i >= 0; i--)
                {
                    Entry e = _entries[i];
                    // Unity's == treats a destroyed Unit as null, so entries for destroyed units
                    // are dropped here immediately without fading.
                    if (e.Unit == null) { _entries.RemoveAt(i); continue; }
                    float target = (_on && e.Alive) ? 1f : 0f;
                    e.Prog = Mathf.MoveTowards(e.Prog, target, perUnit);
                    // While labels are on, entries are never removed here, even at Prog 0. Their
                    // near-zero vis makes Draw skip them.
                    if (!_on && e.Prog <= 0.001f) _entries.RemoveAt(i);
                }
            }
            catch { }
        }

        private static void Scan()
        {
            try
            {
                Unit[] units = UnityEngine.Object.FindObjectsOfType<Unit>();
                // Mark-and-sweep: every entry is first marked gone, and only units found again
                // below are re-marked. Unmatched entries fade toward 0 in Tick. While labels are
                // on, they are removed only once their Unit is destroyed.
                for (int k = 0; k < _entries.Count; k++) _entries[k].Alive = false;
                for (int i = 0; i < units.Length; i++)
                {
                    Unit u = units[i];
                    if (u == null || u.gameObject == null || !u.gameObject.activeInHierarchy) continue;
                    Entry e = null;
                    // ReferenceEquals compares object identity and skips Unity's overloaded
                    // equality. Destroyed units are pruned separately in Tick.
                    for (int k = 0; k < _entries.Count; k++) { if (object.ReferenceEquals(_entries[k].Unit, u)) { e = _entries[k]; break; } }
                    if (e != null) { e.Alive = true; continue; }
                    e = new Entry { Unit = u, Prog = 0f, Alive = true };
                    ResolveEntry(e);
                    _entries.Add(e);
                }
                if (!_loggedCount) { _loggedCount = true; Diag.Write("[标注] 首次扫描到场上兵种=" + _entries.Count); }

                // One-shot sample snapshot + custom unit summary.
                for (int i = 0; i < _entries.Count && _loggedSamples < 20; i++)
                {
                    Entry e = _entries[i];
                    if (e.Sampled) continue;
                    e.Sampled = true; _loggedSamples++;
                    Diag.Write("[标注] 样本" + _loggedSamples + " 工坊=" + e.Custom + " 蓝图=" + e.HasBp + " 头顶高=" + e.HeadOffsetY.ToString("F2", CultureInfo.InvariantCulture) + " 蓝图名=[" + e.BpName + "] 物体名=[" + e.GoName + "] 显示名=[" + e.Name + "]");
                }

                if (!_loggedCustom)
                {
                    StringBuilder sb = null; int cnt = 0;
                    foreach (var e in _entries) { if (!e.Custom) continue; if (sb == null) sb = new StringBuilder(); if (cnt > 0) sb.Append(", "); sb.Append(e.Name); cnt++; }
                    // The flag is set only once a custom unit has been seen, so this check repeats
                    // on every scan until then.
                    if (cnt > 0) { _loggedCustom = true; Diag.Write("[标注] 其中工坊自定义兵种=" + cnt + "：" + sb.ToString()); }
                }
            }
            catch (Exception ex) { Diag.Write("[标注] 扫描兵种失败: " + ex.Message); }
        }

        private static void ResolveEntry(Entry e)
        {
            try
            {
                Unit u = e.Unit;
                UnitBlueprint bp = BlueprintOf(u);
                e.HasBp = bp != null;
                Transform head = UnitHead(u);

                // Head height above the unit origin; falls back to 1.2 when no usable head is found.
                float headOffset = 1.2f;
                if (head != null)
                {
                    float dy = head.position.y - u.transform.position.y;
                    // A head at or barely above the origin (0.3 or less) is ignored and the 1.2
                    // default kept.
                    if (dy > 0.3f) headOffset = dy;
                }
                e.HeadOffsetY = headOffset;

                // A null blueprint makes all three checks false, so the unit counts as non-custom.
                bool custom = GetBoolProp(bp, "IsCustomUnit") || GetBoolProp(bp, "IsModUnit") || GetIntProp(bp, "ModID") > 0;
                DatabaseEntity ent = EntityOf(u, bp);
                string bpName = null;
                if (bp != null) { PropertyInfo pn = bp.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); object nv = pn == null ? null : pn.GetValue(bp, null); bpName = nv as string; }
                string entName = ent == null ? null : ent.Name;
                string goName = null;
                try { goName = u.gameObject.name; } catch { goName = null; }
                // Name source in order of preference: blueprint Name, then entity Name, then the
                // GameObject name, then "?".
                string raw = !string.IsNullOrEmpty(bpName) ? bpName : (!string.IsNullOrEmpty(entName) ? entName : (!string.IsNullOrEmpty(goName) ? goName : "?"));
                if (string.IsNullOrEmpty(raw)) raw = "?";

                e.Custom = custom;
                e.BpName = bpName;
                e.GoName = goName;
                e.Raw = raw;
                string cleaned = CleanDisplayName(raw);
                // Custom units keep their own name and skip localization.
                e.Name = custom ? cleaned : Localize(cleaned);
            }
            catch { e.Name = "?"; }
        }

        internal static void Draw()
        {
            if (_alpha <= 0.001f || _entries.Count == 0) return;
            try
            {
                EnsureStyles();
                _cam = ResolveCamera();
                if (_cam == null) return;

                // Nearest units come first, so the 160-label cap and the stagger both favour near
                // units. A pair with a null Unit compares equal.
                _entries.Sort(delegate(Entry a, Entry b)
                {
                    if (a.Unit == null || b.Unit == null) return 0;
                    return Vector3.Distance(a.Unit.transform.position, _cam.transform.position).CompareTo(Vector3.Distance(b.Unit.transform.position, _cam.transform.position));
                });

                float boxMaxW = Screen.width * 0.55f;
                int drawn = 0;
                // The cap counts only labels actually drawn, not entries skipped.
                for (int i = 0; i < _entries.Count && drawn < 160; i++)
                {
                    Entry e = _entries[i];
                    if (e.Unit == null) continue;
                    // Each label starts later by 0.025 per position in the distance-sorted list,
                    // capped at 0.28 from index 12 on. Prog is then remapped from [stagger, 1] to
                    // [0, 1]. For example, at i = 4 the stagger is 0.1, and Prog 0.55 gives vis
                    // (0.55 - 0.1) / 0.9 = 0.5.
                    float stagger = Mathf.Min(i * 0.025f, 0.28f);
                    float vis = Mathf.Clamp01((e.Prog - stagger) / Mathf.Max(0.001f, 1f - stagger));
                    if (vis <= 0.01f) continue;

                    Vector3 anchor = e.Unit.transform.position;

                    Vector3 sAnchor = _cam.WorldToScreenPoint(anchor);
                    // z below 0 means the point is behind the camera, where screen coordinates are
                    // meaningless.
                    if (sAnchor.z < 0f) continue;
                    // Screen space has y up and GUI space has y down, so y is flipped against
                    // Screen.height.
                    Vector2 anchorPx = new Vector2(sAnchor.x, Screen.height - sAnchor.y);

                    // Re-checks the offset because an exception in ResolveEntry can leave
                    // HeadOffsetY at 0. The extra 0.30 lifts the box above the head.
                    float headOffset = e.HeadOffsetY > 0.3f ? e.HeadOffsetY : 1.2f;
                    Vector3 head = anchor + Vector3.up * (headOffset + 0.30f);

                    Vector3 sHead = _cam.WorldToScreenPoint(head);
                    // If only the head point is behind the camera, the box is placed relative to
                    // the unit's own screen point.
                    if (sHead.z < 0f) sHead = sAnchor;
                    Vector2 headPx = new Vector2(sHead.x, Screen.height - sHead.y);

                    string coordStr = "X " + anchor.x.ToString("F1", CultureInfo.InvariantCulture) + "  Y " + anchor.y.ToString("F1", CultureInfo.InvariantCulture) + "  Z " + anchor.z.ToString("F1", CultureInfo.InvariantCulture);

                    Color team = TeamColor(e.Unit);
                    float a = _alpha * vis;
                    float ease = EaseOut(vis);

                    // The styles are shared by all labels, so the sizes are reset before each
                    // label's shrink loop.
                    _nameStyle.fontSize = 13; _coordStyle.fontSize = 11;
                    GUIContent nameC = new GUIContent(e.Name);
                    GUIContent coordC = new GUIContent(coordStr);
                    Vector2 nameSz = _nameStyle.CalcSize(nameC);
                    Vector2 coordSz = _coordStyle.CalcSize(coordC);
                    float maxW = boxMaxW - 20f;
                    // Shrinks the font one point at a time until the text fits, stopping at 10 for
                    // the name and 9 for the coordinates. Text may still overflow at those sizes.
                    while (nameSz.x > maxW && _nameStyle.fontSize > 10) { _nameStyle.fontSize -= 1; nameSz = _nameStyle.CalcSize(nameC); }
                    while (coordSz.x > maxW && _coordStyle.fontSize > 9) { _coordStyle.fontSize -= 1; coordSz = _coordStyle.CalcSize(coordC); }
                    float nameH2 = Mathf.Max(18f, _nameStyle.CalcHeight(nameC, maxW));
                    float coordH2 = Mathf.Max(15f, _coordStyle.CalcHeight(coordC, maxW));
                    float innerW = Mathf.Max(nameSz.x, coordSz.x);
                    // For example, inner width 200 gives 200 × 1.08 + 20 = 236. The result is
                    // clamped between 120 and 55 % of the screen width, which is 1056 on a
                    // 1920-wide screen.
                    float w = Mathf.Clamp(innerW * 1.08f + 20f, 120f, boxMaxW);
                    // Padding of 6 + gap 4 + padding 6. With the minimum line heights (18 and 15)
                    // the box is 49 px tall.
                    float h = 6f + nameH2 + 4f + coordH2 + 6f;

                    float boxX = headPx.x - w * 0.5f;
                    boxX = Mathf.Clamp(boxX, 4f, Screen.width - w - 4f);
                    float boxY = headPx.y - 22f - h;
                    bool aboveHead = boxY >= 4f;
                    // With no room above the head, the box goes 22 px below the unit's screen
                    // point instead.
                    if (!aboveHead) boxY = anchorPx.y + 22f;
                    // Max(4, …) keeps the upper bound no lower than the lower one when the box is
                    // taller than the screen.
                    boxY = Mathf.Clamp(boxY, 4f, Mathf.Max(4f, Screen.height - h - 4f));

                    // Only the width is eased, so the box grows rightward from boxX rather than
                    // from its centre.
                    Rect box = new Rect(boxX, boxY, w * ease, h);
                    if (box.width < 4f || box.height < 4f) continue;

                    // The leader line meets the box at bottom centre when the box is above, and at
                    // top centre when it is below.
                    Vector2 boxAnchor = aboveHead ? new Vector2(box.x + box.width * 0.5f, box.yMax) : new Vector2(box.x + box.width * 0.5f, box.yMin);

                    // Leader line from the box edge to the unit, arrow head and dot at the unit.
                    DrawLine(boxAnchor, anchorPx, Plugin.WithAlpha(team, a * 0.85f), 2f);
                    // The tip sits on the unit and the wings point back toward the box.
                    DrawArrowHead(anchorPx, boxAnchor, Plugin.WithAlpha(team, a * 0.95f), 7f);
                    GUI.color = Plugin.WithAlpha(team, a);
                    GUI.DrawTexture(new Rect(anchorPx.x - 3f, anchorPx.y - 3f, 6f, 6f), _boxTex);
                    GUI.color = Color.white;

                    GUI.color = new Color(0.07f, 0.07f, 0.10f, 0.72f * a);
                    GUI.DrawTexture(box, _boxTex);
                    GUI.color = new Color(team.r, team.g, team.b, 0.9f * a);
                    GUI.DrawTexture(new Rect(box.x, box.y, box.width, 1f), _boxTex);
                    GUI.DrawTexture(new Rect(box.x, box.yMax - 1f, box.width, 1f), _boxTex);
                    GUI.DrawTexture(new Rect(box.x, box.y, 1f, box.height), _boxTex);
                    GUI.DrawTexture(new Rect(box.xMax - 1f, box.y, 1f, box.height), _boxTex);
                    GUI.color = Color.white;

                    float innerL = box.x + 10f, innerW2 = box.width - 20f;
                    float nameY = box.y + 6f, coordY = nameY + nameH2 + 4f;
                    _nameStyle.normal.textColor = Plugin.WithAlpha(team, a);
                    _coordStyle.normal.textColor = Plugin.WithAlpha(Color.white, a * 0.9f);
                    GUI.Label(new Rect(innerL, nameY, innerW2, nameH2), e.Name, _nameStyle);
                    GUI.Label(new Rect(innerL, coordY, innerW2, coordH2), coordStr, _coordStyle);

                    drawn++;
                }
            }
            catch { }
        }

        private static void DrawArrowHead(Vector2 tip, Vector2 toward, Color c, float size)
        {
            Vector2 d = toward - tip;
            if (d.magnitude < 1f) return;
            d.Normalize();
            Vector2 perp = new Vector2(-d.y, d.x);
            // The wings run size px back along the line and spread 0.55 × size to each side.
            Vector2 left = tip + d * size + perp * size * 0.55f;
            Vector2 right = tip + d * size - perp * size * 0.55f;
            DrawLine(tip, left, c, 1f);
            DrawLine(tip, right, c, 1f);
        }

        private static void DrawLine(Vector2 a, Vector2 b, Color c, float width)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 1f) return;
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            GUI.color = c;
            // Rotates the GUI matrix about the start point, draws a horizontal strip of length
            // len, then undoes the rotation. Without the undo, every later draw would be rotated.
            // The angle is taken in GUI space, so y-down needs no correction.
            GUIUtility.RotateAroundPivot(ang, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), _boxTex);
            GUIUtility.RotateAroundPivot(-ang, a);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Quadratic ease-out: t = 0.5 gives 0.75.
        /// </summary>
        private static float EaseOut(float t) { t = Mathf.Clamp01(t); return 1f - (1f - t) * (1f - t); }

        private static Camera ResolveCamera()
        {
            if (_cam != null && _cam.gameObject != null) return _cam;
            _cam = null;
            try { _cam = Camera.main; } catch { }
            if (_cam != null && _cam.gameObject != null) return _cam;
            try
            {
                var spc = UnityEngine.Object.FindObjectOfType(typeof(SandboxPlacementCamera)) as MonoBehaviour;
                if (spc != null)
                {
                    var fm = typeof(SandboxPlacementCamera).GetField("m_camera", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object cv = fm == null ? null : fm.GetValue(spc);
                    _cam = cv as Camera;
                }
            }
            catch { }
            return _cam;
        }

        private static bool EscapeMenuOpen()
        {
            try
            {
                if (_escapeType == null)
                {
                    Type[] types = null;
                    try { types = typeof(SceneSettings).Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                    if (types != null)
                    {
                        for (int ti = 0; ti < types.Length; ti++)
                        {
                            Type t = types[ti];
                            if (t == null || t.Name != "EscapeMenuComponent") continue;
                            _escapeType = t;
                            _fEscapeGroup = t.GetField("escapeMenuButtonGroup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            _pEscapeActive = t.GetProperty("IsActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            break;
                        }
                    }
                    if (!_loggedEscape)
                    {
                        _loggedEscape = true;
                        bool liveActive = false;
                        if (_pEscapeActive != null)
                        {
                            Component dbg = UnityEngine.Object.FindObjectOfType(_escapeType) as Component;
                            if (dbg != null) { object dv = _pEscapeActive.GetValue(dbg, null); try { liveActive = (bool)dv; } catch { liveActive = false; } }
                        }
                        Diag.Write("[标注] ESC菜单组件=" + (_escapeType == null ? "未找到" : "找到") + " IsActive属性=" + (_pEscapeActive != null) + " 当前IsActive=" + liveActive);
                    }
                    // If the type is not found it stays null, so the whole assembly is searched
                    // again on every probe. The log is still written once.
                    if (_escapeType == null) return false;
                }
                Component inst = UnityEngine.Object.FindObjectOfType(_escapeType) as Component;
                if (inst == null) return false;
                if (_pEscapeActive != null)
                {
                    object pv = _pEscapeActive.GetValue(inst, null);
                    try { return (bool)pv; } catch { return false; }
                }
                if (_fEscapeGroup != null)
                {
                    var cg = _fEscapeGroup.GetValue(inst) as CanvasGroup;
                    if (cg != null) return cg.interactable;
                }
            }
            catch { }
            return false;
        }

        private static void EnsureStyles()
        {
            // Needs GUI.skin, which is only usable inside OnGUI, so this is called from Draw
            // rather than Tick.
            if (_nameStyle != null && _coordStyle != null && _boxTex != null) return;
            try
            {
                if (_font == null)
                {
                    // Takes the first of these OS fonts that exists. The built-in Arial is the
                    // last resort.
                    try { _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "微软雅黑", "SimHei", "SimSun", "Arial" }, 15); } catch { }
                    if (_font == null) { try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { } }
                }

                _nameStyle = new GUIStyle(GUI.skin.label);
                _nameStyle.font = _font;
                _nameStyle.fontSize = 13; _nameStyle.alignment = TextAnchor.MiddleCenter; _nameStyle.wordWrap = false; _nameStyle.richText = false;
                _nameStyle.padding = new RectOffset(0, 0, 0, 0);
                _nameStyle.margin = new RectOffset(0, 0, 0, 0);
                _nameStyle.fixedHeight = 0f;

                _coordStyle = new GUIStyle(GUI.skin.label);
                _coordStyle.font = _font;
                _coordStyle.fontSize = 11; _coordStyle.alignment = TextAnchor.MiddleCenter; _coordStyle.wordWrap = false; _coordStyle.richText = false;
                _coordStyle.padding = new RectOffset(0, 0, 0, 0);
                _coordStyle.margin = new RectOffset(0, 0, 0, 0);
                _coordStyle.fixedHeight = 0f;

                // A 1×1 white texture, tinted through GUI.color for every fill, border, line and
                // dot.
                _boxTex = new Texture2D(1, 1);
                _boxTex.SetPixel(0, 0, Color.white);
                _boxTex.Apply();
            }
            catch { }
        }

        private static string CleanDisplayName(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Strips rich-text tags such as <color=…>. Both label styles have richText off, so
            // tags would otherwise print literally.
            return _tagRegex.Replace(s, "").Trim();
        }

        private static string Localize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            try
            {
                if (_mLocalize == null)
                {
                    if (_localizerType == null)
                    {
                        Type[] types = null;
                        try { types = typeof(SceneSettings).Assembly.GetTypes(); }
                        catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                        if (types != null)
                        {
                            for (int i = 0; i < types.Length; i++)
                            {
                                Type t = types[i];
                                if (t == null || t.Name != "Localizer") continue;
                                _localizerType = t;
                                break;
                            }
                        }
                    }
                    if (_localizerType != null)
                        _mLocalize = _localizerType.GetMethod("GetSinglePhrase", new[] { typeof(string), typeof(string[]) });
                }
                if (!_loggedLocalizer)
                {
                    _loggedLocalizer = true;
                    Diag.Write("[标注] 本地化绑定=" + (_mLocalize != null) + " Localizer类型=" + (_localizerType != null));
                }
                if (_mLocalize == null) return raw;
                // The "[LOCAL] " prefix is removed to form the lookup key. An unresolved name
                // comes back as raw, prefix included.
                string key = raw.StartsWith("[LOCAL] ") ? raw.Substring("[LOCAL] ".Length) : raw;
                object r = _mLocalize.Invoke(null, new object[] { key, null });
                string res = r as string;
                if (string.IsNullOrEmpty(res)) return raw;
                // A localizer that echoes the key back counts as no translation.
                return (res == key) ? raw : res;
            }
            catch { return raw; }
        }

        private static bool GetBoolProp(object obj, string propName)
        {
            try
            {
                if (obj == null) return false;
                PropertyInfo p = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p == null) return false;
                object v = p.GetValue(obj, null);
                // Only a boxed bool is accepted. Any other value type gives false.
                try { return (bool)v; } catch { return false; }
            }
            catch { return false; }
        }
        private static int GetIntProp(object obj, string propName)
        {
            try
            {
                if (obj == null) return 0;
                PropertyInfo p = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p == null) return 0;
                object v = p.GetValue(obj, null);
                // Only a boxed int unboxes. A long, short or enum value gives 0.
                try { return (int)v; } catch { return 0; }
            }
            catch { return 0; }
        }
        private static Transform UnitHead(Unit u)
        {
            try
            {
                if (u == null) return null;
                // The lookup is cached only when it succeeds. A missing field is searched for
                // again on every call.
                if (_fUnitHead == null) _fUnitHead = typeof(Unit).GetField("Head", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fUnitHead == null) return null;
                return _fUnitHead.GetValue(u) as Transform;
            }
            catch { return null; }
        }
        private static UnitBlueprint BlueprintOf(Unit u)
        {
            try
            {
                FieldInfo f = typeof(Unit).GetField("unitBlueprint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object v = f == null ? null : f.GetValue(u);
                return v as UnitBlueprint;
            }
            catch { return null; }
        }
        private static DatabaseEntity EntityOf(Unit u, UnitBlueprint bp)
        {
            try
            {
                if (bp != null)
                {
                    PropertyInfo p = typeof(UnitBlueprint).GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (p != null) { DatabaseEntity e = p.GetValue(bp, null) as DatabaseEntity; if (e != null) return e; }
                    FieldInfo f = typeof(UnitBlueprint).GetField("m_entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object ev = f == null ? null : f.GetValue(bp);
                    DatabaseEntity e2 = ev as DatabaseEntity; if (e2 != null) return e2;
                }
                PropertyInfo p2 = typeof(Unit).GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (p2 != null) { DatabaseEntity e = p2.GetValue(u, null) as DatabaseEntity; if (e != null) return e; }
                FieldInfo f2 = typeof(Unit).GetField("m_entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f2 != null) { DatabaseEntity e = f2.GetValue(u) as DatabaseEntity; if (e != null) return e; }
            }
            catch { }
            return null;
        }
        private static Color TeamColor(Unit u)
        {
            try
            {
                FieldInfo f = typeof(Unit).GetField("Team", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object tv = f == null ? null : f.GetValue(u);
                Team tt;
                // A null value or a value of another type fails the unboxing, so a missing Team
                // field shows red. Grey appears only for teams other than Red and Blue, or on an
                // outer failure.
                try { tt = (Team)tv; }
                catch { tt = Team.Red; }
                if (tt == Team.Red) return new Color(1f, 0.38f, 0.38f);
                if (tt == Team.Blue) return new Color(0.38f, 0.62f, 1f);
            }
            catch { }
            return new Color(0.92f, 0.92f, 0.92f);
        }
    }
}
