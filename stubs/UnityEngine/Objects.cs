// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects that compare equal
// to null once destroyed, GameObjects with their components and hierarchy, Time, layers, and the
// MonoBehaviour messages (Awake, OnEnable, OnDisable, OnDestroy, Update, LateUpdate,
// OnApplicationQuit), sent by name as the engine does. Destroy acts at once, not at the frame's end.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;
        public string name;

        public int GetInstanceID() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null) return (a is null || a.m_destroyed) && (b is null || b.m_destroyed);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.m_destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Component
        {
            var list = new List<T>();
            foreach (GameObject go in GameObject.s_all)
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private bool m_dying;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private void Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (c is MonoBehaviour b)
            {
                // Awake and OnEnable are sent here even when the GameObject is inactive; Unity
                // delays Awake until the object is first active.
                Engine.Send(b, "Awake");
                if (b.isActiveAndEnabled) Engine.Send(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            T[] all = GetComponents<T>();
            return all.Length > 0 ? all[0] : null;
        }

        internal T[] GetComponents<T>() where T : Component
        {
            var list = new List<T>();
            foreach (Component c in m_components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return Array.Find(GetComponentsInChildren<Component>(includeInactive), type.IsInstanceOfType);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.m_children) Collect(child, includeInactive, list);
        }

        // OnEnable / OnDisable for the behaviours below whose state this changes
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            MonoBehaviour[] all = GetComponentsInChildren<MonoBehaviour>(true);
            bool[] was = Array.ConvertAll(all, b => b.isActiveAndEnabled);
            activeSelf = value;
            for (int i = 0; i < all.Length; i++)
                if (all[i].isActiveAndEnabled != was[i]) Engine.Send(all[i], value ? "OnEnable" : "OnDisable");
        }

        internal void DestroyTree()
        {
            if (m_dying) return;
            Transform[] tree = GetComponentsInChildren<Transform>(true);
            Component[] all = GetComponentsInChildren<Component>(true);
            foreach (Transform t in tree) t.gameObject.m_dying = true;
            foreach (Component c in all)
                if (c is MonoBehaviour b && b.isActiveAndEnabled) Engine.Send(b, "OnDisable");
            foreach (Component c in all)
                if (c is MonoBehaviour b) Engine.Send(b, "OnDestroy");
            transform.SetParent(null, false);
            foreach (Component c in all) c.m_destroyed = true;
            foreach (Transform t in tree)
            {
                t.gameObject.m_destroyed = true;
                s_all.Remove(t.gameObject);
            }
        }

        internal void RemoveComponent(Component c)
        {
            if (m_dying) return;
            if (c is MonoBehaviour b)
            {
                if (b.isActiveAndEnabled) Engine.Send(b, "OnDisable");
                Engine.Send(b, "OnDestroy");
            }
            m_components.Remove(c);
            c.m_destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                bool was = isActiveAndEnabled;
                m_enabled = value;
                if (this is MonoBehaviour b && was != isActiveAndEnabled) Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? m : parent.localToWorldMatrix * m;
            }
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parent == null ? value : parent.localToWorldMatrix.inverse.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parent != null) parent.m_children.Remove(this);
            parent = p;
            if (p != null) p.m_children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }
    }

    public static class Time
    {
        public static float time => unscaledTime;   // the stand-in's time scale is always 1
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class LayerMask
    {
        public static int NameToLayer(string name)
        {
            switch (name)
            {
                // Only these two names resolve, to fixed numbers; Unity takes layer numbers from
                // the project's settings and also knows built-in layers such as "Default", which
                // gives -1 here.
                case "piece": return 10;
                case "effect": return 11;
                default: return -1;
            }
        }
    }

    internal static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // a message is a parameterless method of that name, declared on the behaviour's type or a base
        internal static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            MethodInfo m;
            if (!s_messages.TryGetValue((type, message), out m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>
        /// This stub never sends Start; Unity calls Start once before a behaviour's first Update.
        /// </summary>
        internal static void SendAll(string message)
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (go.activeInHierarchy)
                    foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                        if (!b.m_destroyed && b.isActiveAndEnabled) Engine.Send(b, message);
        }
    }
}
