using System;
using System.Collections.Generic;
using UnityEngine;

namespace CWRepoMonsters
{
    // Web geometry: three silk sheets crossing at the centre. Each sheet is either a cached mesh
    // stretched to the web's span or a generated orb web of spokes, sagging capture rungs and
    // frame strands, drawn from both sides.
    public class SpiderWeb : MonoBehaviour
    {
        public static readonly List<SpiderWeb> All = new();
        public int Id;
        public int OwnerId;
        public float Width;
        public float Height;

        /// <summary>
        /// Sheet yaws in degrees about local Y. Contains tests the same angles, so changing one set
        /// without the other makes the hit test disagree with what is drawn.
        /// </summary>
        private static readonly float[] Sheets = { 0f, 60f, -60f };
        /// <summary>
        /// Keyed by whatever object the caller passes. The value is the time before which a repeat
        /// touch by that object is ignored.
        /// </summary>
        private readonly Dictionary<object, float> _touched = new();
        private AudioSource _audio;
        private static Material _mat;

        // Inside any sheet's slab: within Width/2 along the sheet and 0.45 either side of it,
        // from just below the base up to Height.
        public bool Contains(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            if (l.y < -0.3f || l.y > Height) return false;
            foreach (float a in Sheets)
            {
                // Rotating by the negative sheet angle brings the point into that sheet's own
                // frame, where x runs along the silk and z is its thickness.
                Vector3 v = Quaternion.Euler(0, -a, 0) * l;
                if (Mathf.Abs(v.x) < Width / 2f && Mathf.Abs(v.z) < 0.45f) return true;
            }
            return false;
        }

        public bool Touch(object who)
        {
            // Cooldown per toucher: a second touch within 2 seconds returns false, so one
            // walk-through counts once. Entries are never removed, so the dictionary grows by one
            // per distinct toucher.
            if (_touched.TryGetValue(who, out float t) && Time.time < t) return false;
            _touched[who] = Time.time + 2f;
            return true;
        }

