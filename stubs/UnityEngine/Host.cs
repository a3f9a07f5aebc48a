// Plain stand-in for the Unity engine (not the real thing): the frame loop (Host), Time, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Not part of the engine's API: runs frames for the example and the tests.</summary>
    public static class Host
    {
        public const float FrameTime = 1f / 60f;
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(float at, Action act)> _timers = new List<(float, Action)>();

        /// <summary>True while a frame runs (Destroy then waits for the frame's end).</summary>
        public static bool InFrame { get; private set; }
        /// <summary>Exceptions thrown by scripts during messages and coroutines (they are logged too).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogError(e.ToString());
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Report(e); }
        }

        /// <summary>Runs frames of 1/60 s covering <paramref name="seconds"/> (at least one frame).</summary>
        public static void Step(float seconds)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>One frame: Start, FixedUpdate + physics steps, Update, timers and coroutines, engine
        /// components, LateUpdate, OnGUI, then the queued destroys.</summary>
        static void Frame()
        {
            InFrame = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = FrameTime;
                Time.deltaTime = FrameTime * Time.timeScale;
                Time.timeAsDouble += Time.deltaTime;
                StartPending();
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f && Time.timeScale > 0f)
                {
                    Time.inFixed = true;
                    Time.fixedTime += Time.fixedDeltaTime;
                    Send("FixedUpdate");
                    Safe(() => Physics.Simulate(Time.fixedDeltaTime));
                    Time.inFixed = false;
                }
                StartPending();
                Send("Update");
                foreach (var (at, act) in _timers.Where(t => t.at <= Time.time).ToList())
                {
                    _timers.Remove((at, act));
                    Safe(act);
                }
                Resume(Ready);
                foreach (var c in LiveComponents()) if (!c.destroyed) Safe(() => c.EngineUpdate(Time.deltaTime));
                Send("LateUpdate");
                Send("OnGUI");
            }
            finally
            {
                Time.inFixed = false;
                InFrame = false;
            }
            foreach (var o in Object.DestroyQueue.ToList()) Object.DestroyImmediate(o);
            Object.DestroyQueue.Clear();
        }

        /// <summary>The components of active objects, Behaviours only when enabled.</summary>
        static List<Component> LiveComponents() =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .Where(c => !(c is Behaviour b) || b.enabled).ToList();

        /// <summary>The enabled MonoBehaviours (live ones are always enabled).</summary>
        static List<MonoBehaviour> Live() => LiveComponents().OfType<MonoBehaviour>().Where(m => m.live).ToList();

        static void StartPending()
        {
            foreach (var m in Live())
                if (m.live && !m.started) { m.started = true; m.Call("Start", null, false); }
        }

        static void Send(string message)
        {
            foreach (var m in Live()) if (m.live && m.started && !m.destroyed) m.Call(message, null, false);
        }

        /// <summary>Runs <paramref name="act"/> once Time.time reaches now + <paramref name="delay"/>.</summary>
        internal static void Later(float delay, Action act) => _timers.Add((Time.time + delay, act));

        // ---- coroutines ----

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                c.done = true;
                return c;
            }
            _coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in _coroutines) if (c.owner == (object)owner) c.done = true;
        }

        static bool Ready(Coroutine c)
        {
            switch (c.wait)
            {
                case WaitForSeconds _: return Time.time >= c.until;
                case Coroutine other: return other.done;
                default: return c.frame < Time.frameCount;
            }
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var c in _coroutines.ToList())
            {
                if (!c.done && (c.owner.destroyed || c.owner.gameObject == null)) c.done = true;
                if (!c.done && ready(c)) Advance(c);
            }
            _coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs the coroutine to its next yield and records what it waits for.</summary>
        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); c.done = true; return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y;
                c.frame = Time.frameCount;
                if (y is WaitForSeconds w) c.until = Time.time + w.seconds;
                return;
            }
        }
    }

    /// <summary>Frame time; advanced by Host.Step. Inside FixedUpdate, time and deltaTime are the fixed ones.</summary>
    public static class Time
    {
        internal static bool inFixed;
        static float _dt;

        public static float time => inFixed ? fixedTime : (float)timeAsDouble;
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get => inFixed ? fixedDeltaTime : _dt; internal set => _dt = value; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Base of what a coroutine may yield.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine: a stack of nested iterators and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal float until;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
