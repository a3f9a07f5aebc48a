/*
 * Four monster behaviours run as per-tick state machines on this partial Monster, chosen by
 * Def.Behaviour: a leaping "l4d_hunter", a charging "l4d_charger", a tongue-pulling "l4d_smoker"
 * and an "l4d_witch" that builds anger before it attacks. Each Think method switches on State and
 * moves on when _stateTime passes a limit, so every tuning value comes from S with a default.
 * Grabbed victims are held through Pins.Instance.MasterPin and let go through L4DLetGo, while
 * _l4dVictim, _l4dCarry, _l4dFlag, _l4dCd, _l4dTick and the _l4dFrom/_l4dTo/_l4dDir points carry
 * state from one tick to the next. L4DShoved is the way in from outside, and a shove leads through
 * Dazed to Flee or L4DResume.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace CWRepoMonsters
{
    public partial class Monster
    {
        /// <summary>
        /// Tries 16 bearings at three heights each, 48 probes in all, around the target's ground
        /// point. Each probe is snapped to the navmesh and kept only if it rises between perch_min
        /// and 8 m above the target, lies within flat reach, sees the target from 1.2 m up, and has
        /// a complete path no longer than perch_search. The lowest score wins. Returns null when
        /// the monster is not within 3 m of the navmesh or no probe passes.
        /// </summary>
        private Vector3? FindPerch()
        {
            // _target is read here with no null check, so a target must be set before the call.
            var tg = _target.Ground;
            // A hunter uses 90% of pounce_range (13 gives 11.7 m). Every other behaviour uses 80%
            // of tongue_range (20 gives 16 m).
            float reach = Def.Behaviour == "l4d_hunter"
                ? S("pounce_range", 13f) * 0.9f
                : S("tongue_range", 20f) * 0.8f;
            float min = S("perch_min", 1.5f), max = S("perch_search", 25f);
            // The start point must lie on the navmesh, or CalculatePath below could never succeed.
            if (!NavMesh.SamplePosition(transform.position, out var start, 3f, NavMesh.AllAreas)) return null;

            Vector3? best = null; float bestScore = float.MaxValue;
            var path = new NavMeshPath();
            // A random start angle turns the whole fan of bearings on each call, so repeated
            // searches test new directions.
            float seed = UnityEngine.Random.value * 360f;
            for (int i = 0; i < 16; i++)
            {
                // 16 steps of 22.5 degrees cover the full circle.
                float a = (seed + i * 22.5f) * Mathf.Deg2Rad;
                // Three rings per bearing so perches are found above you as well as around you
                for (float up = 2f; up <= 6f; up += 2f)
                {
                    // The distance depends only on i % 4: 25, 50, 75 or 100% of the way from 4 m
                    // to reach. With reach 11.7 this gives about 5.9, 7.9, 9.8 and 11.7 m, the
                    // same at all three heights.
                    float dist = Mathf.Lerp(4f, reach, (i % 4 + 1) / 4f);
                    var probe = tg + new Vector3(Mathf.Sin(a) * dist, up, Mathf.Cos(a) * dist);
                    if (!NavMesh.SamplePosition(probe, out var cand, 1.5f, NavMesh.AllAreas)) continue;
                    var p = cand.position;
                    float rise = p.y - tg.y;
                    // Points that are too low do not count as a perch, and the 8 m cap drops
                    // points far above the target.
                    if (rise < min || rise > 8f) continue;
                    if (FlatDist(p, tg) > reach) continue;
                    // The sight check starts 1.2 m above the point, so the monster must see the
                    // target from about head height there.
                    if (UnityEngine.Physics.Linecast(p + Vector3.up * 1.2f, _target.Center, SightMask, QueryTriggerInteraction.Ignore)) continue;
                    if (!NavMesh.CalculatePath(start.position, p, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                    float len = 0f;
                    // The walking length is the sum of the straight segments between path corners.
                    for (int c = 1; c < path.corners.Length; c++) len += Vector3.Distance(path.corners[c - 1], path.corners[c]);
                    if (len > max) continue;
                    // Shorter walk, and higher is better for drops
                    float score = len - rise * 2f;
                    if (score < bestScore) { bestScore = score; best = p; }
                }
            }
            return best;
        }

        /// <summary>
        /// Releases the pin only when there is a victim, then clears the carry and choke flags, so
        /// it can be called when nobody is held.
        /// </summary>
        private void L4DLetGo()
        {
            if (_l4dVictim != null) Pins.Instance.MasterRelease(_l4dVictim.ActorId);
            _l4dVictim = null;
            _l4dCarry = false;
            _l4dFlag = false;
        }

        /// <summary>
        /// Flattens dir, adds 0.45 up and normalises again, so the push always lifts a little. For
        /// dir (1,0,0) the push is about (0.91, 0.41, 0) times force. A straight vertical dir
        /// flattens to zero and gives a pure upward push.
        /// </summary>
        private void L4DKnock(Target t, Vector3 dir, float damage, float force, float down)
        {
            Vector3 flat = Flat(dir);
            flat = flat.normalized + Vector3.up * 0.45f;
            t.Hit(damage, flat.normalized * force, down);
        }

        /// <summary>
        /// A shove: knocks a pinning monster off its victim, or fully startles a resting witch.
        /// Master only.
        /// </summary>
        public void L4DShoved()
        {
            // Without an early return, a non-master could change state that the master alone sets.
            if (!PhotonNetwork.IsMasterClient || !IsL4D) return;

            if (Def.Behaviour == "l4d_witch")
            {
                // A shove raises anger to full only while the witch is in Sit or Posture.
                // ThinkWitchL4D then picks a culprit on its next tick. In any other state the
                // shove does nothing.
                if (State is MState.Sit or MState.Posture) _l4dAnger = 1f;
                return;
            }

            // The other behaviours react only while pinning (Latched or Kill) or while carrying
            // someone mid-charge.
            if (State is not (MState.Latched or MState.Kill) && !_l4dCarry) return;

            Log.Info($"{Def.Name} #{NetId} is shoved off");
            L4DLetGo();
            // The shove point and the backward direction, opposite to the facing, drive the skid
            // in L4DDazed and the later retreat.
            _l4dFrom = transform.position;
            _l4dDir = -Flat(transform.forward).normalized;
            _l4dRetreat = true;
            // Resetting the cooldown stops an attack from starting again as soon as the daze ends.
            _l4dCd = Def.Cooldown;
            SetState(MState.Dazed);
        }

        /// <summary>
        /// The stun lasts the knockoff or dazed clip plus 0.2 s, or 1.4 s with no clip. After a
        /// shove it skids back for the first 0.5 s and then heads to Flee. A daze with no shove,
        /// such as a charger hitting a wall, goes to L4DResume.
        /// </summary>
        private void L4DDazed(float dt)
        {
            var anim = Def.ClipFor("knockoff", "dazed");
            float stun = (anim != null ? anim.Length : 1.2f) + 0.2f;
            if (_l4dRetreat && _stateTime < 0.5f)
            {
                // The first half second skids straight back
                float step = S("shove_back", 1.6f) / 0.5f * dt;
                if (!CastWorld(transform.position + Vector3.up * StepDown, _l4dDir, Def.Radius + step + 0.1f, out _))
                    transform.position += _l4dDir * step;
            }
            if (_stateTime <= stun) return;

            if (_l4dRetreat)
            {
                _l4dRetreat = false;
                var away = Flat(transform.position - _l4dFrom);
                // If the skid was blocked and the monster moved less than 0.1 m, the shove
                // direction is used so the retreat still has a heading.
                if (away.sqrMagnitude < 0.01f) away = _l4dDir;
                // _l4dTo becomes the destination that L4DRetreat walks to, retreat_dist (9 m)
                // further away from the shove point.
                _l4dTo = transform.position + away.normalized * S("retreat_dist", 9f);
                SetState(MState.Flee);
            }
            else L4DResume();
        }

        /// <summary>
        /// Clears perch state, then picks Stalk for hunter and smoker and Chase for the others.
        /// With no valid target it picks Roam.
        /// </summary>
        private void L4DResume()
        {
            L4DPerchReset();
            SetState(ValidTarget()
                ? Def.Behaviour is "l4d_hunter" or "l4d_smoker" ? MState.Stalk : MState.Chase
                : MState.Roam);
        }

        private void L4DRetreat(float dt)
        {
            MoveTowards(_l4dTo, Def.ChaseSpeed, dt);
            // The retreat ends at retreat_time (2.5 s) or within 1 m of the flat goal, whichever
            // comes first.
            if (_stateTime > S("retreat_time", 2.5f) || FlatDist(transform.position, _l4dTo) < 1f) L4DResume();
        }

        /// <summary>
        /// _l4dTick counts down by dt, and when it reaches zero one hit lands and the timer
        /// restarts at every. A dt longer than every still lands just one hit per call. Returns
        /// false when the victim is gone or invalid, including after the hit just landed.
        /// </summary>
        private bool L4DHurt(float dmg, float every, float dt)
        {
            if (_l4dVictim == null || !_l4dVictim.Valid) return false;
            _l4dTick -= dt;
            if (_l4dTick <= 0f) { _l4dTick = every; _l4dVictim.Hit(dmg, Vector3.zero, 0f); }
            return _l4dVictim.Valid;
        }

        private void ThinkHunterL4D(float dt)
        {
            // Hunter: Notice turns to face, Stalk approaches or takes a perch, Windup crouches,
            // Attack flies the leap arc, Latched deals pin damage, and Recover waits out a clip
            // before resuming.
            switch (State)
            {
                case MState.Notice:
                    FaceTowards(TargetPos(), dt, 360f);
                    if (_stateTime > 0.4f) SetState(MState.Stalk);
                    break;

                case MState.Stalk:
                    // When L4DKeepTarget returns false, or L4DSeekPerch returns true, nothing else
                    // happens this tick.
                    if (!L4DKeepTarget(dt)) break;
                    if (L4DSeekPerch(dt)) break;
                    {
                        float d = FlatDist(transform.position, _target.Ground);
                        bool see = CanSee(_target);
                        // A pounce needs sight, an expired cooldown, flat range within
                        // pounce_range and a target no one has pinned yet. Closer than 1.2 m, it
                        // pins at once and skips the windup.
                        if (see && _l4dCd <= 0f && d <= S("pounce_range", 13f) && !Pins.Instance.IsPinned(_target.ActorId))
                        {
                            if (d < 1.2f) { HunterPin(_target); break; }
                            Log.Info($"{Def.Name} #{NetId} crouches to pounce on {_target.Name} ({d:F1} m)");
                            SetState(MState.Windup);
                        }
                        else if (see && L4DElevated && d <= S("pounce_range", 13f))
                            FaceTowards(_target.Center, dt, 300f);
                        else if (d > 1f)
                            MoveTowards(see ? _target.Ground : _lastSeen,
                                        see && d < S("creep_range", 5f) ? Def.WalkSpeed : Def.ChaseSpeed, dt);
                        else
                            FaceTowards(_target.Center, dt, 300f);
                    }
                    break;

                case MState.Windup:
                    if (!ValidTarget()) { SetState(MState.Roam); break; }
                    FaceTowards(_target.Center, dt, 720f);
                    // The leap start and first landing point are fixed here, and _l4dHitDone is
                    // cleared for the new leap.
                    if (_stateTime > Def.Windup)
                    {
                        _l4dFrom = transform.position;
                        _l4dTo = _target.Ground;
                        _l4dHitDone = false;
                        SetState(MState.Attack);
                    }
                    break;

                case MState.Attack:
                {
                    // t is flat progress: elapsed time times pounce_speed over leap length, with
                    // the length at least 1. An 8 m leap at 13 m/s ends after about 0.62 s.
                    float len = Mathf.Max(1f, FlatDist(_l4dFrom, _l4dTo));
                    float t = Mathf.Clamp01(_stateTime * S("pounce_speed", 13f) / len);
                    // Track a moving victim for the first 60% of the arc
                    if (t < 0.6f && ValidTarget()) _l4dTo = _target.Ground;
                    var pos = Vector3.Lerp(_l4dFrom, _l4dTo, t);
                    // Peak height is 12% of the length, capped at 1.4 m. An 8 m leap peaks at 0.96
                    // m, and any leap from about 11.7 m on hits the cap.
                    pos.y = Mathf.Lerp(_l4dFrom.y, _l4dTo.y, t) + Mathf.Sin(t * Mathf.PI) * Mathf.Min(1.4f, len * 0.12f);
                    // Blocked by a wall: the leap ends where it is
                    var step = pos - transform.position;
                    // Only steep surfaces, with normal y under 0.5, stop the leap. Setting t to 1
                    // makes the miss branch below run on this tick.
                    if (step.sqrMagnitude > 1e-6f && CastWorld(transform.position + Vector3.up * 0.6f,
                            Flat(step).normalized, Def.Radius + Flat(step).magnitude, out var wall)
                        && Mathf.Abs(wall.normal.y) < 0.5f)
                    { t = 1f; }
                    else transform.position = pos;

                    // Any unpinned target counts, not only _target, if it is within 1.1 m flat and
                    // its centre is 0.8 m below to 1.8 m above the monster. The return skips the
                    // miss check.
                    foreach (var v in Target.All())
                        if (!Pins.Instance.IsPinned(v.ActorId))
                        {
                            float dy = v.Center.y - transform.position.y;
                            if (FlatDist(v.Ground, transform.position) < 1.1f && dy > -0.8f && dy < 1.8f)
                            { HunterPin(v); return; }
                        }
                    // Landing without touching anyone is a miss: the monster snaps to the ground,
                    // starts its cooldown and recovers.
                    if (t >= 1f)
                    {
                        StickToGround();
                        Log.Info($"{Def.Name} #{NetId} misses its pounce");
                        PlayOnce("miss", 1.0f);
                        _l4dCd = Def.Cooldown;
                        SetState(MState.Recover);
                    }
                    break;
                }

                case MState.Latched:
                    // Once the victim is gone, the hunter lets go, drops its target and
                    // cooldown-recovers.
                    if (!L4DHurt(S("pin_damage", 5f), S("pin_every", 0.5f), dt))
                    { L4DLetGo(); _target = null; TargetActor = -1; _l4dCd = Def.Cooldown; SetState(MState.Recover); }
                    break;

                case MState.Recover:
                {
                    var anim = Def.ClipFor("recover");
                    // Recover lasts as long as the recover clip, or 0.8 s with no clip.
                    if (_stateTime > (anim != null ? anim.Length : 0.8f)) L4DResume();
                    break;
                }

                case MState.Dazed:
                    L4DDazed(dt);
                    break;

                default:
                    L4DRoam(dt);
                    break;
            }
        }

        /// <summary>
        /// Moves the monster onto the victim's ground point and pins them Held. The first L4DHurt
        /// hit comes after 0.4 s. A target with no Player takes pin_damage here at once.
        /// </summary>
        private void HunterPin(Target t)
        {
            Log.Info($"{Def.Name} #{NetId} pounces on {t.Name}");
            _l4dVictim = t;
            Acquire(t);
            transform.position = t.Ground;
            StickToGround();
            Pins.Instance.MasterPin(t, this, "pounced_fall", "pounced", Pins.Mode.Held, Vector3.zero, 180f, default, 0f);
            _l4dTick = 0.4f;
            if (t.Player == null) t.Hit(S("pin_damage", 5f), Vector3.zero, 0f);
            SetState(MState.Latched);
        }

        private void ThinkChargerL4D(float dt)
        {
            // Charger: Chase closes in, Windup aims, Attack rushes and may grab one victim and
            // knock others aside, Kill pounds the carried victim, and a wall leads to Dazed.
            switch (State)
            {
                case MState.Notice:
                    FaceTowards(TargetPos(), dt, 300f);
                    if (_stateTime > 0.8f) SetState(MState.Chase);
                    break;

                case MState.Chase:
                    if (!L4DKeepTarget(dt)) break;
                    {
                        float d = FlatDist(transform.position, _target.Ground);
                        float yd = _target.Ground.y - transform.position.y;
                        // A charge starts only with sight, no cooldown, distance between
                        // charge_min (4) and charge_range (22), and less than 1.2 m height
                        // difference. Otherwise it walks to _lastSeen.
                        if (CanSee(_target) && _l4dCd <= 0f && d >= S("charge_min", 4f) && d <= S("charge_range", 22f) && Mathf.Abs(yd) < 1.2f)
                            SetState(MState.Windup);
                        else
                            MoveTowards(_lastSeen, Def.ChaseSpeed, dt);
                    }
                    break;

                case MState.Windup:
                    if (!ValidTarget()) { SetState(MState.Roam); break; }
                    FaceTowards(_target.Center, dt, 400f);
                    if (_stateTime > Def.Windup)
                    {
                        // The heading is fixed at the end of the windup. _l4dBlame is cleared
                        // because during a charge it records who has already been hit.
                        _l4dDir = Flat(_target.Ground - transform.position).normalized;
                        _l4dCarry = false;
                        _l4dVictim = null;
                        _l4dBlame.Clear();
                        SetState(MState.Attack);
                    }
                    break;

                case MState.Attack:
                {
                    // Steering happens only before a grab, turning at most charge_turn degrees per
                    // second: 25 at dt 0.02 is 0.5 degrees per tick.
                    if (!_l4dCarry && ValidTarget())
                    {
                        Vector3 want = Flat(_target.Ground - transform.position).normalized;
                        if (want.sqrMagnitude > 0.01f)
                            _l4dDir = Vector3.RotateTowards(_l4dDir, want, S("charge_turn", 25f) * Mathf.Deg2Rad * dt, 0f);
                    }
                    _yaw = Quaternion.LookRotation(_l4dDir).eulerAngles.y;
                    float step = S("charge_speed", 12f) * dt;
                    // Only a steep surface within radius plus step plus 0.15 m at 0.8 m height
                    // counts as a wall. Then there is no move this tick, and the charge ends
                    // below.
                    bool wall = CastWorld(transform.position + Vector3.up * 0.8f, _l4dDir, Def.Radius + step + 0.15f, out var hit)
                                && Mathf.Abs(hit.normal.y) < 0.5f;
                    if (!wall) transform.position += _l4dDir * step;

                    foreach (var v in Target.All())
                    {
                        // Pinned targets and targets already in _l4dBlame are skipped, so each
                        // target is touched once per charge.
                        if (Pins.Instance.IsPinned(v.ActorId) || _l4dBlame.ContainsKey(v.Key)) continue;
                        var off = v.Center - (transform.position + Vector3.up * 0.9f);
                        float dy = v.Ground.y - transform.position.y;
                        // Contact means a flat distance within radius plus 0.6 m of a point 0.9 m
                        // above the charger, a ground height within ±0.9 m, and a clear line.
                        if (Flat(off).magnitude > Def.Radius + 0.6f || dy > 0.9f || dy < -0.9f) continue;
                        if (UnityEngine.Physics.Linecast(transform.position + Vector3.up * 0.9f, v.Center, SightMask, QueryTriggerInteraction.Ignore)) continue;
                        _l4dBlame[v.Key] = 1f;
                        if (!_l4dCarry)
                        {
                            // Carry them along as the charge continues
                            Log.Info($"{Def.Name} #{NetId} grabs {v.Name} mid-charge");
                            _l4dCarry = true;
                            _l4dVictim = v;
                            Acquire(v);
                            PlayOnce("smash", 1.0f);
                            Pins.Instance.MasterPin(v, this, "charger_carried", "charger_carried", Pins.Mode.Held, Vector3.zero, 180f, default, 0f);
                            if (v.Player == null) v.Hit(Def.Damage, Vector3.zero, 0f);
                        }
                        else
                        {
                            // Already carrying someone: knock the others aside
                            var side = Vector3.Cross(Vector3.up, _l4dDir) * (Vector3.Dot(off, Vector3.Cross(Vector3.up, _l4dDir)) >= 0f ? 1f : -1f);
                            L4DKnock(v, side + _l4dDir * 0.6f, Def.Damage, Def.Knockback, Def.Ragdoll);
                        }
                    }
                    // A charge ends at a wall or after charge_time. A carried victim who is still
                    // valid is then pounded; otherwise the charger lets go and is dazed by the wall
                    // or simply recovers.
                    if (wall || _stateTime > S("charge_time", 2.6f))
                    {
                        if (wall) PlayOnce("impact", 1.0f);
                        _l4dCd = Def.Cooldown;
                        if (_l4dCarry && _l4dVictim != null && _l4dVictim.Valid)
                        {
                            Pins.Instance.MasterPin(_l4dVictim, this, "charger_pounded", "charger_pounded", Pins.Mode.Held, Vector3.zero, 180f, default, 0f);
                            // The first pound lands 1.2 s after the charge ends. Then Kill deals
                            // pound_damage every pound_every.
                            _l4dTick = 1.2f;
                            SetState(MState.Kill);
                        }
                        else { L4DLetGo(); SetState(wall ? MState.Dazed : MState.Recover); }
                    }
                    break;
                }

                case MState.Kill:
                    // The cooldown was already set when the charge ended, so this release goes
                    // straight to Recover.
                    if (!L4DHurt(S("pound_damage", 10f), S("pound_every", 1f), dt)) { L4DLetGo(); _target = null; TargetActor = -1; SetState(MState.Recover); }
                    break;

                case MState.Recover:
                    // Recover is a fixed 1 s and then goes to Chase or Roam directly, without
                    // L4DResume.
                    if (_stateTime > 1f) SetState(ValidTarget() ? MState.Chase : MState.Roam);
                    break;

                case MState.Dazed:
                    L4DDazed(dt);
                    break;

                default:
                    L4DRoam(dt);
                    break;
            }
        }

        private void ThinkSmokerL4D(float dt)
        {
            // Smoker: Stalk keeps a middle distance or takes a perch, Attack grows the tongue
            // toward the target, and Latched drags the victim in, then chokes.
            switch (State)
            {
                case MState.Notice:
                    FaceTowards(TargetPos(), dt, 300f);
                    if (_stateTime > 0.5f) SetState(MState.Stalk);
                    break;

                case MState.Stalk:
                    if (!L4DKeepTarget(dt)) break;
                    if (L4DSeekPerch(dt)) break;
                    {
                        float d = FlatDist(transform.position, _target.Ground);
                        bool see = CanSee(_target);
                        // Windup starts with sight, no cooldown and flat distance within
                        // tongue_range.
                        if (see && _l4dCd <= 0f && d <= S("tongue_range", 20f)) SetState(MState.Windup);
                        else if (!see || d > S("tongue_range", 20f) * 0.9f)
                            MoveTowards(see ? _target.Ground : _lastSeen, Def.ChaseSpeed, dt);
                        else if (d < S("keep_distance", 12f) * 0.6f && !L4DElevated)
                            MoveTowards(transform.position + Flat(transform.position - _target.Ground).normalized * 3f, Def.WalkSpeed, dt);
                        else FaceTowards(_target.Center, dt, 200f);
                    }
                    break;

                case MState.Windup:
                    if (!ValidTarget()) { SetState(MState.Roam); break; }
                    FaceTowards(_target.Center, dt, 400f);
                    // _l4dTip is the tongue's current length, starting from zero for each shot.
                    if (_stateTime > Def.Windup) { _l4dTip = 0f; SetState(MState.Attack); }
                    break;

                case MState.Attack:
                {
                    if (!ValidTarget()) { SetState(MState.Recover); break; }
                    // The tongue grows at tongue_speed (28 m/s). Each tick only the part grown so
                    // far, toward the target's current centre, is checked for blockers.
                    _l4dTip += S("tongue_speed", 28f) * dt;
                    var mouth = SmokerMouth();
                    float len = Vector3.Distance(mouth, _target.Center);
                    bool jam = UnityEngine.Physics.Linecast(mouth, mouth + (_target.Center - mouth).normalized * Mathf.Min(_l4dTip, len), SightMask, QueryTriggerInteraction.Ignore);
                    // A blocked tongue reels back with half the usual cooldown.
                    if (jam)
                    { PlayOnce("reel", 1.0f); _l4dCd = Def.Cooldown * 0.5f; SetState(MState.Recover); break; }
                    if (_l4dTip >= len)
                    {
                        // If another pin already holds the target, the tongue gives up.
                        if (Pins.Instance.IsPinned(_target.ActorId)) { SetState(MState.Recover); break; }
                        Log.Info($"{Def.Name} #{NetId} tongues {_target.Name}");
                        _l4dVictim = _target;
                        _l4dFlag = false;
                        _l4dDown = false;
                        _l4dLost = 0f;
                        _l4dFrom = _target.Ground;
                        // The victim is dragged at stagger_pull from their ground point. _l4dSince
                        // marks the latch time, from which the stagger is timed.
                        Pins.Instance.MasterPin(_target, this, "tongue_drag", "tongue_drag", Pins.Mode.Drag, new Vector3(0f, 0f, 1f), 180f, _target.Ground, S("stagger_pull", 0.5f));
                        _l4dSince = Time.time; _l4dTick = 0.5f;
                        SetState(MState.Latched);
                    }
                    else if (_l4dTip > S("tongue_range", 20f) + 2f)
                    { PlayOnce("reel", 1.0f); _l4dCd = Def.Cooldown * 0.5f; SetState(MState.Recover); }
                    break;
                }

                case MState.Latched:
                {
                    // A lost victim ends the hold with a full cooldown.
                    if (_l4dVictim == null || !_l4dVictim.Valid)
                    { L4DLetGo(); _l4dCd = Def.Cooldown; SetState(MState.Recover); break; }

                    // The smoker faces the victim until the choke starts or the victim is within
                    // 1.5 m.
                    if (!_l4dFlag && FlatDist(transform.position, _l4dVictim.Center) > 1.5f)
                        FaceTowards(_l4dVictim.Center, dt, 200f);

                    // The returned bool and the anchor, reoriented and excused outputs decide the
                    // steps below.
                    bool dragging = Pins.Instance.DragInfo(_l4dVictim.ActorId, out var anchor, out var reoriented, out var excused);

                    // Sight line broken for too long: the tongue snaps
                    var mouth = SmokerMouth();
                    // _l4dLost adds up only while the sight line is blocked and not excused, and a
                    // clear line resets it to zero. 0.6 s of continuous blocking snaps the tongue.
                    _l4dLost = !excused && UnityEngine.Physics.Linecast(mouth, _l4dVictim.Center, SightMask, QueryTriggerInteraction.Ignore) ? _l4dLost + dt : 0f;
                    if (_l4dLost > 0.6f)
                    {
                        Log.Info($"{Def.Name} #{NetId}'s tongue snaps");
                        L4DLetGo(); PlayOnce("reel", 1.0f); _l4dCd = Def.Cooldown; SetState(MState.Recover);
                        break;
                    }

                    // Fallen: the tongue shortens at a steady rate after the stagger
                    float stagger = S("stagger_time", 2f);
                    // This runs once, stagger_time (2 s) after the latch. When dragging, the fall
                    // point is the anchor. Otherwise the start point moves pull × stagger (0.5 × 2
                    // = 1 m) flat toward the smoker at its old height.
                    if (!_l4dDown && (Time.time - _l4dSince) > stagger)
                    {
                        _l4dDown = true;
                        float pull = S("stagger_pull", 0.5f);
                        _l4dFrom = dragging ? anchor : (Vector3.MoveTowards(Flat(_l4dFrom), Flat(transform.position), pull * stagger) + Vector3.up * _l4dFrom.y);
                        _l4dSince = Time.time;
                        Pins.Instance.MasterPin(_l4dVictim, this, "tongue_fall", "", Pins.Mode.Drag, new Vector3(0f, 0f, 1f), 180f, _l4dFrom, S("drag_speed", 2.2f));
                    }

                    // Arrival is the client's call, but it is tracked here on the predicted line.
                    float back = Mathf.Max(0, FlatDist(_l4dFrom, transform.position) - 1f) / Mathf.Max(0.1f, S("drag_speed", 2.2f));
                    bool arrived = dragging ? reoriented : (Time.time - _l4dSince) > back;
                    // The choke starts only after the fall, once arrival holds and at least 1.9 s
                    // have passed since the fall.
                    if (_l4dDown && !_l4dFlag && arrived && (Time.time - _l4dSince) > 1.9f)
                    {
                        _l4dFlag = true;
                        Pins.Instance.MasterPin(_l4dVictim, this, "tongue_choke", "tongue_choke", Pins.Mode.Held, new Vector3(0f, 0f, 0.9f), 180f, default, 0f);
                    }
                    // Until the choke, or while excused, damage is halved to 2 every 0.6 s by
                    // default. The return value is ignored, because the next tick's validity check
                    // handles a lost victim.
                    L4DHurt(_l4dFlag || excused
                        ? S("choke_damage", 4f)
                        : S("choke_damage", 4f) * 0.5f, S("choke_every", 0.6f), dt);
                    break;
                }

                case MState.Recover:
                {
                    var anim = Def.ClipFor("recover");
                    // Leaving Recover keeps at least 2 s of cooldown.
                    if (_stateTime > (anim != null ? anim.Length : 1f)) { _l4dCd = Mathf.Max(_l4dCd, 2f); L4DResume(); }
                    break;
                }

                case MState.Dazed:
                    L4DDazed(dt);
                    break;

                default:
                    L4DRoam(dt);
                    break;
            }
        }

        /// <summary>
        /// The mouth is 0.12 m in front of the head slot, or 90% of body height when there is no
        /// head slot.
        /// </summary>
        private Vector3 SmokerMouth()
        {
            var head = Body.Slot("head");
            return head != null ? head.position + transform.forward * 0.12f
                                : transform.position + Vector3.up * Def.Height * 0.9f;
        }

        private void ThinkWitchL4D(float dt)
        {
            switch (State)
            {
                case MState.Notice:
                    FaceTowards(TargetPos(), dt, 400f);
                    // _l4dSince starts the rage clock that Chase checks.
                    if (_stateTime > 1.1f) { _l4dSince = Time.time; SetState(MState.Chase); }
                    break;

                case MState.Chase:
                    // The rage ends after rage_time, 15 s by default, or when the target is lost.
                    // The witch then flees.
                    if (!ValidTarget() || (Time.time - _l4dSince) > S("rage_time", 15f)) { WitchLeave(); break; }
                    MoveTowards(_target.Ground, Def.ChaseSpeed, dt);
                    // One strike within AttackRange plus Radius, then Attack, which waits 2.2 s
                    // and leaves, so each rage lands at most one hit.
                    if (InReach(_target, Def.AttackRange + Def.Radius))
                    {
                        Log.Info($"{Def.Name} #{NetId} strikes {_target.Name}");
                        Hit(_target, (_target.Center - transform.position).normalized);
                        SetState(MState.Attack);
                    }
                    break;

                case MState.Attack:
                    if (_stateTime > 2.2f) WitchLeave();
                    break;

                case MState.Flee:
                    Flee(dt);
                    // It despawns through MonsterNet after despawn_after seconds in Flee.
                    if (_stateTime > S("despawn_after", 8f))
                    {
                        Log.Info($"{Def.Name} #{NetId} is gone");
                        MonsterNet.Instance.MasterDespawn(NetId);
                    }
                    break;

                case MState.Windup:
                case MState.Recover:
                default:
                {
                    // Any other state is forced into Sit first, and anger is only measured from
                    // the next tick on.
                    if (State != MState.Sit && State != MState.Posture)
                    {
                        SetState(MState.Sit);
                        break;
                    }

                    WitchStartle(dt);

                    // At full anger the witch picks the target with the most blame, or whoever
                    // FindSeen returns. With nobody found, anger drops to 0.9 so a little more
                    // provocation sets it off again.
                    if (_l4dAnger >= 1f)
                    {
                        Target culprit = null;
                        float best = 0f;
                        foreach (var t in Target.All())
                            if (_l4dBlame.TryGetValue(t.Key, out float blame) && blame > best) { best = blame; culprit = t; }
                        culprit ??= FindSeen();
                        if (culprit != null)
                        {
                            Log.Info($"{Def.Name} #{NetId} is startled by {culprit.Name}");
                            Acquire(culprit);
                            // The tiny forward term keeps the look vector non-zero when the
                            // culprit stands at the witch's own flat position.
                            _yaw = Quaternion.LookRotation(Flat(culprit.Ground - transform.position).normalized + Vector3.forward * 0.0001f).eulerAngles.y;
                            SetState(MState.Notice);
                            break;
                        }
                        _l4dAnger = 0.9f;
                    }

                    // Two thresholds stop flicker: Sit becomes Posture above 0.35 anger, and
                    // Posture goes back to Sit only below 0.2.
                    if (State == MState.Sit && _l4dAnger > 0.35f) SetState(MState.Posture);
                    else if (State == MState.Posture && _l4dAnger < 0.2f) SetState(MState.Sit);
                    break;
                }
            }
        }

        /// <summary>
        /// Drops the target, picks a flee point with a 3 s repick timer and clears the old path
        /// before Flee.
        /// </summary>
        private void WitchLeave()
        {
            _target = null;
            TargetActor = -1;
            _fleePoint = PickFleePoint();
            _fleeRepick = 3f;
            _path.Clear();
            SetState(MState.Flee);
        }

        // How startled it is: nearby people in view, flashlights aimed at its head, and loud noise.
        private void WitchStartle(float dt)
        {
            // All gains are summed first. Anger decays only on ticks with no gain at all.
            float gained = 0f;
            float range = S("startle_range", 6f);
            var head = Body.Slot("head") != null ? Body.Slot("head").position : Eye;

            // Anyone close and in plain view; more when moving, less when crouched
            foreach (var t in Target.All())
            {
                float dist = Vector3.Distance(t.Center, head);
                if (dist > range || UnityEngine.Physics.Linecast(head, t.Center, SightMask, QueryTriggerInteraction.Ignore)) continue;
                // Example: a target 3 m away in a 6 m range, moving and upright, gives 0.35 × 0.5
                // × 1.5 × 3 = 0.79 per second. A still, crouched target at that distance gives
                // 0.26.
                float a = S("anger_rate", 0.35f) * (1f - dist / range) * (t.Moving ? 1.5f : 1f) * (t.Crouching ? 0.5f : 1f) * dt * 3f;
                gained += a;
                Blame(t, a);
            }

            // A lit flashlight shining on its head
            if (Time.time > _nextLightScanL4D)
            {
                // FindObjectsOfType runs at most every 0.5 s. The cached list can hold destroyed
                // lights, which the null checks below skip.
                _nextLightScanL4D = Time.time + 0.5f;
                _witchLights.Clear();
                _witchLights.AddRange(FindObjectsOfType<Flashlight>());
            }
            foreach (var lamp in _witchLights)
            {
                if (lamp == null || lamp.m_light == null || !lamp.m_light.enabled || lamp.m_light.intensity <= 0f) continue;
                var from = lamp.m_light.transform.position;
                var toHead = head - from;
                // A light counts within 12 m, with the head inside a 20-degree cone of its beam
                // and a clear line. The blame goes to the Player found in the light's parents.
                if (toHead.magnitude > 12f || Vector3.Angle(lamp.m_light.transform.forward, toHead) > 20f) continue;
                if (UnityEngine.Physics.Linecast(from, head, SightMask, QueryTriggerInteraction.Ignore)) continue;
                float a = S("light_anger", 0.6f) * dt;
                gained += a;
                var owner = lamp.GetComponentInParent<Player>();
                foreach (var t in Target.All())
                    if (t.Player != null && t.Player == owner) Blame(t, a);
            }

            // Loud noise nearby
            var heard = Hearing.Loudest(transform.position, Def.HearRange);
            // Only noise perceived above 0.3 adds anger, scaled by how loud it was.
            if (heard.Perceived > 0.3f)
            {
                float a = S("noise_anger", 0.5f) * heard.Perceived * dt;
                gained += a;
                if (heard.Target != null) Blame(heard.Target, a);
            }

            // Anger is capped at 1. At calm_rate 0.08 per second, full anger takes 12.5 quiet
            // seconds to reach 0.
            _l4dAnger = gained > 0f
                ? Mathf.Min(1f, _l4dAnger + gained)
                : Mathf.Max(0f, _l4dAnger - S("calm_rate", 0.08f) * dt);
        }

        /// <summary>
        /// Blame adds up per target Key and is never reset in this method.
        /// </summary>
        private void Blame(Target t, float k) => _l4dBlame[t.Key] = _l4dBlame.TryGetValue(t.Key, out var p) ? p + k : k;
    }
}
