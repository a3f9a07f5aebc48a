/*
 * Runs a networked monster's per-frame behaviour: the master client thinks and drives it, while
 * other clients ease toward positions and states received over Photon. Every state change goes
 * through SetState, which stores the previous state, resets the state timer and runs OnStateEnter
 * with _thinking cleared, so entry sounds stay local on each client. Boss monsters branch off to
 * BossStateEnter for their cues and claw aim, and BossExtras handles their timed follow-ups, claw,
 * glow and flame each frame. Create assembles the GameObject, body, collider and audio sources.
 * PlayOnce, PlayLoop and Loud carry all sound, skipping hidden monsters and caching boosted clips.
 */
using UnityEngine;
using Photon.Pun;

namespace CWRepoMonsters
{
    public partial class Monster : MonoBehaviour
    {
        /// <summary>
        /// Called from OnStateEnter with the new and previous state in place of the ordinary state
        /// sounds, so poses, ragdoll and the shared switch there never run for bosses.
        /// </summary>
        void BossStateEnter(MState s, MState was)
        {
            // Hidden ones never touch their audio or body.
            if (Hidden)
            {
                // This runs on every state entry while Hidden, and the return below skips the
                // flame cutoff and every cue in the switch.
                ShowBoss(false);
                // Woken out of sleep.
                if (s == MState.Posture && was == MState.Sleep) PlayWake();
                return;
            }
            // _bShown makes ShowBoss(true) run once when a hidden spell ends; BossExtras reads the
            // same flag to stay silent.
            if (!_bShown) ShowBoss(true);

            // Flame always ends with a cutoff once the second one leaves Spool or the swing.
            if ((was == MState.Spool || was == MState.Kill) && IsSecond && s != MState.Spool)
            {
                // Clearing the clip matters because PlayLoop returns early when the requested clip
                // is already assigned, so without it a later flame loop could not restart.
                if (_loop.clip == Def.Sound("flame_loop") || _loop.isPlaying) { _loop.Stop(); _loop.clip = null; }
                BossSfx("flame_stop");
            }

            switch (s)
            {
                case MState.Notice:
                    // Both branches only set times; BossExtras fires the roar or the landing on
                    // the first frame after Time.time passes them.
                    if (was == MState.Posture && !IsSecond) // spawn: blast and shake, then the voice
                    {
                        BossSfx("spawn_here");
                        BossFx.Explosion(transform.position);
                        BossFx.Shake(transform.position, S("blast_shake", 16f), 1.2f, 45f);
                        // With 1.6 from S, a spawn at t=10 sets _bVoiceAt to 11.6, and the roar
                        // plays on the first BossExtras frame after that.
                        _bVoiceAt = Time.time + S("roar_at", 1.6f);
                    }
                    else if (was == MState.Posture) // posture: unveil
                    {
                        BossSfx("intro");
                        BossSfx("alarm", 0.7f);
                        _bLandAt = Time.time + S("land_at", 0.3f);
                    }
                    break;
                case MState.Kill:
                    // For the second one the flame loop started here is stopped by the cutoff
                    // block above once it leaves Kill for anything but Spool.
                    if (IsSecond) { BossSfx("flame_start"); PlayLoop("flame_loop"); }
                    else
                    {
                        BossSfx("swing");
                        // Random.value is drawn separately on each client, since every client
                        // enters the state itself, so the voice line can differ between them.
                        if (Random.value < 0.5f) BossSfx("attack_vox", 0.9f);
                    }
                    break;
                case MState.Attack:
                    BossSfx("swing");
                    if (IsSecond) { BossSfx("melee", 0.8f); }
                    else if (Random.value < 0.5f) BossSfx("attack_vox", 0.9f);
                    break;
                case MState.Pickup: BossSfx("servo", 0.7f); break;
                case MState.Windup: BossSfx("flame_start"); break;
                case MState.Spool: PlayLoop("flame_loop"); break;
                case MState.Call:
                    BossSfx("claw_fire");
                    // Pin the path down here so every client agrees on where the claw flies, and keep
                    // the end point from whoever it is reaching for.
                    var wrist = Body.Slot("wrist_l");
                    // Without a wrist slot the claw starts at 0.6 of the body height above the
                    // root.
                    _bClawFrom = wrist != null ? wrist.position : transform.position + Vector3.up * Def.Height * 0.6f;
                    // If TargetActor is not among Target.All(), the claw aims 10 units straight
                    // ahead; the distance along _bClawDir is capped later in BossExtras.
                    Vector3 at = _bClawFrom + transform.forward * 10f;
                    // When several entries share the actor id, the last one in the loop wins.
                    foreach (var t in Target.All()) if (t.ActorId == TargetActor) at = t.Center;
                    _bClawDir = (at - _bClawFrom).normalized;
                    break;
                case MState.Latched: BossSfx("claw_grab"); break;
                case MState.Recover:
                    // Only the second variant retracts, and only after the claw or the flame
                    // swing.
                    if (IsSecond && (was == MState.Call || was == MState.Latched || was == MState.Kill)) BossSfx("claw_retract");
                    break;
                case MState.Dazed:
                    BossSfx("break");
                    BossSfx("pain");
                    break;
                case MState.Flee:
                    if (!IsSecond) BossSfx("laugh");
                    break;
            }
        }

