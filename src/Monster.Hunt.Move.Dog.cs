/*
 * Monster movement and hunting behaviour. Per-state handlers (stalking, chasing, searching,
 * roaming, attacking, tumbling and the dog's own state machine) pick a goal point and hand it to
 * MoveTowards or Locomote. MoveTowards follows NavMesh corners, then StickToGround and CastWorld
 * keep the body on the floor. The handlers share _target, _lastSeen, _lostSight, the search
 * fields, _path and _yaw, and switch behaviour through SetState. RobeGaze and CheckFlashlights can
 * override whatever state is current, by enraging, sending the monster off or dazing it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace CWRepoMonsters;

public partial class Monster : MonoBehaviour
{
    public float Yaw
    {
        get { return _yaw; }
    }

    /// <summary>The reachable point farthest from every player, preferring patrol points nearby.</summary>
    private Vector3 PickFleePoint()
    {
        // Candidates are patrol points within 80 units of the monster; when none exist, 40 random
        // nav points between 10 and 40 units away are tried instead.
        Vector3 from = transform.position;
        List<Target> targets = Target.All();
        List<Vector3> candidates = new List<Vector3>();
        if (Level.currentLevel != null && Level.currentLevel.patrolGroups != null)
        {
            foreach (List<PatrolPoint> group in Level.currentLevel.patrolGroups.Values)
            {
                foreach (PatrolPoint point in group)
                {
                    if (point != null && Vector3.Distance(point.transform.position, from) < 80f)
                    {
                        candidates.Add(point.transform.position);
                    }
                }
            }
        }
        if (candidates.Count == 0)
        {
            for (int i = 0; i < 40; i++)
            {
                candidates.Add(PickPointNear(from, 10f, 40f));
            }
        }
        // Maximin choice: the winner is the candidate whose closest player is farthest away. For
        // example, if A's nearest target is 5 units away and B's is 12, B wins. With no targets,
        // nearest stays float.MaxValue, so the first candidate beats the starting -1 and is kept.
        Vector3 best = from;
        float bestDistance = -1f;
        foreach (Vector3 candidate in candidates)
        {
            float nearest = float.MaxValue;
            foreach (Target target in targets)
            {
                // Distances are taken on the XZ plane, so floor height differences between a
                // player and a candidate do not count.
                nearest = Mathf.Min(nearest, Vector3.Distance(Flat(target.Ground), Flat(candidate)));
            }
            if (nearest > bestDistance)
            {
                bestDistance = nearest;
                best = candidate;
            }
        }
        // Snaps the winner onto the NavMesh within 4 units. If no mesh is that close, the raw
        // point is returned.
        if (NavMesh.SamplePosition(best, out NavMeshHit hit, 4f, NavMesh.AllAreas))
        {
            best = hit.position;
        }
        return best;
    }

    /// <summary>
    /// Runs only while the target is valid and the monster is not enraged; otherwise it hands
    /// control to Roam or Chase.
    /// </summary>
    private void Stalk(float dt)
    {
        if (!ValidTarget())
        {
            SetState(MState.Roam);
            return;
        }
        if (_enraged)
        {
            SetState(MState.Chase);
            return;
        }
        if (CanSee(_target))
        {
            _lostSight = 0f;
            _lastSeen = _target.Ground;
            // Holds off at Def.StalkDistance measured on XZ. Farther away it closes in at stalk
            // speed; inside that distance it only turns toward the target at 120 degrees per
            // second.
            if (Vector3.Distance(Flat(transform.position), Flat(_lastSeen)) > Def.StalkDistance)
            {
                MoveTowards(_lastSeen, Def.StalkSpeed, dt);
                return;
            }
            FaceTowards(_target.Center, dt, 120f);
            return;
        }
        // Out-of-sight time builds up and is reset to zero on each frame the target is seen. Until
        // _giveUpAfter passes, the monster keeps walking to the last position it saw.
        _lostSight += dt;
        if (_lostSight > _giveUpAfter)
        {
            Log.Info(string.Format("{0} #{1} lost {2} for {3:F0}s, back to roaming", Def.Name, NetId, _target.Name, _lostSight));
            _target = null;
            TargetActor = -1;
            SetState(MState.Roam);
            return;
        }
        MoveTowards(_lastSeen, Def.StalkSpeed, dt);
    }

    /// <summary>Looking at its face enrages it; once nobody has looked for a while it runs off and despawns.</summary>
    private void RobeGaze()
    {
        // Takes the first target that is both visible and looking at the face; later lookers are
        // not checked.
        Target looker = null;
        foreach (Target target in Target.All())
        {
            if (CanSee(target) && LookedAtBy(target))
            {
                looker = target;
                break;
            }
        }
        // While winding up, attacking or recovering, a look still refreshes _lastFaceLook and ends
        // the call, but it does not restart the chase.
        bool busy = State == MState.Windup || State == MState.Attack || State == MState.Recover;
        if (looker != null)
        {
            _lastFaceLook = Time.time;
            // A look enrages a calm monster, and it also cancels a retreat already under way,
            // turning the monster back into a chase on the looker.
            if (!_enraged || _leaving)
            {
                if (!busy)
                {
                    Log.Info(string.Format("{0} #{1}: {2} looked at its face, it {3}", Def.Name, NetId, looker.Name, _leaving ? "comes back enraged" : "is enraged"));
                    _enraged = true;
                    _leaving = false;
                    Acquire(looker);
                    SetState(MState.Chase);
                }
            }
            return;
        }
        // Starts the retreat once nobody has looked for Def.LeaveAfter seconds. It drops the
        // target, picks a flee point away from the players, clears the old route and fixes the
        // despawn time.
        if (_enraged && !_leaving && !busy && Time.time - _lastFaceLook > Def.LeaveAfter)
        {
            _leaving = true;
            _despawnAt = Time.time + Def.DespawnAfter;
            _target = null;
            TargetActor = -1;
            _fleePoint = PickFleePoint();
            _fleeRepick = 3f;
            _path.Clear();
            Log.Info(string.Format("{0} #{1}: nobody looked at it for {2:F0}s, it runs off (despawns in {3:F0}s)", Def.Name, NetId, Def.LeaveAfter, Def.DespawnAfter));
            SetState(MState.Flee);
        }
        // _despawned makes sure MasterDespawn is requested at most once, even though this check
        // runs again on later calls.
        if (_leaving && !_despawned && Time.time > _despawnAt)
        {
            _despawned = true;
            Log.Info(string.Format("{0} #{1} despawns", Def.Name, NetId));
            MonsterNet.Instance.MasterDespawn(NetId);
        }
    }

    private bool LookedAtBy(Target t)
    {
        if (t.Player == null)
        {
            return false;
        }
        // Uses the "head" body slot as the face when there is one, falling back to Eye.
        Vector3 face = Body.Slot("head") != null ? Body.Slot("head").position : Eye;
        Vector3 eye = t.Player.HeadPosition();
        Vector3 toFace = face - eye;
        if (toFace.magnitude > Def.SeeRange)
        {
            return false;
        }
        // The player's look direction must be within Def.FaceAngle of the line to the face. With a
        // FaceAngle of 30, looking 20 degrees off still counts. A clear line of sight is also
        // required.
        if (Vector3.Angle(t.Player.data.lookDirection, toFace) > Def.FaceAngle)
        {
            return false;
        }
        return !Physics.Linecast(eye, face, SightMask, QueryTriggerInteraction.Ignore);
    }

    private void Chase(float dt)
    {
        if (!ValidTarget())
        {
            SetState(MState.Roam);
            return;
        }
        // When the current target is on cooldown, another visible target that is not on cooldown
        // is chased instead.
        if (Immune(_target))
        {
            Target other = FindSeen();
            if (other != null && !Immune(other))
            {
                Acquire(other);
            }
        }
        if (CanSee(_target))
        {
            _lostSight = 0f;
            _lastSeen = _target.Ground;
            bool immune = Immune(_target);
            // Targets on cooldown are shadowed at 1.8 times attack range and are never attacked.
            // For example, with AttackRange 2 the monster stops at 3.6 and only turns toward them.
            // Other targets get a distance of 0, so it always keeps closing in.
            float keepAway = immune ? Def.AttackRange * 1.8f : 0f;
            if (Vector3.Distance(transform.position, _lastSeen) > keepAway)
            {
                MoveTowards(_lastSeen, Def.ChaseSpeed, dt);
            }
            else
            {
                FaceTowards(_target.Center, dt, 300f);
            }
            // The wind-up check uses full 3D distance, so a target on a ledge above can be out of
            // attack range even when it is flatly close.
            if (!immune && Vector3.Distance(transform.position, _lastSeen) < Def.AttackRange)
            {
                SetState(MState.Windup);
            }
            return;
        }
        _lostSight += dt;
        // Floaters drop into Investigate after Def.LostSightCalm seconds out of sight, well before
        // the general give-up time.
        if (Def.Behaviour == "floater" && _lostSight > Def.LostSightCalm)
        {
            SetState(MState.Investigate);
            return;
        }
        if (_lostSight > _giveUpAfter)
        {
            Log.Info(string.Format("{0} #{1} lost {2} for {3:F0}s, back to roaming", Def.Name, NetId, _target.Name, _lostSight));
            _target = null;
            TargetActor = -1;
            SetState(MState.Roam);
            return;
        }
        // Walks to the last seen spot at 70% chase speed. Once within 1.2 units, _searching
        // latches on; in this code it is cleared only when a target is reacquired, so the monster
        // does not walk back to that spot again.
        if (Vector3.Distance(Flat(transform.position), Flat(_lastSeen)) > 1.2f && !_searching)
        {
            MoveTowards(_lastSeen, Def.ChaseSpeed * 0.7f, dt);
        }
        else
        {
            _searching = true;
            // A new search point is chosen when the current one is reached (within 0.8) or after 4
            // seconds. It lies on a ring 1.5 to Ai.SearchRadius around the last seen spot, so a
            // point the monster cannot reach is given up.
            if (Vector3.Distance(Flat(transform.position), Flat(_searchPoint)) < 0.8f || _searchTimer <= 0f)
            {
                _searchPoint = PickPointNear(_lastSeen, 1.5f, Ai.SearchRadius);
                _searchTimer = 4f;
            }
            _searchTimer -= dt;
            MoveTowards(_searchPoint, Def.WalkSpeed * 1.6f, dt);
        }
        // While searching, any newly seen target that is not on cooldown replaces the lost one.
        Target seen = FindSeen();
        if (seen != null && !Immune(seen))
        {
            Acquire(seen);
            _searching = false;
        }
    }

    private void CalmSearch(float dt)
    {
        // Any target seen here, including one on cooldown, triggers Notice rather than a direct
        // chase.
        Target seen = FindSeen();
        if (seen != null)
        {
            Acquire(seen);
            SetState(MState.Notice);
            return;
        }
        _lostSight += dt;
        if (!ValidTarget() || _lostSight > _giveUpAfter)
        {
            Log.Info(string.Format("{0} #{1} gave up searching, back to roaming", Def.Name, NetId));
            _target = null;
            TargetActor = -1;
            SetState(MState.Roam);
            return;
        }
        // Same approach-then-search pattern as Chase, but slower: 1.6 times walk speed toward the
        // last seen spot, then plain walk speed between search points.
        if (Vector3.Distance(Flat(transform.position), Flat(_lastSeen)) > 1.2f && !_searching)
        {
            MoveTowards(_lastSeen, Def.WalkSpeed * 1.6f, dt);
            return;
        }
        _searching = true;
        if (Vector3.Distance(Flat(transform.position), Flat(_searchPoint)) < 0.8f || _searchTimer <= 0f)
        {
            _searchPoint = PickPointNear(_lastSeen, 1.5f, Ai.SearchRadius);
            _searchTimer = 4f;
        }
        _searchTimer -= dt;
        MoveTowards(_searchPoint, Def.WalkSpeed, dt);
    }

    /// <summary>A lit flashlight pointed at its head, with it facing the light, dazes it.</summary>
    private void CheckFlashlights()
    {
        // No light checks while already dazed, fleeing or mid-attack.
        if (State == MState.Dazed || State == MState.Flee || State == MState.Attack)
        {
            return;
        }
        // The scene-wide FindObjectsOfType search runs at most every 0.5 seconds; between searches
        // the cached list is reused.
        if (Time.time > _nextLightScan)
        {
            _nextLightScan = Time.time + 0.5f;
            _lights.Clear();
            _lights.AddRange(FindObjectsOfType<Flashlight>());
        }
        Vector3 head = Body.Slot("head") != null ? Body.Slot("head").position : Eye;
        foreach (Flashlight flashlight in _lights)
        {
            if (flashlight == null || flashlight.m_light == null || !flashlight.m_light.enabled || !flashlight.m_light.gameObject.activeInHierarchy || flashlight.m_light.intensity <= 0f)
            {
                continue;
            }
            Vector3 lightPos = flashlight.m_light.transform.position;
            Vector3 toHead = head - lightPos;
            // A light dazes only if four tests pass: the head is within range, the head is inside
            // the light's cone, the monster's forward is within 70 degrees of the direction back
            // toward the light, and no geometry lies between them.
            if (toHead.magnitude > Def.LightRange || Vector3.Angle(flashlight.m_light.transform.forward, toHead) > Def.LightAngle || Vector3.Angle(transform.forward, -toHead) > 70f || Physics.Linecast(lightPos, head, SightMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // The first light that qualifies dazes the monster for a random time between DazeMin
            // and DazeMax and drops its target.
            _dazedFor = Random.Range(Def.DazeMin, Def.DazeMax);
            Log.Info(string.Format("{0} #{1} is dazed by a flashlight for {2:F1}s", Def.Name, NetId, _dazedFor));
            _target = null;
            TargetActor = -1;
            SetState(MState.Dazed);
            return;
        }
    }

    private bool ValidTarget()
    {
        return _target != null && _target.Valid;
    }

    private Vector3 TargetPos()
    {
        // Without a valid target, the aim falls back to _noisePoint raised 0.3 units when
        // _shootPoint tests true, and otherwise to one unit straight ahead.
        if (!ValidTarget())
        {
            if (!_shootPoint)
            {
                return transform.position + transform.forward;
            }
            return _noisePoint + Vector3.up * 0.3f;
        }
        return _target.Center;
    }

    private void Attack(float dt)
    {
        switch (Def.Behaviour)
        {
            case "hunter":
                // _hitDone makes the shot happen once per attack state. Aim at _attackPoint is
                // jittered by up to 2 degrees on two axes.
                if (!_hitDone)
                {
                    _hitDone = true;
                    Vector3 eye = Eye;
                    Vector3 aim = (_attackPoint - eye).normalized;
                    aim = Quaternion.Euler(Random.Range(-2f, 2f), Random.Range(-2f, 2f), 0f) * aim;
                    float reach = Def.AttackRange;
                    // The first wall on the aim line shortens the reach, so targets behind it are
                    // not struck.
                    if (Physics.Raycast(eye, aim, out RaycastHit wall, reach, SightMask, QueryTriggerInteraction.Ignore))
                    {
                        reach = wall.distance;
                    }
                    foreach (Target target in Target.All())
                    {
                        Vector3 center = target.Center;
                        float along = Vector3.Dot(center - eye, aim);
                        // Hitscan against a segment: a target is hit when its center projects onto
                        // the ray between 0 and reach and lies within 0.7 of it. For example, a
                        // center 3 units along and 0.5 off is hit if reach is at least 3. Several
                        // targets can be hit by one shot.
                        if (along >= 0f && along <= reach && Vector3.Distance(eye + aim * along, center) < 0.7f)
                        {
                            Hit(target, aim);
                        }
                    }
                }
                if (_stateTime > 0.4f)
                {
                    SetState(MState.Recover);
                }
                break;
            case "tumbler":
            {
                // Leap time is distance divided by chase speed, but at least 0.4 seconds. For
                // example, 6 units at ChaseSpeed 4 gives 1.5 seconds.
                float leapTime = Mathf.Max(0.4f, Vector3.Distance(_leapFrom, _attackPoint) / Def.ChaseSpeed);
                float progress = Mathf.Clamp01(_stateTime / leapTime);
                Vector3 position = Vector3.Lerp(_leapFrom, _attackPoint, progress);
                // The height follows a sine arc over a straight blend that ends 0.8 below the
                // attack point. At progress 0.5 the monster is 2.2 above that line.
                position.y = Mathf.Lerp(_leapFrom.y, _attackPoint.y - 0.8f, progress) + Mathf.Sin(progress * Mathf.PI) * 2.2f;
                transform.position = position;
                if (!_hitDone)
                {
                    foreach (Target target in Target.All())
                    {
                        // Hits the first target within 1.4 of a point StepDown above the body,
                        // once per leap, pushing it away from the take-off point.
                        if (Vector3.Distance(target.Center, transform.position + Vector3.up * StepDown) < 1.4f)
                        {
                            Hit(target, (target.Center - _leapFrom).normalized);
                            _hitDone = true;
                            break;
                        }
                    }
                }
                if (progress >= 1f)
                {
                    StickToGround();
                    SetState(MState.Recover);
                }
                break;
            }
            default:
                // Lurches at 1.4 times chase speed during the first 0.2 seconds, then at 0.15
                // seconds sweeps once.
                if (_stateTime < 0.2f && ValidTarget())
                {
                    MoveTowards(_target.Ground, Def.ChaseSpeed * 1.4f, dt);
                }
                if (!_hitDone && _stateTime > 0.15f)
                {
                    _hitDone = true;
                    foreach (Target target in Target.All())
                    {
                        // The sweep hits every target not on cooldown within 1.6 times attack
                        // range in the front half (under 90 degrees off forward).
                        if (!Immune(target) && Vector3.Distance(target.Ground, transform.position) < Def.AttackRange * 1.6f && Vector3.Angle(transform.forward, target.Center - transform.position) < 90f)
                        {
                            Hit(target, (target.Center - transform.position).normalized);
                        }
                    }
                }
                if (_stateTime > 0.5f)
                {
                    SetState(MState.Recover);
                }
                break;
        }
    }

    private bool InReach(Target t, float reach)
    {
        // Reach is measured on XZ.
        if (Vector3.Distance(Flat(transform.position), Flat(t.Ground)) >= reach)
        {
            return false;
        }
        float rise = t.Ground.y - transform.position.y;
        // The target's ground may be up to max(1.2, Def.Height times 0.6) above the monster,
        // and at most 1.2 below.
        if (rise > Mathf.Max(1.2f, Def.Height * 0.6f) || rise < -1.2f)
        {
            return false;
        }
        // Line of sight starts at min(Height times 0.6, 1.2) above the feet. With Height 3 that is
        // 1.2, while the allowed rise above is 1.8.
        return !Physics.Linecast(transform.position + Vector3.up * Mathf.Min(Def.Height * 0.6f, 1.2f), t.Center, SightMask, QueryTriggerInteraction.Ignore);
    }

    private void Hit(Target t, Vector3 dir)
    {
        // Knockback is tilted upward before it is scaled. A direction of (1,0,0) becomes about
        // (0.93,0.37,0) times Def.Knockback.
        Vector3 knockback = (dir + Vector3.up * 0.4f).normalized * Def.Knockback;
        Log.Info(string.Format("{0} #{1} hits {2} for {3}", Def.Name, NetId, t.Name, Def.Damage));
        t.Hit(Def.Damage, knockback, Def.Ragdoll);
        if (Def.PerTargetCooldown)
        {
            // Stores the time, keyed per target, until which that target stays on cooldown.
            _immuneUntil[t.Key] = Time.time + Def.Cooldown;
        }
        if (Def.Behaviour == "tumbler")
        {
            PlayOnce("hit", 1f);
        }
    }

    private void Roam(float dt)
    {
        // While paused, the yaw sways in a sine around _lookBase with amplitude Ai.LookAround,
        // turning at most 90 degrees per second.
        if (_roamWait > 0f)
        {
            _roamWait -= dt;
            _yaw = Mathf.MoveTowardsAngle(_yaw, _lookBase + Mathf.Sin(_roamWait * 1.3f) * Ai.LookAround, 90f * dt);
            return;
        }
        float distance = Vector3.Distance(Flat(transform.position), Flat(_roamTarget));
        _stuckTimer += dt;
        // Every Ai.StuckSeconds the position is compared with the last check. Moving less than 0.4
        // counts as arrived, which forces a new roam point.
        if (_stuckTimer > Ai.StuckSeconds)
        {
            if (Vector3.Distance(transform.position, _stuckFrom) < 0.4f)
            {
                distance = 0f;
            }
            _stuckTimer = 0f;
            _stuckFrom = transform.position;
        }
        if (distance < 0.8f)
        {
            // A negative Def.RoamPauseMin means the monster uses the shared Ai pause range instead
            // of its own.
            _roamWait = Def.RoamPauseMin >= 0f ? Random.Range(Def.RoamPauseMin, Def.RoamPauseMax) : Random.Range(Ai.PauseMin, Ai.PauseMax);
            _lookBase = _yaw;
            _roamTarget = PickRoamPoint();
            // Clears the corners of the old route so they are not followed toward the new point.
            _path.Clear();
            return;
        }
        Locomote(_roamTarget, Def.WalkSpeed, dt);
    }

    /// <summary>Tumblers with clips move in hops: travel while airborne, then rest.</summary>
    private void Locomote(Vector3 goal, float speed, float dt)
    {
        // Only tumblers that have clips hop; everything else walks continuously.
        if (Def.Behaviour != "tumbler" || !Def.HasClips)
        {
            MoveTowards(goal, speed, dt);
            return;
        }
        _hopTimer -= dt;
        if (_hopAir)
        {
            // Moves only while airborne, at HopDistance/HopAir so that one hop covers about
            // HopDistance. For example, 2 units over 0.5 seconds is 4 units per second. During the
            // HopRest phase it neither moves nor turns.
            MoveTowards(goal, Def.HopDistance / Def.HopAir, dt);
            if (_hopTimer <= 0f)
            {
                _hopAir = false;
                _hopTimer = Def.HopRest;
            }
        }
        else if (_hopTimer <= 0f)
        {
            _hopAir = true;
            _hopTimer = Def.HopAir;
        }
    }

    public void DebugWalkTo(Vector3 point, float deafFor = 0f)
    {
        _roamTarget = point;
        _roamWait = 0f;
        _stuckTimer = 0f;
        _path.Clear();
        // _ignoreUntil is set deafFor seconds ahead; 0 leaves it at the current time.
        _ignoreUntil = Time.time + deafFor;
        SetState(MState.Roam);
    }

    public void SetLeash(Vector3 center, float radius)
    {
        _leashCenter = center;
        // A positive radius confines PickRoamPoint to a disc around center. The roam target jumps
        // to the center right away.
        _leash = radius;
        _roamTarget = center;
    }

    private Vector3 PickRoamPoint()
    {
        Vector3 from = transform.position;
        // Leash points are uniform in the disc and are not snapped to the NavMesh.
        if (_leash > 0f)
        {
            Vector2 offset = Random.insideUnitCircle * _leash;
            return _leashCenter + new Vector3(offset.x, 0f, offset.y);
        }
        if (Def.Behaviour == "baboon" && BaboonSeekPoint(out Vector3 seekPoint))
        {
            return seekPoint;
        }
        if (Level.currentLevel != null && Level.currentLevel.patrolGroups != null)
        {
            List<Vector3> candidates = new List<Vector3>();
            foreach (List<PatrolPoint> group in Level.currentLevel.patrolGroups.Values)
            {
                foreach (PatrolPoint point in group)
                {
                    if (point == null)
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(point.transform.position, from);
                    // Patrol points must be at least Ai.RoamMin away. The Ai.RoamMax limit is
                    // dropped for baboons and dogs, so they may roam to far points.
                    if (distance >= Ai.RoamMin && (distance <= Ai.RoamMax || Def.Behaviour == "baboon" || Def.Behaviour == "dog"))
                    {
                        candidates.Add(point.transform.position);
                    }
                }
            }
            if (candidates.Count > 0)
            {
                Vector3 pick = candidates[Random.Range(0, candidates.Count)];
                if (NavMesh.SamplePosition(pick, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                {
                    pick = hit.position;
                }
                return pick;
            }
        }
        // With no patrol points usable, it falls back to a random point at most 20 units away.
        return PickPointNear(from, Ai.RoamMin, Mathf.Min(Ai.RoamMax, 20f));
    }

    private Vector3 PickPointNear(Vector3 center, float minR, float maxR)
    {
        // Random direction on XZ with a uniform radius in [minR, maxR). A zero sample normalizes
        // to zero, which gives the center itself.
        Vector2 offset = Random.insideUnitCircle.normalized * Random.Range(minR, maxR);
        Vector3 point = center + new Vector3(offset.x, 0f, offset.y);
        if (NavMesh.SamplePosition(point, out NavMeshHit hit, 4f, NavMesh.AllAreas))
        {
            point = hit.position;
        }
        // Only the XZ of the NavMesh hit is kept; the height is reset to the center's.
        point.y = center.y;
        return point;
    }

    private void MoveTowards(Vector3 goal, float speed, float dt)
    {
        Vector3 next = goal;
        _repath -= dt;
        // BlindWalk monsters never keep a route and always head straight at the goal.
        if (Def.BlindWalk)
        {
            _path.Clear();
        }
        else if (_repath <= 0f)
        {
            // Replans at most every 0.5 seconds. Both ends are snapped to the NavMesh first, and
            // corner 0, the start, is skipped.
            _repath = 0.5f;
            _path.Clear();
            NavMeshPath navPath = new NavMeshPath();
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit fromHit, 3f, NavMesh.AllAreas) && NavMesh.SamplePosition(goal, out NavMeshHit toHit, 4f, NavMesh.AllAreas) && NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, navPath) && navPath.corners.Length > 1)
            {
                for (int i = 1; i < navPath.corners.Length; i++)
                {
                    _path.Add(navPath.corners[i]);
                }
            }
        }
        // Corners within 0.4 on XZ count as reached and are dropped, so the monster aims at the
        // next one.
        while (_path.Count > 0 && Vector3.Distance(Flat(transform.position), Flat(_path[0])) < 0.4f)
        {
            _path.RemoveAt(0);
        }
        if (_path.Count > 0)
        {
            next = _path[0];
        }
        Vector3 offset = Flat(next) - Flat(transform.position);
        if (offset.magnitude < 0.05f)
        {
            return;
        }
        FaceTowards(next, dt, 300f);
        // The step is capped at the remaining distance, so the monster never overshoots its
        // waypoint.
        Vector3 step = offset.normalized * Mathf.Min(speed * dt, offset.magnitude);
        // When walking straight with no route, a wall within radius plus 0.3 stops it. The roam
        // target is set to where it stands, which lets Roam pick a new point.
        if (_path.Count == 0 && CastWorld(transform.position + Vector3.up * StepDown, step.normalized, Def.Radius + 0.3f, out _))
        {
            _roamTarget = transform.position;
            return;
        }
        float startY = transform.position.y;
        bool mayTumble = Def.TumblesOnStairs && (State == MState.Roam || State == MState.Investigate);
        if (mayTumble && Def.Tumbles)
        {
            Vector3 ahead = transform.position + step;
            // No floor within 60 below the step, or a floor more than 0.5 lower, means the monster
            // walks off the edge and tumbles.
            if (!CastWorld(ahead + Vector3.up * 1.5f, Vector3.down, 60f, out RaycastHit floor) || floor.point.y < startY - 0.5f)
            {
                transform.position = ahead;
                Log.Info(string.Format("{0} #{1} walks off an edge at {2}", Def.Name, NetId, ahead));
                StartTumble(step.normalized);
                return;
            }
        }
        transform.position += step;
        if (Def.Behaviour != "floater")
        {
            StickToGround();
        }
        float drop = startY - transform.position.y;
        // _descent is a decaying sum of drops with a 0.5 second time constant. Dropping 0.1 each
        // frame at dt 0.016 gives 0.1, 0.197, 0.291, 0.382, so the tumble fires on the fourth
        // frame.
        _descent = _descent * Mathf.Exp(-dt / 0.5f) + Mathf.Max(0f, drop);
        if (mayTumble && (drop > 0.12f || _descent > 0.3f))
        {
            _descent = 0f;
            StartTumble(step.normalized);
        }
    }

    private void OnTumbleImpact(float strength)
    {
        // Weak impacts below 2.5 are ignored, and sounds are spaced at least 0.2 seconds apart.
        if (strength < 2.5f || Time.time < _nextImpactSound)
        {
            return;
        }
        _nextImpactSound = Time.time + 0.2f;
        // The second argument scales from 0.4 to 1.0. Strength 4 gives 0.7, and strength 8 or more
        // gives 1.0.
        PlayOnce("tumble", Mathf.Clamp01(strength / 8f) * 0.6f + 0.4f);
    }

    private void StartTumble(Vector3 dir)
    {
        _tumbleDir = Flat(dir).normalized;
        _tumbleStill = 0f;
        _path.Clear();
        Log.Info(string.Format("{0} #{1} trips and tumbles down at {2}", Def.Name, NetId, transform.position));
        SetState(MState.Tumble);
    }

    private void Tumble(float dt)
    {
        // With an active ragdoll, the monster's position follows the pelvis. Otherwise it slides
        // itself along _tumbleDir.
        Rigidbody pelvis = Body.Ragdoll != null && Body.Ragdoll.Active ? Body.Ragdoll.Pelvis : null;
        if (pelvis != null)
        {
            Vector3 pelvisPos = pelvis.position;
            // Uses the ground within 3.5 below the pelvis, or keeps the current height if there is
            // none.
            transform.position = CastWorld(pelvisPos + Vector3.up * 0.5f, Vector3.down, 4f, out RaycastHit ground) ? ground.point : new Vector3(pelvisPos.x, transform.position.y, pelvisPos.z);
            _tumbleStill = pelvis.linearVelocity.magnitude < 0.35f && Body.Ragdoll.OnFlatGround() ? _tumbleStill + dt : 0f;
            // Gets up after 0.6 seconds of a slow pelvis (under 0.35) on flat ground, but not
            // before 0.8 seconds have passed, or after 12 seconds in any case.
            if ((_stateTime > 0.8f && _tumbleStill > 0.6f) || _stateTime > 12f)
            {
                Log.Info(string.Format("{0} #{1} comes to rest at {2} and gets up", Def.Name, NetId, transform.position));
                SetState(MState.GetUp);
            }
            return;
        }
        float startY = transform.position.y;
        if (!CastWorld(transform.position + Vector3.up * StepDown, _tumbleDir, Def.Radius + 0.3f, out _))
        {
            transform.position += _tumbleDir * 2.2f * dt;
        }
        StickToGround();
        // The still time counts only on frames that do not drop more than 0.01. It gets up after
        // 0.35 seconds still, not before 0.6 seconds in, with a 6 second cap.
        _tumbleStill = startY - transform.position.y > 0.01f ? 0f : _tumbleStill + dt;
        if ((_stateTime > 0.6f && _tumbleStill > 0.35f) || _stateTime > 6f)
        {
            Log.Info(string.Format("{0} #{1} lands at {2} and gets up", Def.Name, NetId, transform.position));
            SetState(MState.GetUp);
        }
    }

    private void FaceTowards(Vector3 point, float dt, float degPerSec)
    {
        Vector3 direction = Flat(point) - Flat(transform.position);
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }
        float targetYaw = Quaternion.LookRotation(direction).eulerAngles.y;
        // MoveTowardsAngle takes the short way round the wrap, so going from 350 to 10 degrees
        // turns through 0.
        _yaw = Mathf.MoveTowardsAngle(_yaw, targetYaw, degPerSec * dt);
    }

    /// <summary>Snaps to the floor within a step, otherwise falls with capped speed.</summary>
    private void StickToGround()
    {
        // Runs at most once per frame. MoveTowards and ThinkDog can both call it, and without this
        // guard gravity would be applied twice.
        if (_groundFrame == Time.frameCount)
        {
            return;
        }
        _groundFrame = Time.frameCount;
        Vector3 from = transform.position + Vector3.up * 1.5f;
        if (Def.Behaviour == "hunter")
        {
            // Hunters snap to any floor up to 4.5 below their feet and never fall.
            if (CastWorld(from, Vector3.down, 6f, out RaycastHit near))
            {
                transform.position = new Vector3(transform.position.x, near.point.y, transform.position.z);
            }
            return;
        }
        if (!CastWorld(from, Vector3.down, 300f, out RaycastHit floor))
        {
            return;
        }
        // Within StepDown above the floor, or below it by up to 1.5, the monster snaps to the
        // floor and its fall speed resets.
        if (transform.position.y - floor.point.y <= StepDown)
        {
            transform.position = new Vector3(transform.position.x, floor.point.y, transform.position.z);
            _fallSpeed = 0f;
            return;
        }
        // Falls with acceleration Gravity capped at MaxFall, clamped so it never passes through
        // the floor.
        _fallSpeed = Mathf.Min(_fallSpeed + Gravity * Time.deltaTime, MaxFall);
        float y = Mathf.Max(floor.point.y, transform.position.y - _fallSpeed * Time.deltaTime);
        if (y <= floor.point.y)
        {
            _fallSpeed = 0f;
        }
        transform.position = new Vector3(transform.position.x, y, transform.position.z);
    }

    /// <summary>Nearest world hit, ignoring monsters, players, dummies and pickups.</summary>
    private static bool CastWorld(Vector3 from, Vector3 dir, float dist, out RaycastHit best)
    {
        best = default(RaycastHit);
        // RaycastNonAlloc returns hits in no particular order and at most as many as _hits holds,
        // so the nearest hit is found by hand.
        int count = Physics.RaycastNonAlloc(from, dir, _hits, dist, GroundMask, QueryTriggerInteraction.Ignore);
        float bestDistance = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _hits[i];
            if (hit.distance < bestDistance
                && hit.collider.GetComponentInParent<Monster>() == null
                && hit.collider.GetComponentInParent<Player>() == null
                && hit.collider.GetComponentInParent<TestDummy>() == null
                && hit.collider.GetComponentInParent<MonsterBody>() == null
                && hit.collider.GetComponentInParent<Pickup>() == null)
            {
                bestDistance = hit.distance;
                best = hit;
            }
        }
        return bestDistance < float.MaxValue;
    }

    private void Hover(float dt)
    {
        StickToGround();
    }

    private static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    private void ThinkDog(float dt)
    {
        // The lunge cooldown runs down in every state.
        _dogLungeCd -= dt;
        if (State != MState.Kill && State != MState.Windup)
        {
            // Listening is skipped while killing or winding up, and touch checks are skipped while
            // killing or noticing.
            if ((_dogListen -= dt) <= 0f)
            {
                _dogListen = S("listen_every", 0.9f);
                DogListen();
            }
        }
        if (State != MState.Kill && State != MState.Notice)
        {
            DogTouch();
        }
        switch (State)
        {
            case MState.Investigate:
                // Walks to the guessed position until within 1, at the suspicious speed.
                if (Vector3.Distance(Flat(transform.position), Flat(_dogGuess)) > 1f)
                {
                    MoveTowards(_dogGuess, S("suspicious_speed", 2.9f), dt);
                }
                if ((_dogTick -= dt) <= 0f)
                {
                    _dogTick = 4f;
                    // _dogSus drops by one every 4 seconds. Starting from 4, the third tick
                    // reaches 1 and the dog calms down.
                    if (--_dogSus <= 1)
                    {
                        Log.Info(string.Format("{0} #{1} calms down", Def.Name, NetId));
                        _roamWait = 0f;
                        SetState(MState.Roam);
                    }
                }
                break;
            case MState.Notice:
            {
                ClipData notice = Def.ClipFor(new string[] { "notice" });
                // The howl to other dogs fires once, 0.5 seconds into Notice. The chase starts
                // when the notice clip ends, or after 1 second with no clip.
                if (_stateTime > 0.5f && !_dogHeardHowl)
                {
                    _dogHeardHowl = true;
                    CallDogs();
                }
                if (_stateTime > (notice != null ? notice.Length : 1f))
                {
                    _dogSpeed = Def.ChaseSpeed;
                    _dogTick = 3f;
                    SetState(MState.Chase);
                }
                break;
            }
            case MState.Chase:
                if (_dogLungeCd <= 0f && Vector3.Distance(Flat(transform.position), Flat(_dogGuess)) < S("lunge_range", 4f))
                {
                    DogLunge();
                }
                else
                {
                    // Charge speed rises by 1 per second from ChaseSpeed up to MaxSpeed. For
                    // example, 3 to 6 takes 3 seconds.
                    _dogSpeed = Mathf.Clamp(_dogSpeed + dt, Def.ChaseSpeed, Def.MaxSpeed);
                    MoveTowards(_dogGuess, _dogSpeed, dt);
                    if ((_dogTick -= dt) <= 0f)
                    {
                        _dogTick = 3f;
                        // Every 3 seconds suspicion drops by one, and being within 3 of the guess
                        // starts a fresh search. Once it reaches 8 or less, the charge turns into
                        // Investigate.
                        _dogSus--;
                        if (Vector3.Distance(Flat(transform.position), Flat(_dogGuess)) < 3f)
                        {
                            DogSearchAgain();
                        }
                        if (_dogSus <= 8)
                        {
                            Log.Info(string.Format("{0} #{1} stops charging, still suspicious", Def.Name, NetId));
                            _dogTick = 4f;
                            SetState(MState.Investigate);
                        }
                    }
                }
                break;
            case MState.Windup:
                DogLunging(dt);
                break;
            case MState.Recover:
            {
                ClipData recover = Def.ClipFor(new string[] { "recover" });
                if (_stateTime > (recover != null ? recover.Length : 0.65f))
                {
                    _dogLungeCd = 0.25f;
                    _dogSpeed = Def.ChaseSpeed;
                    SetState(MState.Chase);
                }
                break;
            }
            case MState.Kill:
            {
                ClipData kill = Def.ClipFor(new string[] { "kill" });
                if (_stateTime > (kill != null ? kill.Length : 5f))
                {
                    // After a kill, _dogSus 2 makes the next chase tick drop it to 1 and fall back
                    // to Investigate, and the following Investigate tick reach Roam, unless other
                    // calls raise it first.
                    _dogSus = 2;
                    _dogSpeed = Def.ChaseSpeed;
                    _dogTick = 3f;
                    SetState(MState.Chase);
                }
                break;
            }
            default:
                // Any state without a dog case is forced back to Roam.
                if (State != MState.Roam)
                {
                    SetState(MState.Roam);
                }
                Roam(dt);
                break;
        }
        StickToGround();
    }
}
