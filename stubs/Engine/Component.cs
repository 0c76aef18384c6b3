// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: parts of a GameObject; behaviours take part
// in the frame loop (see Engine.cs) and run coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Components pass lookups to their GameObject. Behaviours get Awake only once, and when
    /// destroyed they stop their coroutines and get OnDestroy only if they were woken.
    /// </summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        // A component's name is its GameObject's.
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void DestroyComponent(bool detach)
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (detach) m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so assigning it runs nothing, whereas Unity's enabled setter can
        /// send OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
        internal bool m_awake;

        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            Engine.Send(this, "Awake");
        }

        internal override void DestroyComponent(bool detach)
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_awake) Engine.Send(this, "OnDestroy");
            base.DestroyComponent(detach);
            Engine.s_behaviours.Remove(this);
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            m_awake = false;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!this || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.Start(this, routine);
        }
        public void StopAllCoroutines()
        {
            foreach (var c in Engine.s_coroutines.Where(c => c.m_owner == this).ToList()) Engine.Stop(c);
        }
    }
}