        // The boss extras on top of the base state handling: landing, voice, chatter, claw, glow and flame.
        void BossExtras(float dt)
        {
            // Hidden ones stay silent.
            if (!_bShown) return;
            float now = Time.time;
            // Zero means nothing is pending; resetting it to 0 makes the landing sound and shake
            // fire once.
            if (_bLandAt > 0f && now > _bLandAt) { _bLandAt = 0f; BossSfx("land"); BossFx.Shake(transform.position, S("land_shake", 15f), 1f, 45f); }
            if (_bVoiceAt > 0f && now > _bVoiceAt)
            {
                _bVoiceAt = 0f;
                // The first variant gets a boosted roar through Loud; for the second, roar stays
                // null and nothing plays.
                var roar = IsSecond ? null : Loud(Def.Sound("arrives"), S("roar_gain", 1f));
                if (roar != null) _oneShot.PlayOneShot(roar);
            }
            // _bChatter holds a time: chatter at now=20 with a roll of 8 sets the next at 28, and
            // it only plays in Chase or Flee.
            if (now > _bChatter && (State == MState.Chase || State == MState.Flee))
            {
                _bChatter = now + Random.Range(6f, 12f);
                BossSfx(Random.value < 0.6f ? "idle" : IsSecond ? "servo" : "gear", 0.85f);
            }
            // The claw, glow and flame handling below applies only to the second variant.
            if (!IsSecond) return;

            var claw = Body.Slot("claw");
            var wrist = Body.Slot("wrist_l");
            if (claw != null)
            {
                Vector3? to = null;
                // The claw moves out at claw_speed units per second up to claw_range plus 3: with
                // 26 and 25 it is 13 units out after 0.5 s and holds at 28 from about 1.08 s.
                if (State == MState.Call) to = _bClawFrom + _bClawDir * Mathf.Min(_stateTime * S("claw_speed", 26f), StatAt("claw_range", 1, 25f) + 3f);
                else if (State == MState.Latched) foreach (var t in Target.All()) if (t.ActorId == TargetActor) to = t.Center;
                // Because _bClawLast is overwritten each frame, each step of this lerp starts from
                // the previous frame's point, so the claw closes on the wrist faster than a
                // straight lerp; after 0.35 s this code no longer moves it.
                if (State == MState.Recover && (_lastState == MState.Call || _lastState == MState.Latched) && _stateTime < 0.35f && wrist != null)
                    to = Vector3.Lerp(_bClawLast, wrist.position, _stateTime / 0.35f);
                if (to.HasValue) { claw.position = to.Value; _bClawLast = to.Value; }
            }
            // Glow pulses between 1.3 and 3.7, at 7 radians per second, about once every 0.9 s.
            if (_bGlow != null) _bGlow.intensity = 2.5f + Mathf.Sin(now * 7f) * 1.2f;
            // Fire wraps her only through Spool and the swing.
            if (_bFlame != null)
            {
                // Play and Stop are called only when the wanted state differs from isEmitting, so
                // the effect is not restarted every frame.
                bool flaming = State == MState.Spool || State == MState.Kill;
                if (flaming && !_bFlame.isEmitting) _bFlame.Play();
                else if (!flaming && _bFlame.isEmitting) _bFlame.Stop();
            }
        }

