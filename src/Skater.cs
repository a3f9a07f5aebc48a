/*
 * Runs a skateboard for every rider in a Photon room and animates each one from named clips held
 * by SkateData. The local rider is simulated here. Update reads input, and Controls moves a Move
 * state machine while the matching clips start through Play. FixedUpdate moves the board through
 * ground snapping, grinds, wallrides and a capsule sweep. Each physics step is handed to Step for
 * smooth drawing. LateUpdate then poses every rider with PlaceBody, and the local state goes to
 * the room 15 times a second through Send. OnEvent feeds the same Ride records for other players,
 * and Harmony patches lock walking and jumping and hand the camera to the chase view.
 */
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using ExitGames.Client.Photon;

namespace CWRepoMonsters
{
    /// <summary>
    /// THAW-style skateboard: the rider's body is posed from the board clips, the board runs its own
    /// physics, and every rider's state is shared with the room over Photon events.
    /// </summary>
    public class Skater : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Set in Awake, so one live Skater is assumed; the Harmony patches below reach the rider
        /// state through it.
        /// </summary>
        public static Skater Instance;

        // ---- skeleton (indices into a flat joint array) ----
        const int Pelvis = 0, Stomach = 1, Chest = 2, Neck = 3, Head = 4, HeadTop = 5, Nose = 6;
        const int BicepL = 7, ForearmL = 8, PalmL = 9, FingersL = 10;
        const int BicepR = 11, ForearmR = 12, PalmR = 13, FingersR = 14;
        const int ThighL = 15, KneeL = 16, AnkleL = 17, ToeL = 18;
        const int ThighR = 19, KneeR = 20, AnkleR = 21, ToeR = 22;
        /// <summary>
        /// The last three indices are not body joints but points on the board inside the sampled
        /// pose. PlaceBody uses the nose and tail to aim the deck, and the root to place it.
        /// </summary>
        const int BoardRoot = 23, BoardNose = 24, BoardTail = 25;

        /// <summary>
        /// Clips named here wrap around when sampled and never count as finished on their own. Any
        /// other clip is one-shot, and ClipDone reports it done once its time passes the clip
        /// length.
        /// </summary>
        static readonly HashSet<string> Loops = new HashSet<string>
        {
            "idle", "push_cycle", "push_idle", "turn_left_idle", "turn_right_idle", "crouch_idle", "brake_idle", "air",
            "nollie_idle", "nollie_crouch_idle", "nollie_turn_left_idle", "nollie_turn_right_idle", "nollie_push_cycle",
            "mt_pogo", "wallride_front", "wallride_back"
        };
        // Clips that fade in fast.
        static readonly HashSet<string> Quick = new HashSet<string>
        {
            "ollie", "nollie", "boneless", "nocomply", "land", "land_crouched"
        };

        // direction of the stick -> the layout code the named clips use
        static readonly Dictionary<string, string> FlipDirs = new Dictionary<string, string>
        {
            { "", "kick" }, { "l", "kick" }, { "r", "heel" }, { "u", "impossible" }, { "d", "shove" },
            { "ul", "hard" }, { "ur", "inward" }, { "dl", "varialkick" }, { "dr", "varialheel" }
        };
        /// <summary>
        /// Keys are the outputs of Dir8, with "" for a centred stick, so every one of the nine
        /// stick states has an entry and the lookups in GrabRole and GrindClip never miss.
        /// </summary>
        static readonly Dictionary<string, string> GrabDirs = new Dictionary<string, string>
        {
            { "", "method" }, { "l", "melon" }, { "r", "indy" }, { "u", "nose" }, { "d", "tail" },
            { "ul", "japan" }, { "ur", "madonna" }, { "dl", "benihana" }, { "dr", "airwalk" }
        };
        /// <summary>
        /// Only the four straight directions have a double grab. A diagonal or centred stick makes
        /// DoubleGrab return null, so the second press is ignored.
        /// </summary>
        static readonly Dictionary<string, string> DoubleGrabs = new Dictionary<string, string>
        {
            { "u", "rocket" }, { "d", "onefoottail" }, { "l", "stiffy" }, { "r", "sacktap" }
        };
        /// <summary>
        /// Looked up through Dir8 when a grind starts or a single grind button press changes the
        /// grind, so the held stick picks the grind.
        /// </summary>
        static readonly Dictionary<string, string> GrindDirs = new Dictionary<string, string>
        {
            { "", "5050" }, { "l", "noseslide" }, { "r", "tailslide" }, { "u", "nosegrind" }, { "d", "5o" },
            { "ul", "crooked" }, { "ur", "overcrook" }, { "dl", "feeble" }, { "dr", "smith" }
        };

        /// <summary>
        /// Per-rider animation and network state, one per actor number, for the local player and
        /// for remote players alike. Only the local player's physics lives in the Skater fields; a
        /// Ride holds what is needed to draw and to sync.
        /// </summary>
        class Ride
        {
            public Player Player;
            /// <summary>
            /// Pose-space joint positions rewritten by PlaceBody every frame. They are indexed by
            /// the skeleton constants above and sized by BodyPose.Count.
            /// </summary>
            public readonly Vector3[] Joints = new Vector3[BodyPose.Count];
            public readonly Vector3[] PrevJoints = new Vector3[BodyPose.Count];   // scratch for blending clips
            public float T;                          // clip time
            public string Clip = "idle";
            public bool Loop = true;
            public string PrevClip;
            public float PrevT;
            public bool PrevLoop;
            /// <summary>
            /// Cross-fade progress from PrevClip to Clip, 0 just after Play and 1 when only the
            /// current clip shows. It rises by deltaTime / FadeTime each frame.
            /// </summary>
            public float Fade = 1f;
            public float FadeTime = 0.15f;
            public float Rate = 1f;                  // speed a clip plays at; flips are retimed to a fixed length
            public float PrevRate = 1f;
            /// <summary>
            /// Rot is the drawn rotation. NetRot is the last rotation received for a remote rider,
            /// which Rot eases toward.
            /// </summary>
            public Quaternion Rot = Quaternion.identity, NetRot = Quaternion.identity;
            public Quaternion Body = Quaternion.identity;   // whole-body spin (body flips)
            public Vector3 Pos;                      // contact-surface position of the board
            public Vector3 NetPos;
            public bool Grounded = true;
            public bool Grinding;
            public GameObject Board;
            public AudioSource Roll, Sfx;
            public float Speed;
        }
        /// <summary>
        /// Keyed by Photon actor number (see Actor), so one player can never own two boards. The
        /// local player counts as riding exactly when its key is present.
        /// </summary>
        readonly Dictionary<int, Ride> _rides = new Dictionary<int, Ride>();
        /// <summary>
        /// Shared result buffers for the NonAlloc physics queries. Overlaps past 32 nearby
        /// colliders, or past 16 for depenetration, are not seen.
        /// </summary>
        static readonly Collider[] _near = new Collider[32];
        static readonly Collider[] _overlap = new Collider[16];

        // ---- wire protocol ----
        byte _evState, _evSfx;
        /// <summary>
        /// Counts down to the next unreliable state send and is reset to 1/15 s in Update.
        /// </summary>
        float _sendTimer;

        // ---- local control ----
        enum Move { Ride, Crouch, Air, Grind, Manual, Grab, Wall, WallRide }
        /// <summary>
        /// Local control state. It picks which clips Controls may start and which stepping branch
        /// FixedUpdate runs.
        /// </summary>
        Move _move = Move.Ride;
        Vector3 _pos, _heading = Vector3.forward, _vel, _normal = Vector3.up;
        float _speed, _airTime, _airLock;
        bool _grounded;
        bool _settle;
        string _grabHold;              // the held-grab clip to settle into
        /// <summary>
        /// Times start at -9 so that "within N seconds of the last press or landing" checks fail
        /// before the first real event.
        /// </summary>
        float _landedAt = -9f;
        float _upAt = -9f, _downAt = -9f;    // last time the stick was pushed up/down
        bool _onRail;
        Vector3 _railDir;
        Vector3 _railStart;
        /// <summary>
        /// The active grind line: it runs from _railStart along the unit _railDir for _railLen
        /// metres, and _railS is the distance already covered.
        /// </summary>
        float _railS, _railLen;
        float _camBlend;
        /// <summary>
        /// The last two physics-step poses. LateUpdate interpolates between them so the rider moves
        /// smoothly at frame rate rather than fixed-step rate.
        /// </summary>
        Quaternion _drawRot = Quaternion.identity, _drawPrevRot = Quaternion.identity;
        float _turn;
        bool _pushing;          // pushing up to cruising speed
        float _bal, _balVel;    // balance while grinding/manualing: -1..1, bails when it reaches either limit
        float _balTime;
        Vector3 _camPos, _camDir;
        int _slotBefore = -1;
        Vector3 _drawPos, _drawPrevPos;

        /// <summary>
        /// Every ray, sweep and overlap in this class uses this terrain and map layer mask, so
        /// other players, items and triggers are not treated as ground or walls.
        /// </summary>
        static int Mask => (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMapOnly);

        /// <summary>
        /// The two event codes are fixed offsets from the world's configured event base. Every
        /// client must compute the same codes for OnEvent to recognise them.
        /// </summary>
        void Awake()
        {
            Instance = this;
            byte baseCode = (byte)(int)Plugin.Cache.World.Network["event_base"];
            _evState = (byte)(baseCode + 24);
            _evSfx = (byte)(baseCode + 25);
        }

        void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        /// <summary>
        /// Checked by the Harmony patches every frame. It is false until Awake has run and while
        /// there is no local player.
        /// </summary>
        public static bool LocalRiding => Instance != null && Player.localPlayer != null &&
                                          Instance._rides.ContainsKey(Actor(Player.localPlayer));

        /// <summary>
        /// Riders are identified by the owner actor number of the player's view. The same number
        /// goes into every event payload and is looked up again in OnEvent.
        /// </summary>
        static int Actor(Player p) => p.refs.view.OwnerActorNr;

        static Gamepad Pad => Gamepad.current;
        // read the move binding directly
        static Vector2 Stick(Player me)
        {
            if (!GlobalInputHandler.CanTakeInput()) return Vector2.zero;
            Vector2 mv = me.input.moveAction != null ? me.input.moveAction.action.ReadValue<Vector2>() : Vector2.zero;
            // no stick input: fall back to the game's walk keys
            if (mv.magnitude < 0.1f)
            {
                if (GlobalInputHandler.WalkForwardKey.GetKey()) mv += Vector2.up;
                if (GlobalInputHandler.WalkBackwardKey.GetKey()) mv += Vector2.down;
                if (GlobalInputHandler.WalkLeftKey.GetKey()) mv += Vector2.left;
                if (GlobalInputHandler.WalkRightKey.GetKey()) mv += Vector2.right;
            }
            // Keyboard diagonals add to a length of about 1.41, so longer vectors are normalised;
            // up plus right gives (0.707, 0.707). Weaker analogue input keeps its magnitude.
            return mv.magnitude > 1f ? mv.normalized : mv;
        }
        /// <summary>
        /// Each action reads a fixed keyboard key or a gamepad button. The Pressed forms fire only
        /// on the frame the input goes down, while the Held forms stay true as long as it is down.
        /// </summary>
        static bool DismountPressed()
        {
            if (Input.GetKeyDown(KeyCode.B)) return true;
            return Pad != null && Pad.rightShoulder.wasPressedThisFrame;
        }
        static bool OllieHeld()
        {
            if (Input.GetKey(KeyCode.Space)) return true;
            return Pad != null && Pad.buttonSouth.isPressed;
        }
        static bool OlliePressed()
        {
            if (Input.GetKeyDown(KeyCode.Space)) return true;
            return Pad != null && Pad.buttonSouth.wasPressedThisFrame;
        }
        static bool FlipPressed()
        {
            if (Input.GetKeyDown(KeyCode.J)) return true;
            return Pad != null && Pad.buttonWest.wasPressedThisFrame;
        }
        static bool GrabHeld()
        {
            if (Input.GetKey(KeyCode.L)) return true;
            return Pad != null && Pad.buttonEast.isPressed;
        }
        static bool GrabPressed()
        {
            if (Input.GetKeyDown(KeyCode.L)) return true;
            return Pad != null && Pad.buttonEast.wasPressedThisFrame;
        }
        static bool GrindPressed()
        {
            if (Input.GetKeyDown(KeyCode.K)) return true;
            return Pad != null && Pad.buttonNorth.wasPressedThisFrame;
        }
        static bool RevertPressed()
        {
            if (Input.GetKeyDown(KeyCode.R)) return true;
            return Pad != null && Pad.rightTrigger.wasPressedThisFrame;
        }
        static bool NolliePressed()
        {
            if (Input.GetKeyDown(KeyCode.U)) return true;
            return Pad != null && Pad.leftTrigger.wasPressedThisFrame;
        }

        // ============================================================ game loop

