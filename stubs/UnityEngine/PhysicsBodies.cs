// Plain stand-in for the Unity engine (not the real thing): colliders, rigidbodies, collisions and joints.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic = 2, ContinuousSpeculative }

    /// <summary>A collision shape; queries and the simulation use its world box.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The shape's box in the object's own space (unscaled).</summary>
        internal virtual Bounds Local => default;

        /// <summary>The axis-aligned world box of the shape placed at a pose, scaled by the transform's lossy scale.</summary>
        internal Bounds BoxAt(Vector3 pos, Quaternion rot)
        {
            Bounds l = Local;
            Vector3 s = transform.lossyScale;
            return Physics.Box(pos + rot * Vector3.Scale(l.center, s), Physics.Abs(Vector3.Scale(l.extents, s)), rot);
        }

        public Bounds bounds => BoxAt(transform.position, transform.rotation);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds Local
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    /// <summary>Boxed by its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : default;
    }

    /// <summary>A body that Physics.Simulate moves when not kinematic; rotation is left alone.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Changes the velocity at once (a force counts over one fixed step).</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = mode == ForceMode.Force || mode == ForceMode.Impulse ? 1f / Mathf.Max(mass, 1e-6f) : 1f;
            float t = mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            linearVelocity += force * (m * t);
        }
    }

    /// <summary>What OnCollisionEnter receives: the other side and the relative velocity.</summary>
    public class Collision
    {
        internal Collision(Collider collider, Vector3 relativeVelocity)
        {
            this.collider = collider; this.relativeVelocity = relativeVelocity;
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
    }

    /// <summary>Joints only hold their values; bodies are not held together.</summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public bool enableProjection { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }
}