        // The second one's weak spot: the glow ball, open while the claw is out or the flame swing runs.
        public bool ClawWeakSpot(out Vector3 at, out float radius)
        {
            // radius is filled even when the method returns false, and at stays zero then, so
            // callers must check the return value.
            at = default;
            radius = S("weak_radius", 0.5f);
            if (!IsSecond || _bGlowBall == null || (State != MState.Call && State != MState.Latched && State != MState.Kill)) return false;
            at = _bGlowBall.position;
            return true;
        }

        // Runs off instead of doing what it was about to do: walks away and despawns out of sight.
        // One-way by design, there is no state to re-enter it from.
        public void StartRunaway(string why)
        {
            // Only coilheads run away; a second call is ignored because nothing here resets
            // _coilLeaving.
            if (Def.Behaviour != "coilhead" || _coilLeaving) return;
            _coilLeaving = true;
            _target = null; TargetActor = -1;
            // With _fleeRepick at 3, ThinkCoil picks a fresh flee point every 3 s or when it gets
            // within 1.5 m of the current one.
            _fleePoint = PickFleePoint(); _fleeRepick = 3f; _path.Clear();
            Log.Info($"{Def.Name} #{NetId} runs away ({why})");
        }

        // With kill_window set it gets bored on its own instead of just walking off.
        void ThinkCoil(float dt)
        {
            // A negative _coilBorn means unstamped; the first think sets it. With KillWindow 600
            // the runaway fires after 600 s and logs "no kill in 10 min".
            if (_coilBorn < 0f) _coilBorn = Time.time;
            if (!_coilLeaving && Def.KillWindow > 0f && Time.time - _coilBorn > Def.KillWindow)
                StartRunaway($"no kill in {Def.KillWindow / 60f:F0} min");
            // A timer is a last resort, not the whole behaviour: the kill has to actually stick.
            if (_victim != null)
            {
                // A hit counts as a kill only if the victim turns invalid before
                // _victimCheckUntil, 3 s after the hit; after that it is forgotten.
                if (!_victim.Valid) { if (Def.LeaveAfterKill) StartRunaway($"killed {_victim.Name}"); _victim = null; }
                else if (Time.time > _victimCheckUntil) _victim = null;
            }

            // Computed once per think and shared by every branch below.
            bool watched = CoilWatched();

            // Attack is left out so a committed swing finishes through the Attack branch, which
            // then hands over to Flee.
            if (_coilLeaving && State != MState.Attack)
            {
                if (watched) { if (State != MState.Frozen) SetState(MState.Frozen); return; }
                if (State != MState.Flee) SetState(MState.Flee);
                // Needs at least 0.5 s in Flee, and entering Frozen then Flee again restarts that
                // count; CoilSeenByAnyone checks line of sight only, with no view angle.
                if (_stateTime > 0.5f && !CoilSeenByAnyone())
                {
                    Log.Info($"{Def.Name} #{NetId} is out of sight: despawns");
                    MonsterNet.Instance.MasterDespawn(NetId);
                    return;
                }
                _fleeRepick -= dt;
                // Flat makes this a horizontal distance, so height differences do not stop it from
                // reaching the point.
                if (_fleeRepick <= 0f || Vector3.Distance(Flat(transform.position), Flat(_fleePoint)) < 1.5f)
                { _fleeRepick = 3f; _fleePoint = PickFleePoint(); }
                MoveTowards(_fleePoint, Def.ChaseSpeed, dt);
                StickToGround();
                return;
            }

            if (State == MState.Recover)
            {
                // Recover lasts CooldownTime; zeroing _movedFor restarts the MoveLimit count for
                // the next chase.
                if (_stateTime > Def.CooldownTime)
                {
                    _movedFor = 0f;
                    SetState(MState.Roam);
                }
                StickToGround();
                return;
            }

            if (State == MState.Attack)
            {
                // The swing is committed, but only for a moment.
                if (watched) { SetState(MState.Frozen); return; }
                // After 0.3 s in Attack it returns to the chase, or to Flee if a runaway started
                // meanwhile.
                if (_stateTime > 0.3f) SetState(_coilLeaving ? MState.Flee : MState.Chase);
                return;
            }

            // Anyone looking freezes it whatever it was doing.
            if (watched) { if (State != MState.Frozen) SetState(MState.Frozen); return; }

            // Looks for someone new whenever the target is gone or hidden, so FindSeen can switch
            // it to a different player.
            if (!ValidTarget() || !CanSee(_target))
            {
                var sight = FindSeen();
                if (sight != null) Acquire(sight);
            }

            if (ValidTarget())
            {
                if (State != MState.Chase) SetState(MState.Chase);
                MoveTowards(_target.Ground, Def.ChaseSpeed, dt);
                _movedFor += dt;
                // Hits are gated by _nextCoilHit: with Cooldown 2, a hit at t=5 allows the next
                // only after t=7; reach adds the body radius to AttackRange.
                if (InReach(_target, Def.AttackRange + Def.Radius) && Time.time > _nextCoilHit)
                {
                    _nextCoilHit = Time.time + Def.Cooldown;
                    Hit(_target, (_target.Center - transform.position).normalized);
                    _victim = _target;
                    _victimCheckUntil = Time.time + 3f;
                    SetState(MState.Attack);
                    return;
                }
                else if (!CanSee(_target))
                {
                    _lostSight += dt;
                    // _lostSight only grows while the target is out of sight and is reset whenever
                    // it is seen again.
                    if (_lostSight > _giveUpAfter) { _target = null; TargetActor = -1; SetState(MState.Roam); }
                }
                else _lostSight = 0f;
            }
            else
            {
                if (State != MState.Roam) SetState(MState.Roam);
                Roam(dt);
            }

            // The forced break after moving for too long.
            if (_movedFor > Def.MoveLimit)
            {
                // _movedFor only grows in chase frames, so this break comes after MoveLimit
                // seconds of chasing; the next think takes the Recover branch.
                Log.Info($"{Def.Name} #{NetId} winds down after {_movedFor:F0}s of moving");
                SetState(MState.Recover);
            }
            StickToGround();
        }

