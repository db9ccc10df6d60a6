// Stand-in for Unity's player loop: the scene's objects, Time, coroutines, and the frame step that the host's part calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.AI;

namespace UnityEngine
{
    public static class Frame
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> doomed = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int count;

        // one frame: Start before a component's first Update, then Update, coroutines, nav agents, LateUpdate,
        // and the objects whose Destroy time has come are dropped
        public static void Step(float deltaTime)
        {
            count++;
            Time.deltaTime = deltaTime;
            Time.now += deltaTime;
            List<MonoBehaviour> behaviours = Live<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started || !IsLive(b)) continue;
                b.started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (IsLive(b)) Send(b, "Update");
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!IsLive(c.owner)) coroutines.Remove(c);
                else if (count > c.yieldedFrame && Time.now >= c.resumeAt - 1e-4) Advance(c);
            }
            foreach (NavMeshAgent agent in Live<NavMeshAgent>())
            {
                if (agent.enabled) agent.Move(deltaTime);
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (IsLive(b)) Send(b, "LateUpdate");
            }
            foreach ((Object obj, double at) in doomed.ToArray())
            {
                if (Time.now < at - 1e-4) continue;
                doomed.Remove((obj, at));
                DestroyNow(obj);
            }
        }

        // runs frames of deltaTime until the given seconds have passed
        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        // drops every object of the scene, as loading a new level does
        public static void Clear()
        {
            foreach (GameObject g in objects.ToArray()) DestroyNow(g);
            coroutines.Clear();
            doomed.Clear();
        }

        internal static void Awake(Component c)
        {
            // Awake is sent only from here, when a component is added or cloned, so one on an
            // inactive object never gets it, whereas Unity sends Awake when that object first
            // becomes active.
            if (c is MonoBehaviour b && c.gameObject.inScene && c.gameObject.activeInHierarchy) Send(b, "Awake");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        private static void Advance(Coroutine c)
        {
            if (!c.routine.MoveNext())
            {
                coroutines.Remove(c);
                return;
            }
            c.yieldedFrame = count;
            // Any yielded value other than WaitForSeconds, a nested Coroutine or IEnumerator
            // included, waits just one frame, while Unity waits for a yielded coroutine to finish.
            c.resumeAt = Time.now + (c.routine.Current is WaitForSeconds w ? w.seconds : 0f);
        }

        internal static void Destroy(Object obj, float t)
        {
            doomed.Add((obj, Time.now + t));
        }

        /// <summary>
        /// No OnDestroy or OnDisable message is sent here, though Unity sends both to the destroyed
        /// scripts.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject g)
            {
                objects.Remove(g);
                foreach (Component c in g.components) c.destroyed = true;
                foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                g.transform.parent = null;
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
            }
        }

        private static List<T> Live<T>() where T : Behaviour
        {
            return Object.FindObjectsOfType<T>().Where(IsLive).ToList();
        }

        private static bool IsLive(Behaviour b)
        {
            return b && b.enabled && b.gameObject.activeInHierarchy;
        }

        // Unity's messages are found by name, private ones too
        private static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                // The exception leaves Step and ends the frame, while Unity logs a script's
                // exception and goes on with the rest.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public static class Time
    {
        internal static double now;

        public static float time
        {
            get { return (float)now; }
        }

        public static float deltaTime { get; internal set; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int yieldedFrame;
        internal double resumeAt;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
