// Stands in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Models the engine's object lifetime. A static list tracks live objects, and a destroyed flag
    /// makes an object compare equal to null. Each GameObject owns a component list whose first
    /// entry is its Transform. Activating an object, adding a component and destroying one send
    /// Awake, OnEnable, OnDisable and OnDestroy by name through Life.Send. Instantiate builds the
    /// copied tree first, then copies component fields with references remapped to the copies,
    /// places the root, and only then wakes the copy. Transform keeps local values and parent
    /// links, and it derives world values by walking up the parent chain.
    /// </summary>
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        internal bool kept;
        string m_Name = "";

        // Every live object, in creation order (FindObjectsOfType reads it).
        internal static readonly List<Object> live = new List<Object>();

        public Object() { live.Add(this); }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => id;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal virtual void Dispose()
        {
            destroyed = true;
            live.Remove(this);
        }

        // Destroyed at once (the engine waits for the frame's end; nothing here reads between).
        public static void Destroy(Object obj) { if (obj) obj.Dispose(); }
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Unity only honours this for a root GameObject or a component on one, and warns
        /// otherwise. This stub instead marks the root of whatever tree the target sits in.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.kept = true;
            else if (target) target.kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => live.ToArray().OfType<T>().Where(o => !o.destroyed &&
            !(o is GameObject g && !g.activeInHierarchy) && !(o is Component c && !c.gameObject.activeInHierarchy)).ToArray();

        protected virtual Object Clone() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, (position, rotation));

        // A GameObject (or a component's GameObject) is copied with its children and components, placed, and then the components wake.
        static Object Copy(Object original, Transform parent, (Vector3, Quaternion)? at)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var go = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var c = GameObject.CloneTree(go, parent, map);
                foreach (var pair in map) if (pair.Key is Component from && !(from is Transform)) ((Component)pair.Value).CopyFrom(from, map);
                c.name = go.name + "(Clone)";
                if (at.HasValue) c.transform.SetPositionAndRotation(at.Value.Item1, at.Value.Item2);
                GameObject.AwakeTree(c);
                return original is Component comp ? (Object)c.GetComponent(comp.GetType()) : c;
            }
            // For anything other than a GameObject or component, this stub makes a shallow
            // field-by-field copy, so referenced objects and collections are shared with the
            // original. Unity copies the serialized data.
            var o = original.Clone();
            o.destroyed = false;
            o.kept = false;
            if (!live.Contains(o)) live.Add(o);
            o.name = original.name + "(Clone)";
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool m_Active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(typeof(Transform), false); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Unity only accepts layers 0 to 31 and reports an error for other values. This stub
        /// stores any int.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Unity throws when a tag is set that is not defined in the project's tag list. This stub
        /// accepts any string, so CompareTag just compares strings.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (activeInHierarchy != was) Activated(this, activeInHierarchy);
        }
        static void Activated(GameObject go, bool on)
        {
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b) { if (on) b.Wake(); if (b.enabled) Life.Send(b, on ? "OnEnable" : "OnDisable"); }
            foreach (var ch in go.transform.children.ToArray())
                if (ch.gameObject.m_Active) Activated(ch.gameObject, on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Unity also adds any components named by the type's RequireComponent attributes and
        /// honours DisallowMultipleComponent. This stub adds only the requested type.
        /// </summary>
        public Component AddComponent(Type type) => Attach(type, true);

        Component Attach(Type type, bool wake)
        {
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0)
            {
                // a RectTransform takes the plain Transform's place, as on the engine's UI objects
                var old = transform;
                if (type.IsInstanceOfType(old) || !type.IsSubclassOf(old.GetType())) return null;
                var t = (Transform)Activator.CreateInstance(type, true);
                t.go = this;
                t.TakeOver(old);
                components[0] = t;
                old.destroyed = true;
                live.Remove(old);
                return t;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour m) Life.behaviours.Add(m);
            c.Attached();
            if (wake && c is Behaviour b && activeInHierarchy) { b.Wake(); if (b.enabled && !b.destroyed) Life.Send(b, "OnEnable"); }
            return c;
        }

        // The copy's GameObjects and components, each mapped from its original (fields are copied after, see Component.CopyFrom).
        internal static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            map[src] = go;
            go.m_Active = src.m_Active; go.layer = src.layer; go.tag = src.tag;
            if (src.transform.GetType() != typeof(Transform)) go.AddComponent(src.transform.GetType());
            var t = go.transform;
            t.SetParent(parent, false);
            t.CopyFrom(src.transform);
            map[src.transform] = t;
            foreach (var c in src.components.Skip(1))
            {
                if (!c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go;
                go.components.Add(copy);
                if (copy is MonoBehaviour m) Life.behaviours.Add(m);
                map[c] = copy;
            }
            foreach (var ch in src.transform.children.ToArray()) CloneTree(ch.gameObject, t, map);
            return go;
        }
        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray())
                if (c is Behaviour b) { b.Wake(); if (b.enabled) Life.Send(b, "OnEnable"); }
            foreach (var ch in go.transform.children.ToArray()) AwakeTree(ch.gameObject);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => !c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        static IEnumerable<GameObject> Tree(GameObject go, bool inactive)
        {
            if (!inactive && !go.activeInHierarchy) yield break;
            yield return go;
            foreach (var ch in go.transform.children.ToArray())
                foreach (var g in Tree(ch.gameObject, inactive)) yield return g;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            if (activeInHierarchy)
                foreach (var c in components.ToArray()) if (c is Behaviour b && b.enabled && b.awoken) Life.Send(b, "OnDisable");
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Dispose();
            foreach (var c in components.ToArray()) c.Gone();
            transform.SetParent(null, false);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public bool CompareTag(string t) => go.tag == t;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => go.GetComponentInParent(type);

        // Instantiate's copy of the fields, as the engine serializes them: the engine's own components keep all their
        // state, the project's and the game's their public fields. References into the copied tree point at the copies;
        // arrays and lists are new.
        static readonly HashSet<string> fresh = new HashSet<string> { "id", "destroyed", "kept", "go", "awoken", "started", "owned", "parts", "count" };
        internal void CopyFrom(Component from, Dictionary<Object, Object> map)
        {
            for (var t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    if (f.IsInitOnly || (engine ? fresh.Contains(f.Name) : !f.IsPublic)) continue;
                    f.SetValue(this, Copied(f.GetValue(from), map));
                }
        }
        static object Copied(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var to) ? to : o;
            if (v is Array a)
            {
                var n = (Array)a.Clone();
                for (int i = 0; i < n.Length; i++) if (n.GetValue(i) is Object e && map.TryGetValue(e, out var to)) n.SetValue(to, i);
                return n;
            }
            if (v is System.Collections.IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) n.Add(e is Object x && map.TryGetValue(x, out var to) ? to : e);
                return n;
            }
            return v;
        }
        internal virtual void Attached() { }

        // Removal without touching the owner's list (the owner is going too).
        internal virtual void Gone()
        {
            if (destroyed) return;
            if (this is MonoBehaviour m && m.awoken) Life.Send(m, "OnDestroy");
            base.Dispose();
        }

        internal override void Dispose()
        {
            // Unity reports an error when asked to destroy a Transform. This stub silently ignores
            // the request, and the Transform goes only when its GameObject is destroyed.
            if (destroyed || this is Transform) return;
            if (this is Behaviour b && b.enabled && b.awoken && go.activeInHierarchy) Life.Send(b, "OnDisable");
            Gone();
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool awoken;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (go != null && go.activeInHierarchy && !destroyed)
                {
                    Wake();
                    Life.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !destroyed && go != null && go.activeInHierarchy;
        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Life.Send(this, "Awake");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        // A child by name, or a path of names split by '/'.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var p in n.Split('/')) { t = t.children.FirstOrDefault(c => c.name == p); if (t == null) return null; }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            m_Parent?.children.Remove(this);
            m_Parent = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal virtual void CopyFrom(Transform t) { m_LocalPosition = t.m_LocalPosition; m_LocalRotation = t.m_LocalRotation; m_LocalScale = t.m_LocalScale; }
        internal void TakeOver(Transform old)
        {
            CopyFrom(old);
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.children[m_Parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.m_Parent = this;
            old.children.Clear();
            old.m_Parent = null;
        }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = (m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }
}
