// Stand-in for the Unity engine (not Unity's code): yield instructions, coroutines and simulated time.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    internal interface IStandInWait
    {
        bool KeepWaiting { get; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal long m_WaitFrame;
        internal double m_Until;
        internal bool m_Done;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                // The wait is measured on the simulated clock StandIn.s_Time, the same clock
                // WaitForSeconds uses, not on wall-clock time as in Unity.
                if (m_Until < 0) m_Until = StandIn.s_Time + waitTime;
                if (StandIn.s_Time + 1e-6 < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }

        public override void Reset() { m_Until = -1; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = StandIn.FrameTime;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float time { get { return (float)StandIn.s_Time; } }
        /// <summary>
        /// This returns the same simulated clock as time, while Unity reports wall-clock seconds.
        /// This Time class also has no timeScale.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)StandIn.s_Time; } }
        public static int frameCount { get { return (int)StandIn.s_Frame; } }
    }

    public static partial class StandIn
    {
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { m_Owner = owner, m_Root = routine };
            if (routine == null) return co;
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(GameObject go, MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if (ReferenceEquals(c.m_Owner, owner) || (go != null && ReferenceEquals(c.m_Owner.m_GameObject, go))) c.m_Done = true;
            }
        }

        static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator e = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = e.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.m_Done = true;
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.m_Done = true;
                    continue;
                }
                object y = e.Current;
                if (y is IEnumerator inner)
                {
                    co.m_Stack.Push(inner);
                    continue;
                }
                co.m_Wait = y;
                co.m_WaitFrame = y is WaitForEndOfFrame && s_Phase != 0 ? s_Frame + 1 : s_Frame;
                if (y is WaitForSeconds ws) co.m_Until = s_Time + ws.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine co)
        {
            object w = co.m_Wait;
            if (w is WaitForEndOfFrame) return false;
            if (co.m_WaitFrame >= s_Frame) return false;
            if (w is WaitForSeconds) return s_Time + 1e-6 >= co.m_Until;
            if (w is Coroutine other) return other.m_Done;
            if (w is IStandInWait sw) return !sw.KeepWaiting;
            return true;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                bool ready = endOfFrame ? co.m_Wait is WaitForEndOfFrame && co.m_WaitFrame <= s_Frame : Ready(co);
                if (ready) Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }
    }
}
