// Stand-in for the Unity engine (not Unity's code): objects, game objects, components and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal string m_Name;
        [NonSerialized] internal bool m_Destroyed;

        internal virtual Object NameHolder { get { return this; } }
        /// <summary>
        /// Reads and writes the name even after the object is destroyed, where Unity throws
        /// MissingReferenceException.
        /// </summary>
        public string name { get { return NameHolder.m_Name; } set { NameHolder.m_Name = value; } }

        internal static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : o == null && !Alive(this); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return Alive(this) ? m_Name + " (" + GetType().FullName + ")" : "null"; }

        public static void Destroy(Object obj)
        {
            if (Alive(obj) && !StandIn.s_DestroyQueue.Contains(obj)) StandIn.s_DestroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.Kill();
        }

        internal virtual void Kill() { m_Destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)StandIn.Clone(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)StandIn.Clone(original, parent, false);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T t in StandIn.FindAll<T>()) return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return new List<T>(StandIn.FindAll<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_Live;
        [NonSerialized] int m_Layer;
        [NonSerialized] string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, typeof(Transform), true) { }

        internal GameObject(string name, Type transformType, bool refresh)
        {
            m_Name = name;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            StandIn.s_Objects.Add(this);
            if (refresh) Refresh();
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Stores any number, while Unity only accepts layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get { return m_Layer; } set { m_Layer = value; } }
        /// <summary>
        /// Accepts any string, while Unity throws for a tag that is not defined in the tag manager.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value; } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get { return !m_Destroyed && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // A destroyed object returns silently here, where Unity throws
            // MissingReferenceException.
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Refresh();
        }

        // Delivers Awake/OnEnable or OnDisable when the object's active-in-hierarchy state has changed.
        internal void Refresh()
        {
            if (StandIn.s_Hold > 0 || m_Destroyed) return;
            bool want = activeInHierarchy;
            if (want == m_Live) return;
            m_Live = want;
            if (!want) StandIn.StopCoroutines(this, null);
            foreach (Component c in m_Components.ToArray())
            {
                if (m_Live != want) return;
                if (!c.m_Destroyed) c.Activate();
            }
            foreach (Transform t in m_Transform.m_Children.ToArray())
            {
                if (m_Live != want) return;
                t.m_GameObject.Refresh();
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(m_Transform is RectTransform)) m_Transform.Replace(new RectTransform());
                return m_Transform;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (need != null && GetComponent(need) == null) AddComponent(need);
                }
            }
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (m_Live) c.Activate();
            return c;
        }

        internal Component Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) StandIn.s_Behaviours.Add(mb);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T t) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T t = GetComponent<T>();
            if (t != null) return t;
            foreach (Transform ch in m_Transform.m_Children)
            {
                t = ch.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (t != null) return t;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components) if (c is T t) list.Add(t);
            foreach (Transform ch in m_Transform.m_Children) ch.m_GameObject.Collect(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform p = m_Transform; p != null; p = p.m_Parent)
            {
                if (!p.m_GameObject.activeInHierarchy) continue;
                T t = p.m_GameObject.GetComponent<T>();
                if (t != null) return t;
            }
            return default(T);
        }

        // Calls a named method (private and inherited too) on every MonoBehaviour of this active object.
        internal void StandInSend(string method, object arg)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed) StandIn.Call(mb, method, arg);
            }
        }

        internal override void Kill()
        {
            if (m_Destroyed) return;
            Disable();
            Finish();
            if (m_Transform.m_Parent != null) m_Transform.m_Parent.m_Children.Remove(m_Transform);
        }

        void Disable()
        {
            StandIn.StopCoroutines(this, null);
            if (m_Live)
            {
                m_Live = false;
                foreach (Component c in m_Components.ToArray()) c.Activate();
            }
            foreach (Transform t in m_Transform.m_Children.ToArray()) t.m_GameObject.Disable();
        }

        void Finish()
        {
            m_Destroyed = true;
            foreach (Component c in m_Components.ToArray())
            {
                if (c.m_Awoken) c.StandInOnDestroy();
                c.m_Destroyed = true;
            }
            foreach (Transform t in m_Transform.m_Children.ToArray()) t.m_GameObject.Finish();
            StandIn.s_Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_LiveEnabled;

        internal override Object NameHolder { get { return m_GameObject; } }
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.m_Transform; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }

        // Hooks for engine components: first activation, enabled-and-active on/off, destruction.
        internal virtual bool StandInEnabledSelf { get { return true; } }
        internal virtual void StandInAwake() { }
        internal virtual void StandInOnEnable() { }
        internal virtual void StandInOnDisable() { }
        internal virtual void StandInOnDestroy() { }

        internal void Activate()
        {
            if (m_GameObject.m_Live && !m_Awoken)
            {
                m_Awoken = true;
                StandInAwake();
            }
            UpdateEnabled();
        }

        internal void UpdateEnabled()
        {
            bool want = !m_Destroyed && m_GameObject.m_Live && m_Awoken && StandInEnabledSelf;
            if (want == m_LiveEnabled) return;
            m_LiveEnabled = want;
            if (want) StandInOnEnable();
            else StandInOnDisable();
        }

        internal override void Kill()
        {
            if (m_Destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            StandIn.StopCoroutines(null, this as MonoBehaviour);
            m_Destroyed = true;
            UpdateEnabled();
            if (m_Awoken) StandInOnDestroy();
            m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                m_Enabled = value;
                UpdateEnabled();
            }
        }

        internal override bool StandInEnabledSelf { get { return m_Enabled; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;

        internal override void StandInAwake() { StandIn.Call(this, "Awake", null); }
        internal override void StandInOnEnable() { StandIn.Call(this, "OnEnable", null); }
        internal override void StandInOnDisable() { StandIn.Call(this, "OnDisable", null); }
        internal override void StandInOnDestroy() { StandIn.Call(this, "OnDestroy", null); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return StandIn.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_Owner, this)) routine.m_Done = true;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in StandIn.s_Coroutines) if (ReferenceEquals(c.m_Owner, this) && c.m_Root == routine) c.m_Done = true;
        }

        public void StopAllCoroutines() { StandIn.StopCoroutines(null, this); }

        public void Invoke(string methodName, float time) { StandIn.AddInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { StandIn.AddInvoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { StandIn.s_Invokes.RemoveAll(i => ReferenceEquals(i.target, this)); }
        public void CancelInvoke(string methodName) { StandIn.s_Invokes.RemoveAll(i => ReferenceEquals(i.target, this) && i.method == methodName); }
        public bool IsInvoking(string methodName) { return StandIn.s_Invokes.Exists(i => ReferenceEquals(i.target, this) && i.method == methodName); }
    }
}
