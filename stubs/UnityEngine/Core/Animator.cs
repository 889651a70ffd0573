// Stand-in for the Unity engine (not Unity's code): Animator parameters and a table of timed animation events.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorEventOn { Enable, Trigger, BoolTrue, BoolFalse, State }

    public class Animator : Behaviour
    {
        [Serializable]
        internal class Event
        {
            public AnimatorEventOn on;
            public string name;
            public float after;
            public string message;
        }

        sealed class Pending
        {
            public Event ev;
            public float left;
        }

        [SerializeField] List<Event> m_Events = new List<Event>();
        [NonSerialized] readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        [NonSerialized] readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        [NonSerialized] readonly HashSet<string> m_Triggers = new HashSet<string>();
        [NonSerialized] readonly List<string> m_Held = new List<string>();
        [NonSerialized] readonly List<Pending> m_Pending = new List<Pending>();

        // Start/tests: in place of the clips, "on <on> <name>, after <after> seconds, send <message> to this GameObject".
        public void AddEvent(AnimatorEventOn on, string name, float after, string message)
        {
            m_Events.Add(new Event { on = on, name = name, after = after, message = message });
        }

        public void SetTrigger(string name)
        {
            if (!m_LiveEnabled) return;
            if (m_Pending.Exists(p => p.ev.on == AnimatorEventOn.Enable)) m_Held.Add(name);
            else TakeTrigger(name);
        }

        public void ResetTrigger(string name)
        {
            m_Triggers.Remove(name);
            m_Held.RemoveAll(n => n == name);
        }

        /// <summary>
        /// Any name is stored as a new parameter here, while Unity warns when the controller has no
        /// parameter of that name.
        /// </summary>
        public void SetBool(string name, bool value)
        {
            bool old;
            m_Bools.TryGetValue(name, out old);
            m_Bools[name] = value;
            if (old != value && m_LiveEnabled) Schedule(value ? AnimatorEventOn.BoolTrue : AnimatorEventOn.BoolFalse, name);
        }

        /// <summary>
        /// An unknown name gives false here, and GetFloat gives 0, with no message. Unity logs that
        /// the parameter does not exist.
        /// </summary>
        public bool GetBool(string name)
        {
            bool v;
            return m_Bools.TryGetValue(name, out v) && v;
        }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }

        public float GetFloat(string name)
        {
            float v;
            return m_Floats.TryGetValue(name, out v) ? v : 0f;
        }

        /// <summary>
        /// The layer and normalizedTime arguments are ignored in this stub, though Unity uses them
        /// to pick the layer and the start point. Here the call only swaps the pending state events
        /// for those registered under stateName.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            if (!m_LiveEnabled) return;
            m_Pending.RemoveAll(p => p.ev.on == AnimatorEventOn.State);
            Schedule(AnimatorEventOn.State, stateName);
        }

        public void Rebind()
        {
            m_Floats.Clear();
            m_Bools.Clear();
            if (m_LiveEnabled) Restart();
        }

        internal override void StandInOnEnable()
        {
            Restart();
            StandIn.s_Animators.Add(this);
        }

        internal override void StandInOnDisable() { StandIn.s_Animators.Remove(this); }

        // Back to the default state: pending triggers and clips dropped, the default (enable) clip starts again.
        void Restart()
        {
            m_Triggers.Clear();
            m_Held.Clear();
            m_Pending.Clear();
            Schedule(AnimatorEventOn.Enable, null);
        }

        void TakeTrigger(string name)
        {
            if (m_Events.Exists(e => e.on == AnimatorEventOn.Trigger && e.name == name))
            {
                m_Triggers.Remove(name);
                Schedule(AnimatorEventOn.Trigger, name);
            }
            else
            {
                m_Triggers.Add(name);
            }
        }

        void Schedule(AnimatorEventOn on, string name)
        {
            foreach (Event e in m_Events)
            {
                if (e.on == on && (on == AnimatorEventOn.Enable || e.name == name)) m_Pending.Add(new Pending { ev = e, left = e.after });
            }
        }

        internal void Tick(float dt)
        {
            foreach (Pending p in m_Pending) p.left -= dt;
            List<Pending> due = m_Pending.FindAll(p => p.left <= 1e-4f);
            due.Sort((a, b) => a.left.CompareTo(b.left));
            foreach (Pending p in due)
            {
                if (!m_LiveEnabled || !m_Pending.Remove(p)) continue;
                gameObject.StandInSend(p.ev.message, null);
            }
            if (m_LiveEnabled && m_Held.Count > 0 && !m_Pending.Exists(p => p.ev.on == AnimatorEventOn.Enable))
            {
                string[] held = m_Held.ToArray();
                m_Held.Clear();
                foreach (string n in held) TakeTrigger(n);
            }
        }
    }
}
