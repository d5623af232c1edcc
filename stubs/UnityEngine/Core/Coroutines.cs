// Plain stand-in for Unity's coroutines and yield instructions (not the real Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>
    /// Yielding this in this stub falls to the default case of Advance, so it only waits one frame
    /// and resumes after Update, like yield null. Unity instead resumes it after the next
    /// FixedUpdate.
    /// </summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until - 1e-5f;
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

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Func<bool> waiting;      // resume when it answers true
        internal Coroutines.Phase phase;
        internal int notBeforeFrame;
        internal Coroutine child;
        internal Coroutine(MonoBehaviour owner, IEnumerator root) { this.owner = owner; this.root = root; stack.Push(root); }
    }

    internal static class Coroutines
    {
        internal enum Phase { AfterUpdate, EndOfFrame }
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        // Runs the coroutine until it yields something that makes it wait.
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Engine.Report(e); Finish(co); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                co.waiting = null; co.phase = Phase.AfterUpdate; co.notBeforeFrame = Time.frameCount + 1;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w:
                        float until = Time.time + w.seconds;
                        co.waiting = () => Time.time >= until - 1e-5f;
                        co.notBeforeFrame = w.seconds <= 0 ? Time.frameCount + 1 : 0;
                        return;
                    case WaitForEndOfFrame _:
                        co.phase = Phase.EndOfFrame; co.notBeforeFrame = Time.frameCount; return;
                    case Coroutine other:
                        co.child = other;
                        co.waiting = () => other.done; co.notBeforeFrame = 0;
                        if (other.done) continue;
                        return;
                    case AsyncOperation op:
                        co.waiting = () => op.isDone; co.notBeforeFrame = 0;
                        if (op.isDone) continue;
                        return;
                    case CustomYieldInstruction cy:
                        co.waiting = () => !cy.keepWaiting; co.notBeforeFrame = 0;
                        if (!cy.keepWaiting) { co.notBeforeFrame = Time.frameCount + 1; co.waiting = null; }
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested); continue;
                    default: return; // any other value waits one frame
                }
            }
        }

        static void Finish(Coroutine co) { co.done = true; running.Remove(co); }

        internal static void Resume(Phase phase)
        {
            foreach (var co in running.ToList())
            {
                if (co.done || co.phase != phase || Time.frameCount < co.notBeforeFrame) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                if (co.waiting != null && !co.waiting()) continue;
                co.waiting = null; co.child = null;
                Advance(co);
            }
        }

        internal static void Stop(Coroutine co)
        {
            if (co.done) return;
            Finish(co);
            if (co.child != null) Stop(co.child);
        }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in running.Where(c => c.owner == owner && c.root == routine).ToList()) Stop(co);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in running.Where(c => ReferenceEquals(c.owner, owner)).ToList()) Finish(co);
        }
        internal static void Clear() => running.Clear();
    }
}
