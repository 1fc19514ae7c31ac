// Stand-in for Unity: coroutines and the yield instructions, run by the stand-in's player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledD + waitTime;
                bool wait = Time.unscaledD < until;
                if (!wait) until = -1;
                return wait;
            }
        }
        public override void Reset() => until = -1;
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Fixed, Routine, Async }
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_Frame, m_Serial;
        internal double m_Until;
        internal AsyncOperation m_Op;
        internal List<Coroutine> m_Waiters;
        internal Coroutine() { }
    }

    /// <summary>The coroutine scheduler.</summary>
    static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        static int eofSerial, fixedSerial;

        internal static void Clear() { running.Clear(); eofSerial = fixedSerial = 0; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(c);
            running.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            running.Remove(c);
            c.m_Owner.m_Coroutines?.Remove(c);
        }

        static void Finish(Coroutine c)
        {
            Stop(c);
            if (c.m_Waiters == null) return;
            foreach (var w in c.m_Waiters) if (!w.m_Done) Advance(w);
            c.m_Waiters = null;
        }

        /// <summary>Runs the routine until its next yield and records what it waits for.</summary>
        static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.m_Owner); Finish(c); return; }
                if (c.m_Done) return;
                if (!more)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                c.m_Frame = Time.frameCount;
                switch (top.Current)
                {
                    case WaitForSeconds w: c.m_Wait = Coroutine.Wait.Seconds; c.m_Until = Time.timeD + w.m_Seconds; return;
                    case WaitForEndOfFrame _: c.m_Wait = Coroutine.Wait.EndOfFrame; c.m_Serial = eofSerial; return;
                    case WaitForFixedUpdate _: c.m_Wait = Coroutine.Wait.Fixed; c.m_Serial = fixedSerial; return;
                    case AsyncOperation op: c.m_Wait = Coroutine.Wait.Async; c.m_Op = op; return;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        c.m_Wait = Coroutine.Wait.Routine;
                        (other.m_Waiters ??= new List<Coroutine>()).Add(c);
                        return;
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                    default: c.m_Wait = Coroutine.Wait.Frame; return;
                }
            }
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            if (running.Count == 0) return;
            foreach (var c in running.ToArray())
                if (!c.m_Done && ready(c)) Advance(c);
        }

        /// <summary>After Update: null, WaitForSeconds, custom instructions and async operations.</summary>
        internal static void RunFrame() => Resume(c => Time.frameCount > c.m_Frame && c.m_Wait switch
        {
            Coroutine.Wait.Frame => true,
            Coroutine.Wait.Seconds => Time.timeD >= c.m_Until,
            Coroutine.Wait.Async => c.m_Op.isDone,
            _ => false,
        });

        internal static void RunEndOfFrame()
        {
            int serial = eofSerial++;
            Resume(c => c.m_Wait == Coroutine.Wait.EndOfFrame && c.m_Serial <= serial);
        }

        internal static void RunFixed()
        {
            int serial = fixedSerial++;
            Resume(c => c.m_Wait == Coroutine.Wait.Fixed && c.m_Serial <= serial);
        }
    }
}
