/*
 * Turns each item definition in Plugin.Cache.Items into a runtime game artifact. RegisterAll
 * copies a base artifact Item and gives it a prefab rebuilt under a hidden template root: the base
 * visuals, colliders and content providers are stripped, the REPO model is built, and behaviours
 * that find their definition through ItemIndex are attached. Get, Owns and MasterSpawn find
 * nothing until RegisterAll has run. Each spawn gets a fresh GUID, which RepoItemColor hashes to
 * pick a tint. On the master, ShatterOnImpact hands hard impacts to MonsterNet. A Harmony prefix
 * makes REPO and skateboard items show their displayName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace CWRepoMonsters;

/// <summary>
/// REPO items become CW artifacts: each is a runtime copy of a CW artifact Item
/// whose prefab has its model swapped for the REPO one.
/// </summary>
public static class RepoItems
{
    /// <summary>
    /// Inactive and kept across scene loads, so templates parented here stay dormant and survive
    /// scene changes.
    /// </summary>
    static GameObject _templates;
    /// <summary>
    /// Keyed by definition, so Owns needs ContainsValue, which is a linear scan over the values.
    /// </summary>
    public static readonly Dictionary<ItemDef, Item> Registered = new();

    public static bool Owns(Item item) => item != null && Registered.ContainsValue(item);

    /// <summary>
    /// Runtime Item assets based on a CW artifact. The prefab is a clone of the
    /// base artifact's with its model swapped in.
    /// </summary>
    public static void RegisterAll()
    {
        // Returns once anything is registered, so a second call adds no duplicate runtime entries.
        // It also returns when there are no definitions.
        if (Registered.Count > 0 || Plugin.Cache.Items.Count == 0) return;
        var db = SingletonAsset<ItemDatabase>.Instance;
        var choices = db.Objects.Where(i => i != null && i.itemType == Item.ItemType.Artifact && i.itemObject != null).ToList();
        foreach (var c in choices)
            Log.Info($"CW artifact '{c.name}' id {c.id}: " +
                     string.Join(", ", c.itemObject.GetComponentsInChildren<MonoBehaviour>(true).Select(m => m.GetType().Name).Distinct()));
        // Fallback base: the artifact with ArtifactGeneric and the fewest scripts.
        var generic = choices.Where(a => a.itemObject.GetComponentInChildren<ArtifactGeneric>(true) != null)
                             .OrderBy(a => a.itemObject.GetComponentsInChildren<MonoBehaviour>(true).Length).FirstOrDefault();
        // Must exist before BuildTemplate, which parents every template clone under it.
        _templates = new GameObject("CWRM item templates");
        _templates.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_templates);
        foreach (var def in Plugin.Cache.Items)
        {
            // An unknown or empty BaseArtifact name falls back to the generic base. If that is
            // null as well, the item is skipped and gets no Registered entry.
            var baseItem = choices.FirstOrDefault(a => a.name == def.BaseArtifact) ?? generic;
            if (baseItem == null) { Log.Error("No CW artifact found to base " + def.Name + " on"); continue; }
            Log.Info($"{def.Name} is based on CW artifact '{baseItem.name}'");
            // Works on a copy, so the field changes below leave the base artifact asset untouched.
            var runtime = UnityEngine.Object.Instantiate(baseItem);
            runtime.name = def.Id;
            runtime.displayName = def.Name;
            runtime.persistentID = def.PersistentId;
            runtime.budgetCost = def.BudgetCost;
            runtime.rarity = def.Rarity;
            runtime.mass = def.Mass;
            runtime.purchasable = false;
            runtime.spawnable = false;

            runtime.itemObject = BuildTemplate(def, baseItem.itemObject);

            db.AddRuntimeEntry(runtime);
            Registered[def] = runtime;
            Log.Info($"Registered CW item '{def.Name}' with id {runtime.id}");
        }
    }

    static GameObject BuildTemplate(ItemDef def, GameObject baseObject)
    {
        // Parented under the inactive root, so the clone's scripts do not start while it serves as
        // a template.
        var root = UnityEngine.Object.Instantiate(baseObject, _templates.transform);
        root.name = def.Name;

        // Strip the base artifact's content providers, colliders and visuals.
        foreach (var mb in root.GetComponentsInChildren<ContentProvider>(true))
            UnityEngine.Object.DestroyImmediate(mb);
        // DestroyImmediate removes the components now rather than at the end of the frame, so the
        // template handed back holds only the parts added below.
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            UnityEngine.Object.DestroyImmediate(r);
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            UnityEngine.Object.DestroyImmediate(mf);

        var model = new GameObject("REPO " + def.Name);
        model.transform.SetParent(root.transform, false);
        model.transform.localScale = Vector3.one * def.Scale;   // before BuildNodes
        Plugin.Cache.BuildNodes(def.Nodes, model.transform);

        var col = root.AddComponent<BoxCollider>();
        // Scaled like the model. For example, Scale 0.5 with ColliderSize (1,2,1) gives a box of
        // (0.5,1,0.5).
        col.center = def.ColliderCenter * def.Scale;
        col.size = def.ColliderSize * def.Scale;

        // Only a Rigidbody inherited from the base prefab is adjusted. No Rigidbody is added here.
        var rb = root.GetComponent<Rigidbody>();
        if (rb != null) rb.mass = def.Mass;

        // Every template gets content and sounds. A tint is added only when BodyColors is
        // non-empty, and shattering only when ShatterSpeed is above zero.
        root.AddComponent<RepoItemContentProvider>().ItemIndex = def.Index;
        root.AddComponent<RepoItemSounds>().ItemIndex = def.Index;
        if (def.BodyColors.Length > 0)
            root.AddComponent<RepoItemColor>().ItemIndex = def.Index;
        if (def.ShatterSpeed > 0) root.AddComponent<ShatterOnImpact>().ItemIndex = def.Index;
        return root;
    }

    /// <summary>
    /// Linear search by Index. With no match, the default pair's Value is null.
    /// </summary>
    public static Item Get(int index) => Registered.FirstOrDefault(kv => kv.Key.Index == index).Value;

    /// <summary>Spawn a CW item by asset name.</summary>
    public static void MasterSpawnCw(string name, Vector3 pos)
    {
        var item = SingletonAsset<ItemDatabase>.Instance.Objects.FirstOrDefault(i => i != null && i.name == name);
        if (item == null) { Log.Warn("CW item '" + name + "' not found"); return; }
        // A new GUID for each spawn, so copies of the same item can hash to different tints.
        PickupHandler.CreatePickup(item.id, new ItemInstanceData(System.Guid.NewGuid()), pos, UnityEngine.Random.rotation);
    }

    public static void MasterSpawn(int index, Vector3 pos)
    {
        var item = Get(index);
        if (item == null) { Log.Warn("item " + index + " not registered"); return; }
        PickupHandler.CreatePickup(item.id, new ItemInstanceData(System.Guid.NewGuid()), pos, UnityEngine.Random.rotation);
        Log.Info($"Spawned item {item.displayName} at {pos}");
    }
}

/// <summary>Base for behaviours on REPO item prefabs; looks the item up by index.</summary>
public abstract class RepoItemPart : MonoBehaviour
{
    /// <summary>
    /// Stays -1 until BuildTemplate sets it. Def is null for any index outside Plugin.Cache.Items.
    /// </summary>
    public int ItemIndex = -1;
    protected ItemDef Def => ItemIndex >= 0 && ItemIndex < Plugin.Cache.Items.Count ? Plugin.Cache.Items[ItemIndex] : null;
}

/// <summary>Plays the item's idle sounds at random intervals from its own AudioSource.</summary>
public class RepoItemSounds : RepoItemPart
{
    AudioSource _src;
    float _next;

    void Start()
    {
        // Disabling the component stops Update, which reads Def without a null check.
        if (Def == null) { enabled = false; return; }
        _src = gameObject.AddComponent<AudioSource>();
        // Fully 3D sound at full volume within 1.5 units, fading linearly to silence at 20.
        _src.spatialBlend = 1f;
        _src.rolloffMode = AudioRolloffMode.Linear;
        _src.minDistance = 1.5f; _src.maxDistance = 20f;
        _src.playOnAwake = false;
        // The first sound comes after half a normal interval. For example, IdleEvery (10,20) gives
        // a first sound at 5 to 10 s, then one every 10 to 20 s.
        _next = Time.time + UnityEngine.Random.Range(Def.IdleEvery.x, Def.IdleEvery.y) * 0.5f;
    }

    void Update()
    {
        // With no idle sounds the method returns on every frame and never plays anything.
        if (Time.time < _next || Def.IdleSounds.Length == 0) return;
        _next = Time.time + UnityEngine.Random.Range(Def.IdleEvery.x, Def.IdleEvery.y);
        _src.PlayOneShot(Def.IdleSounds[UnityEngine.Random.Range(0, Def.IdleSounds.Length)], 0.8f);
    }
}

/// <summary>Tints the body material per spawn, picking the variant from the item's
/// instance GUID.</summary>
public class RepoItemColor : RepoItemPart
{
    void Start()
    {
        if (Def == null || Def.BodyColors.Length == 0) return;
        var inst = GetComponent<ItemInstance>();
        // Without instance data, every copy uses the same fixed GUID and so gets the same variant.
        var guid = inst != null && inst.instanceData != null ? inst.instanceData.m_guid : Guid.Empty;
        // The uint cast keeps a negative hash from producing a negative index. For example, a hash
        // of -7 with 3 colours becomes 4294967289 % 3 = 0.
        var variant = (int)((uint)guid.GetHashCode() % (uint)Def.BodyColors.Length);
        var color = Def.BodyColors[variant];
        var key = "REPO " + Def.BodyMaterialKey;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials returns an array, so changes only take effect when the array is
            // assigned back below.
            var mats = r.sharedMaterials;
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null || mats[i].name != key) continue;
                // A per-instance copy, so the tint does not change the material shared with other
                // copies. The name is kept so the key still matches.
                mats[i] = new Material(mats[i]) { name = key };
                mats[i].SetColor("_BaseColor", color);
                changed = true;
            }
            if (changed) r.sharedMaterials = mats;
        }
    }
}

// On an impact that exceeds the item's threshold, the item shatters and any
// monster it hit is notified.
public class ShatterOnImpact : RepoItemPart
{
    float _born;
    bool _done;
    void Start() => _born = Time.time;

    void OnCollisionEnter(Collision c)
    {
        // Runs only on the master, and _done makes it fire at most once per object.
        if (_done || !PhotonNetwork.IsMasterClient || Def == null) return;
        var pickup = GetComponentInParent<Pickup>();
        // Impacts within 0.25 s of Start, or on objects with no Pickup parent, are ignored.
        if (pickup == null || Time.time - _born < 0.25f) return;
        // For example, with ShatterSpeed 6 an impact at 5 m/s does nothing.
        if (c.relativeVelocity.magnitude < Def.ShatterSpeed) return;
        _done = true;
        var hit = c.collider.GetComponentInParent<Monster>();
        // The struck monster is notified before the shatter request is sent.
        if (hit != null) hit.OnHitByItem();
        MonsterNet.Instance.MasterShatterItem(pickup, Def);
    }
}

/// <summary>
/// Breaks a model into its mesh pieces, which fly out, spin and vanish, with the
/// break sound.
/// </summary>
public static class Shatter
{
    /// <summary>
    /// The sound plays at the root's position before the pieces move. Each active MeshRenderer's
    /// object is unparented in world space, its colliders are swapped for a small box, and it is
    /// destroyed after 2.5 s.
    /// </summary>
    public static void Pieces(Transform root, AudioClip sound)
    {
        if (sound != null) AudioSource.PlayClipAtPoint(sound, root.position, 1f);
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>())
        {
            var piece = mr.gameObject;
            piece.transform.SetParent(null, true);
            foreach (var c in piece.GetComponents<Collider>()) UnityEngine.Object.Destroy(c);
            var body = piece.AddComponent<Rigidbody>();
            body.mass = 0.3f;
            // The upward term lifts the y component from -1..1 to 0..2, so pieces never start
            // moving downward. Vertical speed is 0 to 8.
            body.linearVelocity = (UnityEngine.Random.insideUnitSphere + Vector3.up) * 4f;
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
            piece.AddComponent<BoxCollider>().size = Vector3.one * 0.06f;
            UnityEngine.Object.Destroy(piece, 2.5f);
        }
    }
}

/// <summary>REPO and skateboard items show their own display name.</summary>
[HarmonyPatch(typeof(Item), "GetLocalizedDisplayName")]
internal static class ItemNamePatch
{
    /// <summary>
    /// Returning false skips the original method and uses __result. Any other item runs the
    /// original unchanged.
    /// </summary>
    static bool Prefix(Item __instance, ref string __result)
    {
        if (!RepoItems.Owns(__instance) && !SkateItem.Owns(__instance)) return true;
        __result = __instance.displayName;
        return false;
    }
}
