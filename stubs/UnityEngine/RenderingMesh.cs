// Plain stand-in for the Unity engine (not the real thing): meshes, their vertex data and combining.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>One mesh's submesh placed by a matrix, for Mesh.CombineMeshes.</summary>
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    /// <summary>Vertex data and submesh triangle lists, kept as given; bounds are computed from the vertices.</summary>
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Color[] _colors = new Color[0];
        BoneWeight[] _weights = new BoneWeight[0];
        Matrix4x4[] _binds = new Matrix4x4[0];
        List<int[]> _subs = new List<int[]> { new int[0] };

        /// <summary>
        /// The index format is only stored, and nothing limits the vertex count, whereas Unity
        /// rejects more than 65535 vertices while the format is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Color[] colors { get => Copy(_colors); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(_weights); set => _weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(_binds); set => _binds = Copy(value); }

        /// <summary>All submeshes' triangles in a row; setting makes one submesh.</summary>
        public int[] triangles
        {
            get => _subs.SelectMany(s => s).ToArray();
            set { _subs = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new int[0]); if (value < _subs.Count) _subs.RemoveRange(value, _subs.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _subs.Count) throw new System.IndexOutOfRangeException("submesh " + submesh + " out of range");
            _subs[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 mn = _vertices[0], mx = _vertices[0];
            foreach (var v in _vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        /// <summary>Each vertex gets the sum of its triangles' area-weighted face normals, normalised.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Tangents are only for shading, which is not done here.</summary>
        public void RecalculateTangents() { }

        /// <summary>Appends each instance's vertices (moved by its matrix) and its submesh, as one submesh each or merged.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
            var subs = new List<int[]>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                int o = v.Count;
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                v.AddRange(c.mesh._vertices.Select(p => m.MultiplyPoint3x4(p)));
                n.AddRange(c.mesh._normals.Length == c.mesh._vertices.Length ? c.mesh._normals.Select(p => m.MultiplyVector(p).normalized) : c.mesh._vertices.Select(_ => Vector3.zero));
                uv.AddRange(c.mesh._uv.Length == c.mesh._vertices.Length ? c.mesh._uv : c.mesh._vertices.Select(_ => Vector2.zero));
                subs.Add(c.mesh._subs[c.subMeshIndex].Select(i => i + o).ToArray());
            }
            _vertices = v.ToArray(); _normals = n.ToArray(); _uv = uv.ToArray();
            // Colours, bone weights and bind poses of the inputs are dropped here, while Unity's
            // CombineMeshes carries vertex colours over.
            _colors = new Color[0]; _weights = new BoneWeight[0]; _binds = new Matrix4x4[0];
            _subs = mergeSubMeshes ? new List<int[]> { subs.SelectMany(s => s).ToArray() } : subs;
            if (_subs.Count == 0) _subs.Add(new int[0]);
            RecalculateBounds();
        }

        /// <summary>The box a primitive of that type fills (for GameObject.CreatePrimitive).</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var s = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                _ => Vector3.one,
            } * 0.5f;
            var m = new Mesh { name = type.ToString() };
            // Every primitive, sphere and capsule included, is this 8-corner box with 12 triangles
            // and no UVs, unlike Unity's rounded, textured meshes; Plane and Quad come out as flat
            // boxes of zero thickness, e.g. the Plane's half-size is (5, 0, 5).
            m._vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(s, Corner(i))).ToArray();
            m._subs[0] = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Corner i (0-7) of the box from -1 to 1: bit 0 picks x, bit 1 y, bit 2 z.</summary>
        internal static Vector3 Corner(int i) => new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
    }
}
