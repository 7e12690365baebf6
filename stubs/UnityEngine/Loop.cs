/*
 * Stand-in for Unity's player loop, clock and input (the engine is the host and is not rebuilt).
 * EngineLoop is the host's side: Step advances one frame, running Start, FixedUpdate at a fixed
 * 0.02 s step, rigidbody motion, Update, LateUpdate, OnGUI and then the destroys that are due,
 * the order Unity uses. Input reports the keys and mouse buttons the host holds for each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object target, float at)> pending = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedDebt;

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++; Time.frameDelta = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime;
            Input.NextFrame();
            for (fixedDebt += deltaTime; fixedDebt >= Time.fixedDeltaTime - 1e-5f; fixedDebt -= Time.fixedDeltaTime)
            {
                Time.inFixedStep = true;
                Broadcast("FixedUpdate");
                foreach (var body in Live().OfType<Rigidbody>().Where(b => !b.isKinematic).ToArray())
                    body.position += body.velocity * Time.fixedDeltaTime;
                Time.inFixedStep = false;
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            GUI.drawn.Clear();
            Broadcast("OnGUI");
            Event.current = null;
            foreach (var due in pending.Where(p => p.at <= Time.time).ToArray()) { pending.Remove(due); Object.DestroyImmediate(due.target); }
        }

        /// <summary>Destroys every object and starts the clock and input again, as a fresh scene.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) Object.DestroyImmediate(g);
            pending.Clear();
            Time.time = Time.unscaledTime = 0; Time.frameCount = 0; fixedDebt = 0;
            Input.Hold();
            Input.NextFrame(); Input.NextFrame();
        }

        internal static IEnumerable<Component> Live() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToArray();

        private static void Broadcast(string message)
        {
            foreach (var b in Live().OfType<MonoBehaviour>())
            {
                if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); }
                Send(b, message);
            }
        }

        internal static void Schedule(Object target, float delay) => pending.Add((target, Time.time + delay));

        /// <summary>Sends Awake, OnEnable and OnDisable below g as its objects become active or inactive.</summary>
        internal static void Sync(GameObject g)
        {
            if (g.destroyed) return;
            bool active = g.activeInHierarchy;
            foreach (var c in g.components.ToArray())
            {
                if (c.destroyed) continue;
                if (active && !c.awoken) { c.awoken = true; Send(c, "Awake"); }
                bool live = active && (!(c is Behaviour b) || b.enabled);
                if (live && c.awoken && !c.enableSent) { c.enableSent = true; Send(c, "OnEnable"); }
                else if (!live && c.enableSent) { c.enableSent = false; Send(c, "OnDisable"); }
            }
            foreach (var child in g.transform.children.ToArray()) Sync(child.gameObject);
        }

        internal static void Retire(Component c)
        {
            if (c.enableSent) { c.enableSent = false; Send(c, "OnDisable"); }
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
        }

        private static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var type = c.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // Like Unity, an exception in one message is reported and the loop goes on.
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(type.Name + "." + message + ": " + e.InnerException); }
        }
    }

    public static class Time
    {
        internal static float frameDelta;
        internal static bool inFixedStep;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float fixedDeltaTime = .02f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Space = 32, BackQuote = 96, A = 97, D = 100, Q = 113, S = 115, W = 119, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325 }

    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();
        /// <summary>Host side: the keys and mouse buttons held from the next frame on.</summary>
        public static void Hold(params KeyCode[] keys) => next = new HashSet<KeyCode>(keys);
        internal static void NextFrame() { previous = held; held = new HashSet<KeyCode>(next); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && previous.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static class Application
    {
        /// <summary>True when the process was started with -batchmode, as Unity reads it.</summary>
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    }

    /// <summary>The stand-in has one fixed 1920×1080 display.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Repaint, Layout }
    public sealed class Event
    {
        public static Event current;
        public EventType type;
    }

    /// <summary>Seeded once, so runs repeat.</summary>
    public static class Random
    {
        private static readonly System.Random source = new System.Random(7);
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }
}
