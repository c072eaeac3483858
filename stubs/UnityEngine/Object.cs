// Stand-in for the Unity engine's object model: objects with instance ids, game objects with
// components, behaviours and the transform hierarchy. Objects are built in code; nothing renders.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> s_live = new List<Object>();
        private readonly int m_id;

        public Object()
        {
            m_id = ++s_nextId;
            s_live.Add(this);
        }

        public virtual string name { get; set; }

        public int GetInstanceID() { return m_id; }

        public override int GetHashCode() { return m_id; }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        /// <summary>
        /// Compares references only, and the bool conversion only tests for null; Unity's operators
        /// also make a destroyed object equal null, which cannot happen in this stub because
        /// nothing is ever destroyed.
        /// </summary>
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(a, b); }

        public static bool operator !=(Object a, Object b) { return !ReferenceEquals(a, b); }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null); }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public static class Resources
    {
        /// <summary>Every live object of T, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.s_live)
            {
                if (o is T t) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get { return m_active; } }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only sets the flag: Unity also runs OnEnable or OnDisable on the behaviours below, and a
        /// first Awake for those not yet woken, none of which happens here.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Creates the component and runs its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            m_components.Add(c);
            // Awake runs even on an inactive object here; Unity defers it until the object is
            // active in the hierarchy and follows it with OnEnable, which this stub never calls.
            MonoBehaviour.Invoke(c, "Awake");
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        /// <summary>This object's components first, then each child's subtree in order.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            for (int i = 0; i < go.transform.childCount; i++)
                Collect(go.transform.GetChild(i).gameObject, includeInactive, result);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>Runs the routine to its first yield now; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (co.Step()) FrameLoop.s_coroutines.Add(co);
            return co;
        }

        /// <summary>Calls a message method (Awake, Start, Update) declared anywhere on the type.</summary>
        internal static void Invoke(Component target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(target, null);
                return;
            }
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount { get { return m_children.Count; } }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform GetChild(int index) { return m_children[index]; }

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept; in Unity, when it is true,
        /// localScale and localRotation are changed so the world pose stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parent != null) parent.m_children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.m_children.Remove(this);
            parent.m_children.Add(this);
        }
    }

    /// <summary>
    /// Rect kept as anchors, pivot, sizeDelta and anchoredPosition; offsets and rect are derived
    /// from them and the parent's rect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, pivot); }
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Scale(sizeDelta, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var parentRect = parent as RectTransform;
                Vector2 parentSize = parentRect != null ? new Vector2(parentRect.rect.width, parentRect.rect.height) : Vector2.zero;
                Vector2 size = Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
    }
}
