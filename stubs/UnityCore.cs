// Stand-in for UnityEngine's core object model (Object, GameObject, Component, MonoBehaviour, Transform),
// the frame loop that the example host drives (with its block of sound), Time, Cursor, Screen and the scene manager.
// Not the engine: only what LannoDor calls, behaving plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// The object is removed at once. Unity only defers destruction to the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            obj.destroyed = true;
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// This does nothing here, while Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().FirstOrDefault();

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            All.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes. Unity also calls OnEnable or OnDisable on the object's scripts.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform)) return transform;
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            Components.Add(c);
            foreach (var req in t.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(req.Type) == null) AddComponent(req.Type);
            if (c is MonoBehaviour mb) MonoBehaviour.Started(mb);
            return c;
        }
        public T GetComponent<T>() => Components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                list.AddRange(t.gameObject.Components.Where(c => !c.destroyed).OfType<T>());
                foreach (Transform child in t.Children.ToArray()) Walk(child);
            }
            Walk(transform);
            return list.ToArray();
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) MonoBehaviour.Stopped(mb);
            Components.Remove(c);
            c.destroyed = true;
        }
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray()) RemoveComponent(c);
            transform.SetParent(null);
            All.Remove(this);
            destroyed = true;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type Type;
        public RequireComponent(Type type) { Type = type; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Scripts. The example host's frame loop calls Awake when added, Update and LateUpdate
    /// each frame while active, and OnDestroy when destroyed.</summary>
    public class MonoBehaviour : Behaviour
    {
        static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        void Call(string method) => GetType().GetMethod(method, Any, null, Type.EmptyTypes, null)?.Invoke(this, null);
        /// <summary>
        /// Only Awake and OnEnable run when a script is added. Start is never called, though Unity
        /// calls it before the first Update.
        /// </summary>
        internal static void Started(MonoBehaviour mb) { Live.Add(mb); mb.Call("Awake"); mb.Call("OnEnable"); }
        internal static void Stopped(MonoBehaviour mb) { if (Live.Remove(mb)) mb.Call("OnDestroy"); }

        /// <summary>One frame of the player loop.</summary>
        public static void RunFrame()
        {
            // Audio is mixed on the frame loop before Update. In Unity, OnAudioFilterRead runs on
            // the audio thread.
            AudioListener.RunFrame(Time.unscaledDeltaTime);
            foreach (var mb in Live.ToArray()) if (!mb.destroyed && mb.isActiveAndEnabled) mb.Call("Update");
            foreach (var mb in Live.ToArray()) if (!mb.destroyed && mb.isActiveAndEnabled) mb.Call("LateUpdate");
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Local and world values are the same field, so a parent's position and rotation never
        /// apply, unlike in Unity.
        /// </summary>
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>
        /// worldPositionStays is ignored, and parenting moves nothing.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
        }
        public void SetAsLastSibling() { if (_parent == null) return; _parent.Children.Remove(this); _parent.Children.Add(this); }
        public void SetAsFirstSibling() { if (_parent == null) return; _parent.Children.Remove(this); _parent.Children.Insert(0, this); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public void Rotate(float x, float y, float z) => rotation = rotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        /// <summary>
        /// Only direct children are matched by exact name. Unity also accepts slash-separated
        /// paths.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.gameObject.name == n);
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>The size is sizeDelta plus the anchors' share of the parent's size, as in a layout pass.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : new Vector2(Screen.width, Screen.height);
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentSize.x, h = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentSize.y;
                return new Rect(-w * pivot.x, -h * pivot.y, w, h);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>Advances the clock by one frame (called by the example host's loop).</summary>
        public static void Advance(float dt) { deltaTime = unscaledDeltaTime = dt; time += dt; unscaledTime += dt; frameCount++; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        /// <summary>
        /// The cursor starts locked, while Unity's default is None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Application
    {
        /// <summary>Where the game keeps its save data; the example host points it at a folder of its own.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "save");
    }

    /// <summary>Hands on to System.Text.Json over public fields, as JsonUtility serializes them.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json also serializes public properties, which Unity's JsonUtility skips.
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        public static string ToJson(object obj) => obj == null ? "" : System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), new System.Text.Json.JsonSerializerOptions(Options) { WriteIndented = prettyPrint });
        public static T FromJson<T>(string json)
        {
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(json, Options); }
            catch (System.Text.Json.JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine(m);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public static class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;
        /// <summary>Raises sceneUnloaded (called by the example host).</summary>
        public static void Unload(string name) => sceneUnloaded?.Invoke(new Scene { name = name });
    }
}