        public static SpiderWeb Create(int id, int ownerId, Vector3 pos, float yaw, float width, float height)
        {
            GameObject go = new GameObject($"Spider web #{id}");
            go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            SpiderWeb web = go.AddComponent<SpiderWeb>();
            web.Id = id;
            web.OwnerId = ownerId;
            web.Width = width;
            web.Height = height;
            string meshName = null;
            // The first monster definition that lists a "web" mesh wins. If none does, meshName
            // stays null and every sheet is generated instead.
            foreach (MonsterDef def in Plugin.Cache.Monsters)
                if (def.ExtraMeshes.TryGetValue("web", out meshName)) break;
            for (int i = 0; i < Sheets.Length; i++)
            {
                Transform parent = new GameObject("Silk " + i).transform;
                parent.SetParent(go.transform, false);
                parent.localRotation = Quaternion.Euler(0, Sheets[i], 0);
                // The two crossing sheets are 85% as wide as the main one, so they sit inside its
                // span.
                float scale = i == 0 ? 1f : 0.85f;
                if (meshName != null)
                {
                    // the cached sheet mesh is unit-sized: stretch it to the silk span, mirror the last
                    parent.localScale = new Vector3(width * scale, height * (i == 0 ? 1f : 0.92f), i == 2 ? -1f : 1f);
                    parent.gameObject.AddComponent<MeshFilter>().sharedMesh = Plugin.Cache.GetMesh(meshName);
                }
                else parent.gameObject.AddComponent<MeshFilter>().sharedMesh = WebMesh(width * scale, height, id + i);
                MeshRenderer r = parent.gameObject.AddComponent<MeshRenderer>();
                r.sharedMaterial = WebMaterial();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            web._audio = go.AddComponent<AudioSource>();
            web._audio.spatialBlend = 1f;
            web._audio.rolloffMode = AudioRolloffMode.Linear;
            web._audio.minDistance = 2f;
            web._audio.maxDistance = 30f;
            web._audio.playOnAwake = false;
            // Registered only after it is fully built. OnDestroy removes it again.
            All.Add(web);
            return web;
        }

        private static Material WebMaterial()
        {
            // One material is shared by every web and created on first use.
            if (_mat != null) return _mat;
            Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
            _mat = new Material(urp != null ? urp : Plugin.Cache.LitShader()) { name = "CWRM web" };
            // Near-white, drawn from both sides; emission stands in when the unlit shader is missing
            Color c = new Color(0.92f, 0.92f, 0.88f, 1f);
            _mat.SetColor("_BaseColor", c);
            // A _Cull of 0 turns off back-face culling, so the silk shows from both sides.
            _mat.SetFloat("_Cull", 0f);
            if (urp == null) { _mat.EnableKeyword("_EMISSION"); _mat.SetColor("_EmissionColor", c); }
            return _mat;
        }

        // One mesh per sheet: radial spokes crossed by rings of sagging capture rungs, plus the
        // frame. Strands are thin flat quads in the sheet plane.
        private static Mesh WebMesh(float width, float height, int seed)
        {
            System.Random rnd = new System.Random(seed);
            var verts = new List<Vector3>();
            var tris = new List<int>();
            float R() => (float)rnd.NextDouble();
            void Strand(Vector3 a, Vector3 b, float w)
            {
                Vector3 dir = b - a;
                // Skips zero-length strands, which would otherwise normalise a zero vector.
                if (dir.sqrMagnitude < 1e-6f) return;
                // Flat quad wound both ways so it shows from either side
                Vector3 side = Vector3.Cross(dir.normalized, Vector3.forward) * w * 0.5f;
                int i = verts.Count;
                verts.Add(a - side); verts.Add(a + side); verts.Add(b - side); verts.Add(b + side);
                tris.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
                // The same quad again with reversed winding, so it renders even without the
                // zero-cull setting.
                tris.AddRange(new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 });
            }
            // Spokes run from a slightly off-centre hub out to the panel's edge
            // (a side, the top or the floor).
            float hw = width / 2f;
            // Hub sits within ±10% of the width from centre and at 50–65% of the height, for
            // example a 2 m wide, 3 m tall web puts it between 1.5 m and 1.95 m up.
            Vector3 hub = new Vector3((R() - 0.5f) * width * 0.2f, height * (0.5f + R() * 0.15f), 0f);
            int spokeN = 11;
            Vector3[] rimPts = new Vector3[spokeN];
            for (int i = 0; i < spokeN; i++)
            {
                // Even spacing around the circle with up to 0.4 of a step of random jitter, so
                // spokes stay in order and never cross.
                float angle = (i + R() * 0.4f) / spokeN * Mathf.PI * 2f;
                Vector3 d = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
                // Ray distance to the left or right edge. Near-vertical directions use MaxValue so
                // the other bound wins.
                float tx = Mathf.Abs(d.x) > 1e-4f ? ((d.x > 0 ? hw : -hw) - hub.x) / d.x : float.MaxValue;
                float ty = Mathf.Abs(d.y) > 1e-4f ? ((d.y > 0 ? height : 0f) - hub.y) / d.y : float.MaxValue;
                // The nearer of the side hit and the top-or-floor hit, so each spoke ends exactly
                // on the panel border.
                rimPts[i] = hub + d * Mathf.Min(tx, ty);
                Strand(hub, rimPts[i], 0.026f * 0.9f);
            }
            // Concentric capture rungs as chains of straight segments, sagging between spokes
            int rungs = 6;
            for (int turn = 1; turn <= rungs; turn++)
            {
                // Rung fraction along each spoke. For example, turn 3 of 6 lands at about 3/7 ≈
                // 0.43, with a 0–8% random pull inward.
                float r = (float)turn / (rungs + 1) * (0.92f + R() * 0.08f);
                for (int i = 0; i < spokeN; i++)
                {
                    Vector3 p = Vector3.Lerp(hub, rimPts[i], r);
                    // The far end is pushed slightly further out, so each ring climbs a little per
                    // spoke like a spiral.
                    Vector3 pn = Vector3.Lerp(hub, rimPts[(i + 1) % spokeN], r + 0.5f / (rungs + 1) / spokeN);
                    // Sag grows with the ring fraction: at most 3 cm, on the outer rings.
                    Vector3 mid = (p + pn) * 0.5f + Vector3.down * (0.03f) * r;
                    Strand(p, mid, 0.018f);
                    Strand(mid, pn, 0.018f);
                }
            }
            // Frame: both sides and the top
            Strand(new Vector3(-hw, 0, 0), new Vector3(-hw, height, 0), 0.0144f);
            Strand(new Vector3(hw, 0, 0), new Vector3(hw, height, 0), 0.0144f);
            Strand(new Vector3(-hw, height, 0), new Vector3(hw, height, 0), 0.0144f);
            var mesh = new Mesh { name = "CWRM web" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public void PlayHit(AudioClip clip)
        {
            if (clip != null) _audio.PlayOneShot(clip);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Generated sheets are this web's own meshes; a cached one is shared and stays.
            foreach (MeshFilter f in GetComponentsInChildren<MeshFilter>())
                if (f.sharedMesh != null && f.sharedMesh.name == "CWRM web") Destroy(f.sharedMesh);
        }

        public static void RemoveOwnedBy(int ownerId)
        {
            // Walks backwards because Destroy later fires OnDestroy, which removes entries from
            // All.
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i] != null && All[i].OwnerId == ownerId) Destroy(All[i].gameObject);
        }

        public static void ClearAll()
        {
            for (int i = All.Count - 1; i >= 0; i--) if (All[i] != null) Destroy(All[i].gameObject);
            // Destroy is deferred, so the list is cleared here explicitly rather than left to
            // OnDestroy.
            All.Clear();
        }
    }
}
