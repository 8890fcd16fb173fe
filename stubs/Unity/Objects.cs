// Stand-in for the Unity engine: objects, game objects, components, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id = ++_nextId;
        internal bool Destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { lock (Live) Live.Add(this); }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object o) => o is Object x ? this == x : o is null && Destroyed;
        public override int GetHashCode() => _id;

        public static void Destroy(Object o) { if (o) PlayerLoop.DestroyLater(o); }
        /// <summary>
        /// The delay is ignored, so the object goes at the same point as with Destroy(o), unlike
        /// Unity, which waits the given number of seconds first.
        /// </summary>
        public static void Destroy(Object o, float delay) { if (o) PlayerLoop.DestroyLater(o); }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// Empty body, so nothing changes, unlike Unity, which moves the object out of its scene so
        /// that loading another scene keeps it.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void DestroyNow() { Destroyed = true; lock (Live) Live.Remove(this); }
        /// <summary>
        /// MemberwiseClone also copies the readonly id, so a clone made this way reports the same
        /// GetInstanceID and hash code as its source, unlike Unity, where each new object gets its
        /// own instance ID.
        /// </summary>
        internal virtual Object Clone() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)original.CopyNew();
        /// <summary>
        /// The copy is built, woken and sent OnEnable with no parent, and only then moved under
        /// parent, unlike Unity, which creates it under the parent first, so that an inactive
        /// parent keeps Awake from running.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var c = Instantiate(original);
            TransformOf(c)?.SetParent(parent, false);
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Awake and OnEnable have already run before the position and rotation are set, unlike
            // Unity, where they already see the given pose.
            var c = Instantiate(original);
            TransformOf(c)?.SetPositionAndRotation(position, rotation);
            return c;
        }
        static Transform TransformOf(Object o) => o is GameObject g ? g.transform : (o as Component)?.transform;
        Object CopyNew()
        {
            if (this is Component comp) return GameObject.CloneTree(comp.gameObject, null).GetComponent(GetType());
            if (this is GameObject go) return GameObject.CloneTree(go, null);
            var c = Clone();
            c.Register();
            c.name = name + "(Clone)";
            return c;
        }
        internal void Register() { Destroyed = false; lock (Live) Live.Add(this); }

        static IEnumerable<T> Alive<T>(bool inactive = false) where T : Object
        {
            Object[] all; lock (Live) all = Live.ToArray();
            foreach (var o in all)
                if (o is T t && !o.Destroyed && (inactive || !(o is Component c) || c.gameObject.activeInHierarchy)
                    && (inactive || !(o is GameObject g) || g.activeInHierarchy)) yield return t;
        }
        public static T FindAnyObjectByType<T>() where T : Object => Alive<T>().FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => Alive<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Alive<T>().FirstOrDefault();
        /// <summary>
        /// The sort argument is ignored and results come in registration order, unlike Unity, which
        /// orders them by instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Alive<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Alive<T>(inactive == FindObjectsInactive.Include).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { Owner = this };
            transform.name = name;
            Components.Add(transform);
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = Behaviours(transform).Where(b => b.isActiveAndEnabled).ToList();
            _active = value;
            var after = Behaviours(transform).Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in before) if (!after.Contains(b)) b.Send("OnDisable");
            foreach (var b in Behaviours(transform).Where(b => b.gameObject.activeInHierarchy).ToList()) b.Wake();
            foreach (var b in after) if (!before.Contains(b)) b.Send("OnEnable");
        }
        static IEnumerable<Behaviour> Behaviours(Transform t)
        {
            foreach (var c in t.gameObject.Components.ToArray()) if (c is Behaviour b) yield return b;
            foreach (var ch in t.Children.ToArray()) foreach (var b in Behaviours(ch)) yield return b;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Owner = this;
            c.name = name;
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) { b.Wake(); if (b.enabled) b.Send("OnEnable"); }
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var c in t.Children) Collect(c, inactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is an empty named Mesh with no geometry, and the renderer gets no material,
            // unlike Unity's built-in primitives.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Cylinder, Plane and Quad all fall through to a BoxCollider, unlike Unity, which
            // gives a cylinder a CapsuleCollider and a plane or quad a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
        /// <summary>
        /// Only an active object's exact name matches; a path with '/' is not walked, unlike Unity,
        /// which follows such a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(g => g.name == name);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            base.DestroyNow();
            foreach (var ch in transform.Children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in Components.ToArray()) c.DestroyNow();
            transform.parent?.Children.Remove(transform);
        }

        internal static GameObject CloneTree(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name + (parent == null ? "(Clone)" : "")) { layer = src.layer, tag = src.tag, _active = src._active };
            var t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (var c in src.Components)
            {
                if (c is Transform) continue;
                // This is a member-by-member copy, so references to other objects, arrays and
                // lists are shared with the source, unlike Unity, which copies serialized fields
                // and points references within the cloned hierarchy at the new copies.
                var copy = (Component)c.Clone();
                copy.Register();
                copy.Owner = go;
                copy.OnCloned();
                go.Components.Add(copy);
                // Each component is woken as soon as it is copied, before the later components and
                // the children are cloned, unlike Unity, which runs Awake only once the whole copy
                // exists.
                if (copy is Behaviour b && go.activeInHierarchy) { b.Wake(); if (b.enabled) b.Send("OnEnable"); }
            }
            foreach (var ch in src.transform.Children.ToArray()) CloneTree(ch.gameObject, t);
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public string tag { get => Owner.tag; set => Owner.tag = value; }
        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Type t) => Owner.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => Owner.TryGetComponent(out c);
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => Owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
        internal virtual void OnCloned() { }
        internal override void DestroyNow()
        {
            if (Destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses and logs an error.
            if (this is Transform && !Owner.Destroyed) { Owner.DestroyNow(); return; }
            if (this is Behaviour b) b.Teardown();
            Owner?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetAsLastSibling() { if (_parent != null) { _parent.Children.Remove(this); _parent.Children.Add(this); } }
        public void SetAsFirstSibling() { if (_parent != null) { _parent.Children.Remove(this); _parent.Children.Insert(0, this); } }
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public void SetLocalPositionAndRotation(Vector3 pos, Quaternion rot) { localPosition = pos; localRotation = rot; }
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void Translate(Vector3 d) => localPosition += localRotation * d;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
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
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, Started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (!was && isActiveAndEnabled) { Wake(); Send("OnEnable"); }
                else if (was && !isActiveAndEnabled) Send("OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !Destroyed && Owner != null && Owner.activeInHierarchy;
        internal void Wake() { if (Awoken) return; Awoken = true; Send("Awake"); }
        internal void Send(string message) => PlayerLoop.Send(this, message);
        internal void Teardown()
        {
            if (isActiveAndEnabled) Send("OnDisable");
            if (Awoken) Send("OnDestroy");
        }
        internal override void OnCloned() { Awoken = false; Started = false; }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This is a plain constructor call, so no Awake or OnEnable is sent, unlike Unity, which
        /// calls both on a newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int min, int max) { } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
