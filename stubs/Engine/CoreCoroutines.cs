// Stand-in for the Unity engine: coroutines and the things they wait for (YieldInstruction, AsyncOperation ...).
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float seconds;
        float until = -1f;

        public WaitForSecondsRealtime(float time) { seconds = time; }

        public override bool keepWaiting
        {
            get
            {
                // Here realtimeSinceStartup only advances when EngineLoop.Step runs, so this wait
                // ends after that much stepped unscaled time, not after wall-clock time as in
                // Unity.
                if (until < 0f) until = Time.realtimeSinceStartup + seconds;
                return Time.realtimeSinceStartup < until;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        // The points of a frame at which waits end, in order.
        internal enum Phase { Fixed, Update, EndOfFrame }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        Coroutine waiter;
        object wait;
        int waitFrame;
        Phase waitPhase;
        float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // Runs the routine up to its next yield and records what it waits for.
        internal void Advance()
        {
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, owner);
                more = false;
            }
            if (!more || done)
            {
                done = true;
                // A routine waiting on this one goes on at once, as the engine does.
                if (waiter != null && !waiter.done && waiter.wait == this) waiter.Advance();
                return;
            }
            wait = routine.Current;
            waitFrame = Time.frameCount;
            waitPhase = EngineLoop.phase;
            if (wait is WaitForSeconds w) resumeAt = Time.time + w.seconds;
            else if (wait is IEnumerator nested) wait = owner.StartCoroutine(nested);
            if (wait is Coroutine child && !child.done) child.waiter = this;
        }

        internal bool Ready(Phase phase)
        {
            bool later = Time.frameCount > waitFrame || waitPhase < phase;
            switch (wait)
            {
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame && later;
                case WaitForFixedUpdate _:
                    return phase == Phase.Fixed && later;
                case WaitForSeconds _:
                    return phase == Phase.Update && later && Time.time >= resumeAt;
                case CustomYieldInstruction c:
                    return phase == Phase.Update && !c.keepWaiting;
                case AsyncOperation op:
                    return phase == Phase.Update && op.isDone;
                case Coroutine child:
                    return phase == Phase.Update && child.done;
                default:
                    return phase == Phase.Update && later;
            }
        }
    }
}
