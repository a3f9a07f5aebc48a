using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Logger = CWRepoMonsters.Log;

namespace CWRepoMonsters;

// Modded hats: every def in the cache becomes one, shaped like CW's own Bowler:
// a real Hat component — so it sits right, sells right, and shows in a player's
// wardrobe — worn by the game's own indices, with the mod's hats past the end of CW's.
public static class ModHats
{
    /// <summary>
    /// Kept in the same order as Ids; a hat's game index is CwCount plus its position here.
    /// </summary>
    public static readonly List<Hat> Hats = new();
    /// <summary>Parallel to Hats: the def's id, the save's stable name for a hat that can move.</summary>
    public static readonly List<string> Ids = new();
    /// <summary>
    /// Stays -1 until Register has appended the modded hats; every index lookup returns -1 or null
    /// until then.
    /// </summary>
    public static int CwCount = -1;
    static GameObject _holder;

    public static int IndexOf(string id)
    {
        var i = Ids.IndexOf(id);
        // With 20 game hats, the third modded id (position 2) maps to index 22.
        return i >= 0 && CwCount >= 0 ? CwCount + i : -1;
    }

    /// <summary>
    /// Null for any game hat, any index past the modded range, and before registration.
    /// </summary>
    public static string IdAt(int index) =>
        CwCount < 0 || index < CwCount || index - CwCount >= Ids.Count ? null : Ids[index - CwCount];

    public static void Register()
    {
        var db = HatDatabase.instance;
        if (db == null || db.hats == null || db.hats.Length == 0)
        {
            Logger.Warn("Hats: CW's hat database isn't there yet");
            return;
        }
        // Once the first modded hat is in the game's array, registering again would append
        // duplicates, so it stops here.
        if (Hats.Count > 0 && db.hats.Contains(Hats[0])) return;
        if (Plugin.Cache.Hats.Count == 0) return;

        // CW's own, to lean on: its mesh bounds are what the modded hats are fitted to
        var bowler = db.hats.FirstOrDefault(h => h != null && h.name.ToLower().Contains("bowler"))
                     ?? db.hats.First(h => h != null);
        // A reference hat with no mesh falls back to a unit box, so fitting still has a size to
        // scale to.
        var baseMesh = bowler.GetComponent<MeshFilter>()?.sharedMesh;
        var reference = baseMesh != null ? baseMesh.bounds : new Bounds(Vector3.zero, Vector3.one);

        if (_holder == null)
        {
            _holder = new GameObject("CWRM hats");
            _holder.SetActive(false);
            // Kept inactive and across scenes so the hat templates never appear or run on their
            // own and outlive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        // Both lists are rebuilt together so they stay parallel; a def that fails is skipped in
        // both.
        Hats.Clear();
        Ids.Clear();
        foreach (var (cfg, nodes) in Plugin.Cache.Hats)
        {
            try
            {
                var hat = Make(cfg, nodes, bowler, reference);
                if (hat == null) continue;
                Hats.Add(hat);
                Ids.Add((string)cfg["id"]);
            }
            catch (Exception e) { Logger.Warn("Hat " + cfg["name"] + ": " + e.Message); }
        }

        // behind CW's own hats
        CwCount = db.hats.Length;
        // Appending rather than inserting keeps every game hat's index where it was.
        db.hats = db.hats.Concat(Hats).ToArray();
        Logger.Info($"Hats: {Hats.Count} added to Content Warning's {CwCount} " +
                    $"({string.Join(", ", Hats.Select(h => h.displayName))})");
        // Runs after CwCount is set, since Sync does nothing while it is still -1.
        ModHatSave.Sync();
    }

    static Hat Make(JObject cfg, List<NodeDef> nodes, Hat bowler, Bounds rb)
    {
        var name = (string)cfg["name"];
        List<string> keys;
        Mesh mesh;
        try { mesh = Bake(nodes, name, out keys); }
        catch (Exception e) { Logger.Warn("Could not build hat " + name + ": " + e.Message); return null; }
        if (mesh == null) { Logger.Warn("Hat " + name + ": nothing to bake"); return null; }
        Fit(mesh, cfg, rb);

        var go = new GameObject("CWRM Hat " + name);
        go.transform.SetParent(_holder.transform, false);
        go.transform.localScale = bowler.transform.localScale;

        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        // Keys line up one to one with the baked submeshes, so material slot i matches submesh i.
        mr.sharedMaterials = keys.Select(Plugin.Cache.GetMaterial).ToArray();
        go.AddComponent<ModHatLook>().Keys = keys;

        var hat = go.AddComponent<Hat>();
        hat.displayName = name;
        // A rarity missing or unknown by name falls back to the blue rare tier.
        hat.rarity = Enum.TryParse<RARITY>((string)cfg["rarity"] ?? "rare", out var r)
            ? r : RARITY.RARITY_RARE_COLLECTION_BLUE_SPACE_DRIFTER;
        hat.giveContentEvent = true;
        hat.contentValue = (int?)cfg["content_value"] ?? 60;
        // An empty or absent comments list still yields one comment.
        hat.comments = (cfg["comments"] ?? new JArray()).Select(c => "CWRM:" + (string)c)
                                                       .DefaultIfEmpty("CWRM:nice hat").ToArray();
        return hat;
    }

    // Every node mesh with its world transform, material keys grouped to the submeshes.
    static Mesh Bake(List<NodeDef> nodes, string name, out List<string> keys)
    {
        keys = new List<string>();
        var probe = new GameObject("CWRM hat bake");
        try
        {
            // Built under a throwaway root so their transforms can be baked relative to it and the
            // objects destroyed afterwards.
            var built = Plugin.Cache.BuildNodes(nodes, probe.transform);
            var root = probe.transform;
            var parts = new List<CombineInstance>();
            for (var i = 0; i < built.Count; i++)
            {
                var def = nodes[i];
                var mf = built[i].GetComponent<MeshFilter>();
                // Inactive nodes are left out, and so are nodes without a mesh def or filter.
                if (def.Mesh == null || mf == null || mf.sharedMesh == null || !built[i].gameObject.activeInHierarchy)
                    continue;
                // Bakes each node's place relative to the probe root, not to the world origin.
                var local = root.worldToLocalMatrix * built[i].localToWorldMatrix;
                for (var sm = 0; sm < mf.sharedMesh.subMeshCount; sm++)
                {
                    parts.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = sm, transform = local });
                    // A submesh beyond the def's material list gets a null key.
                    keys.Add(def.Mats != null && sm < def.Mats.Length ? def.Mats[sm] : null);
                }
            }
            if (parts.Count == 0) return null;
            // 32-bit indices let the merged mesh pass 65535 vertices.
            var mesh = new Mesh { name = "CWRM hat " + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // Submeshes stay separate so each keeps its own material.
            mesh.CombineMeshes(parts.ToArray(), mergeSubMeshes: false, useMatrices: true);
            return mesh;
        }
        finally { UnityEngine.Object.Destroy(probe); }
    }

