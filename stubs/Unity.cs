// Stand-in for UnityEngine: a plain object model with no rendering. GameObjects hold
// components and a Transform tree; MonoBehaviours get Awake, Start, Update and OnDestroy
// as Unity runs them, driven by Engine.Step, which the host calls once a frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";
        internal bool m_destroyed;

        // like Unity, a destroyed object compares equal to null
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once, children first, and the object compares equal to null
        /// straight away, whereas Unity destroys at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--) Destroy(go.transform.GetChild(i).gameObject);
                go.transform.SetParent(null, false);
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                go.m_destroyed = true;
                return;
            }
            Component comp = (Component)obj;
            comp.m_destroyed = true;
            comp.gameObject.m_components.Remove(comp);
            if (comp is MonoBehaviour mb) Engine.Remove(mb);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, and no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        /// <summary>
        /// Awake runs immediately, even on an inactive GameObject, while Unity delays Awake until
        /// the object is first active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) Engine.Add(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// worldPositionStays is ignored and position is left as it is, where Unity adjusts the
        /// local position to keep the world position when that argument is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!(this.parent is null)) this.parent.m_children.Remove(this);
            this.parent = parent;
            if (!(parent is null)) parent.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Here this is a plain field, so setting it runs no OnEnable or OnDisable as Unity's
        /// enabled property does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
    }

    /// <summary>The game loop: runs the behaviours' messages and keeps time and keys.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> _keys = new HashSet<KeyCode>();

        internal static void Add(MonoBehaviour mb)
        {
            _behaviours.Add(mb);
            Call(mb, "Awake");
        }

        internal static void Remove(MonoBehaviour mb)
        {
            _behaviours.Remove(mb);
            Call(mb, "OnDestroy");
        }

        /// <summary>Holds the key down for the next frame.</summary>
        public static void Press(KeyCode key) => _keys.Add(key);

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in _behaviours.ToArray())
            {
                if (mb.m_destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    Call(mb, "Start");
                }
                if (!mb.m_destroyed) Call(mb, "Update");
            }
            _keys.Clear();
        }

        private static void Call(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!_methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, message)] = m;
            }
            if (m != null) m.Invoke(mb, null);
        }
    }

    public static class Time
    {
        /// <summary>
        /// realtimeSinceStartup advances only by each Step's deltaTime, not by wall-clock time as
        /// in Unity.
        /// </summary>
        public static float time, deltaTime, realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine._keys.Contains(key);
    }

    public enum KeyCode { None = 0, Escape = 27, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate }

    public class Sprite : Object { }
    public class Font : Object { }

    public static class LayerMask
    {
        /// <summary>
        /// Only "UI" gives a layer here, and every other name gives -1, including Unity's other
        /// built-in layers such as Default.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "UI" ? 5 : -1;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}
