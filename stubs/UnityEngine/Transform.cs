// Plain stand-in for the Unity engine (not the real thing): Transform (the hierarchy and world placement, computed through the parent chain) and RectTransform.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Place, rotation and scale relative to the parent; world values are computed up the chain.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        Vector3 _lp, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(_lp) : _lp;
            set => _lp = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _lr : _lr;
            set => _lr = (_parent != null ? Quaternion.Inverse(_parent.rotation) * value : value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>World scale (exact without rotated non-uniform parents).</summary>
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _ls) : _ls;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = _lp + _lr * Vector3.Scale(_ls, position);
            return _parent != null ? _parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 l = _parent != null ? _parent.InverseTransformPoint(position) : position;
            return Div(Quaternion.Inverse(_lr) * (l - _lp), _ls);
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = _lr * Vector3.Scale(_ls, vector);
            return _parent != null ? _parent.TransformVector(v) : v;
        }

        static Vector3 Div(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);

        public Matrix4x4 localToWorldMatrix =>
            _parent != null ? _parent.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls) : Matrix4x4.TRS(_lp, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }

        // ---- hierarchy ----

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;

        /// <summary>Moves under <paramref name="p"/>; keeps the world place when <paramref name="worldPositionStays"/>.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;   // a destroyed parent counts as none
            if (p == _parent) return;
            for (var a = p; a != null; a = a._parent)
                if (a == this) { Debug.LogError("A transform cannot be parented to itself or its children."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                _ls = p != null ? Div(ws, p.lossyScale) : ws;
            }
            GameObject.Refresh(gameObject);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path "a/b/c" below this one.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();

        /// <summary>This transform and everything below it, parents first (inactive subtrees skipped unless asked).</summary>
        internal IEnumerable<Transform> Walk(bool includeInactive = true)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in _children.ToArray())
                foreach (var d in c.Walk(includeInactive)) yield return d;
        }
    }

    /// <summary>A UI transform; holds its anchors and sizes.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// In this stub offsetMin and offsetMax are stored on their own and do not follow sizeDelta
        /// or the anchors, unlike Unity, where they are worked out from the anchored position and
        /// size and setting them changes those.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }
}
