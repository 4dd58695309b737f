// Stand-in for Unity: coroutines and Unity's yield instructions. A coroutine runs to its first
// yield at once, then resumes in the phase its yield asks for; nested IEnumerators run in place.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Every running coroutine sits in one static list that is shared by all owners. Resume must be
    /// called once for each phase of a frame, since only that call moves coroutines on after their
    /// first yield. Clear empties the list and marks none of the dropped coroutines as done, so a
    /// coroutine waiting on one of them stays in waiting.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until - 1e-6f) return true;
                m_Until = -1f;
                return false;
            }
        }
    }

    /// <summary>
    /// An AsyncOperation here carries no progress and falls to the default case of Ready, so the
    /// coroutine resumes at the next frame's Update; in Unity it waits until the operation is done.
    /// </summary>
    public class AsyncOperation : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_ResumeAt;
        internal int m_YieldFrame;
        internal bool m_Done;
    }

    internal static class Coroutines
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner?.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co) { if (co != null) Finish(co); }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Running.ToArray()) if (ReferenceEquals(co.m_Owner, owner)) Finish(co);
        }
        static void Finish(Coroutine co) { co.m_Done = true; co.m_Stack.Clear(); s_Running.Remove(co); }

        /// <summary>Moves a coroutine on until it yields something to wait for.</summary>
        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Owner.m_Destroyed) { Finish(co); return; }
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { PlayerLoop.Report(ex); Finish(co); return; }
                if (co.m_Done) return;
                if (!more) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                co.m_YieldFrame = Time.frameCount;
                switch (y)
                {
                    case IEnumerator nested when !(y is CustomYieldInstruction):
                        co.m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        co.m_Wait = w; co.m_ResumeAt = Time.time + w.m_Seconds; return;
                    default:
                        co.m_Wait = y; return;
                }
            }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            // What yields in a frame's Update phase waits at least for the next frame.
            if (phase == Phase.Update && co.m_YieldFrame >= Time.frameCount) return false;
            switch (co.m_Wait)
            {
                case null: return phase == Phase.Update;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= co.m_ResumeAt - 1e-6f;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case CustomYieldInstruction c: return phase == Phase.Update && !c.keepWaiting;
                case Coroutine other: return phase == Phase.Update && other.m_Done;
                default: return phase == Phase.Update;
            }
        }

        internal static void Resume(Phase phase)
        {
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { Finish(co); continue; }
                if (!Ready(co, phase)) continue;
                co.m_Wait = null;
                Advance(co);
            }
        }

        /// <summary>Drops every coroutine (between test runs).</summary>
        internal static void Clear() { s_Running.Clear(); }
    }
}
