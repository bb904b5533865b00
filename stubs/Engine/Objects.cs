// Stand-in for the engine's object model (UnityEngine): objects, game objects, components and
// behaviours, with the lifecycle messages, Instantiate, Destroy and the Find calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every component in one world list and sends lifecycle messages by reflection. A
    /// component gets Awake, then OnEnable while its object is active in the hierarchy, and
    /// SetActive wakes or sleeps only the objects whose activity changed. Instantiate copies a
    /// hierarchy along with its public and SerializeField fields, and remaps references that point
    /// inside the copied hierarchy.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type type) { Types = new[] { type }; }
        public RequireComponent(Type type, Type type2) { Types = new[] { type, type2 }; }
        public RequireComponent(Type type, Type type2, Type type3) { Types = new[] { type, type2, type3 }; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public class Object
    {
        internal bool destroyed;
        string objectName = string.Empty;
        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, position, rotation);
        public static void Destroy(Object obj) { if (obj != null) World.PendingDestroy.Add(obj); }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        /// <summary>
        /// The sort mode is ignored, and results keep the order in which components were added to
        /// the world list.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            World.Components.Where(c => !c.destroyed && c is T && (inactive == FindObjectsInactive.Include || c.gameObject.activeInHierarchy)).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object, whereas Unity also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public struct Scene { public string name; }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        public Transform transform { get; private set; }
        public Scene scene => new() { name = World.SceneName };
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            World.CreatedWhilePlaying(this);
            transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in types) AddComponent(type);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            primitive.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "Default" };
            // Every primitive gets a BoxCollider, whereas Unity gives a sphere a SphereCollider, a
            // capsule or cylinder a CapsuleCollider, and a plane or quad a MeshCollider.
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && transform != null) return transform;
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in require.Types)
                    if (GetComponent(needed) == null) AddComponent(needed);
            var component = Attach(type);
            if (activeInHierarchy) Lifecycle.Wake(component);
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            World.Components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = Subtree().Where(g => g.activeInHierarchy).ToHashSet();
            active = value;
            foreach (var g in Subtree())
            {
                var now = g.activeInHierarchy;
                if (now == before.Contains(g)) continue;
                foreach (var component in g.components.ToArray())
                    if (now) Lifecycle.Wake(component); else Lifecycle.Sleep(component);
            }
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Subtree()) yield return g;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>Activity counts from this object down, so a prefab kept under an inactive holder
        /// finds its own children as a prefab asset does.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Below(gameObject, includeInactive).SelectMany(g => g.components.Where(c => !c.destroyed).OfType<T>()).ToArray();

        static IEnumerable<GameObject> Below(GameObject root, bool includeInactive) =>
            includeInactive || root.activeSelf
                ? root.transform.children.SelectMany(child => Below(child.gameObject, includeInactive)).Prepend(root)
                : Enumerable.Empty<GameObject>();
        /// <summary>
        /// Inactive ancestors are searched too, whereas Unity's call without includeInactive skips
        /// inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool enabledState = true;
        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                if (!awake || !gameObject.activeInHierarchy) return;
                Lifecycle.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledState && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    /// <summary>Finds and sends the lifecycle messages by name, as the engine does.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        static MethodInfo Find(Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out var method)) return method;
            for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, message)] = method;
        }

        public static bool Has(Component component, string message) => Find(component.GetType(), message) != null;

        public static void Send(Component component, string message)
        {
            var method = Find(component.GetType(), message);
            if (method == null) return;
            var peer = World.CurrentPeer;
            World.CurrentPeer = World.PeerOf(component);
            try { method.Invoke(component, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
            finally { World.CurrentPeer = peer; }
        }

        public static void Wake(Component component)
        {
            if (component.destroyed) return;
            if (!component.awake) { component.awake = true; Send(component, "Awake"); }
            if (component is Behaviour behaviour && behaviour.enabledState && component.gameObject.activeInHierarchy) Send(component, "OnEnable");
        }

        public static void Sleep(Component component)
        {
            if (component is Behaviour behaviour && behaviour.enabledState && component.awake) Send(component, "OnDisable");
        }
    }

    /// <summary>Clones a hierarchy: new components, serialized fields copied, inner references remapped.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            var source = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = Copy(source, null, map);
            root.name = source.name + "(Clone)";
            root.transform.position = position ?? source.transform.position;
            root.transform.rotation = rotation ?? source.transform.rotation;
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            foreach (var pair in map)
                if (pair.Key is GameObject from && !from.activeSelf) ((GameObject)pair.Value).active = false;
            if (root.activeInHierarchy)
                foreach (var clone in root.Subtree().Where(x => x.activeInHierarchy).ToArray())
                    foreach (var component in clone.components.ToArray()) Lifecycle.Wake(component);
            return map[original];
        }

        static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.CopyLocal(source.transform);
            if (parent != null) clone.transform.SetParent(parent, false);
            foreach (var component in source.components.Where(c => !c.destroyed && c is not Transform))
                map[component] = clone.Attach(component.GetType());
            foreach (var child in source.transform.children) Copy(child.gameObject, clone.transform, map);
            return clone;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false))) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                var copy = (Array)array.Clone();
                for (var i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            // Other references, such as lists or plain serializable classes, stay shared between
            // the original and the clone, whereas Unity gives the clone its own copies.
            return value;
        }
    }

}
