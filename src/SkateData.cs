/*
 * Loads skateboard assets from the skate folder: skeleton animations from anims.json, board meshes
 * and textures from board.json, and every .wav file. Instance is set only after all of these are
 * read, so a JSON failure throws and leaves the previous Instance in place. Clips hold flat
 * per-frame joint positions and board up vectors, which Clip.Sample interpolates. Board geometry
 * is mirrored on X, with normals, winding and the V coordinate adjusted to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zorro.Core;

namespace CWRepoMonsters;

/// <summary>
/// Skateboard data loaded from Cache/skate/: the skeleton's joint names, the
/// animations, the board meshes and the sounds.
/// </summary>
public class SkateData
{
    /// <summary>
    /// Null until Load succeeds.
    /// </summary>
    public static SkateData Instance;

    public string[] JointNames;
    public readonly Dictionary<string, Clip> Clips = new();
    public readonly List<(Mesh mesh, Material material)> Board = new();
    public readonly Dictionary<string, AudioClip> Sounds = new();

    public class Clip
    {
        public string Role, Name;
        public int Frames;
        public float Fps, Length;
        public Vector3[] Positions, Up;

        /// <summary>Blend between the two neighbouring keyframes.</summary>
        public void Sample(float t, bool loop, Vector3[] joints, out Vector3 up)
        {
            var f = t * Fps;
            // For example, Fps 30 and t 1.05 give f 31.5. With 20 frames and looping, Repeat gives
            // 12.5, so frames 12 and 13 blend at u 0.5. Without looping, f clamps to 19 and both
            // frames are 19.
            f = loop ? Mathf.Repeat(f, Frames - 1) : Mathf.Clamp(f, 0f, Frames - 1);
            var a = Mathf.Min((int)f, Frames - 1);
            var b = Mathf.Min(a + 1, Frames - 1);
            var u = f - a;
            // Positions is frame-major. Frame a, joint i sits at a * jointCount + i, and the caller's
            // array length is taken as the joint count.
            for (int j = joints.Length, i = 0; i < j; i++)
                joints[i] = Vector3.LerpUnclamped(Positions[a * j + i], Positions[b * j + i], u);
            // The board's up direction blends spherically, keeping its length between keyframes.
            up = Vector3.Slerp(Up[a], Up[b], u);
        }
    }

    /// <summary>
    /// Returns -1 for an unknown joint name.
    /// </summary>
    public int JointIndex(string name) => Array.IndexOf(JointNames, name);

    public static bool Load(string cacheDir)
    {
        var dir = Path.Combine(cacheDir, "skate");
        // Returns false and leaves Instance unchanged when anims.json is missing.
        if (!File.Exists(Path.Combine(dir, "anims.json"))) { Log.Info("No skateboard (THAW wasn't found at install)"); return false; }
        var data = new SkateData();
        var j = JObject.Parse(File.ReadAllText(Path.Combine(dir, "anims.json")));
        data.JointNames = j["joints"].Select(x => (string)x).ToArray();
        var jc = data.JointNames.Length;
        foreach (var p in ((JObject)j["anims"]).Properties())
        {
            var a = (JObject)p.Value;
            var pos = a["p"].Select(x => (float)x).ToArray();
            var up = a["board_up"].Select(x => (float)x).ToArray();
            // Role is the key under "anims". Name is read separately from the clip's "name" field.
            var clip = new Clip { Role = p.Name, Name = (string)a["name"], Frames = (int)a["frames"],
                Fps = (float)a["fps"], Length = (float)a["length"] };
            // Floats are read as xyz triples. One or two leftover floats are dropped.
            clip.Positions = new Vector3[pos.Length / 3];
            for (var i = 0; i < clip.Positions.Length; i++) clip.Positions[i] = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
            clip.Up = new Vector3[up.Length / 3];
            for (var i = 0; i < clip.Up.Length; i++) clip.Up[i] = new Vector3(up[i * 3], up[i * 3 + 1], up[i * 3 + 2]);
            // A clip whose position count is not Frames × joint count is dropped without a log.
            // For example, 40 frames with 25 joints need 1000 positions. Up is not checked.
            if (clip.Positions.Length == clip.Frames * jc) data.Clips[p.Name] = clip;
        }
        var bj = JObject.Parse(File.ReadAllText(Path.Combine(dir, "board.json")));
        foreach (JObject part in bj["meshes"])
        {
            var pos = part["pos"].Select(x => (float)x).ToArray();
            var nrm = part["nrm"].Select(x => (float)x).ToArray();
            var uv = part["uv"].Select(x => (float)x).ToArray();
            var m = new Mesh { name = "THAW board" };
            // Negating X mirrors the board. Normals get the same treatment below, and the V
            // coordinate is flipped.
            m.vertices = Enumerable.Range(0, pos.Length / 3).Select(i => new Vector3(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2])).ToArray();
            m.normals = Enumerable.Range(0, nrm.Length / 3).Select(i => new Vector3(-nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2])).ToArray();
            m.uv = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[i * 2], 1f - uv[i * 2 + 1])).ToArray();
            var tris = part["tris"].Select(x => (int)x).ToArray();
            // Swapping the last two indices of each triangle reverses the winding, so faces stay
            // front-facing after the mirror.
            for (var i = 0; i < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
            m.triangles = tris;
            m.RecalculateBounds();
            var mat = new Material(Plugin.Cache.LitShader()) { name = "THAW board" };
            var tex = (string)part["texture"];
            if (tex != null && File.Exists(Path.Combine(dir, tex)))
            {
                // The 2×2 size is replaced by the image's own size when LoadImage succeeds.
                var t = new Texture2D(2, 2);
                ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(dir, tex)));
                t.wrapMode = TextureWrapMode.Repeat;
                mat.SetTexture("_BaseMap", t);
                mat.mainTexture = t;
            }
            mat.SetFloat("_Smoothness", 0.2f);
            data.Board.Add((m, mat));
        }
        foreach (var f in Directory.GetFiles(dir, "*.wav"))
        {
            // A file that fails to decode is logged and skipped, and the other sounds still load.
            try { data.Sounds[Path.GetFileNameWithoutExtension(f)] = Wav.Read(File.ReadAllBytes(f), Path.GetFileNameWithoutExtension(f)); }
            catch (Exception e) { Log.Warn("skate sound " + f + ": " + e.Message); }
        }
        Instance = data;
        Log.Info($"Skateboard: {data.Clips.Count} THAW animations, {data.Board.Count} board meshes, {data.Sounds.Count} sounds");
        return true;
    }
}
