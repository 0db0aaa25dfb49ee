// Stand-in for the Unity engine: the frame loop (EngineLoop, the host's entry), Time, Application and Debug.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        internal static float m_Time, m_UnscaledTime, m_DeltaTime, m_UnscaledDeltaTime, m_FixedTime;
        internal static bool inFixedStep;

        public static float time => inFixedStep ? m_FixedTime : m_Time;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : m_DeltaTime;
        public static float unscaledTime => m_UnscaledTime;
        public static float unscaledDeltaTime => m_UnscaledDeltaTime;
        /// <summary>
        /// This stub sums the deltas passed to Step, so it equals unscaledTime; Unity measures
        /// actual clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup => m_UnscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static event Action onBeforeRender;

        /// <summary>
        /// This stub always returns a fixed folder under the system temp path; Unity derives a
        /// per-application folder.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "engine-persistent");

        internal static void RaiseBeforeRender()
        {
            if (onBeforeRender == null) return;
            foreach (Action handler in onBeforeRender.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
        internal static void ClearEvents() => onBeforeRender = null;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
        /// <summary>
        /// The context object is ignored here; Unity uses it to link the message to that object in
        /// the editor.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Console.Error.WriteLine(exception);
    }

    // The host's frame loop: one call runs one frame of the engine.
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        internal static Coroutine.Phase phase = Coroutine.Phase.EndOfFrame;
        static float fixedAccumulator;

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.m_UnscaledDeltaTime = deltaTime;
            Time.m_UnscaledTime += deltaTime;
            Time.m_DeltaTime = deltaTime * Time.timeScale;
            Time.m_Time += Time.m_DeltaTime;
            UnityEngine.InputSystem.InputSystem.FrameUpdate();

            foreach (var b in Live())
            {
                if (!b.started && b.isActiveAndEnabled && b.awoken)
                {
                    b.started = true;
                    Lifecycle.Call(b, "Start");
                }
            }

            fixedAccumulator += Time.m_DeltaTime;
            // Nothing caps the number of fixed steps here; a 1 s step at 0.02 runs all 50, while
            // Unity limits the catch-up with Time.maximumDeltaTime.
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.m_FixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                phase = Coroutine.Phase.Fixed;
                Run("FixedUpdate");
                RunCoroutines();
                Time.inFixedStep = false;
            }

            phase = Coroutine.Phase.Update;
            Run("Update");
            RunCoroutines();
            Run("LateUpdate");
            Application.RaiseBeforeRender();
            phase = Coroutine.Phase.EndOfFrame;
            RunCoroutines();
            DestroyPending();
        }

        // Destroys every object and clears the engine's state, for a fresh session.
        public static void Reset()
        {
            foreach (var o in Object.registry.ToArray())
            {
                if (o is GameObject g && g.transform.m_Parent is null) Object.DestroyImmediate(g);
            }
            foreach (var o in Object.registry) o.destroyed = true;
            Object.registry.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            Application.ClearEvents();
            phase = Coroutine.Phase.EndOfFrame;
            fixedAccumulator = 0f;
            Time.m_Time = Time.m_UnscaledTime = Time.m_DeltaTime = Time.m_UnscaledDeltaTime = Time.m_FixedTime = 0f;
            Time.inFixedStep = false;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            UnityEngine.InputSystem.InputSystem.Reset();
        }

        static MonoBehaviour[] Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.ToArray();
        }

        static void Run(string method)
        {
            foreach (var b in Live())
            {
                if (b.started && !b.destroyed && b.isActiveAndEnabled) Lifecycle.Call(b, method);
            }
        }

        static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) co.done = true;
                else if (co.Ready(phase)) co.Advance();
            }
            coroutines.RemoveAll(co => co.done);
        }

        static void DestroyPending()
        {
            var due = new List<Object>();
            pendingDestroy.RemoveAll(p =>
            {
                if (p.due > Time.time) return false;
                due.Add(p.obj);
                return true;
            });
            foreach (var o in due) Object.DestroyImmediate(o);
            Object.registry.RemoveAll(o => o.destroyed);
        }
    }
}
