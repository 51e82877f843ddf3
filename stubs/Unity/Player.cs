// Stand-in for Unity's player loop: it boots the player and runs frames on one thread, sending
// Awake, OnEnable, Start, OnGUI and OnDisable, stepping coroutines and Invoke calls, and running
// what other threads post to the loop's SynchronizationContext, as Unity does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Component> toStart = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, double time)> invokes = new List<(MonoBehaviour, string, double)>();
        private static readonly FrameContext context = new FrameContext();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        public static IReadOnlyList<GameObject> sceneRoots => roots;

        /// <summary>
        /// Makes this thread the player's, then runs every BeforeSceneLoad method of the given
        /// assemblies. Assets to preload are made first, with ScriptableObject.CreateInstance.
        /// </summary>
        public static void Boot(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            // Only BeforeSceneLoad methods run here; Unity also runs the other load types, among
            // them AfterSceneLoad, which is the attribute's default.
            var methods = assemblies.SelectMany(assembly => assembly.GetTypes())
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(method => method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.BeforeSceneLoad);
            foreach (var method in methods)
            {
                method.Invoke(null, null);
            }
        }

        /// <summary>
        /// True while work started in the scene has not finished: a coroutine, a Start to run, a
        /// posted callback or a destroy. Pending Invoke calls are timers and do not count.
        /// </summary>
        public static bool busy => coroutines.Count > 0 || context.pending || destroyQueue.Count > 0
                                   || toStart.Any(component => component.gameObject.activeInHierarchy);

        /// <summary>
        /// A frame in this stub sends no Update, LateUpdate or FixedUpdate, which Unity sends to
        /// enabled behaviours every frame.
        /// </summary>
        public static void RunFrame()
        {
            context.drain();
            toStart.RemoveAll(component => component.destroyed);
            foreach (var component in toStart.ToList().Where(component => component.gameObject.activeInHierarchy))
            {
                toStart.Remove(component);
                component.started = true;
                send(component, "Start");
            }

            // Invoke times are wall-clock stopwatch seconds here, not Unity's game time, which
            // Time.timeScale scales.
            var now = clock.Elapsed.TotalSeconds;
            foreach (var due in invokes.Where(due => due.time <= now).ToList())
            {
                invokes.Remove(due);
                if (!due.owner.destroyed) send(due.owner, due.method);
            }

            foreach (var coroutine in coroutines.ToList())
            {
                coroutine.step();
            }

            coroutines.RemoveAll(coroutine => coroutine.done);
            GUI.drawn.Clear();
            foreach (var component in roots.ToList().SelectMany(root => root.GetComponentsInChildren<MonoBehaviour>()))
            {
                GUI.matrix = Matrix4x4.identity;
                // OnGUI is sent once per frame here; Unity sends it at least twice per frame, for
                // the layout and the repaint events.
                send(component, "OnGUI");
            }

            foreach (var obj in destroyQueue.ToList())
            {
                Object.DestroyImmediate(obj);
            }

            destroyQueue.Clear();
        }

        /// <summary>
        /// Runs frames until the scene is no longer busy, for a minute at most, calling
        /// beforeFrame before each.
        /// </summary>
        public static void RunUntilIdle(Action beforeFrame = null)
        {
            var until = clock.Elapsed.TotalSeconds + 60;
            do
            {
                beforeFrame?.Invoke();
                RunFrame();
                if (busy) Thread.Sleep(5);
            } while (busy && clock.Elapsed.TotalSeconds < until);
        }

        internal static Coroutine startCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            coroutine.step();
            if (!coroutine.done) coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void invoke(MonoBehaviour owner, string method, float time)
        {
            invokes.Add((owner, method, clock.Elapsed.TotalSeconds + time));
        }

        internal static void activeChanged(GameObject gameObject, bool wasActive)
        {
            if (gameObject.activeInHierarchy == wasActive) return;
            if (wasActive) deactivate(gameObject);
            else activate(gameObject);
        }

        private static void activate(GameObject gameObject)
        {
            foreach (var component in gameObject.components.ToList())
            {
                if (gameObject.activeInHierarchy) wake(component);
            }

            foreach (Transform child in gameObject.transform)
            {
                if (child.gameObject.activeInHierarchy) activate(child.gameObject);
            }
        }

        internal static void wake(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                send(component, "Awake");
            }

            // Activation sets enabled and deactivate clears it in this stub; in Unity enabled
            // keeps what the script set, so a disabled behaviour stays disabled when its
            // GameObject activates.
            if (!component.enabled && component.gameObject.activeInHierarchy)
            {
                component.enabled = true;
                send(component, "OnEnable");
            }

            if (!component.started && !toStart.Contains(component)) toStart.Add(component);
        }

        internal static void deactivate(GameObject gameObject)
        {
            foreach (var component in gameObject.components.Where(component => component.enabled).ToList())
            {
                component.enabled = false;
                send(component, "OnDisable");
            }

            foreach (Transform child in gameObject.transform)
            {
                deactivate(child.gameObject);
            }
        }

        /// <summary>
        /// Calls a message method of any visibility, as Unity does; an exception is logged.
        /// </summary>
        internal static void send(Object target, string message)
        {
            var method = messages.GetOrAdd((target.GetType(), message), key => findMessage(key.Item1, key.Item2));
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        private static MethodInfo findMessage(Type type, string message)
        {
            for (; type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null) return method;
            }

            return null;
        }

        /// <summary>
        /// Send is not overridden, so it runs the callback at once on the calling thread; Unity's
        /// Send from another thread waits for the main thread to run it.
        /// </summary>
        private sealed class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            internal bool pending => !posted.IsEmpty;

            public override void Post(SendOrPostCallback callback, object state)
            {
                posted.Enqueue((callback, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            internal void drain()
            {
                while (posted.TryDequeue(out var item))
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
        }
    }
}
