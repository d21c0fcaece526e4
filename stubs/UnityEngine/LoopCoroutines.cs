// Stand-in for the engine's coroutine scheduler and yield instructions (Coroutine, YieldInstruction,
// WaitForSeconds, WaitForSecondsRealtime, WaitForEndOfFrame, CustomYieldInstruction,
// AsyncOperation). Coroutines resume after Update; WaitForEndOfFrame at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_YieldFrame;
        internal float m_WaitUntil;
        internal bool m_Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }

        public override void Reset()
        {
            m_WaitUntilTime = -1f;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_IsDone;
        internal float m_Progress;

        public bool isDone => m_IsDone;
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>
        /// Nothing in this stub assigns m_Completed, and AsyncOperation here has no completed event
        /// or progress property, so Complete only sets the done flags. Unity's AsyncOperation
        /// exposes both, and calls the completed handlers when the operation finishes.
        /// </summary>
        private Action<AsyncOperation> m_Completed;

        internal void Complete()
        {
            m_Progress = 1f;
            m_IsDone = true;
            Action<AsyncOperation> handler = m_Completed;
            m_Completed = null;
            if (handler == null) return;
            foreach (Action<AsyncOperation> h in handler.GetInvocationList())
            {
                try
                {
                    h(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_Active = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { m_Owner = owner, m_Root = routine };
            co.m_Stack.Push(routine);
            s_Active.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            co.m_Done = true;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Active)
            {
                if (co.m_Owner == owner && ReferenceEquals(co.m_Root, routine)) co.m_Done = true;
            }
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Active)
            {
                if (ReferenceEquals(co.m_Owner, owner)) co.m_Done = true;
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_Active) co.m_Done = true;
            s_Active.Clear();
        }

        internal static void Run(bool endOfFrame)
        {
            Coroutine[] snapshot = s_Active.ToArray();
            foreach (Coroutine co in snapshot)
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.m_ActiveInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                if (Ready(co, endOfFrame)) Advance(co);
            }
            s_Active.RemoveAll(c => c.m_Done);
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            object wait = co.m_Wait;
            if (wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || Time.frameCount <= co.m_YieldFrame) return false;
            switch (wait)
            {
                case WaitForSeconds _:
                    return Time.time >= co.m_WaitUntil;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation op:
                    return op.isDone;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                default:
                    return true;
            }
        }

        private static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0)
                {
                    co.m_Done = true;
                    return;
                }
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    co.m_Done = true;
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Wait = current;
                co.m_YieldFrame = Time.frameCount;
                if (current is WaitForSeconds w) co.m_WaitUntil = Time.time + w.m_Seconds;
                return;
            }
        }
    }
}
