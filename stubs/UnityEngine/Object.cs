// Plain stand-in for the Unity engine (not the real thing): Object, GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only these three values are declared, while Unity's HideFlags also names the single
        /// flags, such as HideInHierarchy and NotEditable.
        /// </summary>
        None = 0, DontSave = 52, HideAndDontSave = 61,
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>
    /// Has no World member, which Unity's Space declares as 0 beside Self.
    /// </summary>
    public enum Space { Self = 1 }

    /// <summary>Adds the named component types first when a component is added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Holds a single required type; Unity's attribute also has constructors for two or three
        /// types (filling m_Type1 and m_Type2), which this stub lacks, so AddComponent here adds at
        /// most one required type per attribute.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    /// <summary>Base of every engine object; a destroyed one compares equal to null.</summary>
    public class Object
    {
        static int _nextId;
        /// <summary>Live objects that are neither GameObjects nor Components (materials, meshes ...).</summary>
        internal static readonly List<Object> Assets = new List<Object>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal bool destroyed;
        /// <summary>
        /// The id stays private, so this stub offers no GetInstanceID, which Unity's Object has.
        /// </summary>
        int _id;
        string _name = "";

        public Object()
        {
            _id = ++_nextId;
            if (!(this is GameObject) && !(this is Component)) Assets.Add(this);
        }

        public string name
        {
            get => this is Component c ? c.gameObject?.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is null ? destroyed : ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        // ---- cloning ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, t =>
        {
            var s = Tr(original);
            t.position = s.position; t.rotation = s.rotation;
        });
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, t =>
        {
            var s = Tr(original);
            if (worldPositionStays) { t.SetParent(parent, false); t.position = s.position; t.rotation = s.rotation; }
            else t.SetParent(parent, false);
        });
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, t => t.SetPositionAndRotation(position, rotation));

        static Transform Tr(Object o) => o is GameObject g ? g.transform : ((Component)o).transform;

        /// <summary>Deep-clones a GameObject hierarchy (for a GameObject or Component) or copies an asset.</summary>
        static Object Clone(Object original, Action<Transform> place)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original.RawClone();
                copy._name = original._name + "(Clone)";
                Assets.Add(copy);
                CopyFields(copy, null);
                return copy;
            }
            var src = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var made = new List<Object>();
            foreach (var go in src.transform.Walk())
            {
                var g = (GameObject)go.gameObject.RawClone();
                map[go.gameObject] = g; made.Add(g);
                foreach (var c in go.gameObject.components) { var cc = c.RawClone(); map[c] = cc; made.Add(cc); }
            }
            foreach (var o in made) CopyFields(o, map);
            var root = (GameObject)map[src];
            root._name = src._name + "(Clone)";
            root.transform._parent = null;
            foreach (var o in made)
            {
                if (o is GameObject g) { g.keep = false; GameObject.All.Add(g); }
                else if (o is MonoBehaviour mb) mb.ResetState();
            }
            // Placed while inactive, so Awake and OnEnable see the final place.
            bool act = root._active;
            root._active = false;
            place(root.transform);
            root._active = act;
            GameObject.Refresh(root);
            return map[original];
        }

        internal Object RawClone()
        {
            var o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            return o;
        }

        /// <summary>Gives a clone its own arrays and lists and points its object references into the
        /// cloned hierarchy (when <paramref name="map"/> is given).</summary>
        static void CopyFields(Object o, Dictionary<Object, Object> map)
        {
            for (var t = o.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(o);
                    if (v is Object) { if (Mapped(v, map, out var m)) f.SetValue(o, m); }
                    else if (v is Array a)
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++) if (Mapped(na.GetValue(i), map, out var m)) na.SetValue(m, i);
                        f.SetValue(o, na);
                    }
                    else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) nl.Add(Mapped(e, map, out var m) ? m : e);
                        f.SetValue(o, nl);
                    }
                }
        }

        /// <summary>The clone standing for <paramref name="v"/> when it is an object of the cloned hierarchy.</summary>
        static bool Mapped(object v, Dictionary<Object, Object> map, out Object m)
        {
            m = null;
            return map != null && v is Object o && map.TryGetValue(o, out m);
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroys at the end of the frame (or after <paramref name="t"/> seconds); at once outside the frame loop.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { Host.Later(t, () => Destroy(obj)); return; }
            // Outside the frame loop the object goes at once here, while Unity's Destroy in play
            // mode always waits until after the current Update loop.
            if (Host.InFrame) { if (!DestroyQueue.Contains(obj)) DestroyQueue.Add(obj); }
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject g) GameObject.DestroyTree(g);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (obj is Component c) c.DestroyComponent();
            else { obj.destroyed = true; Assets.Remove(obj); }
        }

        /// <summary>Keeps a root object (and its hierarchy) across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var t = target is GameObject g ? g.transform : (target as Component)?.transform;
            if (t != null) t.root.gameObject.keep = true;
        }

        // ---- queries ----

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>Live components of type T on active objects (or active GameObjects, or assets).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false);

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var r = new List<T>();
            foreach (var g in GameObject.All.ToArray())
            {
                if (g.destroyed || !includeInactive && !g.activeInHierarchy) continue;
                if (g is T gt) r.Add(gt);
                foreach (var c in g.components) if (c is T ct && !c.destroyed) r.Add(ct);
            }
            // Assets are returned as well, so FindObjectsOfType here also yields materials, meshes
            // and other non-scene objects, which Unity's version does not return.
            foreach (var a in Assets.ToArray()) if (a is T at) r.Add(at);
            return r.ToArray();
        }
    }

    /// <summary>A data object that is not in a scene.</summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>An object in the scene: a transform and components, with a hierarchy.</summary>
    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, active or not.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal Transform _transform;
        internal bool _active = true;
        /// <summary>Kept across scene loads (DontDestroyOnLoad).</summary>
        internal bool keep;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform { _go = this };
            components.Add(_transform);
            All.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, while Unity throws when the tag is set to one not defined in the
        /// tag manager; CompareTag here is a plain string comparison, where Unity logs an error for
        /// an undefined tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Refresh(this);
        }

        /// <summary>Brings Awake/OnEnable/OnDisable of the behaviours below <paramref name="root"/> up to date.</summary>
        internal static void Refresh(GameObject root)
        {
            foreach (var mb in Behaviours(root.transform.Walk().ToList())) mb.UpdateState();
        }

        /// <summary>The MonoBehaviours of these objects, each object's list read when it is reached.</summary>
        static IEnumerable<MonoBehaviour> Behaviours(List<Transform> objects)
        {
            foreach (var t in objects)
                foreach (var c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour mb) yield return mb;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (!componentType.IsInstanceOfType(_transform)) ReplaceTransform(componentType);
                return _transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) mb.UpdateState();
            return c;
        }

        /// <summary>Swaps the Transform for a RectTransform (or other subclass) in place.</summary>
        void ReplaceTransform(Type type)
        {
            var old = _transform;
            var n = (Transform)Activator.CreateInstance(type, true);
            n._go = this;
            n._parent = old._parent; n._children = old._children;
            n.localPosition = old.localPosition; n.localRotation = old.localRotation; n.localScale = old.localScale;
            if (n._parent != null) n._parent._children[n._parent._children.IndexOf(old)] = n;
            foreach (var ch in n._children) ch._parent = n;
            components[components.IndexOf(old)] = n;
            _transform = n;
            old.destroyed = true;
        }

        /// <summary>Not part of the engine's API: the component of type T, added when there is none.</summary>
        internal T Need<T>() where T : Component => GetComponent<T>() ?? AddComponent<T>();

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => Undestroyed<T>().ToArray();
        IEnumerable<T> Undestroyed<T>() => components.Where(c => !c.destroyed).OfType<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();
        IEnumerable<T> InChildren<T>(bool includeInactive) => transform.Walk(includeInactive).SelectMany(t => t.gameObject.Undestroyed<T>());

        public T GetComponentInParent<T>(bool includeInactive) => InParents<T>(includeInactive).FirstOrDefault();

        /// <summary>The components of type T on this object and up its parents, nearest first (lazily, so
        /// the single lookups stop at the first).</summary>
        IEnumerable<T> InParents<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Undestroyed<T>()) yield return c;
        }

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>Calls the named method (public or not) on every MonoBehaviour of this active object.</summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            if (activeInHierarchy)
                foreach (var c in components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && mb.Call(methodName, value, true)) any = true;
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        /// <summary>Finds an active object by name, or by a path "a/b" from a root.</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            foreach (var g in All.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy || g.name != parts[parts.Length - 1]) continue;
                if (parts.Length == 1) return g;
                var t = g.transform; int i = parts.Length - 2;
                for (; i >= 0 && t._parent != null && t._parent.name == parts[i]; i--) t = t._parent;
                if (i < 0 && (t._parent == null || parts[0] != "")) return g;
            }
            return null;
        }

        /// <summary>A cube, sphere ... with a mesh filter, a renderer and a fitting collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return g;
        }

        /// <summary>Destroys the object, its children and their components now (OnDisable, then OnDestroy).</summary>
        internal static void DestroyTree(GameObject g)
        {
            if (g.destroyed) return;
            var all = g.transform.Walk().ToList();
            foreach (var mb in Behaviours(all)) mb.Disable();
            foreach (var mb in Behaviours(all)) mb.Release();
            foreach (var t in all)
            {
                t.gameObject.destroyed = true;
                foreach (var c in t.gameObject.components) c.destroyed = true;
                All.Remove(t.gameObject);
            }
            g._transform._parent?._children.Remove(g._transform);
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;

        /// <summary>Called once a frame for components on active objects (enabled, for a Behaviour).</summary>
        internal virtual void EngineUpdate(float dt) { }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public bool CompareTag(string tag) => _go.CompareTag(tag);

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb)
            {
                mb.Disable();
                mb.Release();
            }
            destroyed = true;
            _go.components.Remove(this);
        }
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && _go != null) mb.UpdateState();
            }
        }
        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;
    }

    /// <summary>A scripted component: engine messages by name (found by reflection) and coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;

        internal void ResetState() { awoken = live = started = false; }

        /// <summary>OnDisable, if it is enabled now.</summary>
        internal void Disable()
        {
            if (live) { live = false; Call("OnDisable", null, false); }
        }

        /// <summary>Stops its coroutines and sends OnDestroy (if it ever woke).</summary>
        internal void Release()
        {
            StopAllCoroutines();
            if (awoken) Call("OnDestroy", null, false);
        }

        /// <summary>Awake on first activation, then OnEnable/OnDisable as the enabled+active state changes.</summary>
        internal void UpdateState()
        {
            if (destroyed) return;
            if (!gameObject.activeInHierarchy)
            {
                Disable();
                StopAllCoroutines();
                return;
            }
            if (!awoken) { awoken = true; Call("Awake", null, false); if (destroyed) return; }
            bool want = enabled && gameObject.activeInHierarchy;
            if (want && !live) { live = true; Call("OnEnable", null, false); }
            else if (!want) Disable();
        }

        static readonly Dictionary<(Type, string, bool), MethodInfo> _methods = new Dictionary<(Type, string, bool), MethodInfo>();

        static MethodInfo Method(Type type, string name, bool withArg)
        {
            if (_methods.TryGetValue((type, name, withArg), out var m)) return m;
            for (var t = type; m == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length == (withArg ? 1 : 0)).FirstOrDefault();
            return _methods[(type, name, withArg)] = m;
        }

        /// <summary>Runs the named message through reflection (so Harmony patches apply); exceptions are logged.
        /// Returns whether a receiver was found. A returned IEnumerator runs as a coroutine.</summary>
        internal bool Call(string name, object arg, bool argOptional)
        {
            var m = arg != null || argOptional ? Method(GetType(), name, true) : null;
            if (m != null && arg != null && !m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)) m = null;
            object[] args = m != null ? new[] { arg } : null;
            if (m == null) m = Method(GetType(), name, false);
            if (m == null) return false;
            try
            {
                if (m.Invoke(this, args) is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Host.Report(ex.InnerException ?? ex); }
            return true;
        }

        /// <summary>
        /// Only StartCoroutine with an IEnumerator and StopAllCoroutines exist in this stub;
        /// Unity's MonoBehaviour also has StopCoroutine, the string overloads, Invoke and
        /// InvokeRepeating.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Host.Start(this, routine);
        public void StopAllCoroutines() => Host.StopAll(this);
    }
}
