using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CWRepoMonsters
{
    /// <summary>
    /// What monsters hear: the targets' own noise, and placed noises that are heard for
    /// a short while. A target is heard from the middle of the thing, not its feet.
    /// </summary>
    public static class Hearing
    {
        private const float EventLife = 0.6f;   // how long a placed noise is heard

        private struct Ev { public Vector3 Pos; public float Loud, Time; }
        private static readonly List<Ev> Events = new List<Ev>();

        /// A placed noise. Master client only - masters hear.
        public static void Emit(Vector3 pos, float loudness)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            Events.Add(new Ev { Pos = pos, Loud = loudness, Time = Time.time });
            // Holds at most 64 noises; the oldest goes first.
            if (Events.Count > 64) Events.RemoveAt(0);
        }

        public static IEnumerable<(Vector3 pos, float loud, Target target)> Sources(float since)
        {
            foreach (Target t in Target.All())
            {
                float n = t.Noise;
                if (n > 0f) yield return (t.Ground, n, t);
            }
            foreach (Ev e in Events)
                if (e.Time > since && Time.time - e.Time <= Mathf.Max(EventLife, 2f))
                    yield return (e.Pos, e.Loud, null);
        }

        public struct Heard
        {
            public Vector3 Pos;
            public float Perceived;
            public Target Target;   // null for a placed noise
        }

        public static Heard Loudest(Vector3 pos, float range)
        {
            Heard best = new Heard { Perceived = 0f };
            foreach (Target t in Target.All())
            {
                // From the middle of the thing, not its feet.
                float d = Vector3.Distance(pos, t.Center);
                if (d > range) continue;
                // Loudness falls off in a straight line: at half the range a noise of 1 is heard
                // as 0.5, and at the edge as 0.
                float p = t.Noise * (1f - d / range);
                // Reported at the target's ground point even though the distance is measured from
                // its middle.
                if (p > best.Perceived) best = new Heard { Pos = t.Ground, Perceived = p, Target = t };
            }
            // Runs backwards so that removing old noises does not skip any.
            for (int k = Events.Count - 1; k >= 0; k--)
            {
                Ev e = Events[k];
                if (Time.time - e.Time > EventLife) { Events.RemoveAt(k); continue; }
                float d = Vector3.Distance(pos, e.Pos);
                if (d > range) continue;
                float p = e.Loud * (1f - d / range);
                if (p > best.Perceived) best = new Heard { Pos = e.Pos, Perceived = p };
            }
            return best;
        }
    }

    /// <summary>
    /// Items hitting things hard make a noise: every PhysicsSound collision that is fast
    /// enough is emitted for the monsters to hear, and a monster it hit is told so.
    /// </summary>
    [HarmonyPatch(typeof(PhysicsSound), "OnCollisionEnter")]
    internal static class PhysicsSoundNoisePatch
    {
        private static void Prefix(PhysicsSound __instance, Collision collision, float ___counter)
        {
            // ___counter is the sound's own cooldown; below half a second, the hit is ignored.
            if (___counter < 0.5f) return;
            float sqrSpeed = collision.relativeVelocity.sqrMagnitude;
            // The squared speed must be 25 or more, which means at least 5 m/s.
            if (sqrSpeed < 25f) return;                   // the gentle ones do not wake anyone
            if (collision.collider.GetComponentInParent<Player>() != null) return;
            Monster hit = collision.collider.GetComponentInParent<Monster>();
            if (hit != null) hit.OnHitByItem();
            // At 12 m/s the loudness is 1. It is clamped to 0.35–1.2, so 5 m/s gives about 0.42.
            float loud = Mathf.Clamp(Mathf.Sqrt(sqrSpeed) / 12f, 0.35f, 1.2f);
            Hearing.Emit(__instance.transform.position, loud);
        }
    }
}
