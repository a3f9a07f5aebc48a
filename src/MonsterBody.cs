using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CWRepoMonsters;

/// <summary>Visual-only monster body, built from cached meshes and materials and driven
/// by clips or poses, with IK chains and procedural feet.</summary>
public class MonsterBody : MonoBehaviour
{
    public MonsterDef Def;
    readonly Dictionary<string, Transform> _byName = new();
    readonly Dictionary<Transform, Quaternion> _rest = new();
    readonly Dictionary<Transform, Vector3> _restPos = new();
    readonly Dictionary<Transform, Quaternion> _restInBody = new();
    readonly Dictionary<Transform, Vector3> _mirror = new();
    List<Transform> _nodes;                      // index-aligned with Def.Nodes — for clip playback
    readonly Dictionary<Transform, bool> _restActive = new();
    // Non-skinned follow-bones, in index order (parents before children)
    readonly List<(Transform child, Transform parent, Vector3 offset, Quaternion off)> _follow = new();
    // IK chains: root -> mid -> tip, with the target that keeps the tip planted
    public Vector3 ReachPoint;
    public float ReachWeight;
    public bool ArmsFree;
    public bool ProceduralLegs;
    HashSet<string> _poseNodes;

    readonly List<IkChain> _ik = new();
    readonly List<Foot> _feet = new();
    readonly List<Foot> _byLag = new();
    Vector3 _feetLastPos;
    bool _feetLastSet;
    public Action? StepSound;

    void StepFeet(float dt)
    {
        if (_feet.Count == 0) return;
        var body = transform.parent != null ? transform.parent : transform;
        // Velocity comes from how far the body moved since last frame. It is zero on the first
        // frame and whenever dt is near zero, so the first frame never divides by a tiny step.
        var vel = _feetLastSet && dt > 0.0001f ? (body.position - _feetLastPos) / dt : Vector3.zero;
        _feetLastPos = body.position; _feetLastSet = true;

        // Procedural stepping can be switched off
        if (!ProceduralLegs)
        {
            // Marking feet fresh makes them snap to the ground on the next stepping frame instead
            // of striding in from stale planted points.
            foreach (var f in _feet) f.Fresh = true;   // pose it again when animation resumes
            return;
        }

        // Colossuses scale up and feel the gait far too late — react over a scaled distance
        var legs = Def.Legs;
        var scale = body.lossyScale.x;
        var reach = legs.StepDistance * scale;
        var up = body.up;
        // Only colliders on these three layers count as ground.
        var mask = LayerMask.GetMask("Terrain", "Default", "Prop");
        // Read the ground as it will be a step from now — predicting where the foot is going
        // reads far better than planting where it was
        var aheadV = Vector3.ProjectOnPlane(vel, up) * legs.StepTime * 1.4f;

        // The probe point runs ahead by the horizontal velocity times 1.4 step times. For example,
        // 2 units/s with StepTime 0.5 puts it 1.4 units ahead of the home bone.
        foreach (var f in _feet)
        {
            // Cast down at where the foot is heading, ignoring the body's own colliders
            var probe = f.Home.position + aheadV;
            // The ray starts 0.8 above the probe and runs 2.5 down, so ground between 0.8 above
            // and 1.7 below is found. The shared buffer keeps at most 8 hits.
            int n = Physics.RaycastNonAlloc(probe + up * 0.8f, -up, _legHits, 2.5f, mask, QueryTriggerInteraction.Ignore);
            // If nothing outside the body is hit, the foot aims at the probe point itself.
            float best = float.MaxValue; var ground = probe;
            for (int i = 0; i < n; i++)
                if (!_legHits[i].collider.transform.IsChildOf(body) && _legHits[i].distance < best)
                { best = _legHits[i].distance; ground = _legHits[i].point; }
            f.Want = ground;
            // A fresh foot is planted straight on the ground with T at 1, so it starts standing
            // rather than mid-step.
            if (f.Fresh) { f.Planted = ground; f.T = 1f; f.Fresh = false; }
        }

        // At most half the feet in flight at once — count feet in flight first
        int inFlight = 0;
        foreach (var f in _feet) if (f.T < 1f) inFlight++;
        // This caps how many feet are in the air. Four feet allow two at once, while one, two or
        // three feet allow one.
        var maxMoving = Mathf.Max(1, _feet.Count / 2);
        // Whoever the body has run past furthest gets the next step, not numbering order
        _byLag.Clear();
        // Only feet already on the ground and further than the scaled step distance from where
        // they want to be can start a step.
        foreach (var f in _feet) if (f.T >= 1f && (f.Want - f.Planted).magnitude > reach) _byLag.Add(f);
        // This sorts by squared lag, largest first.
        _byLag.Sort((a, b) => (b.Want - b.Planted).sqrMagnitude.CompareTo((a.Want - a.Planted).sqrMagnitude));

        foreach (var f in _byLag)
        {
            if (inFlight >= maxMoving) break;
            // Starting a step claims one of the limited flight slots.
            f.From = f.Planted; f.To = f.Want; f.T = 0f;
            inFlight++;
            // Step speed scales with how far behind the foot is, clamped to 1..2.5. A lag of twice
            // the reach gives speed 2, so the step lasts half of StepTime.
            f.Speed = Mathf.Clamp((f.Want - f.Planted).magnitude / Mathf.Max(0.01f, reach), 1f, 2.5f);
        }

        foreach (var f in _feet)
        {
            if (f.T < 1f)
            {
                // StepTime is floored at 0.02 so a zero setting cannot make the step instant or
                // divide by zero.
                f.T = Mathf.Min(1f, f.T + dt * f.Speed / Mathf.Max(0.02f, legs.StepTime));
                // Chase the ground the body is heading for while the foot is in the air
                f.To = Vector3.Lerp(f.To, f.Want, 0.5f);
                // The arc peaks at T = 0.5, reaching StepHeight times the body scale above the
                // straight line.
                f.Planted = Vector3.Lerp(f.From, f.To, f.T) + up * Mathf.Sin(f.T * Mathf.PI) * legs.StepHeight * scale;
                // Landing snaps to the end point, dropping any leftover arc, and plays the step
                // sound exactly once.
                if (f.T >= 1f) { f.Planted = f.To; StepSound?.Invoke(); }
            }
            // The target is written every frame, even for planted feet, so a planted foot holds
            // its world spot while the body moves on.
            f.Target.position = f.Planted;
        }
    }

