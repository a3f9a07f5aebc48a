/*
 * Drives a monster each frame in two parts: posing and sound through Animate, and decisions
 * through Think. Animate works out horizontal speed and two running phases. It then either hands
 * off to AnimateClips, which picks one clip from a priority chain, or poses named body parts by
 * hand for each behaviour. Afterwards it schedules wail and footstep sounds. Think sends most
 * behaviours to their own think method; the rest run a state machine that usually goes Roam,
 * Notice, Windup/Stalk/Chase, Attack, Recover, then Investigate, Roam or Flee, with _stateTime
 * timing each state. The _nextStep field is shared between footsteps here and the tumble sound in
 * AnimateClips.
 */
using System;
using UnityEngine;

namespace CWRepoMonsters
{
    public partial class Monster : MonoBehaviour
    {
        void Animate(float dt)
        {
            // Only the horizontal part of the velocity counts, so falling or rising does not make
            // the legs walk.
            var speed = new Vector3(_velocity.x, 0f, _velocity.z).magnitude;
            // move is 0..1 of walk speed, and the divisor is never below 0.5. Example: WalkSpeed 2
            // and speed 1 give 0.5, while speed 3 gives 1. With WalkSpeed 0.2 the divisor is 0.5
            // instead, so move reaches 1 at 0.5 m/s.
            var move = Mathf.Clamp01(speed / Mathf.Max(0.5f, Def.WalkSpeed));
            // Advances at 3 rad/s even when standing, so idle motion keeps going. At speed 2 it
            // advances at 7.4 rad/s.
            _animPhase += dt * (3f + speed * 2.2f);
            // dt*speed is the distance moved, so this phase completes one 2π stride every 1.25 m
            // travelled and stops when the monster stands still.
            _walkPhase += dt * speed * Mathf.PI * 2f / 1.25f;
            var t = Time.time;
            if (Def.HasClips)
            {
                AnimateClips(dt, speed, t);
            }
            else
            {
                // A behaviour string not listed here gets no procedural pose at all. The sound
                // logic below still runs.
                switch (Def.Behaviour)
                {
                    case "hunter":
                        {
                            var phase = _walkPhase;
                            // Legs swing up to 18 degrees at full move, with opposite signs on
                            // left and right so they alternate.
                            var swing = Mathf.Sin(phase) * 18f * move;
                            Body.SwingBody("leg_l", Vector3.right, -swing);
                            Body.SwingBody("leg_r", Vector3.right, swing);
                            // Each knee lifts only on its own half of the cycle. The left knee
                            // rises while cos is positive and the right while it is negative,
                            // because Max clamps the other half to zero. The peak lift is 0.06.
                            Body.Offset("knee_l", new Vector3(0f, Mathf.Max(0f, Mathf.Cos(phase)) * 0.06f * move, 0f));
                            Body.Offset("knee_r", new Vector3(0f, Mathf.Max(0f, -Mathf.Cos(phase)) * 0.06f * move, 0f));
                            // The body rises most when sin(phase) is 0, which is where the legs
                            // cross. The peak rise is 0.025 at full move.
                            Body.Offset("body", new Vector3(0f, (1f - Mathf.Abs(Mathf.Sin(phase))) * 0.025f * move, 0f));
                            // While aiming, both arms rise 30 degrees and the head stops its slow
                            // side-to-side scan through the (1 - aim) factor.
                            var aim = State == MState.Windup || State == MState.Attack ? 1f : 0f;
                            Body.SwingBody("arm_l", Vector3.right, swing * 0.1f - 30f * aim);
                            Body.SwingBody("arm_r", Vector3.right, swing * 0.1f - 30f * aim);
                            Body.Swing("head", new Vector3(0f, Mathf.Sin(t * 0.7f) * 20f * (1f - aim), 0f));
                            // This is applied after the bob offset above, and only during the
                            // first 0.15 s of Attack.
                            if (State == MState.Attack && _stateTime < 0.15f)
                                Body.Offset("body", new Vector3(0f, 0f, -0.08f));   // recoil
                            break;
                        }
                    case "stalker":
                        {
                            Body.Offset("body", new Vector3(0f, Mathf.Sin(t * 1.3f) * 0.05f, 0f));
                            // Worked case: in Chase, reach 0.4 tilts the arms by -28 degrees plus
                            // up to 6 degrees of sway. In Windup or Attack they tilt the full -70.
                            var reach = State == MState.Windup || State == MState.Attack ? 1f
                                      : State == MState.Chase ? 0.4f : 0f;
                            Body.Swing("arm_l", new Vector3(-70f * reach + Mathf.Sin(t * 2f) * 6f, 0f, Mathf.Sin(t * 1.1f) * 5f));
                            Body.Swing("arm_r", new Vector3(-70f * reach + Mathf.Cos(t * 2f) * 6f, 0f, -Mathf.Sin(t * 1.1f) * 5f));
                            // The head pitches 20 degrees only in Attack. Its roll twitch grows
                            // from 1 to 4 degrees whenever the arms are reaching.
                            Body.Swing("head", new Vector3(State == MState.Attack ? 20f : 0f, Mathf.Sin(t * 0.5f) * 15f,
                                Mathf.Sin(t * 3.7f) * (reach > 0f ? 4f : 1f)));
                            break;
                        }
                    case "floater":
                        {
                            // The head tilts forward 10 degrees while chasing or attacking.
                            var open = State == MState.Chase || State == MState.Attack ? 1f : 0f;
                            Body.Offset("head", new Vector3(0f, Mathf.Sin(t * 1.6f) * 0.12f, 0f));
                            Body.Swing("head", new Vector3(10f * open + Mathf.Sin(t * 1.2f) * 4f, 0f, Mathf.Sin(t * 0.9f) * 6f));
                            // The jaw snaps open and shut through |sin(18t)|, up to 25 degrees,
                            // only during Attack.
                            Body.Swing("jaw", new Vector3(State == MState.Attack ? 25f * Mathf.Abs(Mathf.Sin(t * 18f)) : 0f, 0f, 0f));
                            // The chatter is throttled to at most one every 0.6 s by _nextChatter.
                            // AnimateClips uses the same field for clip-driven floaters.
                            if (open > 0f && t > _nextChatter)
                            {
                                PlayOnce("chatter", 0.6f);
                                _nextChatter = t + 0.6f;
                            }
                            break;
                        }
                    case "tumbler":
                        // The attack spin angle grows with _stateTime at 900 degrees per second.
                        // Outside Attack the spin is reset to zero before walking, so the last
                        // attack angle does not carry over.
                        if (State == MState.Attack)
                        {
                            Body.Swing("spin", new Vector3(_stateTime * 900f, 0f, 0f));
                        }
                        else
                        {
                            Body.Swing("spin", Vector3.zero);
                            Body.Walk(_animPhase * 1.4f, move, 35f);
                            // The hop bounce uses the same 1.4-scaled phase as the walk, so each
                            // bounce lines up with the stride.
                            Body.Offset("spin", new Vector3(0f, Mathf.Abs(Mathf.Sin(_animPhase * 1.4f)) * 0.12f * move, 0f));
                        }
                        // The windup crouch is set after the bounce above.
                        if (State == MState.Windup)
                            Body.Offset("spin", new Vector3(0f, -0.12f, 0f));
                        break;
                    case "runner":
                        {
                            var running = State == MState.Chase || State == MState.Flee;
                            // The stride is 45 degrees when chasing or fleeing and 25 otherwise,
                            // both scaled by move.
                            var amp = (running ? 45f : 25f) * move;
                            var legSwing = Mathf.Sin(_animPhase) * amp;
                            Body.SwingBody("leg_l", Vector3.right, legSwing);
                            Body.SwingBody("leg_r", Vector3.right, -legSwing);
                            // Each foot flexes only on its back-swing half. The left foot flexes
                            // while sin is negative and the right while it is positive.
                            Body.SwingBody("foot_l", Vector3.right, -Mathf.Max(0f, -Mathf.Sin(_animPhase)) * amp);
                            Body.SwingBody("foot_r", Vector3.right, -Mathf.Max(0f, Mathf.Sin(_animPhase)) * amp);
                            // raise ramps from 0 to 1 over the first 0.25 s of Attack. Windup
                            // gives -0.6, which turns the -140 arm angle into +84 degrees, pulling
                            // the arms back. Example: at 0.125 s into Attack raise is 0.5, so the
                            // arms are at -70. At exactly 0 s raise is 0, so the arms follow the
                            // legs for that frame.
                            var raise = State == MState.Attack ? Mathf.Clamp01(_stateTime / 0.25f)
                                      : State == MState.Windup ? -0.6f : 0f;
                            if (State == MState.Notice)
                            {
                                // The startle pose ramps in over the first 0.25 s of Notice. Arms
                                // spread ±65 degrees about the forward axis, and the head trembles
                                // at 40 rad/s.
                                var r = Mathf.Clamp01(_stateTime / 0.25f);
                                Body.SwingBody("arm_l", Vector3.forward, -65f * r);
                                Body.SwingBody("arm_r", Vector3.forward, 65f * r);
                                Body.SwingBody("body", Vector3.right, -12f * r);
                                Body.SwingBody("head", Vector3.right, -20f * r + Mathf.Sin(t * 40f) * 2f * r);
                            }
                            else
                            {
                                // When not raising, the arms counter-swing against the legs at 70%
                                // of the leg amplitude.
                                Body.SwingBody("arm_l", Vector3.right, raise != 0f ? -140f * raise : -legSwing * 0.7f);
                                Body.SwingBody("arm_r", Vector3.right, raise != 0f ? -140f * raise : legSwing * 0.7f);
                                Body.SwingBody("body", Vector3.right, running ? 15f : 0f);
                                Body.SwingBody("head", Vector3.right, 0f);
                                Body.Offset("body", new Vector3(0f, Mathf.Abs(Mathf.Cos(_animPhase)) * 0.05f * move, 0f));
                            }
                            break;
                        }
                }
            }

            // The wail runs on both the clip and the procedural path. The next wail is scheduled
            // 12 to 25 s ahead at random.
            if (Def.Sounds.ContainsKey("wail") && Time.time > _nextWail)
            {
                if (_nextWail > 0f) PlayOnce("wail", 0.7f);     // no wail right on spawn
                _nextWail = Time.time + UnityEngine.Random.Range(12f, 25f);
            }

            // Behaviours with their own footstep handling are skipped here.
            if (move > 0.3f && Def.Sounds.ContainsKey("step") && Time.time > _nextStep && State != MState.Attack
                && !(IsBoss && State == MState.Notice)
                && !(Def.Behaviour == "tumbler" && Def.HasClips)
                && Def.Legs == null && Def.Behaviour != "thumper" && Def.Behaviour != "baboon"
                && Def.Behaviour != "dog" && Def.Behaviour != "giant")
            {
                // A step_gain above 1 selects the heavy footstep: a boosted clip plus a camera
                // shake. The shake strength defaults to 0 and its range to 20 when the stats are
                // absent.
                var gain = Def.Stat("step_gain", 1f);
                // A hidden monster falls back to the plain step sound even when step_gain is above
                // 1.
                if (gain > 1f && !Hidden)
                {
                    var clip = Loud(Def.Sound("step"), gain);
                    if (clip != null) _oneShot.PlayOneShot(clip, Def.StepVolume);
                    BossFx.Shake(transform.position, Def.Stat("step_shake", 0f), 0.22f, Def.Stat("step_shake_range", 20f));
                }
                else
                    PlayOnce("step", Def.StepVolume);
                // The interval is π divided by the _animPhase rate, which is one step per half
                // phase cycle. Example: speed 2 gives π / 7.4, about 0.42 s. Standing still it
                // would be π / 3, about 1.05 s.
                _nextStep = Time.time + Mathf.PI / Mathf.Max(1f, 3f + speed * 2.2f);
            }
        }

