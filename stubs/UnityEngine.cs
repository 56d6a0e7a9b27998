/*
 * Stand-in for the Unity engine: objects, components, the transform tree, the frame loop, time,
 * the cursor flag, canvases and JsonUtility. It holds state and draws nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which delays it to the end of the
        /// current frame; here a destroyed object reads as null straight away.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject) gameObject.DestroyTree();
            else if (target is Component component && !component.destroyed)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
                Engine.Call(component, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.Roots.Add(this);
            foreach (Type type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the behaviours
        /// beneath.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once even on an inactive object, unlike Unity, which waits until the
            // object first becomes active; this stub sends no OnEnable or Start.
            Engine.Call(component, "Awake");
            return component;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree()
            .Where(item => includeInactive || item.activeInHierarchy).SelectMany(item => item.components.OfType<T>()).ToArray();

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            transform.SetParent(null);
            Engine.Roots.Remove(this);
            destroyed = true;
            foreach (Component component in components.ToList())
            {
                component.destroyed = true;
                Engine.Call(component, "OnDestroy");
            }
        }

        /// The objects of this subtree in hierarchy order.
        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject item in child.gameObject.Tree()) yield return item;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject item in gameObject.Tree())
                if (includeInactive || item.activeInHierarchy)
                    if (item.GetComponent(typeof(T)) is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// StartCoroutine only queues the routine, so its first step runs in the next frame, unlike
    /// Unity, which runs it to its first yield at once. Here any yielded value waits exactly one
    /// frame, and only destroying the owner stops the routine, while Unity also stops it when the
    /// object is deactivated.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// Runs the routine one step a frame, after Update, while this behaviour lives.
        public void StartCoroutine(IEnumerator routine) => Engine.Routines.Add((this, routine));
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored, where Unity adjusts the local values to keep the world
        /// placement.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            if (parent == null) Engine.Roots.Remove(gameObject);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            else if (!gameObject.destroyed) Engine.Roots.Add(gameObject);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
        /// A screen-space canvas root covers a 1920 x 1080 screen.
        public Rect rect => gameObject.GetComponent<Canvas>() != null
            ? new Rect(0, 0, 1920, 1080) : new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool pixelPerfect;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Cursor
    {
        public static bool visible = true;
    }

    /// The frame loop: one RunFrame is one frame of dt seconds.
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> Routines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        public static IReadOnlyList<GameObject> RootObjects => Roots;

        public static void RunFrame(float dt)
        {
            Time.unscaledTime += dt;
            InputSystem.Keyboard.current.BeginFrame();
            InputSystem.Mouse.current.BeginFrame();
            Mirror.NetworkServer.Dispatch();
            Mirror.NetworkClient.Dispatch();
            List<MonoBehaviour> live = Roots.ToList().SelectMany(root => root.Tree())
                .SelectMany(item => item.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour behaviour in live)
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            foreach (var (owner, routine) in Routines.ToList())
                if (!owner || !routine.MoveNext()) Routines.Remove((owner, routine));
            foreach (MonoBehaviour behaviour in live)
                if (behaviour.isActiveAndEnabled) Call(behaviour, "LateUpdate");
        }

        internal static void Call(Component component, string message)
        {
            Type type = component.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; method == null && at != null; at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            if (method != null) Guard(() => method.Invoke(component, null));
        }

        /// Logs an exception of the game's code, as Unity does, and goes on.
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Console.WriteLine("[exception] " + (e is TargetInvocationException ? e.InnerException : e)); }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color Lerp(Color from, Color to, float t) => new Color(from.r + (to.r - from.r) * t,
            from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    /// Unity serializes public fields; this hands on to System.Text.Json with fields included.
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// System.Text.Json also writes and reads public properties, which Unity's JsonUtility
        /// skips.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint });
        public static T FromJson<T>(string json) =>
            JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }
}