        // Whether anyone has line of sight to this thing, used to tell it to go rather than hang around.
        bool CoilSeenByAnyone()
        {
            // Two test points at half and 0.9 of the body height: with Height 2, 1 and 1.8 above
            // the root.
            Vector3 mid = transform.position + Vector3.up * Def.Height * 0.5f;
            Vector3 head = transform.position + Vector3.up * Def.Height * 0.9f;
            foreach (var target in Target.All())
            {
                if (target.Player == null || !target.Valid) continue;
                Vector3 eye = target.Player.HeadPosition();
                foreach (var p in new[] { mid, head })
                {
                    // Any player within 80 m with a clear line counts, whichever way they face,
                    // unlike CoilWatched with its 60 m and view angle.
                    if (Vector3.Distance(eye, p) >= 80f) continue;
                    // Linecast returns true when terrain blocks the line, so false means a clear
                    // view.
                    if (!Physics.Linecast(eye, p, SightMask, QueryTriggerInteraction.Ignore))
                        return true;
                }
            }
            return false;
        }

        // Whether anyone is looking at it: in range, inside the look angle and with a clear line of sight
        // to its middle or its head.
        bool CoilWatched()
        {
            Vector3 mid = transform.position + Vector3.up * Def.Height * 0.5f;
            Vector3 head = transform.position + Vector3.up * Def.Height * 0.9f;
            foreach (var target in Target.All())
            {
                if (target.Player == null || !target.Valid) continue;
                Vector3 eye = target.Player.HeadPosition();
                foreach (var p in new[] { mid, head })
                {
                    Vector3 to = p - eye;
                    if (to.magnitude > 60f) continue;
                    // Vector3.Angle gives degrees between the look direction and the eye-to-point
                    // line, compared against LookAngle.
                    if (Vector3.Angle(target.Player.data.lookDirection, to) > Def.LookAngle) continue;
                    if (!Physics.Linecast(eye, p, SightMask, QueryTriggerInteraction.Ignore))
                        return true;
                }
            }
            return false;
        }

        #region Construction

        /// <summary>
        /// -1 marks the ground mask as not yet built; it is computed on first use and kept.
        /// </summary>
        static int GroundMask => _groundMask == -1
            ? _groundMask = LayerMask.GetMask("Terrain", "Prop", "Default") : _groundMask;

        // Only terrain blocks sight.
        static int SightMask => LayerMask.GetMask("Terrain");

        /// <summary>
        /// Builds a monster at pos facing yaw; the network fields start at the spawn pose so the
        /// client-side lerp in Update does not pull it anywhere else.
        /// </summary>
        public static Monster Create(MonsterDef def, int netId, Vector3 pos, float yaw)
        {
            var go = new GameObject($"REPO {def.Name} #{netId}");
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));

