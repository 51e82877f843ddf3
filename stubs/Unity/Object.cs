// Stand-in for Unity (UnityEngine): its objects, components and scene hierarchy, with only the
// members the project calls. Lifecycle messages, Instantiate and Destroy behave as Unity's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Unity overloads == so that a destroyed object equals null. This stub does not, so a
    /// destroyed object still tests non-null, and only the internal destroyed flag marks it.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        /// <summary>
        /// Copies the original's whole object tree with its serialized fields and event listeners,
        /// pointing references inside the tree at the copy. Awake runs once the parent is set.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<object, object>();
            var copy = cloneTree(source, copies);
            foreach (var pair in copies.Where(pair => pair.Key is Component))
            {
                foreach (var field in Serialized.fields(pair.Key.GetType()))
                {
                    // Unity gives a clone its own copies of serialized lists, arrays and
                    // serializable class values. Here the copy takes the same reference, so
                    // original and clone share one list.
                    field.SetValue(pair.Value, remap(field.GetValue(pair.Key), copies));
                }
            }

            copy.name = source.name + "(Clone)";
            copy.SetActive(false);
            copy.transform.SetParent(parent);
            copy.SetActive(source.activeSelf);
            return (T)copies[original];
        }

        private static GameObject cloneTree(GameObject source, Dictionary<object, object> copies)
        {
            var copy = new GameObject(source.name, source.transform.GetType());
            copy.SetActive(source.activeSelf);
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (var component in source.components.Where(component => !(component is Transform)))
            {
                copies[component] = copy.attach((Component)Activator.CreateInstance(component.GetType(), true));
            }

            foreach (Transform child in source.transform)
            {
                cloneTree(child.gameObject, copies).transform.SetParent(copy.transform);
            }

            return copy;
        }

        private static object remap(object value, Dictionary<object, object> copies)
        {
            // Unity carries only an event's persistent, inspector-made calls into a clone. This
            // stub copies every listener, AddListener ones included, and rebinds those whose
            // target lies in the copied tree.
            if (value is UnityEventBase unityEvent)
            {
                var copy = (UnityEventBase)Activator.CreateInstance(value.GetType());
                foreach (var listener in unityEvent.listeners)
                {
                    copy.listeners.Add(copies.TryGetValue(listener.Target ?? listener, out var target)
                        ? Delegate.CreateDelegate(listener.GetType(), target, listener.Method)
                        : listener);
                }

                return copy;
            }

            return value != null && copies.TryGetValue(value, out var mapped) ? mapped : value;
        }

        /// <summary>
        /// Takes effect at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Player.destroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            // Unity also accepts a component here. This stub casts to GameObject, so passing a
            // component throws InvalidCastException.
            var gameObject = (GameObject)obj;
            if (gameObject.destroyed) return;
            if (gameObject.activeInHierarchy) Player.deactivate(gameObject);
            markDestroyed(gameObject);
            gameObject.transform.SetParent(null);
            Player.roots.Remove(gameObject);
        }

        private static void markDestroyed(GameObject gameObject)
        {
            gameObject.destroyed = true;
            gameObject.components.ForEach(component => component.destroyed = true);
            foreach (Transform child in gameObject.transform) markDestroyed(child.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>
        /// A new object stands at the root of the scene; a RectTransform among the components
        /// takes the place of its Transform.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Player.roots.Add(this);
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;

        public bool activeInHierarchy =>
            active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal Component attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            active = value;
            Player.activeChanged(this, wasActive);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            var component = attach((Component)Activator.CreateInstance(componentType, true));
            if (activeInHierarchy) Player.wake(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        /// As in Unity, only objects that are active in the hierarchy are searched, unless
        /// includeInactive is set.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T GetComponentInParent<T>()
        {
            // Unity's GetComponentInParent skips inactive objects by default. This stub checks
            // every object up the chain, whatever its active state.
            var found = GetComponent<T>();
            if (found == null && transform.parent != null) return transform.parent.gameObject.GetComponentInParent<T>();
            return found;
        }
    }

    public class Component : Object
    {
        internal bool awoken, enabled, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            bool wasActive = gameObject.activeInHierarchy;
            if (parent != null) parent.children.Remove(this);
            else Player.roots.Remove(gameObject);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            else Player.roots.Add(gameObject);
            Player.activeChanged(gameObject, wasActive);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }

    public class RectTransform : Transform
    {
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Player.startCoroutine(this, routine);
        }

        public void Invoke(string methodName, float time)
        {
            Player.invoke(this, methodName, time);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = Activator.CreateInstance<T>();
            // Unity sends Awake and then OnEnable to a new ScriptableObject; this stub sends only
            // OnEnable.
            Player.send(instance, "OnEnable");
            return instance;
        }
    }

    /// <summary>
    /// Runs a routine one step a frame: after null, after a nested IEnumerator finishes, after an
    /// AsyncOperation is done. It stops when its owner is destroyed or deactivated.
    /// </summary>
    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private AsyncOperation waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            routines.Push(routine);
        }

        internal void step()
        {
            while (!done)
            {
                if (owner.destroyed || !owner.gameObject.activeInHierarchy)
                {
                    done = true;
                    return;
                }

                if (waitingFor != null && !waitingFor.isDone) return;
                waitingFor = null;

                var routine = routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    done = true;
                    return;
                }

                if (!moved)
                {
                    routines.Pop();
                    done = routines.Count == 0;
                    continue;
                }

                switch (routine.Current)
                {
                    case IEnumerator nested:
                        routines.Push(nested);
                        continue;
                    case AsyncOperation operation:
                        waitingFor = operation;
                        return;
                    // Anything else yielded, a Coroutine included, waits one frame here. Unity
                    // waits for a yielded Coroutine to finish.
                    default:
                        return;
                }
            }
        }
    }

    /// <summary>
    /// What Unity serializes: public fields and [SerializeField] ones, properties left out.
    /// </summary>
    internal static class Serialized
    {
        internal static IEnumerable<FieldInfo> fields(Type type)
        {
            for (; type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity also leaves out public fields marked [NonSerialized] and fields of
                    // types it cannot serialize. This stub keeps them, so Instantiate and
                    // JsonUtility copy them too.
                    if (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    {
                        yield return field;
                    }
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }
}
