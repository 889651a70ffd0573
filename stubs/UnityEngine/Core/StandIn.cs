// Stand-in for the Unity engine (not Unity's code): the frame loop, messages, invokes and the control API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class StandIn
    {
        internal sealed class InvokeEntry
        {
            public MonoBehaviour target;
            public string method;
            public double due;
            public float rate;
        }

        /// <summary>
        /// Every frame advances time by exactly this 1/60 s, however much real time has passed.
        /// Time.deltaTime outside FixedUpdate is therefore a constant, unlike Unity, where it
        /// follows the measured frame time. Paced only sleeps to keep wall-clock time in step and
        /// never changes the step.
        /// </summary>
        internal const float FrameTime = 1f / 60f;
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> s_DestroyQueue = new List<Object>();
        internal static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        internal static readonly List<Animator> s_Animators = new List<Animator>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        internal static int s_Hold = 1;
        static bool s_Loading = true;
        internal static double s_Time;
        internal static long s_Frame;
        internal static int s_Phase = 1;
        static double s_FixedTime;
        static bool s_Paced;
        static readonly Stopwatch s_Clock = new Stopwatch();
        static double s_PaceBase;

        public static bool QuitRequested { get; internal set; }

        public static bool Paced
        {
            get { return s_Paced; }
            set
            {
                s_Paced = value;
                s_Clock.Reset();
            }
        }

        public static void Gyro(Vector3 gravity) { Input.s_Gyro.m_Gravity = gravity; }
        public static void KeyDown(KeyCode k) { Input.s_Fed.Add(k); }
        public static Vector3 MousePosition { get { return Input.s_Mouse; } set { Input.s_Mouse = value; } }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        public static void RunSeconds(float s) { RunFrames((int)Math.Ceiling(s / FrameTime - 1e-3)); }

        public static void Frame()
        {
            if (s_Loading)
            {
                s_Loading = false;
                s_Hold--;
                foreach (GameObject go in s_Objects.ToArray()) if (go.m_Transform.m_Parent == null) go.Refresh();
            }
            s_Frame++;
            s_Phase = 0;
            s_Time += FrameTime;
            Time.deltaTime = FrameTime;
            Input.NextFrame();
            MonoBehaviour[] all = s_Behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (!b.m_Started && b.m_LiveEnabled && !b.m_Destroyed)
                {
                    b.m_Started = true;
                    Call(b, "Start", null);
                }
            }
            while (s_FixedTime + Time.fixedDeltaTime <= s_Time + 1e-6)
            {
                s_FixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                SendStarted("FixedUpdate");
                Physics.StandInStep(Time.fixedDeltaTime);
            }
            Time.deltaTime = FrameTime;
            SendStarted("Update");
            RunCoroutines(false);
            RunInvokes();
            foreach (Animator a in s_Animators.ToArray()) if (a.m_LiveEnabled) a.Tick(FrameTime);
            SendStarted("LateUpdate");
            s_Phase = 1;
            RunCoroutines(true);
            while (s_DestroyQueue.Count > 0)
            {
                Object[] q = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in q) if (Object.Alive(o)) o.Kill();
            }
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            if (s_Paced) Pace();
        }

        static void Pace()
        {
            if (!s_Clock.IsRunning)
            {
                s_Clock.Start();
                s_PaceBase = s_Time;
            }
            double ahead = s_Time - s_PaceBase - s_Clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep((int)(ahead * 1000));
            else if (ahead < -0.25) s_PaceBase += ahead;  // fallen behind: the lag is dropped, pacing goes on from now
        }

        public static void Pause()
        {
            SendAll("OnApplicationPause", true);
            Frame();
            SendAll("OnApplicationPause", false);
        }

        // Tests: drop the whole scene and every timer, back to the state before the first frame.
        public static void Reset()
        {
            foreach (GameObject go in s_Objects.ToArray()) if (go.m_Transform.m_Parent == null) go.Kill();
            s_Objects.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_DestroyQueue.Clear();
            s_Animators.Clear();
            s_Hold = 1;
            s_Loading = true;
            s_Time = 0;
            s_Frame = 0;
            s_Phase = 1;
            s_FixedTime = 0;
            Paced = false;
            QuitRequested = false;
            Time.deltaTime = FrameTime;
            Time.fixedDeltaTime = 0.02f;
            Input.Clear();
            PlayerPrefs.Load();
            ResetUI();
            ResetPhysics();
        }

        static partial void ResetUI();
        static partial void ResetPhysics();

        static void SendStarted(string method)
        {
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                if (b.m_Started && b.m_LiveEnabled && !b.m_Destroyed) Call(b, method, null);
            }
        }

        internal static void SendAll(string method, object arg)
        {
            foreach (MonoBehaviour b in s_Behaviours.ToArray())
            {
                if (!b.m_Destroyed && b.m_GameObject.activeInHierarchy) Call(b, method, arg);
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_Methods.TryGetValue(type, out byName)) s_Methods[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo found;
            if (byName.TryGetValue(name, out found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                    {
                        found = m;
                        break;
                    }
                }
            }
            byName[name] = found;
            return found;
        }

        internal static void Call(MonoBehaviour mb, string method, object arg)
        {
            MethodInfo m = FindMethod(mb.GetType(), method);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate)
        {
            MethodInfo m = FindMethod(mb.GetType(), method);
            if (m == null || m.GetParameters().Length != 0)
            {
                Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            s_Invokes.Add(new InvokeEntry { target = mb, method = method, due = s_Time + time, rate = rate });
        }

        static void RunInvokes()
        {
            List<InvokeEntry> due = s_Invokes.FindAll(i => i.due <= s_Time + 1e-6);
            due.Sort((a, b) => a.due.CompareTo(b.due));
            foreach (InvokeEntry i in due)
            {
                if (!s_Invokes.Contains(i)) continue;
                if (!Object.Alive(i.target))
                {
                    s_Invokes.Remove(i);
                    continue;
                }
                if (i.rate > 0f) i.due += i.rate;
                else s_Invokes.Remove(i);
                Call(i.target, i.method, null);
            }
            s_Invokes.RemoveAll(i => !Object.Alive(i.target));
        }

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.m_Components.ToArray()) if (c is T t && !c.m_Destroyed) yield return t;
            }
        }
    }
}
