/*
 * Keeps the game's placement-transparency parts solid while a config toggle is on, reaching the
 * game's component only by reflection on a type found by name. EnsureType resolves and caches that
 * type, its collider and material-table fields and two of its methods, and every entry point calls
 * it first. Tick runs the standing per-frame pass and rescans instances every half second, while
 * BeforeTransparent, SolidifyNow and ToggleNow(true) each run a single pass through Apply.
 * ToggleNow(false) and MakeTransparentDirect rebuild the transparent materials from the
 * component's own table and disable its colliders. The cached instance list, the scan deadline and
 * the published counters are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TabsFreePlacement
{
    /// <summary>
    /// 虚化变真：开关打开时，游戏的 PiratePlacementTransparency 部件保持实体，不再虚化。
    /// 做法：按名反射找到该组件及其 colliders / Materials 字段，
    /// 把被关掉的碰撞体重新打开，并调用原版 MakeVisable 恢复材质。
    /// 关闭时按 Materials 表写回透明材质并关掉碰撞体，交还原版虚化。
    /// 只动本地显示。
    /// </summary>
    internal static class GhostSolid
    {
        // ---- 虚化组件探测：挂补丁和补丁自检共用同一条路 ----
        internal static MethodInfo MakeTransparentMethod()
        {
            // Any resolution exception is swallowed, so the caller gets null whenever the method
            // could not be found, and a non-null result once the type has been resolved.
            try { EnsureType(); } catch { }
            return _makeTransparent;
        }

        private static bool On()
        {
            // A config entry that is not yet bound counts as off, so nothing below runs before the
            // setting exists.
            return Plugin.GhostSolidOn != null && Plugin.GhostSolidOn.Value;
        }

        // ---- 原版切虚化前的拦截口 ----
        internal static bool BeforeTransparent()
        {
            // Returns true only after Apply(true) has finished. Returns false when the toggle is
            // off, when the type can't be resolved, or when anything throws, so every failure
            // reports that the switch was not taken over.
            try
            {
                if (!On())
                {
                    return false;
                }
                if (!EnsureType())
                {
                    return false;
                }
                Apply(true);
                return true;
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 拦截虚化失败: " + e.Message);
                return false;
            }
        }

        // ---- 立刻重做一次，零件放瞬间就是实体的 ----
        internal static void SolidifyNow(bool forceVisual)
        {
            // Uses the same gating as BeforeTransparent. forceVisual lets the caller choose
            // whether the make-visible method runs even when every collider is already enabled.
            try
            {
                if (!On())
                {
                    return;
                }
                if (!EnsureType())
                {
                    return;
                }
                Apply(forceVisual);
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 立即实体化失败: " + e.Message);
            }
        }

        // ---- 扫一遍所有虚化部件：抓快照、补回碰撞体，需要时调用 MakeVisable ----
        private static void Apply(bool forceVisual)
        {
            // mask gets one bit for each Unity layer (0–31) that holds a collider of any part. For
            // example, colliders on layers 8 and 10 give 0x100 | 0x400 = 0x500.
            int mask = 0;
            int parts = 0;
            int cnt = 0;
            UnityEngine.Object[] objs = null;
            try
            {
                // If the search throws, objs stays null and the code falls through to publish zero
                // counters and a null cache.
                objs = UnityEngine.Object.FindObjectsOfType(_type);
            }
            catch { }
            if (objs != null)
            {
                for (int i = 0; i < objs.Length; i++)
                {
                    UnityEngine.Object o = objs[i];
                    if (o == null)
                    {
                        continue;
                    }
                    parts++;
                    Collider[] cs = null;
                    // A null or wrong-typed field value leaves cs null, which skips all collider
                    // work for this part but still takes the snapshot.
                    try { cs = _fieldColliders.GetValue(o) as Collider[]; }
                    catch { }
                    // Runs before the make-visible call and the collider changes, so a part first
                    // seen here is recorded in the state it had before this pass changed it.
                    Snapshot(o, cs);
                    bool anyOff = false;
                    if (cs != null)
                    {
                        for (int j = 0; j < cs.Length; j++)
                        {
                            Collider c = cs[j];
                            if (c == null)
                            {
                                continue;
                            }
                            if (!c.enabled)
                            {
                                anyOff = true;
                            }
                            // Layers are collected from every non-null collider, whether it was on
                            // or off.
                            mask |= 1 << c.gameObject.layer;
                        }
                    }
                    // The make-visible method runs before the colliders are re-enabled. It runs
                    // only when the caller forces it or when at least one collider was found off.
                    if (_makeVisible != null && (forceVisual || anyOff))
                    {
                        try { _makeVisible.Invoke(o, null); }
                        catch (Exception e)
                        {
                            Diag.Write("[虚化] MakeVisable 调用失败: " + e.Message);
                        }
                    }
                    if (cs != null)
                    {
                        // cnt counts only the colliders switched from off to on in this pass,
                        // summed over all parts.
                        for (int k = 0; k < cs.Length; k++)
                        {
                            Collider c = cs[k];
                            if (c != null && !c.enabled)
                            {
                                c.enabled = true;
                                cnt++;
                            }
                        }
                    }
                }
            }
            // Publishing the list and moving the next scan ScanSec ahead lets Tick reuse this
            // result instead of rescanning at once.
            _objs = objs;
            _nextScan = Time.unscaledTime + ScanSec;
            // These three counters are the published results that Tick and LogState also write and
            // read.
            ExtraMask = mask;
            Parts = parts;
            CollidersOn = cnt;
        }

        // ---- 按钮：立刻切换实体/虚化（从菜单触发）----
        internal static void ToggleNow(bool solid)
        {
            // Gives up quietly when the type can't be resolved. Otherwise it works on the cached
            // list and scans once if there is none.
            try
            {
                if (!EnsureType())
                {
                    return;
                }
                if (_objs == null)
                {
                    Scan();
                }
                // If the scan also failed there is nothing to toggle.
                if (_objs == null)
                {
                    return;
                }
                // Setting _wasOn makes Tick treat the toggle as already active, so Tick skips its
                // own first-on pass.
                if (solid)
                {
                    // 变回实体：碰撞体复位 + MakeVisable（反射调用原版方法）
                    _wasOn = true;
                    Apply(true);
                    Diag.Write("[虚化] 按钮：已立刻变回实体（部件=" + Parts + "）");
                }
                else
                {
                    // 交还原版虚化
                    int n = 0;
                    for (int i = 0; i < _objs.Length; i++)
                    {
                        UnityEngine.Object o = _objs[i];
                        if (o == null)
                        {
                            continue;
                        }
                        // Each live part gets its table-built transparent materials and has every
                        // collider disabled. n counts only those live parts.
                        MakeTransparentDirect(o);
                        n++;
                    }
                    ExtraMask = 0;
                    CollidersOn = 0;
                    // Parts takes the full array length, destroyed entries included, while the log
                    // below reports the live count n.
                    Parts = _objs.Length;
                    _wasOn = false;
                    // The dump has to run before the cache is cleared, because it reads _objs.
                    DumpParts("off");
                    _objs = null;     // 不再常驻扫描，避免把玩家想透明的零件又拉回实体
                    Diag.Write("[虚化] 按钮：已立刻交还原版虚化（部件=" + n + "）");
                }
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 按钮切换失败: " + e.Message);
            }
        }

        // ---- 每个部件第一次见到时的快照：材质数组和碰撞体开关 ----
        private static readonly Dictionary<UnityEngine.Object, Material[]> _snapMats = new Dictionary<UnityEngine.Object, Material[]>();
        /// <summary>
        /// Both maps are keyed by the Unity object and filled together by Snapshot. Nothing in this
        /// class removes entries, so a destroyed part keeps its entry.
        /// </summary>
        private static readonly Dictionary<UnityEngine.Object, bool[]> _snapCols = new Dictionary<UnityEngine.Object, bool[]>();

        /// <summary>
        /// Only the materials map is checked for presence, so a part with an entry, even a null
        /// array, is never snapshotted again. Materials come from the part's own Renderer and are
        /// cloned so the saved array is separate from the one read. Collider states are stored by
        /// index, and a null collider is recorded as off.
        /// </summary>
        private static void Snapshot(UnityEngine.Object o, Collider[] cs)
        {
            try
            {
                if (_snapMats.ContainsKey(o))
                {
                    return;
                }
                Component c = o as Component;
                Renderer r = c == null ? null : c.GetComponent(typeof(Renderer)) as Renderer;
                Material[] m = r == null ? null : r.sharedMaterials;
                _snapMats[o] = m == null ? null : (Material[])m.Clone();
                bool[] en = null;
                if (cs != null)
                {
                    en = new bool[cs.Length];
                    for (int i = 0; i < cs.Length; i++)
                    {
                        en[i] = cs[i] != null && cs[i].enabled;
                    }
                }
                _snapCols[o] = en;
            }
            catch { }
        }

        /// <summary>虚化组件低频探针（1.5 秒一次），碰到新实例就抓快照</summary>
        internal static void Probe()
        {
            try
            {
                if (!EnsureType())
                {
                    return;
                }
                float now = Time.unscaledTime;
                // _probeNext holds the time of the last accepted probe, not a deadline, so calls
                // within 1.5 s of it do nothing.
                if (now - _probeNext < 1.5f)
                {
                    return;
                }
                _probeNext = now;
                UnityEngine.Object[] objs = null;
                try
                {
                    objs = UnityEngine.Object.FindObjectsOfType(_type);
                }
                catch
                {
                    objs = null;
                }
                if (objs == null)
                {
                    return;
                }
                // Probe also replaces the shared cache that Tick and ToggleNow read.
                _objs = objs;
                // _probeCount starts at -1, so the first successful probe always logs, and later
                // probes log only when the instance count changes.
                if (objs.Length != _probeCount)
                {
                    _probeCount = objs.Length;
                    DumpParts("probe");
                }
                // Probe only records snapshots. It enables no colliders and changes no materials.
                for (int i = 0; i < objs.Length; i++)
                {
                    UnityEngine.Object o = objs[i];
                    if (o == null)
                    {
                        continue;
                    }
                    Collider[] cs = null;
                    try { cs = _fieldColliders == null ? null : _fieldColliders.GetValue(o) as Collider[]; }
                    catch { }
                    Snapshot(o, cs);
                }
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 探针失败: " + e.Message);
            }
        }

        /// <summary>
        /// Refreshes only the list and the scan deadline, and touches no colliders or counters. A
        /// failed search leaves the cache null, so Tick returns early with zeroed counters.
        /// </summary>
        private static void Scan()
        {
            try
            {
                _objs = UnityEngine.Object.FindObjectsOfType(_type);
            }
            catch
            {
                _objs = null;
            }
            _nextScan = Time.unscaledTime + ScanSec;
        }

        // ---- 排查日志：每个部件报「编号/名字、整张地图层级路径、碰撞体数、开启数、材质、解析到的字段」 ----
        private static string PathName(Component c)
        {
            // Walks up to the scene root, putting each parent's name in front. For example, Part
            // under Unit under Root gives "Root/Unit/Part".
            try
            {
                Transform t = c.transform;
                string p = t.name;
                while (t.parent != null)
                {
                    t = t.parent;
                    p = t.name + "/" + p;
                }
                return p;
            }
            catch
            {
                // On any exception it falls back to the component's own name, or "?" when there is
                // no component.
                return c == null ? "?" : c.name;
            }
        }

        /// <summary>
        /// Logs one line per live cached part: its path, layer, collider count and enabled count,
        /// current renderer materials, and each material-table element. Every reflection read is
        /// guarded, so a missing field just gives an empty or default entry.
        /// </summary>
        private static void DumpParts(string tag)
        {
            try
            {
                if (_objs == null) return;
                for (int i = 0; i < _objs.Length; i++)
                {
                    UnityEngine.Object o = _objs[i];
                    if (o == null) continue;
                    Component c = o as Component;
                    Renderer r = c == null ? null : c.GetComponent(typeof(Renderer)) as Renderer;
                    string mats = "";
                    if (r != null)
                    {
                        Material[] ms = r.sharedMaterials;
                        if (ms != null)
                        {
                            foreach (Material m in ms)
                            {
                                mats += (m == null ? "<null>" : m.name) + ",";
                            }
                        }
                    }
                    int cn = 0;
                    int cnOn = 0;
                    Collider[] cs = null;
                    try { cs = _fieldColliders == null ? null : _fieldColliders.GetValue(o) as Collider[]; }
                    catch { }
                    if (cs != null)
                    {
                        cn = cs.Length;
                        foreach (Collider q in cs)
                            if (q != null && q.enabled) cnOn++;
                    }
                    // 材质表 Materials，元素字段 m_Material / m_oldMaterial / m_MaterialIndex
                    string mt = "";
                    try
                    {
                        // Each table element carries a current material, an old material and a
                        // slot index, read through the element fields that EnsureType cached.
                        Array mArr = _fieldMaterials == null ? null : _fieldMaterials.GetValue(o) as Array;
                        if (mArr != null)
                        {
                            for (int j = 0; j < mArr.Length; j++)
                            {
                                object e = mArr.GetValue(j);
                                Material cm = _fElemMat == null ? null : _fElemMat.GetValue(e) as Material;
                                Material om = _fElemOld == null ? null : _fElemOld.GetValue(e) as Material;
                                // Without the index field, the element's position in the table is
                                // used as its slot.
                                int oi = _fElemIdx == null ? j : Convert.ToInt32(_fElemIdx.GetValue(e));
                                mt += "[" + j + "] mat=" + (cm == null ? "<null>" : cm.name)
                                    + " old=" + (om == null ? "<null>" : om.name) + " idx=" + oi + "  ";
                            }
                        }
                    }
                    catch { }
                    Diag.Write("[虚化][" + tag + "] 部件[" + i + "] " + (c == null ? o.ToString() : PathName(c))
                        + " 图层=" + (c == null ? "?" : LayerMask.LayerToName(c.gameObject.layer))
                        + " 碰撞体=" + cn + " 开启=" + cnOn + " 材质=" + mats + " 字段=" + mt);
                }
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 部件清单失败: " + e.Message);
            }
        }

        /// <summary>把快照里保存的原始材质/碰撞体开关写回去；没有快照就直接交还虚化</summary>
        private static void RestoreSnapshot(object part)
        {
            // A part that was never snapshotted goes straight to MakeTransparentDirect.
            UnityEngine.Object o = part as UnityEngine.Object;
            Material[] mats;
            if (!_snapMats.TryGetValue(o, out mats))
            {
                MakeTransparentDirect(o);
                return;
            }
            try
            {
                Component c = o as Component;
                Renderer r = c == null ? null : c.GetComponent(typeof(Renderer)) as Renderer;
                if (r != null && mats != null)
                {
                    // The saved clone itself is assigned, so the snapshot entry and the renderer
                    // share that array afterwards.
                    r.sharedMaterials = mats;
                }
                bool[] en;
                _snapCols.TryGetValue(o, out en);
                // -1 in this line means the snapshot holds no array for that item.
                Diag.Write("[虚化] 还原快照 " + PathName(c) + " 材质数=" + (mats == null ? -1 : mats.Length)
                    + " 碰撞体数=" + (en == null ? -1 : en.Length));
                Collider[] cs = null;
                try { cs = _fieldColliders == null ? null : _fieldColliders.GetValue(o) as Collider[]; }
                catch { }
                if (cs != null && en != null)
                {
                    // Writes back only up to the shorter of the live and saved arrays, so
                    // colliders added after the snapshot keep their current state.
                    for (int i = 0; i < cs.Length && i < en.Length; i++)
                    {
                        if (cs[i] != null)
                        {
                            cs[i].enabled = en[i];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 快照还原失败: " + e.Message);
            }
        }

        // ---- 直接变回虚化：按 Materials 表把透明材质写进 sharedMaterials（按索引放位），再关掉碰撞体 ----
        private static void MakeTransparentDirect(object o)
        {
            Component c = o as Component;
            if (c == null)
            {
                return;
            }
            try
            {
                // Builds a new array with one slot per table element. Each element's material goes
                // into the slot named by its index: a two-element table with indices 1 and 0 puts
                // them in reverse order. An out-of-range index leaves its slot null.
                Array mArr = _fieldMaterials == null ? null : _fieldMaterials.GetValue(o) as Array;
                Renderer r = c.GetComponent(typeof(Renderer)) as Renderer;
                if (mArr != null && r != null)
                {
                    Material[] cur = new Material[mArr.Length];
                    for (int i = 0; i < mArr.Length; i++)
                    {
                        object e = mArr.GetValue(i);
                        int idx = _fElemIdx == null ? i : Convert.ToInt32(_fElemIdx.GetValue(e));
                        Material cm = _fElemMat == null ? null : _fElemMat.GetValue(e) as Material;
                        if (idx >= 0 && idx < cur.Length)
                        {
                            cur[idx] = cm;
                        }
                    }
                    r.sharedMaterials = cur;
                }
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 透明材质还原失败: " + e.Message);
            }
            // Collider disabling sits in its own try, so a failure while setting materials still
            // turns the colliders off.
            try
            {
                Collider[] cs = _fieldColliders == null ? null : _fieldColliders.GetValue(o) as Collider[];
                if (cs != null)
                {
                    for (int i = 0; i < cs.Length; i++)
                    {
                        if (cs[i] != null)
                        {
                            cs[i].enabled = false;
                        }
                    }
                }
            }
            catch { }
        }

        // ---- 主线程 Update 实体化：开关开着就常驻，把碰撞体和实体材质补回来 ----
        internal static void Tick()
        {
            try
            {
                if (!On())
                {
                    // On the first off tick after being on, only the cache and counters are
                    // cleared. This method writes nothing back to the parts.
                    if (_wasOn)
                    {
                        _wasOn = false;
                        _objs = null;
                        ExtraMask = 0;
                        Parts = 0;
                        CollidersOn = 0;
                        Diag.Write("[虚化] 开关关闭，虚化交还原版");
                    }
                    return;
                }
                if (!EnsureType())
                {
                    return;
                }
                // The first tick with the toggle on does a forced full Apply and returns, so the
                // incremental loop below starts on the next frame.
                if (!_wasOn)
                {
                    _wasOn = true;
                    Apply(true);
                    Diag.Write("[虚化] 开关开启，常驻保持实体化");
                    LogState();
                    return;
                }
                float now = Time.unscaledTime;
                // Rescans when the cache was dropped or once ScanSec (0.5 s) has passed since the
                // last scan.
                if (_objs == null || now >= _nextScan)
                {
                    Scan();
                }
                if (_objs == null || _objs.Length == 0)
                {
                    ExtraMask = 0;
                    Parts = 0;
                    CollidersOn = 0;
                    return;
                }
                int mask = 0;
                int cnt = 0;
                for (int i = 0; i < _objs.Length; i++)
                {
                    UnityEngine.Object o = _objs[i];
                    // A destroyed entry invalidates the whole cache. Returning here leaves the
                    // previous counters in place and forces a rescan on the next tick.
                    if (o == null)
                    {
                        _objs = null;
                        return;
                    }
                    Collider[] cs = null;
                    try { cs = _fieldColliders.GetValue(o) as Collider[]; }
                    catch { }
                    if (cs != null)
                    {
                        bool anyOff = false;
                        for (int j = 0; j < cs.Length; j++)
                        {
                            Collider c = cs[j];
                            if (c == null)
                            {
                                continue;
                            }
                            if (!c.enabled)
                            {
                                anyOff = true;
                            }
                            mask |= 1 << c.gameObject.layer;
                        }
                        // Unlike Apply, this pass calls make-visible and re-enables colliders only
                        // for parts with a disabled collider. In steady state it costs one field
                        // read and one collider walk per part.
                        if (anyOff)
                        {
                            if (_makeVisible != null)
                            {
                                try { _makeVisible.Invoke(o, null); }
                                catch (Exception e)
                                {
                                    Diag.Write("[虚化] 补回失败: " + e.Message);
                                }
                            }
                            for (int k = 0; k < cs.Length; k++)
                            {
                                Collider c = cs[k];
                                if (c != null && !c.enabled)
                                {
                                    c.enabled = true;
                                    cnt++;
                                }
                            }
                        }
                    }
                }
                ExtraMask = mask;
                Parts = _objs.Length;
                CollidersOn = cnt;
                // Parts is at least 1 here and _lastParts starts at -1, so the first populated
                // frame always dumps the list.
                if (Parts != _lastParts)
                {
                    _lastParts = Parts;
                    DumpParts("tick");
                }
                if (cnt > 0)
                {
                    Diag.Write("[虚化] 当帧补回碰撞体 x" + cnt);
                }
                // _lastMask changes only inside LogState, so a changed mask is offered to it every
                // frame until its 3 s throttle lets a log through.
                if (mask != _lastMask)
                {
                    LogState();
                }
            }
            catch (Exception e)
            {
                // Only the first Tick failure is logged, so an error that repeats every frame is
                // reported once.
                if (!_warned)
                {
                    _warned = true;
                    Diag.Write("[虚化] Tick 失败: " + e.Message);
                }
            }
        }

        private static void LogState()
        {
            try
            {
                // Logs at most once every 3 s. The first call always logs, because _lastMask
                // starts at -1.
                if (Time.unscaledTime - _lastLog < 3f && _lastMask >= 0)
                {
                    return;
                }
                _lastLog = Time.unscaledTime;
                _lastMask = ExtraMask;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Lists each set bit of ExtraMask as index:name. For example, 0x500 gives entries
                // for layers 8 and 10, and an unnamed layer shows "?".
                for (int i = 0; i < 32; i++)
                {
                    if ((ExtraMask & (1 << i)) != 0)
                    {
                        string nm = LayerMask.LayerToName(i);
                        sb.Append(i + ":" + (string.IsNullOrEmpty(nm) ? "?" : nm) + " ");
                    }
                }
                string map = "";
                try
                {
                    UnityEngine.SceneManagement.Scene sc = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                    map = sc.name;
                }
                catch { }
                Diag.Write("[虚化] 常驻实体化 地图=" + map + " 虚化部件=" + Parts + " 补回碰撞体=" + CollidersOn
                    + " 图层=" + (sb.Length == 0 ? "无" : sb.ToString().Trim()));
            }
            catch { }
        }

        /// <summary>
        /// Reflection handles, all filled by EnsureType. Only _type and _fieldColliders are
        /// required; the rest may stay null, and their uses are guarded or handed to the caller as
        /// is.
        /// </summary>
        private static Type _type;
        private static FieldInfo _fieldColliders;  // Collider[] colliders
        private static FieldInfo _fieldMaterials;  // 虚化部件材质表 Materials
        private static FieldInfo _fElemMat;        // 元素字段 m_Material
        private static FieldInfo _fElemIdx;        // 元素字段 m_MaterialIndex
        private static FieldInfo _fElemOld;        // 元素字段 m_oldMaterial
        private static MethodInfo _makeVisible;    // 原版 MakeVisable（按名反射调用）
        private static MethodInfo _makeTransparent;
        /// <summary>
        /// Rescan interval in unscaled seconds for Tick. Apply and Scan also use it to set
        /// _nextScan.
        /// </summary>
        private const float ScanSec = 0.5f;
        /// <summary>
        /// Results of the last pass: the OR of collider layer bits, the part count, and the number
        /// of colliders re-enabled in that pass.
        /// </summary>
        internal static int ExtraMask = 0;
        internal static int Parts = 0;
        internal static int CollidersOn = 0;
        /// <summary>
        /// These -1 starting values make the first comparisons in LogState, Tick and Probe always
        /// differ.
        /// </summary>
        private static int _lastMask = -1;
        private static int _lastParts = -1;
        private static int _probeCount = -1;
        /// <summary>
        /// Shared instance cache. Apply, Scan and Probe set it; ToggleNow(false), a destroyed entry
        /// in Tick and toggle-off clear it.
        /// </summary>
        private static UnityEngine.Object[] _objs;
        private static float _nextScan;
        private static float _lastLog = -100f;
        private static bool _wasOn;
        private static bool _warned;
        private static float _probeNext;

        private static bool EnsureType()
        {
            // Returns early once both required handles are cached. Until then, every call repeats
            // the full assembly search.
            if (_type != null && _fieldColliders != null)
            {
                return true;
            }
            // 在游戏程序集里按名找 PiratePlacementTransparency，再解析 colliders、Materials 及其元素字段
            try
            {
                // Types come from the game's assembly, reached through a known type in it. If
                // GetTypes throws, the catch below logs the error and the method returns false.
                Type[] types = typeof(Landfall.TABS.SceneSettings).Assembly.GetTypes();
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i].Name != "PiratePlacementTransparency")
                    {
                        continue;
                    }
                    _type = types[i];
                    _fieldColliders = _type.GetField("colliders", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _fieldMaterials = _type.GetField("Materials", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Element fields are looked up only when Materials is declared as an array
                    // type.
                    Type et = _fieldMaterials != null && _fieldMaterials.FieldType.IsArray ? _fieldMaterials.FieldType.GetElementType() : null;
                    if (et != null)
                    {
                        _fElemMat = et.GetField("m_Material", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        _fElemIdx = et.GetField("m_MaterialIndex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        _fElemOld = et.GetField("m_oldMaterial", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                    _makeVisible = _type.GetMethod("MakeVisable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _makeTransparent = _type.GetMethod("MakeTransparent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Diag.Write("[虚化] 找到原版虚化组件 " + _type.FullName
                        + " colliders字段=" + (_fieldColliders != null)
                        + " MakeVisable=" + (_makeVisible != null) + " MakeTransparent=" + (_makeTransparent != null));
                    // Stops at the first type whose simple name matches; the namespace is ignored.
                    break;
                }
                if (_type == null)
                {
                    Diag.Write("[虚化] 这个版本里没有 PiratePlacementTransparency 组件");
                }
            }
            catch (Exception e)
            {
                Diag.Write("[虚化] 类型探测失败: " + e.Message);
            }
            return _type != null && _fieldColliders != null;
        }
    }
}
