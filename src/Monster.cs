/*
 * Drives the baboon behaviour of a monster and holds the per-monster fields that its many
 * behaviour kinds keep between frames. ThinkBaboon runs once per tick with the frame time. It sets
 * up leadership and a camp the first time, tracks the target's smoothed ground velocity, and
 * checks for intruders while calm. It then dispatches on State: Roam scouts, follows a
 * higher-ranked hawk, sits or looks for loot; Fetch carries a pickup; Investigate walks it home;
 * Notice, Posture and Chase build up to a fight. Camps spread between baboons through BaboonMeet,
 * and the _claimed collection keeps a chosen pickup out of the loot search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace CWRepoMonsters
{
    public partial class Monster : MonoBehaviour
    {
        public MonsterDef Def;
        public MonsterBody Body;

        private AudioSource _loop; // one per monster
        private AudioSource _oneShot;
        private AudioSource _gun;

        public MState State;
        public int NetId;
        /// <summary>
        /// Per-monster timers and animation phases, all in seconds of game time or accumulated
        /// frame time.
        /// </summary>
        private float _stateTime, _animPhase, _walkPhase, _nextStep, _nextChatter, _nextWail;
        private Vector3 _lastPos;
        private Vector3 _velocity; // measured each frame

        private float _yaw;

        // ---- roaming ----
        private Vector3 _roamTarget;

        // ---- perception ----
        private Vector3 _lastSeen;       // where it last saw its target

        // ---- searching ----
        private Vector3 _searchPoint;
        private Vector3 _stuckFrom;      // where it started walking, to notice it is not getting anywhere
        private float _roamWait;
        private float _lostSight;        // seconds since it saw you
        private float _giveUpAfter;      // how long it will look for you before giving up
        private float _searchTimer;
        private float _stuckTimer;       // seconds it has gone without making real progress
        private float _lookBase;
        private bool _searching;
        private Vector3 _attackPoint;    // where the current strike will land
        private Vector3 _leapFrom;       // where it was when it started a leap

        // ---- target ----
        private Target _target;
        private float _repath;

        private bool _hitDone;

        private Vector3 _netPos;
        private float _netYaw;

        static Material _tracerMat;
        bool _thinking;

        private MState _lastState = (MState)255;
        private bool _netPoseFlag;
        private float _spawnAnimUntil;
        private float _airT, _hopY;
        private bool _wasHopping;
        private bool _shootPoint;
        // ---- reacting to the world ----
        private Vector3 _noisePoint;         // where a noise was heard
        private Vector3 _investigatePoint;   // the spot it is walking to
        private Vector3 _investigateWander;  // where it goes once there
        private Vector3 _heardPos;
        private float _investigateUntil;
        private float _investigateRepick;
        private Vector3 _fleePoint;
        private float _fleeRepick;
        private float _ignoreUntil;
        private bool _enraged, _leaving, _despawned;
        private float _lastFaceLook;
        private float _despawnAt;
        private float _dazedFor;
        private float _nextLightScan;

        const float StepDown = 0.6f;

        private bool _hopAir;

        private float _hopTimer;

        private Vector3 _leashCenter;
        private float _leash;

        private float _descent;

        private Vector3 _tumbleDir;
        private float _tumbleStill;

        private float _nextImpactSound;

        private bool _hasWall;
        private Vector3 _wallFoot, _wallBase, _wallTop;
        private float _wallYaw;

        const float Gravity = 15f;

        private float _fallSpeed;
        const float MaxFall = 40f;

        private float _ceilSearch, _latchFor, _latchTick;
        private Vector3 _ceilGround, _ceilPoint, _climbFrom;
        private bool _hasCeiling;
        private float _fleaDropT;
        private Target _latchTarget;

        private Vector3 _dropFrom;

        private float _gSee, _gStare, _gLookUntil, _gLost, _gLostFor, _gBlocked, _gSwitched, _gNextLook, _gPhase;

        private float _gReach;

        private Vector3 _gLookAt;

        private Vector3 _gGoal;

        private Vector3 _gLastSeen;

        private bool _gGoalSet;

        private bool _gEatSound;

        private Target _gVictim;

        private ClipData _gClip;

        private static object _fitsLevel;

        private bool _hoardNestSet;
        private Vector3 _hoardNest;

        private Pickup _goalPickup;
        private Monster _goalGnome;
        private Monster _goalRugrat;
        private Monster _gnomeHome;

        private float _hoardLook;
        private float _nestCheck;

        private float _angryUntil;

        private float _flyY;

        /// <summary>
        /// Sets _bbExpect: a baboon with no camp then neither camps where it spawns nor camps alone
        /// in BaboonRoam until 75 seconds after its first think.
        /// </summary>
        public void BaboonExpectTroop() { _bbExpect = true; }
        public Vector3 BaboonCamp => _bbCamp;
        public bool BaboonReady => _bbInit;

        // ---- L4D brute ----
        private Target _l4dVictim;
        private bool _l4dFlag;
        private bool _l4dCarry;
        private bool _l4dHitDone;
        private bool _l4dRockOut;
        private bool _l4dRetreat;
        private bool _l4dDown;
        private float _l4dTick, _l4dCd, _l4dAnger, _l4dSince, _l4dTip, _l4dChatter, _l4dThrowCd, _l4dLost;
        private Vector3 _l4dFrom, _l4dTo, _l4dDir;
        private float _l4dPoundPhase;
        private AudioSource _l4dTheme;
        private int _l4dThemePhase;

        private LineRenderer _tongue;
        static Material _tongueMat;

        // ---- Spider ----
        private Vector3? _perch;
        private float _perchUntil;
        private float _perchSearch;
        private bool _perchDone;

        private float _nextLightScanL4D;
        private bool _nestMade;
        private float _spLeash;

        private bool _onWall;        // true while on a surface other than the floor
        private bool _spoolCorpse;   // it has stopped to reel in a meal

        private Vector3 _nest;        // where it came from - it will not drift far from here
        private Vector3 _spiderGoalPos;

        private Vector3 _perchBase, _perchTop;
        private float _perchYaw;
        private float _webCheck;
        private float _nextBite;
        private float _climb;           // how far up past the perch
        private float _nextFootSound;
        private Monster.SpiderGoal _goalKind;
        private bool _hasPerch;
        private int _websMade;

        // ---- Rugrat ----
        private Target _corpse;
        private Vector3 _corpsePos;
        private bool _bodyRotSet;

        public bool Statue;

        private Monster _owner;
        private Pickup _heldPickup;
        private Monster _heldGnome;

        private Monster _fetchGnome;
        private Pickup _fetchPickup;

        private float _lookForThrowable;
        private float _syncTimer;

        // ---- thrown things ----
        private Vector3 _flyFrom, _flyVel;
        private Monster _thrower;
        private float _shatterAt;

        // Pickups are found by scanning the scene for them: there is no spawn registry for loot, so
        // a monster that wants an item has to go and look for one.
        private static float _refreshPickups;

        private float _ignoreItemHitsUntil;

        private float _thSpeed;
        private float _thRepath;
        private float _thDazeFor;
        private Vector3 _thCorner;
        private bool _thReversing;
        private bool _thHitLanded;
        private float _thPhase;
        private ClipData _thClip;

        const int DogSuspicious = 5;
        const int DogAlert = 9;
        const int DogMax = 11;

        private int _dogSus;
        private bool _dogHeardHowl;
        private float _dogListen;
        private float _dogHeardAt;
        private float _dogTick;
        private float _dogSpeed;
        private float _dogLungeCd;
        private float _dogLunged;
        private float _dogNoiseDist;
        private float _dogPhase;
        private Vector3 _dogGuess, _dogNoise;
        private ClipData _dogClip;

        private bool _bbInit, _bbBold;
        private bool _bbHasCamp;
        private bool _bbExpect;        // host seeded a troop and they have no camp yet
        private float _bbBorn;         // when it first thought - the troop gets a while to find each other before settling anyway
        private Vector3 _bbCamp;
        private Vector3 _bbTargetPrev;
        private Vector3 _bbTargetVel;
        private Vector3 _bbLookAt;
        private float _bbLeader;        // picked once when the monster exists: who the troop follows when they meet
        private float _bbScoutUntil;    // after this they head home with what they have
        private float _bbRestUntil;
        private float _bbScan;
        private float _bbGroupScan;
        private float _bbSitCheck;
        private float _bbFight;
        private float _bbFightUntil;
        private float _bbFocusUntil;
        private float _bbUnseen;
        private float _bbLookUntil;
        private float _bbLastHit;
        private float _bbLaughAt;
        private float _bbPhase;
        private float _bbLootScan;
        private Monster _bbFollow;
        private Pickup _bbGoal;
        private ClipData _bbClip;
        private float _bbDropAt;

        private float _bCd, _bFlameCd, _bClawCd;
        private float _bTick, _bBack;
        private float _bClawTip;
        private int _bSwings;
        private bool _bAltSwing, _bHitDone;
        private Target _bVictim;
        private Vector3 _bReel;

        private AudioSource _bWorld;
        private Light _bGlow;
        private Transform _bGlowBall;
        private ParticleSystem _bFlame;
        private Vector3 _bClawFrom, _bClawDir, _bClawLast;

        private float _bChatter, _bVoiceAt, _bLandAt, _bWait;
        private ClipData _frozenClip;
        private float _movedFor;
        private float _nextCoilHit;
        private float _victimCheckUntil;
        private bool _coilLeaving;
        private Target _victim;

        /// <summary>
        /// Reads a tuning stat from Def by key, giving the fallback when Def does not supply it;
        /// every default number quoted below is such a fallback.
        /// </summary>
        private float S(string key, float fallback) => Def.Stat(key, fallback);

        /// <summary>
        /// Re-evaluated on every call, so each use sees the current monster set: every live monster
        /// other than this one whose Def.Behaviour is "baboon".
        /// </summary>
        IEnumerable<Monster> OtherHawks() => MonsterNet.Instance.Monsters.Values
            .Where(m => m != null && m != this && m.Def.Behaviour == "baboon");

        /// <summary>
        /// Fleeing hawks do not count; with the default group_range, only those within 20 m do.
        /// </summary>
        int HawksNearby() =>
            OtherHawks().Count(m => m.State != MState.Flee &&
                                    Vector3.Distance(m.transform.position, transform.position) < S("group_range", 20f));

        // ==================== BABOON ====================

        private void ThinkBaboon(float dt)
        {
            // First think only: leadership, scout window and camp are fixed here once.
            if (!_bbInit)
            {
                _bbInit = true;
                // Leadership is a random value from 0 to 1; in BaboonRoam a baboon follows only
                // hawks with a strictly higher value, so ties never pair up.
                _bbLeader = UnityEngine.Random.value;
                // With the defaults the first scouting trip lasts between 25 and 70 seconds.
                _bbScoutUntil = Time.time + UnityEngine.Random.Range(S("scout_min", 25f), S("scout_max", 70f));

                // A baboon that spawns near one that already has a camp shares that camp. One that
                // spawns alone, with no troop expected, makes its camp where it stands; otherwise it
                // wanders until it meets the others.
                var near = OtherHawks().FirstOrDefault(m => m._bbHasCamp &&
                    Vector3.Distance(m.transform.position, transform.position) < S("group_range", 20f) * 2f);
                // The search radius for a neighbour's camp is twice group_range, 40 m by default.
                if (near != null)
                {
                    _bbCamp = near._bbCamp;
                    _bbHasCamp = true;
                }
                else if (!OtherHawks().Any() && !_bbExpect)
                {
                    _bbCamp = transform.position;
                    _bbHasCamp = true;
                }
                _bbBorn = Time.time;
                Log.Info($"{Def.Name} #{NetId}: {(_bbHasCamp ? $"camp at {_bbCamp}{(near != null ? $" (#{near.NetId}'s)" : "")}" : "no camp yet: wanders until it meets another hawk")}, leadership {_bbLeader:F2}");
            }

            KeepHeldInHands(dt);
            _bbBold = false;
            if (ValidTarget())
            {
                var ground = _target.Ground;
                // The dt check avoids dividing by zero. The smoothing weight 1 - exp(-6·dt) keeps
                // the blend independent of frame rate: at 60 fps it is about 0.095 per frame.
                if (dt > 0f)
                    _bbTargetVel = Vector3.Lerp(_bbTargetVel, (ground - _bbTargetPrev) / dt, 1f - Mathf.Exp(-6f * dt));
                _bbTargetPrev = ground;
            }

            // Target scans run every 0.2 seconds, and only in the calm states, so a baboon already
            // posturing or fighting keeps its current target.
            if ((State is MState.Roam or MState.Fetch or MState.Investigate or MState.Sit or MState.Sleep or MState.Call) &&
                (_bbScan -= dt) <= 0f)
            {
                _bbScan = 0.2f;
                var seen = BaboonSpot();
                if (seen != null)
                {
                    // On a sighting the rest of this tick is skipped: BaboonFocus has already
                    // chosen the next state, and only the ground snap still runs.
                    BaboonFocus(seen, alertOthers: true);
                    StickToGround();
                    return;
                }
            }

            switch (State)
            {
                case MState.Fetch: BaboonFetch(dt); break;
                // Investigate is the walk back to camp here, set up by BaboonHeadHome.
                case MState.Investigate: BaboonGoHome(dt); break;
                case MState.Sit:
                case MState.Sleep:
                    if (Time.time > _bbRestUntil)
                        BaboonScout("rested");
                    break;
                case MState.Call:
                    var call = Def.ClipFor("call");
                    // Leaves the call once its clip has played, or after 0.8 seconds when there is
                    // no call clip.
                    if (_stateTime > (call?.Length ?? 0.8f)) SetState(MState.Roam);
                    break;
                case MState.Notice:
                    if (ValidTarget()) FaceTowards(_target.Center, dt, 400f);
                    if (_stateTime > Def.NoticeTime) SetState(MState.Posture);
                    break;
                case MState.Posture: BaboonPosture(dt); break;
                case MState.Chase: BaboonCharge(dt); break;
                case MState.Windup:
                // Windup and Attack share one handler, which tells them apart by State.
                case MState.Attack: BaboonStab(dt); break;
                case MState.Recover: BaboonBackOff(dt); break;
                case MState.Kill:
                    var kill = Def.ClipFor("kill");
                    if (_stateTime > (kill?.Length ?? 2f)) BaboonForget("got them");
                    break;
                case MState.Flee: Flee(dt); break;
                // Any state this switch does not handle is forced back to Roam.
                default:
                    if (State != MState.Roam) SetState(MState.Roam);
                    BaboonRoam(dt);
                    break;
            }
            StickToGround();
        }

        /// <summary>Set off scouting again, on its own.</summary>
        void BaboonScout(string why)
        {
            // A fresh scout window, and no leader. The roam point is reset to where it stands and
            // the roam wait to zero.
            _bbScoutUntil = Time.time + UnityEngine.Random.Range(S("scout_min", 25f), S("scout_max", 70f));
            _bbFollow = null;
            _roamWait = 0f;
            _roamTarget = transform.position;
            Log.Info($"{Def.Name} #{NetId} goes scouting ({why})");
            SetState(MState.Roam);
        }

        /// <summary>
        /// Checks run in a fixed priority, each able to end the tick: solo camping, heading home, a
        /// timed look, hearing, leader search, sitting, loot, following, and plain roaming last.
        /// </summary>
        void BaboonRoam(float dt)
        {
            // Alone with no camp, and no troop expected (or it has waited long enough): camp here.
            if (!_bbHasCamp && !OtherHawks().Any() && (!_bbExpect || Time.time - _bbBorn > 75f))
            {
                _bbCamp = transform.position;
                _bbHasCamp = true;
            }

            // Only a baboon with a camp goes home; without one it keeps wandering even when its
            // scout time has run out or it is holding something.
            if (_bbHasCamp && (Time.time > _bbScoutUntil || Holding))
            {
                BaboonHeadHome(Holding ? "carrying loot home" : "scouted long enough");
                return;
            }

            // While a look from BaboonLook is active it only turns toward that point and does
            // nothing else.
            if (Time.time < _bbLookUntil)
            {
                FaceTowards(_bbLookAt, dt, 240f);
                return;
            }

            // A baboon's ears: a loud enough sound pulls its gaze over to look. Only when it is not following another.
            if (_bbFollow == null && HearRange() > 0f)
            {
                // A sound must be perceived at 0.15 or more and come from over 2 m away; a nearer
                // one does not redirect its gaze.
                var heard = Hearing.Loudest(transform.position, Def.HearRange);
                if (heard.Perceived >= 0.15f && Vector3.Distance(heard.Pos, transform.position) > 2f)
                {
                    BaboonLook(heard.Pos, 1.5f);
                    return;
                }
            }

            // Leader checks run once a second, not every frame.
            if ((_bbGroupScan -= dt) <= 0f)
            {
                _bbGroupScan = 1f;

                // The one you joined may have fled, wandered too far off or out of sight - so it lets you go.
                if (_bbFollow != null && (_bbFollow == null || _bbFollow.State == MState.Flee ||
                    Vector3.Distance(_bbFollow.transform.position, transform.position) > S("leave_group", 60f) ||
                    !SeesSpot(_bbFollow.transform.position + Vector3.up)))
                    _bbFollow = null;

                Monster leader = null;
                foreach (var m in OtherHawks())
                {
                    // A candidate must be roaming or fetching, rank higher, and not be following
                    // this one, which stops two baboons from following each other.
                    if ((m.State != MState.Roam && m.State != MState.Fetch) ||
                        m._bbLeader <= _bbLeader || m._bbFollow == this) continue; // a monster never follows one already following it back
                    if (Vector3.Distance(m.transform.position, transform.position) >=
                        S("group_range", 20f)) continue;

                    // Only follow what you can actually see.
                    if (!SeesSpot(m.transform.position + Vector3.up)) continue;

                    // Of every visible candidate within group_range, the one with the highest
                    // leadership wins.
                    if (leader == null || m._bbLeader > leader._bbLeader) leader = m;
                }

                // Switching leaders merges camps through BaboonMeet, and the scout window grows to
                // at least the leader's so the two head home together.
                if (leader != null && leader != _bbFollow)
                {
                    bool first = _bbFollow == null;
                    _bbFollow = leader;
                    BaboonMeet(leader);
                    _bbScoutUntil = Mathf.Max(_bbScoutUntil, leader._bbScoutUntil);
                    if (first)
                    {
                        Log.Info($"{Def.Name} #{NetId} joins #{leader.NetId}'s scouting group");
                        BaboonLook(leader.transform.position, 0f); // drop whatever it was looking at
                        // The tiny forward offset keeps LookRotation from getting a zero vector
                        // when the two stand at the same flat spot; the yaw snaps at once rather
                        // than turning.
                        _yaw = Quaternion.LookRotation(Flat(leader.transform.position - transform.position).normalized + Vector3.forward * 0.0001f).eulerAngles.y;
                        // Only the first join plays the call; switching from one leader to another
                        // does not.
                        SetState(MState.Call);
                        return;
                    }
                }
            }

            if ((_bbSitCheck -= dt) <= 0f)
            {
                // Every 8 seconds a leaderless baboon has a sit_chance, 12 percent by default, to
                // sit for 4 to 9 seconds.
                _bbSitCheck = 8f;
                if (_bbFollow == null && UnityEngine.Random.value < S("sit_chance", 0.12f))
                {
                    _bbRestUntil = Time.time + UnityEngine.Random.Range(4f, 9f);
                    SetState(MState.Sit);
                    return;
                }
            }

            if ((_bbLootScan -= dt) <= 0f)
            {
                // Loot is searched every 0.75 seconds; finding some switches to Fetch and ends
                // this tick.
                _bbLootScan = 0.75f;
                if (BaboonFindLoot()) return;
            }

            if (_bbFollow != null)
            {
                // Beyond follow_distance, 6 m by default, it walks toward the leader; inside it,
                // it only turns.
                if (Vector3.Distance(Flat(transform.position), Flat(_bbFollow.transform.position)) >
                    S("follow_distance", 6f))
                    MoveTowards(_bbFollow.transform.position, S("follow_speed", 4.3f), dt);
                else // close enough: face the way the leader faces
                    FaceTowards(transform.position + (Quaternion.Euler(0f, _bbFollow.Yaw, 0f) * Vector3.forward), dt, 120f);
                return;
            }

            Roam(dt);
        }

        /// <summary>Range of its own hearing - 0 if it has no ears at all.</summary>
        float HearRange() => Def.HearRange;

        /// <summary>
        /// The troops join into one: whichever of the two has a camp shares it with the other, and
        /// if neither has one, they make one here. Those already following either of them get it too.
        /// </summary>
        void BaboonMeet(Monster other)
        {
            // When both already have a camp nothing changes, and each keeps its own.
            if (_bbHasCamp && other._bbHasCamp) return;
            if (other._bbHasCamp) _bbCamp = other._bbCamp;
            else if (!_bbHasCamp)
            {
                // A new camp is put on the nav mesh within 4 m when possible, or else exactly
                // where this baboon stands.
                _bbCamp = NavMesh.SamplePosition(transform.position, out var hit, 4f, NavMesh.AllAreas) ? hit.position : transform.position;
            }
            other._bbCamp = _bbCamp;
            _bbHasCamp = other._bbHasCamp = true;
            // Followers of either baboon take the shared camp only when they have none; a follower
            // with its own camp keeps it.
            foreach (var m in OtherHawks())
                if (!m._bbHasCamp && (m._bbFollow == this || m._bbFollow == other))
                {
                    m._bbCamp = _bbCamp;
                    m._bbHasCamp = true;
                }
            Log.Info($"{Def.Name} #{NetId} met #{other.NetId}: camp at {_bbCamp}");
        }

        /// <summary>
        /// Where another hawk is, to go looking for it - or nothing, if this one is fine as it is.
        /// </summary>
        bool BaboonSeekPoint(out Vector3 p)
        {
            p = default;
            // Returns false with a camp, and on about half of the other calls.
            if (_bbHasCamp || UnityEngine.Random.value > 0.5f) return false;
            var other = OtherHawks().OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
            if (other == null) return false;
            // The point lies within 12 m of a randomly chosen other hawk.
            p = PickPointNear(other.transform.position, 0f, 12f);
            return true;
        }

        /// <summary>Near enough that everything it does there is it defending where it lives.</summary>
        bool BaboonNearCamp(Vector3 p) =>
            _bbHasCamp && Vector3.Distance(Flat(p), Flat(_bbCamp)) < S("camp_range", 18f);

        /// <summary>
        /// A zero duration ends any active look, since _bbLookUntil is then not later than the
        /// current time.
        /// </summary>
        void BaboonLook(Vector3 at, float seconds)
        {
            _bbLookAt = at;
            _bbLookUntil = Time.time + seconds;
        }

        /// <summary>
        /// True when nothing on SightMask blocks the line from the eye; trigger colliders never
        /// block it.
        /// </summary>
        bool SeesSpot(Vector3 p) => !Physics.Linecast(Eye, p, SightMask, QueryTriggerInteraction.Ignore);

        /// <summary>Something lying still within reach and in sight, worth carrying back to camp.</summary>
        bool BaboonFindLoot()
        {
            // Does nothing while it carries something or has no camp to carry things to.
            if (Holding || !_bbHasCamp) return false; // carrying: it WANTS to go home
            Pickup best = null;
            var radius = S("loot_radius", 20f);
            // Scans every Pickup in the scene. radius shrinks to each accepted distance, so the
            // nearest valid item wins: items at 15 m then 9 m set radius to 15, then to 9.
            foreach (var p in UnityEngine.Object.FindObjectsOfType<Pickup>())
            {
                if (p == null || p.Rigidbody == null || _claimed.Contains(p)) continue; // someone's already on it
                if (!Settled(p)) continue;       // rolling across the floor, do not chase it
                var item = p.itemInstance != null ? p.itemInstance.item : null;
                if (item == null || item.itemType != Item.ItemType.Artifact) continue; // only valuables are worth carrying home
                // Items within camp_keep, 8 m of the camp by default, are already home and are
                // skipped.
                if (Vector3.Distance(Flat(p.Rigidbody.position), Flat(_bbCamp)) < S("camp_keep", 8f)) continue; // already at camp
                var d = Vector3.Distance(transform.position, p.Rigidbody.position);
                if (d >= radius) continue;
                if (!SeesSpot(p.Rigidbody.position + Vector3.up * 0.2f)) continue; // not through a wall
                radius = d;
                best = p;
            }
            if (best == null) return false;
            _bbGoal = best;
            // Claiming here is matched by BaboonDropGoal, which removes the claim when the goal is
            // abandoned.
            _claimed.Add(best); // so another baboon does not go for the same thing
            Log.Info($"{Def.Name} #{NetId} goes for {best.itemInstance.item.displayName}");
            SetState(MState.Fetch);
            return true;
        }

        void BaboonDropGoal()
        {
            if (_bbGoal != null) _claimed.Remove(_bbGoal);
            _bbGoal = null;
        }

        void BaboonFetch(float dt)
        {
            // Gives up when the item is gone, after 25 seconds in Fetch, or when the item moves
            // faster than 1 m/s (squared speed over 1).
            if (_bbGoal == null || _bbGoal.Rigidbody == null || _stateTime > 25f || _bbGoal.Rigidbody.linearVelocity.sqrMagnitude > 1f)
            {
                BaboonDropGoal();
                SetState(MState.Roam);
                return;
            }
            var at = _bbGoal.Rigidbody.position;
            MoveTowards(at, Def.WalkSpeed, dt);
            // It must be within 1.1 m on the flat before it can take the item.
            if (Vector3.Distance(Flat(transform.position), Flat(at)) > 1.1f) return;
            _heldPickup = _bbGoal;
            // Making the body kinematic stops physics from moving it while KeepHeldInHands carries
            // it each tick.
            _heldPickup.Rigidbody.isKinematic = true;
            _bbGoal = null;
            Log.Info($"{Def.Name} #{NetId} grabbed {_heldPickup.itemInstance.item.displayName}");
            BaboonHeadHome("carrying loot home");
        }

        void BaboonHeadHome(string why)
        {
            _bbFollow = null;
            // A random drop distance of 1 to 7 m from camp leaves carried items at varying spots
            // around it rather than on one point.
            _bbDropAt = UnityEngine.Random.Range(1f, 7f);
            Log.Info($"{Def.Name} #{NetId} heads back to camp ({why})");
            // Sets State to Investigate, which ThinkBaboon sends to BaboonGoHome.
            SetState(MState.Investigate); // nothing else walks, so this is a clean way to go home and reuse it
        }

        void BaboonGoHome(float dt)
        {
            MoveTowards(_bbCamp, S("return_speed", 3.2f), dt);
            float d = Vector3.Distance(Flat(transform.position), Flat(_bbCamp));
            if (Holding && d < _bbDropAt)
                DropHeld();

            // Keeps walking until within 1.2 m of camp, or until 60 seconds have passed in this
            // state.
            if (d > 1.2f && _stateTime < 60f) return;
            if (Holding) DropHeld(); // reached camp, or gave up getting there: do not keep holding it forever

            bool sleepy = UnityEngine.Random.value < S("sleep_chance", 0.35f);
            // With the defaults the rest lasts 15 to 30 seconds and is a sleep 35 percent of the
            // time; when it ends the Sit and Sleep case calls BaboonScout.
            _bbRestUntil = Time.time + UnityEngine.Random.Range(S("rest_min", 15f), S("rest_max", 30f));
            Log.Info($"{Def.Name} #{NetId} {(sleepy ? "sleeps" : "sits")} at camp");
            SetState(sleepy ? MState.Sleep : MState.Sit);
        }
        /// <summary>
        /// Returns the nearest visible target, or null.
        /// </summary>
        Target BaboonSpot()
        {
            Target best = null;
            float bestDist = float.MaxValue;
            foreach (var t in Target.All())
            {
                var d = Vector3.Distance(Eye, t.Head);
                // Asleep, it notices only targets within 5 m of its eye; awake, it sees out to
                // Def.SeeRange.
                if (State == MState.Sleep ? d > 5f : d > Def.SeeRange) continue;
                var rel = Flat(t.Center - transform.position);
                // Beyond 6 m a target must lie within 70 degrees of where it faces; nearer ones
                // are seen in any direction.
                if (d > 6f && Vector3.Angle(transform.forward, rel) > 70f) continue;
                // A target it was told to leave alone is skipped until the ignore time runs out,
                // unless it comes within close_range, 5 m by default.
                if (_bbIgnore.TryGetValue(t.Key, out var until) && Time.time < until && d > S("close_range", 5f)) continue;
                if (!SeesSpot(t.Head)) continue;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }
            // A sleeper that sees nothing can still be woken by a noise of at least 0.5; it starts
            // scouting and looks toward the noise for 2 seconds.
            if (best == null && State == MState.Sleep)
            {
                var heard = Hearing.Loudest(transform.position, Def.HearRange);
                if (heard.Perceived >= 0.5f)
                {
                    Log.Info($"{Def.Name} #{NetId} is woken by a noise");
                    BaboonScout("woken up");
                    BaboonLook(heard.Pos, 2f);
                }
            }
            return best;
        }

        /// <summary>
        /// Fear falls with flat distance, clamped to at least 1 m. With threat_level 2, a target 10
        /// m off gives 2 / 2 = 1 and one 1 m off gives 10.
        /// </summary>
        float BaboonFear(Target t)
        {
            var d = Mathf.Max(1f, Vector3.Distance(Flat(t.Ground), Flat(transform.position)));
            var threat = S("threat_level", 2f) / (d * 0.2f);
            var toward = Flat(transform.position - t.Ground).normalized;
            // One more point when the smoothed target velocity closes on the baboon faster than 1
            // m/s.
            if (Vector3.Dot(Flat(_bbTargetVel), toward) > 1f)
                threat += 1f;
            // Each nearby non-fleeing hawk removes a point, so a troop grows braver.
            return threat - HawksNearby();
        }

        void BaboonFocus(Target t, bool alertOthers)
        {
            // Any loot, claim and leader are dropped first, so the baboon gives the target its
            // full attention.
            if (Holding) DropHeld();
            BaboonDropGoal();
            _bbFollow = null;
            Acquire(t);
            _bbTargetPrev = t.Ground;
            _bbTargetVel = Vector3.zero;
            _bbUnseen = 0f;
            // Positive fight build-up resets to zero, while negative build-up stays.
            _bbFight = Mathf.Min(_bbFight, 0f);
            // Near the camp it stays focused for longer: it is here to defend its home.
            bool near = BaboonNearCamp(t.Ground);
            // Focus lasts focus_min plus 8 seconds near camp plus 2 seconds per nearby hawk: two
            // hawks near camp give 4 + 8 + 4 = 16 seconds.
            _bbFocusUntil = Time.time + S("focus_min", 4f) + (near ? 8f : 0f) + HawksNearby() * 2f;
            float fear = BaboonFear(t);
            Log.Info($"{Def.Name} #{NetId} sees {t.Name} (fear {fear:F1}, {HawksNearby()} hawks nearby{(near ? ", near camp" : "")})");

            // Hawks within 1.5 times group_range, 30 m by default, are alarmed. They are passed
            // alertOthers false, so the alarm does not spread from them any further.
            if (alertOthers)
            {
                foreach (var other in OtherHawks())
                    if (Vector3.Distance(other.transform.position, transform.position) < S("group_range", 20f) * 1.5f)
                        other.BaboonAlarm(t);
            }

            // It runs off only when alone and fear is above flee_fear; otherwise it moves to
            // Notice and then Posture.
            if (fear > S("flee_fear", 2f) && HawksNearby() == 0)
            {
                BaboonRunOff(t);
                return;
            }
            SetState(MState.Notice);
        }

        /// <summary>
        /// Ignored unless it is in a calm state; a sleeper first sits up.
        /// </summary>
        public void BaboonAlarm(Target t)
        {
            if (State is not (MState.Roam or MState.Fetch or MState.Investigate or MState.Sit or MState.Sleep or MState.Call)) return;
            if (State == MState.Sleep) SetState(MState.Sit);
            // A target it can see within sight range takes its focus; otherwise it only looks
            // toward the target for 2.5 seconds.
            if (SeesSpot(t.Head) && Vector3.Distance(Eye, t.Head) < Def.SeeRange) BaboonFocus(t, alertOthers: false);
            else BaboonLook(t.Center, 2.5f); // whatever that was - look THERE, not down at this one's feet
        }

        void BaboonLeaveAlone(Target t)
        {
            // Fills the ignore table that BaboonSpot checks, for 15 to 25 seconds by default; a
            // null target leaves it unchanged.
            if (t != null) _bbIgnore[t.Key] = Time.time + UnityEngine.Random.Range(S("ignore_min", 15f), S("ignore_max", 25f));
        }

        void BaboonRunOff(Target t)
        {
            Log.Info($"{Def.Name} #{NetId} is scared and backs off");
            BaboonLeaveAlone(t);
            StartFlee();
        }

        /// <summary>
        /// The lost target is ignored for a while, and the target, actor id, fight build-up and
        /// roam wait are all cleared before it roams.
        /// </summary>
        void BaboonForget(string why)
        {
            Log.Info($"{Def.Name} #{NetId} loses interest ({why})");
            BaboonLeaveAlone(_target);
            _target = null;
            TargetActor = -1;
            _bbFight = 0f;
            _roamWait = 0f;
            SetState(MState.Roam);
        }

        /// <summary>
        /// Returns false after it has already called BaboonForget, so callers must stop their tick
        /// when it does.
        /// </summary>
        bool BaboonWatch(float dt)
        {
            if (!ValidTarget())
            {
                BaboonForget("target gone");
                return false;
            }
            if (CanSee(_target))
            {
                _bbUnseen = 0f;
                _lastSeen = _target.Ground;
            }
            else if ((_bbUnseen += dt) > S("forget_after", 5f))
            {
                BaboonForget("lost sight");
                return false;
            }
            return true;
        }

        void BaboonStepFacing(Vector3 goal, float speed, float dt)
        {
            var prev = _yaw;
            MoveTowards(goal, speed, dt);
            // MoveTowards turns it along its path, so the old yaw is put back before it turns
            // toward the target.
            _yaw = prev;               // it is watching you while it moves, not away from you
            FaceTowards(_target.Center, dt, 400f);
        }

        void BaboonPosture(float dt)
        {
            if (!BaboonWatch(dt)) return;
            int hawks = HawksNearby();
            float dist = Vector3.Distance(Flat(transform.position), Flat(_target.Ground));
            float fear = BaboonFear(_target);
            bool home = BaboonNearCamp(_target.Ground);

            // Bold needs fear at or below -1 and at least one nearby hawk.
            _bbBold = fear <= -1f && hawks >= 1;

            // Running off also needs 1.5 seconds spent in this state and the target away from
            // camp; near camp it holds its ground.
            if (fear > S("flee_fear", 2f) && hawks == 0 && !home && _stateTime > 1.5f)
            {
                BaboonRunOff(_target);
                return;
            }
            // When the focus time has expired and the fight build-up is under half of fight_at, it
            // loses interest.
            if (Time.time > _bbFocusUntil && _bbFight < S("fight_at", 7f) * 0.5f)
            {
                BaboonForget("bored");
                return;
            }

            // Preferred distance is threat_level times 6 but at most comfortable_distance: 12 m
            // with the defaults.
            var comfy = Mathf.Min(S("threat_level", 2f) * 6f, S("comfortable_distance", 25f));
            var away = Flat(transform.position - _target.Ground);
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            // The sine turns the standing spot up to 35 degrees either way over time; NetId shifts
            // its phase, so each baboon sways differently.
            away = Quaternion.Euler(0f, Mathf.Sin(Time.time * 0.35f + NetId) * 35f, 0f) * away.normalized;
            var goal = _target.Ground + away * comfy;

            // It only moves when more than 1.5 m off its preferred distance, and faces the target
            // either way.
            if (Mathf.Abs(dist - comfy) > 1.5f)
                BaboonStepFacing(goal, S("posture_speed", 2.6f), dt);
            else
                FaceTowards(_target.Center, dt, 400f);

            float close = S("close_range", 5f);
            // The rate is 2 per second inside close_range, 1 per second inside 0.8 times the
            // preferred distance (9.6 m by default), and otherwise -0.5 per second, so the
            // build-up drains while it keeps away.
            float intent = (dist < close ? 2f : (dist < comfy * 0.8f ? 1f : -0.5f));
            // Only positive rates are boosted. Two nearby hawks near camp at 8 m give 1 × 1.8 ×
            // 1.5 = 2.7 per second, reaching the default 7 from zero in about 2.6 seconds.
            if (intent > 0f)
                intent *= (1f + hawks * 0.4f) * (home ? 1.5f : 1f);

            // The build-up is held between -fight_at and fight_at + 1.
            _bbFight = Mathf.Clamp(_bbFight + intent * dt, -S("fight_at", 7f), S("fight_at", 7f) + 1f);
            if (_bbFight >= S("fight_at", 7f))
                BaboonStartCharge();
        }

        void BaboonStartCharge()
        {
            // With the defaults the fight window is set to 2 to 4 seconds from now, before the
            // switch to Chase.
            _bbFightUntil = Time.time + UnityEngine.Random.Range(S("fight_min", 2f), S("fight_max", 4f));
            Log.Info($"{Def.Name} #{NetId} charges {_target.Name}");
            SetState(MState.Chase);
        }
    }
}