            var m = go.AddComponent<Monster>();
            m.Def = def;
            m.NetId = netId;
            m._yaw = yaw;
            m._netPos = pos;
            m._netYaw = yaw;
            // Seeding _lastPos keeps the first frame's velocity from spanning the jump from the
            // origin.
            m._lastPos = pos;

            m.Body = MonsterBody.Build(def, go.transform);

            // A kinematic body keeps players from walking through it.
            var col = go.AddComponent<CapsuleCollider>();
            col.height = def.Height;
            col.radius = def.Radius;
            // Centred at half height, so the capsule runs from the root to the top of the body.
            col.center = new Vector3(0f, def.Height / 2f, 0f);
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;

            var provider = go.AddComponent<RepoContentProvider>();
            provider.Monster = m;

            // Two sources: one for the looping bed, one for one-shots; StepRange replaces the
            // one-shot source's 35 m reach.
            m._loop = m.MakeSource(loop: true, vol: 0.55f);
            m._oneShot = m.MakeSource(loop: false, vol: 1f);
            if (def.StepRange > 0f) m._oneShot.maxDistance = def.StepRange;
            if (def.Behaviour == "hunter")
            {
                // The gun is its own emitter, heard from further away and with a light echo.
                var gunGo = new GameObject("Gun Audio");
                gunGo.transform.SetParent(go.transform, false);
                gunGo.transform.localPosition = Vector3.up * 1.5f;
                m._gun = gunGo.AddComponent<AudioSource>();
                m._gun.spatialBlend = 1f;
                m._gun.rolloffMode = AudioRolloffMode.Linear; // stays full up close, fades at maxDistance
                m._gun.minDistance = 10f;
                m._gun.maxDistance = 120f;
                m._gun.dopplerLevel = 0f;
                m._gun.playOnAwake = false;
                m._gun.volume = 1f;
                var echo = gunGo.AddComponent<AudioEchoFilter>();
                // AudioEchoFilter delay is in milliseconds, so the echo follows 110 ms after the
                // shot.
                echo.delay = 110f;
                echo.decayRatio = 0.18f;
                echo.wetMix = 0.18f;
                echo.dryMix = 1f;
            }

            // Runs after the sources exist, since PlayLoop and PlayOnce use _loop and _oneShot.
            m.PlayLoop("loop");
            m.PlayOnce("spawn", 0.8f);

            // A spawn clip other than the idle one plays out once before the idle takes over.
            var spawnClip = def.ClipFor("spawn");
            // _spawnAnimUntil is the time the spawn clip ends, set only when it differs from the
            // idle clip.
            if (spawnClip != null && spawnClip != def.ClipFor("idle"))
                m._spawnAnimUntil = Time.time + spawnClip.Length;

            if (def.Behaviour == "gnome") GnomeGrab.AddTo(m);
            if (m.IsL4D) m.L4DSetup();
            if (m.IsBoss)
            {
                m.BossSetup();
            }

            // Legged bodies report their steps.
            if (def.Legs != null) m.Body.StepSound = m.SpiderStep;

