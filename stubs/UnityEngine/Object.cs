// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, RectTransform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// This compares references only, so a destroyed object's Equals(null) is false here; in
        /// Unity, Equals follows the same destroyed-equals-null rule as ==.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (Alive(obj)) EngineHost.pendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) => EngineHost.DestroyNow(obj);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        /// <summary>Clones a GameObject (or a component's GameObject) with its children and components.</summary>
        public static Object Instantiate(Object original, Transform parent)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return (Object)original.MemberwiseClone();
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(src, map);
            copy.name = src.name + "(Clone)";
            // Re-point references inside the copied tree to the copies.
            foreach (var kv in map)
            {
                for (Type t = kv.Value.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(kv.Value);
                        if (v is Object o && map.TryGetValue(o, out Object to)) f.SetValue(kv.Value, to);
                        else if (v is Events.UnityEvent ev) f.SetValue(kv.Value, ev.Copy());
                    }
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var kv in map)
                if (kv.Value is MonoBehaviour mb) EngineHost.Register(mb);
            return original is Component ? map[original] : copy;
        }

        private static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            map[src] = go;
            go.components = new List<Component>();
            foreach (Component c in src.components)
            {
                // MemberwiseClone copies every field, including private and unserialized ones.
                // Unity's Instantiate copies only serialized fields, so there a clone's other
                // fields keep their initial values.
                var cc = (Component)c.MemberwiseClone();
                cc.gameObject = go;
                if (cc is Transform ct) { ct._parent = null; ct.children = new List<Transform>(); }
                if (cc is MonoBehaviour mb) mb.ResetRuntime();
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.children)
                Clone(child.gameObject, map).transform.SetParent(go.transform, false);
            EngineHost.objects.Add(go);
            return go;
        }
    }

    /// <summary>An object in the scene: a Transform plus components.</summary>
    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool _active = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components != null && components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            EngineHost.objects.Add(this);
            if (components != null)
                foreach (Type c in components)
                    if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) EngineHost.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var rt = new RectTransform { gameObject = this, _parent = transform._parent, children = transform.children };
                    if (rt._parent != null) rt._parent.children[rt._parent.children.IndexOf(transform)] = rt;
                    foreach (Transform ch in rt.children) ch._parent = rt;
                    components[0] = rt;
                }
                return transform;
            }
            // RequireComponent attributes are not honoured here, while Unity adds the required
            // components before this one.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.Register(mb);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }
    }

    /// <summary>A part of a GameObject.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>Place of a GameObject in the tree.</summary>
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => _parent;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, since no positions exist here; when it is true, Unity
            // changes the local position to keep the world position.
            bool was = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (was != gameObject.activeInHierarchy) EngineHost.ActiveChanged(gameObject, !was);
        }

        /// <summary>
        /// Every root object reports index 0 and cannot be reordered here, while Unity orders root
        /// objects within the scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Max(0, Math.Min(index, _parent.children.Count)), this);
        }
    }

    /// <summary>Transform of a UI element: position relative to anchors and a size.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// This starts at 160 by 30 here, while Unity gives a RectTransform added in code a size of
        /// 100 by 100.
        /// </summary>
        public Vector2 sizeDelta { get; set; } = new Vector2(160, 30);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
}
