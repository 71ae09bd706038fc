/*
 * Drives a scripted play session of the FreePlacement plugin from text commands on standard input,
 * stepping the engine host in fixed 1/60-second frames. Main loads the plugin and waits out 300
 * frames of menu time before building the level, and the log path is set only after that. Each
 * input line is split into words and dispatched by Run to input helpers (Hold, MoveTo, Frames) or
 * to printers of screen, units and config. The static pointer and log offset carry state between
 * commands. After every command, PrintLog echoes only the log bytes added since the previous call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Landfall.TABS;
using TabsFreePlacement;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Loads the plugin, builds the sandbox level and plays it from commands read on standard
    /// input, one a line, at 60 frames a second. After each command it prints the new lines of
    /// the plugin's diag log.
    /// </summary>
    public static class Program
    {
        private const float Frame = 1f / 60f;
        private static SandboxLevel _level;
        /// <summary>
        /// Kept between commands so that "press" can start its drag from wherever the last command
        /// left the pointer.
        /// </summary>
        private static Vector2 _pointer = new Vector2(640f, 360f);
        private static string _logPath;
        /// <summary>
        /// Byte offset into the log already printed; PrintLog seeks here so each call shows only
        /// what was appended since.
        /// </summary>
        private static long _logRead;

        public static void Main()
        {
            // UTF-8 without a byte order mark, so output (including Chinese phrases after "lang
            // zh") starts with no stray bytes.
            Console.OutputEncoding = new UTF8Encoding(false);
            EngineHost.SetPointer(_pointer);
            SandboxLevel.LoadPlugin();
            Frames(300); // the game's menus: five seconds before the player opens the sandbox
            _level = SandboxLevel.Build();
            // The diag log is looked for next to the plugin's assembly, not in the working
            // directory.
            _logPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "FreePlacement_diag.log");
            Frames(30); // the level loads
            PrintLog();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // Parse failures are caught per line so one bad command does not end the session:
                // float.Parse gives FormatException, an unknown KeyCode name or a word other than
                // on/off gives ArgumentException, and too few words gives
                // IndexOutOfRangeException.
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (FormatException) { Console.WriteLine("bad number in: " + line); }
                catch (ArgumentException) { Console.WriteLine("bad argument in: " + line); }
                catch (IndexOutOfRangeException) { Console.WriteLine("missing argument in: " + line); }
                // Runs even after a failed command, so log lines the command produced before
                // throwing still show.
                PrintLog();
            }
        }

        private static float Num(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Seconds to frames, at least one: 0.5 gives 30, while 0.005 gives 0.3, which rounds to 0
        /// and is raised to 1.
        /// </summary>
        private static int FramesFor(float seconds) { return Math.Max(1, (int)Math.Round(seconds * 60f)); }
        private static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Step(Frame); }

        /// <summary>Holds the keys for n frames, then releases them for one.</summary>
        private static void Hold(int n, char character, params KeyCode[] keys)
        {
            // Keys go down in the order given, so a modifier listed first is already held when the
            // main key lands on the same frame.
            foreach (KeyCode k in keys) EngineHost.SetKey(k, true, character);
            Frames(n);
            foreach (KeyCode k in keys) EngineHost.SetKey(k, false);
            // The extra released frame lets the next Hold register as a fresh press rather than a
            // continued hold.
            Frames(1);
        }

        private static void MoveTo(float x, float y) { _pointer = new Vector2(x, y); EngineHost.SetPointer(_pointer); }

        /// <summary>What a key types: letters (capital with Shift), digits, Return and the rest of printable ASCII.</summary>
        private static char CharOf(KeyCode k, bool shift)
        {
            // Unity's letter KeyCodes share the values of lowercase ASCII 'a'..'z', so the cast
            // gives 'q' for KeyCode.Q, or 'Q' with Shift.
            if (k >= KeyCode.A && k <= KeyCode.Z) return shift ? char.ToUpperInvariant((char)k) : (char)k;
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            // Other codes in the printable range cast directly (Space is ' ', Alpha1 is '1');
            // mouse buttons and function keys give '\0'.
            return (int)k >= 32 && (int)k < 127 ? (char)k : '\0';
        }

        private static void Run(string[] a)
        {
            switch (a[0])
            {
                case "key":
                {
                    KeyCode k = Enum.Parse<KeyCode>(a[1], true);
                    string mod = a.Length > 2 ? a[2] : "";
                    if (mod == "shift") Hold(1, CharOf(k, true), KeyCode.LeftShift, k);
                    else if (mod == "ctrl") Hold(1, '\0', KeyCode.LeftControl, k);
                    else Hold(1, CharOf(k, false), k);
                    break;
                }
                case "hold":
                {
                    KeyCode k = Enum.Parse<KeyCode>(a[1], true);
                    Hold(FramesFor(Num(a[2])), CharOf(k, false), k);
                    break;
                }
                case "mouse": MoveTo(Num(a[1]), Num(a[2])); Frames(1); break;
                case "click": MoveTo(Num(a[1]), Num(a[2])); Frames(1); Hold(1, '\0', KeyCode.Mouse0); break;
                case "press":
                {
                    int n = FramesFor(Num(a[1]));
                    // Without both target coordinates the end point is the current pointer, so the
                    // button is held in place.
                    Vector2 from = _pointer, to = a.Length > 3 ? new Vector2(Num(a[2]), Num(a[3])) : _pointer;
                    EngineHost.SetKey(KeyCode.Mouse0, true);
                    for (int i = 1; i <= n; i++)
                    {
                        // t runs from 1/n up to 1, so the last frame lands exactly on the target:
                        // n = 3 from (0, 0) to (30, 0) visits x = 10, 20, 30.
                        float t = (float)i / n;
                        MoveTo(from.x + (to.x - from.x) * t, from.y + (to.y - from.y) * t);
                        Frames(1);
                    }
                    EngineHost.SetKey(KeyCode.Mouse0, false);
                    Frames(1);
                    break;
                }
                case "remove": Hold(1, '\0', KeyCode.Mouse1); break;
                case "type":
                    // The words are rejoined with single spaces, and each character is held for
                    // one frame on the KeyCode of its lowercase form, without Shift; "type Ab"
                    // sends 'A' on KeyCode.A and then 'b' on KeyCode.B.
                    foreach (char c in string.Join(" ", a.Skip(1))) Hold(1, c, (KeyCode)char.ToLowerInvariant(c));
                    break;
                case "wait": Frames(FramesFor(Num(a[1]))); break;
                case "screen": PrintScreen(); break;
                case "units": PrintUnits(); break;
                case "battle": _level.PlacementCamera.m_currentGameMode.StartBattle(); Frames(1); break;
                case "freelook":
                    if (On(a[1])) _level.PlacementCamera.EnterFreeLook(); else _level.PlacementCamera.ExitFreeLook();
                    Frames(1);
                    break;
                case "mode":
                    _level.PlacementCamera.m_currentGameMode = a[1] == "campaign" ? new CampaignGameMode() : (GameModeBase)new SandboxGameMode();
                    Frames(1);
                    break;
                // Any value other than "zh" sets locale 0.
                case "lang": Localizer.m_locale = a[1] == "zh" ? 7 : 0; Frames(1); break;
                case "escape": _level.EscapeMenu.escapeMenuButtonGroup.interactable = On(a[1]); Frames(1); break;
                case "config":
                    // Matches the path BaseUnityPlugin builds from the working directory and the
                    // plugin's GUID, so this name must equal the GUID in the plugin's attribute.
                    string cfg = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "cyraro.tabs.freeplace.cfg");
                    Console.WriteLine(File.Exists(cfg) ? File.ReadAllText(cfg) : "(no config file)");
                    break;
                default: Console.WriteLine("unknown command: " + a[0]); break;
            }
        }

        private static bool On(string s)
        {
            // Only lowercase "on" and "off" are accepted; anything else reaches Main's "bad
            // argument" message.
            if (s != "on" && s != "off") throw new ArgumentException(s);
            return s == "on";
        }

        /// <summary>
        /// Two decimals with a dot in any culture: 1.5 prints as "1.50".
        /// </summary>
        private static string F(float v) { return v.ToString("F2", CultureInfo.InvariantCulture); }

        private static void PrintScreen()
        {
            foreach (GUIDraw d in EngineHost.Drawn)
            {
                Rect r = d.Rect;
                var sb = new StringBuilder(d.Kind + " (" + F(r.x) + ", " + F(r.y) + ", " + F(r.width) + ", " + F(r.height) + ")");
                // Each line of multi-line text is printed as its own quoted piece, indented under
                // the first, so "A\nB" shows as "A" followed by an indented "B".
                if (d.Text != null) sb.Append(" \"" + d.Text.Replace("\n", "\"\n      \"") + "\"");
                sb.Append(" rgba(" + F(d.Color.r) + ", " + F(d.Color.g) + ", " + F(d.Color.b) + ", " + F(d.Color.a) + ")");
                if (d.Rotation != 0f) sb.Append(" rotated " + F(d.Rotation));
                if (!d.Enabled) sb.Append(" disabled");
                Console.WriteLine(sb);
            }
        }

        private static void PrintUnits()
        {
            Unit[] units = UnityEngine.Object.FindObjectsOfType<Unit>();
            Console.WriteLine(units.Length + " units");
            foreach (Unit u in units)
                Console.WriteLine("unit " + u.name + " team=" + u.Team + " pos=" + u.transform.position.ToString("F2")
                    + " frozen=" + u.Frozen + " airheld=" + (u.GetComponent<AirHeld>() != null));
        }

        private static void PrintLog()
        {
            if (!File.Exists(_logPath)) return;
            // ReadWrite sharing lets the plugin keep the log open for writing while it is read
            // here.
            using (var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(_logRead, SeekOrigin.Begin);
                string text = new StreamReader(fs, Encoding.UTF8).ReadToEnd();
                _logRead = fs.Length;
                // Splitting on '\n' and trimming '\r' handles both line endings; blank lines are
                // dropped.
                foreach (string l in text.Split('\n')) if (l.Trim().Length > 0) Console.WriteLine("log: " + l.TrimEnd('\r'));
            }
        }
    }
}
