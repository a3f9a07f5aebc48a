/*
 * Keeps players pinned to monsters and poses them from recorded victim clips, in step across a
 * Photon room. The master client decides pins and releases with MasterPin and MasterRelease. Send
 * raises these reliably to the other clients and applies them locally, and OnEvent applies
 * received ones after checking the sender. Shove requests go to the master through ToMaster, while
 * a shove pose is broadcast by the player making it. Each LateUpdate restores collisions left
 * ignored after a release, plays running shove poses, and places each pinned victim either held at
 * an offset from the monster or dragged along a simulated path. Harmony patches block the local
 * player's walking and jumping while pinned or shoving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CWRepoMonsters
{
    /// <summary>
    /// Scene singleton; Awake sets Instance, and the static helpers, interactables and Harmony
    /// patches read it.
    /// </summary>
    public class Pins : MonoBehaviour, IOnEventCallback
    {
        public static Pins Instance;

        /// <summary>
        /// Held places the victim at a fixed offset in the monster's frame; Drag walks a simulated
        /// point toward the monster.
        /// </summary>
        public enum Mode : byte { Held, Drag }

        /// <summary>
        /// Per-victim state, keyed in _pins by the victim's actor number. A repeated op-0 event
        /// overwrites the network fields of an existing entry, so a repin keeps its shove-free spot
        /// and joint buffer.
        /// </summary>
        class Pin
        {
            public int Actor;
            /// <summary>
            /// Network id used to look the pinning monster up in MonsterNet.Instance.Monsters.
            /// </summary>
            public int Monster;
            /// <summary>
            /// Next is the clip played after Clip ends; an empty string means none.
            /// </summary>
            public string Clip, Next;
            /// <summary>
            /// Start time on the shared clock from Now; clip time is Now minus this.
            /// </summary>
            public double Since;
            public Mode Mode;
            /// <summary>
            /// In Held mode Offset is a point in the monster's local space; in Drag mode only
            /// Offset.z is read, as the horizontal distance at which the victim stops. Start is
            /// where the drag begins.
            /// </summary>
            public Vector3 Offset, Start;
            /// <summary>
            /// Speed is the drag advance in metres per second.
            /// </summary>
            public float Yaw, Speed;
            /// <summary>
            /// Sim stays false until Drag first runs after a pin. Hang means the point is more than
            /// 0.3 m above the floor, Stuck that the forward walk was blocked this frame, and
            /// Arrived that the point reached the stop distance on the ground.
            /// </summary>
            public bool Sim, Hang, Stuck, Arrived;     // simulated drag
            /// <summary>
            /// Pos is the dragged point; Face is the horizontal unit direction toward the monster,
            /// kept from the last frame when the two nearly coincide.
            /// </summary>
            public Vector3 Pos, Face = Vector3.forward;
            public float LastT;
            /// <summary>
            /// Shove-free interact object, made only for victims other than the local player and
            /// destroyed on unpin.
            /// </summary>
            public GameObject Spot;
            /// <summary>
            /// Reused joint buffer that each frame's clip sample fills.
            /// </summary>
            public readonly Vector3[] Joints = new Vector3[BodyPose.Count];
        }

        readonly Dictionary<int, Pin> _pins = new Dictionary<int, Pin>();

        /// <summary>
        /// A running shove pose of one player, keyed in _shoves by that player's actor number; At
        /// is the ground point the pose stays planted on.
        /// </summary>
        class Shove
        {
            public double Since;
            public Vector3 At;
            public float Yaw;
            public readonly Vector3[] Joints = new Vector3[BodyPose.Count];
        }
        readonly Dictionary<int, Shove> _shoves = new Dictionary<int, Shove>();

        // victim collider contact ignoring; restored once they have separated
        readonly List<(Collider world, Collider victim)> _ignored =
            new List<(Collider world, Collider victim)>();
        /// <summary>
        /// Photon event code shared by every op of this component, set in Awake as an offset from
        /// the configured event base.
        /// </summary>
        byte _ev;

        public bool IsPinned(int actor) => _pins.ContainsKey(actor);
        public string ClipOf(int actor) => _pins.TryGetValue(actor, out var p) ? p.Clip : null;
        /// <summary>
        /// True when the local player's actor number has a pin; the patches and interactables read
        /// it.
        /// </summary>
        public static bool LocalPinned => Instance != null && Player.localPlayer != null
            && Instance._pins.ContainsKey(Player.localPlayer.refs.view.OwnerActorNr);
        static bool LocalShoving => Instance != null && Player.localPlayer != null
            && Instance._shoves.ContainsKey(Player.localPlayer.refs.view.OwnerActorNr);

        void Awake()
        {
            Instance = this;
            _ev = (byte)((int)Plugin.Cache.World.Network["event_base"] + 28);
        }
        /// <summary>
        /// While enabled, Photon delivers room events to OnEvent.
        /// </summary>
        void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        /// <summary>
        /// Photon's server-synced time in a room, so every client samples the same clip time from a
        /// shared Since; offline, Unity's own clock.
        /// </summary>
        static double Now => PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble;

        /// <summary>
        /// The payload order (op, actor, monster id, clip, next, time, mode, offset, yaw, start,
        /// speed) must match the reads in Apply. Receivers accept op 0 only from the master client.
        /// Nothing is sent if the target has no player or no victim clips are loaded.
        /// </summary>
        public void MasterPin(Target t, Monster m, string clip, string next, Mode mode,
            Vector3 offset, float yaw, Vector3 start = default, float speed = 0f)
        {
            if (t?.Player == null || VictimData.Instance == null)
                return;
            Send(new object[] { 0, t.ActorId, m.NetId, clip, next ?? "", Now,
                (byte)mode, offset, yaw, start, speed });
        }

        /// <summary>
        /// Sends op 1 with zero velocity, and only for an actor pinned on this client.
        /// </summary>
        public void MasterRelease(int actor)
        {
            if (_pins.ContainsKey(actor))
                Send(new object[] { 1, actor, Vector3.zero });
        }

        /// <summary>
        /// The op goes reliably to every other client and is then applied here too, so the sender
        /// needs no round trip and offline play works with no room.
        /// </summary>
        void Send(object[] d)
        {
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(_ev, d, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            Apply(d);
        }

        /// <summary>
        /// Plays the local shove pose toward the monster, then asks the master to apply the shove
        /// to that monster by network id.
        /// </summary>
        public void RequestShove(Monster m)
        {
            PlayShove(m.transform.position);
            ToMaster(new object[] { 2, m.NetId });
        }

        /// <summary>
        /// Poses toward the victim's torso when that player is found; the master then chooses
        /// between breaking the grab and releasing.
        /// </summary>
        public void RequestShoveFree(int actor)
        {
            var p = PlayerOf(actor);
            if (p != null)
                PlayShove(p.refs.ragdoll.GetBodypart(BodypartType.Torso).rig.position);
            ToMaster(new object[] { 3, actor });
        }

        /// Only useful while the grab can still be escaped.
        public bool CanShoveFree(int actor) =>
            _pins.TryGetValue(actor, out var pin)
            && MonsterNet.Instance.Monsters.TryGetValue(pin.Monster, out var m)
            && m != null && m.L4DHolding;

        /// Broadcast the local player's shove pose toward a point.
        void PlayShove(Vector3 toward)
        {
            // Skipped while riding, while a shove is already running, or without a shove clip. The
            // pose starts on the ground below the torso, or 0.9 m under it if no floor is found.
            var p = Player.localPlayer;
            if (p == null || Skater.LocalRiding || LocalShoving
                || VictimData.Instance == null || !VictimData.Instance.Clips.ContainsKey("shove"))
                return;
            var tp = p.refs.ragdoll.GetBodypart(BodypartType.Torso).rig.position;
            var d = toward - tp;
            // Yaw follows Unity's convention, with 0 along +z, and a target within about 1 cm
            // horizontally keeps the current heading. Example: d = (1, 0, 1) gives 45 degrees.
            float yaw = new Vector2(d.x, d.z).sqrMagnitude > 0.0001f
                ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : p.transform.eulerAngles.y;
            Send(new object[] { 4, p.refs.view.OwnerActorNr, Now, Ground(tp), yaw });
        }

        /// <summary>
        /// On the master or offline the op is applied at once; otherwise it goes only to the
        /// master, since Apply acts on ops 2 and 3 nowhere else.
        /// </summary>
        void ToMaster(object[] d)
        {
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                Apply(d);
                return;
            }
            PhotonNetwork.RaiseEvent(_ev, d, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        /// Where a dragged victim's point is, and whether the point has left
        /// the ground (dangling over an edge or caught on geometry).
        public bool DragInfo(int actor, out Vector3 at, out bool arrived, out bool caught)
        {
            // Returns false, with defaults, unless the actor has a drag pin whose simulation has
            // started.
            at = default;
            arrived = caught = false;
            if (!_pins.TryGetValue(actor, out var pin))
                return false;
            if (pin.Mode != Mode.Drag || !pin.Sim)
                return false;
            at = pin.Pos;
            arrived = pin.Arrived;
            caught = pin.Stuck || pin.Hang;
            return true;
        }

        public void OnEvent(EventData ev)
        {
            // Other Photon events share this callback; only this component's code is handled.
            if (ev.Code != _ev)
                return;
            var d = ev.CustomData as object[];
            // Non-array payloads and disallowed senders are dropped.
            if (d != null && SenderMayApply(d, ev.Sender))
                Apply(d);
        }

        /// Pins and releases come from the master client; a shove pose only
        /// from the player it poses.
        static bool SenderMayApply(object[] d, int sender)
        {
            // Payloads without an int op and an actor slot are rejected. Ops 2 and 3 pass here and
            // are checked in Apply, which acts on them only on the master.
            if (d.Length < 2 || !(d[0] is int op))
                return false;
            if (op == 0 || op == 1)
                return PhotonNetwork.MasterClient != null
                    && sender == PhotonNetwork.MasterClient.ActorNumber;
            if (op == 4)
                return d[1] is int actor && actor == sender;
            return true;
        }

        void Apply(object[] d)
        {
            // Runs for local sends and accepted events alike. Ops 2 and 3 return early; every
            // other op reads the actor from index 1.
            int op = (int)d[0];
            // shove requests are directed at the master client: apply there only
            if (op == 2)
            {
                if (PhotonNetwork.IsMasterClient
                    && MonsterNet.Instance.Monsters.TryGetValue((int)d[1], out var m) && m != null)
                    m.L4DShoved();
                return;
            }
            // shove-free likewise, but by the victim's actor
            if (op == 3)
            {
                if (!PhotonNetwork.IsMasterClient || !_pins.TryGetValue((int)d[1], out var pin))
                    return;
                Log.Info($"Pins: actor {pin.Actor} is shoved free");
                // If the monster still holds the victim, the shove breaks the grab through the
                // monster; otherwise the pin is released directly with op 1.
                if (MonsterNet.Instance.Monsters.TryGetValue(pin.Monster, out var mon)
                    && mon != null && mon.L4DHolding)
                    mon.L4DShoved();
                else
                    MasterRelease(pin.Actor);
                return;
            }
            int actor = (int)d[1];
            if (op == 4)
            {
                // A new shove replaces any running one for that player; PoseShoves plays it from
                // Since.
                _shoves[actor] = new Shove { Since = (double)d[2], At = (Vector3)d[3], Yaw = (float)d[4] };
                return;
            }
            if (op == 1)
            {
                Unpin(actor, (Vector3)d[2]);
                return;
            }
            // A repeat pin for the same actor reuses the entry.
            if (!_pins.TryGetValue(actor, out var pn))
                _pins[actor] = pn = new Pin { Actor = actor };
            pn.Monster = (int)d[2];
            pn.Clip = (string)d[3];
            pn.Next = (string)d[4];
            pn.Since = (double)d[5];
            pn.Mode = (Mode)(byte)d[6];
            pn.Offset = (Vector3)d[7];
            pn.Yaw = (float)d[8];
            pn.Start = (Vector3)d[9];
            pn.Speed = (float)d[10];
            pn.Sim = false;          // restart the simulated progress
            // ragdoll the victim and leave collision with the pinning monster
            // until they have separated
            var player = PlayerOf(actor);
            if (player != null)
            {
                // the grab hand other players can shove free
                if (pn.Spot == null && player != Player.localPlayer)
                    pn.Spot = ShoveFree.Make(actor, player);
                // Kinematic rigidbodies keep physics from fighting the pose placed each
                // LateUpdate.
                foreach (var rb in player.refs.ragdoll.rigList)
                    if (rb != null)
                        rb.isKinematic = true;
                // Any entries of this victim still waiting in _ignored are dropped first, so
                // Rejoin cannot turn collision with a pinner back on while the victim is pinned.
                var mine = new HashSet<Collider>(player.GetComponentsInChildren<Collider>());
                _ignored.RemoveAll(x => mine.Contains(x.victim));   // repin without release
                // Collision with every collider of the pinning monster is ignored while pinned;
                // Unpin later queues these pairs for Rejoin.
                if (MonsterNet.Instance.Monsters.TryGetValue(pn.Monster, out var pinner) && pinner != null)
                    foreach (var c in pinner.GetComponentsInChildren<Collider>())
                        foreach (var v in mine)
                            if (c != null && v != null)
                                Physics.IgnoreCollision(c, v, true);
                if (player == Player.localPlayer && Skater.LocalRiding)
                    Skater.Instance.GetOff(player, false);   // grabbed or dragged off our monster
            }
        }

        /// <summary>
        /// Acts only on a known pin. Order: forget the pin and its spot, queue monster–victim
        /// collider pairs for Rejoin, optionally stand the victim in the shove clip's first frame,
        /// lift it clear of the ground, then hand the body back with the velocity.
        /// </summary>
        void Unpin(int actor, Vector3 velocity)
        {
            if (!_pins.TryGetValue(actor, out var pin))
                return;
            _pins.Remove(actor);
            if (pin.Spot != null)
                Destroy(pin.Spot);
            var player = PlayerOf(actor);
            // Pairs are only queued here; Rejoin turns collision back on once a pair no longer
            // overlaps.
            if (player != null && MonsterNet.Instance.Monsters.TryGetValue(pin.Monster, out var m)
                && m != null)
                foreach (var c in m.GetComponentsInChildren<Collider>())
                    foreach (var v in player.GetComponentsInChildren<Collider>())
                        if (c != null && v != null)
                            _ignored.Add((c, v));
            // a living victim released without a push first takes the shove
            // clip's opening pose with the feet on the ground, then is released
            if (player != null && !player.data.dead && velocity.sqrMagnitude < 0.01f
                && VictimData.Instance != null && VictimData.Instance.Clips.TryGetValue("shove", out var rec))
            {
                var t = player.refs.ragdoll.GetBodypart(BodypartType.Torso).rig.position;
                // a victim left dangling (grab served clear of ground) must not be
                // dropped; only a standing or low fall gets the recovery beat
                var g = Ground(t, 99f);
                // Ground is sought with a 99 m fallback, so a victim with no floor within reach
                // reads as 99 m up and is not posed. Example: a torso 1.0 m above the ground
                // passes, and the feet go 3 cm above it.
                if (t.y - g.y < 1.3f)
                {
                    var joints = new Vector3[BodyPose.Count];
                    // Frame zero of the shove clip, not looped.
                    rec.Sample(0f, false, joints, out _);
                    BodyPose.Place(player, joints, g + Vector3.up * 0.03f,
                                   Quaternion.Euler(0f, player.data.rotationOvveride.eulerAngles.y, 0f));
                }
            }
            // a living victim is lifted clear of the ground and loses any
            // downward push
            if (player != null && !player.data.dead)
            {
                LiftClear(player);
                // Upward and horizontal push is kept; only the falling part is cut.
                if (velocity.y < 0f)
                    velocity = new Vector3(velocity.x, 0f, velocity.z);
            }
            BodyPose.Release(player, velocity);
        }

        /// Lift the whole body by whatever is needed for every solid collider
        /// to clear the ground beneath it, at most 1.2 m.
        static void LiftClear(Player p)
        {
            // Transforms are synced first so collider bounds and raycasts match the pose just
            // placed, and again afterward so physics sees the lifted body.
            Physics.SyncTransforms();
            var here = p.refs.ragdoll.GetBodypart(BodypartType.Torso).rig.position;
            float lift = 0f;
            foreach (var part in p.refs.ragdoll.bodypartList)
            {
                if (part == null || part.rig == null)
                    continue;
                var bp = part.rig.position;
                // When the part is lower than the torso, the cast starts at torso height, so a
                // limb already sunk below the floor still finds that floor above it.
                float floor = Ground(new Vector3(bp.x, Mathf.Max(bp.y, here.y), bp.z), 99f).y;
                float low = bp.y;
                foreach (var c in part.rig.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled && !c.isTrigger)
                        low = Mathf.Min(low, c.bounds.min.y);
                // This is the lift that puts this part's lowest solid collider 2 cm above its
                // floor. Example: floor 0 and lowest bound -0.1 give 0.12. The largest value over
                // all parts is used, capped at 1.2 m.
                lift = Mathf.Max(lift, floor + 0.02f - low);
            }
            lift = Mathf.Min(lift, 1.2f);
            if (lift <= 0f)
                return;
            foreach (var part in p.refs.ragdoll.bodypartList)
            {
                if (part == null || part.rig == null)
                    continue;
                // Both the physics rig and its animation target move, so the pose follows the
                // lift.
                part.rig.transform.position += Vector3.up * lift;
                if (part.animationTarget != null)
                    part.animationTarget.transform.position += Vector3.up * lift;
            }
            Physics.SyncTransforms();
        }

        static Player PlayerOf(int actor)
        {
            // Null when the handler or its list is missing, or when no player's view is owned by
            // the actor.
            return PlayerHandler.instance?.players?.FirstOrDefault(x => x != null && x.refs.view.OwnerActorNr == actor);
        }

        /// <summary>
        /// Hit buffer shared by Ground and Cast; at most 16 hits are read per query, and each call
        /// finishes with the buffer before returning.
        /// </summary>
        static readonly RaycastHit[] _hits = new RaycastHit[16];

        /// Nearest walkable surface below a point, searching 4 m down from
        /// half a metre above it
        static Vector3 Ground(Vector3 p, float missing = 0.9f)
        {
            // Covers from 0.5 m above the point to 3.5 m below it, ignoring triggers.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.5f, Vector3.down, _hits,
                4f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            // Fallback when no hit qualifies: the given number of metres below the point. Callers
            // pass 99 so that a missing floor reads as far below.
            var at = p - Vector3.up * missing;   // no ground found
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                // Hits from RaycastNonAlloc are unsorted, so the nearest is tracked by distance.
                // Surfaces steeper than 60 degrees (normal.y under 0.5) and colliders that are not
                // Solid are skipped.
                if (h.distance >= best || h.normal.y < 0.5f || !Solid(h.collider))
                    continue;
                best = h.distance;
                at = h.point;
            }
            return at;
        }

        /// Anything a victim can stand on; players, monsters, dummies, pickups
        /// and the shove-free hand are not ground
        static bool Solid(Collider c) =>
            c.GetComponentInParent<Player>() == null
            && c.GetComponentInParent<Monster>() == null
            && c.GetComponentInParent<MonsterBody>() == null
            && c.GetComponentInParent<TestDummy>() == null
            && c.GetComponentInParent<Pickup>() == null
            && c.GetComponent<ShoveFree>() == null;

        /// <summary>
        /// True when a 0.2 m sphere swept dist metres along dir meets a Solid collider. With walls
        /// set, hits on floor- or ceiling-like surfaces (normal.y magnitude 0.5 or more) are
        /// ignored, so only near-vertical obstacles block.
        /// </summary>
        static bool Cast(Vector3 from, Vector3 dir, float dist, bool walls)
        {
            int n = Physics.SphereCastNonAlloc(from, 0.2f, dir, _hits,
                dist, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                // already overlapping something is no obstacle to a walk or a
                // lift; only a real hit along the way is
                if (h.distance <= 0f && h.point == Vector3.zero)
                    continue;
                if (walls && Mathf.Abs(h.normal.y) >= 0.5f)
                    continue;
                if (Solid(h.collider))
                    return true;
            }
            return false;
        }

        /// Walk a dragged victim toward the monster, climbing after it or
        /// falling back to the ground.
        static void Drag(Pin pin, Monster m, float t)
        {
            // The first call after a pin or repin starts the simulation at Start.
            if (!pin.Sim)
            {
                pin.Sim = true;
                pin.Pos = pin.Start;
                pin.LastT = t;
            }
            // Clamped to 0–0.1 s so a hitch or a clock step does not make the victim jump.
            // Example: Speed 2 and dt 0.05 give a 0.1 m step.
            float dt = Mathf.Clamp(t - pin.LastT, 0f, 0.1f);
            pin.LastT = t;
            float step = pin.Speed * dt;
            var monsterpos = m.transform.position;
            var flat = new Vector3(monsterpos.x - pin.Pos.x, 0f, monsterpos.z - pin.Pos.z);
            var dist = flat.magnitude;
            // Below 5 cm horizontally, Face keeps its last value rather than normalising a
            // near-zero vector.
            if (dist > 0.05f)
                pin.Face = flat / dist;
            // A monster more than 0.8 m above the point counts as carrying the victim up.
            bool carried = monsterpos.y > pin.Pos.y + 0.8f;
            bool upward = false;
            pin.Stuck = false;
            // Offset.z is the stopping distance. Example: with dist 3 and Offset.z 1, the advance
            // is min(step, 2).
            if (dist > pin.Offset.z)
            {
                var adv = Mathf.Min(step, dist - pin.Offset.z);
                // the advance is forward motion: only real obstacles count,
                // never the ground it is walking on
                if (!Cast(pin.Pos + Vector3.up * 0.45f, pin.Face, adv + 0.3f, true))
                    pin.Pos += pin.Face * adv;
                else if (carried && !Cast(pin.Pos + Vector3.up * 1f, Vector3.up, 0.9f + step, false))
                {
                    pin.Pos.y += step;      // the monster is climbing: go over
                    upward = true;
                }
                else
                {
                    pin.Stuck = true;       // blocked on level ground, or lifted
                    upward = carried;       // into overhead cover: the victim stays
                }
            }
            // close enough but far below: rise to 1.3 m under the monster
            else if (carried && pin.Pos.y < monsterpos.y - 1.3f)
            {
                // Rises only when nothing solid lies within 0.9 m plus one step above the body;
                // upward stays set either way, so the victim does not fall.
                if (!Cast(pin.Pos + Vector3.up * 1f, Vector3.up, 0.9f + step, false))
                    pin.Pos.y = Mathf.Min(monsterpos.y - 1.3f, pin.Pos.y + step);
                upward = true;          // carried up the climb
            }
            else
                upward = carried;       // held just above ground: settled
            // higher ground is stepped onto at once; otherwise the victim
            // falls toward the floor unless carried upward
            var floory = Ground(pin.Pos + Vector3.up * 0.1f, 99f).y;
            // The floor is sought from 10 cm above the point with a 99 m fallback, so with no
            // floor the point keeps falling. Falling runs at 6 m/s, for example 0.3 m in a 0.05 s
            // frame, and never goes below the floor.
            if (floory > pin.Pos.y)
                pin.Pos.y = floory;
            else if (!upward)
                pin.Pos.y = Mathf.Max(floory, pin.Pos.y - 6f * dt);
            // Hang selects the tongue_hang clip and sets DragInfo's caught flag. Arrived needs the
            // point on the ground, within 15 cm of the stop distance, and within 1 m of the
            // monster's height.
            pin.Hang = pin.Pos.y > floory + 0.3f;
            pin.Arrived = !pin.Hang && dist <= pin.Offset.z + 0.15f && Mathf.Abs(monsterpos.y - pin.Pos.y) < 1f;
        }

        /// <summary>
        /// Releases every pin locally with no push and forgets running shoves; nothing is sent over
        /// the network.
        /// </summary>
        public void ClearAll()
        {
            // Keys are copied because Unpin removes entries from _pins.
            foreach (var a in _pins.Keys.ToList())
                Unpin(a, Vector3.zero);
            _shoves.Clear();
        }

        void LateUpdate()
        {
            // resume collision once a victim has moved clear
            if (_ignored.Count > 0)
                Rejoin();
            // Without victim clips nothing is posed and pins are not checked.
            if (VictimData.Instance == null)
                return;
            if (_shoves.Count > 0)
                PoseShoves();
            if (_pins.Count == 0)
                return;
            // Releases are collected and applied after the loop, since Unpin changes _pins.
            var release = new List<int>();
            foreach (var pin in _pins.Values)
            {
                var player = PlayerOf(pin.Actor);
                // A missing or dead victim is released on every client.
                if (player == null || player.data.dead)
                {
                    release.Add(pin.Actor);
                    continue;
                }
                if (!MonsterNet.Instance.Monsters.TryGetValue(pin.Monster, out var m) || m == null)
                {
                    // A missing monster is released only by the master, whose op 1 then reaches
                    // the others; until then they keep the pin.
                    if (PhotonNetwork.IsMasterClient)
                        release.Add(pin.Actor);
                    continue;
                }
                // Seconds since the pin on the shared clock.
                float t = (float)(Now - pin.Since);
                var vd = VictimData.Instance;
                Vector3 at; Quaternion rot;
                if (pin.Mode == Mode.Held)
                {
                    rot = m.transform.rotation * Quaternion.Euler(0f, pin.Yaw, 0f);
                    // Offset goes through the monster's transform, so it follows the monster's
                    // position, rotation and scale.
                    at = m.transform.TransformPoint(pin.Offset);
                }
                else
                {
                    Drag(pin, m, t);
                    at = pin.Pos;
                    // Face points from the victim to the monster, so the body faces away from the
                    // monster before the Yaw turn.
                    rot = Quaternion.LookRotation(-pin.Face) * Quaternion.Euler(0f, pin.Yaw, 0f);
                }
                string clip = pin.Clip;
                // a dragged victim that dangles clear of the floor plays the
                // hanging clip
                bool hanging = pin.Mode == Mode.Drag && pin.Hang
                                && vd.Clips.ContainsKey("tongue_hang");
                if (hanging)
                    clip = "tongue_hang";
                else if (vd.Clips.TryGetValue(clip, out var cur) && t >= cur.Length
                    && !string.IsNullOrEmpty(pin.Next) && !vd.Loops.Contains(clip))
                {
                    // Only one hop is made: an ended non-looping clip continues as Next, which is
                    // then sampled looping. Example: length 1.5 and t 2.0 sample Next at 0.5.
                    t -= cur.Length;
                    clip = pin.Next;
                }
                // An unknown clip leaves this victim unposed for the frame, and its spot is not
                // moved.
                if (!vd.Clips.TryGetValue(clip, out var c))
                    continue;
                c.Sample(t, hanging || vd.Loops.Contains(clip) || clip == pin.Next,
                         pin.Joints, out _);
                float sc = m.Def.Scale;
                // held poses are shifted by the monster's scale
                if (pin.Mode == Mode.Held && !Mathf.Approximately(sc, 1f))
                {
                    // Every joint shifts by the pelvis's change under scaling, which moves the
                    // body without resizing it. Example: pelvis (0, 1, 0.2) at scale 1.5 shifts
                    // all joints by (0, 0.5, 0.1).
                    var o = pin.Joints[BodyPose.Pelvis] * (sc - 1f);
                    for (int i = 0; i < pin.Joints.Length; i++)
                        pin.Joints[i] += o;
                }
                BodyPose.Place(player, pin.Joints, at, rot);
                // The shove-free spot follows the torso.
                if (pin.Spot != null)
                    pin.Spot.transform.position =
                        player.refs.ragdoll.GetBodypart(BodypartType.Torso).rig.position;
            }
            foreach (int a in release)
            {
                // The master's Send applies the release here and on every other client.
                if (PhotonNetwork.IsMasterClient)
                    Send(new object[] { 1, a, Vector3.zero });
                else
                    Unpin(a, Vector3.zero);
            }
        }

        void Rejoin()
        {
            // Runs backwards so RemoveAt keeps the remaining indices valid.
            for (int i = _ignored.Count - 1; i >= 0; i--)
            {
                var v = _ignored[i].victim;
                var w = _ignored[i].world;
                if (v == null || w == null)
                {
                    _ignored.RemoveAt(i);
                    continue;
                }
                // Penetration is tested only for enabled, active colliders; a disabled or inactive
                // pair counts as separated and gets its collision back.
                if (v.enabled && w.enabled && v.gameObject.activeInHierarchy
                    && w.gameObject.activeInHierarchy
                    && Physics.ComputePenetration(v, v.transform.position, v.transform.rotation,
                        w, w.transform.position, w.transform.rotation, out _, out _))
                    continue;            // still in contact: stay ignored
                Physics.IgnoreCollision(v, w, false);
                _ignored.RemoveAt(i);
            }
        }

        /// Play the shove clip once; a pin, death or the clip's end stops it.
        void PoseShoves()
        {
            // Without a shove clip no shove can play, so all are dropped.
            if (!VictimData.Instance.Clips.TryGetValue("shove", out var c))
            {
                _shoves.Clear();
                return;
            }
            var done = new List<int>();
            foreach (var kv in _shoves)
            {
                var player = PlayerOf(kv.Key);
                float t = (float)(Now - kv.Value.Since);
                // A pin takes over the body, so the shove ends without a release.
                if (player == null || player.data.dead || _pins.ContainsKey(kv.Key))
                {
                    done.Add(kv.Key);
                    continue;
                }
                // At the clip's end the body is handed back with no push.
                if (t >= c.Length)
                {
                    done.Add(kv.Key);
                    BodyPose.Release(player, Vector3.zero);
                    continue;
                }
                // Clamped at zero so a Since slightly ahead of this client's clock samples the
                // first frame.
                c.Sample(Mathf.Max(0f, t), false, kv.Value.Joints, out _);
                // stay planted where the push began, facing the push
                BodyPose.Place(player, kv.Value.Joints, kv.Value.At,
                               Quaternion.Euler(0f, kv.Value.Yaw, 0f));
            }
            // Removed after the loop, since a dictionary cannot change while it is enumerated.
            foreach (var a in done)
                _shoves.Remove(a);
        }

        // Player.HasLockedMovement gates walking and turning for the local player.
        [HarmonyPatch(typeof(Player), "HasLockedMovement")]
        static class LockMovement
        {
            /// <summary>
            /// Only turns a false result true, and only for the local player while pinned or
            /// shoving.
            /// </summary>
            static void Postfix(Player __instance, ref bool __result)
            {
                if (__instance != Player.localPlayer || __result)
                    return;
                if (Pins.LocalPinned || Pins.LocalShoving)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TryJump")]
        static class NoJump
        {
            /// <summary>
            /// Returning false skips the original TryJump while pinned or shoving.
            /// </summary>
            static bool Prefix() => !Pins.LocalPinned && !Pins.LocalShoving;
        }
    }

    /// <summary>Interact target that breaks a monster's grab on a victim.</summary>
    public class ShoveOff : Interactable
    {
        /// <summary>
        /// Monster whose grab this target breaks; interacting does nothing while it is unset.
        /// </summary>
        public Monster Monster;

        public override string hoverText { get => "Shove off"; set { } }

        /// <summary>
        /// Offered only while that monster holds someone and the local player is not pinned.
        /// </summary>
        public override bool IsValid(Player player) =>
            Monster != null && Monster.L4DHolding && !Pins.LocalPinned;

        public override void Interact(Player player)
        {
            if (Monster != null)
                Pins.Instance.RequestShove(Monster);
        }
    }

    /// <summary>
    /// Interact target on a pinned victim that lets another player shove
    /// them free.
    /// </summary>
    public class ShoveFree : Interactable
    {
        /// <summary>
        /// Actor number of the pinned victim this target frees.
        /// </summary>
        public int Actor;

        public override string hoverText { get => "Shove free"; set { } }

        public override bool IsValid(Player player) =>
            // a shove only lands while the monster is still holding
            Pins.Instance != null && !Pins.LocalPinned && Pins.Instance.CanShoveFree(Actor);

        public override void Interact(Player player) =>
            Pins.Instance?.RequestShoveFree(Actor);

        /// Placed on the victim's torso on the interactable layer; it is moved
        /// along with the victim while pinned.
        public static GameObject Make(int actor, Player victim)
        {
            var g = new GameObject("CWRM shove free");
            g.layer = LayerMask.NameToLayer("Interactable");
            g.transform.position =
                victim.refs.ragdoll.GetBodypart(BodypartType.Torso).rig.position;
            // A 0.5 m sphere gives a target around the torso.
            g.AddComponent<SphereCollider>().radius = 0.5f;
            g.AddComponent<ShoveFree>().Actor = actor;
            // keep the sphere from pushing any player around
            foreach (var p in PlayerHandler.instance.players)
                if (p != null)
                    foreach (var c in p.GetComponentsInChildren<Collider>())
                        if (c != null)
                            Physics.IgnoreCollision(g.GetComponent<SphereCollider>(), c, true);
            return g;
        }
    }
}
