// Stand-in for Unity's engine loop, time, randomness and math types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;

namespace UnityEngine
{
    /// <summary>Runs the game: 60 fixed steps a second, each one a whole frame.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<KeyValuePair<Object, float>> _destroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> _messages = new Dictionary<string, MethodInfo>();

        internal static void Message(Behaviour target, string message)
        {
            Type type = target.GetType();
            string key = type.FullName + "." + message;
            if (!_messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = method;
            }
            method?.Invoke(target, null);
        }

        internal static void ScheduleDestroy(Object obj, float at) => _destroys.Add(new KeyValuePair<Object, float>(obj, at));

        private static void Each(string message)
        {
            foreach (Behaviour b in behaviours.ToList())
                if (b.live && (message != "Start" || !b.started))
                {
                    if (message == "Start") b.started = true;
                    Message(b, message);
                }
        }

        public static void Step()
        {
            Time.frame++;
            Each("Start");
            Each("FixedUpdate");
            RoR2Application.FixedUpdate();
            Each("Update");
            RoR2Application.Update();
            Each("LateUpdate");
            foreach (var due in _destroys.Where(d => d.Value <= Time.time).ToList())
            {
                _destroys.Remove(due);
                Object.DestroyImmediate(due.Key);
            }
        }

        public static void Run(float seconds)
        {
            for (int steps = Mathf.RoundToInt(seconds * 60f); steps > 0; steps--) Step();
        }
    }

    public static class Time
    {
        internal static long frame;
        public static float time => frame / 60f;
        public static float fixedTime => time;
        /// <summary>
        /// deltaTime is always one fixed step, 1/60 s, unlike Unity, where it is the measured
        /// length of the current frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 1f / 60f;
    }

    public static class Random
    {
        /// <summary>
        /// The generator starts from seed 1, so every run repeats the same values; Unity's start
        /// state differs between runs unless InitState is called.
        /// </summary>
        private static System.Random _random = new System.Random(1);

        public static void InitState(int seed) => _random = new System.Random(seed);
        public static float value => (float)_random.NextDouble();
        public static int Range(int min, int max) => _random.Next(min, max);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static float Sqrt(float a) => (float)Math.Sqrt(a);
        public static float Pow(float a, float p) => (float)Math.Pow(a, p);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        /// <summary>
        /// Only Euler angles are held; there are no quaternion components and no rotation math,
        /// unlike Unity's x, y, z, w quaternion.
        /// </summary>
        public Vector3 euler;
        /// <summary>
        /// identity here is default(Quaternion), a zero Euler angle; in Unity default(Quaternion)
        /// is all zeros, which is not the identity (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => default(Quaternion);
        public static Quaternion Euler(Vector3 euler) => new Quaternion { euler = euler };
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        /// <summary>Linear to gamma space, by the usual 1/2.2 power.</summary>
        public Color gamma => new Color(Mathf.Pow(r, 1 / 2.2f), Mathf.Pow(g, 1 / 2.2f), Mathf.Pow(b, 1 / 2.2f), a);
    }
}

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;

        internal static void FixedUpdate() => onFixedUpdate?.Invoke();
        internal static void Update() => onUpdate?.Invoke();
    }
}
