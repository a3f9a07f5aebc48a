// Plain stand-in for the Unity engine (not the real thing): renderers, materials, shaders, textures, lights and cameras; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public enum IndexFormat { UInt16, UInt32 }

    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum LightType { Point = 2 }

    public enum LightShadows { None }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    /// <summary>A shader is only its name here.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        /// <summary>Always gives a shader of that name (one per name while it lives).</summary>
        public static Shader Find(string name)
        {
            if (!_found.TryGetValue(name, out var s) || s == null) _found[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Holds the property values, keywords and queue set on it.</summary>
    public class Material : Object
    {
        Dictionary<string, object> _props = new Dictionary<string, object>();
        HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>A copy of the source: shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>True when the material holds a value of that name (set on it or on its source).</summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);

        T Get<T>(string name) => _props.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTextureScale(string name, Vector2 value) => _props[name + "_ST"] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    /// <summary>Base of textures: size and sampling settings.</summary>
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A texture whose pixels are kept in memory (made on the first pixel write).</summary>
    public class Texture2D : Texture
    {
        Color[] _pixels;
        static Texture2D _white;

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        /// <summary>A 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < 16; i++) _white.SetPixel(i % 4, i / 4, Color.white);
                }
                return _white;
            }
        }

        Color[] Pixels => _pixels ??= new Color[width * height];

        internal void Resize(int w, int h) { width = w; height = h; _pixels = null; }

        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length; i++) Pixels[i] = colors[i];
        }

        /// <summary>Uploads nothing: the pixels are already where they are read from.</summary>
        public void Apply() { }
    }

    /// <summary>A rectangle of a texture.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's IHDR header (pixels stay blank); false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int BE(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            tex.Resize(BE(16), BE(20));
            return true;
        }
    }

    /// <summary>Base of everything drawn: on/off, materials, shadows and world bounds.</summary>
    public class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else { _materials = (Material[])_materials.Clone(); _materials[0] = value; } }
        }

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        /// <summary>World box of what it draws; a point at its position when it has no mesh.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>A local mesh box carried into world space by the transform.</summary>
        internal Bounds WorldBox(Mesh mesh)
        {
            if (mesh == null) return new Bounds(transform.position, Vector3.zero);
            var b = mesh.bounds;
            var m = transform.localToWorldMatrix;
            var w = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                w.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, Mesh.Corner(i))));
            return w;
        }
    }

    /// <summary>Draws the mesh of the MeshFilter beside it.</summary>
    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => WorldBox(GetComponent<MeshFilter>()?.sharedMesh);
    }

    /// <summary>Draws a mesh bent by bones.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public override Bounds bounds => WorldBox(sharedMesh);
    }

    /// <summary>Holds the mesh a MeshRenderer draws.</summary>
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A polyline with widths.</summary>
    public class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[2];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => _points.Length;
            set { var p = new Vector3[value]; Array.Copy(_points, p, Math.Min(value, _points.Length)); _points = p; }
        }

        public void SetPosition(int index, Vector3 position) { _points = (Vector3[])_points.Clone(); _points[index] = position; }

        public override Bounds bounds
        {
            get
            {
                if (_points.Length == 0) return base.bounds;
                var b = new Bounds(_points[0], Vector3.zero);
                foreach (var p in _points) b.Encapsulate(p);
                return b;
            }
        }
    }

    /// <summary>A font; its material is what text drawn with it uses.</summary>
    public class Font : Object
    {
        Material _material;

        public Material material
        {
            get => _material ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
            set => _material = value;
        }
    }

    public enum TextAnchor { UpperLeft, LowerCenter = 7 }

    /// <summary>3D text; holds its settings.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public TextAnchor anchor { get; set; }
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A light; holds its settings.</summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    /// <summary>A perspective camera over the whole screen.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var c in FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    any ??= c;
                }
                return any;
            }
        }

        /// <summary>Pixels from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>0..1 across the view; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * t * aspect) * 0.5f, 0.5f + p.y / (z * t) * 0.5f, p.z);
        }
    }

    public enum EventType { Repaint = 7 }

    /// <summary>The GUI event being handled; a repaint unless a test says otherwise.</summary>
    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
    }

    /// <summary>Immediate-mode GUI: holds the colour, draws nothing.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
    }

    /// <summary>Where UI is drawn; holds its settings.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>Fades and blocks a group of UI; holds its settings.</summary>
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}
