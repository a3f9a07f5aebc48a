using UnityEngine;

namespace CWRepoMonsters
{
    /// A monster holding the local player. Only acts on the client that is being held,
    /// and only as long as the hold lasts: the ragdoll is pulled to the monster's hold slot.
    public class GiantHold : MonoBehaviour
    {
        private static int _monsterId = -1;
        private static float _until;

        public static void Apply(int actorNr, int monsterId, float seconds)
        {
            Player me = Player.localPlayer;
            // Only the held client acts. A later Apply replaces the earlier hold, and a monster id
            // below zero lets go.
            if (me == null || me.refs.view.OwnerActorNr != actorNr) return;
            _monsterId = monsterId;
            _until = Time.time + seconds;
            Log.Info(monsterId >= 0 ? $"Grabbed by monster #{monsterId}" : "Let go");
        }

        private void FixedUpdate()
        {
            if (_monsterId < 0) return;
            Player me = Player.localPlayer;
            // The hold ends on death, on timeout, or when the monster is gone; _monsterId is reset
            // so the check stops running.
            if (me == null || me.data.dead || Time.time > _until || MonsterNet.Instance == null
                || !MonsterNet.Instance.Monsters.TryGetValue(_monsterId, out Monster m) || m == null)
            {
                _monsterId = -1;
                return;
            }

            Transform hold = m.Body.Slot("hold");
            if (hold == null) return;

            // Keeps the player ragdolled for the length of the hold, so the rigs can be moved.
            me.refs.ragdoll.Fall(0.5f);
            Rigidbody waist = me.GetRig(BodypartType.Hip);
            if (waist == null) return;

            // The game's own way of moving a body.
            me.MoveAllRigsInDirection(hold.position - waist.position);
            foreach (Rigidbody r in me.refs.ragdoll.rigList)
            {
                if (r == null) continue;
                // Velocity is cleared after the move, so the body does not drift or pile up speed
                // away from the slot.
                r.linearVelocity = Vector3.zero;
                r.angularVelocity *= 0.5f;
            }
        }
    }
}
