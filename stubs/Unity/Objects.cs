// Stands in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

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
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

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

        public static void Destroy(Object obj) { if (obj) obj.Dispose(); }
        public static void Destroy(Object obj, float t) { if (t <= 0f) Destroy(obj); else Loop.Later(Time.time + t, () => Destroy(obj)); }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.kept = true;
            else if (target) target.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        static IEnumerable<Object> Find(Type type, bool inactive) => live.ToArray().Where(o => !o.destroyed && type.IsInstanceOfType(o) &&
            (inactive || !(o is GameObject g && !g.activeInHierarchy) && !(o is Component c && !c.gameObject.activeInHierarchy)));

        protected virtual Object Clone() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Copy(original, null);
            var t = copy as GameObject != null ? ((GameObject)copy).transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return (T)copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original, position, rotation);
            var t = copy as GameObject != null ? (copy as GameObject).transform : (copy as Component)?.transform;
            t?.SetParent(parent, true);
            return copy;
        }
        public static Object Instantiate(Object original) => Copy(original, null);

        static Object Copy(Object original, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) { var c = GameObject.CloneTree(go, parent); c.name = go.name + "(Clone)"; GameObject.AwakeTree(c); return c; }
            if (original is Component comp)
            {
                var c = GameObject.CloneTree(comp.gameObject, parent);
                c.name = comp.gameObject.name + "(Clone)";
                GameObject.AwakeTree(c);
                return c.GetComponent(comp.GetType());
            }
            var o = original.Clone();
            o.destroyed = false;
            o.kept = false;
            live.Add(o);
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
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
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
            if (wake && c is Behaviour b && activeInHierarchy) { b.Wake(); if (b.enabled) Life.Send(b, "OnEnable"); }
            return c;
        }

        internal static GameObject CloneTree(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name);
            go.m_Active = src.m_Active; go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            if (src.transform.GetType() != typeof(Transform)) go.AddComponent(src.transform.GetType());
            var t = go.transform;
            t.SetParent(parent, false);
            t.CopyFrom(src.transform);
            foreach (var c in src.components.Skip(1))
            {
                if (!c) continue;
                var copy = c.CloneFor(go);
                go.components.Add(copy);
                if (copy is MonoBehaviour m) Life.behaviours.Add(m);
            }
            foreach (var ch in src.transform.children.ToArray()) CloneTree(ch.gameObject, t);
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
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (object)component is Component c && c; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => Tree(this, false).SelectMany(g => g.GetComponents(type)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        static IEnumerable<GameObject> Tree(GameObject go, bool inactive)
        {
            if (!inactive && !go.activeInHierarchy) yield break;
            yield return go;
            foreach (var ch in go.transform.children.ToArray())
                foreach (var g in Tree(ch.gameObject, inactive)) yield return g;
        }

        public static GameObject Find(string name) => live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal override void Dispose()
        {
            if (destroyed) return;
            if (activeInHierarchy)
                foreach (var c in components.ToArray()) if (c is Behaviour b && b.enabled && b.awoken) Life.Send(b, "OnDisable");
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Dispose();
            foreach (var c in components.ToArray()) c.Gone();
            transform.SetParent(null, false);
            components.Clear();
            base.Dispose();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => go.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => go.GetComponentInParent(type);
        public Component GetComponentInChildren(Type type) => go.GetComponentInChildren(type);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.go = owner;
            c.destroyed = false;
            live.Add(c);
            c.Cloned();
            return c;
        }
        internal virtual void Cloned() { }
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
        internal override void Cloned() { awoken = false; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public bool useGUILayout { get; set; } = true;
        internal override void Cloned() { base.Cloned(); started = false; }
    }

    public class Transform : Component, IEnumerable<Transform>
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
        public IEnumerator<Transform> GetEnumerator() => children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public Transform Find(string n)
        {
            var parts = n.Split('/');
            var t = this;
            foreach (var p in parts) { t = t.children.FirstOrDefault(c => c.name == p); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.children.IndexOf(this);
        public void SetAsLastSibling() { if (m_Parent != null) { m_Parent.children.Remove(this); m_Parent.children.Add(this); } }
        public void SetAsFirstSibling() { if (m_Parent != null) { m_Parent.children.Remove(this); m_Parent.children.Insert(0, this); } }
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null, true); }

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
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }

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
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { m_LocalPosition = p; localRotation = r; }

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
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void Translate(Vector3 d) => Translate(d, Space.Self);
        public void Translate(Vector3 d, Space relativeTo) { position += relativeTo == Space.World ? d : TransformDirection(d); }
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space relativeTo)
        {
            var q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) => LookAt(target.position);

        internal override Component CloneFor(GameObject owner) => throw new InvalidOperationException();
    }

    public enum Space { World = 0, Self = 1 }
}