    static readonly RaycastHit[] _legHits = new RaycastHit[8];

    void LateUpdate()
    {
        // The tail end of a death has the ragdoll driving the bones
        if (Ragdoll == null || !Ragdoll.Active)
        {
            // Feet and IK run only while no ragdoll is active. Follow bones below update either
            // way.
            StepFeet(Time.deltaTime);
            foreach (var c in _ik)
            {
                if (ArmsFree && c.Arm) continue;    // free arms are left to the animation
                if (c.Reach)
                {
                    // With almost no reach weight, reach chains are neither moved nor solved.
                    if (ReachWeight < 0.01f) continue;
                    // Pull the target from the tip toward the reach point by the reach weight
                    c.Target.position = Vector3.Lerp(c.Tip.position, ReachPoint, ReachWeight);
                }
                // The chains are solved in definition order, so a later chain sees bones moved by
                // earlier ones.
                SolveTwoBone(c);
            }
        }
        // Follow bones are carried along by their parent node — one matrix each
        foreach (var (child, parent, offset, off) in _follow)
        {
            // Destroyed transforms compare equal to null, so their entries are skipped.
            if (child == null || parent == null) continue;
            child.position = parent.position + parent.rotation * offset;
            child.rotation = parent.rotation * off;
        }
    }

    class Foot
    {
        public Transform Target, Home;
        public Vector3 Planted, From, To, Want;
        public float T = 1f, Speed = 1f;
        public bool Fresh = true;   // On the ground from the start — or back from an animation
    }

    struct IkChain { public Transform Root, Mid, Tip, Target, Hint; public Quaternion TipOffset; public bool Arm, Reach; }

