/*
 * Instance fields for the hint panel's text, styles, font and background, plus the sliding key
 * panel. DrawBindPanel renders one row per BindItem with its current key and a DEF button,
 * followed by RESET ALL and CLOSE. A key button click stores its row in _bindListen, which
 * BindCaptureTick reads on the next Update.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TabsFreePlacement
{
    // Plugin partial：界面字段 + 按键绑定列表绘制
    public partial class Plugin
    {
        private string _heightText = ""; // Y 轴锁定输入框文字
        private string[] _axisText = { "", "", "" }; // 各轴锁定输入框文字
        private GUIStyle _style;
        private GUIStyle _tfStyle;
        private GUIStyle _plainStyle;
        private GUIStyle _noteStyle;
        private Font _font;
        private Texture2D _bg;
        private float _langTimer; // 语言判定定时
        private bool _zh = true; // 默认中文；之后按 Lang.Chinese 判定
        internal static float PanelAlpha; // 提示栏 + 改键面板统一入场退场，由 Plugin.FadeTick 按 unscaled 计时逐帧推进（入场 0.18s / 退场 0.13s）
        /// <summary>
        /// Set by panel clicks in OnGUI. Cleared by capture, reset, close, and by FadeTick when the
        /// hint hides.
        /// </summary>
        private static int _bindListen = -1; // 正在等待哪一项的新键：-1 = 未在等

        /// <summary>
        /// Entry holds the live config value; Default is what DEF and RESET ALL write back.
        /// </summary>
        private sealed class BindItem { internal ConfigEntry<KeyCode> Entry; internal KeyCode Default; internal string Zh; internal string En; }

        // 按键绑定列表：每行 名称 / 当前键按钮（点后等新键） / 默认 按钮；底部 全部恢复默认 + 关闭
        private void DrawBindPanel(Rect br, float alpha, bool interactive)
        {
            // Builds the table on demand if drawing runs before the table exists.
            if (_binds == null) InitBinds();
            if (_binds == null || _bg == null) return;
            GUIStyle st = _noteStyle ?? _plainStyle;
            if (st == null) return;
            // The alpha passed in already combines slide progress and panel fade, so background
            // and text dim together.
            GUI.color = new Color(0, 0, 0, 0.6f * alpha);
            GUI.DrawTexture(br, _bg);
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.Label(new Rect(br.x + 10f, br.y + 6f, br.width - 20f, 22f), _zh ? "按键设置：点按钮，再按任意键" : "KEYS: click, then press a key", st);
            // Buttons are disabled while the hint is not interactive. The previous enabled state
            // is restored at the end so it does not leak into later drawing.
            bool en = GUI.enabled; GUI.enabled = en && interactive;
            int n = _binds.Length;
            for (int i = 0; i < n; i++)
            {
                BindItem b = _binds[i];
                // Rows sit 28 px apart, starting 34 px below the top. With eight rows the footer
                // lands at 34 + 8×28 + 4 = 262 px, inside the 336 px panel.
                float y = br.y + 34f + i * 28f;
                GUI.Label(new Rect(br.x + 10f, y, 122f, 24f), _zh ? b.Zh : b.En, st);
                string keyLabel = _bindListen == i ? (_zh ? "按任意键…" : "press a key...") : KeyText(b.Entry);
                if (GUI.Button(new Rect(br.x + 134f, y, 106f, 24f), keyLabel))
                {
                    // Clicking the waiting row again cancels; clicking another row moves the wait
                    // there.
                    _bindListen = _bindListen == i ? -1 : i;
                    Diag.Write("[按键] 等待新按键：" + b.Zh);
                }
                if (GUI.Button(new Rect(br.x + 244f, y, 48f, 24f), _zh ? "默认" : "DEF"))
                {
                    if (_bindListen == i) _bindListen = -1;
                    if (b.Entry != null) b.Entry.Value = b.Default;
                    SaveKeysNow();
                    Diag.Write("[按键] " + b.Zh + " 恢复默认 = " + b.Default);
                }
            }
            float by = br.y + 34f + n * 28f + 4f;
            if (GUI.Button(new Rect(br.x + 10f, by, 150f, 24f), _zh ? "全部恢复默认" : "RESET ALL"))
                ResetAllBinds();
            if (GUI.Button(new Rect(br.x + br.width - 92f, by, 82f, 24f), _zh ? "关闭" : "CLOSE"))
            { BindPanelOpen = false; _bindListen = -1; }
            GUI.enabled = en;
            GUI.color = Color.white;
        }
    }
}
