/*
 * Puts one networked mystery box beside the shop and runs paid item spins on it. A placement
 * search looks for a flat, clear floor spot near the shop screen and spawns a GameObject with this
 * component. On Awake the box builds its model, colliders, audio and three orbiting lights. Using
 * it sends a request to the master client, which checks money, charges the price, picks the result
 * and broadcasts a state event that every client, the master included, applies through OnState.
 * The state then runs Closed, Rolling, Ready and Closing, and returns to Closed when the close
 * animation ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace CWRepoMonsters;

/// <summary>
/// Instance holds the live box. OnEvent receives the box's two Photon event codes: requests on the
/// master and state changes on every client.
/// </summary>
public class MysteryBox : MonoBehaviour, IOnEventCallback
{
    public enum Rarity { Common, Rare, Epic, Legendary }
    /// <summary>
    /// Closing lasts while the close animation plays. Update sets Closed only when that animation
    /// finishes, so a new spin can't start mid-close.
    /// </summary>
    private enum State { Closed, Rolling, Ready, Closing }

    /// <summary>
    /// Set in Awake and cleared in OnDestroy. PlaceNearShop does nothing while it is non-null, so
    /// that method places at most one box.
    /// </summary>
    public static MysteryBox Instance;
    public const int Price = 200;
    /// <summary>
    /// Seconds the result stays up after the roll before the master closes the box.
    /// </summary>
    const float ReadyTime = 8;
    /// <summary>
    /// RiseFrom and RiseTo are heights of the shown item above the model's Lift, at rest and at the
    /// peak of the rise.
    /// </summary>
    const float RiseFrom = 0.46f;
    const float RiseTo = 1.17f;
    const float RollTime = 4.5f;
    private State _state;
    private string _anim;
    private float _animT;
    private AudioSource _sfx;
    private AudioSource _music;
    /// <summary>
    /// Keyed by the bone index in MysteryBoxData.Parts. Each distinct bone gets one transform, and
    /// every part on that bone is parented to it.
    /// </summary>
    private readonly Dictionary<int, Transform> _bones = new Dictionary<int, Transform>();
    private readonly Light[] _lights = new Light[3];
    private Vector3[] _lightBase;
    /// <summary>
    /// Display copies built by Model, one per item and reused by toggling them active. Items with
    /// no usable renderer are cached as null.
    /// </summary>
    private readonly Dictionary<Item, GameObject> _models = new Dictionary<Item, GameObject>();
    private Transform _display;
    private Item _shown;
    private Rarity _shownRarity;

    static readonly Color[] RarityColor = { new Color(0.2f, 1.0f, 0.3f), new Color(0.25f, 0.5f, 1.0f), new Color(0.7f, 0.25f, 1.0f), new Color(1.0f, 0.15f, 0.12f) };
    /// <summary>
    /// Indexed by Rarity. Weighted splits each rarity's weight evenly among that rarity's pool
    /// members.
    /// </summary>
    static readonly float[] RarityWeight = { 50, 30, 15, 5 };
    static readonly string[] RaritySound = { "rarity_common", "rarity_rare", "rarity_epic", "rarity_legendary" };
    private float _lightLevel;

    private Item _result;
    private int _seed;
    /// <summary>
    /// Actor number of the player who paid for the current spin. Only that player may take the
    /// result.
    /// </summary>
    private int _spinner;
    /// <summary>
    /// Network time at which the spin began, taken from the broadcast, so every client times the
    /// roll from the same moment.
    /// </summary>
    private double _start;
    private float _rollTime;
    private System.Random _rng;
    private double _nextSwap;
    private List<Item> _pool;

    /// <summary>
    /// Event codes offset from a configured base. _evRequest goes to the master; _evState goes to
    /// everyone.
    /// </summary>
    private byte _evRequest;
    private byte _evState;

    /// <summary>
    /// Tiers by price unless the item is the skate item, which is always Legendary. Under 100 is
    /// Common, 100 to 299 is Rare, 300 to 499 is Epic, and 500 and up is Legendary. A price of 250
    /// gives Rare.
    /// </summary>
    public static Rarity RarityOf(Item item)
    {
        if (item == SkateItem.Item || item.price >= 500) return Rarity.Legendary;
        if (item.price < 300) return item.price < 100 ? Rarity.Common : Rarity.Rare;
        return Rarity.Epic;
    }

    /// <summary>
    /// Sorting by id makes the list order independent of database order, so the same seed walks the
    /// same list the same way.
    /// </summary>
    public static List<Item> Pool()
    {
        return ItemDatabase.Instance.Objects.Where(i =>
            i != null && i.purchasable && i.itemObject != null &&
            (i.Category == ShopItemCategory.Items || i.Category == ShopItemCategory.Cosmetic ||
             i.Category == ShopItemCategory.Projectiles || i.Category == ShopItemCategory.Uniques)
        ).OrderBy(i => i.id).ToList();
    }

    /// <summary>
    /// Roulette selection in which each item's slice is its rarity weight divided by the number of
    /// pool items of that rarity.
    /// </summary>
    static Item Weighted(List<Item> pool, System.Random rng)
    {
        var members = new int[4];
        foreach (var i in pool) members[(int)RarityOf(i)]++;
        double total = 0;
        // Worked example: with 10 Commons and 2 Legendaries, each Common gets 5 and each Legendary
        // 2.5, for a total of 55. A Legendary therefore comes up 5 in 55 times. Rarities absent
        // from the pool add nothing.
        foreach (var i in pool) total += RarityWeight[(int)RarityOf(i)] / members[(int)RarityOf(i)];
        // pick lies in [0, total). The first item whose running sum reaches pick wins.
        double pick = rng.NextDouble() * total, run = 0;
        foreach (var i in pool)
        {
            run += RarityWeight[(int)RarityOf(i)] / members[(int)RarityOf(i)];
            if (pick <= run) return i;
        }
        // Reached only if floating-point rounding leaves pick above the final running sum.
        return pool[pool.Count - 1];
    }

    // Search for the nearest spot where the whole footprint (sides,
    // height) is already free and stand there, in whatever direction is open.
    // Nothing gets built, nothing gets pushed, nothing lands in the void.
    public static void PlaceNearShop(ShopHandler shop)
    {
        // Needs the loaded box data and a shop. Also skips when a box already exists.
        if (MysteryBoxData.Instance == null || shop == null || Instance != null) return;
        var data = MysteryBoxData.Instance;
        var size = data.BoundsMax - data.BoundsMin;
        // Half extents of the footprint, padded by 0.15 at the sides and 0.25 in height and depth.
        // Used for the clearance and keep-away checks.
        var half = new Vector3(size.x * 0.5f + 0.15f, size.y * 0.5f + 0.25f, size.z * 0.5f + 0.25f);
        var viewScreen = shop.GetComponentInChildren<ShopViewScreen>(true);
        var anchor = viewScreen != null ? viewScreen.transform : shop.transform;

        // Compare the open space in front of the shop screen with the space
        // behind it and turn toward whichever side is more open.
        float Free(Vector3 d)
        {
            // Distance to the first hit within 6 m if that hit is solid, otherwise the full 6.
            return Physics.Raycast(anchor.position, d, out RaycastHit h, 6f, ~0, QueryTriggerInteraction.Ignore) && Solid(h.collider) ? h.distance : 6f;
        }
        // Where bought items appear. Falls back to the screen or shop position.
        var reach = shop.m_BoughtItemPosition != null ? shop.m_BoughtItemPosition.position : anchor.position;
        // The floor height under the screen, probed from half a metre above it and up to 4 m down,
        // is the reference every candidate spot must match.
        if (!Ground(anchor.position + Vector3.up * 0.5f, 4, out var n))
        {
            Log.Warn("Mystery box: no floor under the shop");
            return;
        }
        float floor = n.point.y;
        var dir = Vector3.ProjectOnPlane(anchor.forward, Vector3.up).normalized;
        // When the screen's forward points almost straight up or down, its flattened vector is too
        // short. The shop's own forward is used instead.
        if (dir.sqrMagnitude < 0.5f) dir = Vector3.ProjectOnPlane(shop.transform.forward, Vector3.up).normalized;
        if (Free(dir) < Free(-dir)) dir = -dir;
        var origin = new Vector3(anchor.position.x, floor, anchor.position.z);
        var rot = Quaternion.LookRotation(dir);
        // Sweep sideways from the shop, and for each step out try lanes
        // moving away along dir; the first spot that passes every check wins.
        var side = Vector3.Cross(Vector3.up, -dir).normalized;
        // One counter per rejection reason, in the order of the checks below, reported in the
        // warning if no spot passes.
        var miss = new int[5];
        // Steps of 0.2 give roughly 39 sideways offsets times 12 lanes, about 468 candidates,
        // tried nearest first.
        for (float along = 0.3f; along < 8f; along += 0.2f)
            for (float lane = 0.1f; lane < 2.5f; lane += 0.2f)
            {
                // Offsetting by half.x and half.z puts the footprint's near edges at along and
                // lane from the origin. The probe starts 1.2 m up so it can find floor under low
                // clutter.
                var c = origin + side * (along + half.x) + dir * (half.z + lane) + Vector3.up * 1.2f;
                // The floor must exist and lie within 0.5 m of the shop's floor height.
                if (!Ground(c, 2.5f, out var hit) || Mathf.Abs(hit.point.y - floor) > 0.5f) { miss[0]++; continue; }
                // A normal with y under 0.9 is a slope steeper than about 26 degrees.
                if (hit.normal.y < 0.9f) { miss[1]++; continue; }
                if (!Level(hit.point, rot, size, out float low)) { miss[2]++; continue; }
                var spot = new Vector3(hit.point.x, low, hit.point.z);
                // The test box sits half.y + 0.2 up with its height shrunk by 0.1. Its bottom is
                // therefore 0.3 above the floor, so the floor itself doesn't count as blocking.
                if (Physics.OverlapBox(spot + Vector3.up * (half.y + 0.2f), half - Vector3.up * 0.1f, rot, ~0, QueryTriggerInteraction.Ignore).Any(Solid)) { miss[3]++; continue; }
                // Not right in front of the shop, and not where bought items appear.
                var front = origin + dir * 1.2f;
                // Keeps the footprint at least 1 m from the spot just in front of the shop and 1.5
                // m from the bought-item position.
                if (Near(spot + Vector3.up * (half.y + 0.2f), half, rot, front, 1f) ||
                    Near(spot + Vector3.up * (half.y + 0.2f), half, rot, reach, 1.5f)) { miss[4]++; continue; }
                Spawn(spot, rot);
                return;
            }
        Log.Warn("Mystery box: no clear spot found near the shop (misses: no floor " + miss[0] + ", steep " + miss[1] + ", uneven " + miss[2] + ", blocked " + miss[3] + ", in the way " + miss[4] + ")");
    }

    // Flat-sided distance: zero anywhere inside the box's footprint.
    static bool Near(Vector3 center, Vector3 half, Quaternion face, Vector3 p, float r)
    {
        // Works in the box's own frame, using only x and z, so height is ignored. With half.x 0.5
        // and a local x of 0.8, dx is 0.3.
        var l = Quaternion.Inverse(face) * (p - center);
        float dx = Mathf.Max(0, Mathf.Abs(l.x) - half.x), dz = Mathf.Max(0, Mathf.Abs(l.z) - half.z);
        return dx * dx + dz * dz < r * r;
    }

    // Four corner probes around the footprint: every one must hit floor, and
    // the span between them must be shallow.
    static bool Level(Vector3 at, Quaternion face, Vector3 size, out float low)
    {
        // Starts from the centre hit, so the centre height also counts toward the spread.
        low = at.y; float high = at.y;
        for (int i = 0; i < 4; i++)
        {
            // Bit 0 of i picks the x side and bit 1 picks the z side, covering all four corners of
            // the unpadded size.
            var corner = at + face * new Vector3((i & 1) == 0 ? -size.x * 0.5f : size.x * 0.5f, 0, (i & 2) == 0 ? -size.z * 0.5f : size.z * 0.5f);
            // Each corner is probed from 1.5 m up and up to 3 m down. A corner over a gap fails
            // the spot.
            if (!Ground(corner + Vector3.up * 1.5f, 3, out var hit)) return false;
            low = Mathf.Min(low, hit.point.y);
            high = Mathf.Max(high, hit.point.y);
        }
        // The corners may differ by less than 0.2 m. low becomes the spawn height, so the box
        // rests on the lowest corner.
        return high - low < 0.2f;
    }

    /// <summary>
    /// Excludes triggers, rigidbody-driven objects, players, items and pickups. Movable things
    /// therefore never count as floor or as obstacles.
    /// </summary>
    static bool Solid(Collider c)
    {
        return c != null && !c.isTrigger && c.attachedRigidbody == null &&
               c.GetComponentInParent<Player>() == null &&
               c.GetComponentInParent<ItemInstance>() == null &&
               c.GetComponentInParent<Pickup>() == null;
    }

    // Nearest solid collider straight below the point.
    static bool Ground(Vector3 from, float dist, out RaycastHit hit)
    {
        hit = default;
        // RaycastAll returns hits in no set order. The loop keeps the nearest solid hit and skips
        // anything Solid rejects, such as a pickup lying on the floor.
        var all = Physics.RaycastAll(from, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        foreach (var h in all)
            if (h.distance < best && Solid(h.collider)) { best = h.distance; hit = h; }
        return best < float.MaxValue;
    }

    static void Spawn(Vector3 at, Quaternion face)
    {
        var go = new GameObject("CWRM Mystery Box");
        go.transform.SetPositionAndRotation(at, face);
        // Adding the component to an active object runs Awake at once, which sets Instance before
        // this method returns.
        go.AddComponent<MysteryBox>();
        Log.Info("Mystery box placed at " + at + ", beside the shop");
    }

    private void Awake()
    {
        Instance = this;
        // The two event codes are base + 26 and base + 27. The byte cast wraps if the sum passes
        // 255.
        byte baseEvent = (byte)(int)Plugin.Cache.World.Network["event_base"];
        _evRequest = (byte)(baseEvent + 26);
        _evState = (byte)(baseEvent + 27);

        var data = MysteryBoxData.Instance;
        var model = new GameObject("Model").transform;
        model.SetParent(transform, false);
        model.localPosition = Vector3.up * data.Lift;
        foreach (var part in data.Parts)
        {
            // Each part hangs under its bone transform, which is created the first time that bone
            // index appears.
            if (!_bones.TryGetValue(part.Bone, out var bone))
            {
                bone = new GameObject("bone " + part.Bone).transform;
                bone.SetParent(model, false);
                _bones[part.Bone] = bone;
            }
            var go = new GameObject(part.Mesh.name);
            go.transform.SetParent(bone, false);
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = part.Mat;
        }
        var size = data.BoundsMax - data.BoundsMin;
        // A solid collider covers the full bounds. A separate Interactable collider around the box
        // body carries the use handle.
        var box = new GameObject("Solid") { layer = LayerMask.NameToLayer("Default") };
        box.transform.SetParent(transform, false);
        var col = box.AddComponent<BoxCollider>();
        col.center = (data.BoundsMin + data.BoundsMax) * 0.5f;
        col.size = size;
        var point = new GameObject("Use") { layer = LayerMask.NameToLayer("Interactable") };
        point.transform.SetParent(transform, false);
        var use = point.AddComponent<BoxCollider>();
        // The use box's centre is raised 0.25 and its height grows by 0.6, so it reaches 0.55
        // above the box top and 0.05 below its base.
        use.center = (data.BoxMin + data.BoxMax) * 0.5f + Vector3.up * 0.25f;
        use.size = data.BoxMax - data.BoxMin + new Vector3(0.1f, 0.6f, 0.1f);
        point.AddComponent<MysteryBoxUse>().Box = this;

        // Reports "mystery_box" only while rolling or showing a result; otherwise null.
        gameObject.AddComponent<ModContentProvider>().Live = () =>
            _state == State.Rolling || _state == State.Ready ? "mystery_box" : null;
        _sfx = Source(false);
        _music = Source(false);
        var band = data.BoxMax - data.BoxMin;
        // Three lamps at 70% of the box height: one at the centre and one a quarter of the width
        // to each side.
        float lampY = data.BoxMin.y + band.y * 0.7f;
        _lightBase = new[] {
            new Vector3(-band.x * 0.25f, lampY, 0), new Vector3(0, lampY, 0), new Vector3(band.x * 0.25f, lampY, 0) };
        for (int i = 0; i < 3; i++)
        {
            var lamp = new GameObject("Orb light " + i).AddComponent<Light>();
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = _lightBase[i];
            lamp.type = LightType.Point;
            lamp.range = 3;
            // Lamps start dark. Update fades them up only during a spin.
            lamp.intensity = 0;
            lamp.shadows = LightShadows.None;
            _lights[i] = lamp;
        }
        // Starts in the final pose of the close animation.
        SetPose("close", 1);
        // The pool is built once here. Weighted and the display cycling both read this list.
        _pool = Pool();
    }

    /// <summary>
    /// A 3D source with linear falloff, full volume within 3 m and silent beyond 40 m.
    /// </summary>
    AudioSource Source(bool loop)
    {
        var a = gameObject.AddComponent<AudioSource>();
        a.loop = loop;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 3;
        a.maxDistance = 40;
        a.playOnAwake = false;
        return a;
    }

    private void OnEnable()
    {
        // Registers with Photon so OnEvent receives events while the box is enabled.
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDisable()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void SetPose(string anim, float t)
    {
        // t from 0 to 1 maps onto the frames. With 11 frames and t 0.35, p is 3.5, so frames 3 and
        // 4 blend at k 0.5. A bone missing from either frame keeps its current pose.
        if (!MysteryBoxData.Instance.Anims.TryGetValue(anim, out var a) || a.Frames == 0) return;
        float p = Mathf.Clamp01(t) * (a.Frames - 1);
        int f = (int)p, next = Mathf.Min(f + 1, a.Frames - 1);
        float k = p - f;
        foreach (var kv in _bones)
        {
            if (!a.Bones[f].TryGetValue(kv.Key, out var x) || !a.Bones[next].TryGetValue(kv.Key, out var y)) continue;
            kv.Value.localPosition = Vector3.Lerp(x.pos, y.pos, k);
            kv.Value.localRotation = Quaternion.Slerp(x.rot, y.rot, k);
        }
    }

    /// <summary>
    /// Update advances _animT and poses the bones until the clip's length is reached.
    /// </summary>
    void Play(string anim) { _anim = anim; _animT = 0; }

    void Sound(string name, float vol = 1)
    {
        if (MysteryBoxData.Instance.Sounds.TryGetValue(name, out var clip)) _sfx.PlayOneShot(clip, vol);
    }

    public string HoverText
    {
        get
        {
            switch (_state)
            {
                case State.Closed: return "Mystery Box [$" + Price + "]";
                // Only the spinner sees the take prompt. Everyone else sees nothing while the
                // result is shown.
                case State.Ready: return _spinner == PhotonNetwork.LocalPlayer.ActorNumber && _result != null ? "Take " + Name(_result) : "";
            }
            return "";
        }
    }

    public bool CanUse(Player p)
    {
        // Anyone can start a spin; only the player who paid can take the result.
        return _state == State.Closed || (_state == State.Ready && _spinner == PhotonNetwork.LocalPlayer.ActorNumber);
    }

    static string Name(Item i)
    {
        // Falls back to the raw display name if localisation throws.
        try { return i.GetLocalizedDisplayName(); }
        catch { return i.displayName; }
    }

    public void Use(Player p)
    {
        if (_state == State.Closed)
        {
            // This local check only gives a refusal sound. The master checks again before
            // charging, and refuses when RoomStats is null.
            if (SurfaceNetworkHandler.RoomStats != null && !SurfaceNetworkHandler.RoomStats.CanAfford(Price))
            {
                Sound("close", 0.6f);
                return;
            }
            Request(0, p);
        }
        else if (_state == State.Ready) Request(1, p);
    }

    void Request(int what, Player p)
    {
        // Payload is action (0 spin, 1 take), the local actor number and the using player's view
        // id.
        var data = new object[] { what, PhotonNetwork.LocalPlayer.ActorNumber, p.refs.view.ViewID };
        // The master handles its own request directly; other clients send it to the master.
        if (PhotonNetwork.IsMasterClient) MasterRequest(data);
        else PhotonNetwork.RaiseEvent(_evRequest, data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    void MasterRequest(object[] d)
    {
        // Malformed payloads are dropped silently.
        if (d.Length < 3 || d[0] is not int what || d[1] is not int actor || d[2] is not int viewId) return;
        if (what == 0 && _state == State.Closed)
        {
            var stats = SurfaceNetworkHandler.RoomStats;
            if (stats == null || !stats.CanAfford(Price)) { Log.Info("Mystery box: can't afford a spin"); return; }
            if (_pool.Count == 0) { Log.Warn("Mystery box: nothing in the pool"); return; }
            // Money is removed before the pick. The pool was checked non-empty just above, so
            // Weighted has items to choose from.
            stats.RemoveMoney(Price);
            // The seed is positive. The master picks the result with an RNG derived from the seed,
            // while clients cycle display items with new Random(seed), so the cycle doesn't reveal
            // the pick.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            var chosen = Weighted(_pool, new System.Random(seed ^ 0x5BD1E995));
            Log.Info("Mystery box: spin for actor " + actor + " -> " + chosen.name + " (" + RarityOf(chosen) + ")");
            // OnState reads the fields in this order: action, item id, seed, actor, start time,
            // roll time.
            Broadcast(new object[] { 0, (int)chosen.id, seed, actor, PhotonNetwork.Time, RollTime });
        }
        else if (what == 1 && _state == State.Ready && actor == _spinner && _result != null)
        {
            var view = PhotonNetwork.GetPhotonView(viewId);
            var player = view != null ? view.GetComponent<Player>() : null;
            var item = _result;
            // The item goes into the player's inventory and the owner is told to select that slot.
            // If that fails, it drops as a pickup 0.9 m in front of the box and 0.5 m up.
            if (player != null && player.TryGetInventory(out var inv) &&
                inv.TryAddItem(new ItemDescriptor(item, new ItemInstanceData(Guid.NewGuid())), out var slot))
                player.refs.view.RPC("RPC_SelectSlot", player.refs.view.Owner, slot.SlotID);
            else
                PickupHandler.CreatePickup(item.id, new ItemInstanceData(Guid.NewGuid()),
                    transform.position + transform.forward * 0.9f + Vector3.up * 0.5f, Quaternion.identity);
            Log.Info("Mystery box: actor " + actor + " took " + item.name);
            Broadcast(new object[] { 1 });
        }
    }

    void Broadcast(object[] d)
    {
        // Others receive the event. The sender applies the state by calling OnState directly, and
        // outside a room only locally.
        if (PhotonNetwork.InRoom)
            PhotonNetwork.RaiseEvent(_evState, d, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        OnState(d);
    }

    public void OnEvent(EventData ev)
    {
        if (ev.CustomData is not object[] d) return;
        if (ev.Code == _evRequest && PhotonNetwork.IsMasterClient)
        {
            // Checked before index 1 is overwritten with the real sender, so a client can't claim
            // to be another actor.
            if (d.Length < 3) return;
            // The requesting actor is whoever sent the event.
            d[1] = ev.Sender;
            MasterRequest(d);
        }
        else if (ev.Code == _evState) OnState(d);
    }

    void OnState(object[] d)
    {
        // Fields are cast without checks, so a payload must match the layout Broadcast sends.
        int action = (int)d[0];
        if (action == 0)
        {
            ItemDatabase.TryGetItemFromID((byte)(int)d[1], out _result);
            _seed = (int)d[2];
            _spinner = (int)d[3];
            _start = (double)d[4];
            _rollTime = (float)d[5];
            _rng = new System.Random(_seed);
            // The first display swap is due 0.6 s after the start, matching Update's 0.6 s delay
            // before cycling.
            _nextSwap = _start + 0.6;
            _state = State.Rolling;
            Play("open");
            Sound("open");
            _music.Stop();
            // Prefers the dedicated jingle and otherwise uses the "music_box" sound. With neither,
            // the spin runs silently.
            _music.clip = MysteryBoxData.Instance.Jingle ??
                (MysteryBoxData.Instance.Sounds.TryGetValue("music_box", out var tune) ? tune : null);
            if (_music.clip != null) _music.Play();
        }
        else Close();
    }

    void Close()
    {
        // Repeat closes, such as a take racing the timeout, are ignored.
        if (_state == State.Closed || _state == State.Closing) return;
        _state = State.Closing;
        _music.Stop();
        Show(null);
        Play("close");
        Sound("close");
    }

    void Show(Item item)
    {
        // Hides the previous copy and shows the cached or newly built copy for item. Passing null
        // just hides.
        if (_shown == item) return;
        _shown = item;
        if (_display != null) _display.gameObject.SetActive(false);
        _display = null;
        if (item == null) return;
        _shownRarity = RarityOf(item);
        if (!_models.TryGetValue(item, out var go))
            _models[item] = go = Model(item, transform);
        if (go == null) return;
        go.SetActive(true);
        _display = go.transform;
    }

    // Copy the item's renderers into one object centred on itself, so it
    // sits and spins in the same place whatever the item is.
    static GameObject Model(Item item, Transform parent)
    {
        var src = item.itemObject;
        var holder = new GameObject("Showing " + item.name);
        holder.transform.SetParent(parent, false);
        // m maps each renderer into the item root's space, so nested transforms and scales carry
        // over.
        var toLocal = src.transform.worldToLocalMatrix;
        var bounds = default(Bounds); bool any = false;
        // Mesh and skinned renderers alike are copied as plain meshes.
        foreach (var r in src.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // Disabled renderers, renderers without a mesh and other renderer types are skipped.
            if (mesh == null || r is not MeshRenderer and not SkinnedMeshRenderer || !r.enabled) continue;
            var m = toLocal * r.transform.localToWorldMatrix;
            var go = new GameObject(r.name);
            go.transform.SetParent(holder.transform, false);
            go.transform.localPosition = m.GetColumn(3);
            go.transform.localRotation = m.rotation;
            go.transform.localScale = m.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            // The bounds use the min and max corners plus two mixed corners of each mesh's local
            // bounds, transformed into root space.
            var b = mesh.bounds;
            foreach (var c in new[] { b.min, b.max, new Vector3(b.min.x, b.min.y, b.max.z), new Vector3(b.max.x, b.max.y, b.min.z) })
            {
                var p = m.MultiplyPoint3x4(c);
                if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                else bounds.Encapsulate(p);
            }
        }
        // An item with nothing to copy yields null. Show caches that null and then shows nothing.
        if (!any) { UnityEngine.Object.Destroy(holder); return null; }
        // Shifting every child by the bounds centre puts the visual centre on the holder's origin,
        // so it spins about itself.
        foreach (Transform child in holder.transform) child.localPosition -= bounds.center;
        // Copies are built hidden; Show activates the one in use.
        holder.SetActive(false);
        return holder;
    }

    void Update()
    {
        var data = MysteryBoxData.Instance;
        if (_anim != null && data.Anims.TryGetValue(_anim, out var anim))
        {
            _animT += Time.deltaTime;
            SetPose(_anim, _animT / anim.Length);
            if (_animT >= anim.Length)
            {
                // Only the end of the close animation returns the box to Closed and accepts a new
                // spin.
                if (_anim == "close") _state = State.Closed;
                _anim = null;
            }
        }
        // Inside a room every client compares against the shared network time that _start came
        // from.
        double now = PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;
        float age = (float)(now - _start);
        if (_state == State.Rolling)
        {
            // ramp goes from 0 to 1 between 0.6 s and the end of the roll.
            float ramp = Mathf.Clamp01((age - 0.6f) / (_rollTime - 0.6f));
            if (age >= _rollTime)
            {
                _state = State.Ready;
                Show(_result);
                Sound(RaritySound[(int)RarityOf(_result)]);
            }
            else if (age >= 0.6f && now >= _nextSwap)
            {
                Show(Weighted(_pool, _rng));
                // The gap between swaps grows from 0.04 to 0.72 s on a cubic curve. With a 4.5 s
                // roll at age 2.55, ramp is 0.5, cubed 0.125, giving a 0.125 s gap.
                _nextSwap = now + Mathf.Lerp(0.04f, 0.72f, ramp * ramp * ramp);
            }
        }
        else if (_state == State.Ready && age >= _rollTime + ReadyTime && PhotonNetwork.IsMasterClient)
            Broadcast(new object[] { 1 });
        // The item pops UP out of the box as it spins, and settles back in.
        if (_display != null)
        {
            // While rolling, the item eases up and reaches RiseTo at age rollTime / 1.7, about
            // 2.65 s for a 4.5 s roll. Afterwards it sinks back toward RiseFrom with a cubic ease
            // over ReadyTime.
            float levitate = _state == State.Rolling
                ? Mathf.Lerp(RiseFrom, RiseTo, 1 - Mathf.Pow(1 - Mathf.Clamp01(age / _rollTime * 1.7f), 3))
                : Mathf.Lerp(RiseTo, RiseFrom, Mathf.Pow(Mathf.Clamp01((age - _rollTime) / ReadyTime), 3));
            // The item bobs by 0.02 and turns at 60 degrees per second.
            _display.localPosition = new Vector3(0, MysteryBoxData.Instance.Lift + levitate + Mathf.Sin(Time.time * 4) * 0.02f, 0);
            _display.localRotation = Quaternion.Euler(0, Time.time * 60, 0);
        }
        // Orb lights: off when idle, coloured by the rarity of the shown item.
        bool rolled = _state == State.Rolling || _state == State.Ready;
        // Lights fade fully in or out in 0.4 s.
        _lightLevel = Mathf.MoveTowards(_lightLevel, rolled ? 1f : 0f, Time.deltaTime * 2.5f);
        // A pale blue is used while nothing is shown.
        var hue = _shown != null ? RarityColor[(int)_shownRarity] : new Color(0.6f, 0.8f, 1f);
        for (int i = 0; i < 3; i++)
        {
            var l = _lights[i];
            float t = Time.time * 2.2f + i * 2.1f;
            l.transform.localPosition = _lightBase[i] + new Vector3(
                Mathf.Sin(t) * 0.12f, Mathf.Sin(t * 1.3f) * 0.08f + _lightLevel * 0.15f, Mathf.Cos(t) * 0.08f);
            // Colour eases toward the hue rather than snapping when the shown item changes.
            l.color = Color.Lerp(l.color, hue, Time.deltaTime * 12);
            l.intensity = _lightLevel * (2.2f + Mathf.Sin(t * 1.7f) * 0.4f) * (_state == State.Ready ? 1.4f : 1f);
            // Lights that have faded out are disabled.
            l.enabled = l.intensity > 0.01f;
        }
    }
}

// Interaction handle on the box's use collider; forwards hover text and use to the box.
public class MysteryBoxUse : Interactable
{
    /// <summary>
    /// Set by the box's Awake when it creates the use collider.
    /// </summary>
    public MysteryBox Box;
    /// <summary>
    /// The setter ignores assignments; the text always comes from the box's state.
    /// </summary>
    public override string hoverText { get => Box != null ? Box.HoverText : ""; set { } }
    public override bool IsValid(Player player) => Box != null && Box.CanUse(player);
    public override void Interact(Player player)
    {
        if (Box != null) Box.Use(player);
    }
}
