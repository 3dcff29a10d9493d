// Stand-in for the Unity engine (UnityEngine and its SceneManagement, Events and EventSystems parts):
// objects, components, the frame loop and the plain value types the plugin calls. No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public string name = "";

        public int GetInstanceID() { return id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        internal Object Copy() { Object copy = (Object)MemberwiseClone(); copy.id = ++nextId; return copy; }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)GameObject.Clone(g);
            if (original is Component c)
            {
                GameObject clone = GameObject.Clone(c.gameObject);
                return (T)(Object)clone.components[c.gameObject.components.IndexOf(c)];
            }
            return (T)original.Copy();
        }

        /// <summary>
        /// The rotation argument is ignored in this stub, unlike Unity, which gives the clone that
        /// rotation.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = GameObject.Clone(original);
            clone.transform.position = position;
            return clone;
        }

        /// <summary>
        /// Destruction is immediate in this stub, unlike Unity, which waits until the frame ends; a
        /// Transform here destroys its whole object, which Unity refuses.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject g) g.DestroyAll();
            else if (target is Transform t) t.gameObject.DestroyAll();
            else if (target is Component c) c.gameObject.RemoveComponent(c);
            else target.destroyed = true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the object into a scene kept across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored in this stub, unlike Unity, which orders the results by
            // instance ID when asked.
            return GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            live.Add(this);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) { active = value; }
        public Scene scene { get { return new Scene(!destroyed); } }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake is sent at once even to a component on an inactive object in this stub, unlike
            // Unity, which waits until the object becomes active.
            Engine.Send(component, "Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return transform.GetComponent<T>(); }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            return new GameObject(type.ToString(), typeof(Renderer), typeof(Collider));
        }

        internal void RemoveComponent(Component component)
        {
            if (component.destroyed) return;
            Engine.Send(component, "OnDestroy");
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (Component component in components.ToArray()) if (component != transform) RemoveComponent(component);
            if (transform.parent != null) transform.parent.children.Remove(transform);
            transform.destroyed = true;
            destroyed = true;
            live.Remove(this);
        }

        // Copies the object with its components and children; references inside the copy that
        // pointed into the original point into the copy.
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, null, map);
            clone.name = original.name + "(Clone)";
            foreach (Object copy in map.Values)
                for (Type type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(copy) is Object value && map.TryGetValue(value, out Object mapped)) field.SetValue(copy, mapped);
            foreach (Object copy in map.Values) if (copy is Component c && !(c is Transform)) Engine.Send(c, "Awake");
            return clone;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject clone = (GameObject)original.Copy();
            clone.components = new List<Component>();
            map[original] = clone;
            live.Add(clone);
            foreach (Component component in original.components)
            {
                Component copy = (Component)component.Copy();
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[component] = copy;
                if (component == original.transform)
                {
                    clone.transform = (Transform)copy;
                    clone.transform.children = new List<Transform>();
                    clone.transform.parent = parent;
                    if (parent != null) parent.children.Add(clone.transform);
                }
            }
            foreach (Transform child in original.transform.children) CloneTree(child.gameObject, clone.transform, map);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.components.OfType<T>().FirstOrDefault(); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public class Transform : Component
    {
        public Transform parent { get; internal set; }
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // Only parent positions add up in this stub, unlike Unity, where a parent's rotation
            // and scale also change the world position.
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }
        /// <summary>
        /// Fixed in this stub, unlike Unity, where forward follows the object's rotation.
        /// </summary>
        public Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        // The collider's local size; the host part gives it.
        public Vector3 size;
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.Scale(size, transform.localScale)); } }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader in this stub, unlike Unity, which returns null for a name it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; }
    }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads a PNG's header: the signature, then the IHDR chunk with the width and height.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the width and height are taken in this stub; Unity also decodes the pixels and
            // accepts JPG data, which is refused here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (width <= 0 || height <= 0) return false;
            tex.width = width;
            tex.height = height;
            return true;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Time
    {
        public static float time, unscaledTime;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int min, int max) { return max <= min ? min : random.Next(min, max); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only components on live objects are found in this stub, unlike Unity, which also
            // returns assets and other loaded objects such as materials.
            return GameObject.live.SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { IncludeFields = true };
        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        public static string ToJson(object obj) { return ToJson(obj, false); }
        /// <summary>
        /// System.Text.Json writes public properties here too, unlike Unity's JsonUtility, which
        /// skips properties and also writes private fields marked SerializeField.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) { return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Plain); }
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, Plain); }
    }

    /// <summary>The frame loop: the host part calls Frame, and nothing else runs the plugin.</summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Frame(float seconds)
        {
            // Both clocks advance alike in this stub, with no time scale, unlike Unity, where time
            // is scaled and unscaledTime is not.
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Mirror.Transport.Deliver();
            // Only Update and LateUpdate are sent by this loop; Unity also sends Start before a
            // behaviour's first Update.
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (Behaviour behaviour in GameObject.live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).OfType<Behaviour>())
                    if (behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        internal static void Send(Component target, string message)
        {
            if (!messages.TryGetValue((target.GetType(), message), out MethodInfo method))
            {
                for (Type type = target.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(target.GetType(), message)] = method;
            }
            if (method == null) return;
            // An exception from a message stops the whole frame in this stub, unlike Unity, which
            // logs it and goes on with the other behaviours.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }

        public void Expand(float amount) { size += new Vector3(amount, amount, amount); }
        public void Encapsulate(Bounds other)
        {
            Vector3 lo = new Vector3(Math.Min(min.x, other.min.x), Math.Min(min.y, other.min.y), Math.Min(min.z, other.min.z));
            Vector3 hi = new Vector3(Math.Max(max.x, other.max.x), Math.Max(max.y, other.max.y), Math.Max(max.z, other.max.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        public Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction action) { listeners.Add(action); }
        public void Invoke() { foreach (UnityAction action in listeners.ToArray()) action(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }
}
