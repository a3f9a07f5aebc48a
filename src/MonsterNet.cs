/*
 * Keeps the plugin's monsters, test players, webs, cocoons and loot in step across a Photon room,
 * with the Master Client deciding everything. Every action has a Request method that the master
 * runs at once and a client forwards as an event to the master. The master's Master methods change
 * local state and raise events so the others mirror it, and OnEvent routes each incoming event by
 * code. Update streams positions of monsters, test players and moving cocoons at fixed rates.
 * Monsters, test players, webs and cocoons all draw ids from one shared counter, so one id never
 * names two objects.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;

namespace CWRepoMonsters;

/// Network sync of the monsters AND test players, driven by the Master Client.
public class MonsterNet : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Set in Awake, so the most recently awakened component is the one the static points to.
    /// </summary>
    public static MonsterNet Instance;

    private float _sendTimer;
    /// <summary>
    /// Event codes, all filled in by Awake as fixed offsets from the configured event_base; every
    /// client must share that base for the codes to match.
    /// </summary>
    private byte _evSpawn, _evState, _evDespawn, _evRequestSpawn, _evRequestClear, _evAi, _evRequestAi, _evRequestItem;
    private byte _evDummySpawn, _evDummyState, _evRequestDummy;
    private byte _evGrabGnome, _evShatterItem, _evRequestHorde, _evRequestCw;
    private byte _evRequestRunaway, _evWeb, _evWebHit, _evCocoon, _evCocoonState, _evRequestLoot, _evWebSlow, _evPullOff, _evHold;
    private byte _evSfx;

    /// <summary>
    /// Reads the network section of the cached world config once, so it must be loaded before this
    /// component wakes; the field defaults for rate and limit are replaced here.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        var n = Plugin.Cache.World.Network;
        var b = (byte)(int)n["event_base"];
        _evSpawn = b; _evState = (byte)(b + 1); _evDespawn = (byte)(b + 2);
        _evRequestSpawn = (byte)(b + 3); _evRequestClear = (byte)(b + 4);
        _evAi = (byte)(b + 5); _evRequestAi = (byte)(b + 6);
        _evRequestItem = (byte)(b + 7);
        _evDummySpawn = (byte)(b + 8); _evDummyState = (byte)(b + 9); _evRequestDummy = (byte)(b + 10);
        _evGrabGnome = (byte)(b + 11); _evShatterItem = (byte)(b + 12);
        _evRequestHorde = (byte)(b + 13); _evRequestCw = (byte)(b + 14);
        _evRequestRunaway = (byte)(b + 15);
        _evWeb = (byte)(b + 16); _evWebHit = (byte)(b + 17);
        _evCocoon = (byte)(b + 18); _evCocoonState = (byte)(b + 19); _evRequestLoot = (byte)(b + 20);
        _evWebSlow = (byte)(b + 21); _evPullOff = (byte)(b + 22); _evHold = (byte)(b + 23);
        // This code sits above _evHold, the top of the range OnEvent checks, so OnEvent handles it
        // before that range check.
        _evSfx = (byte)(b + 29);
        _rate = (float)n["state_rate"];
        _max = (int)n["max_monsters"];
    }

    /// <summary>
    /// Destroys every local monster, test player, web and cocoon without raising any event, stops
    /// this component's coroutines (spawn loops, hordes, pending removals) and turns the AI back
    /// on.
    /// </summary>
    public void ClearLocal()
    {
        foreach (var m in Monsters.Values)
            if (m != null) Destroy(m.gameObject);
        Monsters.Clear();
        foreach (var d in Dummies.Values)
            if (d != null) Destroy(d.gameObject);
        Dummies.Clear();
        SpiderWeb.ClearAll();
        Cocoon.ClearAll();
        Monster.ResetThrowState();
        StopAllCoroutines();
        SetAiLocal(true);
    }

    /// Whether the monster AI is on.
    public bool AiEnabled { get; private set; } = true;

    /// Turn the monster AI on or off - the Master Client decides.
    public void RequestToggleAi()
    {
        // A client asks for the opposite of its own current view of the flag; the master's reply
        // is what actually sets it.
        if (PhotonNetwork.IsMasterClient)
            MasterSetAi(!AiEnabled);
        else
            Raise(_evRequestAi, new object[] { !AiEnabled }, ReceiverGroup.MasterClient);
    }
    /// <summary>
    /// Raised after every monster has been told of the change, and only when the value really
    /// changes.
    /// </summary>
    public event System.Action<bool> AiChanged;

    /// <summary>
    /// Sets the flag on the master first, then tells everyone else; clients apply it through
    /// SetAiLocal in OnEvent.
    /// </summary>
    private void MasterSetAi(bool on)
    {
        SetAiLocal(on);
        Raise(_evAi, new object[] { on }, ReceiverGroup.Others);
    }

    private void SetAiLocal(bool on)
    {
        // Repeated or echoed events with the same value stop here, so nothing is logged or
        // notified twice.
        if (AiEnabled == on) return;
        AiEnabled = on;
        Log.Info("Monster AI " + (on ? "ON" : "OFF"));
        foreach (var m in Monsters.Values)
            if (m != null) m.OnAiChanged(on);
        AiChanged?.Invoke(on);
    }

    // ------------------------------------------------------------- requests

    public void RequestSpawn(int defIndex, Vector3 pos, float yaw, float leash = 0f)
    {
        // Each Request method follows the same split: the master acts at once, a client sends the
        // arguments as a flat object array that the matching OnEvent branch unpacks in the same
        // order.
        if (PhotonNetwork.IsMasterClient)
            MasterSpawn(defIndex, pos, yaw, leash);
        else
            Raise(_evRequestSpawn, new object[] { defIndex, pos.x, pos.y, pos.z, yaw, leash }, ReceiverGroup.MasterClient);
    }

    public void RequestClear(Vector3 center, float radius)
    {
        if (PhotonNetwork.IsMasterClient)
            MasterClear(center, radius);
        else
            Raise(_evRequestClear, new object[] { center.x, center.y, center.z, radius }, ReceiverGroup.MasterClient);
    }

    /// A REPO item is the Master Client's to spawn.
    public void RequestItem(int itemIndex, Vector3 pos)
    {
        if (PhotonNetwork.IsMasterClient)
            RepoItems.MasterSpawn(itemIndex, pos);
        else
            Raise(_evRequestItem, new object[] { itemIndex, pos.x, pos.y, pos.z }, ReceiverGroup.MasterClient);
    }

    /// A test player is the Master Client's to spawn.
    public void RequestDummy(Vector3 pos, float yaw)
    {
        if (PhotonNetwork.IsMasterClient)
            MasterSpawnDummy(pos, yaw);
        else
            Raise(_evRequestDummy, new object[] { pos.x, pos.y, pos.z, yaw }, ReceiverGroup.MasterClient);
    }

    /// Only the Master Client hands a gnome to a player.
    public void RequestGrabGnome(int gnomeId, int playerViewId)
    {
        if (PhotonNetwork.IsMasterClient)
            MasterGrabGnome(gnomeId, playerViewId);
        else
            Raise(_evGrabGnome, new object[] { gnomeId, playerViewId }, ReceiverGroup.MasterClient);
    }

    private void MasterGrabGnome(int gnomeId, int playerViewId)
    {
        // The gnome must still exist and allow grabbing; otherwise the request is dropped with no
        // reply to the asker.
        if (!Monsters.TryGetValue(gnomeId, out var m) || m == null || !m.CanBeGrabbed) return;

        // The gnome is a regular REPO item: it goes into the grabber's inventory.
        var def = Plugin.Cache.Items.FirstOrDefault(i => i.Id == "gnome_item");
        // The item comes from the config entry with id gnome_item and its registered game item;
        // without either, or without a Player on the view, nothing happens.
        Item item = def != null && RepoItems.Registered.TryGetValue(def, out var it) ? it : null;
        var targetView = PhotonNetwork.GetPhotonView(playerViewId);
        var player = targetView != null ? targetView.GetComponent<Player>() : null;
        if (item == null || player == null) return;

        // A fresh Guid makes each grabbed gnome its own item instance; only when the inventory
        // takes it is the owner told to select that slot and the gnome despawned, so a full
        // inventory leaves the gnome in the world.
        if (player.TryGetInventory(out var inv) &&
            inv.TryAddItem(new ItemDescriptor(item, new ItemInstanceData(System.Guid.NewGuid())), out var slot))
        {
            player.refs.view.RPC("RPC_SelectSlot", player.refs.view.Owner, slot.SlotID);
            Log.Info($"{player.name} grabbed gnome #{gnomeId}");
            MasterDespawn(gnomeId);
        }
        else Log.Info($"{player.name} tried to grab gnome #{gnomeId} but has no free slot");
    }

    /// An artifact breaks: pieces for everyone, then it is removed.
    public void MasterShatterItem(Pickup pk, ItemDef def)
    {
        // Sent to All, so the master also handles its own event and plays the pieces through the
        // same OnEvent branch as everyone else.
        Raise(_evShatterItem, new object[] { pk.m_photonView.ViewID, def.Index }, ReceiverGroup.All);
        StartCoroutine(RemoveSoon(pk));
    }

    /// <summary>
    /// The shatter handler looks the pickup's view up by id and skips it when gone, so the pickup
    /// is left for 0.2 s before its removal is asked for.
    /// </summary>
    private IEnumerator RemoveSoon(Pickup pk)
    {
        yield return new WaitForSeconds(0.2f);
        if (pk != null) pk.m_photonView.RPC("RPC_Remove", RpcTarget.MasterClient);
    }

    // ------------------------------------------------------------- master

    public readonly Dictionary<int, Monster> Monsters = new();
    /// <summary>
    /// One counter for monsters, test players, webs and cocoons; OnEvent pushes it past every id it
    /// hears about.
    /// </summary>
    private int _nextId = 1;
    /// <summary>
    /// Snapshots per second, replaced by state_rate in Awake.
    /// </summary>
    private float _rate = 10f;
    /// <summary>
    /// Global monster limit, replaced by max_monsters in Awake.
    /// </summary>
    private int _max = 24;

    public readonly Dictionary<int, TestDummy> Dummies = new();

    /// <summary>
    /// Checks run in order: master only, global limit, valid definition index, then the per-kind
    /// max_count; any failure returns null, which the horde loop treats as a stop.
    /// </summary>
    public Monster MasterSpawn(int defIndex, Vector3 pos, float yaw, float leash = 0f)
    {
        if (!PhotonNetwork.IsMasterClient) return null;
        if (Monsters.Count >= _max) { Log.Warn("monster limit reached"); return null; }
        if (defIndex < 0 || defIndex >= Plugin.Cache.Monsters.Count) return null;

        var def = Plugin.Cache.Monsters[defIndex];
        // A cap of zero or less means no per-kind limit; with cap 2 and two living ones of that
        // kind, a third request returns null.
        var cap = (int)def.Stat("max_count");
        if (cap > 0)
        {
            var alive = Monsters.Values.Count(x => x != null && x.Def == def);
            if (alive >= cap)
            {
                Log.Warn($"{def.Name}: already {cap}, the most there can be");
                return null;
            }
        }

        int id = _nextId++;
        var m = Monster.Create(Plugin.Cache.Monsters[defIndex], id, pos, yaw);
        // A leash is only set for a positive radius, tied to the spawn point.
        if (leash > 0f) m.SetLeash(pos, leash);
        // Registered before the spawn event and before the gnomes, so the thrower is already in
        // the table when those run.
        Monsters[id] = m;
        Raise(_evSpawn, SpawnPayload(m), ReceiverGroup.Others);
        Log.Info($"Spawned {m.Def.Name} #{id} at {pos}");

        // A Thrower comes with its gnomes.
        if (m.Def.Behaviour == "thrower") m.MasterSpawnGnomes();

        return m;
    }

    /// <summary>
    /// Test players are capped at 8 and take their id from the same counter as monsters.
    /// </summary>
    public TestDummy MasterSpawnDummy(Vector3 pos, float yaw)
    {
        if (!PhotonNetwork.IsMasterClient) return null;
        if (Dummies.Count >= 8) { Log.Warn("test player limit reached"); return null; }

        int id = _nextId++;
        var d = TestDummy.Create(id, pos, yaw);
        Dummies[id] = d;
        Raise(_evDummySpawn, new object[] { id, pos.x, pos.y, pos.z, yaw }, ReceiverGroup.Others);
        Log.Info($"Spawned test player #{id} at {pos}");
        return d;
    }

    /// <summary>
    /// Layout read by OnEvent's spawn branch: id, definition index, x, y, z, yaw.
    /// </summary>
    private object[] SpawnPayload(Monster m)
    {
        var p = m.transform.position;
        return new object[] { m.NetId, m.Def.Index, p.x, p.y, p.z, m.Yaw };
    }

    /// <summary>
    /// Clears plugin monsters and test players within the radius, plus entries whose objects are
    /// already destroyed, then the game's own bots.
    /// </summary>
    private void MasterClear(Vector3 center, float radius)
    {
        // Ids are gathered into a list first because Despawn removes from both dictionaries, which
        // cannot happen while they are being enumerated.
        var clearIds = Monsters
            .Where(kv => kv.Value == null || Vector3.Distance(kv.Value.transform.position, center) < radius)
            .Select(kv => kv.Key)
            .Concat(Dummies
                .Where(kv => kv.Value == null || Vector3.Distance(kv.Value.transform.position, center) < radius)
                .Select(kv => kv.Key))
            .ToList();

        foreach (var id in clearIds) Despawn(id);
        // One despawn event carries every cleared id; nothing is sent when nothing was cleared.
        if (clearIds.Count > 0) Raise(_evDespawn, new object[] { clearIds.ToArray() }, ReceiverGroup.Others);

        // The game's own monsters inside the radius go too.
        foreach (var b in FindObjectsOfType<Bot>())
        {
            if (b == null || Vector3.Distance(b.transform.position, center) >= radius) continue;
            // Bots without a PhotonView above them are left alone.
            var view = b.GetComponentInParent<PhotonView>();
            if (view == null) continue;
            var root = view.transform;
            // Climbs while the parent is also networked, so the topmost networked object is
            // destroyed and the whole bot goes with it.
            while (root.parent != null && root.parent.GetComponent<PhotonView>() != null)
                root = root.parent;
            // A failed destroy is logged and the loop goes on to the next bot.
            try { PhotonNetwork.Destroy(root.gameObject); }
            catch (System.Exception e) { Log.Warn("clear CW monster: " + e.Message); }
        }
    }

    /// <summary>
    /// The single-id form of despawn; the id is wrapped in an int array so OnEvent reads it the
    /// same way as a clear.
    /// </summary>
    public void MasterDespawn(int id)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        Despawn(id);
        Raise(_evDespawn, new object[] { new[] { id } }, ReceiverGroup.Others);
    }

    /// <summary>
    /// Local removal only, used both by the master and by clients mirroring a despawn event; an id
    /// is looked up in both tables since ids are unique across kinds.
    /// </summary>
    private void Despawn(int id)
    {
        // Webs the monster made go first, keyed by its id.
        SpiderWeb.RemoveOwnedBy(id);
        if (Monsters.TryGetValue(id, out var m))
        {
            if (m != null)
            {
                // A tumbling body is off the monster; it is put back first so it goes too.
                m.Body.Ragdoll.Exit();
                Destroy(m.gameObject);
            }
            Monsters.Remove(id);
        }
        if (Dummies.TryGetValue(id, out var d))
        {
            if (d != null) Destroy(d.gameObject);
            Dummies.Remove(id);
        }
    }

    /// <summary>
    /// Countdown for the cocoon stream, separate from _sendTimer.
    /// </summary>
    private float _cocoonSync;

    private void Update()
    {
        // The hotkeys: Alt+E pulls a Snare Flea off, Alt+0 sends the Coil-heads away
        if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
        {
            // Hotkeys work on every client; the Request methods route them to the master.
            if (Input.GetKeyDown(KeyCode.E)) RequestPullOff();
            if (Input.GetKeyDown(KeyCode.Alpha0)) RequestRunaway();
        }

        // Flying items are only moved by the master.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            Monster.TickFlyingItems();

        // The Master Client's moving cocoons, so everyone sees them drag off
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && Cocoon.All.Count > 0)
        {
            _cocoonSync -= Time.deltaTime;
            if (_cocoonSync <= 0f)
            {
                // Cocoons stream at a fixed 10 per second regardless of state_rate, and only those
                // that are moving.
                _cocoonSync = 0.1f;
                var moving = Cocoon.All.FindAll(c => c != null && c.Moving);
                if (moving.Count > 0)
                {
                    // Seven floats per cocoon: position x, y, z then rotation x, y, z, w; cocoon 2
                    // starts at index 14.
                    var cocoonData = new float[moving.Count * 7];
                    for (int i = 0; i < moving.Count; i++)
                    {
                        var t = moving[i].transform;
                        cocoonData[i * 7] = t.position.x; cocoonData[i * 7 + 1] = t.position.y; cocoonData[i * 7 + 2] = t.position.z;
                        cocoonData[i * 7 + 3] = t.rotation.x; cocoonData[i * 7 + 4] = t.rotation.y;
                        cocoonData[i * 7 + 5] = t.rotation.z; cocoonData[i * 7 + 6] = t.rotation.w;
                    }
                    // Unreliable, since the next snapshot replaces a lost one.
                    Raise(_evCocoonState, new object[] { moving.ConvertAll(c => c.Id).ToArray(), cocoonData }, ReceiverGroup.Others, false);
                }
            }
        }

        // Everything below is the master's snapshot stream of monsters and test players.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        if (Monsters.Count == 0 && Dummies.Count == 0) return;

        _sendTimer -= Time.deltaTime;
        if (_sendTimer > 0f) return;
        // With a rate of 10 the timer resets to 0.1 s, so a snapshot goes out about ten times a
        // second.
        _sendTimer = 1f / _rate;

        // Test players (no crew) - sent independently
        if (Dummies.Count > 0)
        {
            var dummies = Dummies.Values.Where(x => x != null).ToList();
            int[] dummyIds = dummies.Select(x => x.NetId).ToArray();
            // Five floats per test player: position x, y, z, yaw, health; dead and knocked travel
            // as parallel bool arrays at the same index.
            float[] dummyData = new float[dummies.Count * 5];
            bool[] dead = new bool[dummies.Count];
            bool[] knocked = new bool[dummies.Count];
            for (int i = 0; i < dummies.Count; i++)
            {
                var p = dummies[i].transform.position;
                dummyData[i * 5] = p.x; dummyData[i * 5 + 1] = p.y; dummyData[i * 5 + 2] = p.z;
                dummyData[i * 5 + 3] = dummies[i].Yaw; dummyData[i * 5 + 4] = dummies[i].Health;
                dead[i] = dummies[i].Dead; knocked[i] = dummies[i].Knocked;
            }
            Raise(_evDummyState, new object[] { dummyIds, dummyData, dead, knocked }, ReceiverGroup.Others, false);
        }

        if (Monsters.Count == 0) return;

        // Destroyed entries are skipped, so the arrays only hold live monsters and their ids.
        var list = Monsters.Values.Where(x => x != null).ToList();
        var ids = new int[list.Count];
        var data = new float[list.Count * 4];
        var flags = new byte[list.Count];
        var targets = new int[list.Count];
        for (int i = 0; i < list.Count; i++)
        {
            var m = list[i];
            var p = m.transform.position;
            ids[i] = m.NetId;
            data[i * 4] = p.x; data[i * 4 + 1] = p.y; data[i * 4 + 2] = p.z; data[i * 4 + 3] = m.Yaw;
            // The state goes in the low seven bits and the pose flag in the top bit: state 3 with
            // the flag set gives 131, which OnEvent splits back into 131 & 127 = 3 and a true
            // flag. States must stay below 128 to survive this.
            flags[i] = (byte)((byte)m.State | (m.PoseFlag ? 128 : 0));
            targets[i] = m.TargetActor;
        }
        // Four parallel arrays, unreliable like the other snapshots.
        Raise(_evState, new object[] { ids, data, flags, targets }, ReceiverGroup.Others, false);
    }

    /// <summary>
    /// Sends the newcomer alone, reliably, the AI flag and a spawn event for everything that
    /// exists; RaiseEvent is called directly because Raise can only address a receiver group, not
    /// one actor.
    /// </summary>
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        // Bring the new arrival up to date
        PhotonNetwork.RaiseEvent(_evAi, new object[] { AiEnabled },
            new RaiseEventOptions { TargetActors = new[] { newPlayer.ActorNumber } },
            SendOptions.SendReliable);
        // Spawns use the same payload as live spawns, at the current position and yaw rather than
        // where each first appeared.
        foreach (var m in Monsters.Values)
        {
            if (m == null) continue;
            PhotonNetwork.RaiseEvent(_evSpawn, SpawnPayload(m),
                new RaiseEventOptions { TargetActors = new[] { newPlayer.ActorNumber } },
                SendOptions.SendReliable);
        }
        foreach (var d in Dummies.Values)
        {
            if (d == null) continue;
            var p = d.transform.position;
            PhotonNetwork.RaiseEvent(_evDummySpawn, new object[] { d.NetId, p.x, p.y, p.z, d.Yaw },
                new RaiseEventOptions { TargetActors = new[] { newPlayer.ActorNumber } },
                SendOptions.SendReliable);
        }
        var options = new RaiseEventOptions { TargetActors = new[] { newPlayer.ActorNumber } };
        foreach (var w in SpiderWeb.All)
        {
            if (w == null) continue;
            var p = w.transform.position;
            PhotonNetwork.RaiseEvent(_evWeb, new object[] { w.Id, w.OwnerId,
                p.x, p.y, p.z, w.transform.eulerAngles.y, w.Width, w.Height }, options, SendOptions.SendReliable);
        }
        foreach (var c in Cocoon.All)
        {
            if (c == null) continue;
            var p = c.transform.position;
            // Cocoons are sent with -1 in the player view id slot.
            PhotonNetwork.RaiseEvent(_evCocoon, new object[] { c.Id, c.MonsterIndex,
                p.x, p.y, p.z, c.transform.eulerAngles.y, -1 }, options, SendOptions.SendReliable);
        }
    }

    // ------------------------------------------------------------- old world

    public void StartOldWorldSpawns()
    {
        // Only the master runs the spawn loops; one general loop plus one per rare kind.
        if (!PhotonNetwork.IsMasterClient) return;
        StartCoroutine(OldWorldSpawns());
        foreach (var def in Plugin.Cache.Monsters.Where(Rare))
            StartCoroutine(RareSpawns(def));
    }

    /// <summary>
    /// A kind counts as rare when its rare_every stat is positive; rare kinds are kept out of the
    /// Old World and horde pools.
    /// </summary>
    private static bool Rare(MonsterDef def) => def.Stat("rare_every") > 0;

    /// Roughly every rare_every seconds one of these may turn up on its own,
    /// far from the bell and from the team.
    private IEnumerator RareSpawns(MonsterDef def)
    {
        while (Level.currentLevel == null || !Level.currentLevel.levelIsReady) yield return new WaitForSeconds(0.5f);
        // The level is captured so the loop can end once a different level is loaded.
        var level = Level.currentLevel;
        var bell = DiveBellParent.instance != null ? DiveBellParent.instance.transform.position : Vector3.zero;
        float minDist = def.Stat("rare_min_distance", 35f);
        // At least 1 even if max_count is zero or missing, with 3 as the default.
        int cap = Mathf.Max(1, (int)def.Stat("max_count", 3));
        while (true)
        {
            yield return new WaitForSeconds(def.Stat("rare_every", 60f));
            // Ends on a level change or when this client is no longer master; a paused AI only
            // skips the tick.
            if (Level.currentLevel != level || level == null || !PhotonNetwork.IsMasterClient) yield break;
            if (!AiEnabled) continue;

            var here = Monsters.Values.Where(m => m != null && m.Def == def).ToList();
            if (here.Count >= cap) continue;
            // The first one is rare, the ones after it less so.
            float chance = here.Count == 0 ? def.Stat("rare_first_chance", 0.04f) : def.Stat("rare_more_chance", 0.4f);
            // With the default chance of 0.04 and a 60 s wait, a first one appears on average
            // about once every 1500 s; once one is there, each further roll uses 0.4.
            if (Random.value > chance) continue;

            var targets = Target.All();
            Vector3? site = null;

            // A second one joins the bird already there, so two of them
            // always go about it the same way.
            var camp = here.FirstOrDefault(m => m.BaboonReady);
            // Only a ready monster's camp is reused, and only if every target is more than 20
            // units from it.
            if (camp != null && targets.All(t => Vector3.Distance(t.Ground, camp.BaboonCamp) > 20f))
                site = camp.BaboonCamp;

            // Otherwise a fresh spot, clear of the bell and of everyone on the team.
            if (site == null)
            {
                // Fresh spots are patrol points at least minDist from both the bell and every
                // target's ground point; with none, the tick is skipped.
                var points = level.patrolGroups.Values.SelectMany(v => v).Where(p => p != null)
                    .Select(p => p.transform.position)
                    .Where(p => Vector3.Distance(p, bell) >= minDist
                                && targets.All(t => Vector3.Distance(t.Ground, p) >= minDist)).ToList();
                if (points.Count == 0) continue;
                site = points[Random.Range(0, points.Count)];
            }

            var pos = site.Value;
            // Snapped to the navmesh within 4 units when possible; otherwise the raw point is
            // used.
            if (NavMesh.SamplePosition(pos, out var hit, 4f, NavMesh.AllAreas)) pos = hit.position;
            Log.Info($"{def.Name}: {(here.Count == 0 ? "the first one turns up" : $"another one arrives ({here.Count + 1}/{cap})")}");
            // MasterSpawn still applies the global and per-kind limits.
            MasterSpawn(def.Index, pos, Random.Range(0f, 360f));
        }
    }

    private IEnumerator OldWorldSpawns()
    {
        // Runs once per level: waits for the level, then the configured delay, then spawns
        // monsters followed by items.
        var ow = Plugin.Cache.World.OldWorld;
        while (Level.currentLevel == null || !Level.currentLevel.levelIsReady) yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds((float)ow["spawn_delay"]);

        var bell = DiveBellParent.instance != null ? DiveBellParent.instance.transform.position : Vector3.zero;
        float minDist = (float)ow["min_distance_from_bell"];

        // Candidate plain patrol points, far away from the bell
        var points = Level.currentLevel.patrolGroups.Values.SelectMany(v => v)
            .Where(p => p != null)
            .Select(p => p.transform.position)
            .Where(p => Vector3.Distance(p, bell) >= minDist)
            .ToList();

        // Unity's integer Random.Range excludes the top value, hence the +1: count_min 3 and
        // count_max 5 give 3, 4 or 5.
        int count = Random.Range((int)ow["count_min"], (int)ow["count_max"] + 1);
        Log.Info($"Old World: {points.Count} candidate points, spawning {count} REPO monsters");

        for (int i = 0; i < count && points.Count > 0; i++)
        {
            var pos = points[Random.Range(0, points.Count)];
            // Points within 15 units of the pick are dropped, so later monsters land at least 15
            // units apart and the loop ends early when the points run out.
            points.RemoveAll(p => Vector3.Distance(p, pos) < 15f);

            if (NavMesh.SamplePosition(pos, out var hit, 4f, NavMesh.AllAreas)) pos = hit.position;

            // Neither those that come along with another nor the rare ones
            var pool = Plugin.Cache.Monsters.Where(d => d.SpawnWith == null && !Rare(d)).ToList();
            var def = pool[Random.Range(0, pool.Count)];
            // A Giant with nowhere tall enough: another kind instead.
            if (!TallSpot(def, ref pos))
            {
                // A Giant without a tall spot is swapped for another kind from the same pool at
                // the original position.
                pool.Remove(def);
                def = pool[Random.Range(0, pool.Count)];
            }
            // Spawns are spread 0.2 s apart.
            MasterSpawn(def.Index, pos, Random.Range(0f, 360f));
            yield return new WaitForSeconds(0.2f);
        }

        // REPO artifacts, scattered over the level.
        var itemPoints = Level.currentLevel.patrolGroups.Values.SelectMany(v => v)
            .Where(p => p != null).Select(p => p.transform.position).ToList();
        foreach (var def in Plugin.Cache.Items)
        {
            // Between SpawnMin and SpawnMax of each item kind, both inclusive.
            int n = Random.Range(def.SpawnMin, def.SpawnMax + 1);
            for (int k = 0; k < n; k++)
            {
                if (itemPoints.Count == 0) break;
                var pos = itemPoints[Random.Range(0, itemPoints.Count)];
                if (NavMesh.SamplePosition(pos, out var ih, 4f, NavMesh.AllAreas)) pos = ih.position;
                // Raised 0.6 units above the snapped point.
                RepoItems.MasterSpawn(def.Index, pos + Vector3.up * 0.6f);
                yield return new WaitForSeconds(0.2f);
            }
        }
    }

    // ------------------------------------------------------------- scary stuff

    public SpiderWeb MasterSpawnWeb(int ownerId, Vector3 pos, float yaw, float width, float height)
    {
        // Webs take their id from the shared counter; the event carries owner and size so clients
        // build the same web.
        int id = _nextId++;
        var web = SpiderWeb.Create(id, ownerId, pos, yaw, width, height);
        Raise(_evWeb, new object[] { id, ownerId, pos.x, pos.y, pos.z, yaw, width, height }, ReceiverGroup.Others);
        return web;
    }

    /// Someone ran into it: a sound for everyone and, with a slow, a slowdown
    /// for whoever it was. Only the Master Client knows who that is.
    public void MasterWebHit(SpiderWeb web, Target who, float slow, float seconds)
    {
        // The sound plays on the master and, through the event, on the others; only the slowdown
        // depends on who was hit.
        PlayWebHit(web.Id, web.OwnerId);
        Raise(_evWebHit, new object[] { web.Id, web.OwnerId }, ReceiverGroup.Others);
        if (who == null || seconds <= 0f) return;
        // A player's slow is applied on every client through the event; a test player is only
        // slowed on the master, where it lives.
        if (who.Player != null) { WebSlow.Apply(who.ActorId, slow, seconds); Raise(_evWebSlow, new object[] { who.ActorId, slow, seconds }, ReceiverGroup.Others); }
        else who.Dummy?.Slow(slow, seconds);
    }

    private void PlayWebHit(int webId, int ownerId)
    {
        var web = SpiderWeb.All.Find(w => w != null && w.Id == webId);
        if (web == null) return;
        // When the owning monster is gone, the first spider definition supplies the sound.
        var owner = Monsters.TryGetValue(ownerId, out var m) && m != null ? m.Def
                  : Plugin.Cache.Monsters.Find(x => x.Behaviour == "spider");
        web.PlayHit(owner?.Sound("web_hit"));
    }

    /// A cocoon at this spot, on every client.
    public Cocoon MasterSpawnCocoon(int monsterIndex, Vector3 pos, float yaw, int playerViewId)
    {
        // The cocoon takes the next shared id and the player view id travels with it to every
        // client.
        int id = _nextId++;
        var c = Cocoon.Create(id, monsterIndex, pos, yaw, playerViewId);
        Raise(_evCocoon, new object[] { id, monsterIndex, pos.x, pos.y, pos.z, yaw, playerViewId }, ReceiverGroup.Others);
        return c;
    }

    /// Artifacts on the floor around a point. `count` fixes how many;
    /// without it the configured number is dropped, each kind in turn.
    public void RequestLoot(Vector3 center, int count = -1)
    {
        if (PhotonNetwork.IsMasterClient) MasterLoot(center, count);
        else Raise(_evRequestLoot, new object[] { center.x, center.y, center.z, count }, ReceiverGroup.MasterClient);
    }

    /// <summary>
    /// The loot_button config gives the item pool, the default count and the scatter radius.
    /// </summary>
    private void MasterLoot(Vector3 center, int count = -1)
    {
        var b = (JObject)Plugin.Cache.World.Field["loot_button"];
        var pool = ((JArray)b["items"]).Select(t => (string)t).ToList();
        bool eachInTurn = count < 0;     // no count given: each kind in turn
        if (count < 0) count = (int)b["count"];
        // A single item drops at the centre; more are scattered within the radius.
        float radius = count == 1 ? 0f : (float)b["radius"];
        for (int i = 0; i < count; i++)
        {
            // In the middle if only one of them, around it otherwise
            var off = Random.insideUnitCircle * radius;
            // Each item starts 0.15 units higher than the last, so the fifth sits at 1.2 + 4 ×
            // 0.15 = 1.8 above the centre.
            var pos = center + new Vector3(off.x, 1.2f + i * 0.15f, off.y);
            // In turn, pool [a, b, c] with count 5 gives a, b, c, a, b; with an explicit count
            // each pick is random.
            var which = eachInTurn ? pool[i % pool.Count] : pool[Random.Range(0, pool.Count)];
            if (which.StartsWith("cw:"))
            {
                // A cw: prefix is stripped and the rest goes to the CW item spawner by name.
                RepoItems.MasterSpawnCw(which.Substring(3), pos);
                continue;
            }
            var def = Plugin.Cache.Items.FirstOrDefault(d => d.Id == which);
            // Unknown ids are logged and skipped, yet the final log still reports the requested
            // count.
            if (def == null) { Log.Warn($"loot: item '{which}' unknown"); continue; }
            RepoItems.MasterSpawn(def.Index, pos);
        }
        Log.Info($"Dropped {count} artifacts at {center}");
    }

    /// Someone is held by a monster for a while, on every client.
    public void MasterHold(int actorNr, int monsterId, float seconds)
    {
        // Applied on the master, then sent to the others so each applies it too.
        GiantHold.Apply(actorNr, monsterId, seconds);
        Raise(_evHold, new object[] { actorNr, monsterId, seconds }, ReceiverGroup.Others);
    }


    /// Alt+E: the local player is pulled free of a Snare Flea. The pull is
    /// the Master Client's to stop.
    public void RequestPullOff()
    {
        var p = Player.localPlayer;
        if (p == null) return;
        // The actor number of the local player's view owner is what the master matches against.
        int actor = p.refs.view.OwnerActorNr;
        if (PhotonNetwork.IsMasterClient) MasterPullOff(actor);
        else Raise(_evPullOff, new object[] { actor }, ReceiverGroup.MasterClient);
    }

    private void MasterPullOff(int actor)
    {
        // Stops at the first monster that reports a pull off, so one key press frees from one
        // monster at most.
        foreach (var m in Monsters.Values)
            if (m != null && m.PullOff(actor)) { Log.Info("Alt+E: Snare Flea pulled off"); return; }
    }

    // ------------------------------------------------------------- coil-head

    /// Alt+0: every Coil-head is told to run away.
    public void RequestRunaway()
    {
        if (PhotonNetwork.IsMasterClient) MasterRunaway();
        else Raise(_evRequestRunaway, new object[] { 0 }, ReceiverGroup.MasterClient);
    }

    private void MasterRunaway()
    {
        int n = 0;
        foreach (var m in Monsters.Values)
            if (m != null && m.Def.Behaviour == "coilhead") { m.StartRunaway("Alt+0"); n++; }
        Log.Info($"Alt+0: {n} Coil-head(s) told to run away");
    }

    // ------------------------------------------------------------- CW monsters

    /// A CW monster by resource name.
    public void RequestCwMonster(string resource, Vector3 pos)
    {
        if (PhotonNetwork.IsMasterClient) MasterSpawnCw(resource, pos);
        else Raise(_evRequestCw, new object[] { resource, pos.x, pos.y, pos.z }, ReceiverGroup.MasterClient);
    }

    private void MasterSpawnCw(string resource, Vector3 pos)
    {
        // Spawn failures are logged instead of thrown; a null result is logged as failed.
        try
        {
            var go = MonsterSpawner.SpawnMonster(resource, pos);
            Log.Info($"Spawned CW monster {resource} at {pos}: {(go != null ? go.name : "failed")}");
        }
        catch (System.Exception e) { Log.Error($"CW monster {resource}: {e.Message}"); }
    }

    /// A horde of REPO monsters over the level's patrol points, as many as configured.
    public void RequestHorde()
    {
        if (PhotonNetwork.IsMasterClient) StartCoroutine(MasterHorde());
        else Raise(_evRequestHorde, new object[] { 0 }, ReceiverGroup.MasterClient);
    }

    private IEnumerator MasterHorde()
    {
        // Horde settings come from the Old World config's horde_button section.
        var b = (JObject)Plugin.Cache.World.OldWorld["horde_button"];
        if (Level.currentLevel == null || Level.currentLevel.patrolGroups == null)
        {
            Log.Warn("horde: no level patrol points here");
            yield break;
        }
        var bell = DiveBellParent.instance != null ? DiveBellParent.instance.transform.position : Vector3.zero;
        float minDist = (float)b["min_distance_from_bell"], spacing = (float)b["spacing"];
        int count = (int)b["count"];
        var all = Level.currentLevel.patrolGroups.Values.SelectMany(v => v)
            .Where(p => p != null).Select(p => p.transform.position)
            .Where(p => Vector3.Distance(p, bell) >= minDist).ToList();
        // With no point far enough from the bell, the horde is abandoned.
        if (all.Count == 0) { Log.Warn("horde: no patrol points far enough from the bell"); yield break; }

        // Only kinds without a cap on their number.
        var pool = Plugin.Cache.Monsters.Where(d => d.SpawnWith == null && !Rare(d)
            && d.Stat("max_count") <= 0).ToList();
        var free = new List<Vector3>(all);
        Log.Info($"Horde: spawning {count} REPO monsters over {all.Count} patrol points");
        for (int i = 0; i < count; i++)
        {
            // When spacing has used up every point, the full list is restored and points are
            // reused.
            if (free.Count == 0) free.AddRange(all);
            var pos = free[Random.Range(0, free.Count)];
            // Points within spacing of the pick are dropped for the next rounds.
            free.RemoveAll(p => Vector3.Distance(p, pos) < spacing);
            if (NavMesh.SamplePosition(pos, out var hit, 4f, NavMesh.AllAreas)) pos = hit.position;
            var def = pool[Random.Range(0, pool.Count)];
            if (!TallSpot(def, ref pos))
            {
                // The filtered list has one fewer kind, so the index runs from 0 to pool.Count -
                // 2.
                def = pool.Where(d => d != def).ElementAt(Random.Range(0, pool.Count - 1));
                // A null from MasterSpawn, most often the global limit, ends the whole horde.
                if (MasterSpawn(def.Index, pos, Random.Range(0f, 360f)) == null) yield break;
                yield return new WaitForSeconds(0.15f);
                continue;
            }
            if (MasterSpawn(def.Index, pos, Random.Range(0f, 360f)) == null) yield break;
            yield return new WaitForSeconds(0.15f);
        }
    }

    /// A Giant needs somewhere tall: moves pos there, or false if this level
    /// has no such spot. Other kinds are always fine.
    private static bool TallSpot(MonsterDef def, ref Vector3 pos)
    {
        // Non-Giant kinds return true and leave pos untouched.
        if (def.Behaviour != "giant" || Level.currentLevel == null || Level.currentLevel.patrolGroups == null) return true;
        var bell = DiveBellParent.instance != null ? DiveBellParent.instance.transform.position : Vector3.zero;
        float minDist = (float)Plugin.Cache.World.OldWorld["min_distance_from_bell"];
        // The candidates are the same patrol points as the Old World spawn, far enough from the
        // bell; Monster.TallSpawnSpot picks from them.
        var all = Level.currentLevel.patrolGroups.Values.SelectMany(v => v).Where(p => p != null)
            .Select(p => p.transform.position).Where(p => Vector3.Distance(p, bell) >= minDist).ToList();
        if (!Monster.TallSpawnSpot(def, all, out var fixedPos))
        { Log.Info($"{def.Name}: nowhere tall enough on this level"); return false; }
        pos = fixedPos;
        return true;
    }

    // ------------------------------------------------------------- events

    public void OnEvent(EventData ev)
    {
        // A monster's vocalisation, heard on every client.
        if (ev.Code == _evSfx)
        {
            // Vocalisations are handled first because their code lies outside the range checked
            // below; unknown monsters are ignored.
            if (ev.CustomData is object[] s && Monsters.TryGetValue((int)s[0], out var m) && m != null)
                m.PlayNet((string)s[1], (float)s[2], (bool)s[3]);
            return;
        }

        // Codes outside the plugin's range belong to other code and are ignored, as are payloads
        // that are not object arrays.
        if (ev.Code < _evSpawn || ev.Code > _evHold) return;
        var a = ev.CustomData as object[];
        if (a == null) return;
        // Ids the master hands out are kept clear of, so a client that becomes master never
        // hands out one that is already taken.
        if (ev.Code == _evSpawn || ev.Code == _evDummySpawn || ev.Code == _evWeb || ev.Code == _evCocoon)
            _nextId = Mathf.Max(_nextId, (int)a[0] + 1);

        if (ev.Code == _evSpawn)
        {
            int id = (int)a[0];
            // A duplicate spawn, such as a catch-up sent after a live one, is ignored.
            if (Monsters.ContainsKey(id)) return;
            int di = (int)a[1];
            if (di < 0 || di >= Plugin.Cache.Monsters.Count) return;
            var def = Plugin.Cache.Monsters[di];
            Monsters[id] = Monster.Create(def, id, new Vector3((float)a[2], (float)a[3], (float)a[4]), (float)a[5]);
        }
        else if (ev.Code == _evState)
        {
            var ids = (int[])a[0];
            var data = (float[])a[1];
            var flags = (byte[])a[2];
            var targets = (int[])a[3];
            // The shortest array bounds the loop, so a malformed snapshot cannot index past any
            // array.
            int count = Mathf.Min(ids.Length, data.Length / 4, flags.Length, targets.Length);
            for (int i = 0; i < count; i++)
            {
                // Snapshots for unknown or destroyed monsters are skipped.
                if (!Monsters.TryGetValue(ids[i], out var m) || m == null) continue;
                m.ApplyNet(new Vector3(data[i * 4], data[i * 4 + 1], data[i * 4 + 2]), data[i * 4 + 3],
                    (MState)(byte)(flags[i] & 127), targets[i], (flags[i] & 128) != 0);
            }
        }
        else if (ev.Code == _evDespawn)
        {
            foreach (var id in (int[])a[0]) Despawn(id);
        }
        else if (ev.Code == _evRequestSpawn && PhotonNetwork.IsMasterClient)
            MasterSpawn((int)a[0], new Vector3((float)a[1], (float)a[2], (float)a[3]), (float)a[4], a.Length > 5 ? (float)a[5] : 0f);
        else if (ev.Code == _evRequestClear && PhotonNetwork.IsMasterClient)
            MasterClear(new Vector3((float)a[0], (float)a[1], (float)a[2]), (float)a[3]);
        else if (ev.Code == _evAi)
            SetAiLocal((bool)a[0]);
        else if (ev.Code == _evRequestAi && PhotonNetwork.IsMasterClient)
            MasterSetAi((bool)a[0]);
        else if (ev.Code == _evRequestItem && PhotonNetwork.IsMasterClient)
            RepoItems.MasterSpawn((int)a[0], new Vector3((float)a[1], (float)a[2], (float)a[3]));
        else if (ev.Code == _evDummySpawn)
        {
            int id = (int)a[0];
            // Duplicate test player spawns are ignored, as with monsters.
            if (!Dummies.ContainsKey(id))
                Dummies[id] = TestDummy.Create(id, new Vector3((float)a[1], (float)a[2], (float)a[3]), (float)a[4]);
        }
        else if (ev.Code == _evDummyState)
        {
            var ids = (int[])a[0];
            var data = (float[])a[1];
            var dead = (bool[])a[2];
            var knocked = (bool[])a[3];
            // Five floats per test player, matching the layout packed in Update.
            int count = Mathf.Min(ids.Length, data.Length / 5, dead.Length, knocked.Length);
            for (int i = 0; i < count; i++)
            {
                if (!Dummies.TryGetValue(ids[i], out var d) || d == null) continue;
                d.ApplyNet(new Vector3(data[i * 5], data[i * 5 + 1], data[i * 5 + 2]), data[i * 5 + 3],
                    data[i * 5 + 4], dead[i], knocked[i]);
            }
        }
        else if (ev.Code == _evRequestDummy && PhotonNetwork.IsMasterClient)
            MasterSpawnDummy(new Vector3((float)a[0], (float)a[1], (float)a[2]), (float)a[3]);
        else if (ev.Code == _evRequestHorde && PhotonNetwork.IsMasterClient)
            StartCoroutine(MasterHorde());
        else if (ev.Code == _evRequestRunaway && PhotonNetwork.IsMasterClient)
            MasterRunaway();
        else if (ev.Code == _evWeb)
            SpiderWeb.Create((int)a[0], (int)a[1], new Vector3((float)a[2], (float)a[3], (float)a[4]),
                (float)a[5], (float)a[6], (float)a[7]);
        else if (ev.Code == _evWebHit)
            PlayWebHit((int)a[0], (int)a[1]);
        else if (ev.Code == _evCocoon)
            Cocoon.Create((int)a[0], (int)a[1], new Vector3((float)a[2], (float)a[3], (float)a[4]),
                (float)a[5], (int)a[6]);
        else if (ev.Code == _evRequestLoot && PhotonNetwork.IsMasterClient)
            MasterLoot(new Vector3((float)a[0], (float)a[1], (float)a[2]), a.Length > 3 ? (int)a[3] : -1);
        else if (ev.Code == _evPullOff && PhotonNetwork.IsMasterClient)
            MasterPullOff((int)a[0]);
        else if (ev.Code == _evWebSlow)
            WebSlow.Apply((int)a[0], (float)a[1], (float)a[2]);
        else if (ev.Code == _evHold)
            GiantHold.Apply((int)a[0], (int)a[1], (float)a[2]);
        else if (ev.Code == _evCocoonState)
        {
            var ids = (int[])a[0]; var data = (float[])a[1];
            // Seven floats per cocoon; cocoons not found locally are skipped.
            int count = Mathf.Min(ids.Length, data.Length / 7);
            for (int i = 0; i < count; i++)
            {
                var c = Cocoon.All.Find(x => x != null && x.Id == ids[i]);
                if (c != null) c.ApplyNet(new Vector3(data[i * 7], data[i * 7 + 1], data[i * 7 + 2]),
                    new Quaternion(data[i * 7 + 3], data[i * 7 + 4], data[i * 7 + 5], data[i * 7 + 6]));
            }
        }
        else if (ev.Code == _evRequestCw && PhotonNetwork.IsMasterClient)
            MasterSpawnCw((string)a[0], new Vector3((float)a[1], (float)a[2], (float)a[3]));
        else if (ev.Code == _evGrabGnome && PhotonNetwork.IsMasterClient)
            MasterGrabGnome((int)a[0], (int)a[1]);
        else if (ev.Code == _evShatterItem)
        {
            // Both the view and the item definition must resolve; a sound is picked at random when
            // the definition lists any.
            var view = PhotonView.Find((int)a[0]);
            int di = (int)a[1];
            var def = di >= 0 && di < Plugin.Cache.Items.Count ? Plugin.Cache.Items[di] : null;
            if (view != null && def != null)
            {
                var sound = def.DeathSounds.Length > 0 ? def.DeathSounds[Random.Range(0, def.DeathSounds.Length)] : null;
                Shatter.Pieces(view.transform, sound);
            }
        }
    }

    /// A monster vocalises for everyone - only the Master Client knows who is
    /// beside them.
    public void MasterSfx(int monsterId, string key, float vol, bool boss)
        => Raise(_evSfx, new object[] { monsterId, key, vol, boss }, ReceiverGroup.Others, reliable: false);

    /// <summary>
    /// A no-op outside a room, so every Request and Master method can be called offline without
    /// sending anything.
    /// </summary>
    private static void Raise(byte code, object data, ReceiverGroup group, bool reliable = true)
    {
        if (!PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = group },
            reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
    }
}