    public string Pose { get; private set; }
    public static MonsterBody Build(MonsterDef def, Transform parent)
    {
        var go = new GameObject($"REPO {def.Name} (visual)");
        go.transform.SetParent(parent, false);
        var body = go.AddComponent<MonsterBody>();
        body.Def = def;

        var made = new List<Transform>();
        foreach (var nd in def.Nodes)
        {
            var o = new GameObject(nd.Name);
            var t = o.transform;
            // A parent index must point to an earlier node, or the lookup fails. A negative index
            // means the body root.
            t.SetParent(nd.Parent < 0 ? go.transform : made[nd.Parent], false);
            t.localPosition = nd.P; t.localRotation = nd.R; t.localScale = nd.S;
            o.SetActive(nd.Active);
            // Static mesh part; skinned parts are given their rig below
            if (nd.Mesh != null && nd.Bones == null)
            {
                o.AddComponent<MeshFilter>().sharedMesh = Plugin.Cache.GetMesh(nd.Mesh);
                var mr = o.AddComponent<MeshRenderer>();
                mr.sharedMaterials = nd.Mats.Select(Plugin.Cache.GetMaterial).ToArray();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            made.Add(t);
            body._restActive[t] = nd.Active;
            // When names repeat, the first node wins for slot and IK lookups. AllNamed still finds
            // every node with that name.
            if (!body._byName.ContainsKey(nd.Name)) body._byName[nd.Name] = t;
        }

        // Skinned parts, bound to the nodes made above
        for (var i = 0; i < made.Count; i++)
        {
            var nd = def.Nodes[i];
            if (nd.Mesh == null || nd.Bones == null) continue;
            var smr = made[i].gameObject.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Plugin.Cache.GetMesh(nd.Mesh);
            smr.bones = nd.Bones.Select(b => made[b]).ToArray();
            // The first bone listed serves as the root bone.
            smr.rootBone = made[nd.Bones[0]];
            smr.sharedMaterials = nd.Mats.Select(Plugin.Cache.GetMaterial).ToArray();
            // Bounds are recomputed from the moving bones, so the part is not culled as it leaves
            // its mesh bounds.
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        // IK chains
        var ikIndex = -1;
        foreach (var ik in def.Ik)
        {
            // The index counts every entry, skipped ones included, so IkExact and IkReach match
            // positions in def.Ik.
            ikIndex++;
            if (!body._byName.TryGetValue(ik.root, out var root) || !body._byName.TryGetValue(ik.mid, out var mid) ||
                !body._byName.TryGetValue(ik.tip, out var tip) || !body._byName.TryGetValue(ik.target, out var target)) continue;
            body._byName.TryGetValue(ik.hint ?? "", out var hint);
            // TipOffset keeps the tip's build-time rotation relative to the target. Exact chains
            // copy the target's rotation as-is.
            body._ik.Add(new IkChain { Root = root, Mid = mid, Tip = tip, Target = target, Hint = hint,
                TipOffset = def.IkExact.Contains(ikIndex) ? Quaternion.identity : Quaternion.Inverse(target.rotation) * tip.rotation,
                Arm = ik.root.ToLowerInvariant().Contains("arm"),
                Reach = def.IkReach.Contains(ikIndex) });
        }

        // Eyes
        if (def.Eyes != null && body._byName.TryGetValue((string)def.Eyes["bone"], out var eyeBone))
        {
            var d = def.Eyes; var col = WorldDef.Col(d["color"]);
            var eyeMat = new Material(Plugin.Cache.LitShader()) { name = "CWRM eye" };
            GameObject Eye()
            {
                var e = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(e.GetComponent<Collider>());
                e.name = "Eye";
                e.GetComponent<MeshRenderer>().sharedMaterial = eyeMat;
                return e;
            }
            // All eyes share the one emissive material
            eyeMat.SetColor("_BaseColor", col);
            eyeMat.EnableKeyword("_EMISSION");
            // Emission is the eye colour times the glow factor.
            eyeMat.SetColor("_EmissionColor", col * (float)d["glow"]);

            // Hand-placed eyes, local to the eye bone
            if (d["local"] is Newtonsoft.Json.Linq.JArray locs)
            {
                foreach (var p in locs)
                {
                    var e = Eye();
                    e.transform.SetParent(eyeBone, false);
                    e.transform.localPosition = new(
                        (float)p[0], (float)p[1], (float)p[2]);
                    e.transform.localScale = Vector3.one * (float)d["size"];
                }
            }
            else
            {
                // A pair placed in body space either side of the centre line,
                // then parented to the eye bone keeping their world placement
                var at = d["at"];
                // Both eyes sit on the centre line at the given height and depth. at[0] is the
                // half-spacing.
                var centre = body.transform.TransformPoint(new(0, (float)at[1], (float)at[2]));
                // The spacing is scaled by the body's world scale along its right axis.
                var across = body.transform.TransformVector(Vector3.right * (float)at[0]).magnitude * body.transform.right;
                foreach (var side in new[] { -1f, 1f })
                {
                    var e = Eye();
                    e.transform.position = centre + across * side;
                    e.transform.localScale = Vector3.one *
                        body.transform.TransformVector(Vector3.right * (float)d["size"]).magnitude;
                    // This keeps world placement, so the eye bone's own scale and rotation do not
                    // move the eye.
                    e.transform.SetParent(eyeBone, true);
                }
            }
        }

        // Feet: the IK target each foot drives and the home bone it steps from
        if (def.Legs != null)
        {
            foreach (var (target, home) in def.Legs.Feet)
            {
                if (!body._byName.TryGetValue(target, out var t) || !body._byName.TryGetValue(home, out var h)) continue;
                // Feet are planted on the first step, wherever the body has been placed by then
                body._feet.Add(new Foot { Target = t, Home = h });
            }
        }

        // Follow bones, each carried along by the node it names
        for (var i = 0; i < made.Count; i++)
        {
            var f = def.Nodes[i].Follow;
            if (f < 0 || f >= made.Count) continue;
            var leader = made[f];
            // Their offset from the leader, carried into the leader's frame —
            // the same relationship is kept every frame after
            body._follow.Add((made[i], leader,
                Quaternion.Inverse(leader.rotation) * (made[i].position - leader.position),
                Quaternion.Inverse(leader.rotation) * made[i].rotation));
        }
        // Scale the root nodes after the follow offsets are taken
        if (!Mathf.Approximately(def.Scale, 1f))
            for (var i = 0; i < made.Count; i++)
                if (def.Nodes[i].Parent < 0) made[i].localScale *= def.Scale;

        // Idle pose
        foreach (var (bone, axis, deg) in def.RestPose)
        {
            if (!body._byName.TryGetValue(bone, out var t)) continue;
            // Turn the bone about the axis given in the body's frame
            t.rotation = go.transform.rotation * Quaternion.AngleAxis(deg, axis) * Quaternion.Inverse(go.transform.rotation) * t.rotation;
        }

        foreach (var t in made)
        {
            // Rest values are taken after the rest pose and root scaling, so Swing, Offset and
            // ResetToRest all return here.
            body._rest[t] = t.localRotation;
            body._restPos[t] = t.localPosition;
            body._restInBody[t] = Quaternion.Inverse(go.transform.rotation) * t.rotation;
            // The mirroring a bone inherits from the signs of its parents' scales
            var m = Vector3.one;
            for (var p = t.parent; p != null && p != go.transform; p = p.parent)
                m = Vector3.Scale(m, new Vector3(Mathf.Sign(p.localScale.x), Mathf.Sign(p.localScale.y), Mathf.Sign(p.localScale.z)));
            body._mirror[t] = m;
        }
        body._nodes = made;
        body.Ragdoll = new Ragdoll(body);
        // These are all nodes named in any pose. SetPose shows or hides each of them.
        body._poseNodes = new HashSet<string>(def.Poses.Values.SelectMany(v => v));
        // A clipped monster is driven by its clips; SetPose is the fallback
        if (def.HasClips) body.Play(def.ClipFor("spawn", "idle"), fade: 0);
        else body.SetPose("idle");
        return body;
    }

    /// <summary>Two-bone IK: bend the chain so the tip reaches the target.</summary>
    static void SolveTwoBone(IkChain c)
    {
        var a = c.Root.position; var b = c.Mid.position; var d = c.Tip.position; var e = c.Target.position;
        var l1 = (b - a).magnitude; var l2 = (d - b).magnitude;
        if (l1 < 0.0001f || l2 < 0.0001f) return;
        // Keep the distance within what the chain can reach so the angle stays defined
        var dist = Mathf.Clamp((e - a).magnitude, Mathf.Abs(l1 - l2) + 0.0001f, l1 + l2 - 0.0001f);

        // 1. Rotate the mid bone so its angle at the joint matches what the lengths demand
        var curAngle = Vector3.Angle(a - b, d - b);
        var wantAngle = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - dist * dist) / (2 * l1 * l2), -1, 1)) * Mathf.Rad2Deg;
        var bendAxis = Vector3.Cross(a - b, d - b);
        if (bendAxis.sqrMagnitude < 1e-8f)  // Straight already — bend sideways using the hint
            bendAxis = c.Hint != null ? Vector3.Cross(a - b, c.Hint.position - b) : Vector3.Cross(a - b, Vector3.forward);
        if (bendAxis.sqrMagnitude > 1e-8f) c.Mid.rotation = Quaternion.AngleAxis(wantAngle - curAngle, bendAxis.normalized) * c.Mid.rotation;