    // Turns the baked mesh by its tilt and yaw around its centre, then lays its Y axis onto Z
    // the way CW's own hats are built. It is scaled to the reference hat's width and set on
    // the crown (lifted by "lift"), or for seat "face" hung by its back edge down onto the
    // forehead ("forward", "down"; down defaults to 0.4).
    static void Fit(Mesh mesh, JObject cfg, Bounds rb)
    {
        var rot = Quaternion.Euler((float?)cfg["tilt"] ?? 0f, (float?)cfg["yaw"] ?? 0f, 0f);
        var v = mesh.vertices;
        var n = mesh.normals;
        var center = mesh.bounds.center;
        var mn = Vector3.positiveInfinity;
        var mx = Vector3.negativeInfinity;
        for (var i = 0; i < v.Length; i++)
        {
            // Centred first so tilt and yaw turn the mesh about its own middle, not its origin.
            var p = rot * (v[i] - center);
            v[i] = new Vector3(p.x, -p.z, p.y);
            mn = Vector3.Min(mn, v[i]);
            mx = Vector3.Max(mx, v[i]);
            // Normals get the same turn and axis swap as positions, or lighting would be off.
            if (i < n.Length) { var q = rot * n[i]; n[i] = new Vector3(q.x, -q.z, q.y); }
        }

        var refSize = Mathf.Max(rb.size.x, rb.size.y);
        var scale = (float?)cfg["size"] ?? 1f;
        // Width is measured after turning; the floor stops a flat mesh dividing by zero. A 0.5
        // wide mesh against a 0.25 reference at size 1 scales by 0.5.
        var fitScale = scale * refSize / Mathf.Max(mx.x - mn.x, mx.y - mn.y, 0.0001f);

        Vector3 target, pivot;
        if ((string)cfg["seat"] == "face")                 // brim down onto the forehead
        {
            target = new Vector3(
                rb.center.x,
                rb.min.y - ((float?)cfg["forward"] ?? 0f) * refSize,
                rb.min.z - ((float?)cfg["down"] ?? 0.4f) * refSize);
            // The pivot is the back edge at max Y, so forward and down move that edge relative to
            // the reference hat's minimum corner.
            pivot = new Vector3((mn.x + mx.x) / 2, mx.y, (mn.z + mx.z) / 2);
        }
        else                                               // crown height as CW's own hats sit
        {
            target = new Vector3(rb.center.x, rb.center.y, rb.min.z + ((float?)cfg["lift"] ?? 0f) * refSize);
            // The pivot is the bottom centre, set on the reference's lowest Z plus lift times the
            // reference size.
            pivot = new Vector3((mn.x + mx.x) / 2, (mn.y + mx.y) / 2, mn.z);
        }
        for (var i = 0; i < v.Length; i++) v[i] = target + (v[i] - pivot) * fitScale;
        mesh.vertices = v;
        // Normals are written back only when the mesh had one per vertex.
        if (n.Length == v.Length) mesh.normals = n;
        mesh.RecalculateBounds();
    }

