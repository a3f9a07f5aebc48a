/*
 * Drives two kinds of monster from one state machine: a baboon that charges, stabs, backs off and
 * postures, and a boss in two variants chosen by its behaviour string that sleeps until players
 * gather, then hunts, swings, and (second variant only) breathes flame or shoots a claw to grab,
 * reel in and burn a player. Each tick a state handler reads `_stateTime` and per-monster timers,
 * then moves to the next state through `SetState`. The clip pickers choose animations and scale
 * `pace` from the current state and speed. Targets within `bell_range` of a diving bell are
 * skipped by every boss scan. `Pins` holds grabbed players: the claw sequence runs Pickup, Call,
 * Latched, Kill, Recover. Flame runs Windup, Spool, Recover.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
namespace CWRepoMonsters
{
    public partial class Monster : MonoBehaviour
    {
        /// <summary>
        /// Chase step of the baboon's fight. It stops early when `BaboonWatch` fails, and backs off
        /// once the fight window `_bbFightUntil` has passed. Otherwise it runs at where the target
        /// will be in half a second and starts a stab when in reach and off cooldown.
        /// </summary>
        private void BaboonCharge(float dt)
        {
            if (!BaboonWatch(dt)) return;
            if (Time.time > _bbFightUntil) { BaboonStartBackOff(); return; }
            // Leads the target by half a second of its horizontal velocity. A velocity of (4, 1,
            // 0) aims 2 m ahead along x at ground level.
            Vector3 guess = _target.Ground + Flat(_bbTargetVel) * 0.5f;
            MoveTowards(guess, Def.ChaseSpeed, dt);
            // The cooldown is measured from `_bbLastHit`, which `BaboonStab` sets at the moment of
            // the hit rather than at the end of the swing.
            if (InReach(_target, Def.AttackRange + Def.Radius) && Time.time - _bbLastHit > Def.Cooldown)
            { _hitDone = false; SetState(MState.Attack); }
        }

        /// <summary>
        /// Attack step. It lands one hit 0.1 s into the state, then waits for the attack clip to
        /// end before returning to the chase or backing off.
        /// </summary>
        private void BaboonStab(float dt)
        {
            if (!ValidTarget()) { BaboonForget("target gone"); return; }
            FaceTowards(_target.Center, dt, 720f);
            // `_hitDone` keeps this to one hit per Attack entry. `BaboonCharge` clears it before
            // entering the state.
            if (!_hitDone && _stateTime > 0.1f)
            {
                _hitDone = true;
                _bbLastHit = Time.time;
                // Allows 1.4 times the reach that started the attack, so a target that moved a
                // little during the 0.1 s delay still counts.
                if (InReach(_target, (Def.AttackRange + Def.Radius) * 1.4f))
                {
                    Hit(_target, (_target.Center - transform.position).normalized);
                    // The target is checked again after the hit because `Hit` can leave it
                    // invalid. That is treated as a kill.
                    if (!_target.Valid)
                    { Log.Info($"{Def.Name} #{NetId} killed {_target.Name}"); SetState(MState.Kill); return; }
                }
            }
            ClipData atk = Def.ClipFor("attack");
            // Without an attack clip the stab lasts 0.33 s.
            if (_stateTime > (atk != null ? atk.Length : 0.33f))
            {
                if (Time.time < _bbFightUntil) SetState(MState.Chase);
                else BaboonStartBackOff();
            }
        }

        /// <summary>
        /// Stores the negated `fight_at` setting in `_bbFight` and enters Recover, which is handled
        /// by `BaboonBackOff`.
        /// </summary>
        private void BaboonStartBackOff()
        {
            _bbFight = -S("fight_at", 7f);
            Log.Info($"{Def.Name} #{NetId} backs off");
            SetState(MState.Recover);
        }

        private void BaboonBackOff(float dt)
        {
            if (!BaboonWatch(dt)) return;
            // Points straight away from the target on the horizontal plane. Each tick aims 4 m
            // further out along that line.
            Vector3 away = Flat(transform.position - _target.Ground).normalized;
            BaboonStepFacing(transform.position + away * 4f, S("posture_speed", 2.6f), dt);
            if (_stateTime > 2f)
            {
                // Keeps any longer focus already set, and guarantees at least `focus_min` seconds
                // from now once the 2 s retreat ends.
                _bbFocusUntil = Mathf.Max(_bbFocusUntil, Time.time + S("focus_min", 4f));
                SetState(MState.Posture);
            }
        }

        /// <summary>
        /// Picks the baboon's clip for the current state. It writes `pace` only in moving branches,
        /// so other states keep the caller's value. Speeds above 0.3 count as moving.
        /// </summary>
        private ClipData BaboonClip(float speed, ref float pace)
        {
            bool moving = speed > 0.3f;
            switch (State)
            {
                case MState.Sit:
                case MState.Sleep:
                    // down first, then the idle that lasts
                    ClipData down = Def.ClipFor("sit_down");
                    // While `_stateTime` is inside the sit_down clip, that clip plays. After it,
                    // the lasting sit or sleep clip takes over.
                    if (down != null && _stateTime < down.Length) return down;
                    return State == MState.Sleep ? Def.ClipFor("sleep", "sit", "idle") : Def.ClipFor("sit", "idle");
                case MState.Call:
                    return Def.ClipFor("call", "idle");
                case MState.Notice:
                    return Def.ClipFor("display", "idle");
                case MState.Kill:
                    return Def.ClipFor("kill", "idle");
                case MState.Windup:
                case MState.Attack:
                    return Def.ClipFor("attack", "idle");
                case MState.Chase:
                case MState.Flee:
                    // Pace is speed over 80% of chase speed, with the divisor at least 1, clamped
                    // to 0.8–1.6. With a chase speed of 5 and speed 6, that is 6 / 4 = 1.5.
                    pace = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed * 0.8f), 0.8f, 1.6f);
                    return moving ? Def.ClipFor("chase", "walk") : Def.ClipFor("display", "idle");
                case MState.Recover:
                case MState.Posture:
                    if (!moving) return Def.ClipFor("display", "idle");
                    pace = Mathf.Clamp(speed / Mathf.Max(0.5f, S("posture_speed", 2.6f)), 0.7f, 1.8f);
                    // Turns the horizontal velocity into the body's local frame. `ang` is the
                    // heading relative to facing: 0 is forward, positive is to the right, ±180 is
                    // backward.
                    Vector3 rel = Quaternion.Inverse(transform.rotation) * new Vector3(_velocity.x, 0f, _velocity.z);
                    float ang = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
                    float a = Mathf.Abs(ang);
                    // Splits heading into four bands: forward under 35°, back over 145°, side from
                    // 35° to 105°, back-side from 105° to 145°. Moving straight right gives rel
                    // (1, 0, 0), so `ang` = 90 and the clip is side.
                    if (a < 35f) return Def.ClipFor("walk");
                    if (a > 145f) return Def.ClipFor("back", "walk");
                    if (a < 105f) return ang > 0 ? Def.ClipFor("side", "walk") : Def.ClipFor("side_b", "side", "walk");
                    return ang > 0 ? Def.ClipFor("back_side", "back", "walk") : Def.ClipFor("back_side_b", "back_side", "back", "walk");
            }
            // Fallback for every other state. Pace is speed over walk speed, with the divisor at
            // least 0.3, clamped to 0.6–1.8.
            if (moving) pace = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 1.8f);
            return moving ? Def.ClipFor("walk", "idle") : Def.ClipFor("idle");
        }

        /// <summary>
        /// Runs after the clip is chosen. It sets the hold overlay, plays footsteps from the clip
        /// phase and schedules laughs while posturing.
        /// </summary>
        private void BaboonExtras(float speed)
        {
            // The hold overlay and free arms are used only in the four calm states, and only while
            // `PoseFlag` is set.
            bool hand = PoseFlag && (State == MState.Roam || State == MState.Fetch || State == MState.Investigate || State == MState.Call);
            Body.SetOverlay(hand ? Def.ClipFor("hold") : null);
            Body.ArmsFree = hand;

            // Plant the foot when a step crosses the loop's phase.
            float ph = Body.CurrentPhase, last = _bbPhase;
            ClipData clip = Body.Current;
            if (clip != _bbClip) { _bbClip = clip; last = ph; }   // no step on the first frame of a clip
            _bbPhase = ph;
            // No footsteps below speed 0.8, on idle or display clips, or on clips that don't loop.
            if (clip != null && speed > 0.8f && clip != Def.ClipFor("idle") && clip != Def.ClipFor("display") && clip.Loop)
            {
                // Chase plants its foot at phase 0.094 and every other clip at 0.083.
                float foot = clip == Def.ClipFor("chase") ? 0.094f : 0.083f;
                // When the phase went up this frame, a step plays if it passed `foot`. When it
                // wrapped past the loop end, a step plays if either end lies past `foot`. For last
                // 0.95, ph 0.1 and foot 0.083, the wrap branch sees ph >= foot and plays one step.
                if (last <= ph ? last < foot && ph >= foot : last < foot || ph >= foot)
                    PlayOnce("step", Def.StepVolume);
            }

            if (State == MState.Posture && PoseFlag)
            {
                // The first posturing frame only schedules a laugh 1–4 s out. Each laugh
                // reschedules 3–7 s later. Leaving posture zeroes the timer so the next posture
                // starts with a fresh delay.
                if (_bbLaughAt <= 0f) _bbLaughAt = Time.time + Random.Range(1f, 4f);
                else if (Time.time > _bbLaughAt) { PlayOnce("laugh", 0.9f); _bbLaughAt = Time.time + Random.Range(3f, 7f); }
            }
            else _bbLaughAt = 0f;
        }

        // one-shots that belong to a state change rather than to the clip
        private void BaboonStateSounds(MState s)
        {
            // Called with the state being entered.
            switch (s)
            {
                case MState.Notice: PlayOnce("scream", 1f); break;
                // Skips the fight cry when returning from Attack, so every stab-to-chase cycle
                // doesn't repeat it.
                case MState.Chase: if (_lastState != MState.Attack) PlayOnce("fight", 1f); break;
                case MState.Call: PlayOnce("call", Random.Range(0.6f, 1f)); break;
                case MState.Kill: PlayOnce("kill", 1f); break;
            }
        }

        /// <summary>
        /// Any behaviour beginning with "secret_" is a boss, and "secret_2" selects the second
        /// variant.
        /// </summary>
        public bool IsBoss => Def.Behaviour.StartsWith("secret_");
        private bool IsSecond => Def.Behaviour == "secret_2";
        /// <summary>
        /// Sleep and Posture are the states in which a boss stays invisible. `BossSfx` stays silent
        /// while this is true.
        /// </summary>
        public bool Hidden => IsBoss && (State == MState.Sleep || State == MState.Posture);


        /// <summary>
        /// One-time boss setup. It starts asleep, adds a non-spatial audio source for the wake
        /// sound, widens the spatial sources' ranges, builds the second variant's effects and hides
        /// the body.
        /// </summary>
        private void BossSetup()
        {
            State = MState.Sleep;

            var worldGo = new GameObject("Boss world audio");
            worldGo.transform.SetParent(transform, false);
            _bWorld = worldGo.AddComponent<AudioSource>();
            // A spatial blend of 0 makes this source fully 2D, so `PlayWake` is heard at the same
            // level wherever the listener is.
            _bWorld.spatialBlend = 0f;
            _bWorld.playOnAwake = false;
            _bWorld.volume = 1f;

            _oneShot.minDistance = 10f;
            _loop.volume = 1f;
            _loop.minDistance = 8f;
            _loop.maxDistance = Mathf.Max(_loop.maxDistance, 45f);

            if (IsSecond) SecondSetup();
            ShowBoss(false);
        }

        /// <summary>
        /// Builds the second variant's glowing claw weak spot and point light when both the "claw"
        /// slot and a `weak_spot` stat exist. It also builds the flame effect when a "flame" slot
        /// exists.
        /// </summary>
        private void SecondSetup()
        {
            Transform claw = Body.Slot("claw");
            // `weak_spot` is read as a three-number local position on the claw.
            JToken spot = Def.Stats?["weak_spot"];
            if (claw != null && spot != null)
            {
                _bGlowBall = GameObject.CreatePrimitive(PrimitiveType.Sphere).transform;
                // The sphere is only a visual marker, so its collider is removed.
                Destroy(_bGlowBall.GetComponent<Collider>());
                _bGlowBall.name = "Claw weak spot";
                _bGlowBall.SetParent(claw, false);
                _bGlowBall.localPosition = new Vector3((float)spot[0], (float)spot[1], (float)spot[2]);
                // Divides by the claw's world scale so the sphere ends up about 0.09 units across
                // in the world. A claw at lossy scale 0.5 gives a local scale of 0.18. The 0.01
                // floor avoids dividing by zero.
                _bGlowBall.localScale = Vector3.one * 0.09f / Mathf.Max(0.01f, claw.lossyScale.x);
                _bGlowBall.GetComponent<MeshRenderer>().sharedMaterial = BossFx.Glow(new Color(1f, 0.08f, 0.04f), 6f);
                _bGlow = new GameObject("Claw glow").AddComponent<Light>();
                _bGlow.transform.SetParent(_bGlowBall, false);
                _bGlow.type = LightType.Point;
                _bGlow.color = new Color(1f, 0.1f, 0.05f);
                _bGlow.range = 2.5f;
                _bGlow.intensity = 3f;
            }
            Transform mouth = Body.Slot("flame");
            if (mouth != null) _bFlame = BossFx.Flame(mouth);
        }

        // Hidden the whole time it isn't in play, so it can stay parked at the spawn.
        private void ShowBoss(bool show)
        {
            _bShown = show;
            // Passing true includes renderers on inactive children, so none stay visible after the
            // boss is hidden.
            foreach (var r in Body.GetComponentsInChildren<Renderer>(true)) r.enabled = show;
            if (_bGlow != null) _bGlow.enabled = show;
            var col = GetComponent<CapsuleCollider>();
            if (col != null) col.enabled = show;
        }

        /// <summary>
        /// Reads element `i` of a JSON array stat. It returns `fallback` when there are no stats,
        /// the key is missing, the value is not an array or the array is too short. With
        /// `claw_range` = [7, 25], index 1 gives 25.
        /// </summary>
        private float StatAt(string key, int i, float fallback)
        {
            var arr = Def.Stats?[key] as JArray;
            return arr != null && arr.Count > i ? (float)arr[i] : fallback;
        }


        /// <summary>
        /// True when `p` is within `bell_range` of any diving bell.
        /// </summary>
        private bool NearBell(Vector3 p)
        {
            // The bell list is rebuilt at most every 2 s, because a scene-wide object search each
            // call would be costly.
            if (Time.time - _bellsAt > 2f)
            {
                _bellsAt = Time.time;
                _bells.Clear();
                _bells.AddRange(Object.FindObjectsOfType<DivingBell>());
            }
            float r = S("bell_range", 7f);
            foreach (var b in _bells)
                if (b != null && Vector3.Distance(b.transform.position, p) < r) return true;
            return false;
        }

        /// <summary>
        /// Picks the nearest target not at a bell, or null when there is none.
        /// </summary>
        private Target BossPrey()
        {
            Target best = null; float bestDist = float.MaxValue;
            foreach (var t in Target.All())
            {
                if (NearBell(t.Ground)) continue;   // off limits, not just a little less interesting
                float d = Vector3.Distance(t.Ground, transform.position);
                // Pinned players get 30 m of extra distance unless they are its own victim. A
                // pinned player 5 m away scores 35, so a free one at 20 m wins.
                if (Pins.Instance.IsPinned(t.ActorId) && _bVictim?.Key != t.Key) d += 30f;   // it finishes the one it has
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// The boss's per-tick brain. It runs down the three cooldowns, samples player pace,
        /// dispatches on state and keeps the body on the ground.
        /// </summary>
        private void ThinkBoss(float dt)
        {
            _bCd -= dt; _bFlameCd -= dt; _bClawCd -= dt;
            PlayerPace.Sample();
            switch (State)
            {
                case MState.Sleep: BossDormant(dt); break;
                case MState.Posture:
                    // After `arrive_after` seconds of posturing, it reveals itself through Notice.
                    if (_stateTime > S("arrive_after", 3f)) SetState(MState.Notice);
                    break;
                case MState.Notice:
                    var seen = BossPrey();
                    if (seen != null) FaceTowards(seen.Center, dt, 120f);
                    ClipData notice = Def.ClipFor("notice");
                    // Waits for the notice clip, or 1.5 s without one, plus 0.2 s before the chase
                    // starts.
                    if (_stateTime > (notice != null ? notice.Length : 1.5f) + 0.2f) SetState(MState.Chase);
                    break;
                case MState.Chase: BossHunt(dt); break;
                case MState.Kill:
                case MState.Attack:
                    // For the second variant, Kill is the claw burn. For the first, Kill is the
                    // heavy swing, which shares `BossSwing` with Attack.
                    if (IsSecond && State == MState.Kill) SecondBurn(dt); else BossSwing(dt);
                    break;
                // For the second variant, Pickup, Call and Latched stand for aiming, flying and
                // reeling the claw.
                case MState.Pickup: SecondAim(dt); break;
                case MState.Windup:
                    if (_target != null) FaceTowards(_target.Center, dt, 300f);
                    if (_stateTime > 0.2f) SetState(MState.Spool);
                    break;
                case MState.Spool: SecondFlame(dt); break;
                case MState.Call: SecondClaw(dt); break;
                case MState.Latched: SecondReel(dt); break;
                case MState.Dazed:
                    ClipData flinch = Def.ClipFor("flinch");
                    if (_stateTime > (flinch != null ? flinch.Length : 1.5f)) SetState(MState.Chase);
                    break;
                case MState.Recover:
                    if (_stateTime > 0.5f) SetState(MState.Chase);
                    break;
                case MState.Flee: BossLeave(dt); break;
                // Any state without a boss handler drops straight into the chase.
                default: SetState(MState.Chase); break;
            }
            StickToGround();
        }

        /// <summary>
        /// Sleeping behaviour. It wakes when enough players come near, or after a long wait with
        /// someone in range. Otherwise it drifts toward the nearest player or roams when there is
        /// nobody.
        /// </summary>
        private void BossDormant(float dt)
        {
            Target near = null; float nearDist = float.MaxValue;
            // `count` counts players within wake range. `away` counts all players not at a bell.
            int count = 0, away = 0;
            float r = S("wake_range", 15f);
            // A `wake_count` of 0 or less makes `count >= need` true on the first tick.
            int need = (int)S("wake_count", 2f);
            foreach (var t in Target.All())
            {
                if (NearBell(t.Ground)) continue;
                away++;
                float d = Vector3.Distance(t.Ground, transform.position);
                if (d < nearDist) { nearDist = d; near = t; }
                if (d <= r) count++;
            }

            // The wait only builds while at least `need` players are away from the bells.
            if (away >= need) _bWait += dt;
            // The timed wake still needs the nearest player within `wake_range`. That also keeps
            // `near` non-null for the log line.
            bool tooLong = _bWait >= S("wake_after", 60f) && near != null && nearDist <= r;

            if (count >= need || tooLong)
            {
                Log.Info(tooLong ? $"{Def.Name} #{NetId} wakes after {_bWait:F0} s down here, {nearDist:F0} m from {near.Key}"
                                 : $"{Def.Name} #{NetId} wakes: {count} players within {r:F0} m");
                if (near != null)
                {
                    Acquire(near);
                    // Snaps the yaw to face the player. If they are within 0.1 m horizontally it
                    // falls back to the current forward, because a near-zero direction can't be
                    // looked along.
                    _yaw = Quaternion.LookRotation(Flat(near.Ground - transform.position).sqrMagnitude > 0.01f ? Flat(near.Ground - transform.position) : transform.forward).eulerAngles.y;
                }
                SetState(MState.Posture);
            }
            else if (near != null && nearDist > r * 0.5f) MoveTowards(near.Ground, S("dormant_speed", 2.2f), dt);
            else if (near == null) Roam(dt);
        }

        /// <summary>
        /// Chase step. It picks prey each tick, then tries a melee swing, then flame, then the
        /// claw, and otherwise closes in at a speed taken from `PlayerPace`.
        /// </summary>
        private void BossHunt(float dt)
        {
            Target t = BossPrey();
            // With no eligible prey but players present, everyone is at a bell. It drops the
            // target, clears the path and flees to a picked point. With no players at all, it
            // roams.
            if (t == null) { if (Target.All().Count > 0) { Log.Info($"{Def.Name} #{NetId}: everyone's at the bell, it backs off"); _target = null; TargetActor = -1; _bBack = 0f; _fleePoint = PickFleePoint(); _path.Clear(); SetState(MState.Flee); } else Roam(dt); return; }
            if (_target == null || _target.Key != t.Key) Acquire(t);

            float d = FlatDist(transform.position, t.Ground);
            bool seen = CanSee(t);
            bool held = Pins.Instance.IsPinned(t.ActorId);

            // Pinned targets are never swung at, flamed or clawed. Only an unpinned target in
            // reach starts a swing.
            if (_bCd <= 0f && !held && InReach(t, Def.AttackRange + Def.Radius))
            {
                _bHitDone = false; _bSwings++;
                if (IsSecond)
                {
                    // The second variant's faster swing timing is used only when it is moving
                    // above 80% of chase speed.
                    _bAltSwing = _velocity.magnitude > Def.ChaseSpeed * 0.8f;   // running, not just facing you
                    SetState(MState.Attack);
                }
                else
                {
                    // For the first boss, every third swing is the heavy Kill swing and every
                    // second one uses the other timing. For example, swings 1 to 6 give Attack,
                    // Attack alt, Kill, Attack alt, Attack, Kill alt.
                    _bAltSwing = _bSwings % 2 == 0;
                    SetState(_bSwings % 3 == 0 ? MState.Kill : MState.Attack);
                }
            }
            else if (IsSecond && _bFlameCd <= 0f && seen && !held && d <= S("flame_range", 6f))
            { _bTick = 0f; SetState(MState.Windup); }
            else if (IsSecond && _bClawCd <= 0f && seen && !held && d >= StatAt("claw_range", 0, 7f) && d <= StatAt("claw_range", 1, 25f))
            { _bClawCd = S("claw_cooldown", 12f); SetState(MState.Pickup); }
            else MoveTowards(t.Ground, PlayerPace.Between(S("pace", 0.5f)), dt);
        }

        /// <summary>
        /// Shared swing for Attack and the first variant's Kill. It shuffles in or turns to face,
        /// hits once at the timed moment, then returns to the chase when the clip ends.
        /// </summary>
        private void BossSwing(float dt)
        {
            if (ValidTarget())
            {
                // It creeps at 35% of chase speed until within 60% of reach, so the swing connects
                // closer in.
                if (!InReach(_target, Def.AttackRange * 0.6f + Def.Radius)) MoveTowards(_target.Ground, Def.ChaseSpeed * 0.35f, dt);
                else FaceTowards(_target.Center, dt, 240f);
            }

            // The first variant reads the hit time from the `hit_at` array: index 1 for Kill, 2
            // for the alternate swing, 0 otherwise, and 0.4 s when missing. Note that the clip
            // comes from `PoseFlag` while this timing uses `_bAltSwing`.
            float hit = IsSecond ? (_bAltSwing ? S("hit_at_run", 0.33f) : S("hit_at", 0.4f))
                                 : StatAt("hit_at", State == MState.Kill ? 1 : (_bAltSwing ? 2 : 0), 0.4f);
            if (!_bHitDone && _stateTime >= hit)
            {
                _bHitDone = true;
                // One swing can hit several players. A player counts when not at a bell, not
                // pinned, within reach plus 0.5, and within 75° of facing on the flat.
                foreach (var v in Target.All())
                    if (!NearBell(v.Ground) && !Pins.Instance.IsPinned(v.ActorId) && InReach(v, Def.AttackRange + Def.Radius + 0.5f) && !(Vector3.Angle(transform.forward, Flat(v.Ground - transform.position)) > 75f))
                    {
                        // Kill swings deal 1.5 times damage.
                        float dmg = Def.Damage * (State == MState.Kill ? 1.5f : 1f);
                        Log.Info($"{Def.Name} #{NetId} hits {v.Name} for {dmg}");
                        // The knockback points away horizontally and tilts upward by 0.4. Straight
                        // ahead gives about (0, 0.37, 0.93) before scaling by `Knockback`.
                        v.Hit(dmg, (Flat(v.Ground - transform.position).normalized + Vector3.up * 0.4f).normalized * Def.Knockback, Def.Ragdoll);
                        BossSfx("hit");
                    }
            }

            ClipData clip = State == MState.Kill ? Def.ClipFor("attack2") : BossSwingClip();
            // The cooldown starts only when the swing ends. Kill waits for the attack2 clip, and
            // anything without a clip ends after 1 s.
            if (_stateTime > (clip != null ? clip.Length : 1f)) { _bCd = Def.Cooldown; SetState(MState.Chase); }
        }

        private void SecondAim(float dt)
        {
            if (!ValidTarget()) { SetState(MState.Chase); return; }
            FaceTowards(_target.Center, dt, 360f);
            // Resets the tip distance so `SecondClaw` measures from zero along `_bClawDir`.
            if (_stateTime >= S("claw_fire_at", 0.4f)) { _bClawTip = 0f; SetState(MState.Call); }
        }

        /// <summary>
        /// Moves the claw tip out along the ray. It misses on a wall or past maximum range, and
        /// otherwise grabs the first player the tip passed this tick.
        /// </summary>
        private void SecondClaw(float dt)
        {
            float lastTip = _bClawTip;
            // At 26 units per second and 0.02 s per tick, the tip covers 0.52 m per tick.
            _bClawTip += S("claw_speed", 26f) * dt;
            Vector3 from = _bClawFrom + _bClawDir * lastTip, to = _bClawFrom + _bClawDir * _bClawTip;

            // Only this tick's segment is tested, and it is tested before players. A wall in that
            // segment ends the shot even if a player stands in front of it.
            if (Physics.Linecast(from, to, SightMask, QueryTriggerInteraction.Ignore) || _bClawTip > StatAt("claw_range", 1, 25f) + 3f)
            { Log.Info($"{Def.Name} #{NetId}'s claw misses"); SetState(MState.Recover); return; }

            foreach (var t in Target.All())
            {
                if (NearBell(t.Ground) || Pins.Instance.IsPinned(t.ActorId)) continue;
                Vector3 c = t.Center;
                // Projects the player's center onto the ray. The ±0.5 margin on this tick's
                // segment catches players the tip passed between ticks.
                float along = Vector3.Dot(c - _bClawFrom, _bClawDir);
                if (along < lastTip - 0.5f || along > _bClawTip + 0.5f) continue;   // this step didn't pass it
                // The player must be within 0.8 m of the ray line.
                if (Vector3.Distance(_bClawFrom + _bClawDir * along, c) > 0.8f) continue;
                Log.Info($"{Def.Name} #{NetId}'s claw grabs {t.Name}");
                _bVictim = t;
                Acquire(t);
                _bReel = t.Ground;
                _bTick = 0f;
                // Pins the player in drag mode toward an offset 1.4 scaled units in front, pulled
                // at `reel_speed`.
                Pins.Instance.MasterPin(t, this, "tongue_drag", "tongue_drag", Pins.Mode.Drag,
                    new Vector3(0f, 0f, 1.4f) * Def.Scale, 180f, t.Ground, S("reel_speed", 6f));
                // The lambda reads `_bReel` each time it runs, so the held point follows the reel
                // as it moves.
                if (t.Dummy != null) t.Dummy.HeldAt = () => _bReel + Vector3.up * 1f;
                SetState(MState.Latched);
                return;
            }
        }

        /// <summary>
        /// Reels the victim in. When the pin reports a drag, the reel point follows where the body
        /// landed. Otherwise it moves the point toward the jaw itself.
        /// </summary>
        private void SecondReel(float dt)
        {
            if (_bVictim == null || !_bVictim.Valid) { SecondLetGo(); SetState(MState.Recover); return; }
            FaceTowards(_bVictim.Center, dt, 200f);
            bool dragging = Pins.Instance.DragInfo(_bVictim.ActorId, out Vector3 landed, out bool arrived, out bool _);
            Vector3 mouth = transform.position + transform.forward * 1.4f * Def.Scale;
            if (dragging)
            {
                _bReel = landed;   // the body is wherever it stopped, not where the jaw moved to
            }
            else
            {
                // Without drag info, the point closes on the mouth at `reel_speed`. It counts as
                // arrived within 0.3 m horizontally.
                _bReel = Vector3.MoveTowards(_bReel, mouth, S("reel_speed", 6f) * dt);
                arrived = Vector3.Distance(Flat(_bReel), Flat(mouth)) < 0.3f;
            }
            // past the jaw or out of patience, the next pin catches the drag wherever it is
            if (arrived || _stateTime > 4f)
            {
                // Swaps the drag pin for a held pin in front of the jaw, and the burn starts.
                Pins.Instance.MasterPin(_bVictim, this, "tongue_hang", "tongue_hang", Pins.Mode.Held,
                    new Vector3(0f, 0.35f, 1.25f * Def.Scale), 180f, default, 0f);
                if (_bVictim.Dummy != null) _bVictim.Dummy.HeldAt = () => transform.position + transform.forward * 1.25f * Def.Scale + Vector3.up * 1.35f * Def.Scale;
                _bTick = 0f;
                SetState(MState.Kill);
            }
        }

        /// <summary>
        /// Kill state for the second variant. It burns the held victim every `burn_every` seconds
        /// until the claw_kill clip ends, or 3 s without one.
        /// </summary>
        private void SecondBurn(float dt)
        {
            if (_bVictim == null || !_bVictim.Valid) { SecondLetGo(); SetState(MState.Recover); return; }
            _bTick -= dt;
            // `_bTick` was zeroed on entry, so the first burn lands on the first tick.
            if (_bTick <= 0f) { _bTick = S("burn_every", 0.3f); _bVictim.Hit(S("burn_damage", 10f), Vector3.zero, 0f); }
            ClipData clawKill = Def.ClipFor("claw_kill");
            if (_stateTime > (clawKill != null ? clawKill.Length : 3f)) { SecondLetGo(); SetState(MState.Recover); }
        }

        /// <summary>
        /// Releases the pin and clears the held point. With no victim it only clears the field.
        /// </summary>
        private void SecondLetGo()
        {
            if (_bVictim != null)
            {
                Pins.Instance.MasterRelease(_bVictim.ActorId);
                if (_bVictim.Dummy != null) _bVictim.Dummy.HeldAt = null;
            }
            _bVictim = null;
        }


        /// <summary>
        /// Reaction to the claw being hit. It only runs on the master client, for the second
        /// variant, while the claw is out, reeling or burning. It frees the victim, restarts the
        /// claw cooldown and flinches through Dazed.
        /// </summary>
        public void OnClawHit()
        {
            if (!PhotonNetwork.IsMasterClient || !IsSecond) return;
            if (State != MState.Call && State != MState.Latched && State != MState.Kill) return;
            Log.Info($"{Def.Name} #{NetId}: claw hit, it lets go");
            SecondLetGo();
            _bClawCd = S("claw_cooldown", 12f);
            SetState(MState.Dazed);
        }

        /// <summary>
        /// Flame state. It deals damage every `flame_every` seconds in a cone in front. It ends
        /// after `flame_time`, or early once the target is lost.
        /// </summary>
        private void SecondFlame(float dt)
        {
            if (ValidTarget()) FaceTowards(_target.Center, dt, 160f);
            _bTick -= dt;
            if (_bTick <= 0f)
            {
                _bTick = S("flame_every", 0.25f);
                // The flame starts at 55% of body height.
                Vector3 mouth = transform.position + Vector3.up * Def.Height * 0.55f;
                foreach (var t in Target.All())
                {
                    if (NearBell(t.Ground)) continue;
                    Vector3 to = t.Center - mouth;
                    if (to.magnitude > S("flame_range", 6f) + 0.5f) continue;
                    // The cone angle uses the horizontal direction, so height differences never
                    // push a player out of the cone.
                    if (Vector3.Angle(transform.forward, Flat(to)) > S("flame_angle", 28f)) continue;
                    if (Physics.Linecast(mouth, t.Center, SightMask, QueryTriggerInteraction.Ignore)) continue;
                    t.Hit(S("flame_damage", 6f), Vector3.zero, 0f);   // fire, not a swing: no push to throw them off what it's reeling in
                }
            }
            // The target counts as lost when it is invalid, beyond flame range plus 1.5 m, or at a
            // bell. A lost target still gets at least 0.8 s of flame.
            bool lost = !ValidTarget() || FlatDist(transform.position, _target.Ground) > S("flame_range", 6f) + 1.5f
                        || NearBell(_target.Ground);
            if (_stateTime > S("flame_time", 3f) || (lost && _stateTime > 0.8f))
            { _bFlameCd = S("flame_cooldown", 7f); SetState(MState.Recover); }
        }

        private void BossLeave(float dt)
        {
            // Prey must stay available for 1.5 s without a break before the boss returns. Any tick
            // without prey restarts the count.
            if (BossPrey() != null) { _bBack += dt; if (_bBack > 1.5f) { Log.Info($"{Def.Name} #{NetId} comes back"); SetState(MState.Chase); return; } }
            else _bBack = 0f;
            // It walks to the flee point at 1.4 times walk speed and stops within 1.5 m of it.
            if (FlatDist(transform.position, _fleePoint) > 1.5f) MoveTowards(_fleePoint, Def.WalkSpeed * 1.4f, dt);
        }

        private ClipData BossSwingClip()
        {
            // The alternate swing is attack3 for the first variant and attack_run for the second,
            // both falling back to attack.
            if (!IsSecond) return BossAltSwing ? Def.ClipFor("attack3", "attack") : Def.ClipFor("attack");
            return BossAltSwing ? Def.ClipFor("attack_run", "attack") : Def.ClipFor("attack");
        }
        private bool BossAltSwing => PoseFlag;

        /// <summary>
        /// Boss clip choice. Chase pace is speed over chase speed, with the divisor at least 1,
        /// clamped to 0.7–1.6. Other moving states scale pace against walk speed.
        /// </summary>
        private ClipData BossClip(float speed, ref float pace)
        {
            bool moving = speed > 0.3f;
            switch (State)
            {
                case MState.Notice: return Def.ClipFor("notice", "idle");
                case MState.Chase:
                    if (moving) pace = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed), 0.7f, 1.6f);
                    return moving ? Def.ClipFor("chase", "walk") : Def.ClipFor("idle");
                case MState.Attack:
                    return BossSwingClip();
                case MState.Kill:
                    return IsSecond ? Def.ClipFor("claw_kill", "idle") : Def.ClipFor("attack2", "attack");
                case MState.Pickup: return Def.ClipFor("claw_fire", "idle");
                // The flame's wind-up uses flame_start, falling back to the flame clip itself.
                case MState.Windup: return Def.ClipFor("flame_start", "flame");
                case MState.Spool: return Def.ClipFor("flame", "idle");
                case MState.Latched:
                case MState.Call: return Def.ClipFor("claw_hold", "idle");
                case MState.Dazed: return Def.ClipFor("flinch", "idle");
                default:
                    if (moving) pace = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 1.8f);
                    return moving ? Def.ClipFor("walk", "idle") : Def.ClipFor("idle");
            }
        }

        /// <summary>
        /// Plays a boss sound locally and, when `_thinking` is set, sends the key to `MonsterNet`
        /// as well. It makes no sound when the key has no clip or the boss is hidden.
        /// </summary>
        private void BossSfx(string key, float vol = 1f)
        {
            var clip = Def.Sound(key);
            if (clip == null || Hidden) return;
            _oneShot.PlayOneShot(Loud(clip, S("voice_gain", 1f)), vol);
            if (_thinking) MonsterNet.Instance.MasterSfx(NetId, key, vol, true);
        }

        /// <summary>
        /// Plays the wake sound through the 2D world source at `wake_gain`. Unlike `BossSfx` it has
        /// no hidden check and sends nothing over the network.
        /// </summary>
        private void PlayWake()
        {
            var clip = Def.Sound("wake");
            if (clip != null) _bWorld.PlayOneShot(Loud(clip, S("wake_gain", 1f)), 1f);
        }

    }
}
