/*
 * Drives L4D-style monster behaviour: a per-tick tank state machine (notice, chase, punch, rock
 * pickup, roam), clip and playback-pace choice by state, per-frame extras (ambient chatter, the
 * charger's pound sound, theme music, the smoker's tongue line, the tank's rock in hand),
 * state-entry sounds, spider wall pose and footsteps, and nest and web planning. ThinkTankL4D
 * enters Pickup with _l4dRockOut cleared; L4DExtras then shows the rock between the hands and
 * throws it once at rock_at, and TankRockHit applies its hit. MakeNest must run FillNest before
 * PlanWebs, since webs are placed from the cells the fill measured. These methods coordinate
 * across frames through shared fields such as _stateTime, _target, _l4dRockOut and the cooldowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace CWRepoMonsters
{
    public partial class Monster : MonoBehaviour
    {
        // --- L4D ------------------------------------------------------------
        void ThinkTankL4D(float dt)
        {
            // Holds until the notice clip ends, capped at 2.4 s, or 1.5 s with no clip; a 3 s clip
            // therefore switches to Chase after 2.4 s.
            if (State == MState.Notice)
            {
                FaceTowards(TargetPos(), dt, 200f);
                var clip = Def.ClipFor("notice");
                if (_stateTime > (clip != null ? Mathf.Min(clip.Length, 2.4f) : 1.5f)) SetState(MState.Chase);
                return;
            }
            if (State == MState.Chase)
            {
                // When L4DKeepTarget returns false, the tick ends here and nothing else in Chase
                // runs.
                if (!L4DKeepTarget(dt)) return;
                float d = FlatDist(transform.position, _target.Ground);
                // The punch is checked before the throw, so it wins when both are ready. Reach
                // adds punch_lead (default 1.5) to attack range and body radius, so the swing
                // starts before contact. _l4dHitDone is cleared so the new swing can land.
                if (_l4dCd <= 0f && InReach(_target, Def.AttackRange + Def.Radius + S("punch_lead", 1.5f)))
                { _l4dHitDone = false; SetState(MState.Attack); return; }
                // A throw needs a visible target at a flat distance between throw_min and
                // throw_range (defaults 8 to 30 m). The cooldown is charged on entering Pickup, so
                // an interrupted pickup still costs the full cooldown.
                if (_l4dThrowCd <= 0f && CanSee(_target) && d >= S("throw_min", 8f) && d <= S("throw_range", 30f))
                { _l4dRockOut = false; _l4dThrowCd = S("throw_cooldown", 9f); SetState(MState.Pickup); return; }
                // Heads for _lastSeen rather than the target itself, so it keeps going to the last
                // known spot.
                MoveTowards(_lastSeen, Def.ChaseSpeed, dt);
                return;
            }
            if (State == MState.Windup)
            {
                if (!ValidTarget()) { SetState(MState.Roam); return; }
                FaceTowards(_target.Center, dt, 500f);
                if (_stateTime > Def.Windup) { _l4dHitDone = false; SetState(MState.Attack); }
                return;
            }
            if (State == MState.Attack)
            {
                if (ValidTarget())
                {
                    // Closes in to 0.6 of attack range plus radius, which is tighter than the hit
                    // check below, so the target stays in reach when the punch lands.
                    if (!InReach(_target, Def.AttackRange * 0.6f + Def.Radius))
                        MoveTowards(_target.Ground, Def.ChaseSpeed, dt);
                    else
                        FaceTowards(_target.Center, dt, 300f);
                }
                // The hit is applied once per swing at punch_at (default 0.55 s); _l4dHitDone
                // blocks repeats on later ticks.
                if (!_l4dHitDone && _stateTime > S("punch_at", 0.55f))
                {
                    _l4dHitDone = true;
                    // Every target is tested, not only _target: pinned ones are skipped, and the
                    // rest must be within reach plus 0.4 and within 70° of facing. The knock
                    // direction sums the flat unit offset and forward, so a target off to the side
                    // flies outward and ahead.
                    foreach (var t in Target.All())
                    {
                        if (Pins.Instance.IsPinned(t.ActorId)) continue;
                        if (!InReach(t, Def.AttackRange + Def.Radius + 0.4f)) continue;
                        if (Vector3.Angle(transform.forward, Flat(t.Ground - transform.position)) > 70f) continue;
                        Log.Info($"{Def.Name} #{NetId} punches {t.Name} flying");
                        L4DKnock(t, Flat(t.Ground - transform.position).normalized + transform.forward,
                            Def.Damage, S("punch_force", 30f), 2.5f);
                        PlayOnce("punch");
                        _l4dFlag = true;
                    }
                }
                var clip = Def.ClipFor("attack");
                // After the attack clip, or 1 s without one, the cooldown starts and the monster
                // returns to Chase or Roam.
                if (_stateTime > (clip != null ? clip.Length : 1f))
                { _l4dCd = Def.Cooldown; SetState(ValidTarget() ? MState.Chase : MState.Roam); }
                return;
            }
            if (State == MState.Pickup)
            {
                if (ValidTarget()) FaceTowards(_target.Center, dt, 240f);
                // Pickup lasts 0.4 s past rock_at, when L4DExtras releases the rock, so the throw
                // happens before the state changes.
                if (_stateTime > S("rock_at", 2.62f) + 0.4f)
                    SetState(ValidTarget() ? MState.Chase : MState.Roam);
                return;
            }
            // Every other state, Roam included, is handled by L4DRoam.
            L4DRoam(dt);
        }

        // Called when a thrown rock hits a target.
        public void TankRockHit(Target t, Vector3 dir)
        {
            Log.Info($"{Def.Name} #{NetId}'s rock hits {t.Name}");
            _l4dFlag = true;
            // A pinned target takes rock damage with zero force; any other target is knocked back
            // with rock_force.
            if (Pins.Instance.IsPinned(t.ActorId))
                t.Hit(S("rock_damage", 24f), Vector3.zero, 0f);
            else
                L4DKnock(t, dir, S("rock_damage", 24f), S("rock_force", 18f), 2f);
        }
        // --- L4D animation pick --------------------------------------------
        ClipData L4DClip(float speed, ref float pace)
        {
            // Below 0.3, speed counts as standing. pace is only written in moving cases (and
            // always in Flee), so otherwise the caller's value is kept.
            bool moving = speed > 0.3f;
            string walk = "walk";
            switch (State)
            {
                case MState.Notice: return Def.ClipFor("notice", "idle");
                case MState.Stalk:
                    // Stalking faster than 1.4 times walk speed switches to the chase clip; with
                    // WalkSpeed 2 and ChaseSpeed 5, a speed of 3.5 exceeds 2.8 and gets pace 3.5/5
                    // = 0.7.
                    if (moving && speed > Def.WalkSpeed * 1.4f) { pace = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed), 0.7f, 1.6f); return Def.ClipFor("chase", walk); }
                    if (moving) pace = Mathf.Clamp(speed / Mathf.Max(0.5f, Def.WalkSpeed), 0.6f, 2f);
                    return moving ? Def.ClipFor(walk, "idle") : Def.ClipFor("idle");
                case MState.Chase:
                    // Pace is speed over chase speed, clamped to 0.7 to 1.6, with chase speed
                    // floored at 1; speed 4 against ChaseSpeed 5 gives 0.8.
                    if (moving) pace = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed), 0.7f, 1.6f);
                    return moving ? Def.ClipFor("chase", walk) : Def.ClipFor("idle");
                case MState.Windup: return Def.ClipFor("windup", "idle");
                // The smoker's attack plays the windup clip and falls back to attack; other
                // behaviours use attack, then idle.
                case MState.Attack: return Def.Behaviour == "l4d_smoker" ? Def.ClipFor("windup", "attack") : Def.ClipFor("attack", "idle");
                case MState.Latched:
                    // For the smoker, PoseFlag chooses choke or drag, and each clip is the other's
                    // fallback.
                    if (Def.Behaviour == "l4d_smoker") return Def.ClipFor(PoseFlag ? "choke" : "drag", PoseFlag ? "drag" : "choke");
                    return Def.ClipFor("pin", "idle");
                case MState.Kill: return Def.ClipFor("pound", "idle");
                case MState.Recover: return Def.ClipFor("recover", "idle");
                case MState.Dazed: return Def.ClipFor("knockoff", "dazed", "idle");
                case MState.Sit: return Def.ClipFor("idle");
                case MState.Posture: return Def.ClipFor("agitated", "idle");
                // Flee always sets pace, against 70% of chase speed, so standing still still gets
                // the 0.7 minimum.
                case MState.Flee: pace = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed * 0.7f), 0.7f, 1.6f); return Def.ClipFor("flee", "chase");
                case MState.Pickup: return Def.ClipFor("throw", "attack");
                default:
                    if (moving) pace = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 1.8f);
                    return moving ? Def.ClipFor(walk, "idle") : Def.ClipFor("idle");
            }
        }

        // --- L4D per-frame extras ------------------------------------------
        void L4DExtras(float dt)
        {
            // _l4dChatter is the earliest time for the next chatter sound; each branch plays one
            // and reschedules with a random delay.
            float now = Time.time;
            if (now > _l4dChatter)
            {
                if (State == MState.Latched && Def.Behaviour == "l4d_hunter") { PlayOnce("shred"); _l4dChatter = now + UnityEngine.Random.Range(0.6f, 1.1f); }
                else if (State == MState.Latched && Def.Behaviour == "l4d_smoker") { PlayOnce("choke", 0.8f); _l4dChatter = now + UnityEngine.Random.Range(1.5f, 2.5f); }
                else if (State == MState.Kill) { PlayOnce("pummel"); _l4dChatter = now + UnityEngine.Random.Range(1f, 1.6f); }
                else if (State == MState.Posture) { PlayOnce("growl", 0.8f); _l4dChatter = now + UnityEngine.Random.Range(2f, 4f); }
                else if (State == MState.Roam || State == MState.Stalk || State == MState.Chase)
                { PlayOnce(Def.Behaviour == "l4d_smoker" && UnityEngine.Random.value < 0.5f ? "cough" : (Def.Behaviour == "l4d_tank" && State == MState.Chase ? "growl" : "idle"), 0.7f); _l4dChatter = now + UnityEngine.Random.Range(3f, 7f); }
                else _l4dChatter = now + 1f;
            }
            // Charger: the smash sound as the fists come down.
            if (State == MState.Kill && Def.Behaviour == "l4d_charger")
            {
                var clip = Def.ClipFor("pound", "idle");
                if (clip != null && clip.Length > 0.1f)
                {
                    // ph is the position within the looping pound clip, from 0 to 1; a 1.2 s clip
                    // at _stateTime 2.7 gives 0.3/1.2 = 0.25. Smash plays when ph crosses
                    // pound_hit_at between frames, and the wrap back near 0 arms the next cycle.
                    float ph = (_stateTime % clip.Length) / clip.Length;
                    float hitAt = S("pound_hit_at", 0.45f);
                    if (_l4dPoundPhase < hitAt && ph >= hitAt) PlayOnce("smash");
                    _l4dPoundPhase = ph;
                }
                else _l4dPoundPhase = 0f;
            }
            else _l4dPoundPhase = 0f;

            // theme song per state
            L4DTheme();
            // Smoker tongue: a line from the mouth to the victim while shooting/dragging.
            if (_tongue != null)
            {
                // The line renders only during Attack (tongue shot) and Latched (holding).
                bool show = State == MState.Attack || State == MState.Latched;
                _tongue.enabled = show;
                if (show)
                {
                    Vector3 mouth = SmokerMouth();
                    // If no target carries TargetActor, the tongue ends one unit in front of the
                    // mouth.
                    Vector3 end = mouth + transform.forward;
                    foreach (var t in Target.All())
                        if (t.ActorId == TargetActor)
                        {
                            Vector3 head = t.Head - Vector3.up * 0.2f;
                            if (State == MState.Latched) end = head;
                            else
                            {
                                // During Attack the tongue grows at tongue_speed (default 28 m/s)
                                // from state start; after 0.25 s it is 7 m, capped at the distance
                                // to the head.
                                float len = Mathf.Min(Vector3.Distance(mouth, head), _stateTime * S("tongue_speed", 28f));
                                end = mouth + (head - mouth).normalized * len;
                            }
                        }
                    _tongue.SetPosition(0, mouth); _tongue.SetPosition(1, end);
                }
            }

            if (Def.Behaviour == "l4d_tank")
            {
                // Needs the rock and hand_r slots; hand_l is optional, and with it the rock sits
                // midway between both hands.
                var rock = Body.Slot("rock"); var handR = Body.Slot("hand_r"); var handL = Body.Slot("hand_l");
                if (rock != null && handR != null)
                {
                    Vector3 p = handL != null ? (handR.position + handL.position) * 0.5f : handR.position;
                    // The rock is visible only between rock_grab and rock_at while in Pickup.
                    bool show = State == MState.Pickup && _stateTime > S("rock_grab", 0.95f) && _stateTime < S("rock_at", 2.62f);
                    if (rock.gameObject.activeSelf != show) rock.gameObject.SetActive(show);
                    if (show) rock.position = p;
                    // Released once when rock_at is reached, from the hand position at rock_speed;
                    // _l4dRockOut blocks a second throw in the same pickup.
                    if (State == MState.Pickup && !_l4dRockOut && _stateTime >= S("rock_at", 2.62f))
                    {
                        _l4dRockOut = true;
                        TankRock.Throw(this, rock, p, TargetActor, S("rock_speed", 20f));
                    }
                    // Cleared outside Pickup, so the next pickup can throw again.
                    if (State != MState.Pickup) _l4dRockOut = false;
                }
            }
        }
        void L4DTheme()
        {
            // phase: 0 = none, 1 = ongoing (hunter latched / tank), 2 = kill (smoker tongue, charger end)
            int phase = 0;
            // Guards both the -1 "no target" value and a missing Pins instance before asking about
            // the pin.
            bool pinned = TargetActor != -1 && Pins.Instance != null && Pins.Instance.IsPinned(TargetActor);
            switch (Def.Behaviour)
            {
                case "l4d_hunter": phase = State == MState.Latched && pinned ? 1 : 0; break;
                // The smoker's phase is 2 when the pin's clip is "tongue_choke", 1 for any other
                // pin.
                case "l4d_smoker": phase = State == MState.Latched && pinned ? (Pins.Instance.ClipOf(TargetActor) == "tongue_choke" ? 2 : 1) : 0; break;
                case "l4d_charger": phase = State == MState.Kill ? 2 : (State == MState.Attack && pinned ? 1 : 0); break;
                // The tank's theme follows PoseFlag alone.
                case "l4d_tank": phase = PoseFlag ? 1 : 0; break;
            }
            bool loopTheme = Def.Behaviour == "l4d_tank";
            // The theme only restarts when the phase changes; phase 0 stops the source and leaves
            // it silent. Phase 2 uses theme2, and the key's "_hit" clip plays once on top.
            if (phase != _l4dThemePhase)
            {
                _l4dThemePhase = phase;
                if (_l4dTheme != null) _l4dTheme.Stop();
                string key = phase == 2 ? "theme2" : "theme";
                var clip = phase > 0 ? Def.Sound(key) : null;
                if (clip != null)
                {
                    // The audio source is made on first use and reused for later phases.
                    if (_l4dTheme == null) { _l4dTheme = MakeSource(false, 0.85f); _l4dTheme.minDistance = 6f; _l4dTheme.maxDistance = 45f; }
                    _l4dTheme.clip = clip; _l4dTheme.loop = loopTheme; _l4dTheme.Play();
                    var hit = Def.Sound(key + "_hit");
                    if (hit != null) _l4dTheme.PlayOneShot(hit);
                }
            }
            if (_l4dTheme != null && _l4dTheme.isPlaying)
            {
                if (loopTheme)
                {
                    // Tank's march is played flat, quieter when far away.
                    _l4dTheme.spatialBlend = 0f;
                    var lp = Player.localPlayer;
                    // The tank's march plays at 0.35 beyond 50 m from the local player, else 0.75;
                    // the return skips the victim check below.
                    _l4dTheme.volume = lp != null && Vector3.Distance(lp.Center(), transform.position) > 50f ? 0.35f : 0.75f;
                    return;
                }
                // the victim hears it flat; everyone else hears it spatially
                bool vic = Player.localPlayer != null && Player.localPlayer.refs.view.OwnerActorNr == TargetActor;
                _l4dTheme.spatialBlend = vic ? 0f : 1f;
            }
        }

        /// <summary>
        /// Plays the entry sounds for the new state s, per behaviour.
        /// </summary>
        void L4DStateSounds(MState s)
        {
            switch (Def.Behaviour)
            {
                case "l4d_hunter":
                    if (s == MState.Windup) PlayOnce("warn");
                    if (s == MState.Attack) { PlayOnce("pounce"); PlayOnce("lunge"); }
                    if (s == MState.Latched) PlayOnce("hit");
                    break;
                case "l4d_charger":
                    if (s == MState.Windup) PlayOnce("charge");
                    break;
                case "l4d_smoker":
                    if (s == MState.Windup) PlayOnce("launch");
                    if (s == MState.Attack) PlayLoop("tongue_loop");
                    if (s == MState.Latched) PlayOnce("tongue_hit");
                    // Leaving Attack stops the smoker's loop, but only when the loop holds the
                    // tongue clip.
                    if (s != MState.Attack && _loop.clip == Def.Sound("tongue_loop")) { _loop.Stop(); _loop.clip = null; }
                    break;
                case "l4d_witch":
                    // For the witch, any state other than Sit or Posture stops whatever loop is
                    // playing.
                    if (s == MState.Sit || s == MState.Posture) PlayLoop("cry");
                    else if (_loop.clip != null) { _loop.Stop(); _loop.clip = null; }
                    if (s == MState.Notice) { PlayOnce("scream"); PlayOnce("music", 0.9f); }
                    if (s == MState.Attack) { PlayOnce("kill"); PlayOnce("hit"); }
                    if (s == MState.Flee) PlayOnce("retreat");
                    break;
                case "l4d_tank":
                    if (s == MState.Pickup) PlayOnce("rip");
                    break;
            }
        }

        /// <summary>
        /// Returns the body's rotation, eased toward flat yaw on the ground or, when perched, a
        /// pose with up along the wall's normal and forward pointing up the wall.
        /// </summary>
        Quaternion SpiderRotation(float dt)
        {
            // On a wall the spider faces along it, so the back legs hang down and back.
            Quaternion ground = Quaternion.Euler(0f, _yaw, 0f);
            var want = ground;
            if (State == MState.Perched)
            {
                Vector3 outward = ground * Vector3.forward;   // -normal
                want = Quaternion.LookRotation(Vector3.up, -outward);
            }
            // The first call snaps to the target pose instead of easing from identity.
            if (!_bodyRotSet) { _bodyRot = want; _bodyRotSet = true; }
            // The 1 - exp(-7·dt) factor keeps the easing independent of frame rate; at 60 fps it
            // moves about 0.11 of the way each frame.
            _bodyRot = Quaternion.Slerp(_bodyRot, want, 1f - Mathf.Exp(-7f * dt));
            return _bodyRot;
        }

        void SpiderStep()
        {
            // Footsteps play at most every 0.14 s, at 60 to 100% of StepVolume.
            if (Time.time < _nextFootSound) return;
            _nextFootSound = Time.time + 0.14f;
            PlayOnce("step", Def.StepVolume * UnityEngine.Random.Range(0.6f, 1f));
        }

        // --- Nest / web ------------------------------------------------------
        void MakeNest()
        {
            _nestMade = true;
            _nest = transform.position;
            // The leash is set to half the nest radius now; FillNest later computes _spLeash from
            // the filled area.
            SetLeash(_nest, Def.NestRadius * 0.5f);

            // Flood-fill the free floor around the nest, measuring the room at every
            // cell: long and narrow (a gap) or big and open (a lair).
            FillNest();
            // PlanWebs reads _nestCells, so it must run after FillNest.
            PlanWebs();

            // A vertical wall near nest: the wall it will climb to get out of reach.
            float best = float.MaxValue;
            int mask = LayerMask.GetMask("Terrain");
            // Casts 12 rays 30° apart from StepDown above the nest, out to NestRadius + 4, and
            // keeps the nearest hit whose normal is near horizontal (|y| < 0.3). The base sits 1.1
            // m off the wall at nest height, the top 0.25 m off and ClimbHeight up, with the yaw
            // facing the wall.
            for (int a = 0; a < 12; a++)
            {
                Vector3 dir = Quaternion.Euler(0f, a * 30f, 0f) * Vector3.forward;
                if (Physics.Raycast(_nest + Vector3.up * StepDown, dir, out var hit, Def.NestRadius + 4f, mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) < 0.3f && hit.distance < best)
                {
                    best = hit.distance;
                    Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                    _perchBase = new Vector3(hit.point.x, _nest.y, hit.point.z) + n * 1.1f;
                    _perchTop = new Vector3(hit.point.x, _nest.y, hit.point.z) + n * 0.25f + Vector3.up * Def.ClimbHeight;
                    _perchYaw = Quaternion.LookRotation(-n).eulerAngles.y;
                    _hasPerch = true;
                }
            }
            // door is the doorway flag set by AddWeb.
            int doors = _webSpots.Count(s => s.door);
            Log.Info($"{Def.Name} #{NetId} nests at {_nest}: {_nestCells.Count} m² of nest, {doors} doorways, " +
                $"{_webSpots.Count} web spots, reaches {_spLeash:F0} m, wall to hang on: {_hasPerch}");
        }
        static int WallMask => LayerMask.GetMask("Terrain", "Prop");
        static float FreeDist(Vector3 from, Vector3 dir, float max)
        {
            // Distance to the first Terrain or Prop hit, or max when nothing is hit.
            return Physics.Raycast(from, dir, out var h, max, WallMask, QueryTriggerInteraction.Ignore) ? h.distance : max;
        }
        void FillNest()
        {
            _nestCells.Clear();
            float fill = Def.Stat("nest_fill_radius", 16f), gapW = Def.Stat("gap_width", 3f);
            int cap = (int)Def.Stat("nest_max_cells", 500f);
            // grow out from the nest floor; stop at ~16m, walls, and ledges
            var q = new Queue<Vector2Int>();
            // A breadth-first fill on a 1 m grid keyed by offset from the nest, where key g stands
            // for _nest + (g.x, 0, g.y); this is why the cell count is logged as m².
            var first = new NestCell { Pos = _nest };
            Measure(first, gapW);
            _nestCells[Vector2Int.zero] = first; q.Enqueue(Vector2Int.zero);
            var steps = new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
            // Stops when the queue empties or the cell cap (default 500) is reached, so a large
            // room can end up partly filled.
            while (q.Count > 0 && _nestCells.Count < cap)
            {
                var f = q.Dequeue();
                var c = _nestCells[f];
                // Gap cells more than 3 m out are kept but not expanded, so the fill stops at a
                // doorway instead of spilling into the next room.
                if (c.Gap && Vector3.Distance(Flat(c.Pos), Flat(_nest)) > 3f) continue;   // through a gap
                foreach (var s in steps)
                {
                    var g = f + s;
                    if (_nestCells.ContainsKey(g)) continue;
                    var p = _nest + new Vector3(g.x, 0f, g.y);
                    if (Vector3.Distance(Flat(p), Flat(_nest)) > fill) continue;
                    // Samples the navmesh at the parent cell's height offset, so the fill follows
                    // slopes. A cell is rejected with no navmesh within 1 m, a snap more than 0.6
                    // m sideways (a drop), a height change over 0.7 m, or a wall between the cells
                    // at 0.6 m height.
                    if (!NavMesh.SamplePosition(p + Vector3.up * (c.Pos.y - _nest.y), out var hit, 1f, NavMesh.AllAreas)) continue;
                    if (Vector3.Distance(Flat(hit.position), Flat(p)) > 0.6f) continue;     // over a drop
                    if (Mathf.Abs(hit.position.y - c.Pos.y) > 0.7f) continue;                           // step
                    if (Physics.Linecast(c.Pos + Vector3.up * 0.6f, hit.position + Vector3.up * 0.6f, WallMask, QueryTriggerInteraction.Ignore)) continue;
                    var nc = new NestCell { Pos = hit.position };
                    Measure(nc, gapW);
                    _nestCells[g] = nc; q.Enqueue(g);
                }
            }
            float far = 0f;
            foreach (var c in _nestCells.Values) far = Mathf.Max(far, Vector3.Distance(Flat(c.Pos), Flat(_nest)));
            // The leash is at least Def.Leash, or the farthest cell's flat distance plus 3 m.
            _spLeash = Mathf.Max(Def.Leash, far + 3f);
        }
        static void Measure(NestCell c, float gapW)
        {
            // Rays start 1 m above the floor and are capped at 1.5×gapW each way, so a width never
            // exceeds 3×gapW. With gapW 3, WidthX 2 and WidthZ 5 (over 4.2) make the cell a gap
            // that is narrow in X.
            Vector3 o = c.Pos + Vector3.up * 1f;
            float maxR = gapW * 1.5f;
            c.WidthX = FreeDist(o, Vector3.right, maxR) + FreeDist(o, Vector3.left, maxR);
            c.WidthZ = FreeDist(o, Vector3.forward, maxR) + FreeDist(o, Vector3.back, maxR);
            // a gap: too narrow along one axis (so a body can't pass the long way)
            // and roomy along the other
            if (c.WidthX < gapW && c.WidthZ > gapW * 1.4f) { c.Gap = true; c.NarrowX = true; }
            else if (c.WidthZ < gapW && c.WidthX > gapW * 1.4f) { c.Gap = true; c.NarrowX = false; }
        }
        // --- Gaps into the lair and the webs -------------------------------
        void PlanWebs()
        {
            _webSpots.Clear();
            int maxWebs = Def.WebsCount;
            var cells = new List<NestCell>(_nestCells.Values);
            // 1) close every gap: cluster the gap cells and put one web across
            //    each cluster, nearest first
            var gaps = cells.Where(c => c.Gap && Vector3.Distance(Flat(c.Pos), Flat(_nest)) > 3f).ToList();
            var clusters = new List<List<NestCell>>();
            var seen = new HashSet<NestCell>(gaps);
            // Clusters gap cells by chaining neighbours closer than 1.6 m; the loop over group
            // also visits cells added during it.
            while (seen.Count > 0)
            {
                var g0 = seen.First(); seen.Remove(g0);
                var group = new List<NestCell> { g0 };
                for (int i = 0; i < group.Count; i++)
                    foreach (var n in seen.Where(o => Vector3.Distance(Flat(o.Pos), Flat(group[i].Pos)) < 1.6f).ToList())
                    { seen.Remove(n); group.Add(n); }
                clusters.Add(group);
            }
            // Clusters are taken nearest first, by their first cell's distance, until maxWebs is
            // reached.
            foreach (var g in clusters.OrderBy(g => Vector3.Distance(Flat(g[0].Pos), Flat(_nest))))
            {
                if (_webSpots.Count >= maxWebs) break;
                // A cluster counts as narrow in X when at least half its cells are, with ties
                // going to X.
                bool widthIsX = g.Count(c => c.NarrowX) * 2 >= g.Count;
                // the doorway is the width at the group's middle cell, capped at a wide web
                var mid = g.Select(c => c.Pos).Aggregate(Vector3.zero, (a, b) => a + b) / g.Count;
                // Takes the cell closest to the cluster's centroid; its width plus 0.3, clamped to
                // 1.2–6 m, gives the web width (2.4 gives 2.7).
                var pick = g.OrderBy(c => Vector3.Distance(c.Pos, mid)).First();
                float w = Mathf.Clamp((widthIsX ? pick.WidthX : pick.WidthZ) + 0.3f, 1.2f, 6f);
                // centre it between the walls
                Vector3 cc = pick.Pos + Vector3.up * 1f;
                Vector3 along = widthIsX ? Vector3.right : Vector3.forward;
                // Shifts toward the middle between walls: 1.5 m free on the positive side and 0.5
                // m on the negative gives a shift of 0.5 m.
                float shift = (FreeDist(cc, along, 4f) - FreeDist(cc, -along, 4f)) / 2f;
                // Yaw 0 makes the web span X, the narrow axis. Doorway webs are at least 2 m tall
                // and flagged as doors.
                AddWeb(pick.Pos + along * shift, widthIsX ? 0f : 90f, w, Mathf.Max(Def.WebHeight, 2f), true);
            }
            // 2) the rest: narrow spots first, then anywhere in the nest
            foreach (var c in cells.Where(c => !c.Gap && Mathf.Min(c.WidthX, c.WidthZ) < Def.Stat("gap_width", 3f) * 1.3f).OrderBy(_ => UnityEngine.Random.value)
                                     .Concat(cells.Where(c => !c.Gap).OrderBy(_ => UnityEngine.Random.value)))
            {
                if (_webSpots.Count >= maxWebs) break;
                // Skips cells within 2 m of the nest or within 3.5 m of any existing spot.
                if (Vector3.Distance(Flat(c.Pos), Flat(_nest)) < 2f) continue;
                if (_webSpots.Any(s => Vector3.Distance(Flat(s.at), Flat(c.Pos)) < 3.5f)) continue;
                // Spans the narrower axis, with a width of that axis plus 0.2, at least 1.2 and at
                // most WebWidth.
                bool widthIsX = c.WidthX < c.WidthZ;
                AddWeb(c.Pos, widthIsX ? 0f : 90f, Mathf.Min(Def.WebWidth, Mathf.Max(1.2f, (widthIsX ? c.WidthX : c.WidthZ) + 0.2f)), Def.WebHeight, false);
            }
        }
        void AddWeb(Vector3 center, float yaw, float width, float height, bool door)
        {
            // face it toward the nest so the sac sits behind this side of the web
            Vector3 norm = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 toward = Flat(_nest - center);
            // Flips the web 180° when its normal points at the nest, so the normal faces away; the
            // stored spot then sits 0.8 m back on the nest side.
            if (Vector3.Dot(toward, norm) > 0f) { yaw += 180f; norm = -norm; }
            _webSpots.Add((center - norm * 0.8f, yaw, width, height, door));
        }
    }
}