        void Update()
        {
            // Per-frame entry for the local rider. It handles dismount and death, runs Controls on
            // the stick, and throttles the state broadcast. Physics happens separately in
            // FixedUpdate.
            if (SkateData.Instance == null) return;
            Player me = Player.localPlayer;
            if (me == null) return;

            // Death is checked before the not-riding return so that a rider who dies is taken off
            // the board, with physics restored, right away.
            bool riding = _rides.TryGetValue(Actor(me), out Ride r);
            if (riding && me.data.dead) { GetOff(me, false); return; }   // died while standing on it
            if (!riding) return;
            if (DismountPressed()) { GetOff(me, false); return; }
            // keep the hands empty while riding
            if (me.data.selectedItemSlot != -1) me.data.selectedItemSlot = -1;

            // Controls runs every rendered frame because the Pressed inputs are one-frame edges
            // that FixedUpdate could miss.
            Vector2 mv = Stick(me);
            Controls(me, r, mv);

            _sendTimer -= Time.deltaTime;
            if (_sendTimer <= 0f)
            {
                // 15 unreliable sends a second. Remote clients ease toward each sample in
                // LateUpdate, so a lost packet only delays the pose.
                _sendTimer = 1f / 15f;
                // Payload layout, read by index in OnEvent: actor, riding flag, clip, clip time,
                // position, rotation, signed speed, grounded, grinding, body-flip rotation.
                Send(_evState, new object[] { Actor(me), true, r.Clip, r.T, r.Pos, r.Rot, _speed, r.Grounded, r.Grinding, r.Body }, false);
            }
        }

        /// <summary>
        /// Public entry for mounting. It does nothing if the player already rides, is dead, is
        /// ragdolled, or its physics are not ready.
        /// </summary>
        public void TryGetOn(Player me)
        {
            if (_rides.ContainsKey(Actor(me))) return;
            if (me.data.dead || me.Ragdoll() || !me.data.physicsAreReady) return;
            GetOn(me);
        }

        /// <summary>
        /// Stores the held item slot so GetOff can give it back, then empties the hands.
        /// </summary>
        void GetOn(Player me)
        {
            _slotBefore = me.data.selectedItemSlot;
            me.data.selectedItemSlot = -1;
            Rigidbody body = me.refs.ragdoll.GetBodypart(BodypartType.Hip).rig;
            // The heading is the look direction flattened onto the ground. Looking straight up or
            // down leaves almost nothing, so it falls back to world forward before normalising.
            _heading = me.data.lookDirection; _heading.y = 0f;
            if (_heading.sqrMagnitude < 1e-4f) _heading = Vector3.forward; _heading.Normalize();
            // Only forward motion carries over. Walking backwards at mount time gives speed 0, not
            // a negative speed.
            _speed = Mathf.Max(0f, Vector3.Dot(body.linearVelocity, _heading));

            // The board starts on the ground up to 3 m below the hips. With no hit it sits 1 m
            // below the hip body.
            _pos = Physics.Raycast(body.position, Vector3.down, out RaycastHit hit, 3f, Mask, QueryTriggerInteraction.Ignore)
                ? hit.point : body.position - Vector3.up;
            _normal = Vector3.up; _vel = _heading * _speed;
            _grounded = true; _move = Move.Ride; _airTime = 0f; _onRail = false;

            Ride r = StartRide(me);
            r.Pos = _pos; r.Rot = Quaternion.LookRotation(_heading);
            _drawPos = _drawPrevPos = r.Pos; _drawRot = _drawPrevRot = r.Rot;
            _camDir = _heading; _turn = 0f; _bodyFlipping = false;

            // Making every ragdoll body kinematic stops the player's physics from fighting the
            // pose written by PlaceBody. EndRide turns it back off.
            foreach (Rigidbody rb in me.refs.ragdoll.rigList)
                if (rb != null) { rb.isKinematic = true; rb.interpolation = RigidbodyInterpolation.None; }

            Log.Info("Skateboard: on");
            // Sent reliably so other clients create the board even if the unreliable stream drops.
            // This payload has nine fields, without the body rotation, and OnEvent allows for
            // that.
            Send(_evState, new object[] { Actor(me), true, r.Clip, 0f, r.Pos, r.Rot, _speed, true, false }, true);
        }

        /// <summary>
        /// Leaves the board. A bail also plays the bonk sound at the board and calls the ragdoll's
        /// Fall with 2. A plain dismount only logs.
        /// </summary>
        public void GetOff(Player me, bool bail)
        {
            if (me == null || !_rides.ContainsKey(Actor(me))) return;
            // The current board velocity is handed to the ragdoll bodies so the player keeps their
            // momentum on leaving.
            EndRide(Actor(me), _vel);
            me.data.selectedItemSlot = _slotBefore;

            if (bail)
            {
                Log.Info("Skateboard: bail");
                if (SkateData.Instance.Sounds.TryGetValue("bonk", out AudioClip c))
                    AudioSource.PlayClipAtPoint(c, _pos, 0.8f);
                me.refs.ragdoll.Fall(2f);
            }
            else Log.Info("Skateboard: off");
            // The reliable "not riding" message. OnEvent ends the ride on every other client when
            // it sees the false flag at index 1.
            Send(_evState, new object[] { Actor(me), false, "", 0f, Vector3.zero, Quaternion.identity, 0f, true, false }, true);
        }

        // ============================================================ riders

