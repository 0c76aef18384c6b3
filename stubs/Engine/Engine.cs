// Stand-in for the Unity engine's player loop and coroutines, driven by the host: Engine.Frame() runs one frame,
// Engine.Reset() clears the world. Coroutine and WaitForFixedUpdate are the engine's yield values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    // A running coroutine: a stack of iterators (a yielded IEnumerator runs on top until it ends) and what it waits on.
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly List<IEnumerator> m_stack = new List<IEnumerator>();
        internal enum Wait { Frame, Fixed, Other }
        internal Wait m_wait;
        internal Coroutine m_waitingOn;
        internal bool m_done;
    }

    public static class Engine
    {
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // Exceptions thrown by behaviours and coroutines are printed and kept here (the engine logs them and goes on).
        public static readonly List<Exception> Errors = new List<Exception>();

        // One frame: the clock advances 0.02 s; Update; coroutines waiting a frame; FixedUpdate; the physics step;
        // coroutines waiting for the fixed update; LateUpdate.
        public static void Frame()
        {
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Time.frameCount++;
            foreach (var b in Live()) Send(b, "Update");
            Resume(Coroutine.Wait.Frame);
            foreach (var b in Live()) Send(b, "FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
            Resume(Coroutine.Wait.Fixed);
            foreach (var b in Live()) Send(b, "LateUpdate");
        }

        // Destroys every object (OnDestroy on each behaviour), empties the physics world and sets the clock to 0.
        public static void Reset()
        {
            foreach (var g in s_gameObjects.Where(g => g.transform.parent == null).ToList()) Object.Destroy(g);
            foreach (var g in s_gameObjects.ToList()) Object.Destroy(g);
            s_gameObjects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Errors.Clear();
        }

        // A snapshot of the behaviours that get messages now, so that they may add or destroy others meanwhile;
        // each is checked again when its turn comes.
        static IEnumerable<Behaviour> Live() =>
            s_behaviours.ToList().Where(b => b && b.enabled && b.m_awake && b.gameObject.activeInHierarchy);

        // Calls the behaviour's message method (public or private, in its class or a base class) if it has one.
        internal static void Send(Behaviour b, string message, params object[] args)
        {
            if (!b) return;
            var m = Message(b.GetType(), message, args.Length);
            if (m == null) return;
            if (message != "Awake" && message != "OnDestroy" && !(b.enabled && b.gameObject.activeInHierarchy)) return;
            try { m.Invoke(b, args); }
            catch (TargetInvocationException e) { Fail(e.InnerException ?? e, b, message); }
        }

        internal static MethodInfo Message(Type type, string name, int argCount)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out var found)) return found;
                MethodInfo m = null;
                for (var t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethod);
                return s_messages[(type, name)] = m;
            }
        }

        static void Fail(Exception e, Object where, string what)
        {
            Errors.Add(e);
            Debug.LogError("in " + what + " of " + where + ": " + e);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner };
            c.m_stack.Add(routine);
            s_coroutines.Add(c);
            Step(c); // the first part runs at once, up to its first yield
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_done) return;
            c.m_done = true;
            c.m_stack.Clear();
            s_coroutines.Remove(c);
        }

        static void Resume(Coroutine.Wait wait)
        {
            foreach (var c in s_coroutines.ToList())
            {
                if (c.m_done || c.m_wait != wait) continue;
                Step(c);
            }
        }

        // Runs the coroutine until it yields something to wait on. A yielded IEnumerator is pushed and run first; a
        // yielded Coroutine is waited on, and this one goes on as soon as that one ends.
        static void Step(Coroutine c)
        {
            while (!c.m_done)
            {
                if (!c.m_owner) { Stop(c); return; }
                var top = c.m_stack[c.m_stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Fail(e, c.m_owner, "a coroutine"); Finish(c); return; }
                if (!more)
                {
                    c.m_stack.RemoveAt(c.m_stack.Count - 1);
                    if (c.m_stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner: c.m_stack.Add(inner); continue;
                    case Coroutine other when !other.m_done: c.m_wait = Coroutine.Wait.Other; c.m_waitingOn = other; return;
                    case Coroutine _: continue;
                    case WaitForFixedUpdate _: c.m_wait = Coroutine.Wait.Fixed; return;
                    default: c.m_wait = Coroutine.Wait.Frame; return; // null and anything else: the next frame
                }
            }
        }

        static void Finish(Coroutine c)
        {
            Stop(c);
            foreach (var w in s_coroutines.Where(w => w.m_wait == Coroutine.Wait.Other && w.m_waitingOn == c).ToList())
            {
                w.m_waitingOn = null;
                Step(w);
            }
        }
    }
}
