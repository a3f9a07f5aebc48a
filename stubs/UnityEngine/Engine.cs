// Plain stand-in for the Unity engine (not the real thing): Debug, Application, Resources, Screen and scene loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Logging to the console (errors to standard error).</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        /// <summary>A folder under the temp dir; tests may point it elsewhere.</summary>
        public static string persistentDataPath { get; set; } =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "unity-standin-data")).FullName;
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> _builtin = new Dictionary<(Type, string), Object>();

        /// <summary>Every live object of type T, on inactive objects too, and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(true);

        /// <summary>A new object of type T named after <paramref name="path"/>, the same one on each call.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!_builtin.TryGetValue((typeof(T), path), out var o) || o == null)
                _builtin[(typeof(T), path)] = o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = path;
            return (T)o;
        }
    }

    /// <summary>Saved settings, kept in memory for the process.</summary>
    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue) => Ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;
    }

    /// <summary>A fixed 1920x1080 screen.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>Loading a scene destroys the root objects not kept (DontDestroyOnLoad or DontSave flags),
    /// then raises sceneLoaded. Scene contents are made by the caller.</summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            foreach (var g in GameObject.All.ToList())
                if (g.transform.parent == null && !g.keep && (g.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    Object.DestroyImmediate(g);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
