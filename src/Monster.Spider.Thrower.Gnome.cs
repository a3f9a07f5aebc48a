/*
 * Runs the per-frame behaviour of three kinds of monster in this part of Monster. The spider
 * builds webs around its nest, hunts whatever touches them or comes near, and spools its kills
 * into cocoons. The thrower fetches idle gnomes or settled consumable pickups and lobs them at
 * targets it sees. Gnomes roam near an owner, ride in a carrier's hands, fly along a ballistic arc
 * and then shatter. Each Think method is a state machine that switches on State and times steps
 * with _stateTime. The static _claimed, _flying, _pickups and _movedAt collections are shared by
 * every monster, and world-wide effects go through MonsterNet master calls.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace CWRepoMonsters;

public partial class Monster : MonoBehaviour
{
    // ---- spider -----------------------------------------------------------
    private void ThinkSpider(float dt)
    {
        // MakeNest is called on every think while _nestMade is false, and always before any
        // sensing or movement.
        if (!_nestMade) MakeNest();

        // A victim is the target of the last landed bite. For up to 3 s after that bite, the
        // target turning invalid is read as a kill and becomes a corpse to spool. A target still
        // valid when the window closes is simply forgotten.
        if (_victim != null)
        {
            if (!_victim.Valid)
            {
                StartSpoolCorpse(_victim);   // the body is ours now
                _victim = null;
            }
            else if (Time.time > _victimCheckUntil)
                _victim = null;
        }

        // While winding up, biting, spooling a corpse or holding a pending corpse, the spider
        // ignores webs and prey, so a fresh web touch cannot pull it off a kill. Web spooling
        // (_spoolCorpse false) can still be interrupted by prey.
        bool busy = State == MState.Windup || State == MState.Attack
                    || (State == MState.Spool && _spoolCorpse) || _corpse != null;
        if (!busy) SenseWebsAndPrey(dt);

        switch (State)
        {
            case MState.Chase: SpiderChase(dt); break;

            case MState.Windup:
                if (ValidTarget()) FaceTowards(_target.Center, dt, 540f);
                // _hitDone is cleared on entering Attack, so the bite below resolves exactly once
                // per attack.
                if (_stateTime > Def.Windup) { _hitDone = false; SetState(MState.Attack); }
                break;

            case MState.Attack:
                // The bite lands 0.25 s into Attack. Its reach is 1.4 times the distance that
                // triggered the windup, so prey that stepped back can still be hit. For example,
                // AttackRange 1 and Radius 0.5 give a 1.5 m trigger and a 2.1 m reach.
                if (!_hitDone && _stateTime > 0.25f)
                {
                    _hitDone = true;
                    if (ValidTarget() && InReach(_target, (Def.AttackRange + Def.Radius) * 1.4f))
                    {
                        Hit(_target, (_target.Center - transform.position).normalized);
                        _victim = _target;
                        _victimCheckUntil = Time.time + 3f;
                        _target.Dummy?.Claim();   // corpse spooling owns it from here
                    }
                }
                // After 0.8 s the spider returns to Chase. SpiderChase then bites again once
                // Cooldown has passed, or heads home if the prey has left the leash.
                if (_stateTime > 0.8f) SetState(MState.Chase);
                break;

            case MState.Investigate: SpiderWalk(dt); break;

            case MState.Spool:
                // Only corpse spooling turns the spider. Web spooling keeps the yaw set on
                // arrival, so the abdomen stays end-on to the wall.
                if (_spoolCorpse && _corpse != null) FaceTowards(_corpsePos, dt, 240f);
                if (_stateTime > Def.SpoolTime) FinishSpool();
                break;

            case MState.Perched:
                // _climb goes from 0 to 1 over 1.4 s and lerps the spider from _perchBase to
                // _perchTop. At dt 0.1, each think adds about 0.071.
                _climb = Mathf.Min(1f, _climb + dt / 1.4f);
                transform.position = Vector3.Lerp(_perchBase, _perchTop, _climb);
                _yaw = _perchYaw;
                break;

            default: SpiderIdle(dt); break;
        }

        // Perched and on-wall spiders keep their lerped or wall position. Every other state is
        // snapped to the ground.
        if (State != MState.Perched && !_onWall) StickToGround();
    }

    // What to do next: unbuilt webs first, then the perch, else roam.  This is
    // also what sends a spider on a follow-up trip for a second web
    // (SetState(Roam) → next call here).
    private void SpiderIdle(float dt)
    {
        if (State != MState.Roam) SetState(MState.Roam);

        // _websMade is the index of the next unbuilt spot, so webs are built in list order, one
        // per trip from the nest.
        if (_websMade < _webSpots.Count)
        {
            GoTo(SpiderGoal.Web, _webSpots[_websMade].at);
            return;
        }
        if (_hasPerch)
        {
            GoTo(SpiderGoal.Perch, _perchBase);
            return;
        }

        Roam(dt);
    }

    /// <summary>
    /// Every spider trip starts here. It records what reaching pos will mean, drops the old _path
    /// and enters Investigate, which SpiderWalk handles.
    /// </summary>
    private void GoTo(SpiderGoal kind, Vector3 pos)
    {
        _goalKind = kind;
        _spiderGoalPos = pos;
        _path.Clear();
        SetState(MState.Investigate);
    }

    private void SpiderWalk(float dt)
    {
        // The walk to a corpse runs at 60% of ChaseSpeed. Every other goal uses WalkSpeed.
        float speed = _goalKind == SpiderGoal.Corpse ? Def.ChaseSpeed * 0.6f : Def.WalkSpeed;
        MoveTowards(_spiderGoalPos, speed, dt);

        bool arrived = Vector3.Distance(Flat(transform.position), Flat(_spiderGoalPos)) <= 0.9f;
        // Arrival means within 0.9 m on the horizontal plane. After 25 s in Investigate the goal's
        // action runs anyway, so an unreachable spot still gets its web, perch or spool instead of
        // stalling the spider.
        if (!arrived && _stateTime < 25f) return;

        switch (_goalKind)
        {
            case SpiderGoal.Web:
                _yaw = _webSpots[_websMade].yaw;   // abdomen end-on to the wall
                _spoolCorpse = false;
                // -1 tells everyone the spider has no actor target while it builds a web.
                TargetActor = -1;
                SetState(MState.Spool);
                break;

            case SpiderGoal.Perch:
                _climb = 0f;
                _onWall = true;   // creep up the vertical last stretch of the wall
                // Snapping to _perchBase makes the Perched lerp start exactly at its base with
                // _climb 0.
                transform.position = _perchBase;
                SetState(MState.Perched);
                break;

            case SpiderGoal.Corpse:
                _spoolCorpse = true;
                TargetActor = _corpse != null ? _corpse.ActorId : -1;   // so late joiners see the spooling
                SetState(MState.Spool);
                break;

            // Reaching home, or any other goal, falls through to Roam. ThinkSpider's default case
            // then runs SpiderIdle, which may choose the next web or the perch.
            default:
                SetState(MState.Roam);
                break;
        }
    }

    private void FinishSpool()
    {
        if (_spoolCorpse)
        {
            // _corpse is cleared before the spawns, so ThinkSpider's busy test lets sensing resume
            // on the next think.
            var corpse = _corpse;
            _corpse = null;
            _spoolCorpse = false;

            // A corpse with a player passes that player's photon view id to the cocoon. Dummies
            // and bodies without a player pass -1.
            int pviewId = corpse != null && corpse.Player != null ? corpse.Player.refs.view.ViewID : -1;
            // The cocoon sits 0.35 m above the grounded corpse position and is turned 90 degrees
            // from the spider's yaw.
            MonsterNet.Instance.MasterSpawnCocoon(Def.Index, _corpsePos + Vector3.up * 0.35f,
                                                  _yaw + 90f, pviewId);
            // A dummy victim is despawned network-wide, leaving only the cocoon in its place.
            if (corpse != null && corpse.Dummy != null) MonsterNet.Instance.MasterDespawn(corpse.Dummy.NetId);

            Log.Info($"{Def.Name} #{NetId} spooled {(corpse != null ? corpse.Name : "a body")} into a cocoon");
        }
        else if (_websMade < _webSpots.Count)
        {
            // The post-increment marks this spot as built. The fifth field of the spot record is
            // not used here.
            var (spot, yaw, width, height, _) = _webSpots[_websMade++];
            // The web centre is pushed 0.8 m along the spot's yaw. For example, yaw 90 puts it 0.8
            // m along +x from the spot.
            Vector3 centre = spot + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 0.8f;
            MonsterNet.Instance.MasterSpawnWeb(NetId, centre, yaw, width, height);
        }

        TargetActor = -1;
        // Every spool, web or corpse, ends with a walk home. Arriving there drops into Roam, so
        // SpiderIdle picks the next job.
        GoTo(SpiderGoal.Home, _nest);
    }

    // Hunger sense: walk into a (still-live) web and the spider comes running.
    // Anyone in sight near the nest is fair game too.
    private void SenseWebsAndPrey(float dt)
    {
        // Sensing runs at most every 0.1 s, however fast the think rate is.
        _webCheck -= dt;
        if (_webCheck > 0f) return;
        _webCheck = 0.1f;

        Target hungering = null;
        foreach (SpiderWeb w in SpiderWeb.All)
        {
            // Only this spider's own webs count. Each target is tested both 0.3 m above its feet
            // and at its centre.
            if (w == null || w.OwnerId != NetId) continue;
            foreach (Target t in Target.All())
            {
                if (!t.Valid || !(w.Contains(t.Ground + Vector3.up * 0.3f) || w.Contains(t.Center))) continue;
                // The slow and log happen only when Touch returns true for the target's key.
                if (!w.Touch(t.Key)) continue;
                MonsterNet.Instance.MasterWebHit(w, t, Def.WebSlow, Def.WebSlowTime);   // everyone slows
                Log.Info($"{t.Name} touched web #{w.Id}: {Def.Name} #{NetId} feels it");
                // Every target in a web is slowed, but the first one found is the one hunted.
                if (hungering == null) hungering = t;
            }
        }

        if (hungering == null)
        {
            // nothing in the webs: anyone visible close to the nest
            foreach (Target t in Target.All())
            {
                // The fallback prey must be within SeeRange of the spider in 3D, within _spLeash
                // of the nest on the flat, and visible. The first match in Target.All order wins,
                // not the nearest.
                if (!t.Valid || Vector3.Distance(t.Ground, transform.position) >= Def.SeeRange
                    || Vector3.Distance(Flat(t.Ground), Flat(_nest)) >= _spLeash || !CanSee(t))
                    continue;
                hungering = t;
                break;
            }
        }

        // If the spider is already chasing this same key, nothing changes, so the chase is not
        // restarted ten times a second.
        if (hungering == null || (State == MState.Chase && _target != null && Equals(_target.Key, hungering.Key)))
            return;
        // Web-touched prey gets the same leash test as seen prey. A target outside the leash can
        // be slowed by a web but is not hunted.
        if (Vector3.Distance(Flat(hungering.Ground), Flat(_nest)) > _spLeash) return;

        Acquire(hungering);
        SetState(MState.Chase);
    }

    private void SpiderChase(float dt)
    {
        if (_onWall)
        {
            // A spider pulled off its perch first slides back to _perchBase at 9 m/s. The 0.01
            // squared limit is 0.1 m, and only after reaching it does the spider start chasing.
            transform.position = Vector3.MoveTowards(transform.position, _perchBase, 9f * dt);
            if ((transform.position - _perchBase).sqrMagnitude < 0.01f) _onWall = false;
            return;
        }

        // Losing the target, or the target leaving the leash around the nest, ends the chase and
        // sends the spider home.
        if (!ValidTarget() || Vector3.Distance(Flat(_target.Ground), Flat(_nest)) > _spLeash)
        {
            Log.Info($"{Def.Name} #{NetId} lets its prey go and heads home");
            _target = null;
            TargetActor = -1;
            GoTo(SpiderGoal.Home, _nest);
            return;
        }

        MoveTowards(_target.Ground, Def.ChaseSpeed, dt);
        // A windup starts inside AttackRange plus Radius, horizontally, once the cooldown allows.
        // _nextBite is set when the windup starts, so the cooldown counts from then.
        if (Vector3.Distance(Flat(transform.position), Flat(_target.Ground)) < Def.AttackRange + Def.Radius
            && Time.time > _nextBite)
        {
            _nextBite = Time.time + Def.Cooldown;
            SetState(MState.Windup);
        }
    }

    // A kill is spooled where they fell, not dragged home first.
    private void StartSpoolCorpse(Target victim)
    {
        _corpse = victim;
        // A player corpse is placed at the player's centre, and any other victim at its ground
        // point. The raycast below then drops this point onto terrain.
        _corpsePos = victim.Player != null ? victim.Player.Center() : victim.Ground;

        // ground it (they're dying, the ragdoll may still be settling)
        if (Physics.Raycast(_corpsePos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f,
                            LayerMask.GetMask("Terrain", "Default"), QueryTriggerInteraction.Ignore))
            _corpsePos = hit.point;

        _target = null;
        TargetActor = -1;
        Log.Info($"{Def.Name} #{NetId} killed {victim.Name}: going to spool them");
        // The walk goal is 1 m from the corpse on the spider's side, so it stops beside the body.
        // If the spider stands exactly on the corpse, the direction is zero and the goal is the
        // corpse itself.
        GoTo(SpiderGoal.Corpse, _corpsePos + (transform.position - _corpsePos).normalized * 1f);
    }

    // ---- item throwing ----------------------------------------------------
    private bool Holding => _heldGnome != null || _heldPickup != null;

    // Forget every claimed and in-flight item.
    public static void ResetThrowState()
    {
        // Both collections are static and shared by every monster, so this clears the claims and
        // flights of all throwers at once.
        _claimed.Clear();
        _flying.Clear();
    }

    // If we die or disconnect with something in the mitts, let it go (rather
    // than leaving it kinematic-stuck where the monster is).
    private void OnDestroy()
    {
        // Making the held pickup non-kinematic hands it back to physics. The claims below are
        // released so other throwers may fetch these items.
        if (_heldPickup != null && _heldPickup.Rigidbody != null) _heldPickup.Rigidbody.isKinematic = false;
        if (_heldPickup != null) _claimed.Remove(_heldPickup);
        if (_fetchPickup != null) _claimed.Remove(_fetchPickup);
        if (_heldGnome != null) _claimed.Remove(_heldGnome);
        if (_fetchGnome != null) _claimed.Remove(_fetchGnome);
        // GiantLetGo runs only for giant monsters and only on the master client.
        if (Def != null && Def.Behaviour == "giant" && Photon.Pun.PhotonNetwork.IsMasterClient) GiantLetGo();
    }

    // Gnomes are monsters of their own (own ids, own syncing), spawned out of
    // every player's sight around this one.
    public void MasterSpawnGnomes()
    {
        // The gnome def is the first cached monster whose SpawnWith equals this def's Id. With no
        // such def, no gnomes are spawned.
        int gnomeIndex = Plugin.Cache.Monsters.FindIndex(d => d.SpawnWith == Def.Id);
        if (gnomeIndex < 0) return;
        // The integer Random.Range excludes its upper bound, hence the +1, so the count runs from
        // GnomesMin to GnomesMax inclusive.
        int want = Random.Range(Def.GnomesMin, Def.GnomesMax + 1);
        Vector3 c = transform.position;
        int made = 0;
        // At most 80 candidate spots are tried, so fewer than want gnomes may appear.
        for (int tries = 0; tries < 80 && made < want; tries++)
        {
            // Each candidate lies in a ring 8 to 25 m from this monster, in a random flat
            // direction.
            Vector2 a = Random.insideUnitCircle.normalized * Random.Range(8f, 25f);
            Vector3 p = c + new Vector3(a.x, 0f, a.y);
            // The candidate is snapped to the navmesh within 4 m. It is then rejected if any alive
            // player can see a point 0.4 m above it.
            if (!UnityEngine.AI.NavMesh.SamplePosition(p, out UnityEngine.AI.NavMeshHit nh, 4f, -1)) continue;
            p = nh.position;
            if (PlayerHandler.instance != null && PlayerHandler.instance.CanAnAlivePlayerSeePoint(p + Vector3.up * 0.4f, out _)) continue;
            Monster gnome = MonsterNet.Instance.MasterSpawn(gnomeIndex, p, Random.Range(0f, 360f));
            // A failed spawn ends the whole loop rather than trying another spot.
            if (gnome == null) break;
            // _owner ties the gnome to this monster, and ThinkGnome keeps an owned gnome hovering
            // nearby.
            gnome._owner = this;
            _gnomes.Add(gnome);
            made++;
        }
        Log.Info($"{Def.Name} #{NetId}: {made} gnomes spawned out of sight");
    }

    private void ThinkThrower(float dt)
    {
        // Destroyed gnomes compare equal to null in Unity and are pruned here.
        _gnomes.RemoveAll(g => g == null);
        // The held item follows the hand before any state logic runs, including during Flee and
        // Recover.
        KeepHeldInHands(dt);

        switch (State)
        {
            case MState.Roam:
            case MState.Chase:
                // While unarmed, a Chase drops back to Roam and a search for something to throw
                // runs every 0.75 s.
                if (!Holding)
                {
                    // unarmed: look for a loose gnome or a throwable item first
                    if (State == MState.Chase) SetState(MState.Roam);
                    Roam(dt);
                    _lookForThrowable -= dt;
                    if (_lookForThrowable <= 0f)
                    {
                        _lookForThrowable = 0.75f;
                        FindSomethingToThrow();
                    }
                }
                else
                {
                    // While armed, the thrower closes in on a seen target until within ThrowRange
                    // on the flat, then faces it and winds up.
                    Target seen = FindSeen();
                    if (seen == null)
                    {
                        if (State == MState.Chase) SetState(MState.Roam);
                        Roam(dt);
                    }
                    else
                    {
                        Acquire(seen);
                        if (State != MState.Chase) SetState(MState.Chase);
                        if (Vector3.Distance(Flat(transform.position), Flat(seen.Ground)) > Def.ThrowRange)
                            MoveTowards(seen.Ground, Def.ChaseSpeed, dt);
                        else
                        {
                            FaceTowards(seen.Center, dt, 360f);
                            SetState(MState.Windup);
                        }
                    }
                }
                break;

            case MState.Fetch:
                {
                    // The fetch position is the gnome's transform or the pickup's rigidbody. It is
                    // null if both are gone.
                    Vector3? at = _fetchGnome != null ? _fetchGnome.transform.position
                                : _fetchPickup != null && _fetchPickup.Rigidbody != null ? _fetchPickup.Rigidbody.position
                                : null;
                    // The fetch is abandoned if the item is gone, the gnome has left Roam, or the
                    // pickup moves faster than 1 m/s (squared speed above 1).
                    if (at == null || (_fetchGnome != null && _fetchGnome.State != MState.Roam)
                        || (_fetchPickup != null && _fetchPickup.Rigidbody.linearVelocity.sqrMagnitude > 1f))
                    {
                        // gone / tumbled / taken: forget it and roam again
                        Unclaim();
                        SetState(MState.Roam);
                        break;
                    }
                    MoveTowards(at.Value, Def.ChaseSpeed, dt);
                    // The item is grabbed within 1.1 m on the flat. A fetch still unfinished after
                    // 20 s is given up.
                    if (Vector3.Distance(Flat(transform.position), Flat(at.Value)) < 1.1f)
                    {
                        PickUpFetched();
                    }
                    else if (_stateTime > 20f) { Unclaim(); SetState(MState.Roam); }
                    break;
                }

            case MState.Pickup:
                var clip = Def.ClipFor("pickup");
                // With no pickup clip, the pickup lasts 0.6 s.
                if (_stateTime > (clip != null ? clip.Length : 0.6f)) SetState(MState.Roam);
                break;

            case MState.Windup:
                // If the item was lost during the windup, for example through DropHeld, the
                // thrower returns to Roam.
                if (!Holding) { SetState(MState.Roam); break; }
                if (ValidTarget()) FaceTowards(_target.Center, dt, 360f);
                if (_stateTime > Def.Windup)
                {
                    // If the target became invalid, the windup ends without a throw and the item
                    // stays in hand.
                    if (ValidTarget()) ThrowHeld(_target);
                    SetState(MState.Attack);   // brief follow-through
                }
                break;

            case MState.Attack:
                // The sequence is 0.5 s of Attack, then Cooldown seconds of Recover, then Roam,
                // where FindSeen can start the next throw.
                if (_stateTime > 0.5f) SetState(MState.Recover);
                break;

            case MState.Recover:
                if (_stateTime > Def.Cooldown) SetState(MState.Roam);
                break;

            case MState.Flee:
                Flee(dt);
                break;

            // Any state not listed here is reset to Roam.
            default: SetState(MState.Roam); break;
        }

        StickToGround();
    }

    // Look for something to throw: the nearest idle, unclaimed gnome or
    // settled consumable item within the search radius.
    private void FindSomethingToThrow()
    {
        Monster bestG = null;
        Pickup bestP = null;
        // best starts at SearchRadius, so only candidates strictly nearer than that qualify.
        float best = Def.SearchRadius;
        foreach (Monster g in _gnomes)
        {
            if (g == null || g.State != MState.Roam || _claimed.Contains(g)) continue;
            float d = Vector3.Distance(transform.position, g.transform.position);
            if (d < best) { best = d; bestG = g; }
        }
        foreach (Pickup p in FindObjectsOfType<Pickup>())
        {
            // Settled rules out pickups that are moving or that moved within the last 1.2 s.
            if (p == null || p.Rigidbody == null || _claimed.Contains(p) || !Settled(p)) continue;
            Item item = p.itemInstance != null ? p.itemInstance.item : null;
            if (item == null || item.itemType != Item.ItemType.Consumable) continue;
            float d = Vector3.Distance(transform.position, p.Rigidbody.position);
            // A pickup nearer than the best gnome replaces it and clears bestG, so at most one of
            // the two is ever set.
            if (d < best) { best = d; bestP = p; bestG = null; }
        }
        if (bestG == null && bestP == null) return;

        _fetchGnome = bestG;
        _fetchPickup = bestP;
        // The claim keeps every other thrower from choosing the same item until Unclaim, a throw
        // or a drop releases it.
        _claimed.Add(bestG != null ? (object)bestG : bestP);
        SetState(MState.Fetch);
    }

    /// <summary>
    /// Only fetch claims are released here. Held items keep their claims until they are thrown or
    /// dropped.
    /// </summary>
    private void Unclaim()
    {
        if (_fetchGnome != null) _claimed.Remove(_fetchGnome);
        if (_fetchPickup != null) _claimed.Remove(_fetchPickup);
        _fetchGnome = null;
        _fetchPickup = null;
    }

    private void PickUpFetched()
    {
        if (_fetchGnome != null)
        {
            _heldGnome = _fetchGnome;
            // BeCarriedBy puts the gnome into Carried, and ThinkGnome then pins it below this
            // monster's HoldPoint every frame.
            _heldGnome.BeCarriedBy(this);
        }
        else if (_fetchPickup != null)
        {
            _heldPickup = _fetchPickup;
            // it stops being the world's loot: kinematic, parked at the hand
            _heldPickup.Rigidbody.isKinematic = true;
        }
        _fetchGnome = null;
        _fetchPickup = null;
        PlayOnce("pickup");
        Log.Info($"{Def.Name} #{NetId} picks up {(_heldGnome != null ? "a gnome" : _heldPickup != null ? _heldPickup.itemInstance.item.displayName : "?")}");
        // The Pickup state holds the thrower still for the pickup clip before it returns to Roam.
        SetState(MState.Pickup);
    }

    /// <summary>
    /// Uses the body's "hold" slot if one exists. Otherwise it uses a point Def.Height above the
    /// monster's origin.
    /// </summary>
    private Vector3 HoldPoint => Body.Slot("hold") != null ? Body.Slot("hold").position
                                                           : transform.position + Vector3.up * Def.Height;

    // Item in hand: glued to the hand on every machine (10Hz network sync is
    // far too slow to look held).
    private void KeepHeldInHands(float dt)
    {
        if (_heldGnome == null && _heldPickup != null
            && (_heldPickup == null || _heldPickup.Rigidbody == null))
            _heldPickup = null;   // it joined someone's inventory mid-hold

        // Kinematic is re-asserted every frame, and both the rigidbody and transform are set, so
        // physics never pulls the item away. A ForceSync is pushed every 0.1 s.
        if (_heldPickup == null) return;
        _heldPickup.Rigidbody.isKinematic = true;
        _heldPickup.Rigidbody.position = HoldPoint;
        _heldPickup.transform.position = HoldPoint;
        _syncTimer -= dt;
        if (_syncTimer <= 0f)
        {
            _syncTimer = 0.1f;
            _heldPickup.ForceSync();
        }
    }

    // Velocity for a lob that lands at `to`; the flight time is the distance
    // over the throw speed, clamped to 0.15-1.2s.
    private Vector3 LobVelocity(Vector3 from, Vector3 to)
    {
        // The flight time in seconds. The lower bound keeps the division in the next line away
        // from zero when the target is right on top of the thrower.
        float flightTime = Mathf.Clamp(Vector3.Distance(Flat(from), Flat(to)) / Def.ThrowSpeed, 0.15f, 1.2f);
        // Solves to = from + v t + 0.5 g t² for v. For a 10 m flat throw at ThrowSpeed 10, t is 1
        // s and g.y is -9.81, giving 10 m/s across and 4.905 m/s up.
        return (to - from - 0.5f * Physics.gravity * flightTime * flightTime) / flightTime;
    }

    private void ThrowHeld(Target at)
    {
        Vector3 from = HoldPoint;
        Vector3 to = at.Center;
        Vector3 vel = LobVelocity(from, to);

        // don't catch the thing we just threw ourselves
        _ignoreItemHitsUntil = Time.time + 0.6f;

        // A gnome's flight is handed to its own Thrown state, and the thrower's claim on it ends.
        if (_heldGnome != null)
        {
            Log.Info($"{Def.Name} #{NetId} throws a gnome at {at.Name}");
            _heldGnome.BeThrown(from, vel, this);
            _claimed.Remove(_heldGnome);
            _heldGnome = null;
        }
        else if (_heldPickup != null)
        {
            Pickup p = _heldPickup;
            Log.Info($"{Def.Name} #{NetId} throws {p.itemInstance.item.displayName} at {at.Name}");
            // The pickup is made dynamic at HoldPoint and synced before the velocity RPC, so each
            // copy launches from the same spot.
            p.Rigidbody.isKinematic = false;
            p.Rigidbody.position = from;
            p.ForceSync();
            // every machine sets the same launch velocity on its own copy
            Vector3 spin = Random.insideUnitSphere * 8f;
            p.m_photonView.RPC("RPC_SetVelocity", Photon.Pun.RpcTarget.All, vel, spin);
            // The flight is tracked for 2.5 s, and the thrower's def supplies damage, knockback
            // and ragdoll when it hits.
            _flying.Add(new Flying { Pickup = p, Until = Time.time + 2.5f, By = Def });
            _claimed.Remove(p);
            _heldPickup = null;
        }
    }

    // Still, and not moved by anyone for over 1.2s.
    private static bool Settled(Pickup p)
    {
        // 0.25 squared is 0.5 m/s. A pickup never stamped in _movedAt counts as settled as soon as
        // it is slow.
        return p.Rigidbody.linearVelocity.sqrMagnitude < 0.25f
               && (!_movedAt.TryGetValue(p, out float t) || Time.time - t > 1.2f);
    }

    // ---- item catching ----------------------------------------------------

    // One shared loop for every moving item: fast loose items that reach a
    // catching monster hit it, and items a monster threw hit any target they
    // pass close to.
    public static void TickFlyingItems()
    {
        // ---- loose items hitting monsters -------------------------------------
        if ((_refreshPickups -= Time.deltaTime) <= 0f)
        {
            // The pickup list is rebuilt every 0.5 s rather than every frame. Destroyed keys are
            // pruned from _movedAt at the same time.
            _refreshPickups = 0.5f;
            _pickups.Clear();
            _pickups.AddRange(FindObjectsOfType<Pickup>());
            foreach (var gone in _movedAt.Keys.Where(k => k == null).ToList()) _movedAt.Remove(gone);
        }
        // Catchers are gathered lazily, at most once per tick, and only when a fast loose item
        // exists.
        List<Monster> catchers = null;
        foreach (Pickup p in _pickups)
        {
            if (p == null || p.Rigidbody == null || p.Rigidbody.isKinematic) continue;
            float speed2 = p.Rigidbody.linearVelocity.sqrMagnitude;
            if (speed2 < 0.25f) continue;
            // Any loose item faster than 0.5 m/s is stamped as moved, which feeds Settled. Only
            // items faster than 3 m/s go on to test for hits.
            _movedAt[p] = Time.time;
            if (speed2 < 9f) continue;                          // under ~3 m/s is nobody's catch
            if (_flying.Exists(f => f.Pickup == p)) continue;        // thrown by a monster: handled below
            // Possible catchers are throwers, secret_2 monsters, and fleas that are Latched or
            // winding up.
            catchers ??= MonsterNet.Instance.Monsters.Values
                .Where(m => m != null && (m.Def.Behaviour == "thrower" ||
                    m.Def.Behaviour == "secret_2"
                    || (m.Def.Behaviour == "flea" && (m.State == MState.Latched || m.State == MState.Windup))))
                .ToList();
            // the item's own rigidbody position
            Vector3 itemPos = p.Rigidbody.position;
            foreach (Monster catcher in catchers)
            {
                if (catcher.Def.Behaviour == "secret_2")
                {
                    // claws have no capsule: catch it on the weak-spot sphere
                    if (catcher.ClawWeakSpot(out Vector3 spot, out float r)
                        && Vector3.Distance(itemPos, spot) < r) catcher.OnClawHit();
                    continue;
                }
                // The catcher is treated as a vertical segment from its feet to Def.Height,
                // clamped to the item's height. For example, an item at y 3 against a 2 m catcher
                // at y 0 tests the point at y 2 with a reach of Radius plus 0.55.
                Vector3 nearest = catcher.transform.position;
                nearest += Vector3.up * Mathf.Clamp(itemPos.y - nearest.y, 0f, catcher.Def.Height);
                if (Vector3.Distance(itemPos, nearest) < catcher.Def.Radius + 0.55f)
                    catcher.OnHitByItem();
            }
        }

        // ---- items thrown by monsters ------------------------------------------
        for (int i = _flying.Count - 1; i >= 0; i--)
        {
            Flying f = _flying[i];
            if (f.Pickup == null || f.Pickup.Rigidbody == null || Time.time > f.Until)
            { _flying.RemoveAt(i); continue; }
            Vector3 pos = f.Pickup.Rigidbody.position;
            foreach (Target t in Target.All())
            {
                // The first target within 1 m of the item takes the hit. The flight record is then
                // removed, so each thrown item hurts at most once.
                if (Vector3.Distance(t.Center, pos) >= 1f) continue;
                Vector3 dir = f.Pickup.Rigidbody.linearVelocity.normalized;
                // Knockback follows the item's flight direction, tilted up by 0.4 before
                // normalising and scaled by the thrower's Knockback.
                t.Hit(f.By.Damage, (dir + Vector3.up * 0.4f).normalized * f.By.Knockback, f.By.Ragdoll);
                Log.Info($"thrown {f.Pickup.itemInstance.item.displayName} hits {t.Name} for {f.By.Damage}");
                _flying.RemoveAt(i);
                break;
            }
        }
    }

    // An item (as opposed to a claw) has connected with this monster.
    public void OnHitByItem()
    {
        // Only the master reacts. A latched or winding-up flea detaches, IsL4D monsters are
        // shoved, and throwers drop their item and flee.
        if (!Photon.Pun.PhotonNetwork.IsMasterClient) return;
        if (Def.Behaviour == "flea" && (State == MState.Latched || State == MState.Windup))
        {
            Detach(true);
            return;
        }
        if (IsL4D)
        {
            L4DShoved();   // fast-moving things shove these too
            return;
        }
        if (Def.Behaviour != "thrower") return;
        // A thrower already fleeing, or within 0.6 s of its own throw, ignores the hit.
        if (State == MState.Flee || Time.time < _ignoreItemHitsUntil) return;
        DropHeld();
        Unclaim();
        Log.Info($"{Def.Name} #{NetId} was hit by a thrown item: it cries and runs");
        StartFlee();
    }

    // Let go of whatever is in the mitts.
    private void DropHeld()
    {
        if (_heldPickup != null && _heldPickup.Rigidbody != null)
        {
            _heldPickup.Rigidbody.isKinematic = false;
            _heldPickup.ForceSync();
            _claimed.Remove(_heldPickup);
        }
        if (_heldGnome != null)
        {
            _claimed.Remove(_heldGnome);
            // The gnome is set down 0.6 m in front of the carrier. A statue gnome loses its owner
            // and freezes, while any other gnome roams again.
            _heldGnome.transform.position = transform.position + transform.forward * 0.6f;
            if (_heldGnome.Statue) _heldGnome._owner = null;  // nobody's hoard any more
            _heldGnome.SetState(_heldGnome.Statue ? MState.Frozen : MState.Roam);
        }
        _heldPickup = null;
        _heldGnome = null;
    }

    // Only an idle or wandering gnome can be picked up.
    public bool CanBeGrabbed => Def.Behaviour == "gnome"
                                && (State == MState.Roam || State == MState.Investigate);

    // ---- gnome ------------------------------------------------------------
    private void ThinkGnome(float dt)
    {
        switch (State)
        {
            case MState.Carried:
                // A carried gnome whose owner is gone falls back to Frozen if it is a statue, else
                // Roam.
                if (_owner == null) { SetState(Statue ? MState.Frozen : MState.Roam); return; }
                // The gnome sits 0.4 of its own Height below the owner's hold point and copies the
                // owner's yaw.
                transform.position = _owner.HoldPoint - Vector3.up * Def.Height * 0.4f;
                _yaw = _owner.Yaw;
                return;

            case MState.Thrown:
                {
                    // In flight. Three ways it ends, checked in order:
                    //   1. somebody is in the way  -> hit them
                    //   2. a wall/floor is in the way -> POP
                    //   3. the arc ran out (4s) -> POP
                    float t = _stateTime;
                    Vector3 prev = transform.position;
                    // The position is computed from launch time, not stepped frame by frame, so
                    // the arc does not drift with the frame rate.
                    Vector3 at = _flyFrom + _flyVel * t + 0.5f * Physics.gravity * t * t;

                    foreach (Target tg in Target.All())
                    {
                        if (Vector3.Distance(tg.Center, at) >= 0.9f) continue;
                        // Damage comes from the thrower's def when the thrower is known, otherwise
                        // from the gnome's own def.
                        MonsterDef src = _thrower != null ? _thrower.Def : Def;
                        tg.Hit(src.Damage, ((at - prev).normalized + Vector3.up * 0.4f).normalized * src.Knockback, src.Ragdoll);
                        Log.Info($"thrown gnome hits {tg.Name} for {src.Damage}");
                        transform.position = at;
                        SetState(MState.Shatter);
                        return;
                    }
                    // The world cast covers the step from prev to at plus 0.15 m. A zero-length
                    // step is skipped because it has no direction.
                    if ((at - prev).sqrMagnitude > 0f
                        && CastWorld(prev, (at - prev).normalized, (at - prev).magnitude + 0.15f, out RaycastHit wall))
                    {
                        transform.position = wall.point;
                        SetState(MState.Shatter);
                        return;
                    }
                    transform.position = at;
                    if (_stateTime > 4f) SetState(MState.Shatter);
                    return;
                }

            case MState.Shatter:
                // _shatterAt is set 0.3 s after the shatter visual, and only on the master client.
                if (Time.time > _shatterAt)
                    MonsterNet.Instance.MasterDespawn(NetId);   // owner-initiated, so it goes everywhere
                return;

            case MState.Frozen:
                // hoarded: parked until something drops it
                StickToGround();
                return;
        }

        // An owned gnome walks back when more than 3 m from its owner on the flat, and otherwise
        // roams.
        if (_owner != null)
        {
            // owned: hover around the owner
            if (Vector3.Distance(Flat(transform.position), Flat(_owner.transform.position)) > 3f)
                MoveTowards(_owner.transform.position, Def.WalkSpeed, dt);
            else
                Roam(dt);
        }
        else
        {
            Roam(dt);
        }
        StickToGround();
    }

    /// <summary>
    /// The gnome counts as a statue when Frozen, or when Carried by a hoarder found through
    /// TargetActor, which BeCarriedBy sets to the carrier's NetId.
    /// </summary>
    private bool GnomeStatue => Def.Behaviour == "gnome"
        && (State == MState.Frozen
            || (State == MState.Carried && MonsterNet.Instance.Monsters.TryGetValue(TargetActor, out Monster carrier) && carrier != null && carrier.Def.Behaviour == "hoarder"));

    private void BeCarriedBy(Monster carrier)
    {
        // A hoarder freezes whatever it picks up.
        if (carrier.Def.Behaviour == "hoarder") Statue = true;
        _owner = carrier;
        TargetActor = carrier.NetId;
        SetState(MState.Carried);
    }

    private void BeThrown(Vector3 from, Vector3 vel, Monster by)
    {
        // The Thrown case rebuilds every position from _flyFrom, _flyVel and _stateTime.
        _flyFrom = from;
        _flyVel = vel;
        _thrower = by;
        transform.position = from;
        SetState(MState.Thrown);
    }

    private void ShatterVisual()
    {
        PlayOnceDetached("death");   // detached, so it outlives the despawn below
        // Scatter the body's own pieces.
        foreach (MeshRenderer mr in Body.GetComponentsInChildren<MeshRenderer>())
        {
            GameObject piece = mr.gameObject;
            // Each mesh piece is unparented in place and given a light rigidbody with a random
            // upward burst and spin.
            piece.transform.SetParent(null, true);
            Rigidbody rb = piece.AddComponent<Rigidbody>();
            rb.mass = 0.3f;
            rb.linearVelocity = (Random.insideUnitSphere + Vector3.up) * 4f;
            rb.angularVelocity = Random.insideUnitSphere * 12f;
            BoxCollider c = piece.AddComponent<BoxCollider>();
            // The box collider is shrunk by a fifth but kept at least 3 cm on each side. Each
            // piece is destroyed after 2.5 s.
            c.size = Vector3.Max(c.size * 0.8f, Vector3.one * 0.03f);
            Destroy(piece, 2.5f);
        }
        if (Photon.Pun.PhotonNetwork.IsMasterClient) _shatterAt = Time.time + 0.3f;
    }
}
