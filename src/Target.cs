using System.Collections.Generic;
using UnityEngine;

namespace CWRepoMonsters
{
    // Unified player-or-dummy view so the AI doesn't care which it's hunting.
    public sealed class Target
    {
        public readonly Player Player;
        public readonly TestDummy Dummy;

        private Target(Player p, TestDummy d) { Player = p; Dummy = d; }
        /// <summary>
        /// Identity for dictionaries such as the web touch cooldown. It is the Player if present,
        /// otherwise the dummy.
        /// </summary>
        public object Key => (object)Player ?? Dummy;
        public bool Valid => Player != null ? !Player.data.dead : (Dummy != null && !Dummy.Dead);
        public Vector3 Center => Player != null ? Player.Center() : Dummy.transform.position + Vector3.up * 1f;
        public Vector3 Head => Player != null ? Player.HeadPosition() : Dummy.transform.position + Vector3.up * 1.6f;
        public Vector3 Ground => Player != null ? Player.CenterGroundPos() : Dummy.transform.position;
        public string Name => Player != null ? Player.name : Dummy.name;
        /// <summary>
        /// Dummies map to negative ids (-1000 minus NetId), so they cannot collide with real actor
        /// numbers; a player or dummy that is gone is -1.
        /// </summary>
        public int ActorId => Player != null ? Player.refs.view.OwnerActorNr : Dummy != null ? -1000 - Dummy.NetId : -1;
        public bool Crouching => Player != null && Player.data.isCrouching;
        // Moving: torso faster than a slow step.
        public bool Moving
        {
            get
            {
                if (Player == null) return Dummy.Moving;
                // If reading the rig throws, the target counts as still rather than failing the
                // AI.
                try { return Player.GetRig(BodypartType.Torso).linearVelocity.magnitude > 0.6f; } catch { return false; }
            }
        }

        // SOUND the target is making right now, in arbitrary units that are
        // only ever compared against each other: crouching is silent, everything
        // else is mic volume, being airborne, sprinting and velocity added up together.
        public float Noise
        {
            get
            {
                if (Player == null)
                    return Dummy.Moving ? 0.35f : 0f;
                Player.PlayerData data = Player.data;
                if (data.isCrouching) return 0f; // crouching is the same as being mute
                float speed = 0f;
                try { speed = Player.GetRig(BodypartType.Torso).linearVelocity.magnitude; } catch { }
                // Mic volume is weighted 3× here. For example, a sprinting, airborne player at mic
                // 0.5 scores 1.5 + 1 + 0.6 = 3.1, plus 0.35 when moving faster than 1 m/s.
                return data.microphoneValue * 3f
                     + (data.isSprinting ? 1f : 0f)
                     + (data.sinceGrounded > 0.3f ? 0.6f : 0f)
                     + (speed > 1f ? 0.35f : 0f);
            }
        }

        public void Hit(float damage, Vector3 force, float ragdoll = 0f)
        {
            if (Player != null)
                Player.CallTakeDamageAndAddForceAndFall(damage, force, ragdoll);
            else
                Dummy.MasterHit(damage, force, ragdoll);
        }

        /// <summary>
        /// Builds a fresh list of live targets on every call, with players first and then dummies.
        /// </summary>
        public static List<Target> All()
        {
            var list = new List<Target>();
            if (PlayerHandler.instance != null)
                foreach (Player p in PlayerHandler.instance.playersAlive)
                    if (p != null && !p.data.dead) list.Add(new Target(p, null));
            foreach (TestDummy d in TestDummy.All)
                if (d != null && !d.Dead) list.Add(new Target(null, d));
            return list;
        }
    }
}
