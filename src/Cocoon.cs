using System;
using System.Collections.Generic;
using UnityEngine;

namespace CWRepoMonsters
{
    // A silk cocoon wrapped around a caught player. It is simulated on the master client and
    // follows network poses elsewhere. It hides the player's body until they are alive again
    // and can be filmed as content.
    public class Cocoon : MonoBehaviour
    {
        public static readonly List<Cocoon> All = new();
        public int Id;
        public int MonsterIndex;
        private Player _player;
        private Rigidbody _rb;
        // Remote clients see it as a kinematic marionette: placed by net updates, never simulated
        private Vector3 _netPos;
        private Quaternion _netRot;
        private readonly List<Renderer> _hidden = new();

        // True while the simulated body is still sliding or rolling
        public bool Moving => _rb != null && !_rb.isKinematic
            && (_rb.linearVelocity.sqrMagnitude > 0.0004f || _rb.angularVelocity.sqrMagnitude > 0.0004f);

        public void ApplyNet(Vector3 pos, Quaternion rot)
        {
            _netPos = pos;
            _netRot = rot;
        }

        public static Cocoon Create(int id, int monsterIndex, Vector3 pos, float yaw, int playerViewId)
        {
            GameObject root = new GameObject($"Cocoon #{id}");
            root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            Cocoon c = root.AddComponent<Cocoon>();
            c.Id = id;
            c.MonsterIndex = monsterIndex;
            // An out-of-range monster index yields no definition, and the material lookup then
            // gets a null name.
            MonsterDef def = monsterIndex >= 0 && monsterIndex < Plugin.Cache.Monsters.Count
                ? Plugin.Cache.Monsters[monsterIndex] : null;
            string matName = null;
            def?.ExtraMats.TryGetValue("cocoon", out matName);
            Material cocoonMat = Plugin.Cache.GetMaterial(matName);
            // Seeded by the cocoon id, so every client builds the same lumpy shape.
            System.Random rnd = new System.Random(id);
            float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // End-on view is X: a plump line of thick lobes pinched in between; the tall
            // side view is then a tapered dumbbell, like the real pupa.
            Transform bundle = new GameObject("Bundle").transform;
            bundle.SetParent(root.transform, false);
            // Lobes shrink from one end to the other and every piece overlaps its neighbours,
            // so it reads as one twisted cocoon, not dangling balls.
            (float localX, float size)[] lobes =
            {
                (-0.78f, 0.36f), (-0.50f, 0.46f), (-0.18f, 0.50f), ( 0.12f, 0.46f),
                ( 0.40f, 0.40f), ( 0.66f, 0.34f), ( 0.86f, 0.26f),
            };
            foreach (var lb in lobes)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The primitive colliders are removed. Only the root capsule collides.
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(bundle, false);
                go.transform.localPosition = new Vector3(lb.localX, R(-0.03f, 0.03f), R(-0.03f, 0.03f));
                go.transform.localRotation = Quaternion.Euler(R(0, 360), R(-20, 20), R(-20, 20));
                go.transform.localScale = new Vector3(
                    lb.size * R(0.85f, 1.15f), lb.size * R(0.80f, 1.00f), lb.size * R(0.85f, 1.05f));
                go.GetComponent<MeshRenderer>().sharedMaterial = cocoonMat;
            }
            // Wrapping cords winding the length: thin rings the player is tied into
            for (int i = 0; i < 5; i++)
            {
                GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(ring.GetComponent<Collider>());
                ring.transform.SetParent(bundle, false);
                ring.transform.localPosition = new Vector3(R(-0.7f, 0.7f), 0, 0);
                // tilted cord windings: never parallel to the face toward the viewer
                ring.transform.localRotation = Quaternion.Euler(R(-25f, 25f), 0, 90 + R(-30f, 30f));
                // Y scale of 0.012 flattens the cylinder into a thin hoop of 0.5 diameter.
                ring.transform.localScale = new Vector3(0.50f, 0.012f, 0.50f);
                ring.GetComponent<MeshRenderer>().sharedMaterial = cocoonMat;
            }
            // Body collider so the cocoon can be bumped and rolled
            CapsuleCollider col = root.AddComponent<CapsuleCollider>();
            // A capsule 1.95 long with a radius of 0.24 roughly spans the lobes from -0.78 to 0.86
            // plus their radii.
            col.direction = 0; // along local X, the cocoon's length
            col.height = 1.95f;
            col.radius = 0.24f;
            c._rb = root.AddComponent<Rigidbody>();
            c._rb.mass = 35f;
            c._rb.linearDamping = 0.4f;
            c._rb.angularDamping = 0.6f;
            c._rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Only the master client simulates. Everyone else stays kinematic and is driven by
            // ApplyNet through Update.
            c._rb.isKinematic = !Photon.Pun.PhotonNetwork.IsMasterClient;
            // The net pose starts at the spawn pose, so remote copies don't slide toward the
            // origin before the first update.
            c._netPos = pos;
            c._netRot = root.transform.rotation;
            // Filmable as content
            root.AddComponent<CocoonContentProvider>().Cocoon = c;
            // A negative view id means no player is attached, so nothing is hidden.
            if (playerViewId >= 0)
            {
                Photon.Pun.PhotonView pv = Photon.Pun.PhotonView.Find(playerViewId);
                c._player = pv != null ? pv.GetComponent<Player>() : null;
                c.HideBody();
            }
            All.Add(c);
            return c;
        }