        void AnimateClips(float dt, float speed, float t)
        {
            // This 0.3 m/s threshold decides between walk clips and idle clips throughout the
            // method.
            var moving = speed > 0.3f;
            var rate = 1f;
            // When the definition has Tumbles set and the monster is in Tumble, the root roll is
            // left untouched.
            if (!(State == MState.Tumble && Def.Tumbles))
            {
                // Pitch turns 420 degrees per second with a ±25 degree roll wobble, pivoting half
                // the body height up. The identity branch below resets any leftover roll once the
                // monster is out of these states.
                if (State == MState.Tumble)
                    Body.RootRoll(Quaternion.Euler(_stateTime * 420f, 0f, Mathf.Sin(_stateTime * 9f) * 25f), Vector3.up * Def.Height * 0.5f);
                else if (Def.Behaviour == "tumbler" && State == MState.Attack)
                    Body.RootRoll(Quaternion.Euler(_stateTime * 900f, 0f, 0f), Vector3.up * Def.Height * 0.5f);
                else
                    Body.RootRoll(Quaternion.identity, Vector3.zero);
            }
            // The tumble sound repeats every 0.45 s. It reuses _nextStep, the same field that
            // times footsteps in Animate.
            if (State == MState.Tumble && !Def.Tumbles && t > _nextStep)
            {
                PlayOnce("tumble", 0.9f);
                _nextStep = t + 0.45f;
            }

            // Each branch of the chain below assigns clip, and the first branch that matches wins.
            // rate stays 1 unless a branch changes it.
            ClipData clip;
            // For tumblers, PoseFlag is read as "in the air" and counts only while roaming or
            // investigating.
            var hopping = Def.Behaviour == "tumbler" && PoseFlag && (State == MState.Roam || State == MState.Investigate);
            if (Def.Behaviour == "tumbler")
            {
                // Takeoff and landing are found by comparing against last frame's _wasHopping.
                // _airT restarts only at takeoff.
                if (hopping && !_wasHopping)
                {
                    _airT = 0f;
                    PlayOnce("jump", 0.35f);
                }
                if (!hopping && _wasHopping) PlayOnce("land", 0.35f);
                _wasHopping = hopping;
                if (hopping) _airT += dt;
                if (State != MState.Attack)
                {
                    // The hop height follows half a sine over HopAir seconds. Example: with HopAir
                    // 0.6 and _airT 0.3, sin(π/2) gives the full HopHeight. From 0.6 s on the arc
                    // stays at 0.
                    var arc = hopping ? Mathf.Sin(Mathf.Clamp01(_airT / Def.HopAir) * Mathf.PI) * Def.HopHeight : 0f;
                    // After landing, the height eases back to 0 at 4 units per second instead of
                    // snapping.
                    _hopY = hopping ? arc : Mathf.MoveTowards(_hopY, 0f, dt * 4f);
                    Body.RootOffset(Vector3.up * _hopY);
                }
                else
                    _hopY = 0f;
            }

            // The spawn clip overrides everything else until _spawnAnimUntil has passed.
            if (Time.time < _spawnAnimUntil)
                clip = Def.ClipFor("spawn", "idle");
            else if (GnomeStatue)
            {
                clip = Def.ClipFor("idle");
                // A rate of 0 holds the statue frozen on its idle pose.
                rate = 0f;
            }
            else if (IsL4D)
                clip = L4DClip(speed, ref rate);
            else if (IsBoss)
                clip = BossClip(speed, ref rate);
            else if (Def.Behaviour == "gnome" && (State == MState.Carried || State == MState.Thrown))
                clip = Def.ClipFor(State == MState.Carried ? "carried" : "flying", "idle");
            else if (Def.Behaviour == "thrower" && State != MState.Attack && State != MState.Recover && State != MState.Notice)
            {
                // For throwers, PoseFlag means it is holding something.
                var carrying = PoseFlag;
                // Pickup and Windup come first. Otherwise the carry variants are chosen while
                // PoseFlag is set, each falling back to the plain walk or idle clip.
                clip = State == MState.Pickup ? Def.ClipFor("pickup", "idle")
                     : State == MState.Windup ? Def.ClipFor("windup", "carry_idle", "idle")
                     : carrying ? (moving ? Def.ClipFor("carry_walk", "walk") : Def.ClipFor("carry_idle", "idle"))
                     : moving ? Def.ClipFor("walk", "idle") : Def.ClipFor("idle");
                // Example: speed 3 with WalkSpeed 1.5 gives 2, the cap. The 0.3 floor on the
                // divisor avoids dividing by zero.
                if (moving) rate = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 2f);
            }
            else if (Def.Behaviour == "flea"
                     && (State == MState.Perched || State == MState.Windup || State == MState.Latched || State == MState.Cling
                         || (!moving && State != MState.Dazed)))
            {
                // Unlike speed, this uses the full velocity, vertical part included.
                var crawling = _velocity.magnitude > 0.3f;
                clip = State == MState.Perched && PoseFlag ? Def.ClipFor("climb", "idle")
                     : State == MState.Windup ? Def.ClipFor("fall", "idle")
                     : State == MState.Latched ? Def.ClipFor("latched", "idle")
                     : crawling ? Def.ClipFor("walk", "idle") : Def.ClipFor("idle");
                // The rate follows crawl speed only when the chosen clip is the same object that
                // ClipFor("walk") returns.
                if (clip == Def.ClipFor("walk") && crawling)
                    rate = Mathf.Clamp(_velocity.magnitude / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 2f);
                else if (!(State == MState.Latched || State == MState.Windup || (State == MState.Perched && PoseFlag)))
                    rate = 0.05f;       // nearly still while resting
            }
            else if (Def.Behaviour == "thumper" && State == MState.Dazed)
            {
                // With no die clip, clip stays null and nothing new is played.
                var die = Def.ClipFor("die");
                // The reverse has to take exactly the time left in the daze. At rate 2 it lasts
                // Length/2, so it starts that long before _thDazeFor. Example: Length 2 and
                // _thDazeFor 5 play the fall forward, then reverse from 4 s to 5 s.
                if (die != null && _stateTime > _thDazeFor - die.Length / 2f)
                {
                    // Play the fall backwards to get up again.
                    if (!_thReversing)
                    {
                        Body.PlayReverse(die, 2f);
                        // Setting _thReversing makes PlayReverse start only once, and a null clip
                        // keeps Body.Play below from interrupting it.
                        _thReversing = true;
                    }
                    clip = null;
                }
                else
                {
                    clip = die;
                    rate = 2f;
                    // Clearing the flag here lets the next daze reverse again.
                    _thReversing = false;
                }
            }
            else if (Def.Behaviour == "baboon")
                clip = BaboonClip(speed, ref rate);
            else if (Def.Behaviour == "dog")
                clip = DogClip(speed, ref rate);
            else if (Def.Behaviour == "giant")
                clip = GiantClip(speed, ref rate);
            else if (hopping)
                clip = _airT < Def.HopAir * 0.5f ? Def.ClipFor("hop", "idle") : Def.ClipFor("fall", "hop", "idle");
            else if (Def.Behaviour == "tumbler" && (State == MState.Roam || State == MState.Investigate)
                     && Body.Current == Def.ClipFor("fall"))
                clip = Def.ClipFor("land", "idle");
            else if (Def.Behaviour == "tumbler" && (State == MState.Roam || State == MState.Investigate)
                     && Body.Current == Def.ClipFor("land") && !Body.CurrentFinished)
                clip = Def.ClipFor("land");
            else
            {
                switch (State)
                {
                    case MState.Tumble:
                        clip = Def.ClipFor("tumble", "idle");
                        break;
                    case MState.GetUp:
                        clip = Def.ClipFor("getup", "idle");
                        break;
                    case MState.Notice:
                        clip = Def.ClipFor("notice", "idle");
                        break;
                    case MState.Chase:
                        clip = Def.ClipFor("chase", "walk", "idle");
                        // Thumper example: speed 12 gives 2.5, clamped to 0.8..4. For others with
                        // ChaseSpeed 5 the divisor is 3, so speed 5 gives about 1.67, clamped to
                        // 0.8..2.
                        rate = Def.Behaviour == "thumper"
                            ? Mathf.Clamp(speed / 12f * 2.5f, 0.8f, 4f)
                            : Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed * 0.6f), 0.8f, 2f);
                        break;
                    case MState.Flee:
                        clip = Def.ClipFor("flee", "chase", "walk", "idle");
                        rate = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed * 0.6f), 0.8f, 2f);
                        break;
                    case MState.Windup:
                        clip = Def.ClipFor("windup", "notice", "idle");
                        break;
                    case MState.Attack:
                        clip = Def.ClipFor("attack", "windup", "idle");
                        break;
                    case MState.Recover:
                        clip = Def.ClipFor("recover", "idle");
                        // The thumper's recover clip runs at 8% speed, almost holding still.
                        if (Def.Behaviour == "thumper") rate = 0.08f;
                        break;
                    case MState.Frozen:
                        // A _frozenClip that has been set takes priority over the stop clip.
                        clip = _frozenClip ?? Def.ClipFor("stop", "idle");
                        break;
                    case MState.Spool:
                        clip = Def.ClipFor("spool", "idle");
                        break;
                    case MState.Dazed:
                        clip = Def.ClipFor("dazed", "idle");
                        break;
                    case MState.Perched:
                        clip = Def.ClipFor("idle");
                        break;
                    case MState.Investigate:
                        clip = moving ? Def.ClipFor("investigate", "walk", "idle") : Def.ClipFor("idle");
                        if (moving) rate = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 2f);
                        break;
                    default:
                        clip = moving ? Def.ClipFor("walk", "idle") : Def.ClipFor("idle");
                        if (moving) rate = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 2f);
                        break;
                }
            }

            // Procedural legs are only used when the definition has Legs, and are turned off in
            // Attack, Spool and Dazed.
            Body.ProceduralLegs = Def.Legs != null && State != MState.Attack && State != MState.Spool && State != MState.Dazed;
            if (Def.Behaviour == "hoarder")
            {
                // The hold overlay shows while PoseFlag is set and is removed with null otherwise.
                Body.SetOverlay(PoseFlag ? Def.ClipFor("hold") : null);
                var flying = State == MState.Chase || State == MState.Windup || State == MState.Attack || State == MState.Recover;
                // The hoarder eases toward FlyHeight while chasing or fighting and back to the
                // ground otherwise, at 2.5 units per second.
                _flyY = Mathf.MoveTowards(_flyY, flying ? Def.FlyHeight : 0f, dt * 2.5f);
                Body.RootOffset(Vector3.up * _flyY);
            }
            if (clip != null)
                Body.Play(clip, State == MState.Attack || State == MState.Frozen ? 0f : 0.2f, rate);
            // Tick runs after Play, so the behaviour extras below see this frame's updated pose.
            Body.Tick(dt);
            if (Def.Behaviour == "thumper") ThumperStomps();
            if (Def.Behaviour == "baboon") BaboonExtras(speed);
            if (Def.Behaviour == "dog") DogSteps(speed);
            if (Def.Behaviour == "giant") GiantExtras(speed, dt);
            if (IsL4D) L4DExtras(dt);
            if (IsBoss) BossExtras(dt);
            CryWhileFleeing();
            if (Def.Behaviour == "floater")
            {
                // The shiver is only added while Dazed, as fast mixed sines 0.04 in size.
                var shiver = State == MState.Dazed
                    ? new Vector3(Mathf.Sin(t * 47f), Mathf.Sin(t * 39f) * 0.5f, Mathf.Cos(t * 43f)) * 0.04f
                    : Vector3.zero;
                // The floater bob is applied to the root here, unlike the head offset used in the
                // procedural path.
                Body.RootOffset(new Vector3(0f, Mathf.Sin(t * 1.6f) * 0.12f, 0f) + shiver);
                if ((State == MState.Chase || State == MState.Attack) && t > _nextChatter)
                {
                    PlayOnce("chatter", 0.6f);
                    _nextChatter = t + 0.6f;
                }
            }
        }

        // Where the eyes are: near the top of the body.
        Vector3 Eye { get { return transform.position + Vector3.up * Def.Height * 0.85f; } }
        /// <summary>
        /// Returns the shared AI settings held in Plugin.Cache.
        /// </summary>
        static AiDef Ai
        {
            get { return Plugin.Cache.Ai; }
        }
        bool CanSee(Target t)
        {
            var head = t.Head;
            if (Vector3.Distance(Eye, head) > Def.SeeRange) return false;
            // Sight fails beyond SeeRange, or when any non-trigger collider on SightMask lies
            // between the eye and the target's head.
            return !Physics.Linecast(Eye, head, SightMask, QueryTriggerInteraction.Ignore);
        }
        bool Immune(Target t)
        {
            // Only definitions with PerTargetCooldown give immunity. A target with no entry, or
            // whose time has passed, is not immune.
            return Def.PerTargetCooldown && _immuneUntil.TryGetValue(t.Key, out var until) && Time.time < until;
        }
        // Nearest target in sight.  One still under its per-target cooldown is
        // only returned when no other target is in sight.
        Target FindSeen()
        {
            Target seen = null, behind = null;
            var seenDist = float.MaxValue;
            var behindDist = float.MaxValue;
            foreach (var t in Target.All())
            {
                // Distance is measured from the monster's position to the target's centre, while
                // sight is checked from Eye.
                var d = Vector3.Distance(transform.position, t.Center);
                if (!CanSee(t)) continue;
                if (Immune(t)) { if (d < behindDist) { behindDist = d; behind = t; } continue; }
                if (d < seenDist) { seenDist = d; seen = t; }
            }
            return seen ?? behind;
        }
        bool HunterListen()
        {
            // Body contact first.
            foreach (var t in Target.All())
            {
                // Bump range uses flat ground distance. The first target found in Target.All order
                // wins, not the nearest one.
                if (Vector3.Distance(Flat(t.Ground), Flat(transform.position)) >= Def.BumpRange) continue;
                Log.Info($"{Def.Name} #{NetId} was bumped by {t.Name}");
                Acquire(t);
                _shootPoint = false;
                SetState(MState.Notice);
                return true;
            }
            var heard = Hearing.Loudest(transform.position, Def.HearRange);
            // A Perceived value of zero or less means nothing was heard.
            if (heard.Perceived <= 0f) return false;
            var d = Vector3.Distance(transform.position, heard.Pos);
            // Loud and close: it shoots at the noise.  Noises without a target
            // are shot at as a spot.
            if (heard.Perceived >= Def.LoudNoise && d <= Def.ShootRange)
            {
                // TargetActor -1 with _shootPoint set makes Windup and Recover use _noisePoint
                // instead of a target.
                if (heard.Target != null) { Acquire(heard.Target); _shootPoint = false; }
                else { _target = null; TargetActor = -1; _shootPoint = true; _noisePoint = heard.Pos; }
                SetState(MState.Notice);
                return true;
            }
            if (heard.Perceived >= Def.SoftNoise)
            {
                // A new sound every frame would restart the walk and keep the
                // monster from ever reaching it.  A source within a few metres
                // of the last one only extends the search.
                bool fresh = State != MState.Investigate
                             || Vector3.Distance(heard.Pos, _heardPos) > 3f;
                // Returns true only for a fresh sound. An extension returns false even though
                // something was heard.
                if (fresh)
                {
                    _heardPos = heard.Pos;
                    StartInvestigate(heard.Pos);
                    Log.Info($"{Def.Name} #{NetId} heard something ({heard.Perceived:F2}) and investigates {(heard.Target != null ? heard.Target.Name : "a noise")}");
                }
                else
                    _investigateUntil = Mathf.Max(_investigateUntil,
                        Time.time + Def.InvestigateTime * 0.5f);
                // Extending never shortens the search: it keeps whichever end time is later.
                return fresh;
            }
            return false;
        }
        // Keep the point inside the leash radius.
        Vector3 ClampToLeash(Vector3 p)
        {
            // A leash of zero or less turns clamping off.
            if (_leash <= 0f) return p;
            var off = Flat(p) - Flat(_leashCenter);
            if (off.magnitude > _leash) off = off.normalized * _leash;
            // The height is taken from the leash centre, not from p. Example: centre (0,0,0),
            // leash 5, p (6,2,8) gives offset length 10, scaled to (3,4), so the result is
            // (3,0,4).
            return new Vector3(_leashCenter.x + off.x, _leashCenter.y, _leashCenter.z + off.z);
        }
        void StartInvestigate(Vector3 point)
        {
            point = ClampToLeash(point);
            _investigatePoint = point;
            _investigateWander = point;
            _investigateUntil = Time.time + Def.InvestigateTime;
            // A repick time of 0 means a new wander point is chosen on the first arrival.
            _investigateRepick = 0f;
            // The old path is cleared so movement aims at the new point.
            _path.Clear();
            SetState(MState.Investigate);
        }
        void Investigate(float dt)
        {
            if (Time.time > _investigateUntil)
            {
                SetState(MState.Roam);
                return;
            }

            // Once within 1 m of the wander point, the monster waits 0.8 to 2 s and then picks
            // another spot near the investigate point. A leashed monster picks inside a sphere of
            // the leash radius, clamped back onto the leash.
            if (Vector3.Distance(Flat(transform.position), Flat(_investigateWander)) < 1f)
            {
                _investigateRepick -= dt;
                if (_investigateRepick <= 0f)
                {
                    _investigateRepick = UnityEngine.Random.Range(0.8f, 2f);
                    _investigateWander = _leash > 0f
                        ? ClampToLeash(_investigatePoint + UnityEngine.Random.insideUnitSphere * _leash)
                        : PickPointNear(_investigatePoint, 0.5f, Def.InvestigateRadius);
                }
            }
            else
                MoveTowards(_investigateWander, Def.WalkSpeed * 1.3f, dt);

            // Listening waits 0.3 s into the state. A fresh sound restarts the investigation
            // through StartInvestigate.
            if (_stateTime > 0.3f) HunterListen();
        }
        void Acquire(Target t)
        {
            _target = t;
            TargetActor = t.ActorId;
            _lostSight = 0f;
            _lastSeen = t.Ground;
            _searching = false;
            // Each acquisition draws a new random give-up time between the AI's LoseSightMin and
            // LoseSightMax.
            _giveUpAfter = UnityEngine.Random.Range(Ai.LoseSightMin, Ai.LoseSightMax);
        }
        void Think(float dt)
        {
            // Without a PlayerHandler instance, no thinking happens at all.
            if (PlayerHandler.instance == null) return;
            // The behaviour string checks come before IsL4D and IsBoss, so a matching behaviour
            // takes precedence over those flags.
            if (Def.Behaviour == "thrower") { ThinkThrower(dt); return; }
            if (Def.Behaviour == "coilhead") { ThinkCoil(dt); return; }
            if (Def.Behaviour == "spider") { ThinkSpider(dt); return; }
            if (Def.Behaviour == "hoarder") { ThinkHoarder(dt); return; }
            if (Def.Behaviour == "flea") { ThinkFlea(dt); return; }
            if (Def.Behaviour == "thumper") { ThinkThumper(dt); return; }
            if (Def.Behaviour == "baboon") { ThinkBaboon(dt); return; }
            if (Def.Behaviour == "dog") { ThinkDog(dt); return; }
            if (Def.Behaviour == "giant") { ThinkGiant(dt); return; }
            if (IsL4D) { ThinkL4D(dt); return; }
            if (IsBoss) { ThinkBoss(dt); return; }
            if (Def.Behaviour == "gnome") { ThinkGnome(dt); return; }
            if (Def.StalkSpeed > 0f)
            {
                RobeGaze();
                if (this == null) return;      // the gaze check may have destroyed it
            }

            if (Def.LightCounter) CheckFlashlights();
            switch (State)
            {
                case MState.Dazed:
                    // After _dazedFor seconds the monster flees instead of resuming its old state.
                    if (_stateTime > _dazedFor) StartFlee();
                    break;
                case MState.Roam:
                    Roam(dt);
                    if (Time.time < _ignoreUntil) break;     // just ran away — don't go after again yet
                    // Roam must last at least 1 s before any detection. While _hopAir is set, the
                    // sight search is skipped.
                    if (_stateTime >= 1f)
                    {
                        if (Def.Behaviour == "hunter")
                        {
                            HunterListen();
                        }
                        else if (!_hopAir)
                        {
                            var spotted = FindSeen();
                            if (spotted != null) { Acquire(spotted); SetState(MState.Notice); }
                        }
                    }
                    break;
                case MState.Investigate:
                    if (Def.Behaviour == "floater") CalmSearch(dt); else Investigate(dt);
                    break;
                case MState.Notice:
                    FaceTowards(TargetPos(), dt, Def.Behaviour == "hunter"
                        ? 720f : 360f);                // snaps onto the player — a turn-to-face spin chase never starts
                    // When Notice ends, hunters and tumblers go straight to Windup, stalkers
                    // (StalkSpeed above 0) to Stalk, and all others to Chase.
                    if (_stateTime > Def.NoticeTime)
                        SetState(Def.Behaviour == "hunter" || Def.Behaviour == "tumbler" ? MState.Windup
                                 : Def.StalkSpeed > 0f ? MState.Stalk : MState.Chase);
                    break;
                case MState.Stalk:
                    Stalk(dt);
                    break;
                case MState.Flee:
                    Flee(dt);
                    break;
                case MState.Tumble:
                    Tumble(dt);
                    break;
                case MState.GetUp:
                    // GetUp lasts as long as the getup clip, or 1.2 s if there is none.
                    if (_stateTime > (Def.ClipFor("getup")?.Length ?? 1.2f))
                        SetState(MState.Roam);
                    break;
                case MState.Chase:
                    Chase(dt);
                    break;
                case MState.Windup:
                    // The hunter may swing at the spot it heard even without a target.
                    if (_target == null || !_target.Valid)
                    { if (!_shootPoint) { SetState(MState.Roam); break; } }
                    FaceTowards(TargetPos(), dt, Def.Behaviour == "hunter"
                        ? 720f : 400f);
                    if (Def.Behaviour != "hunter" && Def.Behaviour != "tumbler") MoveTowards(_target.Ground, Def.ChaseSpeed * 0.75f, dt);
                    // After Def.Windup seconds the aim point, leap origin and hit flag are fixed
                    // for the coming Attack.
                    if (_stateTime > Def.Windup)
                    {
                        _attackPoint = TargetPos();
                        _leapFrom = transform.position;
                        _hitDone = false;
                        // It swings at where the target was when the windup ended.
                        SetState(MState.Attack);
                    }
                    break;
                case MState.Attack:
                    Attack(dt);
                    break;
                case MState.Recover:
                    // Per-target-cooldown monsters and runners wait Def.Recover; the rest wait
                    // Def.Cooldown.
                    var cool = Def.PerTargetCooldown || Def.Behaviour == "runner" ? Def.Recover : Def.Cooldown;
                    if (_stateTime > cool)
                    {
                        // The hunter goes back to investigating the heard spot or the spot it
                        // attacked, whichever applies.
                        if (Def.Behaviour == "hunter")
                            StartInvestigate(_shootPoint ? _noisePoint : _attackPoint);
                        else if (Def.Behaviour == "tumbler")
                            SetState(MState.Roam);       // tumbles off
                        else if (Def.Behaviour == "runner")
                            StartFlee();                 // hits and runs
                        else
                        {
                            // Re-pick the target on the way out of Recover: switch to
                            // another target in sight, or to the same one once its
                            // per-target cooldown has run out.
                            var seen = FindSeen();
                            // A different target in sight is taken at once; the same target is
                            // taken again only when it is no longer immune.
                            if (seen != null && (seen.Key != _target?.Key || !Immune(seen))) Acquire(seen);
                            // A valid target leads to Stalk for stalkers that are not enraged,
                            // otherwise to Chase. With no valid target the monster roams.
                            SetState(_target != null && _target.Valid
                                         ? (Def.StalkSpeed > 0f && !_enraged ? MState.Stalk : MState.Chase) : MState.Roam);
                        }
                    }
                    break;
            }
            // Ground snapping is applied only while roaming.
            if (State == MState.Roam && Def.Behaviour != "floater")        // floaters hover, no gravity
                StickToGround();
            if (Def.Behaviour == "floater") Hover(dt);
        }

        void StartFlee()
        {
            _target = null;
            TargetActor = -1;
            _fleePoint = PickFleePoint();
            // A new flee point is picked every 3 s while fleeing.
            _fleeRepick = 3f;
            _path.Clear();
            Log.Info($"{Def.Name} #{NetId} hit and runs to {_fleePoint}");
            SetState(MState.Flee);
        }
        void Flee(float dt)
        {
            _fleeRepick -= dt;
            if (_fleeRepick <= 0f)
            {
                _fleeRepick = 3f;
                _fleePoint = PickFleePoint();
            }
            MoveTowards(_fleePoint, Def.ChaseSpeed, dt);
            if (_leaving) return;                                // walking off the map — the chase is over
            // Example with FleeTime 8: fleeing ends at 8 s, or from 4 s on once the monster is
            // within 1.5 m of the flee point.
            var arrived = Vector3.Distance(Flat(transform.position), Flat(_fleePoint)) < 1.5f;
            // Stops after FleeTime, or after half of it once it has reached its flee point.
            if (_stateTime > Def.FleeTime || (arrived && _stateTime > Def.FleeTime * 0.5f))
            {
                _ignoreUntil = Time.time + Def.ReengageDelay;          // don't circle straight back into whoever it just ran from
                Log.Info($"{Def.Name} #{NetId} stops fleeing, nearest target {NearestTargetDistance():F0} m away");
                SetState(MState.Roam);
            }
        }
        float NearestTargetDistance()
        {
            // Returns float.MaxValue when there are no targets.
            var best = float.MaxValue;
            foreach (var t in Target.All()) best = Mathf.Min(best, Vector3.Distance(t.Center, transform.position));
            return best;
        }
    }
}
