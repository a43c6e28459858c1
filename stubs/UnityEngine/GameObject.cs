// Stand-in for the Unity engine: game objects, components and behaviours with the engine's plain
// life cycle (Awake when first active, OnEnable/OnDisable, Start before the first Update, OnDestroy).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Add(rect ? new RectTransform() : new Transform());
            if (components != null) foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Propagate(activeInHierarchy);
        }

        void Propagate(bool nowActive)
        {
            foreach (Component c in Components.ToArray()) if (c is Behaviour b) b.ActiveChanged(nowActive);
            foreach (Transform child in transform.Children.ToArray()) if (child.gameObject.active) child.gameObject.Propagate(nowActive);
        }

        internal void WakeTree() { if (activeInHierarchy) Propagate(true); }
        internal void SetActiveState() { Propagate(activeInHierarchy); }

        Component Add(Component c)
        {
            c.owner = this;
            Components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            Component c = Add((Component)Activator.CreateInstance(type, true));
            if (c is Behaviour b && activeInHierarchy) b.ActiveChanged(true);
            return c;
        }

        void ReplaceTransform(Transform replacement)
        {
            Transform old = transform;
            replacement.owner = this;
            Components[0] = replacement;
            replacement.CopyFrom(old);
        }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return GetComponentsInChildren(type, includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Tree(includeInactive).SelectMany(g => g.Components).OfType<T>().ToArray(); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return Tree(includeInactive).SelectMany(g => g.Components).Where(type.IsInstanceOfType).ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
        public Component GetComponentInParent(Type type)
        {
            // Unlike the generic overload above and unlike Unity, this overload also returns a
            // match from an inactive object.
            for (Transform t = transform; t != null; t = t.parent) { Component c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal GameObject CopyTree(Dictionary<object, object> map, Transform parent)
        {
            var copy = new GameObject(name) { active = active };
            map[this] = copy;
            if (transform is RectTransform) copy.ReplaceTransform(new RectTransform());
            copy.transform.CopyFrom(transform);
            map[transform] = copy.transform;
            foreach (Component c in Components.Skip(1))
            {
                // Each copy is a new instance of the same type with default field values, unlike
                // Unity's Instantiate, which copies serialized fields.
                Component n = copy.Add((Component)Activator.CreateInstance(c.GetType(), true));
                map[c] = n;
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.CopyTree(map, copy.transform);
            return copy;
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            Transform own = transform;
            foreach (Transform child in own.Children.ToArray()) child.gameObject.Dispose();
            own.SetParent(null, false);
            foreach (Component c in Components.ToArray()) c.Dispose();
            Live.Remove(this);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner?.transform; } }
        public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return owner.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return owner.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type); }
        internal override void Dispose()
        {
            if (destroyed) return;
            owner?.Components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started, live;
        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; if (awoken && owner != null) ActiveChanged(owner.activeInHierarchy); }
        }

        internal void ActiveChanged(bool nowActive)
        {
            if (nowActive && !awoken) { awoken = true; Engine.Behaviours.Add(this); Message("Awake"); }
            if (destroyed) return;
            bool shouldLive = nowActive && isEnabled;
            if (shouldLive == live) return;
            live = shouldLive;
            Message(live ? "OnEnable" : "OnDisable");
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            if (live) Message("OnDisable");
            if (awoken) Message("OnDestroy");
            live = false;
            Engine.Behaviours.Remove(this);
            base.Dispose();
        }

        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        /// <summary>Calls an engine message (Awake, Update, ...) declared anywhere in the class
        /// hierarchy, public or not, as the engine does.</summary>
        internal void Message(string method)
        {
            var key = new KeyValuePair<Type, string>(GetType(), method);
            if (!Messages.TryGetValue(key, out MethodInfo found))
            {
                for (Type t = GetType(); t != null && found == null && t != typeof(Behaviour); t = t.BaseType)
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = found;
            }
            if (found == null) return;
            try { found.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }
}
