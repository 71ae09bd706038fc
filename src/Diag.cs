/*
 * Writes a diagnostic log file: Init creates or truncates it in the given folder, or the current
 * one when null, with a start line, and Write appends timestamped lines under a lock.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace TabsFreePlacement
{
    public static class Diag
    {
        private static readonly object _lock = new object();
        private static string _path;

        public static void Init(string dir)
        {
            try
            {
                _path = Path.Combine(dir ?? ".", "FreePlacement_diag.log");
                File.WriteAllText(_path, "[自由放置] 启动 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        public static void Write(string s)
        {
            // Logging is off until Init has set a path; write failures are swallowed.
            if (_path == null)
            {
                return;
            }

            try
            {
                lock (_lock)
                {
                    File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n", new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
