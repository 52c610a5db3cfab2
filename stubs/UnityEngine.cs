// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.Rendering,
// UnityEngine.Rendering.HighDefinition, Unity.Collections). Not Unity: a plain object model with
// a fixed-step frame loop (Engine.Run), Unity's math, a straight-line NavMeshAgent, line casts
// against box colliders, audio that prints what starts playing, and rendering types that only
// keep what is set. Called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's engine for code run outside it. Every object sits in one global list, and
    /// Engine.Run steps time in 0.02 s frames, calling Start, Update, coroutines and LateUpdate by
    /// reflection. Navigation is straight-line, line casts test only box colliders, audio prints
    /// what plays, and rendering types keep only what is set on them.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public Object() { All.Add(this); }

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once, running OnDestroy and removing the object from every
        /// lookup, unlike Unity, which defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object o) { if (Alive(o)) o.Kill(); }
        internal virtual void Kill() { destroyed = true; All.Remove(this); }

        /// <summary>Live components (or GameObjects) of this type: in the scene and active.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            All.OfType<T>().Where(o => (o as Component)?.gameObject.activeInHierarchy ?? (o as GameObject)?.activeInHierarchy ?? false).ToArray();

        /// <summary>Clones the hierarchy into the scene: new components (field initialisers run), the
        /// public and [SerializeField] fields of scripts copied, engine components copied whole,
        /// references into the hierarchy pointed at the clones; then Awake.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject Clone(GameObject src, Transform parent)
            {
                var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
                go.SetActive(src.activeSelf);
                map[src] = go;
                map[src.transform] = go.transform;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = src.transform.localPosition;
                go.transform.localRotation = src.transform.localRotation;
                go.transform.localScale = src.transform.localScale;
                foreach (var c in src.components.Where(c => !(c is Transform)))
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    go.Attach(copy);
                    map[c] = copy;
                    pairs.Add((c, copy));
                }
                foreach (var child in src.transform.children) Clone(child.gameObject, go.transform);
                return go;
            }
            var root = Clone(original, null);
            root.name = original.name + "(Clone)";
            root.transform.position = position;
            root.transform.rotation = rotation;
            foreach (var (from, to) in pairs)
            {
                bool script = from is MonoBehaviour;
                for (var t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (script && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        object v = f.GetValue(from);
                        if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                        f.SetValue(to, v);
                    }
            }
            // Only Awake runs on the clones, unlike Unity, which also calls OnEnable on each
            // active script right after Awake.
            foreach (var (_, to) in pairs) if (to.gameObject.activeInHierarchy) Engine.Awake(to);
            return root;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>False for a prefab: it never wakes or updates.</summary>
        internal bool inScene = true;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(transform = new Transform());
        }

        public bool activeInHierarchy => !destroyed && activeSelf
            && (transform.parent == null ? inScene : transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !activeInHierarchy ? new T[0]
            : components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public static GameObject[] FindGameObjectsWithTag(string tag) => FindObjectsOfType<GameObject>().Where(g => g.tag == tag).ToArray();

        internal override void Kill()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            transform.SetParent(null);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            if (this is MonoBehaviour mb && mb.awoken) Engine.Call(this, "OnDestroy");
            gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<(IEnumerator routine, float at)> routines = new List<(IEnumerator, float)>();

        /// <summary>Runs to the first yield at once; the rest runs in the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Resume(routine);
            return new Coroutine();
        }

        private void Resume(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            // Only WaitForSecondsRealtime delays, and it is measured on Time.time. Any other yield
            // resumes next frame, including a nested coroutine, which Unity would wait for until
            // it finishes.
            float wait = routine.Current is WaitForSecondsRealtime w ? w.waitTime : 0f;
            routines.Add((routine, Time.time + wait));
        }

        internal void RunCoroutines()
        {
            var due = routines.Where(r => Time.time >= r.at - 1e-4f).ToList();
            foreach (var r in due)
            {
                routines.Remove(r);
                if (this) Resume(r.routine);
            }
        }
    }

    public sealed class Coroutine { }

    public sealed class WaitForSecondsRealtime
    {
        public float waitTime { get; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The stand-in's frame loop: each frame of 0.02 s runs pending Starts, Update,
    /// coroutines, then LateUpdate, on live components. Magic methods are found by reflection.</summary>
    public static class Engine
    {
        public const float Step = 0.02f;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / Step); i > 0; i--) Frame();
        }

        private static void Frame()
        {
            Time.deltaTime = Step;
            Time.time += Step;
            // FixedUpdate, OnEnable and OnDisable are never called here, unlike Unity.
            var live = Object.All.OfType<Component>().Where(c => c.gameObject.activeInHierarchy && (c as Behaviour)?.enabled != false).ToList();
            foreach (var mb in live.OfType<MonoBehaviour>())
                if (!mb.started && mb) { mb.started = true; Call(mb, "Start"); }
            foreach (var c in live) if (c) Call(c, "Update");
            foreach (var mb in live.OfType<MonoBehaviour>()) mb.RunCoroutines();
            foreach (var c in live) if (c) Call(c, "LateUpdate");
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour mb) mb.awoken = true;
            Call(c, "Awake");
        }

        internal static void Call(Component c, string name)
        {
            var key = (c.GetType(), name);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[engine] {c.name}.{name}: {e.InnerException}"); }
        }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        private Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition
                : parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            set
            {
                if (parentTransform == null) { localPosition = value; return; }
                Vector3 s = parentTransform.lossyScale, p = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
                localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// Only a direct child with exactly this name is found, unlike Unity, which also follows
        /// slash-separated paths.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) =>
            Angle(from, to) * (Dot(axis, Cross(from, to)) < 0f ? -1f : 1f);

        /// <summary>Turns current toward target by at most maxRadiansDelta; its length moves by at most maxMagnitudeDelta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float cm = current.magnitude, tm = target.magnitude;
            float mag = cm + Mathf.Clamp(tm - cm, -maxMagnitudeDelta, maxMagnitudeDelta);
            if (cm < 1e-6f || tm < 1e-6f) return target.normalized * mag;
            Vector3 a = current / cm, b = target / tm;
            float angle = Angle(a, b) * Mathf.Deg2Rad;
            if (angle <= maxRadiansDelta) return b * mag;
            Vector3 axis = Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f) axis = Cross(a, Math.Abs(a.y) < 0.99f ? up : forward);
            return Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * a * mag;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            double h = degrees * Mathf.Deg2Rad / 2;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }

        /// <summary>Rotates about Z, then X, then Y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 0.5f) r = new Vector3(1f, 0f, 0f);
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float k = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / k, (f.y + u.z) / k, k / 4f, (r.y - u.x) / k);
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>Z-X-Y Euler angles in degrees, each in 0..360.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, r = this * new Vector3(1f, 0f, 0f), u = this * Vector3.up;
                float ex = (float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f));
                float ey = (float)Math.Atan2(f.x, f.z), ez = (float)Math.Atan2(r.y, u.y);
                float D(float rad) => ((rad * Mathf.Rad2Deg) % 360f + 360f) % 360f;
                return new Vector3(D(ex), D(ey), D(ez));
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0), Rad2Deg = (float)(180.0 / Math.PI);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1e-44f);
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// The max is never returned here, unlike Unity's float Range, which includes it.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        /// <summary>The max is excluded; max at or below min gives min.</summary>
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// The size is neither scaled nor rotated with the transform, unlike Unity, whose bounds
        /// enclose the scaled, rotated collider in world space.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + transform.rotation * center, size);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
    }

    public class CharacterController : Collider
    {
        /// <summary>
        /// This is a plain field that starts true, unlike Unity, which derives it from the last
        /// Move.
        /// </summary>
        public bool isGrounded = true;
        public Vector3 velocity;
    }

    /// <summary>
    /// Nothing simulates this body; its flags are only stored.
    /// </summary>
    public class Rigidbody : Component { public bool isKinematic, useGravity = true; }

    public static class Physics
    {
        /// <summary>True when the segment crosses a non-trigger box collider on a layer in the mask.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Only box colliders on active objects are tested, so capsules and character
            // controllers are never hit.
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                // Triggers are always skipped, whatever queryTriggerInteraction says, unlike
                // Unity, where UseGlobal hits triggers by default.
                if (box.isTrigger || !box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Bounds b = box.bounds;
                float t0 = 0f, t1 = 1f;
                bool Slab(float s, float e, float lo, float hi)
                {
                    float d = e - s;
                    if (Math.Abs(d) < 1e-9f) return s >= lo && s <= hi;
                    float a = (lo - s) / d, c = (hi - s) / d;
                    t0 = Math.Max(t0, Math.Min(a, c));
                    t1 = Math.Min(t1, Math.Max(a, c));
                    return t0 <= t1;
                }
                if (Slab(start.x, end.x, b.min.x, b.max.x) && Slab(start.y, end.y, b.min.y, b.max.y) && Slab(start.z, end.z, b.min.z, b.max.z))
                    return true;
            }
            return false;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Disabled cameras are not filtered out, unlike Unity, which returns only an enabled
        /// camera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera");
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        /// <summary>
        /// Both are empty, so no tangents or bounds are ever computed.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name yields a shader, unlike Unity, which returns null for a shader it does not
        /// know.
        /// </summary>
        public static Shader Find(string name) =>
            Known.TryGetValue(name, out var s) && s ? s : Known[name] = new Shader { name = name, hideFlags = HideFlags.HideAndDontSave };
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            keywords.UnionWith(source.keywords);
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public void EnableKeyword(string k) => keywords.Add(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        /// <summary>
        /// This is true only for values set on this material, unlike Unity, which checks the
        /// shader's declared properties.
        /// </summary>
        public bool HasProperty(string n) => properties.ContainsKey(n);
        public void SetTexture(string n, Texture t) => properties[n] = t;
        public Texture GetTexture(string n) => properties.TryGetValue(n, out var t) ? t as Texture : null;
        public void SetTextureScale(string n, Vector2 v) => properties[n + "_ST.scale"] = v;
        public void SetTextureOffset(string n, Vector2 v) => properties[n + "_ST.offset"] = v;
        public void SetColor(string n, Color c) => properties[n] = c;
        public void SetFloat(string n, float f) => properties[n] = f;
    }

    public class Texture : Object
    {
        public int width, height, anisoLevel = 1;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// Neither does anything, because no pixel data is kept.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>False unless the bytes are a PNG; the size is read from its IHDR header.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only the size is read and no pixels are decoded; other formats fail, unlike Unity,
            // which also loads JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            int Be(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = Be(16);
            tex.height = Be(20);
            return true;
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        internal float Sample(int i) => i >= 0 && i < samples ? data[i * channels] : 0f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        /// <summary>
        /// playOnAwake is never read, unlike Unity, which starts the clip when the source awakes
        /// with it set.
        /// </summary>
        public bool playOnAwake = true, loop, mute;
        public AudioRolloffMode rolloffMode;
        private bool playing;
        private float startedAt;

        public bool isPlaying => playing && clip && (loop || Time.time - startedAt < clip.length);

        private void Announce(AudioClip c, float vol) =>
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[audio] {0}: {1} {2:0.00} s vol {3:0.##}", name, c.name, c.length, vol));

        public void Play()
        {
            if (!clip) return;
            Announce(clip, volume);
            playing = true;
            startedAt = Time.time;
        }

        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c) Announce(c, volume * volumeScale); }

        /// <summary>The samples playing now, times volume; zeros when silent.</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            bool on = isPlaying;
            // The channel argument is ignored and only the clip's first channel is read, with no
            // spatial blend or rolloff applied.
            int at = on ? (int)((Time.time - startedAt) * clip.frequency) : 0;
            for (int i = 0; i < samples.Length; i++) samples[i] = on ? clip.Sample(at + i) * volume : 0f;
        }
    }

    public class AudioLowPassFilter : Behaviour { }
}

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public struct NavMeshHit { }

    /// <summary>The level is all navmesh: a path is a straight line, walked at speed each frame.</summary>
    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int avoidancePriority = 50;
        private bool hasPath;
        private Vector3 destination;

        public Vector3 velocity { get; private set; }
        /// <summary>
        /// A path is never pending and always complete, since any destination is reached in a
        /// straight line.
        /// </summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 position) { transform.position = position; ResetPath(); return true; }

        private void Update()
        {
            Vector3 to = destination - transform.position;
            float dist = to.magnitude;
            if (!hasPath || !isOnNavMesh || dist <= stoppingDistance) { velocity = Vector3.zero; return; }
            // The agent moves at full speed at once, with no acceleration, and never turns, unlike
            // Unity's agent, which also rotates toward its path by angularSpeed.
            Vector3 move = to / dist * Math.Min(speed * Time.deltaTime, dist);
            transform.position += move;
            velocity = move / Time.deltaTime;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static void SetAlphaClipping(Material material, bool value)
        {
            material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f);
            if (value) material.EnableKeyword("_ALPHATEST_ON");
        }

        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        /// <summary>
        /// This does nothing and returns true, unlike HDRP, which resets the material's keywords
        /// and passes from its properties.
        /// </summary>
        public static bool ValidateMaterial(Material material) => true;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