        // Hide the wrapped player's visible renderers, remembering them to restore later.
        private void HideBody()
        {
            if (_player == null) return;
            foreach (Renderer r in _player.GetComponentsInChildren<Renderer>())
            {
                // Already-disabled renderers are skipped, so restoring never turns on something
                // that was off before.
                if (!r.enabled) continue;
                r.enabled = false;
                _hidden.Add(r);
            }
        }

        // Non-master clients ease toward the received network pose
        private void Update()
        {
            if (_rb != null && _rb.isKinematic)
            {
                // Frame-rate independent easing: about 18% of the remaining gap per frame at 60
                // fps.
                float t = 1f - Mathf.Exp(-12f * Time.deltaTime);
                transform.SetPositionAndRotation(Vector3.Lerp(transform.position, _netPos, t),
                    Quaternion.Slerp(transform.rotation, _netRot, t));
            }
            // Once the player is alive again, bring their body back immediately
            if (_player != null && !_player.data.dead)
            {
                foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
                _hidden.Clear();
                // Clearing _player stops this check from running again. OnDestroy then has nothing
                // left to restore.
                _player = null;
            }
        }

        private void OnDestroy()
        {
            // Cocoon gone: give the player's body back
            foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
            All.Remove(this);
        }

        public static void ClearAll()
        {
            for (int i = All.Count - 1; i >= 0; i--) if (All[i] != null) Destroy(All[i].gameObject);
            All.Clear();
        }
    }

    public class CocoonContentProvider : ContentProvider
    {
        public Cocoon Cocoon;

        public override void GetContent(List<ContentEventFrame> contentEvents, float seenAmount, Camera camera, float time)
        {
            if (Cocoon == null) return;
            // Errors are logged so one bad frame does not break content collection.
            try
            {
                contentEvents.Add(new ContentEventFrame(new CocoonContentEvent
                {
                    MonsterIndex = Cocoon.MonsterIndex,
                    CocoonId = Cocoon.Id,
                }, seenAmount, time));
            }
            catch (Exception ex) { Log.Warn("cocoon content: " + ex.Message); }
        }
    }

    // Content ids 2700 + monster index, one per monster kind
    public class CocoonContentEvent : ContentEvent
    {
        public const ushort BaseId = 2700;
        public int MonsterIndex;
        public int CocoonId;

        /// <summary>
        /// Reserves 64 ids. A monster index of 64 or more would produce an id this check does not
        /// claim.
        /// </summary>
        public static bool Owns(ushort id) => id >= BaseId && id < BaseId + 64;

        private MonsterDef Def => MonsterIndex >= 0 && MonsterIndex < Plugin.Cache.Monsters.Count
            ? Plugin.Cache.Monsters[MonsterIndex] : null;

        public override float GetContentValue() => Def?.CocoonValue ?? 150f;
        /// <summary>
        /// The id depends on MonsterIndex, which Serialize does not write. Only CocoonId travels
        /// with the event.
        /// </summary>
        public override ushort GetID() => (ushort)(BaseId + MonsterIndex);
        public override string GetName() => "Cocoon";
        /// <summary>
        /// Unique per cocoon, so the same cocoon filmed twice counts as one piece of content.
        /// </summary>
        public override int GetUniqueID() => 27000000 + CocoonId;

        public override string[] GetAllComments()
        {
            string[] src = Def != null && Def.CocoonComments.Length > 0
                ? Def.CocoonComments : new[] { "is that a person??" };
            string[] all = new string[src.Length];
            // Every comment string is tagged with a "CWRM:" prefix.
            for (int i = 0; i < src.Length; i++) all[i] = "CWRM:" + src[i];
            return all;
        }

        public override Comment GenerateComment()
        {
            string[] all = GetAllComments();
            return new Comment(all[UnityEngine.Random.Range(0, all.Length)]);
        }

        public override void Serialize(Zorro.Core.Serizalization.BinarySerializer serializer) => serializer.WriteInt(CocoonId);
        public override void Deserialize(Zorro.Core.Serizalization.BinaryDeserializer deserializer) => CocoonId = deserializer.ReadInt();
    }
}
