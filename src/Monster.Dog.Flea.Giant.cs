/*
 * Dog, flea and giant behaviours for Monster, each driven by tick methods that take a time step dt
 * and move between states through SetState and their own private fields. Dogs build suspicion from
 * heard sounds, turn each sound into a navmesh-snapped guess of where it came from, and raise
 * other dogs with a howl. They catch prey by touch or by a decelerating lunge. Fleas search for a
 * ceiling, reach it by climbing a wall or leaping, drop onto a target's head and damage it in
 * half-second ticks until they let go, are pulled off through PullOff, or lose the target. Giants
 * only move to positions where a capsule of their size fits, checked through a per-level cache in
 * FitsAt, and TallSpawnSpot floods outward in 2 m cells to find a spawn with enough room.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace CWRepoMonsters;

public partial class Monster : MonoBehaviour
{
    void DogListen()
    {
        // The previous listen time is passed to Hearing.Sources and the current time is stored
        // before the loop, so the next call asks only from this moment on.
        float after = _dogHeardAt;
        _dogHeardAt = Time.time;
        foreach (var (pos, loudness, who) in Hearing.Sources(after))
        {
            float dist = Vector3.Distance(transform.position, pos);
            // Sounds beyond Def.HearRange are skipped without touching suspicion.
            if (dist > Def.HearRange)
            {
                continue;
            }

            // loud is compared against the minimum below; reach is the distance within which an
            // idle dog is fully alerted at once, e.g. loudness 0.5 gives a 9 m reach with the
            // default factor 18.
            float loud = loudness, reach = S("enrage_per_loudness", 18f) * loudness;
            // Blocked sight between points one metre above the dog and the source halves both
            // values, so a 0.4 sound behind a wall becomes 0.2 and falls under the default 0.25
            // minimum.
            if (Physics.Linecast(transform.position + Vector3.up, pos + Vector3.up, SightMask, QueryTriggerInteraction.Ignore))
            {
                loud /= 2;
                reach /= 2;
            }

            if (loud < S("min_loudness", 0.25f))
            {
                continue;
            }

            // Only a roaming or investigating dog can jump straight to alert; in any other state
            // each heard sound just adds one to suspicion.
            bool fresh = State is MState.Roam or MState.Investigate;
            // A close sound sets suspicion to DogAlert at once, while farther ones raise it one
            // step per sound.
            if (fresh && dist < reach)
            {
                _dogSus = DogAlert;
            }
            else
            {
                _dogSus++;
            }

            // Full enrage needs both suspicion at DogAlert and a fresh state, so a dog already in
            // Notice or Chase only updates its noise guess; the log names the source's owner or
            // says "a noise".
            DogEnrage(pos, dist, _dogSus >= DogAlert && fresh, who != null ? who.Name : "a noise");
        }
    }

    /// <summary>
    /// Always refreshes the search target: the scattered guess goes into _dogGuess and _dogNoise,
    /// and _dogNoiseDist keeps the distance so DogSearchAgain can scatter the same way later.
    /// </summary>
    void DogEnrage(Vector3 pos, float dist, bool full, string what)
    {
        _dogGuess = DogGuess(pos, dist);
        _dogNoise = _dogGuess;
        _dogNoiseDist = dist;
        if (full)
        {
            Log.Info($"{Def.Name} #{NetId} hears {what} {dist:F0} m away and is enraged");
            // Full enrage pins suspicion at DogMax and clears the flag that HearHowl sets before
            // entering Notice.
            _dogSus = DogMax;
            _dogHeardHowl = false;
            SetState(MState.Notice);
        }
        else if (State == MState.Roam)
        {
            Log.Info($"{Def.Name} #{NetId} hears {what} {dist:F0} m away: suspicious ({_dogSus})");
            _dogTick = 4;
            SetState(MState.Investigate);
        }

        // Clamping last keeps _dogSus within 0..DogMax after the increments made in DogListen.
        _dogSus = Mathf.Clamp(_dogSus, 0, DogMax);
    }

    Vector3 DogGuess(Vector3 pos, float dist)
    {
        // Scatter grows with distance: with the default noise_guess of 14, a sound 28 m away may
        // be guessed up to 2 m off on each horizontal axis.
        float miss = dist / S("noise_guess", 14f);
        if (NavMesh.SamplePosition(
                pos + new Vector3(Random.Range(-miss, miss), 0.0f, Random.Range(-miss, miss)),
                out var guess,
                3.0f,
                NavMesh.AllAreas))
        {
            return guess.position;
        }

        // If no navmesh lies within 3 m of the scattered point, the exact source position is used.
        return pos;
    }

    void DogSearchAgain()
    {
        // Tries up to five fresh guesses around the remembered noise and takes the first at least
        // 4 m from the dog; if all five land closer, _dogGuess is left unchanged.
        for (int i = 0; i < 5; i++)
        {
            var guess = DogGuess(_dogNoise, _dogNoiseDist);
            if (Vector3.Distance(guess, transform.position) >= 4f)
            {
                _dogGuess = guess;
                return;
            }
        }
    }

    void CallDogs()
    {
        // Every other registered monster with the "dog" behaviour hears this dog's position as a
        // howl; null entries and this monster are skipped.
        foreach (var other in MonsterNet.Instance.Monsters.Values)
        {
            if (other != null && other != this && other.Def.Behaviour == "dog")
            {
                other.HearHowl(transform.position);
            }
        }
    }

    public void HearHowl(Vector3 at)
    {
        // A dog busy with a kill ignores howls.
        if (State == MState.Kill)
        {
            return;
        }

        float dist = Vector3.Distance(transform.position, at);
        // The howl is treated like a heard noise, and suspicion is raised to at least 8 without
        // lowering a higher value.
        _dogGuess = DogGuess(at, dist);
        _dogNoise = at;
        _dogNoiseDist = dist;
        _dogSus = Mathf.Max(_dogSus, 8);
        // Only roaming or investigating dogs switch to Notice; a chasing dog keeps its state but
        // its noise target moves to the howl.
        if (State is MState.Roam or MState.Investigate)
        {
            Log.Info($"{Def.Name} #{NetId} hears a howl {dist:F0} m away");
            _dogHeardHowl = true;
            SetState(MState.Notice);
        }
    }

    void DogTouch()
    {
        // Only the first target in reach is handled and the method returns; the response depends
        // on state: Windup kills, Roam or Investigate becomes fully alert at the target's feet,
        // and Chase starts a lunge.
        foreach (var t in Target.All())
        {
            if (!DogReach(t))
            {
                continue;
            }

            if (State == MState.Windup)
            {
                DogKill(t);
                return;
            }

            if (State == MState.Roam || State == MState.Investigate)
            {
                Log.Info($"{Def.Name} #{NetId} bumps into {t.Name}");
                _dogGuess = t.Ground;
                _dogNoise = t.Ground;
                // A noise distance of 1 keeps later DogGuess scatter tiny, 1/14 m with the
                // default.
                _dogNoiseDist = 1;
                _dogSus = DogMax;
                _dogHeardHowl = false;
                SetState(MState.Notice);
                return;
            }

            if (State == MState.Chase)
            {
                // The tiny forward offset keeps LookRotation from receiving a zero vector when the
                // target stands exactly on the dog's position.
                _yaw = Quaternion.LookRotation(Flat(t.Ground - transform.position).normalized + Vector3.forward * 0.0001f).eulerAngles.y;
                DogLunge();
                return;
            }
        }
    }

    bool DogReach(Target t)
    {
        var mouth = Body.Slot("mouth");
        // The mouth test needs horizontal distance under AttackRange, the target's ground no more
        // than Def.Height above and 1.2 m below the dog's feet, and nothing on SightMask between
        // mouth and target centre.
        if (mouth != null && Vector3.Distance(Flat(mouth.position), Flat(t.Ground)) < Def.AttackRange)
        {
            float dy = t.Ground.y - transform.position.y;
            if (dy < Def.Height && dy > -1.2f && !Physics.Linecast(mouth.position, t.Center, SightMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }

        // Without a mouth slot, or when the mouth test fails, reach falls back to InReach with the
        // body radius plus 0.6 m.
        return InReach(t, Def.Radius + 0.6f);
    }

    void DogLunge()
    {
        // DogLunging moves the dog during Windup, starting from lunge_speed with the travelled
        // distance reset.
        _dogSpeed = S("lunge_speed", 10.0f);
        _dogLunged = 0;
        SetState(MState.Windup);
    }

    void DogLunging(float dt)
    {
        // Speed falls linearly, so with the defaults 10 and 5 it drops below 1.5 after 1.7 s,
        // having covered about 9.8 m, short of the 17 m lunge_distance.
        _dogSpeed -= S("lunge_slow", 5.0f) * dt;
        var forward = Quaternion.Euler(0, _yaw, 0) * Vector3.forward;
        float step = Mathf.Max(0f, _dogSpeed) * dt;
        var mouth = Body.Slot("mouth");
        // reach is how far the mouth sits ahead of the body along the lunge direction, never
        // negative, so the wall cast covers the head as well as the radius.
        float reach = mouth != null ? Mathf.Max(0f, Vector3.Dot(Flat(mouth.position - transform.position), forward)) : 0.0f;
        // The cast starts 0.6 m up, spans this frame's step plus 0.1 m, and counts only
        // near-vertical surfaces as walls, so floors and slopes do not stop the lunge.
        bool wall = CastWorld(transform.position + Vector3.up * 0.6f, forward, Mathf.Max(Def.Radius, reach) + step + 0.1f, out var hit)
                    && Mathf.Abs(hit.normal.y) < 0.5f;
        // Against a wall the dog stays put this frame and the check below ends the lunge.
        if (!wall)
        {
            transform.position += forward * step;
            _dogLunged += step;
        }

        // Targets are checked after the move, and the first one in reach is caught, ending this
        // step.
        foreach (var t in Target.All())
        {
            if (DogReach(t))
            {
                DogKill(t);
                return;
            }
        }

        // The lunge ends in Recover on a wall, when speed drops under 1.5, or after more than
        // lunge_distance metres.
        if (wall || _dogSpeed < 1.5f || _dogLunged > S("lunge_distance", 17.0f))
        {
            SetState(MState.Recover);
        }
    }

    void DogKill(Target t)
    {
        Log.Info($"{Def.Name} #{NetId} catches {t.Name}");
        // A target still valid after the hit lets the dog recover; otherwise it enters Kill.
        Hit(t, (t.Center - transform.position).normalized);
        if (t.Valid)
        {
            SetState(MState.Recover);
        }
        else
        {
            SetState(MState.Kill);
        }
    }

    /// <summary>
    /// Picks a clip for the current state and may rewrite pace so playback follows speed within a
    /// per-state range, e.g. chasing at 6 m/s with ChaseSpeed 5 gives pace 1.2; states that set no
    /// pace leave the caller's value.
    /// </summary>
    ClipData DogClip(float speed, ref float pace)
    {
        // Speeds of 0.3 or less count as standing still.
        bool moving = speed > 0.3f;
        switch (State)
        {
            case MState.Investigate:
                if (moving)
                {
                    pace = Mathf.Clamp(speed / Mathf.Max(0.5f, S("suspicious_speed", 2.9f)), 0.6f, 1.8f);
                }

                return moving ? Def.ClipFor("investigate", "walk") : Def.ClipFor("idle_suspicious", "idle");
            case MState.Notice:
                return Def.ClipFor("notice", "idle");
            case MState.Chase:
                pace = Mathf.Clamp(speed / Mathf.Max(1f, Def.ChaseSpeed), 0.8f, 1.6f);
                return moving ? Def.ClipFor("chase") : Def.ClipFor("idle_suspicious", "idle");
            case MState.Windup:
                return Def.ClipFor("windup", "chase");
            case MState.Recover:
                return Def.ClipFor("recover", "idle");
            case MState.Kill:
                return Def.ClipFor("kill", "idle");
            default:
                if (moving)
                {
                    pace = Mathf.Clamp(speed / Mathf.Max(0.3f, Def.WalkSpeed), 0.6f, 1.8f);
                }

                return moving ? Def.ClipFor("walk", "idle") : Def.ClipFor("idle");
        }
    }

    void DogSteps(float speed)
    {
        float now = Body.CurrentPhase, prev = _dogPhase;
        var clip = Body.Current;
        // On a clip change prev is set to now, so the jump in phase between clips fires no step.
        if (clip != _dogClip)
        {
            _dogClip = clip;
            prev = now;
        }

        _dogPhase = now;
        // No steps without a clip or below 0.4 speed.
        if (clip == null || speed < 0.4f)
        {
            return;
        }

        // Walk, investigate and chase each have two footfall marks per cycle; any other clip makes
        // no steps.
        float[] marks = clip == Def.ClipFor("walk") ? new[] { 0.067f, 0.6f }
            : clip == Def.ClipFor("investigate") ? new[] { 0.033f, 0.517f }
            : clip == Def.ClipFor("chase") ? new[] { 0.077f, 0.589f }
            : null;
        if (marks == null)
        {
            return;
        }

        foreach (float m in marks)
        {
            // Forward phase crosses a mark lying in (prev, now]; a phase that wrapped past 1
            // counts marks after prev or up to now, e.g. prev 0.95 and now 0.1 cross 0.067 but not
            // 0.6.
            bool crossed = now >= prev ? prev < m && now >= m : prev < m || now >= m;
            if (crossed)
            {
                PlayOnce("step", Def.StepVolume);
            }
        }
    }

    void DogStateSounds(MState s)
    {
        // The chase loop is stopped on entering any state other than Chase, Windup, Recover or
        // Notice, but only when that loop clip is the one loaded.
        if (s != MState.Chase && s != MState.Windup && s != MState.Recover && s != MState.Notice
            && _loop.clip == Def.Sound("chase_loop"))
        {
            _loop.Stop();
            _loop.clip = null;
        }

        // The growl plays only on the Roam to Investigate transition.
        if (s == MState.Investigate && _lastState == MState.Roam)
        {
            PlayOnce("growl", 0.8f);
        }

        if (s == MState.Windup)
        {
            PlayOnce("lunge");
        }

        if (s == MState.Kill)
        {
            PlayOnce("kill");
        }
    }

    Quaternion FleaRotation(float dt)
    {
        var flat = Quaternion.Euler(0, _yaw, 0);
        var fwd = flat * Vector3.forward;
        // Cling and the PoseFlag pose of Perched hang the flea upside down; the other Perched pose
        // points its nose up with its back turned away from its facing; other states use plain
        // yaw.
        var target = State switch
        {
            MState.Perched when PoseFlag => Quaternion.LookRotation(fwd, Vector3.down),
            MState.Perched => Quaternion.LookRotation(Vector3.up, -fwd),
            MState.Cling => Quaternion.LookRotation(fwd, Vector3.down),
            _ => flat,
        };
        // The first call snaps to the target so the body doesn't turn in from an unset rotation.
        if (!_bodyRotSet)
        {
            _bodyRot = target;
            _bodyRotSet = true;
        }

        // 1 - exp(-8 dt) keeps smoothing independent of frame rate; at 60 fps each frame closes
        // about 12.5% of the gap.
        _bodyRot = Quaternion.Slerp(_bodyRot, target, 1 - Mathf.Exp(-8f * dt));
        return _bodyRot;
    }

    void FollowLatched()
    {
        var lp = Player.localPlayer;
        // On the latched player's own machine the cover is pushed 0.15 s ahead each call, so it
        // lapses soon after this stops running.
        if (lp != null && lp.refs.view.OwnerActorNr == TargetActor)
        {
            FleaBlind.CoveredUntil = Time.time + 0.15f;
        }

        foreach (var t in Target.All())
        {
            if (t.ActorId == TargetActor)
            {
                // The flea is pinned 0.12 m below the head of the target whose actor id matches
                // TargetActor.
                transform.position = t.Head - Vector3.up * 0.12f;
                return;
            }
        }
    }

    void ThinkFlea(float dt)
    {
        // Roam looks for a ceiling, Investigate walks to it, Perched climbs or leaps, Cling
        // settles and watches, Windup drops, Latched feeds, and Flee or Dazed lead back to Roam.
        switch (State)
        {
            case MState.Perched when _hopAir:
                // _climb goes from 0 to 1 over 0.45 s, and the ease-out curve 1-(1-c)² moves fast
                // then slows; at c=0.5 it has covered 75% of the way.
                _climb = Mathf.Min(1, _climb + dt / 0.45f);
                transform.position = Vector3.Lerp(_climbFrom, _ceilPoint, 1 - (1 - _climb) * (1 - _climb));
                if (_climb >= 1)
                {
                    _hopAir = false;
                    SetState(MState.Cling);
                }

                break;
            case MState.Perched:
                _yaw = _wallYaw;
                // The wall climb runs at 80% of walk speed until within 5 cm of _wallTop (squared
                // 0.0025).
                transform.position = Vector3.MoveTowards(transform.position, _wallTop, Def.WalkSpeed * 0.8f * dt);
                if ((transform.position - _wallTop).sqrMagnitude < 0.0025f)
                {
                    SetState(MState.Cling);
                }

                break;
            case MState.Cling:
                // Crawls along the ceiling to _ceilPoint, turning toward the horizontal part of
                // the remaining way at up to 360 degrees per second.
                var up = _ceilPoint - transform.position;
                if (up.sqrMagnitude > 0.0025f)
                {
                    transform.position = Vector3.MoveTowards(transform.position, _ceilPoint, Def.WalkSpeed * 0.8f * dt);
                    var look = Vector3.ProjectOnPlane(up, Vector3.up);
                    if (look.sqrMagnitude > 1e-4f)
                    {
                        _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(look).eulerAngles.y, 360 * dt);
                    }
                }
                else
                {
                    transform.position = _ceilPoint;
                    // Prey is watched for only after half a second in Cling.
                    if (_stateTime > 0.5f)
                    {
                        WatchBelow();
                    }
                }

                break;
            case MState.Windup:
                // The drop lasts 0.35 s and squaring the progress makes it start slowly and speed
                // up; it aims at the head's current position, so a moving target is followed.
                _fleaDropT = Mathf.Min(1, _fleaDropT + dt / 0.35f);
                if (_latchTarget == null || !_latchTarget.Valid)
                {
                    Detach(false);
                    break;
                }

                transform.position = Vector3.Lerp(_dropFrom, _latchTarget.Head, _fleaDropT * _fleaDropT);
                if (_fleaDropT >= 1f)
                {
                    Latch();
                }

                break;
            case MState.Latched:
                LatchedTick(dt);
                break;
            case MState.Dazed:
                StickToGround();
                // Dazed waits 2 s on the ground, then picks a flee point.
                if (_stateTime > 2.0f)
                {
                    _fleePoint = PickFleePoint();
                    _fleeRepick = 3.0f;
                    _path.Clear();
                    SetState(MState.Flee);
                }

                break;
            case MState.Flee:
                MoveTowards(_fleePoint, Def.ChaseSpeed, dt);
                StickToGround();
                // Flee ends after 4 s or within 1 m of the flee point; clearing _hasCeiling makes
                // Roam search afresh.
                if (_stateTime > 4.0f || Vector3.Distance(Flat(transform.position), Flat(_fleePoint)) < 1.0f)
                {
                    _hasCeiling = false;
                    SetState(MState.Roam);
                }

                break;
            case MState.Investigate:
                // The goal is the wall foot when a wall was found, otherwise the ground under the
                // ceiling; on arrival within 0.5 m the flea snaps to the wall base to climb, or
                // leaps from where it stands.
                Vector3 goal = _hasWall ? _wallFoot : _ceilGround;
                MoveTowards(goal, Def.WalkSpeed, dt);
                StickToGround();
                if (Vector3.Distance(Flat(transform.position), Flat(goal)) < 0.5f)
                {
                    _climbFrom = transform.position;
                    _climb = 0;
                    if (_hasWall)
                    {
                        transform.position = _wallBase;
                        _yaw = _wallYaw;
                        _hopAir = false;
                    }
                    else
                    {
                        _hopAir = true;
                    }

                    SetState(MState.Perched);
                }
                else if (_stateTime > 25f)
                {
                    _hasCeiling = false;
                    SetState(MState.Roam);
                }

                break;
            default:
                if (State != MState.Roam)
                {
                    SetState(MState.Roam);
                }

                // The countdown only runs while no ceiling is known, so the search happens at most
                // every 1.5 s.
                if (!_hasCeiling && (_ceilSearch -= dt) <= 0f)
                {
                    _ceilSearch = 1.5f;
                    FindCeiling();
                }

                if (_hasCeiling)
                {
                    _path.Clear();
                    SetState(MState.Investigate);
                }
                else
                {
                    Roam(dt);
                    StickToGround();
                }

                break;
        }
    }

    /// <summary>
    /// Picks the navmesh point nearest the flea that has a downward-facing surface above it, then
    /// looks for a wall near that ceiling to climb.
    /// </summary>
    void FindCeiling()
    {
        var pos = transform.position;
        float best = float.MaxValue;
        int terrain = LayerMask.GetMask("Terrain", "Default");
        // Sample 0 is taken under the flea itself. The rest are random within SearchRadius, and
        // the nearest valid ceiling wins.
        for (int i = 0; i < 40; i++)
        {
            var dir = Random.insideUnitCircle * Def.SearchRadius;
            var here = pos + new Vector3(dir.x, 0, dir.y);
            if (i == 0)
            {
                here = pos;
            }

            if (!NavMesh.SamplePosition(here, out var nav, 3.0f, NavMesh.AllAreas))
            {
                continue;
            }

            // The ray starts 0.3 m above the navmesh point and hits only the Terrain and Default
            // layers, up to CeilingMax.
            if (!Physics.Raycast(nav.position + Vector3.up * 0.3f, Vector3.up, out var up, Def.CeilingMax,
                    terrain, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            // Ceilings lower than CeilingMin above the navmesh point, or whose normal isn't
            // clearly downward (y above -0.6), are rejected.
            if (up.distance + 0.3f < Def.CeilingMin || up.normal.y > -0.6f)
            {
                continue;
            }

            float distance = Vector3.Distance(pos, nav.position);
            if (distance < best)
            {
                best = distance;
                _ceilGround = nav.position;
                _ceilPoint = up.point - Vector3.up * 0.08f;
                _hasCeiling = true;
            }
        }

        if (!_hasCeiling)
        {
            return;
        }

        _hasWall = false;
        // Sixteen rays 22.5 degrees apart are cast StepDown below the ceiling point; reach shrinks
        // to each accepted wall's distance, so the nearest wall with ground below wins.
        float reach = 6f;
        var sweep = _ceilPoint - Vector3.up * StepDown;
        for (int i = 0; i < 16; i++)
        {
            var direction = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
            if (!Physics.Raycast(sweep, direction, out var wall, reach,
                    terrain, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            if (Mathf.Abs(wall.normal.y) > 0.3f)
            {
                continue;
            }

            var away = new Vector3(wall.normal.x, 0, wall.normal.z).normalized;
            // Ground is probed downward from StepDown out from the wall face, up to CeilingMax
            // plus 1 m.
            if (Physics.Raycast(wall.point + away * StepDown, Vector3.down, out var ground, Def.CeilingMax + 1,
                    terrain, QueryTriggerInteraction.Ignore))
            {
                reach = wall.distance;
                _hasWall = true;
                // Yaw faces into the wall; the foot is 0.4 m out from it, while base and top sit
                // 0.12 m off the surface, with the top 0.12 m under the ceiling point.
                _wallYaw = Quaternion.LookRotation(-away).eulerAngles.y;
                _wallFoot = ground.point + away * 0.4f;
                _wallBase = new Vector3(wall.point.x, ground.point.y, wall.point.z) + away * 0.12f;
                _wallTop = new Vector3(wall.point.x, _ceilPoint.y - 0.12f, wall.point.z) + away * 0.12f;
            }
        }

        Log.Info($"{Def.Name} #{NetId} found a ceiling {(_ceilPoint - _ceilGround).y:F1} m up at {_ceilGround}, {(_hasWall ? "climbing the wall" : "no wall: it'll leap")}");
    }

    void WatchBelow()
    {
        int terrain = LayerMask.GetMask("Terrain");
        foreach (var t in Target.All())
        {
            var head = t.Head;
            // A target qualifies when its head is at least 0.5 m below the ceiling point, within
            // AttackRange horizontally, and no Terrain-layer geometry lies between; the first one
            // found is chosen.
            if (head.y > _ceilPoint.y - 0.5f
                || Vector3.Distance(Flat(head), Flat(_ceilPoint)) > Def.AttackRange
                || Physics.Linecast(_ceilPoint - Vector3.up * 0.2f, head, terrain, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            _latchTarget = t;
            TargetActor = t.ActorId;
            _dropFrom = transform.position;
            _fleaDropT = 0;
            Log.Info($"{Def.Name} #{NetId} drops onto {t.Name}");
            SetState(MState.Windup);
            break;
        }
    }

    void Latch()
    {
        _latchFor = 0;
        _latchTick = 0;
        TargetActor = _latchTarget.ActorId;
        SetState(MState.Latched);
    }

    /// <summary>
    /// Every 0.5 s it deals Damage/LatchTime*0.5, so Damage 40 and LatchTime 4 give 5 per tick and
    /// 8 ticks, 40 in all; the extra 0.25 s lets the last tick land before letting go.
    /// </summary>
    void LatchedTick(float dt)
    {
        if (_latchTarget == null || !_latchTarget.Valid)
        {
            Detach(false);
            return;
        }

        FollowLatched();
        // The flea turns to where the player looks; the tiny offset avoids a zero vector when
        // looking straight up or down.
        _yaw = _latchTarget.Player != null
            ? Quaternion.LookRotation(Vector3.ProjectOnPlane(_latchTarget.Player.data.lookDirection, Vector3.up) + Vector3.forward * 0.0001f).eulerAngles.y
            : _yaw;
        _latchFor += dt;
        _latchTick += dt;
        if (_latchTick >= 0.5f)
        {
            _latchTick -= 0.5f;
            _latchTarget.Hit(Def.Damage / Mathf.Max(0.5f, Def.LatchTime) * 0.5f, Vector3.zero);
        }

        if (_latchFor > Def.LatchTime + 0.25f)
        {
            Detach(false);
        }
    }

    void Detach(bool knocked)
    {
        // Clears target and ceiling, then drops onto ground found within about 4 m below; a
        // knocked flea is dazed first, otherwise it flees straight away.
        Log.Info($"{Def.Name} #{NetId} {(knocked ? "is knocked off" : "lets go")}");
        _latchTarget = null;
        TargetActor = -1;
        _hasCeiling = false;
        if (Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, out var ground, 4f,
                LayerMask.GetMask("Terrain", "Default"), QueryTriggerInteraction.Ignore))
        {
            transform.position = ground.point;
        }

        if (knocked)
        {
            SetState(MState.Dazed);
        }
        else
        {
            _fleePoint = PickFleePoint();
            _fleeRepick = 3f;
            _path.Clear();
            SetState(MState.Flee);
        }
    }

    public bool PullOff(int actorNr)
    {
        // Succeeds only for a flea latched onto, or dropping onto, actorNr; otherwise nothing
        // changes and false is returned.
        if (Def.Behaviour != "flea" || State is not (MState.Latched or MState.Windup) || TargetActor != actorNr)
        {
            return false;
        }

        Detach(true);
        return true;
    }

    /// <summary>Ryms ett monster med höjden height och radien radius vid p? Svaret sparas per
    /// halvmeter och bana så att samma punkt inte testas om.</summary>
    public static bool FitsAt(Vector3 p, float height, float radius)
    {
        object level = Level.currentLevel;
        // The level is compared by reference, and a new level empties the cache.
        if (level != _fitsLevel)
        {
            _fits.Clear();
            _fitsLevel = level;
        }

        // The cache key is the position on a half-metre grid plus the height in tenths of a metre
        // and the radius in hundredths. Height is packed into z as z*100 + height*10, so two
        // heights keep apart only while height*10 stays under 100, that is under 10 m.
        var key = (new Vector3Int(Mathf.RoundToInt(p.x * 2), Mathf.RoundToInt(p.y * 2),
            Mathf.RoundToInt(p.z * 2) * 100 + Mathf.RoundToInt(height * 10)), Mathf.RoundToInt(radius * 100));
        if (_fits.TryGetValue(key, out bool fits))
        {
            return fits;
        }

        // The capsule uses 80% of the radius and starts StepDown plus inset above p so low steps
        // don't block, e.g. radius 1 and height 6 test from StepDown+0.8 up to 5.2.
        float inset = radius * 0.8f;
        fits = !Physics.CheckCapsule(p + Vector3.up * (StepDown + inset),
            p + Vector3.up * Mathf.Max(StepDown + inset, height - inset), inset,
            WallMask, QueryTriggerInteraction.Ignore);

        _fits[key] = fits;
        return fits;
    }

    bool GiantFits(Vector3 p) => FitsAt(p, Def.Height, Def.Radius);

    /// <summary>Väljer bland punkterna i slumpad ordning en där monstret ryms och som har en
    /// sammanhängande yta på minst spawn_area m² omkring sig.</summary>
    public static bool TallSpawnSpot(MonsterDef def, List<Vector3> points, out Vector3 spot)
    {
        // need defaults to 250 m² and each 2 m cell counts 4 m², so 63 cells must be reached.
        float need = def.Stat("spawn_area", 250);
        foreach (var p in points.OrderBy(_ => Random.value))
        {
            spot = p;
            if (NavMesh.SamplePosition(p, out var navHit, 4, NavMesh.AllAreas))
            {
                spot = navHit.position;
            }

            if (!FitsAt(spot, def.Height, def.Radius))
            {
                continue;
            }

            // Breadth-first flood over a 2 m grid; reach records every visited cell, failed ones
            // included, so no cell is probed twice.
            var reach = new HashSet<Vector2Int> { Vector2Int.zero };
            var queue = new Queue<(Vector2Int, Vector3)>();
            queue.Enqueue((Vector2Int.zero, spot));
            int count = 1;
            int want = Mathf.CeilToInt(need / 4f);
            while (queue.Count > 0 && count < want)
            {
                var (cell, at) = queue.Dequeue();
                foreach (var step in new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down })
                {
                    var next = cell + step;
                    if (!reach.Add(next))
                    {
                        continue;
                    }

                    // Each neighbour is probed at its parent's height, snapped to navmesh within
                    // 1.5 m, and must lie within 1.2 m vertically of the parent and fit.
                    var probe = spot + new Vector3(next.x * 2.0f, at.y - spot.y, next.y * 2.0f);
                    if (NavMesh.SamplePosition(probe, out var cellHit, 1.5f, NavMesh.AllAreas)
                        && Mathf.Abs(cellHit.position.y - at.y) <= 1.2f
                        && FitsAt(cellHit.position, def.Height, def.Radius))
                    {
                        count++;
                        queue.Enqueue((next, cellHit.position));
                    }
                }
            }

            if (count >= want)
            {
                return true;
            }
        }

        // When no point qualifies, spot is zero and false is returned.
        spot = Vector3.zero;
        return false;
    }

    /// <summary>Går mot goal men stannar kvar där den var om monstret inte ryms på den nya platsen.</summary>
    bool GiantMove(Vector3 goal, float speed, float dt)
    {
        // The step is undone when the new position doesn't fit; _gBlocked adds blocked time and
        // resets only on a real move, so a fitting but still call keeps it.
        var was = transform.position;
        MoveTowards(goal, speed, dt);
        if (!GiantFits(transform.position))
        {
            transform.position = was;
            _gBlocked += dt;
            return false;
        }

        if ((transform.position - was).sqrMagnitude > 1e-6f)
        {
            _gBlocked = 0;
        }

        return true;
    }

    /// <summary>Väljer en patrullpunkt i banan där monstret ryms, annars en slumpad punkt i närheten.</summary>
    Vector3 GiantRoamPoint()
    {
        var here = transform.position;
        if (Level.currentLevel != null && Level.currentLevel.patrolGroups != null)
        {
            // Up to 30 random patrol points 15 to 300 m away horizontally are snapped to navmesh
            // within 4 m, and the first that fits wins.
            foreach (var p in Level.currentLevel.patrolGroups.Values.SelectMany(g => g)
                         .Where(p => p != null)
                         .Select(p => p.transform.position)
                         .Where(pos => (Flat(pos) - Flat(here)).magnitude is > 15 and < 300)
                         .OrderBy(_ => Random.value).Take(30))
            {
                var at = NavMesh.SamplePosition(p, out var hit, 4, NavMesh.AllAreas) ? hit.position : p;
                if (GiantFits(at))
                {
                    return at;
                }
            }
        }

        // Then ten random nearby points with range capped at 25 m; if none fit the giant stays
        // where it is.
        for (int i = 0; i < 10; i++)
        {
            var to = PickPointNear(here, Ai.RoamMin, Mathf.Min(Ai.RoamMax, 25f));
            if (GiantFits(to))
            {
                return to;
            }
        }

        return here;
    }

    void ThinkGiant(float dt)
    {
        // Nothing runs during the spawn animation, not even StickToGround.
        if (Time.time < _spawnAnimUntil)
        {
            return;
        }

        if (State != MState.Kill)
        {
            // GiantWatch runs before the switch, so the branch taken follows whatever state it
            // leaves.
            GiantWatch(dt);
        }

        switch (State)
        {
            case MState.Notice:
                if (ValidTarget())
                {
                    FaceTowards(_target.Center, dt, 120f);
                }

                // Notice lasts 0.8 s, facing a valid target, then turns into Chase.
                if (_stateTime > 0.8f)
                {
                    SetState(MState.Chase);
                }

                break;
            case MState.Chase:
                GiantChase(dt);
                break;
            case MState.Stalk:
                FaceTowards(_gLookAt, dt, 90f);
                // Stalk returns to Roam once at least 2 s in and GiantMaxMeter is below 0.35.
                if (_stateTime > 2f && GiantMaxMeter(out _) < 0.35f)
                {
                    SetState(MState.Roam);
                }

                break;
            case MState.Investigate:
                // Investigate gives up after more than 2 s blocked, and ends on arrival within 5 m
                // or after 30 s, resetting _gStare.
                if (!GiantMove(_gGoal, Def.WalkSpeed, dt) && _gBlocked > 2)
                {
                    SetState(MState.Roam);
                }
                else if (Vector3.Distance(Flat(transform.position), Flat(_gGoal)) < 5f
                         || _stateTime > 30f)
                {
                    _gStare = 0;
                    SetState(MState.Roam);
                }

                break;
            case MState.Kill:
                GiantEat();
                break;
            default:
                if (State != MState.Roam)
                {
                    SetState(MState.Roam);
                }

                GiantRoam(dt);
                break;
        }

        StickToGround();
    }

    void GiantRoam(float dt)
    {
        // During a look pause the giant only turns.
        if (Time.time < _gLookUntil)
        {
            FaceTowards(_gLookAt, dt, 60f);
            return;
        }

        // A new goal is chosen when none is set or after 1.5 s blocked.
        if (!_gGoalSet || _gBlocked > 1.5f)
        {
            _gGoal = GiantRoamPoint();
            _gGoalSet = true;
            _gBlocked = 0;
        }

        GiantMove(_gGoal, Def.WalkSpeed, dt);
        if (Vector3.Distance(Flat(transform.position), Flat(_gGoal)) < 1.5f)
        {
            _gGoalSet = false;
            // On arrival the goal is cleared, and at most once per 12 s the giant pauses for
            // roam_pause_min to roam_pause_max seconds, looking 10 m out within 120 degrees either
            // side of its heading.
            if (Time.time > _gNextLook)
            {
                _gNextLook = Time.time + 12f;
                _gLookUntil = Time.time + Random.Range(S("roam_pause_min", 3f), S("roam_pause_max", 12f));
                _gLookAt = transform.position + Quaternion.Euler(0, _yaw + Random.Range(-120f, 120f), 0) * Vector3.forward * 10f;
            }
        }
    }
}
