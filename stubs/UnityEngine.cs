// Stand-in for UnityEngine (core): an object tree without a renderer. GameObjects with an active
// flag, a Transform (or RectTransform) hierarchy and components found by type; Destroy makes an
// object compare equal to null as in Unity; Instantiate clones a whole subtree.
using System.Diagnostics;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Unity compares by reference; only null-ness is special.
    public class Object : Il2CppObjectBase
    {
        private static readonly HashSet<Object> Live = new();
        internal bool _destroyed;
        public Object() { lock (Live) Live.Add(this); }
        public virtual string name { get; set; } = "";

        public static bool operator ==(Object a, Object b) => !a ? !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;

        // Destruction is immediate here (Unity defers it to the end of the frame).
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            // Destroying a Transform does nothing here; Unity also refuses to destroy it, but it
            // logs an error.
            if (obj is GameObject go) { go.transform.SetParent(null, false); go.Kill(); }
            else if (obj is Component c && c is not Transform) { c.gameObject.components.Remove(c); c.Kill(); }
            else if (obj is not Component) obj.Kill();
        }

        internal virtual void Kill() { _destroyed = true; lock (Live) Live.Remove(this); }

        public static Object FindObjectOfType(Type type)
        {
            lock (Live) return Live.FirstOrDefault(o => type.IsInstanceOfType(o) && (o is not Component c || c.gameObject.activeInHierarchy));
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            source.CloneInto(map);
            // References inside the subtree point at the copies; runtime listeners are not copied.
            foreach (var copy in map.Values)
                for (var t = copy.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(copy);
                        if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(copy, n);
                        else if (v is Events.UnityEventBase e) f.SetValue(copy, Activator.CreateInstance(e.GetType()));
                        else if (v is List<Transform> kids) f.SetValue(copy, kids.Select(k => (Transform)map[k]).ToList());
                        else if (v is List<Component> parts) f.SetValue(copy, parts.Select(k => (Component)map[k]).ToList());
                    }
            var root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            root.transform._parent = null;
            root.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        internal Object CopyTracked()
        {
            var copy = (Object)CopyObject();
            lock (Live) Live.Add(copy);
            return copy;
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { _gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity would also call OnEnable or OnDisable on the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { _gameObject = this };
            // A RectTransform takes the place of the plain Transform, keeping parent and children.
            if (c is RectTransform rect) { if (transform is RectTransform) return null; rect.TakeOver(transform); components[0] = rect; }
            else components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        internal void CloneInto(Dictionary<Object, Object> map)
        {
            map[this] = CopyTracked();
            foreach (var c in components) map[c] = c.CopyTracked();
            foreach (var child in transform._children) child.gameObject.CloneInto(map);
        }

        internal override void Kill()
        {
            foreach (var child in transform._children.ToList()) child.gameObject.Kill();
            foreach (var c in components) c.Kill();
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject.name; set => _gameObject.name = value; }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.Walk<T>(includeInactive).FirstOrDefault();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new();

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// worldPositionStays is ignored here, and no world pose exists. When it is true, Unity
        /// rewrites the local position, rotation and scale to keep the world pose.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        // Looks a child up by name, or a descendant by a "a/b" path; inactive objects count too.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at._children.FirstOrDefault(c => c.gameObject.name == part);
                if (at is null) return null;
            }
            return at;
        }

        internal IEnumerable<T> Walk<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            foreach (var c in gameObject.components.OfType<T>().ToList()) yield return c;
            foreach (var child in _children.ToList())
                foreach (var c in child.Walk<T>(includeInactive)) yield return c;
        }

        internal void TakeOver(Transform old)
        {
            _parent = old._parent; _children = old._children; localScale = old.localScale; localRotation = old.localRotation;
            if (_parent is not null) _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var child in _children) child._parent = this;
            old.Kill();
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        // The size is the parent's size spanned by the anchors plus sizeDelta; without a
        // RectTransform parent it is sizeDelta alone.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p) { var ps = p.rect; size += Vector2.Scale(new Vector2(ps.width, ps.height), anchorMax - anchorMin); }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// format and mipChain are ignored and no pixels are stored here, only the width and
        /// height.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public static class ImageConversion
    {
        // Reads only the PNG signature and the IHDR width and height; other data is refused.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            // Unity also accepts JPG data and decodes the pixels; here markNonReadable is ignored
            // and only the texture size changes.
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data is null || data.Length < 24 || Enumerable.Range(0, 8).Any(i => data[i] != sig[i])) return false;
            int Read(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            tex.Resize(Read(16), Read(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped here, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    // Only rotations about z are made here; the angle is kept in degrees.
    public struct Quaternion
    {
        public float z { get; private set; }
        public static Quaternion identity => new();
        public static Quaternion Euler(float x, float y, float z) => new() { z = z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws when min exceeds max; Unity's Mathf.Clamp does not throw.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Both read the wall clock since Time was first used and change during a frame. In Unity,
        /// time is taken at the frame start and follows timeScale.
        /// </summary>
        public static float time => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    // No pointer device is attached to this stand-in, so no mouse button is ever held.
    public static class Input
    {
        public static bool GetMouseButton(int button) => false;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
