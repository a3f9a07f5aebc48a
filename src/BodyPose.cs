using System.Collections.Generic;
using UnityEngine;

namespace CWRepoMonsters;

// Turns a set of pose joints into ragdoll kinematics for a CW player. Bone by bone: the rest
// rotation is turned so its +y runs from the bone's first joint to its second, and a bone
// without joints of its own rides its parent. Positions anchor at the pelvis.
public static class BodyPose
{
    // Joint indices into the pose array.
    public const int Pelvis = 0, Stomach = 1, Chest = 2, Neck = 3, Head = 4, HeadTop = 5, Nose = 6,
        BicepL = 7, ForearmL = 8, PalmL = 9, FingersL = 10,
        BicepR = 11, ForearmR = 12, PalmR = 13, FingersR = 14,
        ThighL = 15, KneeL = 16, AnkleL = 17, ToeL = 18,
        ThighR = 19, KneeR = 20, AnkleR = 21, ToeR = 22,
        BoardRoot = 23, BoardNose = 24, BoardTail = 25, Count = 26;

    // Rest transform per CW body part: its parent, offset and rest rotation, and the joints
    // {from, to} its bone runs between (-1 when it follows its parent).
    static readonly (BodypartType pid, BodypartType parent, Vector3 off, Quaternion rot, int from, int to)[] Rig =
    {
        (BodypartType.Torso, BodypartType.Hip, new Vector3(0f,0.4106f,0f), Quaternion.identity, -1, -1),
        (BodypartType.Head, BodypartType.Torso, new Vector3(0f,0.3017f,0f), Quaternion.identity, -1, -1),
        (BodypartType.Arm_L, BodypartType.Torso, new Vector3(-0.2110f,0.1387f,0f), new Quaternion(0f,0f,0.7387f,0.6741f), BicepL, ForearmL),
        (BodypartType.Elbow_L, BodypartType.Arm_L, new Vector3(0f,0.4229f,0f), new Quaternion(0.0875f,0.0964f,0.7344f,0.6661f), ForearmL, PalmL),
        (BodypartType.Hand_L, BodypartType.Elbow_L, new Vector3(0f,0.4151f,0f), new Quaternion(0.0875f,0.0964f,0.7344f,0.6661f), PalmL, FingersL),
        (BodypartType.Arm_R, BodypartType.Torso, new Vector3(0.2229f,0.1340f,0f), new Quaternion(0f,0f,-0.7359f,0.6770f), BicepR, ForearmR),
        (BodypartType.Elbow_R, BodypartType.Arm_R, new Vector3(0f,0.4166f,0f), new Quaternion(0.0847f,-0.0940f,-0.7370f,0.6639f), ForearmR, PalmR),
        (BodypartType.Hand_R, BodypartType.Elbow_R, new Vector3(0f,0.4123f,0f), new Quaternion(0.0847f,-0.0940f,-0.7370f,0.6639f), PalmR, FingersR),
        (BodypartType.Leg_L, BodypartType.Hip, new Vector3(-0.1375f,-0.0446f,0f), new Quaternion(0.7071f,0f,0.7071f,0f), ThighL, KneeL),
        (BodypartType.Knee_L, BodypartType.Leg_L, new Vector3(0f,0.4424f,0f), new Quaternion(0f,0f,1f,0f), KneeL, AnkleL),
        (BodypartType.Foot_L, BodypartType.Knee_L, new Vector3(0f,0.4716f,0f), new Quaternion(0.5f,0.5f,0.5f,0.5f), AnkleL, ToeL),
        (BodypartType.Leg_R, BodypartType.Hip, new Vector3(0.1340f,-0.0446f,0f), new Quaternion(0.7071f,0f,0.7071f,0f), ThighR, KneeR),
        (BodypartType.Knee_R, BodypartType.Leg_R, new Vector3(0f,0.4424f,0f), new Quaternion(0f,0f,1f,0f), KneeR, AnkleR),
        (BodypartType.Foot_R, BodypartType.Knee_R, new Vector3(0f,0.4716f,0f), new Quaternion(0.5f,0.5f,0.5f,0.5f), AnkleR, ToeR),
        (BodypartType.Surfboard, BodypartType.Hip, new Vector3(0f,0.1327f,-0.3622f), new Quaternion(-0.0286f,0f,0f,0.9996f), -1, -1),
    };

