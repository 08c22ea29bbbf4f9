// Stand-in for the Unity engine: only the members the plugin calls, with a small frame loop
// (World) that plays Unity's messages, real transform maths and object copies. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public class Object
    {
        string _name = "";
        internal bool destroyed;

        public string name
        {
            get { return this is Component c ? c.gameObject.name : _name; }
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public override bool Equals(object o) { return o is Object u && this == u; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        public static void Destroy(Object o) { Destroy(o, 0f); }
        public static void Destroy(Object o, float t) { World.Destroy(o, t); }

        /// <summary>
        /// Only a GameObject can be copied in this stub, and a component throws
        /// InvalidCastException; Unity instead copies the component's GameObject and returns the
        /// matching component of the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var go = World.Copy((GameObject)(Object)original, parent);
            go.name = original.name + "(Clone)";
            go.transform.position = position;
            go.transform.rotation = rotation;
            if (go.activeInHierarchy) World.Activate(go, true);
            return (T)(Object)go;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return World.Find<T>(false); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return World.Find<T>(false); }
        internal Object Clone() { return (Object)MemberwiseClone(); }
    }

    public enum FindObjectsSortMode { None }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return World.Find<T>(true); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        string _tag = "Untagged";
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            World.objects.Add(this);
        }

        public string tag
        {
            get { return _tag; }
            set
            {
                if (!World.Tags.Contains(value)) throw new UnityException("Tag: " + value + " is not defined.");
                _tag = value;
            }
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool on)
        {
            if (activeSelf == on) return;
            bool was = activeInHierarchy;
            activeSelf = on;
            if (was != activeInHierarchy) World.Activate(this, on);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) World.Wake(mb);
            return c;
        }

        public T GetComponent<T>() { return GetComponents<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return GetComponents<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.awake && gameObject.activeInHierarchy) World.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return !destroyed && enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// There is no StartCoroutine in this stub, so a coroutine runs only when Start itself
        /// returns an IEnumerator, a form Unity supports alongside StartCoroutine.
        /// </summary>
        internal bool awake, started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return _parent; } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        /// <summary>
        /// Private in this stub, while Unity's Transform exposes lossyScale publicly.
        /// </summary>
        Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? q : _parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            if (p != null) scale = new Vector3(scale.x / p.lossyScale.x, scale.y / p.lossyScale.y, scale.z / p.lossyScale.z);
            localScale = scale;
        }

        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    /// <summary>
    /// A plain holder of sizeDelta here, not a component; in Unity RectTransform derives from
    /// Transform and belongs to a GameObject.
    /// </summary>
    public class RectTransform { public Vector2 sizeDelta; }

    public class Mesh : Object
    {
        /// <summary>
        /// Public arrays in this stub, so editing an element of one changes the mesh itself;
        /// Unity's vertices and similar properties hand out copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { normals = n.ToArray(); }
        /// <summary>
        /// The submesh index is ignored and index values are stored unchecked; Unity keeps one list
        /// per submesh and rejects indices that point past the vertices.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        internal Color? emission;
        public Material(string name) { this.name = name; }
        public Material(Material source) { name = source.name; color = source.color; emission = source.emission; }
        /// <summary>
        /// Any keyword other than _EMISSION is dropped in this stub, while Unity records every
        /// keyword enabled on a material.
        /// </summary>
        public void EnableKeyword(string keyword) { if (keyword == "_EMISSION") emission = emission ?? Color.black; }
        /// <summary>
        /// Every property name other than _EmissionColor sets the main colour here; Unity sets only
        /// the named property.
        /// </summary>
        public void SetColor(string property, Color c) { if (property == "_EmissionColor") emission = c; else color = c; }
    }

    public class AudioClip : Object { }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])value.Clone(); } }
        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { var m = mats.Length == 0 ? new Material[1] : sharedMaterials; m[0] = value; mats = m; }
        }
    }

    public class MeshRenderer : Renderer { }
    /// <summary>
    /// No physics runs in this stub, so colliders block, trigger and raycast nothing.
    /// </summary>
    public class Collider : Component { public bool enabled = true; }
    public class BoxCollider : Collider { }
    public enum LightType { Point }
    public class Light : Behaviour { public LightType type; public Color color = Color.white; public float range = 10f; }
    /// <summary>
    /// Always null in this stub; Unity returns the first enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour { public static Camera main { get { return null; } } }
    public class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    /// <summary>
    /// No members in this stub, unlike Unity's Debug with Log, LogWarning, LogError and the rest.
    /// </summary>
    public static class Debug { }
    /// <summary>
    /// Advanced only by World.Frame; Time.deltaTime and Unity's other clocks do not exist in this
    /// stub.
    /// </summary>
    public static class Time { public static float time { get; internal set; } }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
    }

    public static class Random
    {
        internal static System.Random rng = new System.Random();
        public static int Range(int min, int max) { return rng.Next(min, max); }
        /// <summary>
        /// Max is never returned here, as NextDouble stays below 1, though Unity's float Range
        /// includes it.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 right { get { return new Vector2(1, 0); } }
        public static Vector2 up { get { return new Vector2(0, 1); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 down { get { return new Vector3(0, -1, 0); } }
        public static Vector3 right { get { return new Vector3(1, 0, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public static Vector3 back { get { return new Vector3(0, 0, -1); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).magnitude < 1e-5f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        /// <summary>
        /// Equal within 1e-5 here; Unity's Vector3.Equals compares the components exactly, and only
        /// its == operator is approximate.
        /// </summary>
        public override bool Equals(object o) { return o is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float h = degrees * Mathf.PI / 360f, s = Mathf.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, Mathf.Cos(h));
        }

        // Unity's order: about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0); } }
        /// <summary>
        /// Exact comparison in this stub; Unity's Color == treats colours as equal when they differ
        /// by a tiny amount.
        /// </summary>
        public static bool operator ==(Color p, Color q) { return p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a; }
        public static bool operator !=(Color p, Color q) { return !(p == q); }
        public override bool Equals(object o) { return o is Color c && this == c; }
        public override int GetHashCode() { return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode(); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }

    public static class ColorUtility
    {
        // "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = default(Color);
            // Only hex forms are read here; Unity's parser also accepts a set of colour names such
            // as red.
            if (s == null || !s.StartsWith("#")) return false;
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            c = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents { get { return size / 2f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
    }

    // The stand-in's own frame loop and object registry.
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly HashSet<string> Tags = new HashSet<string> { "Untagged", "Player", "Platform" };
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly List<Routine> routines = new List<Routine>();
        static bool inFrame;

        class Routine { public MonoBehaviour owner; public IEnumerator body; public float until; }

        // An empty scene; loaded assets stay. The clock runs on, as Unity's does for the game's whole
        // run, because the plugin keeps its timers in statics.
        public static void New()
        {
            foreach (var go in objects.Where(o => !o.asset && o.transform.parent == null).ToList()) DestroyNow(go);
            doomed.Clear();
            routines.Clear();
        }

        // One frame: Start, Update, coroutines, then the late work (the map's tick), then due destroys.
        public static void Frame(float dt, Action late)
        {
            Time.time += dt;
            inFrame = true;
            var waiting = routines.ToList();
            foreach (var mb in Live())
            {
                if (mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                if (Send(mb, "Start") is IEnumerator e) Run(new Routine { owner = mb, body = e });
            }
            // LateUpdate, FixedUpdate and Unity's other messages besides Awake, OnEnable, Start,
            // Update, OnDisable and OnDestroy are never sent in this stub.
            foreach (var mb in Live()) if (mb.started && mb.isActiveAndEnabled) Send(mb, "Update");
            foreach (var r in waiting) if (Time.time >= r.until) Run(r);
            late?.Invoke();
            inFrame = false;
            var due = doomed.Where(d => d.Value <= Time.time).ToList();
            foreach (var d in due) { doomed.Remove(d); DestroyNow(d.Key); }
        }

        static List<MonoBehaviour> Live()
        {
            return objects.Where(o => !o.asset && o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
        }

        static void Run(Routine r)
        {
            routines.Remove(r);
            if (r.owner.destroyed || !r.owner.gameObject.activeInHierarchy || !r.body.MoveNext()) return;
            r.until = Time.time + (r.body.Current is WaitForSeconds w ? w.seconds : 0f);
            routines.Add(r);
        }

        internal static object Send(MonoBehaviour mb, string message)
        {
            for (Type t = mb.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m.Invoke(mb, null);
            }
            return null;
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.awake) { mb.awake = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        // A subtree coming into or going out of the active scene.
        internal static void Activate(GameObject go, bool on)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (on) Wake(mb);
                else if (mb.awake && mb.enabled) Send(mb, "OnDisable");
            }
            foreach (var t in go.transform.children.ToList()) if (t.gameObject.activeSelf) Activate(t.gameObject, on);
        }

        internal static void Destroy(Object o, float t)
        {
            if (ReferenceEquals(o, null)) return;
            // Outside a frame the object goes at once here; Unity's Destroy always waits until
            // after the current Update loop.
            if (t > 0f || inFrame) doomed.Add(new KeyValuePair<Object, float>(o, Time.time + t));
            else DestroyNow(o);
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                if (go.activeInHierarchy) Activate(go, false);
                Kill(go);
                go.transform._parent?.children.Remove(go.transform);
                go.transform._parent = null;
                return;
            }
            if (o is MonoBehaviour mb && mb.awake)
            {
                if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
            }
            if (o is Component c) c.gameObject.components.Remove(c);
            o.destroyed = true;
        }

        static void Kill(GameObject go)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) if (mb.awake) Send(mb, "OnDestroy");
            foreach (var t in go.transform.children.ToList()) Kill(t.gameObject);
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static T[] Find<T>(bool all) where T : Object
        {
            return objects.Where(o => all || (!o.asset && o.activeInHierarchy))
                .SelectMany(o => o.components).Where(c => !c.destroyed).OfType<T>().ToArray();
        }

        // A copy of a whole object tree, components included; nothing is woken yet.
        internal static GameObject Copy(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name) { layer = src.layer, activeSelf = src.activeSelf };
            go.tag = src.tag;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components.Where(c => !(c is Transform)))
            {
                // A shallow copy, so references to objects inside the source tree and shared lists
                // stay with the original; Unity's Instantiate copies serialized lists and
                // redirects references within the copied tree to the copy.
                var copy = (Component)c.Clone();
                copy.gameObject = go;
                if (copy is MonoBehaviour mb) mb.awake = mb.started = false;
                go.components.Add(copy);
            }
            foreach (Transform t in src.transform) Copy(t.gameObject, go.transform);
            return go;
        }

        // Marks a tree as a loaded asset: outside the scene, never updated.
        public static GameObject Asset(GameObject go)
        {
            go.asset = true;
            foreach (Transform t in go.transform) Asset(t.gameObject);
            return go;
        }
    }
}
