/*
 * Adds the thrower monster's crying and the thumper's state machine to Monster, and provides
 * static helpers for boss materials, particle effects and measured player speed. ThinkThumper
 * handles one State per tick, moving through Notice, Chase, Windup, Attack and Recover, with
 * Dazed, Investigate and Roam as fallbacks. ThumperCharge drives Chase: it steers toward nav-path
 * corners with a speed-dependent turn rate and calls WallSlam when it hits a wall fast enough.
 * BossFx builds and caches materials by string key and assembles the flame and explosion particle
 * systems, whose lights BlastFade and FlameLight adjust every frame. PlayerPace samples player
 * heads at most once per frame to keep smoothed walk and sprint speeds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace CWRepoMonsters;

public partial class Monster : MonoBehaviour
{
    // --- rugrat crying ---

    private void CryWhileFleeing()
    {
        // Only the "thrower" behaviour cries, and only when its def supplies a cry_loop clip;
        // otherwise the loop source is left alone.
        if (Def.Behaviour != "thrower") return;
        var cry = Def.Sound("cry_loop");
        if (cry == null) return;
        if (State == MState.Flee)
        {
            // Checking the current clip keeps the loop from restarting on every call while
            // fleeing, and the 0.9 volume applies only while crying.
            if (_loop.clip != cry)
            {
                _loop.clip = cry;
                _loop.volume = 0.9f;
                _loop.Play();
            }
        }
        else if (_loop.clip == cry)
        {
            // Leaving Flee while the cry is still assigned stops it and clears the clip so the
            // next flee starts it fresh. It also sets the volume to 0.55 and plays the cry_stop
            // sound once.
            _loop.Stop();
            _loop.clip = null;
            _loop.volume = 0.55f;
            PlayOnce("cry_stop");
        }
    }

    /// <summary>
    /// Plays through PlayClipAtPoint at full volume from the monster's current position instead of
    /// through _loop; an unknown key plays nothing.
    /// </summary>
    private void PlayOnceDetached(string key)
    {
        var clip = Def.Sound(key);
        if (clip != null) AudioSource.PlayClipAtPoint(clip, transform.position, 1f);
    }

    // --- thumper ---

    private void ThinkThumper(float dt)
    {
        // Each call runs exactly one state's branch, then StickToGround, whatever state was
        // handled.
        switch (State)
        {
            case MState.Notice:
                if (ValidTarget()) FaceTowards(_target!.Center, dt, 240f);
                if (_stateTime > Def.NoticeTime)
                {
                    // Zeroing _thRepath makes the first ThumperCharge tick compute a path at once,
                    // because _thRepath minus dt is then already at or below zero.
                    _thSpeed = Def.ChaseSpeed;
                    _thRepath = 0f;
                    SetState(MState.Chase);
                }
                break;

            case MState.Chase:
                ThumperCharge(dt);
                break;

            case MState.Windup:
                // Windup turns at 540°/s, against 240°/s while noticing, so the strike is lined up
                // before it lands.
                if (ValidTarget()) FaceTowards(_target!.Center, dt, 540f);
                if (_stateTime > Def.Windup)
                {
                    // Clearing _hitDone here lets the Attack branch resolve the strike exactly
                    // once.
                    _hitDone = false;
                    SetState(MState.Attack);
                }
                break;

            case MState.Attack:
                // The hit lands early in the swing; the rest is recovery.
                if (!_hitDone && _stateTime > 0.15f)
                {
                    _hitDone = true;
                    // The hit test allows 1.5 times the reach that started the windup. With
                    // AttackRange 1 and Radius 0.5, windup begins within 1.5 and the hit still
                    // lands within 2.25.
                    _thHitLanded = ValidTarget() && InReach(_target!, (Def.AttackRange + Def.Radius) * 1.5f);
                    if (_thHitLanded) Hit(_target!, (_target!.Center - transform.position).normalized);
                }
                // The Attack state lasts 0.5 s whether or not the hit connected.
                if (_stateTime > 0.5f) SetState(MState.Recover);
                break;

            case MState.Recover:
                // With Cooldown 1 and RestAfterHit 2, recovery lasts 3 s after a hit and 1 s after
                // a miss.
                if (_stateTime > Def.Cooldown + (_thHitLanded ? Def.RestAfterHit : 0f))
                {
                    _thHitLanded = false;
                    _thSpeed = Def.ChaseSpeed;
                    // A visible target goes back through Notice rather than straight to Chase, so
                    // the NoticeTime pause repeats. A valid but hidden target is searched for at
                    // _lastSeen, and no target means Roam.
                    if (ValidTarget() && CanSee(_target!)) SetState(MState.Notice);
                    else if (ValidTarget())
                    {
                        _searchPoint = _lastSeen;
                        SetState(MState.Investigate);
                    }
                    else SetState(MState.Roam);
                }
                break;

            case MState.Dazed:
                // Once the daze wears off it goes straight back after a target it can see,
                // otherwise it searches where it last saw one.
                if (_stateTime > _thDazeFor)
                {
                    // _thDazeFor comes from WallSlam. If the target is no longer visible, or no
                    // longer valid, the monster still investigates _lastSeen.
                    if (ValidTarget() && CanSee(_target!))
                    {
                        Acquire(_target!);
                        SetState(MState.Notice);
                    }
                    else
                    {
                        _searchPoint = _lastSeen;
                        SetState(MState.Investigate);
                    }
                }
                break;

            case MState.Investigate:
            {
                // Spotting anyone while investigating cancels the search. Otherwise it walks at
                // 1.4 times WalkSpeed toward the search point.
                var seen = FindSeen();
                if (seen != null)
                {
                    Acquire(seen);
                    SetState(MState.Notice);
                }
                else
                {
                    MoveTowards(_searchPoint, Def.WalkSpeed * 1.4f, dt);
                    // The search ends within 1 m of the point, measured through Flat, or after 12
                    // s. The target is then dropped and TargetActor is reset to -1.
                    if (Vector3.Distance(Flat(transform.position), Flat(_searchPoint)) < 1f || _stateTime > 12f)
                    {
                        _target = null;
                        TargetActor = -1;
                        SetState(MState.Roam);
                    }
                }
                break;
            }

            default:
                // Roam and every state without its own case end up here, and non-Roam states are
                // forced into Roam.
                if (State != MState.Roam) SetState(MState.Roam);
                Roam(dt);
                // For the first 0.3 s of Roam it does not look for targets, so a monster that just
                // gave up does not reacquire at once.
                if (_stateTime > 0.3f)
                {
                    var seen = FindSeen();
                    if (seen != null)
                    {
                        Acquire(seen);
                        SetState(MState.Notice);
                    }
                }
                break;
        }
        StickToGround();
    }

    // A charge at the target, steering towards the next corner of the nav path to where
    // the target was last seen.
    private void ThumperCharge(float dt)
    {
        // Losing the target mid-charge drops straight to Roam with no search.
        if (!ValidTarget())
        {
            SetState(MState.Roam);
            return;
        }

        // While the target is visible, its ground point refreshes _lastSeen and the lost-sight
        // timer restarts. Once it has been hidden longer than _giveUpAfter seconds, the charge
        // turns into an Investigate at _lastSeen.
        if (CanSee(_target!))
        {
            _lostSight = 0f;
            _lastSeen = _target!.Ground;
        }
        else if ((_lostSight += dt) > _giveUpAfter)
        {
            _searchPoint = _lastSeen;
            SetState(MState.Investigate);
            return;
        }

        // The path is recomputed at most every 0.25 s. _thCorner falls back to _lastSeen itself if
        // either point fails to sample within 3 m or 4 m of the navmesh, or no path is found.
        if ((_thRepath -= dt) <= 0f)
        {
            _thRepath = 0.25f;
            _thCorner = _lastSeen;
            var path = new NavMeshPath();
            if (NavMesh.SamplePosition(transform.position, out var start, 3f, NavMesh.AllAreas) &&
                NavMesh.SamplePosition(_lastSeen, out var goal, 4f, NavMesh.AllAreas) &&
                NavMesh.CalculatePath(start.position, goal.position, NavMesh.AllAreas, path) &&
                path.corners.Length > 1)
            {
                // corners[0] is the path's start point, so corners[1] is the first place to head
                // for.
                _thCorner = path.corners[1];
                // A corner under a metre away is him standing on his own turning point.
                if (path.corners.Length > 2 && Vector3.Distance(Flat(transform.position), Flat(_thCorner)) < 0.8f)
                    _thCorner = path.corners[2];
            }
        }

        // --- steering ---
        var toC = Flat(_thCorner) - Flat(transform.position);
        // When the corner lies almost exactly on the monster, the current yaw is kept, because
        // LookRotation of a near-zero vector has no useful direction.
        float desiredYaw = toC.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toC).eulerAngles.y : _yaw;
        float off = Mathf.Abs(Mathf.DeltaAngle(_yaw, desiredYaw));

        // Turn rate tightens as he speeds up: up close he cuts angles, at full stretch he
        // sweeps. A hard turn bleeds speed like a car rounding a corner.
        float spr = Mathf.InverseLerp(Def.ChaseSpeed, Def.MaxSpeed, _thSpeed);
        // InverseLerp clamps to 0..1. With ChaseSpeed 4, MaxSpeed 10 and _thSpeed 7, spr is 0.5
        // and the turn rate is 134°/s; at or below ChaseSpeed it is 240°/s.
        float turnRate = Mathf.Lerp(240f, 28f, spr);
        // Past TurnAngle it brakes toward 55% of ChaseSpeed at 1.2 times MaxSpeed per second.
        // Otherwise it gains speed so that ChaseSpeed to MaxSpeed takes Accelerate seconds: 4 to
        // 10 with Accelerate 2 is 3 m/s². The 0.1 floor avoids dividing by zero.
        if (off > Def.TurnAngle) _thSpeed = Mathf.MoveTowards(_thSpeed, Def.ChaseSpeed * 0.55f, Def.MaxSpeed * 1.2f * dt);
        else _thSpeed = Mathf.MoveTowards(_thSpeed, Def.MaxSpeed, (Def.MaxSpeed - Def.ChaseSpeed) / Mathf.Max(0.1f, Def.Accelerate) * dt);

        // Motion follows _yaw rather than desiredYaw, so at speed it overshoots corners and swings
        // wide.
        _yaw = Mathf.MoveTowardsAngle(_yaw, desiredYaw, turnRate * dt);
        var fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;

        float step = _thSpeed * dt;
        // The cast reaches the radius plus this tick's step plus 0.1 m. Hits whose normal has |y|
        // at least 0.5, floors and slopes up to 60°, are not treated as walls.
        bool blocked = CastWorld(transform.position + Vector3.up * StepDown, fwd, Def.Radius + step + 0.1f, out var hit)
            && Mathf.Abs(hit.normal.y) < 0.5f;
        if (blocked)
        {
            // Above 1.25 times ChaseSpeed a blocked charge becomes a slam and daze; below that,
            // the monster does not move this tick.
            if (_thSpeed > Def.ChaseSpeed * 1.25f)
            {
                WallSlam();
                return;
            }
            // Too slow to slam: slow down further and let the steering find a way.
            _thSpeed = Def.ChaseSpeed * 0.5f;
            return;
        }

        // Position is moved directly along the facing, not by a NavMeshAgent; the path only
        // supplies the aim point.
        transform.position += fwd * step;
        // Reach is tested after moving and uses the plain reach, tighter than the 1.5 times
        // allowed when the hit resolves.
        if (InReach(_target!, Def.AttackRange + Def.Radius))
        {
            // Arrive at a walking pace before the strike.
            _thSpeed = Def.ChaseSpeed;
            SetState(MState.Windup);
        }
    }

    // Footfall sounds at fixed points in the walk and chase clips.
    private void ThumperStomps()
    {
        float phase = Body.CurrentPhase;
        // The previous phase counts only if the same clip is still playing; after a clip change
        // prev equals phase, so no mark reads as crossed.
        var prev = _thClip == Body.Current ? _thPhase : phase;
        _thClip = Body.Current;
        _thPhase = phase;
        var c = Body.Current;
        if (c == null || (c != Def.ClipFor("walk") && c != Def.ClipFor("chase"))) return;
        // A near-stationary monster stays silent unless it is in Chase.
        if (_velocity.magnitude < 0.3f && State != MState.Chase) return;
        foreach (float mark in new[] { 0.433f, 0.967f })
        {
            // When phase dropped below prev, the clip wrapped, and a mark counts if it lies after
            // prev or at or before phase. For prev 0.9 and phase 0.05, 0.967 fires and 0.433 does
            // not.
            bool crossed = phase >= prev ? prev < mark && phase >= mark : prev < mark || phase >= mark;
            if (crossed) PlayOnce("step", Def.StepVolume);
        }
    }

    private void WallSlam()
    {
        // Smacked into terrain at speed: stunned for at least as long as the death clip runs.
        var down = Def.ClipFor("die");
        // Without a die clip, 1.2 s stands in for its length before taking the larger value with
        // DazeMax.
        float length = down != null ? down.Length : 1.2f;
        _thDazeFor = Mathf.Max(Def.DazeMax, length);
        Log.Info($"{Def.Name} #{NetId} slams into a wall at {_thSpeed:F1} m/s: stunned for {_thDazeFor:F1}s");
        // Speed is zeroed; leaving Dazed through Notice restores ChaseSpeed before the next
        // charge.
        _thSpeed = 0f;
        SetState(MState.Dazed);
    }

    private readonly Dictionary<object, float> _bbIgnore = new();

    // bosses, the coil-head and the synced target

    private bool _bShown = true;
    private float _coilBorn = -1f;

    /// <summary>
    /// -1 means no target, the value Investigate writes when it gives up.
    /// </summary>
    public int TargetActor = -1;

    // per-target immunity

    private readonly Dictionary<object, float> _immuneUntil = new();

    // lists and caches

    private readonly List<Vector3> _path = new();
    private readonly List<Flashlight> _lights = new();
    private int _groundFrame = -1;
    private readonly Dictionary<object, float> _gMeter = new();
    private readonly List<Pickup> _nestItems = new();
    private readonly Dictionary<object, float> _l4dBlame = new();
    private readonly List<Flashlight> _witchLights = new();
    private readonly List<(Vector3 at, float yaw, float width, float height, bool door)> _webSpots = new();

    private Quaternion _bodyRot = Quaternion.identity;

    private readonly Dictionary<Vector2Int, NestCell> _nestCells = new();
    private readonly List<Monster> _gnomes = new();

    /// <summary>
    /// Static fields are shared by every Monster instance rather than held per monster.
    /// </summary>
    private static readonly List<DivingBell> _bells = new();
    private static float _bellsAt = -99f;
    private static int _groundMask = -1;
    private static readonly Dictionary<AudioClip, AudioClip> _loudClips = new();
    /// <summary>
    /// A fixed 16-slot hit buffer shared by all monsters.
    /// </summary>
    private static readonly RaycastHit[] _hits = new RaycastHit[16];
    private static readonly Dictionary<(Vector3Int, int), bool> _fits = new();
    private static readonly HashSet<object> _claimed = new();

    private enum SpiderGoal { None, Web, Perch, Home, Corpse }

    private class NestCell { public Vector3 Pos; public float WidthX, WidthZ; public bool Gap, NarrowX; }

    private class Flying { public Pickup Pickup; public float Until; public MonsterDef By; }
    private static readonly List<Flying> _flying = new();
    private static readonly List<Pickup> _pickups = new();
    private static readonly Dictionary<Pickup, float> _movedAt = new();
}

public static class BossFx
{
    /// <summary>
    /// Materials cached here stay for the life of the process, keyed by the strings the methods
    /// below build.
    /// </summary>
    private static readonly Dictionary<string, Material> _mats = new();

    private static Texture2D? _puff;

    private static Texture2D Puff()
    {
        if (_puff != null) return _puff;
        const int N = 64;
        // The texture is built once on first use and reused by every particle material.
        _puff = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "CWRM puff" };
        _puff.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < N; y++)
        for (int x = 0; x < N; x++)
        {
            // The 0.5 offset measures from pixel centres so the disc is symmetric. r is 0 at the
            // centre and 1 at the edge midpoints, and the corners, past 1, clamp to alpha 0.
            float r = new Vector2(x - N / 2f + 0.5f, y - N / 2f + 0.5f).magnitude / (N / 2f);
            float a = Mathf.Clamp01(1f - r);
            a = a * a * (3f - 2f * a); // soft falloff: no visible circle edge
            _puff.SetPixel(x, y, new Color(1f, 1f, 1f, a));
        }
        _puff.Apply();
        return _puff;
    }

    private static Material Particles(string key, bool additive)
    {
        // The cache is keyed by key alone, so the additive flag only takes effect on the first
        // call for a given key.
        if (_mats.TryGetValue(key, out var m)) return m;
        // Falls back from the URP particle shader to URP Unlit, then to the plugin's lit shader.
        var s = Shader.Find("Universal Render Pipeline/Particles/Unlit")
             ?? Shader.Find("Universal Render Pipeline/Unlit")
             ?? Plugin.Cache.LitShader();
        m = new Material(s) { name = "CWRM " + key };
        m.SetTexture("_BaseMap", Puff());
        // In URP, _Surface 1 is transparent and _Blend 2 is additive, 0 alpha. The blend factors
        // match: One/One adds light, and SrcAlpha/OneMinusSrcAlpha fades by alpha.
        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", additive ? 2f : 0f);
        m.SetInt("_SrcBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        if (!additive) m.EnableKeyword("_ALPHABLEND_ON");
        // 3000 is Unity's Transparent render queue, drawn after opaque geometry; depth writes are
        // off so overlapping puffs don't hide each other.
        m.renderQueue = 3000;
        return _mats[key] = m;
    }

    public static Material Solid(Color c)
    {
        // The key uses RGB only, so colours that differ only in alpha share one material.
        var key = "solid " + ColorUtility.ToHtmlStringRGB(c);
        if (_mats.TryGetValue(key, out var m)) return m;
        m = new Material(Plugin.Cache.LitShader()) { name = "CWRM " + key };
        m.SetColor("_BaseColor", c);
        return _mats[key] = m;
    }

    public static Material Glow(Color c, float intensity)
    {
        // Intensity is not part of the key, so the first intensity requested for a colour is the
        // one every later caller gets.
        var key = "glow " + ColorUtility.ToHtmlStringRGB(c);
        if (_mats.TryGetValue(key, out var m)) return m;
        m = new Material(Plugin.Cache.LitShader()) { name = "CWRM " + key };
        m.SetColor("_BaseColor", c);
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", c * intensity);
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return _mats[key] = m;
    }

    // A flame-thrower: a cone of fire out of the nozzle, hot core to cool orange to smoke at
    // the tips, with a flickering light near the nozzle. Additive so the whole stream glows.
    public static ParticleSystem Flame(Transform nozzle)
    {
        var go = new GameObject("Flamethrower");
        go.transform.SetParent(nozzle, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopping and clearing right after creation, with playOnAwake off, keeps the system idle
        // until the caller plays it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // World simulation leaves already-fired flame behind when the nozzle swings, so the stream
        // trails.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.55f);
        // At 0.35 to 0.55 s lifetime and 9 to 12 m/s, flame travels about 3.2 to 6.6 m before
        // dying.
        main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 12f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.15f), new Color(1f, 0.3f, 0.05f));
        main.maxParticles = 400;
        var emission = ps.emission;
        emission.rateOverTime = 140f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 9f; // tight cone
        shape.radius = 0.05f;
        // The cone emits along the system's local +Z; FaceRootForward keeps that lined up
        // with the way the owning monster faces.
        go.AddComponent<FaceRootForward>();
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Each particle grows from 0.6 to 3.2 times its start size over its life, widening the
        // cone toward the tips.
        sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 3.2f));
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.4f, 0.08f), 0.4f), new GradientColorKey(new Color(0.25f, 0.2f, 0.18f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Particles("flame", additive: true);
        var l = new GameObject("Flame light").AddComponent<Light>();
        l.transform.SetParent(go.transform, false);
        l.transform.localPosition = Vector3.forward * 2f;
        l.type = LightType.Point;
        l.range = 8f;
        l.intensity = 0f; // flickers up and down with the emission, below
        l.color = new Color(1f, 0.5f, 0.15f);
        // FlameLight finds the light itself through GetComponentInChildren; only the particle
        // system is handed to it.
        go.AddComponent<FlameLight>().Ps = ps;
        return ps;
    }

    public static void Explosion(Vector3 at)
    {
        // A blast: a bright flash of light that dies away, a hot core of fire thrown outward,
        // and dark smoke that climbs, spreads and hangs.
        var root = new GameObject("Boss spawn blast");
        // Every effect is parented to this root, so the single Destroy at the end removes them
        // all.
        root.transform.position = at;

        // The fire sits 0.4 m up and is a one-shot of 70 particles, growing from 0.6 to 2.2 times
        // their start size.
        var fire = Burst(root.transform, "flame", additive: true, count: 70,
            life: new Vector2(0.45f, 0.8f), speed: new Vector2(4f, 9f), size: new Vector2(0.8f, 1.6f),
            a: new Color(1f, 0.75f, 0.3f), b: new Color(1f, 0.35f, 0.05f),
            rise: 0.4f, gravity: 0f);
        var fsol = fire.sizeOverLifetime;
        fsol.enabled = true;
        fsol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

        var smoke = Burst(root.transform, "smoke", additive: false, count: 45,
            life: new Vector2(4f, 7f), speed: new Vector2(1.5f, 4.5f), size: new Vector2(2.2f, 3.8f),
            a: new Color(0.32f, 0.31f, 0.3f, 0.85f), b: new Color(0.18f, 0.17f, 0.17f, 0.8f),
            // A small rise and almost no gravity: it drifts up and outward and hangs.
            rise: 1.4f, gravity: -0.04f);
        var ssol = smoke.sizeOverLifetime;
        ssol.enabled = true;
        ssol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 2f));
        // Keep emitting for a few seconds so the cloud billows instead of stopping dead
        var sem = smoke.emission;
        // Burst sets rate zero and a 0.2 s duration; here the smoke emits 14 per second over 3.5
        // s, about 49 more puffs on top of the 45 burst.
        sem.rateOverTime = 14f;
        var sm = smoke.main;
        sm.duration = 3.5f;
        var slv = smoke.limitVelocityOverLifetime;
        slv.enabled = true;
        // Capping speed at 0.6 m/s with dampening slows the 1.5 to 4.5 m/s throw, so the cloud
        // stops spreading and hangs.
        slv.limit = 0.6f;
        slv.dampen = 0.15f;

        fire.Play();
        smoke.Play();

        var flash = new GameObject("Blast flash").AddComponent<Light>();
        flash.transform.SetParent(root.transform, false);
        flash.transform.localPosition = Vector3.up * 1.5f;
        flash.type = LightType.Point;
        flash.range = 22f;
        // At the 20 per second fade in BlastFade, this 14 intensity reaches zero in 0.7 s.
        flash.intensity = 14f;
        flash.color = new Color(1f, 0.7f, 0.4f);
        var fade = root.AddComponent<BlastFade>();
        fade.Flash = flash;
        // 14 s outlasts the last smoke: 3.5 s of emission plus up to 7 s of life is 10.5 s.
        UnityEngine.Object.Destroy(root, 14f);
    }

    private static ParticleSystem Burst(Transform parent, string mat, bool additive, int count,
        Vector2 life, Vector2 speed, Vector2 size, Color a, Color b, float rise, float gravity)
    {
        var go = new GameObject(mat);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.up * rise;
        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        // Configured as a one-shot: no looping, no continuous rate, and a single burst of count
        // particles at time zero.
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 0.2f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        // A random start spin from 0 to 2π radians keeps the round puffs from looking tiled.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = gravity;
        main.maxParticles = 400;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.8f;
        // Turn the hemisphere to open upward, so nothing is thrown into the floor.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        // Smoke fades in over the first 15% instead of popping in solid from nothing.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(additive ? new Color(0.5f, 0.25f, 0.15f) : Color.white, 1f) },
            new[] { new GradientAlphaKey(additive ? 1f : 0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Particles(mat, additive);
        return ps;
    }

    public static void Shake(Vector3 at, float amount, float duration, float range)
    {
        // Any exception from the shake call is swallowed, and a missing handler or perlin skips
        // the shake; the effect is optional.
        try { GamefeelHandler.instance?.perlin?.AddShake(at, amount, duration, 15f, range); } catch { }
    }
}

public class BlastFade : MonoBehaviour
{
    public Light? Flash;

    private void Update()
    {
        // Intensity falls by 20 per second, so a flash starting at 14 is dark after 0.7 s.
        if (Flash != null)
            Flash.intensity = Mathf.MoveTowards(Flash.intensity, 0f, Time.deltaTime * 20f);
    }
}

// How fast players actually walk and sprint, read off the movement of their heads. The
// two speeds are tracked separately so neither mistakes the other.
public static class PlayerPace
{
    /// <summary>
    /// These defaults, 3 and 6 m/s, hold until Sample has seen real movement.
    /// </summary>
    public static float Walk = 3f;
    public static float Sprint = 6f;

    private static readonly Dictionary<Player, (Vector3 pos, float t)> _last = new();
    private static int _frame = -1;
    private static float _logAt;

    /// <summary>
    /// k 0 gives Walk and k 1 gives Sprint, with Sprint floored at Walk plus 0.5: Walk 3 and Sprint
    /// 3.2 give 3.5 at k 1. k is not clamped, so values above 1 extrapolate.
    /// </summary>
    public static float Between(float k) => Walk + (Mathf.Max(Sprint, Walk + 0.5f) - Walk) * k;

    public static void Sample()
    {
        // However many callers there are, sampling happens at most once per frame.
        if (_frame == Time.frameCount || PlayerHandler.instance == null) return;
        _frame = Time.frameCount;
        foreach (var p in PlayerHandler.instance.playersAlive)
        {
            if (p == null || p.data.dead) continue;
            var head = p.refs.ragdoll.GetBodypart(BodypartType.Head).rig.position;
            // A newly seen player only records a starting point. Later samples wait until 0.25 s
            // have passed without moving that point, so each speed covers at least a quarter
            // second.
            if (!_last.TryGetValue(p, out var prev)) { _last[p] = (head, Time.time); continue; }
            float dt = Time.time - prev.t;
            if (dt < 0.25f) continue;
            _last[p] = (head, Time.time);
            // Only horizontal head movement counts, so jumping and bobbing add nothing.
            float spd = new Vector2(head.x - prev.pos.x, head.z - prev.pos.z).magnitude / dt;
            // Ignore standing still, implausible jumps, airborne, crouching and pinned players.
            if (spd < 0.8f || spd > 14f) continue;
            if (p.data.sinceGrounded > 0.15f || p.data.isCrouching || p.data.dead) continue;
            if (Pins.Instance.IsPinned(p.refs.view.OwnerActorNr)) continue;
            // Riding is not walking.
            if (p == Player.localPlayer && Skater.LocalRiding) continue;
            if (p.data.isSprinting)
            {
                // Sprint readings count only when faster than 1.15 times Walk. Each moves Sprint
                // 8% toward the reading, clamped to 40% either side: with Sprint 6, a reading of 9
                // clamps to 8.4, giving 6.19.
                if (spd > Walk * 1.15f) Sprint = Mathf.Lerp(Sprint, Mathf.Clamp(spd, Sprint * 0.6f, Sprint * 1.4f), 0.08f);
            }
            else
            {
                // Walk readings count only when slower than 0.85 times Sprint, so the two
                // estimates cannot pull each other past that gap.
                if (spd < Sprint * 0.85f) Walk = Mathf.Lerp(Walk, Mathf.Clamp(spd, Walk * 0.6f, Walk * 1.4f), 0.08f);
            }
        }
        // _logAt starts at zero, so the first sample logs, then every 30 s.
        if (Time.time > _logAt) { _logAt = Time.time + 30f; Log.Info($"Player pace: walk {Walk:F2} m/s, sprint {Sprint:F2} m/s"); }
    }
}

// Keeps a particle system's own +Z lined up with its owning monster's forward, so a cone
// emitter aims wherever the monster is facing.
public class FaceRootForward : MonoBehaviour
{
    private Monster? _m;
    private void LateUpdate()
    {
        // The lookup repeats every frame until a Monster parent is found, then the result is kept.
        if (_m == null) _m = GetComponentInParent<Monster>();
        // The small downward term tilts the emitter about 3° below the monster's facing when that
        // facing is level.
        if (_m != null) transform.rotation = Quaternion.LookRotation(_m.transform.forward + Vector3.down * 0.05f);
    }
}

public class FlameLight : MonoBehaviour
{
    public ParticleSystem? Ps;
    private Light? _l;
    private void Update()
    {
        if (_l == null) _l = GetComponentInChildren<Light>();
        if (_l == null || Ps == null) return;
        // Off whenever the stream is off; flickers while it is on, rather than a flat glow.
        float target = Ps.isEmitting ? 4f + Mathf.PerlinNoise(Time.time * 9f, 0f) * 3f : 0f;
        _l.intensity = Mathf.MoveTowards(_l.intensity, target, Time.deltaTime * 30f);
    }
}
