// Stand-in for the Unity engine's Object: names, destruction (a destroyed object equals null), Instantiate as a deep
// copy of a GameObject tree, and FindObjectsByType over the live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId = 1;
        string m_name = "";
        internal int m_id = s_nextId++;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public override string ToString() => name + " (" + GetType().Name + ")";

        // The engine's rule: an object that was destroyed compares equal to null and is false as a bool.
        static bool Dead(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && Dead(this));
        public override int GetHashCode() => m_id;

        // Destroy is immediate here (the engine waits for the frame's end): OnDestroy runs now and the object is null after.
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) Debug.LogError("Destroying the transform component is not allowed: " + t.name);
            else if (obj is Component c) c.DestroyComponent(true);
            else obj.m_destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // the components of type T on the active GameObjects, in the order they were made
            IEnumerable<T> found = Engine.s_gameObjects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().Where(c => c);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.m_id);
            return found.ToArray();
        }

        // Instantiate copies the whole tree of the original's GameObject (see Clone below) under the parent, keeping
        // the local position and rotation of the original's root.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject rootGo = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (rootGo == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            return (T)Clone.Tree(rootGo, parent)[original];
        }

        // Called on a fresh copy made by Instantiate: it gets its own identity; engine-side state is cleared by overrides.
        internal virtual void OnCloned()
        {
            m_id = s_nextId++;
            m_destroyed = false;
        }
    }

    // The deep copy behind Instantiate: every GameObject and component of the tree is copied field by field (all
    // instance fields, private and inherited), references into the tree are pointed at the copies, and collections get
    // their own shallow copy, so that the copy shares no mutable state with the original.
    static class Clone
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] Fields(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                    list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return s_fields[t] = list.ToArray();
            }
        }

        internal static Dictionary<Object, Object> Tree(GameObject root, Transform parent)
        {
            var originals = new List<Object>();
            foreach (var t in root.transform.SelfAndDescendants())
            {
                originals.Add(t.gameObject);
                originals.AddRange(t.gameObject.m_components);
            }
            var map = new Dictionary<Object, Object>();
            foreach (var o in originals) map[o] = (Object)RuntimeHelpers.GetUninitializedObject(o.GetType());
            foreach (var o in originals)
            {
                var copy = map[o];
                foreach (var f in Fields(o.GetType())) f.SetValue(copy, CopyValue(f.GetValue(o), map));
                copy.OnCloned();
            }
            var newRoot = (GameObject)map[root];
            newRoot.name = root.name + "(Clone)";
            // The copied root goes under the new parent with its local values; without a parent it keeps the world pose.
            var rt = newRoot.transform;
            rt.m_parent = null;
            if (parent == null) { rt.m_localPosition = root.transform.position; rt.m_localRotation = root.transform.rotation; }
            else rt.SetParent(parent, false);
            foreach (var o in originals)
                if (map[o] is GameObject g) Engine.s_gameObjects.Add(g);
            // Awake on the copies, parents first, as the engine does for a new instance.
            foreach (var o in originals)
                if (map[o] is Behaviour b) b.gameObject.Register(b);
            return map;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is Type) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                if (typeof(Object).IsAssignableFrom(t.GetElementType()) && copy.Rank == 1)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType)
            {
                var def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(t, v);
                    for (int i = 0; i < list.Count; i++) if (list[i] is Object) list[i] = CopyValue(list[i], map);
                    return list;
                }
                if (def == typeof(Dictionary<,>))
                {
                    var src = (IDictionary)v;
                    var dict = (IDictionary)Activator.CreateInstance(t);
                    foreach (DictionaryEntry e in src) dict[CopyValue(e.Key, map)] = e.Value is Object ? CopyValue(e.Value, map) : e.Value;
                    return dict;
                }
                if (def == typeof(HashSet<>) || def == typeof(Queue<>))
                    return Activator.CreateInstance(t, v);
            }
            return v;
        }
    }
}
