// Stand-in for the Unity engine: the members the mod calls, doing the work in plain C#.
// Objects, components and their life cycle, transforms and their maths, meshes, a flat land and
// box colliders for ray casts, and a loop (Engine.Step) that advances time. Nothing is drawn,
// played or moved by physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);

        /// <summary>Clones a hierarchy with its components and serializable fields; references inside
        /// the clone point at the clone's own parts. The clone wakes when it is active in the scene.</summary>
        static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original is GameObject g ? g : (original as Component).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParent(parent, false);
            if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation.Value; }
            foreach (KeyValuePair<object, object> pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            root.WakeAll();
            return original is GameObject ? root as T : map[original] as T;
        }

        /// <summary>Keeps an object when the session ends (Application.Quit).</summary>
        public static void DontDestroyOnLoad(Object target) => ((target as GameObject) ?? (target as Component).gameObject).m_keep = true;

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.m_gameObject = copy;
                copy.m_components.Add(made);
                map[c] = made;
            }
            foreach (Transform child in source.transform.m_children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        static IEnumerable<FieldInfo> Serialized(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly) yield return f;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Serialized(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Object o) return map.TryGetValue(o, out object inside) ? inside : o;
            if (value is Array a)
            {
                Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if ((value.GetType().Attributes & TypeAttributes.Serializable) == 0) return value;
            object made = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, made, map);
            return made;
        }

        /// <summary>Destroys an object: OnDestroy runs on its awake behaviours, and it then compares
        /// equal to null.</summary>
        public static void Destroy(Object obj)
        {
            // Here the object is destroyed at once, so it compares equal to null on the very next
            // line, unlike Unity, which puts off the actual destruction until after the current
            // Update loop.
            if (obj == null) return;
            if (obj is Component c && !(c is Transform))
            {
                c.gameObject.m_components.Remove(c);
                c.Kill();
                return;
            }
            // A Transform passed in destroys its whole GameObject in this stub, whereas Unity
            // refuses to destroy a Transform component and logs an error instead.
            GameObject go = obj is GameObject g ? g : ((Transform)obj).gameObject;
            go.transform.SetParent(null, true);
            go.Kill();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.s_roots.ToList().SelectMany(r => r.GetComponentsInChildren<Component>(false))
                .OfType<T>().ToArray();
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true, m_keep;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            Engine.s_roots.Add(this);
        }

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy) WakeAll();
        }

        internal void WakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToList()) if (c is MonoBehaviour b) b.Wake();
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.WakeAll();
        }

        internal void Kill()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Kill();
            foreach (Component c in m_components.ToList()) c.Kill();
            m_destroyed = true;
            Engine.s_roots.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        internal virtual void Kill() { m_destroyed = true; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator m_routine;
        internal float m_resumeAt;
    }

    /// <summary>Awake when it wakes in an active object, Start before its first Update, Update on every
    /// step of the engine, OnDestroy when it is destroyed after waking.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;
        internal readonly List<Coroutine> m_routines = new List<Coroutine>();

        /// <summary>
        /// Only Awake, Start, Update and OnDestroy are ever called here; OnEnable and OnDisable
        /// never run, unlike Unity, which calls them on waking, on SetActive and when enabled
        /// changes.
        /// </summary>
        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            Engine.s_behaviours.Add(this);
            Call("Awake");
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }

        internal override void Kill()
        {
            if (m_destroyed) return;
            m_routines.Clear();
            Engine.s_behaviours.Remove(this);
            if (m_awake) Call("OnDestroy");
            m_destroyed = true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A coroutine starts even when the object is inactive, unlike Unity, which refuses to
            // start one on an inactive GameObject and logs an error.
            var c = new Coroutine { m_routine = routine };
            m_routines.Add(c);
            Advance(c);
            return c;
        }


        internal void Advance(Coroutine c)
        {
            if (!c.m_routine.MoveNext()) { m_routines.Remove(c); return; }
            // Any yielded value other than WaitForSeconds, including a nested Coroutine or
            // IEnumerator, resumes on the next step here, whereas Unity waits for a nested routine
            // to finish first.
            c.m_resumeAt = c.m_routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : Time.time;
        }
    }

    /// <summary>The engine's loop. A step advances the clock, runs Start where it has not run yet, then
    /// Update and the coroutines that are due.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            List<MonoBehaviour> live = s_behaviours.ToList();
            foreach (MonoBehaviour b in live)
                if (Runs(b) && !b.m_started) { b.m_started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in live)
                if (Runs(b) && b.m_started) b.Call("Update");
            // Coroutines keep advancing while their object is inactive or the behaviour is
            // disabled, since only destruction is checked; Unity stops every coroutine on a
            // behaviour when its GameObject is deactivated.
            foreach (MonoBehaviour b in live)
                foreach (Coroutine c in b.m_routines.ToList())
                    if (!b.m_destroyed && Time.time >= c.m_resumeAt) b.Advance(c);
        }

        public static void Run(float seconds, float step = 0.5f)
        {
            for (float done = 0f; done < seconds - 1e-4f; done += step) Step(Math.Min(step, seconds - done));
        }

        static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.gameObject.activeInHierarchy;
    }

    public static class Application
    {
        /// <summary>Ends the session: every object in the scene is destroyed, so OnDestroy runs.
        /// Objects kept with DontDestroyOnLoad (the game's loaded prefabs) stay.</summary>
        public static void Quit()
        {
            // Kept objects survive here and can be stepped again, whereas in Unity quitting ends
            // the player, so objects marked with DontDestroyOnLoad are destroyed as well.
            foreach (GameObject root in Engine.s_roots.ToList())
                if (!root.m_keep) Object.Destroy(root);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        Transform m_parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else Engine.s_roots.Remove(gameObject);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            else if (!gameObject.m_destroyed) Engine.s_roots.Add(gameObject);
            // Only world position and rotation are kept; localScale is left as it was, whereas
            // Unity also adjusts the local scale so the world scale stays the same.
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
        }

        public Matrix4x4 localToWorldMatrix => (m_parent == null ? Matrix4x4.identity : m_parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static Quaternion Axis(Vector3 axis, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>Turns about z, then x, then y, as the engine does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    public struct Matrix4x4
    {
        readonly float[] m; // row-major

        Matrix4x4(float[] values) { m = values; }
        float this[int row, int col] => m[row * 4 + col];

        public static Matrix4x4 identity => new Matrix4x4(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
            return new Matrix4x4(new float[] { x.x, y.x, z.x, pos.x, x.y, y.y, z.y, pos.y, x.z, y.z, z.z, pos.z, 0, 0, 0, 1 });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix4x4(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

        public Vector3 MultiplyVector(Vector3 v) => MultiplyPoint3x4(v) - MultiplyPoint3x4(Vector3.zero);

        /// <summary>The inverse, by Gauss-Jordan elimination.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                float[] a = (float[])m.Clone(), r = identity.m;
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int row = col + 1; row < 4; row++) if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = row;
                    for (int k = 0; k < 4; k++)
                    {
                        (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                        (r[col * 4 + k], r[pivot * 4 + k]) = (r[pivot * 4 + k], r[col * 4 + k]);
                    }
                    float d = a[col * 4 + col];
                    for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; r[col * 4 + k] /= d; }
                    for (int row = 0; row < 4; row++)
                    {
                        if (row == col) continue;
                        float f = a[row * 4 + col];
                        for (int k = 0; k < 4; k++) { a[row * 4 + k] -= f * a[col * 4 + k]; r[row * 4 + k] -= f * r[col * 4 + k]; }
                    }
                }
                return new Matrix4x4(r);
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        static System.Random s_random = new System.Random();
        /// <summary>From 0 to 1, both included.</summary>
        public static float value => s_random.Next(0, (1 << 24) + 1) / (float)(1 << 24);
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>From min up to, but not including, max.</summary>
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a new Shader, including names that do not exist, unlike Unity, which
        /// returns null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes a PNG's size from its header chunk.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the width and height are read, and only from a PNG; Unity also decodes JPG
            // files and fills the texture with pixels, while here a JPG returns false and nothing
            // is loaded.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored, unlike Unity, which uses them to cut the sprite from the
        /// texture and to place its origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, name = texture.name };
    }

    public class Mesh : Object
    {
        /// <summary>
        /// These are plain shared arrays, so writing into an element changes the mesh directly;
        /// Unity's getters return copies, so the same code would have no effect there.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// UVs for any channel other than 0 are dropped here, whereas Unity stores them in the
        /// mesh's extra UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); RecalculateBounds(); }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex normal is the sum of its triangles' face normals, normalised.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>Tangents along the direction in which U grows on each triangle.</summary>
        public void RecalculateTangents()
        {
            var t = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length && uv.Length == vertices.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 e1 = vertices[b] - vertices[a], e2 = vertices[c] - vertices[a];
                Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-8f) continue;
                Vector3 dir = (e1 * d2.y - e2 * d1.y) / det;
                t[a] += dir; t[b] += dir; t[c] += dir;
            }
            // The w of every tangent is fixed at 1, whereas Unity computes it as plus or minus 1
            // from the handedness of each triangle's UV mapping.
            tangents = t.Select(v => { Vector3 n = v.normalized; return new Vector4(n.x, n.y, n.z, 1f); }).ToArray();
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    /// <summary>Keeps the velocity that forces give it; nothing moves the object.</summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The velocity changes at the moment of the call, using a step of at least 0.02 s,
            // whereas Unity applies forces at the next physics step using the fixed time step;
            // there is no gravity and no motion either.
            float dt = Math.Max(Time.deltaTime, 0.02f);
            velocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / mass
                : mode == ForceMode.Acceleration ? force * dt : force * dt / mass;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class LayerMask
    {
        static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "static_solid", "Default_small", "vehicle" };

        public static int NameToLayer(string name) => Array.IndexOf(s_layers, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>The nearest hit along the ray: the land (flat at height 0, seen from above) when the
        /// mask holds the terrain layer, and the box colliders of live objects on the mask's layers.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            Vector3 dir = direction.normalized;
            if ((layerMask & (1 << LayerMask.NameToLayer("terrain"))) != 0 && origin.y >= 0f && dir.y < 0f)
            {
                float t = origin.y / -dir.y;
                if (t <= maxDistance) hit = new RaycastHit { distance = t, point = origin + dir * t };
            }
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (box.isTrigger && query == QueryTriggerInteraction.Ignore)
                    || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Matrix4x4 toLocal = box.transform.worldToLocalMatrix;
                Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir);
                Vector3 lo = box.center - box.size * 0.5f, hi = box.center + box.size * 0.5f;
                float enter = float.MinValue, exit = float.MaxValue;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    if (Math.Abs(d[axis]) < 1e-8f) { if (o[axis] < lo[axis] || o[axis] > hi[axis]) exit = -1f; continue; }
                    float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter > exit || enter < 0f) continue;
                Vector3 at = box.transform.localToWorldMatrix.MultiplyPoint3x4(o + d * enter);
                float distance = Vector3.Distance(origin, at);
                if (distance <= maxDistance && distance < hit.distance) hit = new RaycastHit { distance = distance, point = at, collider = box };
            }
            return hit.distance <= maxDistance;
        }
    }

    public class AudioClip : Object
    {
        float[] m_data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>Plays nothing aloud; a clip counts as playing for as long as it lasts.</summary>
    public class AudioSource : Behaviour
    {
        float m_playingUntil = -1f;
        public bool playOnAwake = true;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying => Time.time < m_playingUntil;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || volumeScale <= 0f) return;
            m_playingUntil = Math.Max(m_playingUntil, Time.time + clip.length / Math.Max(0.01f, pitch));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
