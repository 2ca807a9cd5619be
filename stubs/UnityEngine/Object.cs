// Stand-in for UnityEngine's objects and scene (plain, not Unity's code): GameObjects with their
// components, prefabs that do not wake, placed copies that do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>A copy, field by field.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

        /// <summary>Places a copy of a prefab in the world: it wakes.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Clone(false);
            copy.transform.position = position;
            copy.SetActive(true);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null || go.m_destroyed) return;
            go.m_destroyed = true;
            if (GameObject.s_scene.Remove(go))
                foreach (Component c in go.m_components.ToList()) Engine.Call(c, "OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>The placed, awake objects, in the order they woke.</summary>
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_destroyed;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            s_scene.Add(this);
            transform = AddComponent<RectTransform>();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (activeSelf) Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        /// <summary>An inactive object is a prefab: its components wake when it is activated.</summary>
        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            if (!value) { s_scene.Remove(this); return; }
            s_scene.Add(this);
            foreach (Component c in m_components.ToList()) Engine.Call(c, "Awake");
        }

        /// <summary>A copy with its components' fields; references to the object itself and its
        /// own components point at the copy's.</summary>
        internal GameObject Clone(bool active)
        {
            GameObject copy = new GameObject(name);
            copy.SetActive(false);
            copy.m_components.Clear();
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [this] = copy };
            foreach (Component c in m_components)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = n;
                copy.m_components.Add(n);
            }
            foreach (Component c in m_components)
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v != null && map.TryGetValue(v, out object m)) v = m;
                        f.SetValue(map[c], v);
                    }
            copy.transform = (Transform)map[transform];
            copy.SetActive(active);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component
    {
        internal bool m_started;
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
    }

    public class RectTransform : Transform
    {
        public Rect rect;
    }

    /// <summary>The host's side of the engine: runs a frame as the engine does.</summary>
    public static class Engine
    {
        public const float FrameTime = 0.1f;
        /// <summary>Player input waiting for the next frame's GUI passes.</summary>
        public static readonly List<Event> Input = new List<Event>();
        /// <summary>What the last GUI pass drew, a line a row.</summary>
        public static List<string> Drawn = new List<string>();

        public static void Frame()
        {
            Time.frameCount++;
            Time.time += FrameTime;
            foreach (MonoBehaviour b in Behaviours())
                if (!b.m_started && !b.gameObject.m_destroyed) { b.m_started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours())
                if (b.m_started && !b.gameObject.m_destroyed) Call(b, "Update");
            // One pass for each input event, then the repaint pass, which is what shows.
            var events = Input.ToList();
            Input.Clear();
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                Event.current = e;
                GUI.BeginPass();
                foreach (MonoBehaviour b in Behaviours()) Call(b, "OnGUI");
            }
            Event.current = null;
            Drawn = GUI.s_drawn;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return GameObject.s_scene.ToList().SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
        }

        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(c.GetType().Name + "." + method + ": " + e.InnerException); }
                return;
            }
        }

        /// <summary>A new run of the game: the scene, the clock and the GUI state start over.</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.s_scene.ToList()) Object.Destroy(g);
            GameObject.s_scene.Clear();
            Input.Clear();
            Drawn = new List<string>();
            Time.time = 0f;
            Time.frameCount = 0;
            GUI.FocusControl(null);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }
}