        // 2. Aim the root at the target, then turn about that line so the joint
        //    sits toward the hint
        d = c.Tip.position;
        c.Root.rotation = Quaternion.FromToRotation(d - a, e - a) * c.Root.rotation;
        if (c.Hint != null)
        {
            var axis = (e - a).normalized;
            var from = Vector3.ProjectOnPlane(c.Mid.position - a, axis);
            var to = Vector3.ProjectOnPlane(c.Hint.position - a, axis);
            if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
                c.Root.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(from, to, axis), axis) * c.Root.rotation;
        }

        // 3. The foot goes where the target says
        c.Tip.rotation = c.Target.rotation * c.TipOffset;
    }

    ClipData? _cur, _prev;
    float _curT, _prevT;
    float _fade = 1f, _fadeLen = 0.2f, _speed = 1f;

    public ClipData? Current => _cur;
    public bool CurrentFinished => _cur != null && !_cur.Loop && _curT >= _cur.Length;
    public float CurrentPhase => _cur == null || _cur.Length <= 0 ? 0 : _curT / _cur.Length;

    /// <summary>Play a clip, cross-fading from whatever is playing. Nodes the old clip drove
    /// and the new one doesn't go back to their rest state at once.</summary>
    public void Play(ClipData clip, float fade = 0.2f, float speed = 1)
    {
        // Speed is set even when the same clip is asked for, so this changes playback speed
        // without restarting.
        _speed = speed;
        if (clip == null || clip == _cur) return;
        if (_cur != null)
        {
            // Nodes the old clip drove but the new one does not are reset to rest here. Otherwise
            // they would keep the old clip's last value.
            var next = new HashSet<int>(clip.Tracks.Select(t => t.Node));
            foreach (var tr in _cur.Tracks)
            {
                if (next.Contains(tr.Node)) continue;           // The new clip owns it
                var t = _nodes[tr.Node];
                if (tr.Kind == 'a')
                {
                    if (t.gameObject.activeSelf != _restActive[t]) t.gameObject.SetActive(_restActive[t]);
                }
                else { t.localRotation = _rest[t]; t.localPosition = _restPos[t]; }
            }
        }
        _prev = _cur; _prevT = _curT; _cur = clip; _curT = 0;
        // With no fade, _fade starts at 1 and the new clip shows at once. The length is floored at
        // 0.01 to keep the division in Tick finite.
        _fade = fade > 0 ? 0 : 1; _fadeLen = Mathf.Max(0.01f, fade);
    }

    /// <summary>Play a clip backwards from its end.</summary>
    public void PlayReverse(ClipData clip, float speed = 1)
    {
        if (clip == null) return;
        _prev = null; _fade = 1;           // No fade: the hold is already on the screen
        _cur = clip; _curT = clip.Length;
        // Negative speed runs time down to 0, where a non-looping clip clamps and holds.
        _speed = -Mathf.Abs(speed);
    }
    public Ragdoll Ragdoll { get; private set; }

    public void ResetToRest()
    {
        foreach (var t in _nodes) { t.localRotation = _rest[t]; t.localPosition = _restPos[t]; }
        _cur = null; _prev = null;
    }

    /// <summary>Advance the playing clip. Call before applying any extra effects.</summary>
    public void Tick(float dt)
    {
        // While the ragdoll is active, clip time stands still.
        if (Ragdoll != null && Ragdoll.Active) return;
        if (_cur == null) return;
        _curT = Advance(_cur, _curT, dt * _speed);
        if (_prev != null) _prevT = Advance(_prev, _prevT, dt * _speed);
        // For example, a fade of 0.2 at dt 0.05 completes in four frames.
        _fade = Mathf.Min(1, _fade + dt / _fadeLen);
        foreach (var tr in _cur.Tracks)
        {
            var t = _nodes[tr.Node];
            if (tr.Kind == 'a')
            {
                bool on = Sample(_cur, tr, _curT).x > 0.5f;
                if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
                continue;
            }
            var to = Sample(_cur, tr, _curT);
            // A blend happens only if the old clip has a track for the same node and kind. Without
            // one, the node jumps straight to the new value.
            var prev = _fade < 1 && _prev != null ? Find(_prev, tr.Node, tr.Kind) : null;
            // The old clip may have been cleared by an earlier frame, so the check above guards
            // this.
            var from = prev != null ? Sample(_prev!, prev, _prevT) : to;
            switch (tr.Kind)
            {
                case 'q': break;   // 'q' tracks are not applied
                case 'p': t.localPosition = Vector3.Lerp(from, to, _fade); break;
                case 's': t.localScale = Vector3.Lerp(from, to, _fade); break;
                case 'e': t.localRotation = Quaternion.Slerp(Quaternion.Euler(from), Quaternion.Euler(to), _fade); break;
                case 'r': t.localRotation = Quaternion.Slerp(new Quaternion(from.x, from.y, from.z, from.w).normalized,
                                                            new Quaternion(to.x, to.y, to.z, to.w).normalized, _fade); break;
            }
        }
        // Once the fade completes, the old clip stops advancing.
        if (_fade >= 1) _prev = null;

        // The overlay clip, laid over the top of the playing clip every frame
        if (_overlay != null)
        {
            // The overlay ignores _speed, runs forward at real time, and replaces values without
            // fading.
            _overlayT = Advance(_overlay, _overlayT, dt);
            foreach (var tr in _overlay.Tracks)
            {
                var t = _nodes[tr.Node];
                var v = Sample(_overlay, tr, _overlayT);
                switch (tr.Kind)
                {
                    case 'p': t.localPosition = v; break;
                    case 's': t.localScale = v; break;
                    case 'e': t.localRotation = Quaternion.Euler(v); break;
                    case 'r': t.localRotation = new Quaternion(v.x, v.y, v.z, v.w).normalized; break;
                }
            }
        }
    }

    public ClipData? Overlay => _overlay;
    /// <summary>Laid over the top of every clip, every frame, before the frame is drawn.</summary>
    public void SetOverlay(ClipData clip)
    {
        if (clip == _overlay) return;
        if (_overlay != null)
            foreach (var tr in _overlay.Tracks)
                if (tr.Kind != 'a') { var t = _nodes[tr.Node]; t.localRotation = _rest[t]; t.localPosition = _restPos[t]; }
        _overlay = clip; _overlayT = 0;
    }
    ClipData? _overlay;
    float _overlayT;

    static float Advance(ClipData c, float t, float dt)
    {
        t += dt;
        if (c.Loop)
        {
            // Looping time wraps both ways. With length 2, t = 2.5 becomes 0.5 and t = -0.5
            // becomes 1.5.
            if (t > c.Length) t %= c.Length;
            else if (t < 0) t = c.Length + t % c.Length;
        }
        else t = Mathf.Clamp(t, 0, c.Length);
        return t;
    }

    static ClipTrack? Find(ClipData c, int node, char kind)
    {
        foreach (var t in c.Tracks) if (t.Node == node && t.Kind == kind) return t;
        return null;
    }

    static Vector4 Sample(ClipData c, ClipTrack tr, float t)
    {
        // Fractional frame index, kept inside the clip. At 30 fps, t = 0.5 gives frame 15.0.
        float x = Mathf.Clamp(t * c.Fps, 0, c.Frames - 1);
        int f = (int)x; int f2 = Mathf.Min(f + 1, c.Frames - 1); float k = x - f;
        int w = tr.Width;
        var r = Vector4.zero;
        for (int i = 0; i < w; i++)
        {
            // Values are stored flat, Width floats per frame.
            float a = tr.Values[f * w + i], b = tr.Values[f2 * w + i];
            // Euler angles blend round the short way
            r[i] = tr.Kind == 'e' ? a + Mathf.DeltaAngle(a, b) * k : Mathf.Lerp(a, b, k);
        }
        return r;
    }

    public Transform? Slot(string slot)
        => Def.Rig.TryGetValue(slot, out var name) && _byName.TryGetValue(name, out var t) ? t : null;

    public void SetPose(string pose)
    {
        // A clipped monster is driven by its clips alone
        if (Def.HasClips) return;
        // Unknown poses fall back to "idle", which Def.Poses must contain.
        if (!Def.Poses.ContainsKey(pose)) pose = "idle";
        if (Pose == pose) return;
        Pose = pose;
        var shown = new HashSet<string>(Def.Poses[pose]);
        foreach (var name in _poseNodes)
            foreach (var t in AllNamed(name)) t.gameObject.SetActive(shown.Contains(name));
    }

    IEnumerable<Transform> AllNamed(string name) => GetComponentsInChildren<Transform>(true).Where(t => t.name == name);

    /// <summary>Swing about the slot's own local space around the stashed idle rotation. Good
    /// for limbs and the head — any rotation about an axis the rig already uses.</summary>
    public void Swing(string slot, Vector3 euler)
    {
        var t = Slot(slot);
        // The swing replaces the rotation rather than adding to it, always measured from rest.
        if (t != null) t.localRotation = _rest[t] * Quaternion.Euler(euler);
    }

    /// <summary>Swing about the BODY's axis rather than the slot's own. On a torso the
    /// two differ by the idle lean, and a forward bow would otherwise come out as
    /// forward-and-sideways.</summary>
    public void SwingBody(string slot, Vector3 axis, float degrees)
    {
        var t = Slot(slot); if (t == null) return;
        var m = _mirror[t];
        // Under mirrored handedness, the axis is flipped to match.
        if (m.x * m.y * m.z < 0) axis = -Vector3.Scale(axis, m);
        var local = _restInBody[t];
        // The body-space axis is carried into the bone's frame by conjugating with its rest
        // rotation in body space.
        t.localRotation = _rest[t] * (Quaternion.Inverse(local) * Quaternion.AngleAxis(degrees, axis) * local);
    }

    /// <summary>Move the whole body rather than a bone, relative to where it first stood.</summary>
    Vector3? _rootBase;
    public void RootOffset(Vector3 delta)
    {
        // The base is taken on first use and shared with RootRoll, so later calls never drift.
        _rootBase ??= transform.localPosition;
        transform.localPosition = _rootBase.Value + delta;
    }

    /// <summary>Tilt the whole body about a point in its own space.</summary>
    Quaternion? _rootRotBase;
    public void RootRoll(Quaternion rot, Vector3 pivot)
    {
        _rootBase ??= transform.localPosition;
        _rootRotBase ??= transform.localRotation;
        transform.localRotation = rot * _rootRotBase.Value;
        // Rotate about the pivot rather than the origin, then carry its position along
        transform.localPosition = _rootBase.Value + pivot - rot * pivot;
    }

    /// <summary>Posture-offset a node in its own space, on top of its rest position.</summary>
    public void Offset(string slot, Vector3 delta)
    {
        var t = Slot(slot);
        if (t != null) t.localPosition = _restPos[t] + delta;
    }

    /// <summary>Mirrored limb swing + counter-swinging arms — the normal "3D humanoid"
    /// look: step, knee bend, arm pump, a little bob. Call each frame.</summary>
    public void Walk(float phase, float amount, float stride = 30)
    {
        float swing = Mathf.Sin(phase) * stride * amount;
        var toward = Vector3.right;
        Swing("leg_l", toward * swing);
        Swing("leg_r", toward * -swing);
        // Each knee bends during its half of the cycle
        Swing("knee_l", new Vector3(Mathf.Max(0, -Mathf.Sin(phase)) * stride * 1.2f * amount, 0, 0));
        Swing("knee_r", new Vector3(Mathf.Max(0, Mathf.Sin(phase)) * stride * 1.2f * amount, 0, 0));
        Swing("arm_l", new Vector3(-swing * 0.6f, 0, 0));
        Swing("arm_r", new Vector3(swing * 0.6f, 0, 0));
        // The bob peaks twice per cycle at 0.04 times the amount, once per step.
        Offset("body", new Vector3(0, Mathf.Abs(Mathf.Cos(phase)) * 0.04f * amount, 0));
    }
}
