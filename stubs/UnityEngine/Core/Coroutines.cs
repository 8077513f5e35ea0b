// Stands in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                {
                    waitUntil = Time.unscaledTime + waitTime;
                }

                if (Time.unscaledTime < waitUntil)
                {
                    return true;
                }

                waitUntil = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float resumeAt;
        internal int yieldedFrame;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            stack.Push(root);
        }
    }

    /// <summary>Runs every coroutine: started at once up to the first yield, then resumed by the frame loop.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal enum Phase
        {
            Update,
            FixedUpdate,
            EndOfFrame
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner)
            {
                routine.finished = true;
            }
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in running)
            {
                if (coroutine.owner == owner && ReferenceEquals(coroutine.root, routine))
                {
                    coroutine.finished = true;
                }
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in running)
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    coroutine.finished = true;
                }
            }
        }

        /// <summary>Stops the coroutines of every script on a GameObject that was deactivated or destroyed.</summary>
        internal static void StopAllOn(GameObject gameObject)
        {
            foreach (Coroutine coroutine in running)
            {
                if (ReferenceEquals(coroutine.owner.gameObjectRef, gameObject))
                {
                    coroutine.finished = true;
                }
            }
        }

        internal static void Clear()
        {
            running.Clear();
        }

        internal static void Resume(Phase phase)
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (coroutine.finished)
                {
                    continue;
                }

                if (coroutine.owner.IsDestroyed || !coroutine.owner.gameObjectRef.activeInHierarchy)
                {
                    coroutine.finished = true;
                    continue;
                }

                if (IsReady(coroutine, phase))
                {
                    Advance(coroutine);
                }
            }

            running.RemoveAll(coroutine => coroutine.finished);
        }

        private static bool IsReady(Coroutine coroutine, Phase phase)
        {
            object wait = coroutine.waitingOn;
            switch (wait)
            {
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _:
                    return phase == Phase.FixedUpdate;
            }

            if (phase != Phase.Update)
            {
                return false;
            }

            switch (wait)
            {
                case null:
                    return Time.frameCount > coroutine.yieldedFrame;
                case WaitForSeconds _:
                    return Time.time >= coroutine.resumeAt && Time.frameCount > coroutine.yieldedFrame;
                case Coroutine other:
                    return other.finished;
                case AsyncOperation operation:
                    return operation.isDone;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                default:
                    return Time.frameCount > coroutine.yieldedFrame;
            }
        }

        private static void Advance(Coroutine coroutine)
        {
            while (coroutine.stack.Count > 0 && !coroutine.finished)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    coroutine.finished = true;
                    return;
                }

                if (!moved)
                {
                    coroutine.stack.Pop();
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    coroutine.stack.Push(nested);
                    continue;
                }

                coroutine.waitingOn = current;
                coroutine.yieldedFrame = Time.frameCount;
                if (current is WaitForSeconds seconds)
                {
                    coroutine.resumeAt = Time.time + seconds.seconds;
                }
                else if (current is CustomYieldInstruction custom)
                {
                    // As in Unity, the instruction is first asked in the frame it is yielded (a realtime wait starts now).
                    _ = custom.keepWaiting;
                }

                return;
            }

            coroutine.finished = true;
        }
    }
}
