/*
 * Sends tagged messages to the Unity console and, once Init has opened a file, appends timestamped
 * lines to it. File errors are caught so that a logging call does not fail because of the file.
 */
using System;
using System.IO;
using UnityEngine;

namespace CWRepoMonsters
{
    public static class Log
    {
        static string _path;
        public static void Init(string path)
        {
            _path = path;
            // Truncates the file and writes a header line; if that fails, _path becomes null and
            // later messages reach only the console.
            try { File.WriteAllText(path, $"ContentRepo log {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n"); } catch { _path = null; }
        }
        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg) => Write("ERROR", msg);
        static void Write(string level, string msg)
        {
            var line = $"[CWRepoMonsters] {level}: {msg}";
            // Only "ERROR" goes to Debug.LogError; both INFO and WARN go to Debug.Log.
            if (level == "ERROR") Debug.LogError(line); else Debug.Log(line);
            if (_path == null) return;
            try { File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff} {level}: {msg}\n"); } catch { }
        }
    }
}
