// Stand-in for the engine: coroutines and the yield instructions, resumed by the frame loop.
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
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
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
        private double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }

        public override void Reset() { m_WaitUntil = -1; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal int m_Kind;
        internal double m_ResumeAt;
        internal CustomYieldInstruction m_Custom;
        internal Coroutine m_WaitFor;
        internal int m_LastStepFrame = -1;

        internal Coroutine()
        {
        }
    }

    internal static class Coroutines
    {
        private const int NextFrame = 0, Seconds = 1, EndOfFrame = 2, Custom = 3, Nested = 4;
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static void Clear() => Running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            Running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            co.m_Done = true;
            Running.Remove(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            for (int i = Running.Count - 1; i >= 0; i--)
            {
                if ((object)Running[i].m_Owner == owner)
                {
                    Running[i].m_Done = true;
                    Running.RemoveAt(i);
                }
            }
        }

        private static void Step(Coroutine co)
        {
            co.m_LastStepFrame = Time.frameCount;
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(co);
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        Stop(co);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case CustomYieldInstruction custom:
                        if (!custom.keepWaiting) continue;
                        co.m_Kind = Custom;
                        co.m_Custom = custom;
                        return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        co.m_Kind = Seconds;
                        co.m_ResumeAt = Time.timeAsDouble + wait.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_Kind = EndOfFrame;
                        return;
                    case Coroutine other:
                        co.m_Kind = Nested;
                        co.m_WaitFor = other;
                        return;
                    default:
                        co.m_Kind = NextFrame;
                        return;
                }
            }
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.m_Kind)
            {
                case Seconds: return Time.timeAsDouble >= co.m_ResumeAt;
                case Custom: return !co.m_Custom.keepWaiting;
                case Nested: return co.m_WaitFor == null || co.m_WaitFor.m_Done;
                case EndOfFrame: return false;
                default: return true;
            }
        }

        // After Update: resumes every coroutine whose wait is over (at most once a frame).
        internal static void RunPhase()
        {
            foreach (var co in Running.ToArray())
            {
                if (co.m_Done || co.m_LastStepFrame == Time.frameCount) continue;
                if (!Object.IsAlive(co.m_Owner))
                {
                    Stop(co);
                    continue;
                }
                if (Ready(co)) Step(co);
            }
        }

        // End of frame: resumes the coroutines waiting for it.
        internal static void RunEndOfFrame()
        {
            foreach (var co in Running.ToArray())
            {
                if (co.m_Done || co.m_Kind != EndOfFrame) continue;
                if (!Object.IsAlive(co.m_Owner))
                {
                    Stop(co);
                    continue;
                }
                Step(co);
            }
        }
    }
}