    // Puts the hat on through the player's own equip call.
    public static void Wear(Player p, int index)
    {
        if (p == null) return;
        p.Call_EquipHat(index);
        // A negative index means no hat; others must be valid in the hat array or the lookup
        // throws.
        Logger.Info(index < 0 ? "Hat taken off" : "Wearing hat " + HatDatabase.instance.hats[index].displayName);
    }
}

// Puts the hat's materials back on from their keys whenever a copy of it wakes up.
public class ModHatLook : MonoBehaviour
{
    public List<string> Keys = new();

    void Awake()
    {
        var mr = GetComponent<MeshRenderer>();
        // Materials are reassigned on each copy from the keys it carries.
        if (mr != null && Keys.Count > 0)
            mr.sharedMaterials = Keys.Select(Plugin.Cache.GetMaterial).ToArray();
    }
}

// CW doesn't know the mod's hats exist, and loses a worn one in two ways: its own index
// save (an index the pack disagrees about) and LoadHat's hat-count clamp. One file
// holds the owned set and the worn one, by id.
public static class ModHatSave
{
    static string FilePath => System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "ContentRepo_hats.json");
    static HashSet<string> _owned;
    static string _worn;
    static bool _metaLoaded;
    static bool _unread;

    static void Load()
    {
        // Reads the file once; a failed read is tried again on the next call, and until one
        // succeeds nothing is saved over the file.
        if (_owned != null && !_unread) return;
        _owned ??= new HashSet<string>();
        _unread = false;
        try
        {
            if (!System.IO.File.Exists(FilePath)) return;
            var j = JObject.Parse(System.IO.File.ReadAllText(FilePath));
            foreach (var x in (JArray)j["owned"] ?? new JArray()) _owned.Add((string)x);
            _worn = (string)j["worn"];
        }
        catch (Exception e) { _unread = true; Logger.Warn("Hat save: " + e.Message); }
    }

    static void Save()
    {
        if (_unread) return;
        try
        {
            var j = new JObject
            {
                ["owned"] = new JArray(_owned.OrderBy(x => x)),
                ["worn"] = _worn,
            };
            System.IO.File.WriteAllText(FilePath, j.ToString());
        }
        catch (Exception e) { Logger.Warn("Hat save: " + e.Message); }
    }

    public static void Sync()
    {
        var mp = RetrievableSingleton<MetaProgressionHandler>.Instance;
        // Needs both the game's meta data loaded and the hats registered, whichever comes second.
        if (!_metaLoaded || ModHats.CwCount < 0 || mp == null) return;
        Load();
        // Drops every unlock at a modded index first, so an index taken by a hat that moved or
        // vanished stops counting as owned.
        mp.unlockedHats.RemoveWhere(i => i >= ModHats.CwCount);
        foreach (var id in _owned)
        {
            var i = ModHats.IndexOf(id);
            if (i >= 0) mp.unlockedHats.Add(i);
        }
    }

    [HarmonyPatch(typeof(MetaProgressionHandler), "OnLoadedMetaData")]
    static class LoadedPatch
    {
        static void Postfix() { _metaLoaded = true; Sync(); }
    }

    [HarmonyPatch(typeof(MetaProgressionHandler), "UnlockHat")]
    static class UnlockPatch
    {
        static void Postfix(int hat)
        {
            var id = ModHats.IdAt(hat);
            if (id == null) return;
            Load();
            // Writes only when the id is new to the set.
            if (_owned.Add(id)) Save();
        }
    }

    [HarmonyPatch(typeof(Player), "RPCA_EquipHat")]
    static class EquipPatch
    {
        static void Prefix(Player __instance, int hatIndex)
        {
            // Only the local player's choice is saved; a game hat index stores null, clearing the
            // saved worn hat.
            if (!__instance.IsLocal || ModHats.CwCount < 0) return;
            Load();
            var id = ModHats.IdAt(hatIndex);
            if (id == _worn) return;
            _worn = id;
            Save();
        }
    }

    [HarmonyPatch(typeof(Player), "LoadHat")]
    static class WearPatch
    {
        static void Prefix()
        {
            if (ModHats.CwCount < 0) return;
            Load();
            // The game's own worn index is rewritten before LoadHat reads it: the saved modded hat
            // goes to its current index, or -1 if it is gone.
            var saved = UnityEngine.PlayerPrefs.GetInt("EquippedHat", -1);
            if (_worn != null)
                UnityEngine.PlayerPrefs.SetInt("EquippedHat", ModHats.IndexOf(_worn));
            else if (saved >= ModHats.CwCount)
                UnityEngine.PlayerPrefs.SetInt("EquippedHat", -1);
        }
    }
}
