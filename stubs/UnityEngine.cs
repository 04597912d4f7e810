// Stand-in for the Unity engine (a host program, not rebuilt): one static world of objects, game
// objects and components whose life cycle runs as Unity runs it, a frame at a time through
// Engine.RunFrame. Transforms carry translation only; a renderer draws nothing and its placeholder
// mesh is a unit cube; an asset bundle is the text format that the README describes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        // Every object not yet destroyed: scene objects, assets and ScriptableObjects alike.
        internal static readonly List<Object> Loaded = new List<Object>();
        internal bool destroyed;
        string objectName = "";

        public Object() { Loaded.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a || b ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Copy(original, parent, position, rotation);

        // A copy of a game object is parented and placed before any of it wakes, as in Unity.
        static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject source))
            {
                var clone = (T)original.MemberwiseClone();
                clone.destroyed = false;
                Loaded.Add(clone);
                clone.name = original.name + "(Clone)";
                return clone;
            }
            // References between the copied objects are pointed at their copies, as Unity does.
            var copies = new Dictionary<Object, Object>();
            var root = CloneHierarchy(source, copies);
            root.name = source.name + "(Clone)";
            foreach (var component in copies.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(component) is Object value && copies.TryGetValue(value, out var copy))
                            field.SetValue(component, copy);
            root.transform.SetParent(parent, false);
            if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation; }
            // The copies stay asleep until all of them are in place, then wake together.
            foreach (var pair in copies)
                if (pair.Key is GameObject sourceObject) ((GameObject)pair.Value).activeSelf = sourceObject.activeSelf;
            Engine.Wake(root);
            return (T)(Object)root;
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags, activeSelf = false };
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (var component in source.components.Skip(1))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.awoken = behaviour.started = false;
                Loaded.Add(clone);
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (var child in source.transform.children) CloneHierarchy(child.gameObject, copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.parent?.children.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken) Engine.SendMessage(behaviour, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            Loaded.Remove(obj);
            obj.destroyed = true;
        }

        // There is one scene, and it is never unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Loaded.OfType<T>().Where(obj => !(obj is Component component) || (includeInactive ? component.gameObject.inScene : component.gameObject.activeInHierarchy)).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Set on the root of an asset that a bundle loaded: outside the scene, never awake.
        internal bool isAsset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && inScene && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool inScene => transform.parent == null ? !isAsset : transform.parent.gameObject.inScene;

        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (activeInHierarchy || includeInactive ? components.OfType<T>() : Enumerable.Empty<T>())
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }
        public Vector3 right => Vector3.right;
        public Vector3 forward => Vector3.forward;
        public Transform parent { get => parentTransform; set => SetParent(value); }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            Engine.Wake(gameObject);
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            var low = Vector3.Min(min, bounds.min);
            var high = Vector3.Max(max, bounds.max);
            center = (low + high) * 0.5f;
            size = high - low;
        }

        public bool Contains(Vector3 point) => ClosestPoint(point).Equals(point);
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int> { ["Default"] = 0, ["Props"] = 6, ["Room"] = 8, ["ScanNode"] = 22 };

        public int value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static implicit operator int(LayerMask mask) => mask.value;
        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out var layer) ? layer : -1;
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Object.Loaded.OfType<Camera>().FirstOrDefault(camera => camera.enabled && camera.gameObject.activeInHierarchy && camera.gameObject.tag == "MainCamera");
    }

    public sealed class Shader : Object
    {
        public bool isSupported { get; set; } = true;
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
    }
    public sealed class Sprite : Object { }
    public sealed class Mesh : Object { }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties;
        readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            properties = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Texture GetTexture(string name) => properties.TryGetValue(name, out var value) ? value as Texture : null;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var value) && value is Color color ? color : default;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];

        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction / direction.magnitude;
            foreach (var collider in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!collider.enabled || collider.isTrigger && queryTriggerInteraction != QueryTriggerInteraction.Collide || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // The ray's entry into the box, slab by slab.
                float near = 0f, far = hitInfo.collider ? hitInfo.distance : maxDistance;
                var bounds = collider.bounds;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(direction[axis]) < 1E-8f)
                    {
                        if (origin[axis] < bounds.min[axis] || origin[axis] > bounds.max[axis]) near = float.PositiveInfinity;
                        continue;
                    }
                    float enter = (bounds.min[axis] - origin[axis]) / direction[axis], exit = (bounds.max[axis] - origin[axis]) / direction[axis];
                    near = Math.Max(near, Math.Min(enter, exit));
                    far = Math.Min(far, Math.Max(enter, exit));
                }
                if (near <= far) hitInfo = new RaycastHit { point = origin + direction * near, distance = near, collider = collider };
            }
            return hitInfo.collider;
        }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        // Host-facing: the labels drawn in the last frame's OnGUI, in order.
        public static readonly List<(Rect position, string text, Color color)> LabelsDrawn = new List<(Rect, string, Color)>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text, GUIStyle style) => LabelsDrawn.Add((position, text, color));
    }

    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var parents = new List<Transform>();
            foreach (var line in File.ReadAllLines(path).Where(line => line.Trim().Length > 0))
            {
                int depth = line.Length - line.TrimStart(' ').Length;
                var words = line.Trim().Split(' ');
                if (depth == 0 && !words[0].EndsWith(".prefab"))
                {
                    bundle.assets[words[0]] = new Sprite { name = Path.GetFileNameWithoutExtension(words[0]) };
                    continue;
                }
                var gameObject = new GameObject(depth == 0 ? Path.GetFileNameWithoutExtension(words[0]) : words[0]) { isAsset = depth == 0 };
                if (depth == 0) bundle.assets[words[0]] = gameObject;
                else gameObject.transform.SetParent(parents[depth - 1], false);
                if (words.Length == 4) gameObject.transform.localPosition = new Vector3(Parse(words[1]), Parse(words[2]), Parse(words[3]));
                var material = new Material(Shader.Find("Standard")) { name = gameObject.name };
                material.SetTexture("_MainTex", new Texture2D(1, 1));
                gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
                parents.RemoveRange(depth, parents.Count - depth);
                parents.Add(gameObject.transform);
            }
            return bundle;
        }

        static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
    }

    // Host-facing: runs the world a frame at a time, as the engine's player loop does.
    public static class Engine
    {
        public const float FrameTime = 0.1f;
        static readonly List<(MonoBehaviour owner, IEnumerator routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();

        public static void RunFrame()
        {
            Time.unscaledTime += FrameTime;
            Keyboard.current.BeginFrame();
            foreach (var behaviour in Running().Where(behaviour => !behaviour.started).ToArray())
            {
                behaviour.started = true;
                if (SendMessage(behaviour, "Start") is IEnumerator routine) StartCoroutine(behaviour, routine);
            }
            foreach (var behaviour in Running()) SendMessage(behaviour, "Update");
            foreach (var coroutine in Coroutines.ToArray())
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) Coroutines.Remove(coroutine);
                else Step(coroutine.owner, coroutine.routine);
            foreach (var behaviour in Running()) SendMessage(behaviour, "LateUpdate");
            GUI.LabelsDrawn.Clear();
            foreach (var behaviour in Running()) SendMessage(behaviour, "OnGUI");
        }

        public static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++) RunFrame();
        }

        // Destroys every object and starts the world again from time zero.
        public static void Reset()
        {
            foreach (var obj in Object.Loaded.ToArray()) obj.destroyed = true;
            Object.Loaded.Clear();
            Coroutines.Clear();
            GUI.LabelsDrawn.Clear();
            Time.unscaledTime = 0f;
            RenderSettings.fog = false;
            Application.isFocused = true;
        }

        static MonoBehaviour[] Running() => Object.Loaded.OfType<MonoBehaviour>().Where(behaviour => behaviour.enabled && behaviour.gameObject.activeInHierarchy).ToArray();

        // Awake runs on each component of the hierarchy that is active for the first time.
        internal static void Wake(GameObject gameObject)
        {
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>().Where(behaviour => !behaviour.awoken))
            {
                behaviour.awoken = true;
                SendMessage(behaviour, "Awake");
            }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (Step(owner, routine)) Coroutines.Add((owner, routine));
        }

        // Runs a coroutine to its next yield; false once it has ended.
        static bool Step(MonoBehaviour owner, IEnumerator routine)
        {
            try
            {
                if (routine.MoveNext()) return true;
            }
            catch (Exception error) { LogException(error); }
            Coroutines.RemoveAll(coroutine => coroutine.routine == routine);
            return false;
        }

        // Calls a message method such as Update by name, as Unity does, and logs what it throws.
        internal static object SendMessage(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { return method.Invoke(behaviour, null); }
                catch (TargetInvocationException error) { LogException(error.InnerException); }
                return null;
            }
            return null;
        }

        static void LogException(Exception error) => Console.WriteLine("[Error  :Unity Log] " + error.GetType().Name + ": " + error.Message);
    }
}