            // Roaming starts from its own spawn point.
            m._roamTarget = pos;
            return m;
        }

        /// <summary>
        /// Fully 3D with linear rolloff: full volume within 2 m, fading to silence at 35 m.
        /// </summary>
        AudioSource MakeSource(bool loop, float vol)
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.loop = loop;
            src.volume = vol;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 35f;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            return src;
        }

        // One short muzzle-flash + hitscan tracer, anchored to the model's gun_tip slot.
        void ShotTracer()
        {
            var tip = Body.Slot("gun_tip");
            // Without a gun_tip slot the shot starts at Eye.
            Vector3 from = tip != null ? tip.position : Eye;
            Vector3 dir = TargetActorDirection(from);

            float dist = Def.AttackRange;
            // Only terrain is in SightMask, so the tracer stops at ground or walls within
            // AttackRange and passes through anything else.
            if (Physics.Raycast(from, dir, out var hit, dist, SightMask, QueryTriggerInteraction.Ignore))
                dist = hit.distance;

            var tracer = new GameObject("Huntsman shot");
            var lr = tracer.AddComponent<LineRenderer>();
            // The tracer material is made on the first shot and reused by later tracers.
            if (_tracerMat == null)
            {
                _tracerMat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Plugin.Cache.LitShader()) { name = "CWRM tracer" };
                _tracerMat.SetColor("_BaseColor", new Color(1f, 0.85f, 0.5f));
            }
            lr.sharedMaterial = _tracerMat;
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, from + dir * dist);
            lr.startWidth = 0.06f;
            lr.endWidth = 0.02f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var light = new GameObject("Muzzle flash").AddComponent<Light>();
            // Parented to the tracer, so the flash goes with that object.
            light.transform.SetParent(tracer.transform, false);
            light.transform.position = from;
            light.type = LightType.Point;
            light.range = 8f;
            light.intensity = 6f;
            light.color = new Color(1f, 0.8f, 0.45f);

            tracer.AddComponent<FadeAndDie>().Life = 0.15f;
        }

        /// <summary>
        /// Aims at _attackPoint while the target is live, else at the TargetActor entry's centre,
        /// else straight ahead.
        /// </summary>
        Vector3 TargetActorDirection(Vector3 from)
        {
            if (_target != null && _target.Valid) return (_attackPoint - from).normalized;

            foreach (var t in Target.All()) if (t.ActorId == TargetActor) return (t.Center - from).normalized;
            return transform.forward;
        }

        #endregion

        #region Sound

        // Boosted copies of quiet clips, soft-clipped so the boost does not distort; cached per source clip.
        AudioClip Loud(AudioClip c) => Loud(c, Def.GunGain);
        /// <summary>
        /// Gains at or below 1 return the clip untouched; the cache is keyed by the source clip
        /// alone, so later calls get whatever gain first boosted it.
        /// </summary>
        AudioClip Loud(AudioClip c, float gain)
        {
            if (c == null || gain <= 1f) return c;
            if (_loudClips.TryGetValue(c, out var cached)) return cached;

            // GetData fills interleaved samples, so the buffer needs samples times channels
            // entries.
            var data = new float[c.samples * c.channels];
            c.GetData(data, 0);
            float knee = 0.3f; // soft knee before the peak can touch clipping
            float inPeak = 0f, outPeak = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                inPeak = Mathf.Max(inPeak, Mathf.Abs(data[i]));
                float x = data[i] * gain;
                float a = Mathf.Abs(x);
                // Samples under 0.7 pass linearly; above it tanh bends them below 1. Example: 0.5
                // with gain 2 is 1.0, giving 0.7 + 0.3 × tanh(1) ≈ 0.93.
                if (a > 1f - knee) x = Mathf.Sign(x) * ((1f - knee) + knee * (float)System.Math.Tanh((a - (1f - knee)) / knee));
                data[i] = x;
                outPeak = Mathf.Max(outPeak, Mathf.Abs(x));
            }
            Log.Info($"Sound '{c.name}' boosted x{gain}: peak {inPeak:F2} -> {outPeak:F2}");

            // Same length, channels and rate as the source, not streamed, so SetData can fill it
            // in one call.
            var loud = AudioClip.Create(c.name + " (loud)", c.samples, c.channels, c.frequency, false);
            loud.SetData(data, 0);
            _loudClips[c] = loud;
            return loud;
        }

        void PlayLoop(string key)
        {
            if (Hidden) return;
            var clip = Def.Sound(key);
            // Asking for the clip already assigned is a no-op, so calling this every state entry
            // does not restart the loop.
            if (clip == null || _loop.clip == clip) return;
            _loop.clip = clip;
            _loop.Play();
        }

        void PlayOnce(string key, float vol = 1f)
        {
            if (Hidden) return;
            var clip = Def.Sound(key);
            if (clip == null) return;
            _oneShot.PlayOneShot(clip, vol);

            // Heard locally above, so the message is for everyone else.
            if (_thinking) MonsterNet.Instance.MasterSfx(NetId, key, vol, false);
        }

        // Plays a sound named in a network message: an ordinary one or the boss's.
        public void PlayNet(string key, float vol, bool boss)
        {
            // boss true routes through BossSfx, otherwise through PlayOnce.
            if (boss) BossSfx(key, vol);
            else PlayOnce(key, vol);
        }

        #endregion

        public void SetState(MState s)
        {
            // Re-entering the current state does nothing: no timer reset and no sounds.
            if (State == s) return;
            _lastState = State;
            State = s;
            _stateTime = 0f;

            // Sounds played on entering a state are not sent: every client enters the state itself.
            bool wasThinking = _thinking;
            // The finally block restores the flag even if a handler throws.
            _thinking = false;
            try { OnStateEnter(s); }
            finally { _thinking = wasThinking; }
        }

        void OnStateEnter(MState s)
        {
            // A flea's collider is off while it jumps or clings.
            if (Def.Behaviour == "flea")
            {
                var col = GetComponent<CapsuleCollider>();
                // The collider is re-enabled on every other state.
                if (col != null) col.enabled = s != MState.Latched && s != MState.Windup;
            }
            // cling_loop stops on leaving Latched, but only if it is still the loop playing.
            if (s != MState.Latched && Def.Sounds.ContainsKey("cling_loop") && _loop.clip == Def.Sound("cling_loop"))
            { _loop.Stop(); _loop.clip = null; }
            // The jump down onto an entity is the landing sound, not the jump itself.
            if (Def.Behaviour == "flea" && _lastState == MState.Windup && s == MState.Latched) PlayOnce("land");

            // Bosses return here, after the flea and cling handling above.
            if (IsBoss) { BossStateEnter(s, _lastState); return; }

            if (Def.Behaviour == "baboon") BaboonStateSounds(s);
            if (Def.Behaviour == "dog") DogStateSounds(s);
            if (IsL4D) L4DStateSounds(s);

            var capsule = GetComponent<CapsuleCollider>();
            if (s == MState.Tumble && Def.Tumbles)
            {
                if (capsule != null) capsule.enabled = false;
                // Falls along _tumbleDir unless it is shorter than 0.1, then forward.
                var fall = _tumbleDir.sqrMagnitude > 0.01f ? _tumbleDir : transform.forward;
                if (Def.RagdollMode == "rigid")
                    Body.Ragdoll.EnterRigid(fall, 2.5f, 7f, OnTumbleImpact);
                else
                    Body.Ragdoll.Enter(Def.RagdollNodes, fall * 2.5f + Vector3.down * 0.5f);
            }
            else if (Body.Ragdoll != null && Body.Ragdoll.Active)
            {
                Body.Ragdoll.Exit();
                if (capsule != null) capsule.enabled = true;
            }

            switch (s)
            {
                case MState.Shatter: ShatterVisual(); break;
                case MState.Thrown: PlayOnce("thrown"); break;
                case MState.Roam: Body.SetPose("idle"); PlayLoop("loop"); break;
                case MState.Notice:
                    PlayOnce("notice");
                    // Pose fallback order is tell, then aim, then chase.
                    Body.SetPose(Def.Poses.ContainsKey("tell") ? "tell" : (Def.Poses.ContainsKey("aim") ? "aim" : "chase"));
                    break;
                case MState.Chase:
                    Body.SetPose("chase");
                    if (Def.Behaviour == "hoarder" && _lastState != MState.Recover) PlayOnce("angry");
                    if (Def.Sounds.ContainsKey("chase_loop")) PlayLoop("chase_loop");
                    break;
                case MState.Windup:
                    // Here aim comes before tell, then attack.
                    Body.SetPose(Def.Poses.ContainsKey("aim") ? "aim" : (Def.Poses.ContainsKey("tell") ? "tell" : "attack"));
                    if (Def.Behaviour == "tumbler") PlayOnce("jump");
                    else if (Def.Behaviour == "runner") PlayOnce("grunt");
                    else if (Def.Behaviour == "thrower") PlayOnce("tell");
                    else if (Def.Behaviour == "flea") PlayOnce("shriek");
                    break;
                case MState.Attack:
                    Body.SetPose("attack");
                    // _gun exists only for hunters: two boosted layers, close at full and far at
                    // half volume, plus the tracer.
                    if (_gun != null)
                    {
                        var close = Loud(Def.Sound("attack"));
                        var far = Loud(Def.Sound("shoot_far"));
                        if (close != null) _gun.PlayOneShot(close, 1f);
                        if (far != null) _gun.PlayOneShot(far, 0.5f);
                        ShotTracer();
                    }
                    else PlayOnce("attack");
                    if (Def.Behaviour == "tumbler") PlayLoop("tumble_loop");
                    break;
                case MState.Investigate:
                    Body.SetPose("idle");
                    PlayOnce("move", 0.7f);
                    if (Def.Behaviour == "floater") { PlayOnce("calm"); PlayLoop("loop"); }
                    if (Def.Behaviour == "hoarder") PlayOnce("chitter");
                    break;
                case MState.Dazed:
                    PlayOnce("daze"); PlayOnce("hit"); PlayOnce("ram");
                    _thReversing = false;
                    PlayLoop("loop");
                    break;
                case MState.Latched: PlayLoop("cling_loop"); break;
                // The spool cue plays only with a target actor set.
                case MState.Spool: if (TargetActor != -1) PlayOnce("spool"); break;
                case MState.Frozen:
                    PlayOnce("stop");
                    // A 50/50 pick between two fallback lists for the clip to hold while frozen.
                    _frozenClip = Random.value < 0.5f ? Def.ClipFor("stop", "idle")
                        : Def.ClipFor("stop2", "stop", "idle");
                    break;
                case MState.Flee:
                    Body.SetPose("idle");
                    PlayOnce("grunt", 0.8f); PlayOnce("flee"); if (Def.Behaviour == "floater") PlayLoop("loop");
                    break;
                case MState.Recover:
                    if (Def.Behaviour == "floater") PlayOnce("bite_end");
                    if (Def.Behaviour == "coilhead") PlayOnce(Def.Sounds.ContainsKey("cooldown_start") ? "cooldown_start" : "wobble");
                    if (Def.Behaviour == "hunter") PlayOnce("reload");
                    if (Def.Behaviour == "tumbler") { PlayOnce("land"); PlayLoop("loop"); }
                    Body.SetPose("idle");
                    break;
            }
        }

        public void OnAiChanged(bool on)
        {
            // Turning the AI on changes nothing here; turning it off clears the target, path and
            // shot.
            if (on) return;
            // With the AI off it drops its target and goes back to roaming.
            _target = null;
            _shootPoint = false;
            TargetActor = -1;
            _path.Clear();
            _roamTarget = transform.position;

            // A tumbler caught mid-attack is put back on the ground before roaming.
            if (State == MState.Attack && Def.Behaviour == "tumbler") StickToGround();
            SetState(MState.Roam);
        }

        // The pose bit sent with the state (in the air, holding, bold, an L4D flag, the other swing):
        // the master knows it from its own handlers, clients from the network.
        public bool PoseFlag => PhotonNetwork.IsMasterClient ? _hopAir || Holding || _bbBold || _l4dFlag || _bAltSwing : _netPoseFlag;

        // Client-side only: called when a state arrives off the wire.
        public void ApplyNet(Vector3 pos, float yaw, MState s, int target, bool poseFlag = false)
        {
            // Clients get the state through SetState like the master, so entry sounds and timers
            // run locally.
            _netPos = pos;
            _netYaw = yaw;
            TargetActor = target;
            _netPoseFlag = poseFlag;
            SetState(s);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // _stateTime advances on every client, so state-timed effects such as the claw lerp
            // run locally.
            _stateTime += dt;

            if (PhotonNetwork.IsMasterClient)
            {
                if (MonsterNet.Instance.AiEnabled)
                {
                    _thinking = true;
                    try { Think(dt); }
                    finally { _thinking = false; }
                }
                // Falling is still resolved on the master with the AI off.
                if (_fallSpeed > 0f) StickToGround();
            }
            else if (State == MState.Carried && MonsterNet.Instance.Monsters.TryGetValue(TargetActor, out var carrier) && carrier != null)
            {
                transform.position = carrier.HoldPoint - Vector3.up * Def.Height * 0.4f;
                _yaw = carrier.Yaw;
            }
            else
            {
                // Frame-rate independent easing: 1 − e^(−12·dt) is about 0.18 per frame at 60 fps,
                // covering 95% of the gap in 0.25 s.
                transform.position = Vector3.Lerp(transform.position, _netPos, 1f - Mathf.Exp(-12f * dt));
                _yaw = Mathf.LerpAngle(_yaw, _netYaw, 1f - Mathf.Exp(-12f * dt));
            }
            // Runs after the position update so the latched flea follows its host from the current
            // frame.
            if (Def.Behaviour == "flea" && State == MState.Latched) FollowLatched();

            transform.rotation = Def.Behaviour == "spider" ? SpiderRotation(dt)
                               : Def.Behaviour == "flea" ? FleaRotation(dt)
                               : Quaternion.Euler(0f, _yaw, 0f);

            // Velocity comes from the position change; the max guards against a zero dt.
            _velocity = (transform.position - _lastPos) / Mathf.Max(dt, 0.0001f);
            _lastPos = transform.position;

            Animate(dt);
        }
    }
}
