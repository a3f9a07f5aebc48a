/*
 * Turns a MonsterBody into physics in one of two ways. Enter gives each named node a rigidbody and
 * a box collider and joints it to its nearest ancestor that also got one; EnterRigid makes the
 * whole body a single capsule rigidbody that reports impacts and is pushed down slopes. Both
 * detach the body from its parent while keeping its world pose, save its local pose and record
 * every component they add in _added. Exit destroys those components, puts the body back under its
 * old parent and calls ResetToRest. The Active flag lets only one mode run until Exit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CWRepoMonsters
{
    public class Ragdoll
    {
        readonly MonsterBody _body;
        /// <summary>
        /// The first part with no jointed ancestor in Enter, or the capsule body in EnterRigid;
        /// OnFlatGround probes the ground from it.
        /// </summary>
        public Rigidbody Pelvis { get; private set; }
        public bool Active { get; private set; }

        public Ragdoll(MonsterBody body) { _body = body; }

        Transform _oldParent;
        Vector3 _savedPos; Quaternion _savedRot;
        readonly List<Transform> _parts = new List<Transform>();
        readonly List<Component> _added = new List<Component>();
        /// <summary>
        /// Nodes are looked up by name among all descendants, inactive ones included, and the first
        /// match is taken. Unknown names are skipped, and if none match, Active is reset and
        /// nothing is changed.
        /// </summary>
        public void Enter(IEnumerable<string> nodeNames, Vector3 velocity)
        {
            if (Active) return;
            Active = true;
            var all = _body.GetComponentsInChildren<Transform>(true);
            _parts.Clear();
            foreach (var n in nodeNames)
            {
                var t = all.FirstOrDefault(x => x.name == n);
                if (t != null) _parts.Add(t);
            }
            if (_parts.Count == 0) { Active = false; return; }
            _oldParent = _body.transform.parent;
            _savedPos = _body.transform.localPosition;
            _savedRot = _body.transform.localRotation;
            // Passing true keeps the world pose, so the body does not jump when it is detached.
            _body.transform.SetParent(null, true);
            var colliders = new List<Collider>();
            var part2rb = new Dictionary<Transform, Rigidbody>();
            // Ancestor only sees parts handled earlier in this loop, so a parent must come before
            // its child in nodeNames. A child listed first gets no joint and may become Pelvis.
            foreach (var part in _parts)
            {
                var rb = part.gameObject.AddComponent<Rigidbody>();
                rb.mass = 4f; rb.linearDamping = 0.05f; rb.angularDamping = 0.3f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // Every part starts with the same velocity, so the body moves off as one before
                // the joints act.
                rb.linearVelocity = velocity;
                _added.Add(rb);
                part2rb[part] = rb;
                var box = part.gameObject.AddComponent<BoxCollider>();
                FitBox(part, box);
                _added.Add(box);
                colliders.Add(box);
                var parentRb = Ancestor(part, part2rb);
                if (parentRb != null)
                {
                    var j = part.gameObject.AddComponent<CharacterJoint>();
                    j.connectedBody = parentRb;
                    j.anchor = Vector3.zero;
                    j.enableProjection = true;
                    // Allows 40 degrees of twist each way and swing limits of 60 and 45 degrees.
                    j.lowTwistLimit = new SoftJointLimit { limit = -40 };
                    j.highTwistLimit = new SoftJointLimit { limit = 40 };
                    j.swing1Limit = new SoftJointLimit { limit = 60 };
                    j.swing2Limit = new SoftJointLimit { limit = 45 };
                    _added.Add(j);
                }
                else if (Pelvis == null) Pelvis = rb;
            }
            // Each pair of this ragdoll's boxes ignores the other so that overlapping boxes don't
            // push apart; 5 parts make 10 pairs.
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                    Physics.IgnoreCollision(colliders[i], colliders[j]);
        }

        // Rigid death: the whole body becomes one dynamic capsule and falls.
        public void EnterRigid(Vector3 dir, float speed, float spin, System.Action<float> onImpact)
        {
            if (Active) return;
            Active = true;
            _oldParent = _body.transform.parent;
            _savedPos = _body.transform.localPosition;
            _savedRot = _body.transform.localRotation;
            _body.transform.SetParent(null, true);
            var col = _body.gameObject.AddComponent<CapsuleCollider>();
            // Direction 1 lays the capsule along the body's local Y axis.
            col.direction = 1;
            col.height = _body.Def.Height;
            col.radius = _body.Def.Radius;
            // Centers the capsule half its height above the old parent's origin (the body's own
            // without a parent), in the body's own space, so it sits on the ground.
            col.center = _body.transform.InverseTransformPoint((_oldParent != null ? _oldParent : _body.transform).TransformPoint(Vector3.up * _body.Def.Height * 0.5f));
            _added.Add(col);
            var rb = _body.gameObject.AddComponent<Rigidbody>();
            rb.mass = 30f; rb.linearDamping = 0.1f; rb.angularDamping = 0.2f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Puts the centre of mass at the capsule's centre rather than at the body's origin.
            rb.centerOfMass = col.center;
            // The direction is flattened to the ground plane. If dir is vertical or zero,
            // normalized gives zero, so the body only drops at 0.5 and spins by the random part
            // alone.
            dir = new Vector3(dir.x, 0, dir.z).normalized;
            // A horizontal axis at right angles to dir, so the main spin tumbles the body over
            // along its line of travel.
            var axis = Vector3.Cross(Vector3.up, dir);
            rb.linearVelocity = dir * speed + Vector3.down * 0.5f;
            // Adds a random wobble of up to 35% of the spin on top of the main axis.
            rb.angularVelocity = axis * spin + UnityEngine.Random.insideUnitSphere * spin * 0.35f;
            _added.Add(rb);
            // Reports the relative speed of every collision to onImpact.
            var relay = _body.gameObject.AddComponent<ImpactRelay>();
            relay.OnImpact = onImpact;
            _added.Add(relay);
            _added.Add(_body.gameObject.AddComponent<RollDownhill>());
            Pelvis = rb;
        }

        /// <summary>
        /// True when there is no Pelvis, no ground within 2.5 units below, or a normal with y above
        /// 0.97, which means a slope under about 14 degrees.
        /// </summary>
        public bool OnFlatGround()
        {
            if (Pelvis == null) return true;
            Vector3 normal;
            return !RollDownhill.GroundBelow(Pelvis.worldCenterOfMass, out normal) || normal.y > 0.97f;
        }

        public void Exit()
        {
            if (!Active) return;
            Active = false;
            // Destroys components in the reverse order they were added, so each part's joint goes
            // before its collider and rigidbody.
            for (int i = _added.Count - 1; i >= 0; i--)
                if (_added[i] != null)
                {
                    if (_added[i] is Transform t) Object.Destroy(t.gameObject);
                    else Object.Destroy(_added[i]);
                }
            _added.Clear();
            Pelvis = null;
            // Without an old parent the body stays where it ended up, and ResetToRest still runs.
            if (_oldParent != null)
            {
                _body.transform.SetParent(_oldParent, false);
                _body.transform.localPosition = _savedPos;
                _body.transform.localRotation = _savedRot;
            }
            _body.ResetToRest();
        }

        /// <summary>
        /// Walks up through non-part nodes to the nearest ancestor that got a rigidbody, or returns
        /// null.
        /// </summary>
        static Rigidbody Ancestor(Transform t, Dictionary<Transform, Rigidbody> rbs)
        {
            for (var p = t.parent; p != null; p = p.parent)
                if (rbs.TryGetValue(p, out var rb)) return rb;
            return null;
        }
        // Collider from the mesh bounds where the node has geometry; otherwise a small box.
        void FitBox(Transform part, BoxCollider box)
        {
            Bounds b = default;
            bool any = false;
            foreach (var mr in part.GetComponentsInChildren<MeshRenderer>())
            {
                var t = mr.transform;
                while (t != part && !_parts.Contains(t)) t = t.parent;
                if (t != part) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i choose the signs of x, y and z, so the eight values cover
                // every corner; for example, i = 5 gives (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var local = part.InverseTransformPoint(mr.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(local, Vector3.zero); any = true; }
                    else b.Encapsulate(local);
                }
            }
            // A node with no geometry of its own gets a 0.25 cube centred 0.1 above its origin.
            if (!any) b = new Bounds(Vector3.up * 0.1f, Vector3.one * 0.25f);
            box.center = b.center;
            box.size = Vector3.Max(b.size, Vector3.one * 0.08f);
        }

        // Pushes the body down slopes along gravity.
        public class RollDownhill : MonoBehaviour
        {
            Rigidbody _rb;
            void Awake() => _rb = GetComponent<Rigidbody>();
            void FixedUpdate()
            {
                // Does nothing without a rigidbody, without ground below, or on near-flat ground,
                // using the same 0.97 threshold as OnFlatGround.
                if (_rb == null || !GroundBelow(_rb.worldCenterOfMass, out var normal) || normal.y > 0.97f) return;
                var along = Vector3.ProjectOnPlane(Physics.gravity, normal);
                // Applies 60% of gravity's component along the slope; on a 30 degree slope with
                // 9.81 gravity that is 9.81 × 0.5 × 0.6, about 2.94 per second squared.
                _rb.AddForce(along * 0.6f, ForceMode.Acceleration);
            }
            static public bool GroundBelow(Vector3 from, out Vector3 normal)
            {
                normal = Vector3.up;
                // RaycastAll returns hits in no set order, so the loop below keeps the nearest one
                // that counts.
                var hits = Physics.RaycastAll(from, Vector3.down, 2.5f, LayerMask.GetMask("Terrain", "Prop", "Default"), QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                bool found = false;
                foreach (var h in hits)
                {
                    // Hits on any monster body, this one included, or on a player are skipped, so
                    // neither counts as ground.
                    if (h.collider.GetComponentInParent<MonsterBody>() != null) continue;
                    if (h.collider.GetComponentInParent<Player>() != null) continue;
                    if (h.distance < best) { best = h.distance; normal = h.normal; found = true; }
                }
                return found;
            }
        }

        public class ImpactRelay : MonoBehaviour
        {
            public System.Action<float> OnImpact;
            void OnCollisionEnter(Collision c)
            {
                OnImpact?.Invoke(c.relativeVelocity.magnitude);
            }
        }
    }
}
