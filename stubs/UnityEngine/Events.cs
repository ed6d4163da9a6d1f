// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Listener list; a copy made when an object is cloned keeps the listeners it had (as Unity keeps serialized ones).</summary>
    public abstract class UnityEventBase
    {
        List<Delegate> m_Calls = new();
        object m_Owner;
        protected void Add(Delegate call) { if (call != null) m_Calls.Add(call); }
        protected void Remove(Delegate call) => m_Calls.Remove(call);
        protected Delegate[] Calls => m_Calls.ToArray();
        public void RemoveAllListeners() => m_Calls.Clear();

        // A component's event belongs to that component: a clone that still points at its original's event gets its own copy.
        internal static T Own<T>(ref T e, object owner) where T : UnityEventBase
        {
            if (e == null) return null;
            if (e.m_Owner == null) e.m_Owner = owner;
            else if (e.m_Owner != owner) { e = (T)e.MemberwiseClone(); e.m_Calls = new List<Delegate>(e.m_Calls); e.m_Owner = owner; }
            return e;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction a in Calls) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Calls) a(arg0); }
    }
}
