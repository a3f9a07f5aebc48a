/*
 * Builds the mystery box from its extracted cache folder. It parses box.json into one mesh per
 * part, materials with shared textures, per-frame bone offsets for each animation, and bounds
 * raised by the lift; it also reads every .wav file and publishes the result as Instance. Load
 * must run first, because LoadJingle reads Dir and then decodes the mp3 as a coroutine.
 * MakeMaterial is reached through a per-name cache, so each material is built only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace CWRepoMonsters;

/// <summary>The Garry's Mod mystery box, read from its extracted files (box.json, images
/// and sounds) in the cache folder.</summary>
public class MysteryBoxData
{
	/// <summary>
	/// Set only at the end of a Load that gets past every parse step; a missing box.json or a parse
	/// exception leaves it unchanged.
	/// </summary>
	public static MysteryBoxData Instance;

	/// <summary>
	/// One mesh that follows the bone at index Bone and is drawn with Mat.
	/// </summary>
	public class Part { public int Bone; public Mesh Mesh; public Material Mat; }
	public class Anim
	{
		public float Fps;
		public int Frames;
		/// <summary>Per frame: bone index → animated offset pos/ang, order = file order.</summary>
		public Dictionary<int, (Vector3 pos, Quaternion rot)>[] Bones;
		/// <summary>
		/// Seconds of playback, for example 30 frames at 15 fps gives 2.
		/// </summary>
		public float Length => Frames / Fps;
	}

	public readonly List<Part> Parts = new List<Part>();
	public readonly Dictionary<string, Anim> Anims = new Dictionary<string, Anim>();
	public readonly Dictionary<string, AudioClip> Sounds = new Dictionary<string, AudioClip>();
	public AudioClip Jingle;
	/// <summary>The model bounds, with Lift added to Y.</summary>
	public Vector3 BoundsMin, BoundsMax;
	/// <summary>The contact box, with Lift added to Y; the model bounds when the file has none.</summary>
	public Vector3 BoxMin, BoxMax;
	/// <summary>The height added to the Y of the bounds and the contact box.</summary>
	public float Lift;
	/// <summary>
	/// The mysterybox folder itself; LoadJingle looks for jingle.mp3 here.
	/// </summary>
	public string Dir;

	/// <summary>Reads the extraction (box.json + png) into the singleton, false
	/// when the addon wasn't found at install time.</summary>
	public static bool Load(string cacheDir)
	{
		var dir = Path.Combine(cacheDir, "mysterybox");
		var json = Path.Combine(dir, "box.json");
		if (!File.Exists(json)) { Log.Info("No mystery box (the Garry's Mod addon wasn't found at install)"); return false; }

		var d = new MysteryBoxData { Dir = dir };
		var j = JObject.Parse(File.ReadAllText(json));
		var mats = new Dictionary<string, Material>();
		var texs = new Dictionary<string, Texture2D>();
		// Textures are cached by file name and shared between materials; a null name or a missing
		// file gives null and is not cached. Normal maps pass linear true so they skip sRGB
		// conversion.
		Texture2D Tex(JToken name, bool linear)
		{
			var fn = (string)name;
			if (fn == null) return null;
			if (texs.TryGetValue(fn, out var cached)) return cached;
			var path = Path.Combine(dir, fn);
			if (!File.Exists(path)) return null;
			// The 2x2 size is replaced by the decoded image size when LoadImage succeeds; mipmaps
			// are enabled.
			var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "Mystery box " + fn };
			ImageConversion.LoadImage(t, File.ReadAllBytes(path));
			t.wrapMode = TextureWrapMode.Repeat;
			t.anisoLevel = 4;
			return texs[fn] = t;
		}
		// Creates each material on first use, so parts that name the same material share one
		// instance.
		Material Mat(string name) => mats.TryGetValue(name, out var m) ? m : mats[name] = MakeMaterial(name, j["materials"][name], Tex);

		foreach (JObject p in (JArray)j["parts"])
		{
			// The arrays are flat: pos and nrm hold three floats per vertex and uv holds two, so
			// 300 pos floats make 100 vertices.
			float[] Farr(JToken t) => ((JArray)t).Select(x => (float)x).ToArray();
			var pos = Farr(p["pos"]);
			var nrm = Farr(p["nrm"]);
			var uv = Farr(p["uv"]);
			var count = pos.Length / 3;
			var mesh = new Mesh { name = "Mystery box " + (string)p["bone_name"] };
			// 16-bit indices cannot address more than 65535 vertices, so larger parts switch to
			// 32-bit indices.
			if (count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.vertices = Enumerable.Range(0, count).Select(i => new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2])).ToArray();
			mesh.normals = Enumerable.Range(0, count).Select(i => new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2])).ToArray();
			mesh.uv = Enumerable.Range(0, count).Select(i => new Vector2(uv[i * 2], uv[i * 2 + 1])).ToArray();
			// Three indices per triangle; they are assigned after the vertices so that every index
			// is in range.
			mesh.triangles = ((JArray)p["tris"]).Select(x => (int)x).ToArray();
			mesh.RecalculateBounds();
			// Tangents come from the normals and UVs set above and are needed by the normal map.
			mesh.RecalculateTangents();
			d.Parts.Add(new Part { Bone = (int)p["bone"], Mesh = mesh, Mat = Mat((string)p["material"]) });
		}

		foreach (var a in ((JObject)j["anims"]).Properties())
		{
			var jc = (JObject)a.Value;
			// Each frame is an object whose keys are bone indices as strings, mapped to seven
			// floats: the position xyz, then the rotation quaternion xyzw.
			var frames = ((JArray)jc["bones"]).Select(f => ((JObject)f).Properties().ToDictionary(
				b => int.Parse(b.Name),
				b =>
				{
					var v = ((JArray)b.Value).Select(x => (float)x).ToArray();
					return (new Vector3(v[0], v[1], v[2]), new Quaternion(v[3], v[4], v[5], v[6]));
				})).ToArray();
			d.Anims[a.Name] = new Anim { Fps = (float)jc["fps"], Frames = (int)jc["frames"], Bones = frames };
		}
		// An absent lift reads as 0.
		d.Lift = ((float?)j["lift"]).GetValueOrDefault();
		// Adds the lift to Y only, so with a lift of 0.5, [1, 2, 3] becomes (1, 2.5, 3).
		Vector3 Arr(string key) { var v = ((JArray)j[key]).Select(x => (float)x).ToArray(); return new Vector3(v[0], v[1] + d.Lift, v[2]); }
		d.BoundsMin = Arr("bounds_min");
		d.BoundsMax = Arr("bounds_max");
		// The fallback reuses bounds that are already lifted, so the lift is not added twice.
		d.BoxMin = j["box_min"] != null ? Arr("box_min") : d.BoundsMin;
		d.BoxMax = j["box_max"] != null ? Arr("box_max") : d.BoundsMax;

		// Sounds are keyed by file name without extension; a file that fails to read is logged and
		// skipped.
		foreach (var f in Directory.GetFiles(dir, "*.wav"))
			try { d.Sounds[Path.GetFileNameWithoutExtension(f)] = Wav.Read(File.ReadAllBytes(f), Path.GetFileNameWithoutExtension(f)); }
			catch (Exception e) { Log.Warn($"mystery box sound {f}: {e.Message}"); }
		Instance = d;
		Log.Info($"Mystery box: {d.Parts.Count} parts, anims {string.Join(", ", d.Anims.Keys)}, " +
			d.Sounds.Count + " sounds");
		return true;
	}

	/// <summary>Decodes jingle.mp3 into Jingle, when the file is there.</summary>
	public IEnumerator LoadJingle()
	{
		var p = Path.Combine(Dir, "jingle.mp3");
		if (!File.Exists(p)) yield break;
		using var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(p).AbsoluteUri, AudioType.MPEG);
		yield return req.SendWebRequest();
		// On failure Jingle stays as it was.
		if (req.result != UnityWebRequest.Result.Success) { Log.Warn($"mystery box jingle: {req.error}"); yield break; }
		Jingle = DownloadHandlerAudioClip.GetContent(req);
		Jingle.name = "Mystery box jingle";
		Log.Info($"Mystery box jingle: {Jingle.length:0.0} s");
	}

	/// <summary>Additive materials get the URP Unlit shader with additive blending, the
	/// others the Lit shader with the albedo and normal maps; both are double-sided.</summary>
	static Material MakeMaterial(string name, JToken jt, System.Func<JToken, bool, Texture2D> tex)
	{
		var albedo = tex(jt["albedo"], false);
		Material mat;
		if ((bool)jt["additive"])
		{
			// Falls back to the lit shader when the URP Unlit shader cannot be found.
			mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Plugin.Cache.LitShader()) { name = "Mystery box " + name };
			if (albedo != null) mat.SetTexture("_BaseMap", albedo);
			// In URP, _Surface 1 means transparent and _Blend 2 means additive; One/One blending
			// adds the colour onto what is behind it.
			mat.SetFloat("_Surface", 1f);
			mat.SetFloat("_Blend", 2f);
			mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
			mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
			// Without depth writes and with render queue 3000, the glow draws after opaque
			// geometry and does not hide it.
			mat.SetInt("_ZWrite", 0);
			mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			mat.renderQueue = 3000;
		}
		else
		{
			mat = new Material(Plugin.Cache.LitShader()) { name = "Mystery box " + name };
			if (albedo != null) mat.SetTexture("_BaseMap", albedo);
			var normal = tex(jt["normal"], true);
			if (normal != null)
			{
				mat.SetTexture("_BumpMap", normal);
				mat.SetFloat("_BumpScale", 1f);
				mat.EnableKeyword("_NORMALMAP");
			}
			// Material names containing "metal" get a shinier surface.
			mat.SetFloat("_Smoothness", name.ToLower().Contains("metal") ? 0.45f : 0.2f);
		}
		// Setting _Cull to 0 turns culling off, which makes the material double-sided.
		if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
		return mat;
	}
}