        Ride StartRide(Player p)
        {
            int actor = Actor(p);
            // Idempotent: OnEvent calls this for every state packet, and an existing ride is
            // returned unchanged.
            if (_rides.TryGetValue(actor, out Ride r)) return r;
            r = new Ride { Player = p };

            // Builds the visible board from each mesh and material pair in SkateData.Board, plus
            // the primitive deck and wheels, as children of one object that PlaceBody moves.
            r.Board = new GameObject("THAW Skateboard");
            foreach ((Mesh mesh, Material mat) in SkateData.Instance.Board)
            {
                GameObject part = new GameObject("part");
                part.transform.SetParent(r.Board.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
            AddTestBoard(r.Board.transform);
            r.Roll = MakeSource(r.Board, true);
            SetLoop(r, "roll");
            r.Sfx = MakeSource(r.Board, false);

            ModContentProvider provider = r.Board.AddComponent<ModContentProvider>();
            provider.Instance = actor;
            // Reports null when the player is gone. On the ground, not grinding and not in a flip,
            // grab or manual clip, it reports "skate_ride" above 1 m/s and null when slower. In
            // every other state it reports "skate_trick".
            provider.Live = () => r.Player == null ? null
                : r.Grounded && !r.Grinding && !IsFlip(r.Clip) && !r.Clip.StartsWith("grab") &&
                  !r.Clip.Contains("manual") ? (r.Speed > 1f ? "skate_ride" : null) : "skate_trick";

            // Registered only after the board and audio exist, so LateUpdate never sees a
            // half-built ride.
            _rides[actor] = r;
            return r;
        }

        /// <summary>
        /// Removes the ride before destroying anything, so a second call for the same actor returns
        /// straight away.
        /// </summary>
        void EndRide(int actor, Vector3 velocity)
        {
            if (!_rides.TryGetValue(actor, out Ride r)) return;
            _rides.Remove(actor);
            if (r.Board != null) Destroy(r.Board);
            if (r.Player == null) return;

            // Hands control back to the player's animator and physics. The bodies are made dynamic
            // again and given the passed velocity, which is zero for remote or vanished riders.
            r.Player.refs.animator.enabled = true;
            r.Player.data.rotationOvverideStr = 0f;
            foreach (Rigidbody rb in r.Player.refs.ragdoll.rigList)
                if (rb != null) { rb.isKinematic = false; rb.linearVelocity = velocity; }
        }

        // A placeholder deck and wheels built from primitives, added on top of the board meshes.
        internal static void AddTestBoard(Transform board)
        {
            // The two materials are static and made once, then shared by every board built later.
            if (_testMat == null)
            {
                _testMat = new Material(Plugin.Cache.LitShader()) { name = "test board" };
                _testMat.SetColor("_BaseColor", new Color(1f, 0.45f, 0.05f));
                _wheelMat = new Material(Plugin.Cache.LitShader()) { name = "test wheels" };
                _wheelMat.SetColor("_BaseColor", new Color(0.12f, 0.12f, 0.12f));
            }
            GameObject Prim(PrimitiveType t, Vector3 at, Vector3 size, Quaternion rot, Material m)
            {
                GameObject g = GameObject.CreatePrimitive(t);
                // Collider removed so the deck and wheels never block the capsule sweeps or grind
                // probes that run around the rider.
                UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                g.name = "test board"; g.transform.SetParent(board, false);
                g.transform.localPosition = at; g.transform.localRotation = rot; g.transform.localScale = size;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
                return g;
            }
            Prim(PrimitiveType.Cube, new Vector3(0f, 0.11f, 0f), new Vector3(0.21f, 0.02f, 0.82f), Quaternion.identity, _testMat);
            // Four wheels at x ±0.085 and z ±0.30. Each cylinder is rolled 90 degrees about Z so
            // its axis runs across the deck.
            foreach (float z in new[] { -0.30f, 0.30f })
                foreach (float x in new[] { -0.085f, 0.085f })
                    Prim(PrimitiveType.Cylinder, new Vector3(x, 0.03f, z), new Vector3(0.055f, 0.02f, 0.055f),
                        Quaternion.Euler(0f, 0f, 90f), _wheelMat);
        }
        static Material _testMat, _wheelMat;

        /// <summary>
        /// Fully 3D sound with linear falloff from 2 m to silence at 35 m, and no doppler pitch
        /// shift at board speeds.
        /// </summary>
        static AudioSource MakeSource(GameObject go, bool loop)
        {
            AudioSource s = go.AddComponent<AudioSource>();
            s.loop = loop; s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 2f; s.maxDistance = 35f; s.dopplerLevel = 0f; s.playOnAwake = false;
            return s;
        }

        /// <summary>
        /// Swaps the looping roll or grind sound. If it is the same clip, it keeps playing without
        /// restarting. A new clip starts at volume 0 and LateUpdate fades it up, and a missing
        /// sound name just silences the loop.
        /// </summary>
        static void SetLoop(Ride r, string name)
        {
            AudioClip want = SkateData.Instance.Sounds.TryGetValue(name, out AudioClip c) ? c : null;
            if (r.Roll.clip == want) return;
            r.Roll.Stop(); r.Roll.clip = want; r.Roll.volume = 0f;
            if (want != null) r.Roll.Play();
        }

        /// <summary>
        /// Plays a one-shot on the given rider's board. It is sent to the room only when the sound
        /// comes from the local player, so received sounds are not echoed back.
        /// </summary>
        void Sfx(Player p, string name)
        {
            if (p != null && _rides.TryGetValue(Actor(p), out Ride r) && SkateData.Instance.Sounds.TryGetValue(name, out AudioClip c))
                r.Sfx.PlayOneShot(c);
            if (p == Player.localPlayer) Send(_evSfx, new object[] { Actor(p), name }, true);
        }

        // ============================================================ animation state machine

        static void Play(Ride r, string clip, float t = 0f)
        {
            // A no-op when the clip is already playing or does not exist, so calling it every
            // frame with the same clip does not restart the animation.
            if (r.Clip == clip || !SkateData.Instance.Clips.ContainsKey(clip)) return;
            // The outgoing clip keeps its time, looping flag and rate, so the cross-fade in
            // PlaceBody can keep playing it while it fades out.
            r.PrevClip = r.Clip; r.PrevT = r.T; r.PrevLoop = r.Loop; r.PrevRate = r.Rate;
            // Ollies, landings and flips fade in over 0.07 s so the pop reads instantly;
            // everything else takes 0.15 s.
            r.Fade = 0f; r.FadeTime = (Quick.Contains(clip) || IsFlip(clip)) ? 0.07f : 0.15f;
            r.Clip = clip; r.T = t; r.Loop = Loops.Contains(clip);
            // Flips play in a fixed time (longer for chained levels): a longer clip is sped up to fit.
            float len = ClipLength(clip);
            // The target is 0.7 s for names ending in "3", 0.6 s for "2", else FlipTime (0.5 s).
            // For example, a 0.8 s flip_kick plays at rate 0.8 / 0.5 = 1.6, while a 0.4 s flip
            // keeps rate 1 rather than slowing down. Non-flip clips always play at rate 1.
            float target = clip.EndsWith("3") ? 0.7f : clip.EndsWith("2") ? 0.6f : FlipTime;
            r.Rate = clip.StartsWith("flip_") || clip.StartsWith("nflip_") ? (len > target ? len / target : 1f) : 1f;
        }

        /// <summary>
        /// Unknown clips have length 0. Callers that start a clip halfway through then start at 0.
        /// </summary>
        static float ClipLength(string clip) =>
            SkateData.Instance.Clips.TryGetValue(clip, out SkateData.Clip c) ? c.Length : 0f;

        /// <summary>
        /// Balance tuning: drift pushes the lean further out, correct scales the stick, noise is a
        /// random kick, and harder makes drift and noise grow 12% per second held.
        /// </summary>
        const float BalDrift = 2.4f;
        const float BalCorrect = 6f;
        const float BalNoise = 1.6f;
        const float BalHarder = 0.12f;

        /// <summary>Manuals and grinds start close to balanced; the range clip then shows the current lean.</summary>
        void StartBalance() { _bal = UnityEngine.Random.Range(-0.12f, 0.12f); _balVel = 0f; _balTime = 0f; }

        // the stick pushes against the lean; drift and noise grow the longer the balance is held
        bool BalanceStep(Player me, Vector2 mv, float dt)
        {
            // One physics step of the balance meter. The lean accelerates away from centre, with
            // random noise and against the stick, and is damped. It returns false and bails once
            // |_bal| reaches 1.
            _balTime += dt;
            float ease = 1f + _balTime * BalHarder;
            float input = _move == Move.Grind ? mv.x : mv.y;   // grinds balance left/right, manuals forward/back
            // For example, with _bal 0.5 at the start (ease 1), drift adds 2.4 × 0.65 = 1.56 per
            // second. The +0.15 keeps a pull even when perfectly centred, and holding the stick at
            // -0.5 adds -3, which outweighs it.
            _balVel += (Mathf.Sign(_bal) * BalDrift * ease * (Mathf.Abs(_bal) + 0.15f) + UnityEngine.Random.Range(-BalNoise, BalNoise) * ease + input * BalCorrect) * dt;
            // Exponential damping of about 1.5 per second keeps the lean speed from running away
            // when the player corrects back and forth.
            _balVel *= Mathf.Exp(-1.5f * dt);
            _bal += _balVel * dt;
            if (Mathf.Abs(_bal) < 1f) return true;
            Log.Info($"Skateboard: bail (lost balance on the {(_move == Move.Grind ? "grind" : "manual")})");
            // A grind bail first turns the rail motion into velocity and clears the grind flags,
            // so GetOff throws the ragdoll along the rail.
            if (_move == Move.Grind) { _vel = _railDir * _speed; _onRail = false; _rides[Actor(me)].Grinding = false; }
            GetOff(me, true);
            return false;
        }

        // the balance meter, above the rider
        void OnGUI()
        {
            // Drawn only on Repaint events, and only for the local rider while grinding or
            // manualing. It is positioned over the board 2.1 m up, and skipped when that point is
            // behind the camera.
            if (Event.current.type != EventType.Repaint) return;
            if (_move != Move.Grind && _move != Move.Manual || !LocalRiding) return;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            Vector3 s = cam.WorldToScreenPoint(_rides[Actor(Player.localPlayer)].Pos + Vector3.up * 2.1f);
            if (s.z <= 0) return;
            float x = s.x, y = Screen.height - s.y;
            // All sizes are scaled from a 1080-pixel-high layout, so at 2160 pixels every bar is
            // twice as large.
            float k = Screen.height / 1080f;
            bool vertical = _move == Move.Grind;
            // The marker shades from green when centred to red at the bail limit, by |_bal|.
            Color c = Color.Lerp(new Color(0.3f, 1f, 0.3f), new Color(1f, 0.15f, 0.1f), Mathf.Abs(_bal));

            if (vertical)
            {
                // Grinds balance left and right, so their meter runs horizontally. The marker sits
                // 85 × k pixels per unit of lean, so _bal 0.5 at k 1 puts it 42.5 px right of
                // centre.
                Bar(new Rect(x - 90 * k, y - 4 * k, 180 * k, 8 * k), new Color(0f, 0f, 0f, 0.6f));
                Bar(new Rect(x - 2 * k, y - 7 * k, 4 * k, 14 * k), new Color(1f, 1f, 1f, 0.5f));
                Bar(new Rect(x + _bal * 85 * k - 5 * k, y - 9 * k, 10 * k, 18 * k), c);
            }
            else
            {
                // The manual meter is offset to the rider's side and runs vertically, 75 px per
                // unit; a positive lean moves the marker up.
                x += 70 * k; y += 90 * k;
                Bar(new Rect(x - 4 * k, y - 80 * k, 8 * k, 160 * k), new Color(0f, 0f, 0f, 0.6f));
                Bar(new Rect(x - 7 * k, y - 2 * k, 14 * k, 4 * k), new Color(1f, 1f, 1f, 0.5f));
                Bar(new Rect(x - 9 * k, y - _bal * 75 * k - 5 * k, 18 * k, 10 * k), c);
            }
        }

        /// <summary>
        /// Tints a white texture to draw a flat rectangle and then restores GUI.color, so later GUI
        /// drawing is not tinted.
        /// </summary>
        static void Bar(Rect r, Color c)
        {
            Color o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o;
        }

        /// <summary>
        /// A range clip is a pose that LateUpdate scrubs by the balance value instead of playing
        /// over time.
        /// </summary>
        static bool IsRange(string clip) => SkateData.Instance.Clips.TryGetValue(clip, out SkateData.Clip c) &&
                                             c.Name.EndsWith("range", StringComparison.OrdinalIgnoreCase);

        static bool IsFlip(string clip) => clip.StartsWith("flip_") || clip.StartsWith("nflip_");

        /// <summary>
        /// A missing clip counts as done, so states waiting on ClipDone never get stuck on a clip
        /// that was not loaded.
        /// </summary>
        static bool ClipDone(Ride r) => !SkateData.Instance.Clips.TryGetValue(r.Clip, out SkateData.Clip c) || r.T >= c.Length;

        /// <summary>
        /// Per-frame trick logic for the local rider: stick gestures, body flips, then one branch
        /// per Move state. It only changes state and starts clips; all motion is done in
        /// FixedUpdate.
        /// </summary>
        void Controls(Player me, Ride r, Vector2 mv)
        {
            // 0.6 thresholds turn the analogue stick into up and down taps. The _upWas and
            // _downWas flags detect the frame each one starts.
            bool up = mv.y > 0.6f, down = mv.y < -0.6f;

            // down then up: nose manual; up then down: manual
            if (up && !_upWas)
            {
                // Stores when the stick was last up before this new push. Crouch reads it to spot
                // a double up tap for the boneless.
                _upPrev = _upAt;
                // Down then up within 0.35 s while rolling starts a nose manual. The next line
                // does the reverse order for a normal manual.
                if (Time.time - _downAt < 0.35f && _grounded && _move == Move.Ride) StartManual(r, "nose_manual_hold");
            }
            if (down && !_downWas && Time.time - _upAt < 0.35f && _grounded && _move == Move.Ride) StartManual(r, "manual_hold");
            if (up) _upAt = Time.time; if (down) _downAt = Time.time;
            _upWas = up; _downWas = down;

            // double tap of a stick direction while grabbing in the air starts a body flip
            string d4 = mv.x < -0.6f ? "l" : mv.x > 0.6f ? "r" : mv.y > 0.6f ? "u" : mv.y < -0.6f ? "d" : "";
            // d4 prefers left and right over up and down. A new direction repeated within 0.35 s,
            // in the air or grabbing with grab held, starts a body flip; holding one direction
            // does not count as a second tap.
            if (d4 != "" && d4 != _lastD4)
            {
                if (d4 == _tapDir && Time.time - _tapAt < 0.35f && (_move == Move.Air || _move == Move.Grab) && GrabHeld() && !_bodyFlipping)
                    StartBodyFlip(r, d4);
                _tapDir = d4; _tapAt = Time.time;
            }
            _lastD4 = d4;

            // one full turn, then back to upright
            if (_bodyFlipping)
            {
                // 480 degrees a second, so a full turn takes 0.75 s. At 360 the pose is reset and
                // the rider drops back to the air clip if still airborne.
                _bodyAngle = Mathf.MoveTowards(_bodyAngle, 360f, 480f * Time.deltaTime);
                r.Body = Quaternion.AngleAxis(_bodyAngle, _bodyAxis);
                if (_bodyAngle >= 360f)
                {
                    _bodyFlipping = false; r.Body = Quaternion.identity;
                    if (_move == Move.Air) Play(r, "air");
                }
            }
            // True when no flip is playing or the current flip has finished, so new flips and
            // grabs wait for the previous flip.
            bool flipDone = !IsFlip(r.Clip) || ClipDone(r);

            switch (_move)
            {
                case Move.Ride:
                case Move.Manual:
                    // Holding ollie on the ground always goes to crouch, also out of a manual,
                    // which drops the queued manual trick. Otherwise a riding rider gets the
                    // rolling pose unless a landing or revert is still settling.
                    if (OllieHeld() && _grounded) { _move = Move.Crouch; _mtNext = null; Play(r, Stance("crouch_idle")); }
                    else if (_move == Move.Ride && !_settle) Play(r, Stance(RidingClip(r, mv)));
                    // The nollie button only toggles stance while rolling or crouched. Stance then
                    // picks the nollie_ variant of each clip where one exists.
                    if (_move == Move.Ride && NolliePressed()) _nollieStance = !_nollieStance;
                    if (_move == Move.Manual)
                    {
                        // a queued manual trick (or the hold to return to) starts once the current clip ends
                        Buttons(r, mv);
                        // A range clip in the queue starts halfway, which is the balanced pose.
                        // Any other clip starts from the beginning.
                        if (_mtNext != null && ClipDone(r)) { string next = _mtNext; _mtNext = null; Play(r, next, IsRange(next) ? ClipLength(next) * 0.5f : 0f); }
                    }
                    // A revert is only allowed within 0.4 s of landing. Revert then clears
                    // _landedAt so it cannot chain.
                    if (RevertPressed() && Time.time - _landedAt < 0.4f) Revert(me, r);
                    break;

                case Move.Crouch:
                    if (NolliePressed()) { _nollieStance = !_nollieStance; Play(r, Stance("crouch_idle")); }
                    if (!OllieHeld())
                    {
                        // Released ollie: still airborne just becomes Air. Otherwise the choice
                        // runs nollie stance first, then a second up tap within 0.8 s for a
                        // boneless (1.25× pop), then stick down for a no comply (1.1×), else a
                        // plain ollie.
                        if (!_grounded) _move = Move.Air;
                        else if (_nollieStance) Ollie(me, r, 1f, "nollie");
                        else if (up && Time.time - _upPrev < 0.8f) Ollie(me, r, 1.25f, "boneless");
                        else if (down) Ollie(me, r, 1.1f, "nocomply");
                        else Ollie(me, r, 1f, "ollie");
                    }
                    break;

                case Move.Air:
                    // Ollie in the air next to a head-on wall turns into a wall kick, and then no
                    // flip, grab or grind is read this frame.
                    if (OlliePressed() && !_bodyFlipping && WallAhead(out Vector3 wn, out Vector3 wpt))
                    {
                        StartWallKick(me, r, wn, wpt, mv.y < -0.5f);            // wall ahead: kick off it (stick down = plant)
                    }
                    else
                    {
                        // A second flip press within 0.35 s of the last one, while that flip still
                        // plays, moves up to the next level. For example, flip_kick becomes
                        // flip_kick2. At most level 3, and only if the clip exists.
                        if (FlipPressed() && IsFlip(r.Clip) && !ClipDone(r) && Time.time - _flipAt < 0.35f && _flipLevel < 3)
                        {
                            // pressing flip again while the flip is still playing chains the next level
                            string next = FlipClip(_flipDir, _flipLevel + 1);
                            if (next != null) { _flipLevel++; _flipAt = Time.time; Play(r, next); }
                        }
                        else if (FlipPressed() && flipDone)
                        {
                            // A fresh flip takes its direction from the stick at the moment of the
                            // press and starts at level 1.
                            _flipDir = Dir8(mv); _flipLevel = 1; _flipAt = Time.time;
                            string clip = FlipClip(_flipDir, 1);
                            if (clip != null) Play(r, clip);
                        }
                        else if (GrabPressed() && flipDone)
                        {
                            _move = Move.Grab; _grabDir = Dir8(mv); _grabAt = Time.time;
                            StartGrab(r, GrabRole(_grabDir));
                        }
                        // When a one-shot air clip such as an ollie or a finished flip ends, the
                        // rider settles into the looping air pose, or the tuck pose mid body flip.
                        if (!r.Loop && ClipDone(r) && _move == Move.Air) Play(r, _bodyFlipping ? "tuck_idle" : "air");
                        // Grind takes priority; a wallride is tried only when no grindable edge is
                        // in reach.
                        if (GrindPressed() && !_bodyFlipping && !TryGrind(r, mv)) TryWallride(r);   // grind if an edge is there, else a wall
                    }
                    break;

                case Move.WallRide:
                    // A clip ending in "_in" is the mount. Stripping those three letters gives the
                    // looping wallride clip, for example wallride_front_in becomes wallride_front.
                    if (ClipDone(r) && r.Clip.EndsWith("_in")) Play(r, r.Clip.Substring(0, r.Clip.Length - 3));  // the mount finished: settle into the ride
                    if (OlliePressed()) EndWallride(me, r, true);       // a wallie mid-ride pops you clear
                    break;

                case Move.Grab:
                    // A second grab press within 0.3 s of the first switches to the double grab
                    // for the original direction. _grabAt is set to -9 so a third press cannot
                    // trigger it again.
                    if (GrabPressed() && Time.time - _grabAt < 0.3f)
                    {
                        string dg = DoubleGrab(_grabDir);
                        if (dg != null) { _grabAt = -9f; StartGrab(r, dg); }
                    }
                    // _grabHold was set by StartGrab. Releasing grab returns to the air pose, but
                    // not in the first 0.3 s, so a quick tap still shows the grab.
                    if (ClipDone(r) && GrabHeld()) Play(r, _grabHold);  // keep holding: settle into the hold pose
                    if (!GrabHeld() && Time.time - _grabAt > 0.3f) { _move = Move.Air; Play(r, "air"); }
                    if (GrindPressed()) TryGrind(r, mv);
                    break;

                case Move.Grind:
                    Buttons(r, mv);
                    // The grind ends with an ollie off only on the release of an ollie press. If
                    // ollie was already held when the grind started, TryGrind marks it so the
                    // first release still counts.
                    if (OllieHeld()) _crouchInGrind = true;
                    else if (_crouchInGrind) { _crouchInGrind = false; EndGrind(me, r, true); }
                    break;
            }

            // Grinds can also start from rolling, after the switch, so this also covers a rider
            // who just landed this frame.
            if (_move == Move.Ride && GrindPressed()) TryGrind(r, mv);
            // _settle holds off the rolling-pose logic until a landing or revert clip has played
            // out.
            if (_settle && ClipDone(r)) _settle = false;
        }

        /// <summary>Spin the whole body once around the axis of the tapped direction.</summary>
        void StartBodyFlip(Ride r, string dir)
        {
            // Up tips forward about the right axis, down the opposite way, left and right roll
            // about the forward axis. The axis is in pose space, because PlaceBody applies Body
            // before the board rotation.
            _bodyAxis = dir == "u" ? Vector3.right : dir == "d" ? Vector3.left : dir == "l" ? Vector3.forward : Vector3.back;
            _bodyAngle = 0f; _bodyFlipping = true; _move = Move.Air;
            Play(r, "tuck");
        }

        /// <summary>
        /// A push shorter than 0.5 counts as centred and returns "".
        /// </summary>
        static string Dir8(Vector2 mv)
        {
            if (mv.magnitude < 0.5f) return "";
            // exactly one of eight, so a diagonal push is never ignored
            float a = Mathf.Repeat(Mathf.Atan2(mv.y, mv.x) * Mathf.Rad2Deg + 22.5f, 360f);
            // Sectors are 45 degrees wide, centred on each direction. For example, (1, 0) gives
            // 22.5 → 0 → "r"; (0.7, 0.7) gives 67.5 → 1 → "ur"; (0, -1) gives -67.5, wrapped to
            // 292.5 → 6 → "d".
            return new[] { "r", "ur", "u", "ul", "l", "dl", "d", "dr" }[((int)(a / 45f)) % 8];
        }

        /// <summary>The flip clip for a stick direction and trick level. Out of a nollie the nflip_ variant
        /// plays where it exists.</summary>
        string FlipClip(string dir, int level)
        {
            // For example, dir "ur" at level 2 gives layout "inward2". That becomes nflip_inward2
            // in a nollie air if loaded, else flip_inward2, else null and no flip plays.
            string layout = FlipDirs[dir] + (level > 1 ? level.ToString() : "");
            var clips = SkateData.Instance.Clips;
            if (_nollieAir && clips.ContainsKey("nflip_" + layout)) return "nflip_" + layout;
            return clips.ContainsKey("flip_" + layout) ? "flip_" + layout : null;
        }

        static string GrabRole(string dir) => GrabDirs[dir];
        /// <summary>
        /// Returns the grab name only when its grab_ clip is loaded, so StartGrab is never given a
        /// missing clip.
        /// </summary>
        static string DoubleGrab(string dir) => DoubleGrabs.TryGetValue(dir, out string c) &&
                                                SkateData.Instance.Clips.ContainsKey("grab_" + c) ? c : null;

        /// <summary>Grabs play at the move's own length, then hold for as long as the button is down.</summary>
        void StartGrab(Ride r, string g)
        {
            // The hold clip name is built without checking it exists. If it does not, Play ignores
            // it and the finished grab clip stays on its last pose.
            _grabHold = "grab_" + g + "_hold";
            Play(r, "grab_" + g);
        }

        /// <summary>
        /// Falls back to the regular clip when no nollie version is loaded, so nollie stance never
        /// leaves the rider without a pose.
        /// </summary>
        string Stance(string clip) => _nollieStance && SkateData.Instance.Clips.ContainsKey("nollie_" + clip) ? "nollie_" + clip : clip;

        void StartManual(Ride r, string hold)
        {
            // Clears any queued trick and pending button and resets the balance. The hold clip
            // starts at half its length, which is the balanced middle of a range clip.
            _move = Move.Manual; _manualBase = hold; _mtNext = null; _firstBtn = Btn.None; StartBalance();
            Play(r, hold, ClipLength(hold) * 0.5f);
        }

        /// <summary>Trick buttons during a grind or manual: two presses in the combo window make a combo,
        /// a single press acts once the window has passed.</summary>
        void Buttons(Ride r, Vector2 mv)
        {
            // Only the first action found counts in a frame: grind, then flip, then grab. Two
            // different presses in the same frame count as one.
            Btn pressed = GrindPressed() ? Btn.Tri : FlipPressed() ? Btn.Sq : GrabPressed() ? Btn.Ci : Btn.None;
            if (pressed != Btn.None)
            {
                // A second press within 0.3 s makes a combo and clears the pending first press.
                // Otherwise this press becomes the pending first one.
                if (_firstBtn != Btn.None && Time.time - _firstAt < ComboWindow)
                {
                    Combo(r, _firstBtn, pressed);
                    _firstBtn = Btn.None;
                    return;
                }
                _firstBtn = pressed; _firstAt = Time.time;
                return;
            }
            // With no press this frame, a pending button acts alone only after the combo window
            // has run out. A lone triangle changes the grind by stick direction, and a lone square
            // in a manual does a spacewalk.
            if (_firstBtn == Btn.None || Time.time - _firstAt < ComboWindow) return;
            Btn single = _firstBtn;
            _firstBtn = Btn.None;
            if (_move == Move.Grind && single == Btn.Tri) Play(r, GrindClip(mv));
            else if (_move == Move.Manual && single == Btn.Sq) ManualTrick(r, "spacewalk");
        }

        void Combo(Ride r, Btn first, Btn second)
        {
            if (_move == Move.Grind)
            {
                // Grind combos by button order. For example, circle then square is a bluntslide,
                // and square then circle a 5-0. Circle then circle gives null and changes nothing.
                string grind = first == Btn.Ci ? (second == Btn.Sq ? "bluntslide" : second == Btn.Tri ? "crooked" : null)
                             : first == Btn.Tri ? (second == Btn.Sq ? "noseslide" : second == Btn.Tri ? "5050" : "nosegrind")
                             : (second == Btn.Ci ? "5o" : second == Btn.Sq ? "smith" : "tailslide");
                if (grind != null) Play(r, "grind_" + grind);
                return;
            }
            bool nose = _manualBase == "nose_manual_hold";
            // Manual combos. Square then square gives a half cab only out of a nose manual and
            // nothing out of a normal manual.
            string trick = first == Btn.Ci ? (second == Btn.Ci ? "handstand" : second == Btn.Sq ? "torail" : "onefoot")
                         : first == Btn.Tri ? (second == Btn.Ci || second == Btn.Tri ? "pogo" : "truckstand")
                         : (second == Btn.Ci ? "anticasper" : second == Btn.Tri ? "casper" : nose ? "halfcab" : null);
            if (trick != null) ManualTrick(r, trick);
        }

        /// <summary>A manual trick plays its init clip first where there is one, then the trick; a one-shot
        /// trick returns to the manual hold.</summary>
        void ManualTrick(Ride r, string m)
        {
            var clips = SkateData.Instance.Clips;
            // With an _init clip, the init plays first and the trick clip is queued for Controls
            // to start once it ends.
            if (clips.ContainsKey("mt_" + m + "_init"))
            {
                Play(r, "mt_" + m + "_init");
                _mtNext = "mt_" + m;
                return;
            }
            if (!clips.ContainsKey("mt_" + m)) return;
            Play(r, "mt_" + m);
            // Range and looping tricks stay put until another input. A one-shot trick queues the
            // manual hold it started from.
            _mtNext = IsRange("mt_" + m) || Loops.Contains("mt_" + m) ? null : _manualBase;
        }

        /// <summary>The rolling pose: brake, push, turn or idle.</summary>
        string RidingClip(Ride r, Vector2 mv)
        {
            // Pulling back at over 0.5 m/s always brakes. The nollie_ prefix is stripped so the
            // pose comparisons below work in both stances.
            if (mv.y < -0.5f && _speed > 0.5f) return "brake_idle";
            string cur = r.Clip.StartsWith("nollie_") ? r.Clip.Substring(7) : r.Clip;
            if (cur == "push_cycle")
            {
                // finish the stroke before changing pose
                float len = ClipLength(r.Clip);
                // Push phase is the clip time wrapped into one stroke. For example, length 1.2 and
                // T 2.5 gives 0.1 / 1.2 ≈ 0.08, so the push pose stays until 92% of the stroke,
                // even after pushing stops.
                float phase = len > 0f ? Mathf.Repeat(r.T, len) / len : 1f;
                if (_pushing || phase < 0.92f) return "push_cycle";
            }
            // A new push only starts while the stick is not turned past 0.45; turning wins over
            // pushing.
            if (_pushing && Mathf.Abs(mv.x) < 0.45f) return "push_cycle";
            // once turning, a lighter stick keeps the turn
            bool left = cur.StartsWith("turn_left") ? mv.x < -0.2f : mv.x < -0.45f;
            bool right = cur.StartsWith("turn_right") ? mv.x > 0.2f : mv.x > 0.45f;
            // The threshold drops from 0.45 to 0.2 once the current clip is already that turn, so
            // the turn does not flicker near the edge.
            if (left || right)
            {
                string turn = left ? "turn_left" : "turn_right";
                // Nollie stance, or a missing one-shot turn-in clip, goes straight to the turn
                // idle loop. Otherwise the turn-in plays once, then its idle.
                if (_nollieStance || !SkateData.Instance.Clips.ContainsKey(turn)) return turn + "_idle";
                if (cur == turn) return ClipDone(r) ? turn + "_idle" : turn;
                return cur == turn + "_idle" ? cur : turn;
            }
            return OllieHeld() ? "crouch_idle" : "idle";
        }

        static string GrindClip(Vector2 mv) => "grind_" + GrindDirs[Dir8(mv)];

        /// <summary>
        /// Remaining trick state. Every field that holds a clip or direction name starts as a
        /// string rather than null, so comparisons and dictionary lookups are safe before the first
        /// trick.
        /// </summary>
        string _flipDir = "", _grabDir = "", _manualBase = "manual_hold", _lastD4 = "";
        const float FlipTime = 0.5f;
        string _tapDir = ""; float _tapAt = -9f;
        float _flipAt, _grabAt;    // when the last flip / grab started, for chaining and double grabs
        const float ComboWindow = 0.3f;
        bool _wallPlant;        // true: wallplant; false: sticker slap
        float _bonkAt = -9f;
        bool _crouchInGrind;
        bool _nollieStance;     // toggled by the nollie button
        bool _nollieAir;        // airborne out of a nollie: flips use the nflip_ clips
        /// <summary>
        /// _upWas and _downWas hold last frame's up and down flags, so Controls can see the frame
        /// each push starts.
        /// </summary>
        bool _upWas, _downWas; float _upPrev = -9f;

        enum Btn { None, Tri, Sq, Ci }     // matching the pad: triangle, square, circle
        Btn _firstBtn = Btn.None;
        float _firstAt;
        /// <summary>
        /// Null means nothing is queued. Controls starts the clip once the current manual clip is
        /// done.
        /// </summary>
        string _mtNext;                    // clip queued behind the current manual clip
        int _flipLevel;                    // 1 base, 2 double, 3 full for chained flips
        float _bodyAngle;                  // body flip in progress
        bool _bodyFlipping;
        Vector3 _bodyAxis;
        const float BodyFlipTime = 0.75f;

        /// <summary>
        /// Moves the local rider along the grind line. Speed never drops below 2.5 m/s and bleeds
        /// 0.3 m/s per second, so a rail never stalls. Passing the far end leaves the rail in the
        /// air, heading along it.
        /// </summary>
        void GrindStep(Player me, Ride r, float dt)
        {
            if (!_onRail) { EndGrind(me, r, false); return; }
            _speed = Mathf.Max(2.5f, _speed - 0.3f * dt);
            _railS += _speed * dt;
            if (_railS > _railLen) { _heading = new Vector3(_railDir.x, 0f, _railDir.z).normalized; EndGrind(me, r, false); return; }

            _pos = _railStart + _railDir * _railS;
            _heading = new Vector3(_railDir.x, 0f, _railDir.z).normalized;
            // The board's up vector is world up made perpendicular to the rail, so on a sloped
            // rail the deck tilts with it instead of staying flat.
            Step(_pos, Quaternion.LookRotation(_railDir, Vector3.ProjectOnPlane(Vector3.up, _railDir).normalized));
            r.Speed = _speed; r.Grounded = false;
        }

        void EndGrind(Player me, Ride r, bool ollieOff)
        {
            // Leaves the rail into the air and rolls the grind into velocity. The 0.12 s _airLock
            // stops FixedUpdate from snapping straight back to the ground under the rail.
            _move = Move.Air; _onRail = false; r.Grinding = false; _nollieAir = false; _airTime = 0f; _airLock = 0.12f;
            _vel = _railDir * _speed;
            SetLoop(r, "roll");
            // An ollie off adds 0.9 of a normal pop; sliding off the end just drops with the
            // grind-off sound.
            if (ollieOff) { _vel += Vector3.up * OlliePop * 0.9f; Play(r, "ollie"); Sfx(me, "ollie"); }
            else { Play(r, "air"); Sfx(me, "grind_rail_off"); }
        }

        // ============================================================ grind edges

        /// <summary>A grindable segment; Metal picks the rail sound over the wood one.</summary>
        struct Edge { public Vector3 A, B; public bool Metal; }

        /// <summary>
        /// A wall is steep, within 0.3 of vertical, and static: no rigidbody, or a kinematic one.
        /// Dynamic props never count.
        /// </summary>
        static bool IsWall(RaycastHit h) => Mathf.Abs(h.normal.y) < 0.3f && (h.rigidbody == null || h.rigidbody.isKinematic);

        /// <summary>A steep static wall straight ahead of the board's travel.</summary>
        bool WallAhead(out Vector3 n, out Vector3 point)
        {
            Vector3 travel = new Vector3(_vel.x, 0f, _vel.z);
            // Looks along the actual horizontal travel when moving faster than 1 m/s, else along
            // the heading, so a slow rider still finds the wall it faces.
            Vector3 dir = (travel.magnitude > 1f ? travel : new Vector3(_heading.x, 0f, _heading.z)).normalized;
            if (Physics.SphereCast(_pos + Vector3.up * 0.5f, 0.2f, dir, out RaycastHit h, 1f, Mask, QueryTriggerInteraction.Ignore) && IsWall(h))
            {
                n = new Vector3(h.normal.x, 0f, h.normal.z).normalized;
                // Only a wall within 60 degrees of head-on (dot ≥ 0.5) counts, so glancing along a
                // wall does not trigger a wall kick.
                if (Vector3.Dot(dir, -n) >= 0.5f) { point = h.point; return true; }    // head-on, not a glancing scrape
            }
            n = point = default;
            return false;
        }

        /// <summary>Kick off a wall ahead: stick down for a wallplant, otherwise a sticker slap. The rider
        /// turns away from the wall during the hold, then pops off it.</summary>
        void StartWallKick(Player me, Ride r, Vector3 n, Vector3 point, bool plant)
        {
            // Freezes the rider against the wall for a short hold, then WallKickStep pops them
            // off. The horizontal speed is saved for the pop.
            _move = Move.Wall; _wallN = n; _wallT = 0f;
            _wallPlant = plant;
            _wallHold = plant ? 0.3f : 0.18f;        // a plant holds still a little before the pop; a sticker barely does
            _wallSpeed = new Vector3(_vel.x, 0f, _vel.z).magnitude;
            // The hit point is taken at the board's current height and set 0.55 m out along the
            // wall normal, clear of the wall for the hold.
            _pos = new Vector3(point.x, _pos.y, point.z) + n * 0.55f;   // stand against the wall while the clip plays
            _vel = Vector3.zero; _heading = -n;     // facing the wall
            Play(r, plant ? "wall_plant" : "wall_sticker");
            Sfx(me, "land");
            Log.Info(plant ? "Skateboard: wallplant" : "Skateboard: sticker slap");
        }

        void WallKickStep(Player me, Ride r, float dt)
        {
            _wallT += dt;
            // The rider turns 180 degrees over the hold, eased by SmoothStep, to end facing away
            // from the wall.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_wallT / _wallHold));
            Step(_pos, Quaternion.AngleAxis(k * 180f, Vector3.up) * Quaternion.LookRotation(-_wallN));   // turning away from the wall
            r.Speed = 0f; r.Grounded = false;
            if (_wallT < _wallHold) return;
            // pop off, away from the wall
            _heading = _wallN;
            // For example, at 8 m/s in, a plant leaves at max(2.5, 4) = 4 m/s out and 4.3 × 1.15 ≈
            // 4.9 m/s up. A sticker slap keeps 0.75 of the speed but only pops 0.8 × OlliePop.
            _vel = _wallN * Mathf.Max(2.5f, _wallSpeed * (_wallPlant ? 0.5f : 0.75f)) + Vector3.up * OlliePop * (_wallPlant ? 1.15f : 0.8f);
            _move = Move.Air; _grounded = false; _airTime = 0f; _airLock = 0.15f;
            _normal = Vector3.up;
            Sfx(me, "ollie");
        }

        /// <summary>Ride along a wall beside the board, when airborne and moving fast enough.</summary>
        bool TryWallride(Ride r)
        {
            Vector3 travel = new Vector3(_vel.x, 0f, _vel.z);
            // Needs at least 3 m/s of horizontal travel. It checks the right side first, then the
            // left, with 0.9 m rays at 0.4 m up.
            if (travel.magnitude < 3f) return false;
            Vector3 dir = travel.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            foreach (Vector3 s in new[] { side, -side })
            {
                if (!Physics.Raycast(_pos + Vector3.up * 0.4f, s, out RaycastHit h, 0.9f, Mask, QueryTriggerInteraction.Ignore) || !IsWall(h)) continue;
                Vector3 n = new Vector3(h.normal.x, 0f, h.normal.z).normalized;
                // A wall more than about 53 degrees across the travel (|dot| > 0.6) is being hit,
                // not ridden along, so that side is skipped.
                if (Mathf.Abs(Vector3.Dot(dir, n)) > 0.6f) continue;        // heading into it, not along it
                _wallN = n;
                _wallDir = Vector3.ProjectOnPlane(dir, n).normalized;       // along the wall, going the way you were
                _wallSpeed = Vector3.Dot(travel, _wallDir) * 0.95f;
                // Front or back depends on which way the run goes relative to the wall. The same
                // test picks the face direction in WallrideStep.
                _wallFront = Vector3.Dot(_wallDir, Vector3.Cross(Vector3.down, n)) > 0f;   // facing your travel: front or back
                // At least 1.5 m/s upward, so the run starts with a lift. The horizontal motion
                // moves into _wallDir and _wallSpeed.
                _vel = new Vector3(0f, Mathf.Max(_vel.y, 1.5f), 0f);        // a small lift onto the wall
                _pos = new Vector3(h.point.x, _pos.y, h.point.z);
                _heading = _wallDir;
                _wallT = 0f; _move = Move.WallRide;
                Play(r, _wallFront ? "wallride_front_in" : "wallride_back_in");   // mount the run, then settle
                r.Grinding = true;
                SetLoop(r, "grind_wood");
                Log.Info("Skateboard: wallride");
                return true;
            }
            return false;
        }

        /// <summary>Run along the wall under reduced gravity; losing the wall, touching down or running too
        /// long lets go.</summary>
        void WallrideStep(Player me, Ride r, float dt)
        {
            _wallT += dt;
            // Gravity is cut to 35% while on the wall, so an upward start arcs slowly up and then
            // down.
            _vel.y += Physics.gravity.y * 0.35f * dt;
            _pos += _wallDir * _wallSpeed * dt + Vector3.up * (_vel.y * dt);
            // stay on the wall: re-find its surface toward the travel-side normal, or let go
            bool onWall = Physics.Raycast(_pos + _wallN * 0.5f + Vector3.up * 0.4f, -_wallN, out RaycastHit h, 0.9f, Mask, QueryTriggerInteraction.Ignore) && IsWall(h);
            bool floorDown = Physics.Raycast(_pos + _wallN * 0.3f + Vector3.up * 0.1f, Vector3.down, 0.25f, Mask, QueryTriggerInteraction.Ignore);
            if (!onWall || floorDown || _wallT > 3.5f) { EndWallride(me, r, false); return; }
            // follow the wall's curve
            _wallN = Vector3.Slerp(_wallN, new Vector3(h.normal.x, 0f, h.normal.z).normalized, 10f * dt).normalized;
            _wallDir = Vector3.ProjectOnPlane(_wallDir, _wallN).normalized;
            _heading = _wallDir;
            _pos = new Vector3(h.point.x, _pos.y, h.point.z);
            Vector3 face = _wallFront ? Vector3.Cross(Vector3.down, _wallN) : Vector3.Cross(Vector3.up, _wallN);
            // The board rolls so its up faces out of the wall, eased toward the target at about 1
            // - e^(-20·dt) each step.
            Step(_pos, Quaternion.Slerp(_drawRot, Quaternion.LookRotation(face, _wallN), 1f - Mathf.Exp(-20f * dt)));
            r.Speed = _wallSpeed; r.Grounded = false;
        }

        void EndWallride(Player me, Ride r, bool wallie)
        {
            // A wallie pushes 2 m/s off the wall and adds a full ollie pop. A plain release drifts
            // 1 m/s off and keeps any upward speed left.
            _vel = _wallDir * _wallSpeed + _wallN * (wallie ? 2f : 1f) + Vector3.up * (wallie ? OlliePop : Mathf.Max(0f, _vel.y));
            _pos += _wallN * 0.3f;
            _move = Move.Air; _grounded = false; _airTime = 0f; _airLock = 0.12f; _normal = Vector3.up;
            // _rotEase lets FixedUpdate ease the drawn rotation from the sideways wall pose back
            // to upright over 0.4 s.
            _rotEase = 0.4f;            // bridge the last wall pose into the air pose
            r.Grinding = false; SetLoop(r, "roll");
            if (wallie) { Play(r, "ollie"); Sfx(me, "ollie"); }
            else Play(r, "air");
        }

        float _wallT, _wallHold, _wallSpeed, _rotEase;
        bool _wallFront;        // which wallride clip plays: front side or back side
        Vector3 _wallN, _wallDir;

        // ============================================================ physics

        const float PushTo = 6.5f;
        /// <summary>
        /// PushTo and PushHard are the cruising speeds in m/s for a neutral and a forward-held
        /// stick. The other values are accelerations in m/s², turn rates in degrees per second and
        /// pop speeds in m/s.
        /// </summary>
        const float PushHard = 8.5f;
        const float PushAccel = 4f;
        const float Brake = 9f;
        const float Friction = 0.25f;
        const float TurnRate = 140f;
        const float TurnIn = 5f;
        const float AirSpin = 360f;
        const float OlliePop = 4.3f;
        const float Pump = 2.2f;
        const float MaxSpeed = 16f;
        const float SlamSpeed = 11f;
        const float BodyRadius = 0.25f;
        const float Skin = 0.02f;

        /// <summary>
        /// Created lazily by Depenetrate and only used as the shape for Physics.ComputePenetration.
        /// </summary>
        CapsuleCollider _probe;

        /// <summary>
        /// Shifts the previous drawn pose back and stores the new one. Every physics branch ends by
        /// calling it once, so LateUpdate always interpolates across exactly one step.
        /// </summary>
        void Step(Vector3 pos, Quaternion rot)
        {
            _drawPrevPos = _drawPos; _drawPrevRot = _drawRot;
            _drawPos = pos; _drawRot = rot;
        }

        /// <summary>
        /// Runs local physics only. Wall kicks, wallrides and grinds each own the step and return.
        /// Rolling and air share the main path: ground snap, speed, then the capsule sweep.
        /// </summary>
        void FixedUpdate()
        {
            Player me = Player.localPlayer;
            if (me == null || !_rides.TryGetValue(Actor(me), out Ride r)) return;
            float dt = Time.fixedDeltaTime;
            Vector2 mv = Stick(me);

            // Wall states skip balance, gravity and the sweep entirely; their step methods place
            // the rider themselves.
            if (_move == Move.Wall) { WallKickStep(me, r, dt); return; }
            if (_move == Move.WallRide) { WallrideStep(me, r, dt); return; }
            // Balance runs before the grind step. A bail removes the ride, so this step stops
            // here.
            if ((_move == Move.Grind || _move == Move.Manual) && !BalanceStep(me, mv, dt)) return;
            if (_move == Move.Grind) { GrindStep(me, r, dt); return; }

            // _airLock counts down after any pop, and the ground snap is off until it reaches
            // zero.
            _airLock -= dt;
            Vector3 axis = _grounded ? _normal : Vector3.up;

            // ground snap; falling, reach as far as this step travels
            float reach = _grounded ? 0.85f : 0.55f + Mathf.Max(0f, -Vector3.Dot(_vel, axis) * dt);
            // On the ground the ray reaches 0.85 m to hold the board to bumps. In the air it
            // reaches 0.55 m plus this step's fall, for example 5 m/s down at dt 0.02 gives 0.65,
            // so fast falls cannot tunnel. Surfaces facing more than slightly down are ignored.
            if (_airLock <= 0f && Physics.Raycast(_pos + axis * 0.5f, -axis, out RaycastHit h, reach, Mask, QueryTriggerInteraction.Ignore) && h.normal.y > -0.3f)
            {
                if (!_grounded)
                {
                    _normal = h.normal; _grounded = true;
                    if (_move == Move.Air || _move == Move.Grab) Land(me, r);
                    // Land may bail and remove the ride, so the rest of the step must not touch
                    // it.
                    if (!_rides.ContainsKey(Actor(me))) return;      // bailed on landing
                }
                _normal = h.normal; _pos = h.point; _airTime = 0f;
            }
            else if (_grounded)
            {
                _grounded = false;
                // Rolling off a ledge goes straight to the air pose. Crouch stays as it is, and
                // its release becomes Air.
                if (_move == Move.Ride || _move == Move.Manual) { _move = Move.Air; Play(r, "air"); }
            }

            if (_grounded)
            {
                // The turn amount eases toward the stick at 5 per second, then rotates the heading
                // about the ground normal. Full lock is 140 degrees a second.
                _turn = Mathf.MoveTowards(_turn, mv.x, TurnIn * dt);            // ease into the turn
                _heading = Quaternion.AngleAxis(_turn * TurnRate * dt, _normal) * _heading;
                Vector3 hd = Vector3.ProjectOnPlane(_heading, _normal).normalized;
                if (hd.sqrMagnitude < 0.5f) hd = _heading;
                // Gravity along the slope-projected heading. On a downhill it is positive and adds
                // speed through the line below.
                float slope = Vector3.Dot(Physics.gravity, hd);             // positive on the way down
                bool braking = mv.y < -0.5f && _move == Move.Ride;

                // push up to cruising speed on flat ground, harder with the stick forward
                float aim = mv.y > 0.3f ? PushHard : PushTo;
                // Pushing has a gap between start and stop. With PushTo 6.5 it starts below 5.5
                // m/s and stops at 6.5, and only on nearly flat ground (normal.y > 0.95) while
                // plainly riding.
                if (braking || _move != Move.Ride || _normal.y <= 0.95f) _pushing = false;
                else if (_speed < aim - 1f) _pushing = true;
                else if (_speed >= aim) _pushing = false;
                if (_pushing) _speed = Mathf.MoveTowards(_speed, aim, (mv.y > 0.3f ? PushAccel : 2.4f) * dt);
                else if (braking) _speed = Mathf.MoveTowards(_speed, 0f, Brake * dt);
                else _speed = Mathf.MoveTowards(_speed, 0f, Friction * dt);

                // Slope acceleration runs after push or friction, so steep enough hills beat
                // braking and friction.
                _speed += slope * dt;
                // pumping: crouch going downhill, stand tall going uphill
                bool crouched = _move == Move.Crouch || OllieHeld();
                // On a slope, crouching downhill or standing uphill adds 2.2 m/s² of pump.
                if (_normal.y < 0.97f)
                    if ((slope > 0f && crouched) || (slope < 0f && !crouched)) _speed += Pump * dt;
                _speed = Mathf.Clamp(_speed, -MaxSpeed, MaxSpeed);

                // On flat ground, rolling backwards flips the heading so speed stays positive. On
                // a slope the speed stays negative and the rider rolls back while facing uphill.
                if (_speed < 0f && _normal.y > 0.97f) { _heading = -_heading; _speed = -_speed; }
                // A heading turned almost vertical is replaced with the slope-projected one, so
                // LookRotation later gets a usable direction.
                if (Vector3.ProjectOnPlane(_heading, Vector3.up).sqrMagnitude <= 0.01f) _heading = hd;
                _vel = hd * _speed;
            }
            else
            {
                _airTime += dt;
                _vel += Physics.gravity * dt;
                _heading = Quaternion.AngleAxis(mv.x * AirSpin * dt, Vector3.up) * _heading;
                // In the air the stick spins the heading at 360 degrees a second about world up,
                // and the surface normal eases back toward world up.
                _normal = Vector3.Slerp(_normal, Vector3.up, dt * 4f);
            }

            Vector3 vBefore = _vel;
            if (!MoveSolid(me, dt)) return;                                  // slammed a wall: bailed
            // When the sweep slid the rider along a wall, the speed is taken back from the new
            // velocity along the heading, so the bump carries into the next step.
            if (_grounded && _vel != vBefore)
                _speed = Vector3.Dot(_vel, Vector3.ProjectOnPlane(_heading, _normal).normalized);

            Vector3 dir = Vector3.ProjectOnPlane(_heading, _normal);
            Quaternion draw = Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir.normalized : _heading, _normal);
            // Only while _rotEase is above zero after a wallride, the drawn rotation is eased
            // instead of snapped.
            if ((_rotEase -= dt) > 0f) draw = Quaternion.Slerp(_drawRot, draw, 1f - Mathf.Exp(-25f * dt));
            Step(_pos, draw);
            r.Speed = Mathf.Abs(_speed); r.Grounded = _grounded;
        }

        /// <summary>Sweep the rider's capsule along this step and slide along what it hits. Returns false if a
        /// wall is hit hard enough to bail.</summary>
        bool MoveSolid(Player me, float dt)
        {
            // The capsule runs from 0.6 m to 1.55 m along the up axis, above the board, so kerbs
            // and the floor under the wheels never block it.
            Vector3 axis = _grounded ? _normal : Vector3.up;
            Vector3 Lo(Vector3 p) => p + axis * 0.6f;
            Vector3 Hi(Vector3 p) => p + axis * 1.55f;
            Vector3 step = _vel * dt;
            // Up to three sweeps per step, so sliding into a corner can meet a second wall. Any
            // movement left after the third is dropped.
            for (int i = 0; i < 3 && step.sqrMagnitude > 1e-8f; i++)
            {
                float dist = step.magnitude;
                Vector3 dir = step / dist;
                // Floors, anything facing mostly up, and dynamic rigidbodies let the rider pass;
                // only walls and ceilings stop the capsule.
                if (!Physics.CapsuleCast(Lo(_pos), Hi(_pos), BodyRadius, dir, out RaycastHit h, dist + Skin, Mask, QueryTriggerInteraction.Ignore) ||
                    (h.rigidbody != null && !h.rigidbody.isKinematic) || h.normal.y > 0.6f || Vector3.Dot(h.normal, axis) > 0.6f)
                {
                    _pos += step; break;                                     // nothing solid, a dynamic body or a floor: move freely
                }
                _pos += dir * Mathf.Max(0f, h.distance - Skin);             // square against the wall
                // Walls are handled with a flat normal so a slanted wall cannot launch the rider
                // upward. Ceilings keep their full normal.
                Vector3 n = h.normal.y < -0.5f ? h.normal : new Vector3(h.normal.x, 0f, h.normal.z).normalized;
                float into = -Vector3.Dot(_vel, n);
                if (into > 0f)
                {
                    // Hitting a wall (not a ceiling) faster than 11 m/s toward it bails. Above 3
                    // m/s it plays a bonk, at most once every 0.4 s.
                    if (h.normal.y >= -0.5f && into > SlamSpeed) { Log.Info($"Skateboard: bail (slammed a wall at {into:0.0} m/s)"); GetOff(me, true); return false; }
                    if (into > 3f && Time.time - _bonkAt > 0.4f) { _bonkAt = Time.time; Sfx(me, "bonk"); }
                    _vel += n * into;
                }
                // The rest of the step after reaching the wall is flattened against the wall for
                // the next sweep, which gives the slide.
                step = Vector3.ProjectOnPlane(step - dir * Mathf.Max(0f, h.distance - Skin), n);
            }
            Depenetrate();
            return true;
        }

        /// <summary>Push the rider out of any static solid the capsule overlaps.</summary>
        void Depenetrate()
        {
            // The probe matches the sweep: radius 0.25, height 1.7, centred 1.2 m up, so it spans
            // from 0.35 to 2.05 m along the up axis.
            if (_probe == null)
            {
                GameObject g = new GameObject("skater probe") { layer = 2 };
                g.transform.SetParent(transform, false);
                _probe = g.AddComponent<CapsuleCollider>(); _probe.isTrigger = true;
                _probe.radius = BodyRadius; _probe.height = 1.7f; _probe.direction = 1;
                _probe.enabled = false;
            }
            Vector3 axis = _grounded ? _normal : Vector3.up;
            Vector3 qc = _pos + axis * 1.2f;
            // The overlap query uses the same capsule ends as MoveSolid. ComputePenetration then
            // measures each overlap against the probe.
            int found = Physics.OverlapCapsuleNonAlloc(_pos + axis * 0.6f, _pos + axis * 1.55f, BodyRadius, _overlap, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Collider c = _overlap[i];
                if (c == null || (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic)) continue;
                // The probe is rotated from Y to the current up axis, so on a slope it leans with
                // the rider.
                if (!Physics.ComputePenetration(_probe, qc, Quaternion.FromToRotation(Vector3.up, axis),
                        c, c.transform.position, c.transform.rotation, out Vector3 rd, out float rdist)) continue;
                if (rd.y > 0.6f || Vector3.Dot(rd, axis) > 0.6f) continue;   // never push up onto things
                Vector3 push = rd * rdist;
                _pos += push; qc += push;
                float into = -Vector3.Dot(_vel, rd);
                if (into > 0f) _vel += rd * into;
            }
        }

        // ============================================================ solids and edges

        /// <summary>The oriented box of a box, mesh or capsule collider: centre, axes and half extents in world space.</summary>
        static bool LocalBox(Collider col, out Vector3 c, out Vector3[] ax, out float[] ext)
        {
            // Returns false for collider types other than box, mesh with a mesh, or capsule, and
            // that collider is skipped.
            c = Vector3.zero; ax = null; ext = null;
            Bounds b;
            if (col is BoxCollider bx) b = new Bounds(bx.center, bx.size);
            else if (col is MeshCollider mc && mc.sharedMesh != null) b = mc.sharedMesh.bounds;
            else if (col is CapsuleCollider cc)
            {
                // A capsule is boxed as 2 × radius on its two cross axes and its full height, but
                // no less than 2 × radius, along its direction axis.
                Vector3 size = Vector3.one * cc.radius * 2f; size[cc.direction] = Mathf.Max(cc.height, cc.radius * 2f);
                b = new Bounds(cc.center, size);
            }
            else return false;
            Transform t = col.transform;
            c = t.TransformPoint(b.center);
            ax = new[] { t.right, t.up, t.forward };
            Vector3 s = t.lossyScale;
            // Half extents use the absolute lossy scale, so mirrored objects still give positive
            // sizes. Rotation comes from the transform axes, so skew under non-uniform parents is
            // not modelled.
            ext = new[] { Mathf.Abs(b.extents.x * s.x), Mathf.Abs(b.extents.y * s.y), Mathf.Abs(b.extents.z * s.z) };
            return true;
        }

        /// <summary>True if there is no floor just past the edge, so stepping off it means a drop.</summary>
        static bool DropsOff(Vector3 edge, Vector3 outward)
        {
            // Casts down 0.25 m from a point 0.12 m past the edge and 5 cm up. No hit means the
            // surface ends there.
            Vector3 o = outward.normalized;
            return !Physics.Raycast(edge + o * 0.12f + Vector3.up * 0.05f, Vector3.down, out _, 0.25f, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Finds step edges around the feet by probing the ground in 16 directions, for surfaces
        /// that have no simple box to read.</summary>
        static void RayEdges(Vector3 feet, float maxAbove, List<Edge> list)
        {
            // Probes outward from the feet in 16 directions, 22.5 degrees apart, sampling the
            // ground height every 0.1 m out to 0.9 m.
            float from = feet.y + maxAbove + 0.4f;
            // H gives the height of the walkable surface (normal.y > 0.75) under a point, or
            // negative infinity where there is none. Missing ground then never counts as a surface
            // near the feet.
            float H(Vector3 v) => Physics.Raycast(new Vector3(v.x, from, v.z), Vector3.down, out RaycastHit h, maxAbove + 1.9f, Mask, QueryTriggerInteraction.Ignore) && h.normal.y > 0.75f ? h.point.y : float.NegativeInfinity;
            bool Top(float y) => y <= feet.y + maxAbove && y >= feet.y - 0.9f;
            for (int d = 0; d < 16; d++)
            {
                Vector3 dir = Quaternion.Euler(0f, d * 22.5f, 0f) * Vector3.forward;
                float prev = H(feet);
                for (float s = 0.1f; s <= 0.9f; s += 0.1f)
                {
                    float y = H(feet + dir * s);
                    // A height change over 0.2 m between samples is a step. The higher side must
                    // be within the grind height range of the feet, from 0.9 m below to maxAbove
                    // above.
                    bool up = Top(y) && y - prev > 0.2f, down = Top(prev) && prev - y > 0.2f;
                    if (!up && !down) { prev = y; continue; }
                    // bisect to the exact edge of the higher surface
                    float lo = up ? s - 0.1f : s, hi = up ? s : s - 0.1f;
                    float topY = up ? y : prev;
                    // Six halvings of the 0.1 m gap put the lip within 0.1 / 64 ≈ 1.6 mm.
                    for (int i = 0; i < 6; i++)
                    {
                        float m = (lo + hi) * 0.5f;
                        if (H(feet + dir * m) > topY - 0.1f) hi = m; else lo = m;
                    }
                    Vector3 e = feet + dir * hi;
                    e.y = topY;
                    Vector3 outward = up ? -dir : dir;
                    Vector3 t = Vector3.Cross(Vector3.up, outward);
                    float Reach(float sgn)
                    {
                        float reach = 0f;
                        // The lip is followed sideways in 0.1 m steps, up to 8 m each way. It
                        // stops where the top height changes by over 0.1 m or where the far side
                        // no longer drops.
                        for (float r = 0.1f; r <= 8f; r += 0.1f)
                        {
                            Vector3 p = e + t * (sgn * r);
                            if (Mathf.Abs(H(p - outward * 0.06f) - topY) > 0.1f || !DropsOff(p, outward)) break;
                            reach = r;
                        }
                        return reach;
                    }
                    // square the edge to the face just below it, where there is one
                    if (Physics.Raycast(e + outward * 0.2f - Vector3.up * 0.06f, -outward, out RaycastHit wr, 0.35f, Mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(wr.normal.y) < 0.3f)
                    {
                        Vector3 fix = new Vector3(wr.normal.x, 0f, wr.normal.z);
                        outward = fix.normalized;
                        t = Vector3.Cross(Vector3.up, outward);
                    }
                    // Edges shorter than 0.4 m in total are dropped, the same minimum TryGrind
                    // applies.
                    float a = Reach(-1f), b = Reach(1f);
                    if (a + b >= 0.4f) list.Add(new Edge { A = e - t * a, B = e + t * b });
                    // Only the first step found in each direction is used, so a direction never
                    // adds two edges.
                    break;
                }
            }
        }

        /// <summary>Every grindable edge near the feet: thin, long colliders count as metal rails, the lips
        /// of boxes at foot level count where they drop off, and the probed step edges are added last.</summary>
        static List<Edge> LevelEdges(Vector3 feet, float maxAbove)
        {
            // Scans static, non-trigger colliders within 1.2 m of a point 0.2 m above the feet,
            // reading each as an oriented box.
            List<Edge> list = new List<Edge>();
            int n = Physics.OverlapSphereNonAlloc(feet + Vector3.up * 0.2f, 1.2f, _near, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = _near[i];
                if (col == null || col.isTrigger || (col.attachedRigidbody != null && !col.attachedRigidbody.isKinematic)) continue;
                if (!LocalBox(col, out Vector3 c, out Vector3[] ax, out float[] ext)) continue;

                int[] by = { 0, 1, 2 };
                // Sorts the axis indices by half extent. by[0] is the thinnest axis and by[2] the
                // longest.
                System.Array.Sort(by, (k0, k1) => ext[k0].CompareTo(ext[k1]));     // thin axis first
                // A rail has its middle half extent under 0.12 m, its long half extent over 0.3 m,
                // and a long axis closer to level than vertical. A 2 m pipe of radius 0.03 gives
                // half extents 0.03, 0.03 and 1.0 and qualifies.
                if (ext[by[1]] < 0.12f && ext[by[2]] > 0.3f && Mathf.Abs(ax[by[2]].y) < 0.7f)
                {
                    // thin and long: a rail, possibly tilted, ground along its top
                    float side = Mathf.Abs(ax[by[0]].y) * ext[by[0]] + Mathf.Abs(ax[by[1]].y) * ext[by[1]];
                    // side is how far the rail's top surface rises above its centre, so the grind
                    // line runs along the top even when the rail is rolled.
                    list.Add(new Edge { A = c - ax[by[2]] * ext[by[2]] + Vector3.up * side, B = c + ax[by[2]] * ext[by[2]] + Vector3.up * side, Metal = true });
                    continue;
                }

                int up = -1;
                for (int k = 0; k < 3; k++) if (Mathf.Abs(ax[k].y) > 0.95f) up = k;
                // Boxes must have one axis within about 18 degrees of vertical, and no horizontal
                // half extent over 6 m, so floors and large slabs give no edges.
                if (up < 0 || ext[(up + 1) % 3] > 6f || ext[(up + 2) % 3] > 6f) continue;

                float top = c.y + ext[up];
                if (top - feet.y > maxAbove || feet.y - top > 0.9f) continue;     // only tops near foot level
                for (int s = 1; s <= 2; s++)
                {
                    // Covers all four top lips. With s = 1 the lip lies along one horizontal axis
                    // and runs along the other, and s = 2 swaps them, while side picks each end.
                    int along = (up + s) % 3, across = (up + 3 - s) % 3;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        Vector3 e = c + ax[along] * ext[along] * side + Vector3.up * ext[up];
                        if (!DropsOff(e, ax[along] * side)) continue;              // a step abutting the next flat
                        list.Add(new Edge { A = e - ax[across] * ext[across], B = e + ax[across] * ext[across] });
                    }
                }
            }
            // Ray-found step edges are added after the box edges. TryGrind keeps the nearest in
            // any case, so the order does not decide between them.
            RayEdges(feet, maxAbove, list);
            return list;
        }

        /// <summary>Grind the nearest rail or edge in reach of the feet.</summary>
        bool TryGrind(Ride r, Vector2 mv)
        {
            // Picks the candidate whose nearest point is horizontally closest to the feet, no
            // further than 0.6 m, and no more than 0.9 m below or maxAbove (0.15 m grounded, 0.2 m
            // airborne) above them.
            Vector3 feet = _pos;
            float maxAbove = _grounded ? 0.15f : 0.2f;
            // bd starts at the 0.6 m limit and shrinks to each better match's distance, so later
            // candidates must beat the best so far.
            bool found = false; Edge best = default; float bd = 0.6f, bs = 0f;
            void Consider(Edge edge)
            {
                Vector3 seg = edge.B - edge.A; float len = seg.magnitude;
                if (len < 0.4f) return;
                // Projects the feet onto the segment and clamps, so past an end the nearest point
                // is the end itself.
                float s = Mathf.Clamp(Vector3.Dot(feet - edge.A, seg / len), 0f, len);
                Vector3 near = edge.A + seg / len * s;
                float hv = near.y - feet.y;
                float vd = new Vector2(near.x - feet.x, near.z - feet.z).magnitude;
                // Only candidates closer than the current best pass, so equally close edges keep
                // the first one found.
                if (hv < -0.9f || hv > maxAbove || vd > bd) return;
                found = true; bd = vd; best = edge; bs = s;
            }
            // SkateRail objects are considered first; one with a MeshRenderer counts as metal.
            foreach (SkateRail rail in SkateRail.All)
                if (rail != null) Consider(new Edge { A = rail.A, B = rail.B, Metal = rail.GetComponent<MeshRenderer>() != null });
            foreach (Edge e in LevelEdges(feet, maxAbove)) Consider(e);
            if (!found) return false;

            _onRail = true; _railLen = (best.B - best.A).magnitude;
            Vector3 unit = (best.B - best.A) / _railLen;
            // grind the way you're already heading along it
            if (Vector3.Dot(unit, _heading) < 0f) { _railDir = -unit; _railStart = best.B; _railS = _railLen - bs; }
            else { _railDir = unit; _railStart = best.A; _railS = bs; }
            // At least 3.5 m/s onto the rail, and more if the rider was moving faster.
            _speed = Mathf.Max(_vel.magnitude, 3.5f);
            // Meeting the rail more than 50 degrees across the heading gives a boardslide instead
            // of the stick-picked grind.
            bool slide = Vector3.Angle(new Vector3(_heading.x, 0f, _heading.z), new Vector3(_railDir.x, 0f, _railDir.z)) > 50f;
            _move = Move.Grind; _crouchInGrind = OllieHeld(); _grounded = false; _firstBtn = Btn.None; StartBalance();
            string clip = slide ? "grind_boardslide" : GrindClip(mv);
            // Grind clips start at half length, the balanced middle when the clip is a range.
            Play(r, clip, ClipLength(clip) * 0.5f);
            r.Grinding = true;
            SetLoop(r, best.Metal ? "grind_rail" : "grind_wood");
            Log.Info($"Skateboard: grind ({r.Clip}, {_railLen:0.0} m)");
            return true;
        }

        /// <summary>
        /// While riding, the head parts normally hidden from the owner are shown. Their earlier
        /// renderer states are kept so they can be put back.
        /// </summary>
        bool _headShown;
        const int HeadMask = 1 << 29;
        readonly List<(Renderer, bool, ShadowCastingMode)> _headParts = new List<(Renderer, bool, ShadowCastingMode)>();
        readonly List<GameObject> _headOff = new List<GameObject>();

        /// <summary>The chase camera sees your own head: while riding, show the parts normally hidden from
        /// your own view (with shadows), and restore them afterwards.</summary>
        void ShowOwnHead(Player me, bool show)
        {
            // Acts only when the wanted state changes. A null player just clears the flag, so the
            // next ride shows the head again.
            if (show == _headShown || me == null) { if (me == null) _headShown = false; return; }
            _headShown = show;
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (show)
            {
                _headParts.Clear(); _headOff.Clear();
                foreach (ObjectToggler toggler in me.GetComponentsInChildren<ObjectToggler>(true))
                {
                    // Only togglers with the default hide condition are touched. Inactive ones are
                    // switched on and remembered so they can be switched off again.
                    if (toggler.hideWhen != default(ObjectToggler.HideWhen)) continue;
                    if (!toggler.gameObject.activeSelf) { _headOff.Add(toggler.gameObject); toggler.gameObject.SetActive(true); }
                    foreach (Renderer rd in toggler.GetComponentsInChildren<Renderer>(true))
                    {
                        _headParts.Add((rd, rd.enabled, rd.shadowCastingMode));
                        rd.enabled = true; rd.shadowCastingMode = ShadowCastingMode.On;
                    }
                }
                // The camera's culling mask is saved and then widened with HeadMask, and the saved
                // mask is restored when the head is hidden again.
                if (cam != null) { _maskBefore = cam.cullingMask; cam.cullingMask |= HeadMask; }
            }
            else
            {
                foreach ((Renderer rd, bool enabled, ShadowCastingMode mode) in _headParts)
                    if (rd != null) { rd.enabled = enabled; rd.shadowCastingMode = mode; }
                foreach (GameObject g in _headOff)
                    if (g != null) g.SetActive(false);
                _headParts.Clear(); _headOff.Clear();
                if (cam != null) cam.cullingMask = _maskBefore;
            }
        }
        int _maskBefore;

        void Ollie(Player me, Ride r, float strength, string clip)
        {
            // Pops along the ground normal, so a board on a ramp leaves it at an angle. _airLock
            // stops the ground snap from catching it again in the first 0.15 s.
            _move = Move.Air; _airTime = 0f; _airLock = 0.15f;
            // The pop adds to the current velocity. With strength 1.25 it adds 4.3 × 1.25 ≈ 5.4
            // m/s.
            _vel += (_grounded ? _normal : Vector3.up) * (OlliePop * strength);
            _grounded = false;
            // Remembered so FlipClip picks the nflip_ clips in this air.
            _nollieAir = clip == "nollie";
            Play(r, SkateData.Instance.Clips.ContainsKey(clip) ? clip : "ollie");
            Sfx(me, "ollie");
        }

        void Land(Player me, Ride r)
        {
            // landing before a flip has finished its spin, still grabbing, or mid body flip is a bail
            bool muffed = IsFlip(r.Clip) && SkateData.Instance.Clips.TryGetValue(r.Clip, out SkateData.Clip fc) && r.T < fc.Length * 0.8f;
            // Bails when a flip has shown less than 80% of its clip, so a 0.8 s flip needs T ≥
            // 0.64. It also bails when grab is still the Move or a body flip is short of 300
            // degrees.
            if (muffed || _move == Move.Grab || (_bodyFlipping && _bodyAngle < 300f))
            {
                Log.Info($"Skateboard: bail ({(muffed ? "landed mid-flip" : _move == Move.Grab ? "landed still grabbing" : "landed mid body flip")})");
                _bodyFlipping = false;
                GetOff(me, true);
                return;
            }
            _bodyFlipping = false;
            r.Body = Quaternion.identity;

            Vector3 along = Vector3.ProjectOnPlane(_vel, _normal);
            // Landing with the travel more than slightly opposite the heading turns the heading
            // round instead of stopping the board.
            if (Vector3.Dot(along, _heading) < -0.5f) _heading = -_heading;     // landed switch
            // Speed is what remains of the velocity along the ground. Holding ollie through the
            // landing goes straight back to crouch.
            _speed = along.magnitude; _move = OllieHeld() ? Move.Crouch : Move.Ride;
            _nollieAir = false;
            _landedAt = Time.time;
            // Airtime over 0.6 s gives the crouched landing.
            Play(r, _airTime > 0.6f ? "land_crouched" : "land");
            _settle = true;
            Sfx(me, "land");
        }

        void Revert(Player me, Ride r)
        {
            // Turns the heading right round while speed is unchanged; the next physics step rolls
            // on in the new direction.
            _heading = -_heading;       // spin around on the spot
            _landedAt = -9f;
            Play(r, UnityEngine.Random.value < 0.5f ? "revert_fs" : "revert_bs");
            _settle = true;
            Sfx(me, "revert");
        }

        // ============================================================ visuals

        void LateUpdate()
        {
            // Draws every rider. Remote riders ease toward their network pose, the local rider
            // interpolates its physics steps, and all of them are posed, timed and given roll
            // sound here.
            if (SkateData.Instance == null) return;
            // Players who have left are only collected inside the loop, because ending a ride
            // removes it from the dictionary being looped over.
            List<int> ended = new List<int>();

            foreach (KeyValuePair<int, Ride> kv in _rides)
            {
                Ride r = kv.Value;
                if (r.Player == null) { ended.Add(kv.Key); continue; }

                if (r.Player != Player.localPlayer)
                {
                    // Eases about 18% of the gap per frame at 60 fps (1 - e^(-12/60)), the same at
                    // any frame rate.
                    r.Pos = Vector3.Lerp(r.Pos, r.NetPos, 1f - Mathf.Exp(-12f * Time.deltaTime));
                    r.Rot = Quaternion.Slerp(r.Rot, r.NetRot, 1f - Mathf.Exp(-12f * Time.deltaTime));
                }
                else
                {
                    // How far the frame is past the last fixed step. For example, 0.01 s after it
                    // with a 0.02 s fixed step gives 0.5, halfway between the two stored poses.
                    float a = Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime);  // smooth shown pose between physics steps
                    r.Pos = Vector3.Lerp(_drawPrevPos, _drawPos, a);
                    r.Rot = Quaternion.Slerp(_drawPrevRot, _drawRot, a);
                    // A range clip is scrubbed by balance: _bal -1 maps to time 0, 0 to half the
                    // length, and +1 to the full length, eased at rate 15.
                    if (IsRange(r.Clip)) r.T = Mathf.Lerp(r.T, (Mathf.Clamp(_bal, -1f, 1f) + 1f) * 0.5f * ClipLength(r.Clip), 1f - Mathf.Exp(-15f * Time.deltaTime));
                }
                // Everything else moves forward at the clip's rate. The previous clip keeps
                // running too, so the fade-out does not freeze.
                if (!IsRange(r.Clip)) r.T += Time.deltaTime * r.Rate;       // a range is a position, not a stream you play through
                r.PrevT += Time.deltaTime * r.PrevRate;
                // With FadeTime 0.15 the fade completes in about nine frames at 60 fps.
                if (r.Fade < 1f) r.Fade = Mathf.Min(1f, r.Fade + Time.deltaTime / r.FadeTime);

                PlaceBody(r);

                // The roll volume targets 0.8 while grinding, otherwise 0.7 × speed/6 on the
                // ground (full at 6 m/s), and silence in the air. It moves 3 volume units a
                // second, so a new loop fades in from SetLoop's 0.
                float target = r.Grinding ? 0.8f : r.Grounded ? Mathf.Clamp01(r.Speed / 6f) * 0.7f : 0f;
                r.Roll.volume = Mathf.MoveTowards(r.Roll.volume, target, Time.deltaTime * 3f);
                r.Roll.pitch = r.Grinding ? 1.0f : Mathf.Lerp(0.8f, 1.25f, Mathf.Clamp01(r.Speed / 9f));
            }
            // Ended with zero velocity because nothing is known about how a departed player was
            // moving.
            foreach (int k in ended) EndRide(k, Vector3.zero);
        }

        /// <summary>Pose the player's body from the current clip, cross-faded with the previous one, and set
        /// the board along the pose's board joints.</summary>
        static void PlaceBody(Ride r)
        {
            // Falls back to idle when the current clip is missing, and does nothing if idle is
            // missing too.
            Player p = r.Player;
            SkateData data = SkateData.Instance;
            if (!data.Clips.TryGetValue(r.Clip, out SkateData.Clip cur) && !data.Clips.TryGetValue("idle", out cur)) return;
            // board comes back as the board's up direction in pose space, which is why it is
            // blended with Slerp below and used as the up vector later.
            cur.Sample(r.T, r.Loop, r.Joints, out Vector3 board);
            Vector3[] a = r.Joints;
            // cross-fade from the previous clip's pose
            if (r.Fade < 1f && r.PrevClip != null && data.Clips.TryGetValue(r.PrevClip, out SkateData.Clip pc))
            {
                pc.Sample(r.PrevT, r.PrevLoop, r.PrevJoints, out Vector3 pb);
                // SmoothStep eases the linear Fade, so each blend starts and ends gently.
                float t = Mathf.SmoothStep(0f, 1f, r.Fade);
                for (int j = 0; j < a.Length; j++) a[j] = Vector3.Lerp(r.PrevJoints[j], a[j], t);
                board = Vector3.Slerp(pb, board, t);
            }
            // body flip: turn the whole pose about the hips
            if (r.Body != Quaternion.identity)
            {
                Vector3 root = new Vector3(0f, 0.9f, 0f);
                // The whole pose, board points included, turns about a point 0.9 m up in pose
                // space, and the board's up turns with it.
                for (int j = 0; j < a.Length; j++) a[j] = root + r.Body * (a[j] - root);
                board = r.Body * board;
            }
            Quaternion rot = r.Rot;
            BodyPose.Place(p, a, r.Pos, rot);
            // the board points from tail to nose and sits just under its root joint
            if (r.Board != null)
            {
                // Pose points are local to the rider. Multiplying by the rider's rotation puts
                // them in world space, and the tail-to-nose direction is made perpendicular to the
                // board's up so LookRotation gets a proper frame.
                Vector3 axis = a[BoardNose] - a[BoardTail];
                Vector3 stand = rot * (axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.forward);
                Vector3 up = rot * board;
                r.Board.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(stand, up).normalized, up);
                // The deck sits 0.095 m below the root joint along its up, so the wheels meet the
                // ground.
                r.Board.transform.position = r.Pos + rot * a[BoardRoot] - up * 0.095f;
            }
        }

        /// <summary>Third-person chase camera while riding, blending back to the game's own camera afterwards.</summary>
        public void Camera(Transform cam)
        {
            // Called after the game's camera each frame through the ThirdPerson patch. _camBlend
            // moves 3 per second, so taking over or handing back takes a third of a second.
            Player me = Player.localPlayer;
            bool on = me != null && _rides.ContainsKey(Actor(me));
            ShowOwnHead(me, on);
            _camBlend = Mathf.MoveTowards(_camBlend, on ? 1f : 0f, Time.deltaTime * 3f);
            // While the blend is still above zero after leaving the board, the view keeps blending
            // back, aimed above the hips. Clearing _camPos makes the next ride snap instead of
            // sweeping in.
            if (_camBlend <= 0f || me == null) { _camPos = Vector3.zero; return; }

            // look at a point above the board (above the hips once off it)
            Vector3 target = (on ? _rides[Actor(me)].Pos : me.refs.ragdoll.GetBodypart(BodypartType.Hip).rig.position - Vector3.up) + Vector3.up * 1.2f;

            // trail behind the heading (or the rail); in the air, follow the actual travel
            if (on)
            {
                Vector3 desired = _move == Move.Grind ? _railDir : _heading;
                Vector3 vel = new Vector3(_vel.x, 0f, _vel.z);
                // In the air at over 1 m/s the camera follows the travel, so spins do not swing
                // the view.
                if (!_grounded && _move != Move.Grind && vel.magnitude > 1f) desired = vel;
                desired.y = 0f;
                if (desired.sqrMagnitude > 0.01f)
                {
                    if (_camDir.sqrMagnitude < 0.01f) _camDir = desired.normalized;
                    // The trailing direction eases at rate 4, slower than the position.
                    _camDir = Vector3.Slerp(_camDir, desired.normalized, 1f - Mathf.Exp(-4f * Time.deltaTime));
                }
            }

            Vector3 dir = _camDir; dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            // The camera sits 2.6 m behind and 0.75 m above the point 1.2 m over the board.
            Vector3 want = target - dir * 2.6f + Vector3.up * 0.75f;

            // keep walls between you and the lens
            if (Physics.Linecast(target, want, out RaycastHit hit, Mask, QueryTriggerInteraction.Ignore))
                want = hit.point + (target - want).normalized * 0.25f;
            // When a wall blocks the view, the camera is placed 0.25 m in front of it, toward the
            // target. A zero _camPos means a fresh start and is jumped to directly.
            if (_camPos == Vector3.zero) _camPos = want;
            else
            {
                // Horizontal movement follows fast (rate 14) and height slowly (rate 6), so bumps
                // and ollies do not jerk the view.
                Vector3 flat = Vector3.Lerp(new Vector3(_camPos.x, 0f, _camPos.z), new Vector3(want.x, 0f, want.z), 1f - Mathf.Exp(-14f * Time.deltaTime));
                _camPos = new Vector3(flat.x, Mathf.Lerp(_camPos.y, want.y, 1f - Mathf.Exp(-6f * Time.deltaTime)), flat.z);
            }

            // The final camera is a blend of the game's own pose and the chase pose, weighted by
            // _camBlend.
            cam.position = Vector3.Lerp(cam.position, _camPos, _camBlend);
            cam.rotation = Quaternion.Slerp(cam.rotation, Quaternion.LookRotation(target - _camPos), _camBlend);
        }

        // ============================================================ shared state

        static void Send(byte code, object[] data, bool reliable)
        {
            // Outside a room nothing is sent, which makes offline riding work.
            if (!PhotonNetwork.InRoom) return;
            // ReceiverGroup.Others leaves the sender out, so each client applies only other
            // players' events.
            PhotonNetwork.RaiseEvent(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        /// <summary>
        /// Takes in state and sound events from others, ignores every other event code, and needs
        /// SkateData loaded to build boards.
        /// </summary>
        public void OnEvent(EventData ev)
        {
            if (ev.Code != _evState && ev.Code != _evSfx) return;
            object[] data = ev.CustomData as object[];
            if (data == null || SkateData.Instance == null) return;
            // The actor is found among the current players. An event from an actor without a
            // player object is dropped.
            int actor = (int)data[0];
            Player p = PlayerHandler.instance?.players?.FirstOrDefault(x => x != null && x.refs.view.OwnerActorNr == actor);
            // Discards packets about the local player so the local pose stays as computed here.
            if (p == null || p == Player.localPlayer) return;    // our own pose is authoritative, never stomp it

            if (ev.Code == _evSfx)
            {
                if (_rides.TryGetValue(actor, out Ride rs) && SkateData.Instance.Sounds.TryGetValue((string)data[1], out AudioClip c))
                    rs.Sfx.PlayOneShot(c);
                return;
            }
            // A false riding flag ends the ride and gives back the player's physics and animator.
            if (!(bool)data[1]) { EndRide(actor, Vector3.zero); return; }

            bool fresh = !_rides.ContainsKey(actor);
            Ride r = StartRide(p);
            string clip = (string)data[2]; float t = (float)data[3];
            // A new clip starts at the sender's time. For the same clip, range clips always take
            // the sent time, and others take it only when they have drifted more than 0.25 s,
            // which avoids jitter.
            if (clip != r.Clip) Play(r, clip, t); else if (IsRange(clip) || Mathf.Abs(r.T - t) > 0.25f) r.T = t;
            r.NetPos = (Vector3)data[4]; r.NetRot = (Quaternion)data[5];
            if (fresh)
            {
                // snap instead of easing up from zero, or we watch them slide in from the origin
                r.Pos = r.NetPos; r.Rot = r.NetRot;
                // The first packet for a rider turns their ragdoll kinematic, as GetOn does
                // locally, so PlaceBody can pose them.
                foreach (Rigidbody rb in p.refs.ragdoll.rigList) if (rb != null) rb.isKinematic = true;
            }
            r.Speed = Mathf.Abs((float)data[6]); r.Grounded = (bool)data[7];
            // The body rotation is optional because the mount message has only nine fields.
            r.Body = data.Length > 9 ? (Quaternion)data[9] : Quaternion.identity;
            bool grinding = (bool)data[8];
            // The loop changes only when the grinding flag changes. Remote grinds always use the
            // rail sound, since the packet does not say whether the edge is metal.
            if (grinding != r.Grinding) { r.Grinding = grinding; SetLoop(r, grinding ? "grind_rail" : "roll"); }
        }

        // ============================================================ local feel

        [HarmonyPatch(typeof(Player), "HasLockedMovement")]
        static class LockMovement
        {
            /// <summary>
            /// Reports the local player's movement as locked while riding, so the game's walking
            /// does not move the body that PlaceBody poses.
            /// </summary>
            static void Postfix(Player __instance, ref bool __result)
            {
                if (!__result && __instance == Player.localPlayer && Skater.LocalRiding) __result = true;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TryJump")]
        static class NoJump
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the game's own jump, so it runs only when
            /// the local player is not riding.
            /// </summary>
            static bool Prefix() => !Skater.LocalRiding;     // no jumping while riding
        }

        [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
        static class ThirdPerson
        {
            /// <summary>
            /// Runs after the game's camera update, so the chase camera has the last word on the
            /// transform each frame.
            /// </summary>
            static void Postfix(MainCameraMovement __instance) => Skater.Instance?.Camera(__instance.transform);
        }

        [HarmonyPatch(typeof(Player), "RPCA_TakeDamageAndAddForce")]
        static class HitKnocksOff
        {
            /// <summary>
            /// Damage above 0.01 to the local rider bails them with a ragdoll fall. Tiny or zero
            /// hits are ignored.
            /// </summary>
            static void Postfix(Player __instance, float damage)
            {
                if (damage <= 0.01f || __instance != Player.localPlayer || !Skater.LocalRiding) return;
                Log.Info($"Skateboard: bail (took {damage:0.#} damage)");
                Skater.Instance.GetOff(__instance, true);        // getting hit knocks you clean off
            }
        }
    }
}