    /// <summary>
    /// Scratch maps reused on every call and cleared first; this needs Place to run on one thread
    /// and never re-enter.
    /// </summary>
    static readonly Dictionary<BodypartType, Quaternion> _rot = new();
    static readonly Dictionary<BodypartType, Vector3> _pos = new();

    // The pose joints are indexed by the constants above; root turns them and at places them.
    public static void Place(Player p, Vector3[] joints, Vector3 at, Quaternion root)
    {
        // Forward is right × up, so the frame's +x follows the right vector and its +y the up
        // vector; right and up must not be parallel.
        Quaternion Frame(Vector3 right, Vector3 upv) =>
            Quaternion.LookRotation(Vector3.Cross(right, upv).normalized, upv.normalized);

        p.refs.animator.enabled = false;                    // stop the animation before we overwrite the pose
        // Only the yaw of root reaches the player's own rotation override, so pitch and roll stay
        // in the bone rotations alone.
        p.data.rotationOvveride = Quaternion.Euler(0f, root.eulerAngles.y, 0f);
        p.data.rotationOvverideStr = 1f;

        var rot = _rot;
        var pos = _pos;
        rot.Clear(); pos.Clear();

        // The hip frame: right = thighR-thighL, up = stomach-pelvis.
        rot[BodypartType.Hip] = root * Frame(joints[ThighR] - joints[ThighL], joints[Stomach] - joints[Pelvis]);
        // Pose joints are local to the pelvis frame: turned by root, then moved to at.
        pos[BodypartType.Hip] = at + root * joints[Pelvis];
        foreach (var (pid, parent, off, rest, from, to) in Rig)
        {
            // Rotations are world rotations, and a parent's rotation must already be in rot. Rig
            // lists every parent before its children; putting a child first throws
            // KeyNotFoundException.
            Quaternion rr;
            if (pid == BodypartType.Torso)                  // the torso turns with the shoulders
                rr = root * Frame(joints[BicepR] - joints[BicepL], joints[Neck] - joints[Chest]);
            else if (pid == BodypartType.Head)              // face the pose's own way
            {
                Vector3 up = (joints[HeadTop] - joints[Head]).normalized;
                Vector3 facing = Vector3.ProjectOnPlane(joints[Nose] - joints[Head], up);
                // A nose on the up line gives no facing, so the head falls back to the torso's
                // rotation.
                rr = facing.sqrMagnitude > 1e-6f ? root * Quaternion.LookRotation(facing.normalized, up) : rot[parent];
            }
            else if (from >= 0)
            {
                // The rest rotation's +y is the bone's axis, and the shortest turn brings it onto
                // the joint vector. A degenerate joint pair keeps the rest pose, which is the whole
                // body's and not the parent's, so it is turned by root alone.
                Vector3 cur = rest * Vector3.up, want = joints[to] - joints[from];
                rr = want.sqrMagnitude <= 1e-8f ? root * rest
                    : root * (Quaternion.FromToRotation(cur, want.normalized) * rest);
            }
            else rr = rot[parent] * rest;                   // leaf bones just ride their parent
            rot[pid] = rr;
            // Each child sits at its rest offset in the parent's posed frame, which chains
            // positions down from the hip.
            pos[pid] = pos[parent] + rot[parent] * off;
        }

        // Body parts with no Rig row and no Hip entry have no pose and are left as they are.
        foreach (Bodypart part in p.refs.ragdoll.bodypartList)
        {
            if (part == null || part.rig == null || !pos.TryGetValue(part.bodypartType, out var wp)) continue;
            // Kinematic, so physics does not pull the parts off the pose before Release.
            part.rig.isKinematic = true;
            part.rig.transform.SetPositionAndRotation(wp, rot[part.bodypartType]);
            // The animation target is moved too, so the part is not dragged back toward the old
            // target.
            if (part.animationTarget != null) part.animationTarget.transform.SetPositionAndRotation(wp, rot[part.bodypartType]);
        }
    }

    public static void Release(Player p, Vector3 velocity)
    {
        if (p == null) return;
        // Release undoes Place: the animator comes back, the override strength goes to 0, and
        // every ragdoll body goes dynamic at one shared velocity.
        p.refs.animator.enabled = true;
        p.data.rotationOvverideStr = 0f;
        foreach (Rigidbody rb in p.refs.ragdoll.rigList)
            if (rb != null) { rb.isKinematic = false; rb.linearVelocity = velocity; }
    }
}
