using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the example host (the loader's and the game's part) in a fresh game root, so each run
    /// starts the plugin as at a new game start, with its static state new.
    /// </summary>
    public sealed class Host
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "freeplace-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath { get { return Path.Combine(Root, "BepInEx", "config", "cyraro.tabs.freeplace.cfg"); } }

        /// <summary>Writes config lines before the start, as a player edits the file.</summary>
        public Host(string config = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            if (config != null) File.WriteAllText(ConfigPath, config);
        }

        public string Run(params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
            {
                WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(string.Join("\n", commands) + "\n");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>The units listed by the last "units" command: position, frozen, air-held.</summary>
        public static List<(float X, float Y, float Z, bool Frozen, bool AirHeld)> Units(string output)
        {
            string last = output.Substring(output.LastIndexOf("> units", StringComparison.Ordinal));
            return Regex.Matches(last, @"unit \S+ team=\w+ pos=\((\S+), (\S+), (\S+)\) frozen=(\w+) airheld=(\w+)")
                .Select(m => (F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), m.Groups[4].Value == "True", m.Groups[5].Value == "True"))
                .ToList();
        }

        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>The output from the first echo of command from up to the next echo of command to (or the end).</summary>
        public static string Between(string output, string from, string to = null)
        {
            int start = output.IndexOf("> " + from + "\n", StringComparison.Ordinal);
            Assert.True(start >= 0, "no command " + from);
            int end = to == null ? -1 : output.IndexOf("> " + to + "\n", start + 1, StringComparison.Ordinal);
            return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
        }
    }
}
