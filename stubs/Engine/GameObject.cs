// Stand-in for the Unity engine's GameObject: a named object holding components (its Transform first), with a layer,
// a tag and an active flag that the children inherit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_active = true;
        int m_layer;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the types replaces the plain Transform, as in the engine.
            var tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_transform = (Transform)Activator.CreateInstance(tt, true);
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Engine.s_gameObjects.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get => m_layer; set => m_layer = value; }
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_tag == t;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_active) return false;
                return !m_destroyed;
            }
        }

        // Activation wakes the behaviours that were added while the tree was inactive; deactivation stops their
        // coroutines, as in the engine.
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            var tree = m_transform.SelfAndDescendants().Select(t => t.m_gameObject).ToList();
            var was = tree.Select(g => g.activeInHierarchy).ToList();
            m_active = value;
            for (int i = 0; i < tree.Count; i++)
            {
                bool now = tree[i].activeInHierarchy;
                if (now == was[i]) continue;
                foreach (var b in tree[i].m_components.OfType<Behaviour>().ToList())
                {
                    if (now) b.Wake();
                    else if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return m_transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b) Register(b);
            return c;
        }

        // A behaviour joins the frame loop and gets Awake at once when its GameObject is active, else on activation.
        internal void Register(Behaviour b)
        {
            Engine.s_behaviours.Add(b);
            if (activeInHierarchy) b.Wake();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            m_transform.SelfAndDescendants()
                .Where(t => includeInactive || t.m_gameObject.activeInHierarchy)
                .SelectMany(t => t.m_gameObject.m_components.Where(c => c).OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                var c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Destroying a GameObject destroys its children first, then its components (OnDestroy on each behaviour).
        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToList()) child.m_gameObject.DestroyTree();
            foreach (var c in m_components.ToList()) if (!(c is Transform)) c.DestroyComponent(false);
            m_transform.SetParentRaw(null);
            m_transform.m_destroyed = true;
            m_destroyed = true;
            Engine.s_gameObjects.Remove(this);
        }
    }
}
