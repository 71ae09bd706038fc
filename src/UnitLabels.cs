/*
 * Keeps a list of labelled units in step with the scene and draws them on each GUI repaint. Tick
 * decides whether labels are wanted, fades a global alpha, rescans the scene every half second
 * through Scan, and moves each entry's own fade. Draw only reads that state and paints boxes,
 * lines and text. Scan creates entries with ResolveEntry, which gets names, head height, team
 * colour and a coordinate string through reflection; Relayout measures them and SortByDistance
 * orders them nearest-first. All state is static and shared by both paths, and most steps swallow
 * exceptions, so a failed lookup leaves a placeholder instead of stopping the frame.
 */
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
    internal static class UnitLabels
    {
        /// <summary>
        /// Seconds for the global alpha to go 0→1 and 1→0. Tick uses the reciprocals as rates, so
        /// fading in moves alpha at 1/0.25 = 4 per second.
        /// </summary>
        private const float FadeInTime = 0.25f;
        private const float FadeOutTime = 0.22f;
        /// <summary>
        /// Seconds for one entry's Prog to cover its full range when fading in and out.
        /// </summary>
        private const float PerUnitIn = 0.22f;
        private const float PerUnitOut = 0.16f;
        /// <summary>
        /// Draw delays entry i by i × 0.025 of its progress, capped at 0.28. From index 12 on (12 ×
        /// 0.025 = 0.3), every entry gets the same delay.
        /// </summary>
        private const float StaggerPer = 0.025f;
        private const float StaggerMax = 0.28f;

        /// <summary>
        /// Vertical pixel gap between the box and the unit's screen point.
        /// </summary>
        private const float BoxGapPx = 22f;
        /// <summary>
        /// Upper bound on boxes painted per repaint. Entries are kept nearest-first, so the
        /// farthest ones are left out.
        /// </summary>
        private const int MaxLabels = 160;

        /// <summary>
        /// Fraction of screen width a box may take. Relayout measures text against this width minus
        /// 20 px of padding.
        /// </summary>
        private const float MaxBoxWidthRatio = 0.55f;

        /// <summary>
        /// _on is the current wish to show labels, and _alpha is the global fade that follows it.
        /// _nextScan and _nextEscapeCheck count down in unscaled seconds.
        /// </summary>
        private static bool _on;
        private static float _alpha;
        private static float _nextScan;
        private static Camera _cam;

        private static bool _escapeOpen;
        private static float _nextEscapeCheck;
        /// <summary>
        /// Reflection handles found once and then reused; null means not found yet or not present.
        /// </summary>
        private static Type _localizerType;
        private static MethodInfo _mLocalize;
        private static Type _escapeType;
        private static FieldInfo _fEscapeGroup;
        private static PropertyInfo _pEscapeActive;
        private static FieldInfo _fUnitHead;
        private static bool _loggedEscape;

        /// <summary>
        /// Built lazily by EnsureStyles during a GUI call. Relayout changes the styles' fontSize in
        /// place, so Draw sets it again for each entry before drawing.
        /// </summary>
        private static GUIStyle _nameStyle;
        private static GUIStyle _coordStyle;
        private static Texture2D _boxTex;
        private static Font _font;

        /// <summary>
        /// Tick resets these three one-shot log flags when labels fully fade out, so each showing
        /// logs its first scan again.
        /// </summary>
        private static bool _loggedCount;
        private static bool _loggedCustom;
        private static bool _loggedLocalizer;
        private static int _loggedSamples;

        private static FieldInfo _fTeam;

        /// <summary>
        /// Cached per-unit state: resolved text, colour, measured sizes and fade progress, so that
        /// Draw usually does no reflection or text measuring.
        /// </summary>
        private sealed class Entry
        {
            internal Unit Unit;
            /// <summary>
            /// Fade progress from 0 to 1. Tick moves it toward 1 while the unit was found active on
            /// the latest scan, and toward 0 otherwise.
            /// </summary>
            internal float Prog;
            internal bool Alive;
            internal string Name;
            internal string Raw;
            internal bool Custom;
            internal bool HasBp;
            /// <summary>
            /// Height of the head above the unit origin. Defaults to 1.2 when unknown or not above
            /// 0.3.
            /// </summary>
            internal float HeadOffsetY;
            internal string BpName;
            internal string GoName;
            /// <summary>
            /// Set once the entry has been written to the diagnostic sample log.
            /// </summary>
            internal bool Sampled;
            internal Color TeamCol;
            /// <summary>
            /// Position text captured when the entry was resolved.
            /// </summary>
            internal string Coord;
            internal GUIContent NameGc;
            internal GUIContent CoordGc;
            /// <summary>
            /// Font sizes chosen by Relayout, starting from the style bases of 13 and 11.
            /// </summary>
            internal int NameSize = 13;
            internal int CoordSize = 11;
            internal float NameW;
            internal float CoordW;
            internal float NameH;
            internal float CoordH;
            internal float BoxW;
            internal float BoxH;
        }

        /// <summary>
        /// _entries holds the draw order. _byUnit maps each unit to its entry and is rebuilt from
        /// _entries on every scan.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly Dictionary<Unit, Entry> _byUnit = new Dictionary<Unit, Entry>();

        /// <summary>
        /// -1 can never equal a real width, so the first scan or draw always lays out.
        /// </summary>
        private static float _lastLayoutW = -1f;
        private static bool _layoutDirty = true;

        /// <summary>
        /// Matches any run from '&lt;' to the next '&gt;', e.g. "&lt;b&gt;Knight&lt;/b&gt;" becomes
        /// "Knight".
        /// </summary>
        private static readonly Regex _tagRegex = new Regex("<[^>]*>");

        /// <summary>
        /// Advances all label state by one step of unscaled time, so fades keep moving while the
        /// game's time scale is zero. Any exception ends the step silently.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                // The pause menu lookup searches the scene, so it runs at most every 0.5 s and the
                // cached result is used in between.
                _nextEscapeCheck -= Time.unscaledDeltaTime;
                if (_nextEscapeCheck <= 0f)
                {
                    _nextEscapeCheck = 0.5f;
                    _escapeOpen = EscapeMenuOpen();
                }

                // Labels are wanted only when the setting exists and is on, the mode is sandbox
                // placement, and the pause menu is not open.
                bool want = Plugin.ShowUnitLabels != null && Plugin.ShowUnitLabels.Value
                            && ModeGate.Sandbox && ModeGate.PlacementState
                            && !_escapeOpen;

                if (want != _on)
                {
                    _on = want;
                    // Logged only on change. The off message lists each condition, so the cause
                    // can be read from the log.
                    Diag.Write(want ? "[标注] 兵种位置标注 开启"
                        : ("[标注] 兵种位置标注 关闭（Sandbox=" + ModeGate.Sandbox
                           + " 放置阶段=" + ModeGate.PlacementState
                           + " ESC=" + _escapeOpen
                           + " 配置=" + (Plugin.ShowUnitLabels != null && Plugin.ShowUnitLabels.Value) + "）"));
                }

                float target = _on ? 1f : 0f;
                float rate = _on ? (1f / FadeInTime) : (1f / FadeOutTime);
                // Example: fading in at 4 per second with a 0.016 s frame raises alpha by 0.064
                // per frame.
                _alpha = Mathf.MoveTowards(_alpha, target, rate * Time.unscaledDeltaTime);

                // Once fully faded out, all entries and one-shot log flags are dropped, so the
                // next showing starts fresh, scans and logs again.
                if (_alpha <= 0.001f && !_on)
                {
                    if (_entries.Count > 0) { _entries.Clear(); _byUnit.Clear(); }
                    _loggedCount = false;
                    _loggedCustom = false;
                    _loggedSamples = 0;
                    _layoutDirty = true;
                    return;
                }

                // Right after becoming visible, _nextScan is already at or below zero, so the
                // first step scans; after that it scans every 0.5 s.
                _nextScan -= Time.unscaledDeltaTime;
                if (_nextScan <= 0f)
                {
                    _nextScan = 0.5f;
                    Scan();
                }

                // One shared step size for all entries. Each entry's target depends on its Alive
                // flag, so units gone from the scene fade out while the others stay.
                float speed = (_on ? (1f / PerUnitIn) : (1f / PerUnitOut)) * Time.unscaledDeltaTime;
                // Walks backwards so that RemoveAt does not skip the next entry.
                for (int i = _entries.Count - 1; i >= 0; i--)
                {
                    Entry e = _entries[i];
                    // Destroyed units compare equal to null in Unity, so their entries are dropped
                    // at once without fading.
                    if (e.Unit == null)
                    {
                        _byUnit.Remove(e.Unit);
                        _entries.RemoveAt(i);
                        continue;
                    }
                    float tgt = (_on && e.Alive) ? 1f : 0f;
                    e.Prog = Mathf.MoveTowards(e.Prog, tgt, speed);
                    // While labels are on, entries that faded to zero stay in the list and can
                    // fade back if their unit reappears. They are removed only during the global
                    // fade-out.
                    if (!_on && e.Prog <= 0.001f)
                    {
                        _byUnit.Remove(e.Unit);
                        _entries.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the unit index, marks which entries are still present, and adds entries for new
        /// units. It then re-lays out when needed, sorts, and writes first-time diagnostics.
        /// </summary>
        private static void Scan()
        {
            try
            {
                Unit[] all = UnityEngine.Object.FindObjectsOfType<Unit>();
                // Every entry starts the scan as not alive. Only units found active below revive
                // their entry, so missing or inactive units begin to fade.
                _byUnit.Clear();

                foreach (Entry e in _entries)
                {
                    e.Alive = false;
                    _byUnit[e.Unit] = e;
                }

                foreach (Unit u in all)
                {
                    // Inactive objects are skipped, so their entries stay not alive.
                    if (u == null || u.gameObject == null || !u.gameObject.activeInHierarchy) continue;

                    if (_byUnit.TryGetValue(u, out Entry existing))
                    {
                        existing.Alive = true;
                        continue;
                    }

                    // New entries start at Prog 0 so they fade in. Existing entries keep their
                    // resolved text and are never resolved again.
                    Entry e = new Entry { Unit = u, Prog = 0f, Alive = true };
                    ResolveEntry(e);
                    _entries.Add(e);
                    _byUnit[u] = e;
                }

                float maxBoxW = Screen.width * MaxBoxWidthRatio;
                // All entries are laid out again only when marked dirty or when the screen width
                // has changed. New entries added while layout is clean keep BoxW at 0 and are
                // measured later in Draw.
                if (_layoutDirty || _lastLayoutW != maxBoxW)
                {
                    for (int i = 0; i < _entries.Count; i++) Relayout(_entries[i], maxBoxW - 20f);
                    _layoutDirty = false;
                    _lastLayoutW = maxBoxW;
                }

                // Nearest-first order sets both the stagger order and which entries fit under
                // MaxLabels.
                SortByDistance();

                if (!_loggedCount)
                {
                    _loggedCount = true;
                    Diag.Write("[标注] 首次扫描到场上兵种=" + _entries.Count);
                }
                // Writes at most 20 sample lines per showing, one per entry not yet sampled.
                for (int k = 0; k < _entries.Count && _loggedSamples < 20; k++)
                {
                    Entry e = _entries[k];
                    if (e.Sampled) continue;
                    e.Sampled = true;
                    _loggedSamples++;
                    Diag.Write("[标注] 样本" + _loggedSamples + " 工坊=" + e.Custom
                               + " 蓝图=" + e.HasBp
                               + " 头顶高=" + e.HeadOffsetY.ToString("F2", CultureInfo.InvariantCulture)
                               + " 蓝图名=[" + e.BpName + "] 物体名=[" + e.GoName + "] 显示名=[" + e.Name + "]");
                }

                // The list of workshop entries is logged once, on the first scan that finds any.
                if (!_loggedCustom)
                {
                    StringBuilder cb = null;
                    int cc = 0;
                    foreach (Entry e in _entries) if (e.Custom)
                    {
                        if (cb == null) cb = new StringBuilder();
                        if (cc > 0) cb.Append(", ");
                        cb.Append(e.Name);
                        cc++;
                    }
                    if (cc > 0)
                    {
                        _loggedCustom = true;
                        Diag.Write("[标注] 其中工坊自定义兵种=" + cc + "：" + cb.ToString());
                    }
                }
            }
            catch (Exception ex) { Diag.Write("[标注] 扫描兵种失败: " + ex.Message); }
        }

        /// <summary>
        /// Fills an entry from its unit. The display name falls back from the blueprint's Name
        /// property to the database entity name, then the game object name, and finally "?". Custom
        /// units keep the cleaned name; others go through Localize. Any exception leaves Name as
        /// "?".
        /// </summary>
        private static void ResolveEntry(Entry e)
        {
            try
            {
                Unit u = e.Unit;
                UnitBlueprint bp = BlueprintOf(u);
                e.HasBp = bp != null;

                Transform head = UnitHead(u);
                // Example: a head 1.8 above the unit origin gives 1.8, while one only 0.2 above
                // keeps the 1.2 default.
                float headY = 1.2f;
                if (head != null)
                {
                    float dy = head.position.y - u.transform.position.y;
                    if (dy > 0.3f) headY = dy;
                }
                e.HeadOffsetY = headY;

                // A unit counts as custom if the blueprint reports IsCustomUnit or IsModUnit as
                // true, or has a positive ModID. A null blueprint gives false and 0.
                bool custom = GetBoolProp(bp, "IsCustomUnit") || GetBoolProp(bp, "IsModUnit") || GetIntProp(bp, "ModID") > 0;

                DatabaseEntity ent = EntityOf(u, bp);
                string entityName = null;
                if (bp != null)
                {
                    // Read through reflection on the blueprint's runtime type, so a Name property
                    // is found whether it is public or not.
                    PropertyInfo pName = bp.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object v = pName == null ? null : pName.GetValue(bp, null);
                    entityName = v as string;
                }
                string dbName = ent == null ? null : ent.Name;
                string goName = null;
                try { goName = u.gameObject.name; } catch { goName = null; }

                string raw = entityName;
                if (string.IsNullOrEmpty(raw)) raw = dbName;
                if (string.IsNullOrEmpty(raw)) raw = goName;
                if (string.IsNullOrEmpty(raw)) raw = "?";

                e.Custom = custom;
                e.BpName = entityName;
                e.GoName = goName;

                string clean = CleanDisplayName(raw);
                e.Raw = raw;
                e.Name = custom ? clean : Localize(clean);

                Vector3 wp = u.transform.position;
                // Invariant culture keeps '.' as the decimal point, e.g. "X 12.3  Y 0.0  Z -4.5".
                e.Coord = "X " + wp.x.ToString("F1", CultureInfo.InvariantCulture)
                          + "  Y " + wp.y.ToString("F1", CultureInfo.InvariantCulture)
                          + "  Z " + wp.z.ToString("F1", CultureInfo.InvariantCulture);
                e.TeamCol = ResolveTeamColor(u);
                // GUIContent objects are built once here and reused by Relayout and Draw.
                e.NameGc = new GUIContent(e.Name);
                e.CoordGc = new GUIContent(e.Coord);
            }
            catch { e.Name = "?"; }
        }

        /// <summary>
        /// Measures an entry against width avail. Each font shrinks one point at a time until its
        /// text fits or a minimum is reached, then the sizes and box size are stored. An exception
        /// leaves the entry's earlier values.
        /// </summary>
        private static void Relayout(Entry e, float avail)
        {
            try
            {
                // Empty text is replaced so that measuring never gives a zero-size box.
                if (string.IsNullOrEmpty(e.Name)) e.Name = "?";
                if (string.IsNullOrEmpty(e.Coord)) e.Coord = "X 0.0  Y 0.0  Z 0.0";

                if (e.NameGc == null) e.NameGc = new GUIContent(e.Name);
                else e.NameGc.text = e.Name;
                if (e.CoordGc == null) e.CoordGc = new GUIContent(e.Coord);
                else e.CoordGc.text = e.Coord;

                const int NameBase = 13;
                const int CoordBase = 11;
                const int NameMin = 10;
                const int CoordMin = 9;

                _nameStyle.fontSize = NameBase;
                _coordStyle.fontSize = CoordBase;

                Vector2 ns = _nameStyle.CalcSize(e.NameGc);
                // Example: a name 1100 px wide at size 13 with avail 1036 drops to 12 and is
                // measured again. At size 10 the loop stops, even if the name is still wider than
                // avail.
                while (ns.x > avail && _nameStyle.fontSize > NameMin)
                {
                    _nameStyle.fontSize--;
                    ns = _nameStyle.CalcSize(e.NameGc);
                }

                Vector2 cs = _coordStyle.CalcSize(e.CoordGc);
                while (cs.x > avail && _coordStyle.fontSize > CoordMin)
                {
                    _coordStyle.fontSize--;
                    cs = _coordStyle.CalcSize(e.CoordGc);
                }

                e.NameSize = _nameStyle.fontSize;
                e.CoordSize = _coordStyle.fontSize;
                e.NameW = ns.x;
                e.CoordW = cs.x;
                // Heights have floors of 18 and 15 px, so small fonts still leave room.
                e.NameH = Mathf.Max(18f, _nameStyle.CalcHeight(e.NameGc, avail));
                e.CoordH = Mathf.Max(15f, _coordStyle.CalcHeight(e.CoordGc, avail));

                float w = Mathf.Max(e.NameW, e.CoordW);
                // Example: widest text of 100 px gives 100 × 1.08 + 20 = 128. Anything under 120
                // is raised to 120, and the cap is the full box fraction of the screen width.
                e.BoxW = Mathf.Clamp(w * 1.08f + 20f, 120f, Screen.width * MaxBoxWidthRatio);
                // 6 px top padding, the name, a 4 px gap, the coordinates, then 6 px bottom
                // padding. The smallest possible box is 6 + 18 + 4 + 15 + 6 = 49 px.
                e.BoxH = 6f + e.NameH + 4f + e.CoordH + 6f;
            }
            catch { }
        }

        /// <summary>
        /// Orders entries by distance from the camera, nearest first. Without a camera the order is
        /// left as it is, and pairs with a destroyed unit compare equal.
        /// </summary>
        private static void SortByDistance()
        {
            try
            {
                if (_cam == null) _cam = ResolveCamera();
                if (_cam == null) return;
                Vector3 cp = _cam.transform.position;
                _entries.Sort((a, b) =>
                {
                    if (a.Unit == null || b.Unit == null) return 0;
                    float da = Vector3.Distance(a.Unit.transform.position, cp);
                    float db = Vector3.Distance(b.Unit.transform.position, cp);
                    return da.CompareTo(db);
                });
            }
            catch { }
        }

        /// <summary>
        /// Paints every visible entry. Layout was prepared by Scan and Relayout, so apart from late
        /// layout this path only reads entry state.
        /// </summary>
        internal static void Draw()
        {
            if (_alpha <= 0.001f || _entries.Count == 0) return;
            try
            {
                // Only the repaint event draws, so layout and input events do no painting.
                if (Event.current != null && Event.current.type != EventType.Repaint) return;

                EnsureStyles();

                _cam = ResolveCamera();
                if (_cam == null) return;

                float maxBoxW = Screen.width * MaxBoxWidthRatio;
                if (_layoutDirty || _lastLayoutW != maxBoxW)
                {
                    for (int k = 0; k < _entries.Count; k++) Relayout(_entries[k], maxBoxW - 20f);
                    _layoutDirty = false;
                    _lastLayoutW = maxBoxW;
                }

                int drawn = 0;
                for (int i = 0; i < _entries.Count && drawn < MaxLabels; i++)
                {
                    Entry e = _entries[i];
                    if (e.Unit == null) continue;
                    // A width still near zero means this entry was never measured, e.g. it was
                    // added while layout was clean. EnsureStyles has already run at this point, so
                    // measuring works.
                    if (e.BoxW <= 1f) Relayout(e, maxBoxW - 20f);

                    float offset = Mathf.Min(i * StaggerPer, StaggerMax);
                    // Example: entry 4 has offset 0.1, so at Prog 0.55 local is (0.55 − 0.1) / 0.9
                    // = 0.5. Dividing by 1 − offset lets local reach 1 when Prog does.
                    float local = Mathf.Clamp01((e.Prog - offset) / Mathf.Max(0.001f, 1f - offset));
                    if (local <= 0.01f) continue;

                    Vector3 worldHead = e.Unit.transform.position + Vector3.up * e.HeadOffsetY;
                    Vector3 sp = _cam.WorldToScreenPoint(worldHead);
                    // Negative z means the point is behind the camera, where the projection would
                    // be mirrored onto the screen.
                    if (sp.z < 0f) continue;

                    // Screen points count y from the bottom and GUI rects count from the top, so y
                    // is flipped.
                    Vector2 headTip = new Vector2(sp.x, Screen.height - sp.y);

                    Color tc = e.TeamCol;
                    float globalA = _alpha * local;
                    float eased = EaseOut(local);

                    float boxW = e.BoxW;
                    float boxH = e.BoxH;
                    float nameH = e.NameH;
                    float coordH = e.CoordH;

                    _nameStyle.fontSize = e.NameSize;
                    _coordStyle.fontSize = e.CoordSize;

                    // The box is centred on the unit and kept 4 px inside the left and right
                    // screen edges.
                    float boxX = headTip.x - boxW * 0.5f;
                    boxX = Mathf.Clamp(boxX, 4f, Screen.width - boxW - 4f);
                    float above = headTip.y - BoxGapPx - boxH;
                    bool aboveOk = above >= 4f;
                    // The box sits above the unit when its top stays at least 4 px below the
                    // screen top; otherwise it goes below the unit. It is then clamped to stay on
                    // screen vertically.
                    float boxY = aboveOk ? above : (headTip.y + BoxGapPx);
                    boxY = Mathf.Clamp(boxY, 4f, Mathf.Max(4f, Screen.height - boxH - 4f));

                    // Width grows with the eased progress from the box's left edge; e.g. local 0.5
                    // eases to 0.75 of the full width.
                    Rect box = new Rect(boxX, boxY, boxW * eased, boxH);
                    if (box.width < 4f || box.height < 4f) continue;

                    // The connector starts at the box edge facing the unit: bottom centre when the
                    // box is above, top centre when it is below.
                    Vector2 boxEdge = aboveOk
                        ? new Vector2(box.x + box.width * 0.5f, box.yMax)
                        : new Vector2(box.x + box.width * 0.5f, box.yMin);

                    DrawLine(boxEdge, headTip,
                        Plugin.WithAlpha(tc, 0.85f * globalA), 2f);
                    // The arrow head sits at the unit's head point and its arms run back toward the
                    // box, so it points at the unit.
                    DrawArrowHead(headTip, boxEdge,
                        Plugin.WithAlpha(tc, 0.95f * globalA), 7f);

                    GUI.color = Plugin.WithAlpha(tc, globalA);
                    // A 6 px dot marks the head point.
                    GUI.DrawTexture(new Rect(headTip.x - 3f, headTip.y - 3f, 6f, 6f), _boxTex);
                    GUI.color = Color.white;

                    // Dark translucent fill, then four 1 px borders in the team colour.
                    GUI.color = new Color(0.07f, 0.07f, 0.10f, 0.72f * globalA);
                    GUI.DrawTexture(box, _boxTex);
                    GUI.color = new Color(tc.r, tc.g, tc.b, 0.90f * globalA);
                    GUI.DrawTexture(new Rect(box.x, box.y, box.width, 1f), _boxTex);
                    GUI.DrawTexture(new Rect(box.x, box.yMax - 1f, box.width, 1f), _boxTex);
                    GUI.DrawTexture(new Rect(box.x, box.y, 1f, box.height), _boxTex);
                    GUI.DrawTexture(new Rect(box.xMax - 1f, box.y, 1f, box.height), _boxTex);
                    GUI.color = Color.white;

                    // Text rects use the animated width while the font size stays fixed, so the
                    // text is centred in the growing box.
                    float padX = 10f;
                    float iw = box.width - padX * 2f;
                    float y = box.y + 6f;
                    Rect nameRect = new Rect(box.x + padX, y, iw, nameH);
                    Rect coordRect = new Rect(box.x + padX, y + nameH + 4f, iw, coordH);

                    _nameStyle.normal.textColor = Plugin.WithAlpha(tc, globalA);
                    _coordStyle.normal.textColor = Plugin.WithAlpha(Color.white, globalA * 0.90f);

                    GUI.Label(nameRect, e.NameGc, _nameStyle);
                    GUI.Label(coordRect, e.CoordGc, _coordStyle);

                    drawn++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws two 1 px strokes from tip. Each ends size pixels along the direction toward the
        /// second point and 0.55 × size to one side. Points closer than 1 px draw nothing.
        /// </summary>
        private static void DrawArrowHead(Vector2 tip, Vector2 toward, Color c, float size)
        {
            Vector2 dir = toward - tip;
            if (dir.magnitude < 1f) return;
            dir.Normalize();
            Vector2 left = new Vector2(-dir.y, dir.x);
            Vector2 p1 = tip + dir * size + left * size * 0.55f;
            Vector2 p2 = tip + dir * size - left * size * 0.55f;
            DrawLine(tip, p1, c, 1f);
            DrawLine(tip, p2, c, 1f);
        }

        /// <summary>
        /// Draws a segment as a tinted texture rotated about a. The GUI matrix is rotated by the
        /// segment's angle, a horizontal strip of length len and the given width is drawn, and the
        /// rotation is undone. GUI.color is reset to white afterwards.
        /// </summary>
        private static void DrawLine(Vector2 a, Vector2 b, Color c, float width)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 1f) return;
            float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            GUI.color = c;
            GUIUtility.RotateAroundPivot(ang, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), _boxTex);
            GUIUtility.RotateAroundPivot(-ang, a);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Quadratic ease-out: 0.5 gives 0.75, and 0.8 gives 0.96.
        /// </summary>
        private static float EaseOut(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// Returns the cached camera while its object exists. Otherwise it tries Camera.main, then
        /// reads the m_camera field of a SandboxPlacementCamera in the scene. The result is stored
        /// in _cam and may still be null.
        /// </summary>
        private static Camera ResolveCamera()
        {
            if (_cam != null && _cam.gameObject != null) return _cam;
            _cam = null;
            try { _cam = Camera.main; } catch { }
            if (_cam != null && _cam.gameObject != null) return _cam;
            try
            {
                MonoBehaviour spc = UnityEngine.Object.FindObjectOfType(typeof(SandboxPlacementCamera)) as MonoBehaviour;
                if (spc != null)
                {
                    FieldInfo f = typeof(SandboxPlacementCamera).GetField("m_camera", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object v = f == null ? null : f.GetValue(spc);
                    _cam = v as Camera;
                }
            }
            catch { }
            return _cam;
        }

        /// <summary>
        /// Reports whether the pause menu is open. The menu type is found once by name among the
        /// types of the assembly that holds SceneSettings. An IsActive property is preferred, with
        /// the interactable flag of the escapeMenuButtonGroup canvas group as fallback. Any failure
        /// counts as closed.
        /// </summary>
        private static bool EscapeMenuOpen()
        {
            try
            {
                if (_escapeType == null)
                {
                    Type[] sceneAsm = null;
                    try { sceneAsm = typeof(SceneSettings).Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle) { sceneAsm = rtle.Types; }
                    if (sceneAsm != null)
                    {
                        for (int i = 0; i < sceneAsm.Length; i++)
                        {
                            Type t = sceneAsm[i];
                            if (t == null || t.Name != "EscapeMenuComponent") continue;
                            _escapeType = t;
                            _fEscapeGroup = t.GetField("escapeMenuButtonGroup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            _pEscapeActive = t.GetProperty("IsActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            break;
                        }
                    }
                    // Logged once, with whether the type and property were found and the current
                    // value.
                    if (!_loggedEscape)
                    {
                        _loggedEscape = true;
                        bool inst = false;
                        if (_pEscapeActive != null)
                        {
                            Component c = UnityEngine.Object.FindObjectOfType(_escapeType) as Component;
                            if (c != null)
                            {
                                object v = _pEscapeActive.GetValue(c, null);
                                try { inst = (bool)v; } catch { inst = false; }
                            }
                        }
                        Diag.Write("[标注] ESC菜单组件=" + (_escapeType == null ? "未找到" : "找到")
                                   + " IsActive属性=" + (_pEscapeActive != null)
                                   + " 当前IsActive=" + inst);
                    }
                    if (_escapeType == null) return false;
                }
                Component comp = UnityEngine.Object.FindObjectOfType(_escapeType) as Component;
                if (comp == null) return false;
                if (_pEscapeActive != null)
                {
                    object v = _pEscapeActive.GetValue(comp, null);
                    // Anything that is not a boxed bool counts as closed.
                    try { return (bool)v; } catch { return false; }
                }
                if (_fEscapeGroup != null)
                {
                    CanvasGroup cg = _fEscapeGroup.GetValue(comp) as CanvasGroup;
                    if (cg != null) return cg.interactable;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Builds the label styles, font and white texture on first use. It must run inside a GUI
        /// call because it copies GUI.skin.label. Returns at once when all three already exist.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_nameStyle != null && _coordStyle != null && _boxTex != null) return;
            try
            {
                if (_font == null)
                {
                    try
                    {
                        // Tries a list of OS font names in order. If no font results, the built-in
                        // Arial resource is loaded instead.
                        _font = Font.CreateDynamicFontFromOSFont(
                            new string[] { "Microsoft YaHei", "微软雅黑", "SimHei", "SimSun", "Arial" }, 15);
                    }
                    catch { }
                    if (_font == null)
                    {
                        try { _font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font; }
                        catch { }
                    }
                }
                // Zero padding and margin keep CalcSize equal to the text itself, which Relayout
                // relies on. Rich text is off, so any tags would show as plain text.
                _nameStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _font,
                    fontSize = 13,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    richText = false,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0),
                    fixedHeight = 0f,
                };
                _coordStyle = new GUIStyle(GUI.skin.label)
                {
                    font = _font,
                    fontSize = 11,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    richText = false,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0),
                    fixedHeight = 0f,
                };
                // One white pixel, tinted by GUI.color, draws every fill, border and line.
                _boxTex = new Texture2D(1, 1);
                _boxTex.SetPixel(0, 0, Color.white);
                _boxTex.Apply();
            }
            catch { }
        }

        /// <summary>
        /// Removes angle-bracket tags and trims surrounding whitespace. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string CleanDisplayName(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return _tagRegex.Replace(s, "").Trim();
        }

        /// <summary>
        /// Looks up raw through the game's Localizer.GetSinglePhrase, found once by reflection and
        /// invoked statically with a null argument array. A leading "[LOCAL] " is stripped before
        /// lookup. An empty result, or one equal to the lookup key, returns raw unchanged, prefix
        /// included.
        /// </summary>
        private static string Localize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            try
            {
                if (_mLocalize == null)
                {
                    if (_localizerType == null)
                    {
                        Type[] sceneAsm = null;
                        try { sceneAsm = typeof(SceneSettings).Assembly.GetTypes(); }
                        catch (ReflectionTypeLoadException rtle) { sceneAsm = rtle.Types; }
                        if (sceneAsm != null)
                        {
                            for (int i = 0; i < sceneAsm.Length; i++)
                            {
                                Type t = sceneAsm[i];
                                if (t == null || t.Name != "Localizer") continue;
                                _localizerType = t;
                                break;
                            }
                        }
                    }
                    if (_localizerType != null)
                        _mLocalize = _localizerType.GetMethod("GetSinglePhrase", new Type[] { typeof(string), typeof(string[]) });
                }
                if (!_loggedLocalizer)
                {
                    _loggedLocalizer = true;
                    Diag.Write("[标注] 本地化绑定=" + (_mLocalize != null) + " Localizer类型=" + (_localizerType != null));
                }
                if (_mLocalize == null) return raw;

                // "[LOCAL] " is 8 characters long.
                string vanilla = raw.StartsWith("[LOCAL] ") ? raw.Substring(8) : raw;
                object result = _mLocalize.Invoke(null, new object[] { vanilla, null });
                string s = result as string;
                if (string.IsNullOrEmpty(s)) return raw;
                return s == vanilla ? raw : s;
            }
            catch { }
            return raw;
        }

        /// <summary>
        /// Reads a property of any visibility by name. A null object, missing property or non-bool
        /// value gives false.
        /// </summary>
        private static bool GetBoolProp(object obj, string propName)
        {
            try
            {
                if (obj == null) return false;
                PropertyInfo pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null) return false;
                object v = pi.GetValue(obj, null);
                try { return (bool)v; } catch { return false; }
            }
            catch { return false; }
        }

        /// <summary>
        /// Works like GetBoolProp for an int. A null object, missing property or non-int value
        /// gives 0.
        /// </summary>
        private static int GetIntProp(object obj, string propName)
        {
            try
            {
                if (obj == null) return 0;
                PropertyInfo pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi == null) return 0;
                object v = pi.GetValue(obj, null);
                try { return (int)v; } catch { return 0; }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads the unit's Head field and caches the field lookup. Returns null when the unit or
        /// the field is missing.
        /// </summary>
        private static Transform UnitHead(Unit u)
        {
            try
            {
                if (u == null) return null;
                if (_fUnitHead == null) _fUnitHead = typeof(Unit).GetField("Head", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (_fUnitHead == null) return null;
                return _fUnitHead.GetValue(u) as Transform;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the unitBlueprint field by reflection. Returns null on any failure.
        /// </summary>
        private static UnitBlueprint BlueprintOf(Unit u)
        {
            try
            {
                FieldInfo fBp = typeof(Unit).GetField("unitBlueprint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object v = fBp == null ? null : fBp.GetValue(u);
                return v as UnitBlueprint;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries the blueprint's Entity property, then its m_entity field, then the unit's own
        /// Entity property and m_entity field. Returns the first non-null entity, or null when none
        /// gives one.
        /// </summary>
        private static DatabaseEntity EntityOf(Unit u, UnitBlueprint bp)
        {
            try
            {
                if (bp != null)
                {
                    PropertyInfo pInfo = typeof(UnitBlueprint).GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (pInfo != null)
                    {
                        DatabaseEntity ent = pInfo.GetValue(bp, null) as DatabaseEntity;
                        if (ent != null) return ent;
                    }
                    FieldInfo fEnt = typeof(UnitBlueprint).GetField("m_entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object v = fEnt == null ? null : fEnt.GetValue(bp);
                    DatabaseEntity ent2 = v as DatabaseEntity;
                    if (ent2 != null) return ent2;
                }
                PropertyInfo pU = typeof(Unit).GetProperty("Entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pU != null)
                {
                    DatabaseEntity ent = pU.GetValue(u, null) as DatabaseEntity;
                    if (ent != null) return ent;
                }
                FieldInfo fU = typeof(Unit).GetField("m_entity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fU != null)
                {
                    DatabaseEntity ent = fU.GetValue(u) as DatabaseEntity;
                    if (ent != null) return ent;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps the unit's Team field to light red or light blue. Any other value, or a failed
        /// read, gives light grey.
        /// </summary>
        private static Color ResolveTeamColor(Unit u)
        {
            try
            {
                if (_fTeam == null) _fTeam = typeof(Unit).GetField("Team", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object tv = _fTeam == null ? null : _fTeam.GetValue(u);
                Team t;
                // Unboxing a null or non-Team value throws, so default(Team) is used instead.
                try { t = (Team)tv; } catch { t = default(Team); }
                if (t == Team.Red) return new Color(1.00f, 0.38f, 0.38f);
                if (t == Team.Blue) return new Color(0.38f, 0.62f, 1.00f);
            }
            catch { }
            return new Color(0.92f, 0.92f, 0.92f);
        }
    }
}
