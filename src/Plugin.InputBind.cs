/*
 * Keeps the table of rebindable hotkeys and the capture step that turns the next key press into a
 * new binding. InitBinds pairs each hotkey config entry with its default key and its Chinese and
 * English labels. A panel click stores a row index in _bindListen. BindCaptureTick, polled from
 * Update, then reads the keyboard and hands the chosen key to ApplyBind, which writes the entry,
 * saves the file and logs any other row already using that key. ResetAllBinds writes every default
 * back at once.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace TabsFreePlacement
{
    // Plugin partial：输入状态 + 按键绑定（捕获新键 / 落盘 / 恢复默认）
    public partial class Plugin
    {
        // 输入框正在编辑数值时这些快捷键不触发（键盘归输入框）
        public static bool TypingInField;

        /// <summary>
        /// Slot order is the row order of the key panel. The config entries must already be bound
        /// in Awake, because a null Entry makes ApplyBind and the reset skip that row.
        /// </summary>
        private static void InitBinds()
        {
            _binds = new BindItem[8];
            _binds[0] = MakeBind(KeyToggle,      KeyCode.F2,  "悬空模式", "Air mode");
            _binds[1] = MakeBind(KeyStackMode,    KeyCode.O,   "堆叠模式", "Stack mode");
            _binds[2] = MakeBind(KeyHeight,       KeyCode.V,   "升降高度",   "Height key");
            _binds[3] = MakeBind(KeyLockX,        KeyCode.X,   "锁定 X 轴",    "Lock X");
            _binds[4] = MakeBind(KeyLockZ,        KeyCode.Z,   "锁定 Z 轴",    "Lock Z");
            _binds[5] = MakeBind(KeyLockY,        KeyCode.C,   "锁定 Y 轴",    "Lock Y");
            _binds[6] = MakeBind(KeyHint,         KeyCode.F1,  "提示栏", "Hint panel");
            // This row starts unbound, so its DEF button and a full reset both write None back to
            // it.
            _binds[7] = MakeBind(KeyClearLocks,   KeyCode.None, "清除轴锁",     "Clear locks");
        }
        private static BindItem MakeBind(ConfigEntry<KeyCode> e, KeyCode def, string zh, string en)
        { return new BindItem { Entry = e, Default = def, Zh = zh, En = en }; }

        // 修饰键、锁定键和鼠标键不能作为新键
        private static bool IsModifierKey(KeyCode k)
        {
            // Mouse0 to Mouse6 are refused so that a click on a panel button, including the one
            // that started capture, never becomes the new key.
            return k == KeyCode.LeftShift || k == KeyCode.RightShift
                || k == KeyCode.LeftControl || k == KeyCode.RightControl
                || k == KeyCode.LeftAlt || k == KeyCode.RightAlt
                || k == KeyCode.LeftCommand || k == KeyCode.RightCommand
                || k == KeyCode.LeftWindows || k == KeyCode.RightWindows
                || k == KeyCode.CapsLock || k == KeyCode.Numlock
                || (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6);
        }

        // 捕获中返回 true（本帧其它快捷键不响应）：Esc 取消，Backspace/Delete 解绑，其它键即新键
        internal static bool BindCaptureTick()
        {
            // -1 means no row is waiting, so the caller goes on to the normal hotkeys.
            if (_bindListen < 0) return false;
            // Closing the panel during capture drops the wait instead of leaving a stale row index
            // behind.
            if (!BindPanelOpen) { _bindListen = -1; return false; }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _bindListen = -1;
                Diag.Write("[按键] 改键取消");
                return true;
            }
            // Walks every KeyCode value up to Mouse6 and takes the first one pressed this frame;
            // if two keys go down together, the lower numeric code wins.
            for (int i = 1; i <= (int)KeyCode.Mouse6; i++)
            {
                KeyCode k = (KeyCode)i;
                if (k == KeyCode.Escape || IsModifierKey(k) || !Input.GetKeyDown(k)) continue;
                // Backspace and Delete clear the binding to None rather than binding themselves.
                if (k == KeyCode.Backspace || k == KeyCode.Delete) ApplyBind(_bindListen, KeyCode.None);
                else ApplyBind(_bindListen, k);
                return true;
            }
            // Still returns true when nothing was pressed, which keeps every other hotkey silent
            // on each frame until a key arrives or Esc cancels.
            return true;
        }
        private static void SaveKeysNow()
        {
            try
            {
                // Inst is only set in Awake; before that the change stays in memory only. A failed
                // save is logged, and the new value still applies for this session.
                if (Inst != null && Inst.Config != null)
                {
                    Inst.Config.Save();
                    Diag.Write("[按键] 已写入配置文件");
                }
            }
            catch (Exception e) { Diag.Write("[按键] 写配置失败: " + e.Message); }
        }
        private static void ApplyBind(int index, KeyCode k)
        {
            // Capture ends first, so even an out-of-range index or a null entry stops the wait.
            _bindListen = -1;
            if (_binds == null || index < 0 || index >= _binds.Length) return;
            BindItem b = _binds[index];
            if (b.Entry == null) return;
            b.Entry.Value = k;
            SaveKeysNow();
            string name = k == KeyCode.None ? "无" : k.ToString();
            Diag.Write("[按键] " + b.Zh + " = " + name);
            // None skips the duplicate scan because several rows may be unbound at the same time.
            if (k == KeyCode.None) return;
            // 只提示重复绑定，不自动解绑
            for (int i = 0; i < _binds.Length; i++)
            {
                if (i == index) continue;
                BindItem o = _binds[i];
                if (o.Entry != null && o.Entry.Value != KeyCode.None && o.Entry.Value == k)
                    Diag.Write("[按键] 注意：与“" + o.Zh + "”重复绑定了 " + name);
            }
        }
        private static void ResetAllBinds()
        {
            _bindListen = -1;
            if (_binds == null) return;
            for (int i = 0; i < _binds.Length; i++)
                if (_binds[i].Entry != null) _binds[i].Entry.Value = _binds[i].Default;
            SaveKeysNow();
            Diag.Write("[按键] 全部恢复默认");
        }

        private static BindItem[] _binds;
    }
}
