/*
 * Stand-in for UnityEngine's object model (Unity is the host engine and is not rebuilt here):
 * objects that compare equal to null once destroyed, GameObjects with a transform hierarchy and
 * components, Instantiate that copies a hierarchy the way Unity's serializer does (serialized
 * fields only, references inside the copy remapped), and Awake/OnEnable/OnDisable/OnDestroy sent
 * as objects become active or are destroyed. EngineLoop sends the per-frame messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public readonly Type type; public RequireComponent(Type type) { this.type = type; } }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool x = a, y = b; return x && y ? ReferenceEquals(a, b) : x == y; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, false, (position, rotation));
        public static void Destroy(Object obj, float t = 0f) { if (obj) EngineLoop.Schedule(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.Dispose(); }
        /// <summary>The stand-in has a single scene that is never unloaded, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void Dispose() { destroyed = true; }

        private static T Copy<T>(T original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? place) where T : Object
        {
            if (original is Component c) return (T)(Object)Copy(c.gameObject, parent, worldPositionStays, place).components[c.gameObject.components.IndexOf(c)];
            if (!(original is GameObject source)) { var o = (Object)Activator.CreateInstance(original.GetType(), true); Serializer.CopyFields(original, o, new Dictionary<Object, Object>()); o.name = original.name + "(Clone)"; return (T)o; }
            var map = new Dictionary<Object, Object>();
            var root = Shell(source, map);
            root.name = source.name + "(Clone)";
            root.activeSelf = false;
            if (parent is null)
            {
                root.transform.localPosition = place?.Item1 ?? source.transform.position;
                root.transform.localRotation = place?.Item2 ?? source.transform.rotation;
            }
            else
            {
                root.transform.Attach(parent);
                if (worldPositionStays) { root.transform.position = source.transform.position; root.transform.rotation = source.transform.rotation; }
            }
            foreach (var pair in map) if (pair.Key is Component from && !(from is Transform)) Serializer.CopyFields(from, pair.Value, map);
            root.activeSelf = source.activeSelf;
            EngineLoop.Sync(root);
            return (T)(Object)root;
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            g.activeSelf = source.activeSelf;
            map[source] = g; map[source.transform] = g.transform;
            g.transform.localPosition = source.transform.localPosition;
            g.transform.localRotation = source.transform.localRotation;
            g.transform.localScale = source.transform.localScale;
            foreach (var c in source.components.Where(x => !(x is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = g; g.components.Add(copy); map[c] = copy;
            }
            foreach (var child in source.transform.children) Shell(child.gameObject, map).transform.Attach(g.transform);
            return g;
        }
    }

    /// <summary>
    /// Copies what Unity would serialize: public or [SerializeField] fields that are not static,
    /// readonly or [NonSerialized], of primitive, string, enum, Object, [Serializable], array or
    /// List types. Objects inside the copied hierarchy are remapped to their copies.
    /// </summary>
    internal static class Serializer
    {
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        f.SetValue(to, Copy(f.GetValue(from), map));
        }

        private static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
            (t.IsArray && Serializable(t.GetElementType())) ||
            (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])) ||
            t.IsDefined(typeof(SerializableAttribute), false);

        private static object Copy(object v, Dictionary<Object, Object> map)
        {
            if (v is null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (v is Array a)
            {
                var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map), i);
                return r;
            }
            var copy = Activator.CreateInstance(v.GetType(), true);
            if (v is IList list) { foreach (var item in list) ((IList)copy).Add(Copy(item, map)); return copy; }
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        /// <summary>
        /// Any integer is stored here, while Unity rejects a layer outside 0..31 and reports an
        /// error.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (activeSelf == value) return; activeSelf = value; EngineLoop.Sync(this); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(x => need.type.IsInstanceOfType(x))) AddComponent(need.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this; components.Add(c);
            EngineLoop.Sync(this);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (var child in g.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        /// <summary>
        /// Every object up the parent chain is searched whether it is active or not, unlike Unity,
        /// which by default skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Dispose();
            foreach (var c in components.ToArray()) EngineLoop.Retire(c);
            destroyed = true;
            transform.Attach(null);
            EngineLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, started, enableSent;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        /// <summary>
        /// Any component can be retired and removed here, including the Transform, which Unity
        /// refuses to destroy and reports as an error instead.
        /// </summary>
        internal override void Dispose()
        {
            if (destroyed) return;
            EngineLoop.Retire(this);
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool on = true;
        public bool enabled { get => on; set { if (on == value) return; on = value; EngineLoop.Sync(owner); } }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Only direct children whose name matches exactly are found, unlike Unity, whose Find also
        /// follows a path of names separated by slashes.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        internal void Attach(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var pos = position; var rot = rotation;
            Attach(p);
            if (worldPositionStays) { position = pos; rotation = rot; }
            EngineLoop.Sync(gameObject);
        }
        public bool IsChildOf(Transform t)
        {
            for (var x = this; !(x is null); x = x.parentTransform) if (x == t) return true;
            return false;
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = parentTransform is null ? p : parentTransform.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }
}
