/*
 * Decides whether the interface text is Chinese and publishes the answer in Chinese, with what
 * decided it in Source. Tick refreshes at most every 0.5 s of unscaled time. Refresh tries the
 * game's own locale field first, then the current UI culture name, then Unity's system language.
 * It logs only on its first call or when the answer changes.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace TabsFreePlacement
{
    /// <summary>
    /// 中英文开关，跟随游戏设置里的语言：
    /// ① 游戏内置的语言设置 Localizer.m_locale（首选，和设置菜单直接对上）；
    /// ② 退路：系统界面语言 CultureInfo.CurrentUICulture；
    /// ③ 再退路：Application.systemLanguage；
    /// 每 0.5 秒刷新一次，切换语言实时生效。
    /// </summary>
    internal static class Lang
    {
        /// <summary>
        /// Stays true until the first Refresh runs.
        /// </summary>
        public static bool Chinese = true;
        public static string Source = "默认";

        public static void Tick()
        {
            try
            {
                // The next refresh is scheduled only after the throttle passes, so calls in
                // between cost one comparison.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.5f;
                Refresh();
            }
            catch { }
        }

        private static bool _resolved;
        private static FieldInfo _fLocale;
        private static float _next;
        private static bool _logged;

        /// <summary>立刻刷新一次，按当前语言开关</summary>
        public static void Refresh()
        {
            bool zh;
            string src;
            int lcode;

            // A successful locale read decides alone, with no fallback check: any code other than
            // 7 means English.
            if (TryGameLocale(out lcode))
            {
                zh = lcode == 7;   // 7 为中文简体
                src = "Localizer.m_locale=" + lcode;
            }
            else
            {
                string cu = "";
                try { if (CultureInfo.CurrentUICulture != null) cu = CultureInfo.CurrentUICulture.Name; } catch { }
                if (!string.IsNullOrEmpty(cu))
                {
                    // Any culture name starting with "zh" counts, for example zh-CN or zh-TW.
                    zh = cu.ToLowerInvariant().StartsWith("zh");
                    src = "CultureInfo=" + cu;
                }
                else
                {
                    zh = IsChineseSystemLanguage();
                    src = "Application.systemLanguage";
                }
            }
            // Compared before Chinese is overwritten, so the log catches each change as well as
            // the first result.
            if (!_logged || zh != Chinese)
            {
                _logged = true;
                Diag.Write("[语言] 界面=" + (zh ? "中文" : "English") + " 中文=" + zh + " 来源=" + src);
            }
            Chinese = zh;
            Source = src;
        }

        /// <summary>
        /// 游戏自己的语言设置（设置菜单那个）：按名找 Localizer 类型的静态字段 m_locale，7=中文简体
        /// </summary>
        private static bool TryGameLocale(out int code)
        {
            code = -1;
            try
            {
                // The lookup runs once. If it finds nothing, _fLocale stays null and every later
                // call returns false without searching again.
                if (!_resolved)
                {
                    _resolved = true;
                    Type[] types = null;
                    try { types = typeof(Landfall.TABS.SceneSettings).Assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                    if (types != null)
                    {
                        for (int i = 0; i < types.Length; i++)
                        {
                            Type t = types[i];
                            if (t == null || t.Name != "Localizer") continue;
                            FieldInfo f = t.GetField("m_locale", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                            if (f != null) { _fLocale = f; break; }
                        }
                    }
                }
                if (_fLocale == null) return false;
                object v = _fLocale.GetValue(null);
                if (v == null) return false;
                // Convert.ToInt32 also accepts an enum-typed field value.
                code = Convert.ToInt32(v);
                return true;
            }
            catch { return false; }
        }

        /// <summary>系统语言：中文/简中/繁中算中文，其他一律英文</summary>
        private static bool IsChineseSystemLanguage()
        {
            // An exception while reading the system language counts as Chinese.
            try
            {
                SystemLanguage sl = Application.systemLanguage;
                return sl == SystemLanguage.Chinese || sl == SystemLanguage.ChineseSimplified
                    || sl == SystemLanguage.ChineseTraditional;
            }
            catch { return true; }
        }
    }
}
