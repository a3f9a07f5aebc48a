/*
 * Reads the victim animation clips from a JSON dump in the cache into the shared
 * VictimData.Instance, which pinning and shove posing look up by role name. When the file is
 * missing Instance is left as it was, and Pins poses nothing while it is null.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CWRepoMonsters
{
    /// <summary>
    /// Tagged motions for the l4d2 "victim" rig, read from the cache's dump
    /// file. Clips are keyed by their role.
    /// </summary>
    public class VictimData
    {
        public static VictimData Instance;
        public readonly Dictionary<string, SkateData.Clip> Clips = new Dictionary<string, SkateData.Clip>();
        public readonly HashSet<string> Loops = new HashSet<string>();

        /// <summary>
        /// Instance is set only after every clip has been read.
        /// </summary>
        public static void Load(string cacheDir)
        {
            string file = System.IO.Path.Combine(cacheDir, "l4d2", "victim.json");
            if (!System.IO.File.Exists(file))
                return;
            var v = new VictimData();
            var j = JObject.Parse(System.IO.File.ReadAllText(file));
            int jointCount = j["joints"].Count();
            foreach (JProperty p in ((JObject)j["anims"]).Properties())
            {
                var o = (JObject)p.Value;
                // Positions arrive as a flat run of x, y, z floats.
                float[] flat = o["p"].Select(x => (float)x).ToArray();
                var clip = new SkateData.Clip
                {
                    Role = p.Name,
                    Name = (string)o["name"],
                    Frames = (int)o["frames"],
                    Fps = (float)o["fps"],
                    Length = (float)o["length"]
                };
                clip.Positions = new Vector3[flat.Length / 3];
                for (int i = 0; i < clip.Positions.Length; i++)
                    clip.Positions[i] = new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2]);
                // Every frame gets world up as its up vector.
                clip.Up = Enumerable.Repeat(Vector3.up, clip.Frames).ToArray();
                // A clip is kept only with exactly one position per joint per frame; for example,
                // 60 frames of 20 joints need 1200.
                if (clip.Positions.Length != clip.Frames * jointCount)
                    continue;
                v.Clips[p.Name] = clip;
                // A missing loop flag counts as not looping.
                if ((bool?)o["loop"] == true)
                    v.Loops.Add(p.Name);
            }
            Instance = v;
            Log.Info($"L4D2 victim animations: {v.Clips.Count}");
        }
    }
}
