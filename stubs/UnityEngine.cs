// Stands in for the Unity engine: objects and components, behaviours with their messages and
// coroutines, Time, AsyncOperation, NavMeshData, and the frame loop that the host runs (Engine.RunFrame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        // Every component added so far, in the order it was added.
        internal static readonly List<Component> live = new List<Component>();
        public string name;
        public HideFlags hideFlags;

        // No scene is ever unloaded here, so every object is kept anyway.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As in Unity, Awake runs at once and Start at the next frame.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            live.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Added(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        // As in Unity, the routine runs to its first yield at once, then one step a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.coroutines.Add(routine);
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }

        internal static void NextFrame() => frameCount++;
    }

    public class AsyncOperation
    {
        private readonly int doneFrame;

        internal AsyncOperation(int doneFrame) => this.doneFrame = doneFrame;

        public bool isDone => Time.frameCount >= doneFrame;
    }

    /// <summary>
    /// Unity's player loop. Awake, Start and Update are found by name, private ones included.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> unstarted = new List<MonoBehaviour>();
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        internal static void Added(MonoBehaviour behaviour)
        {
            unstarted.Add(behaviour);
            Send(behaviour, "Awake");
        }

        /// <summary>
        /// One frame: Start on the behaviours added since the last one, Update on every enabled
        /// behaviour, one step of each coroutine that was running before this frame.
        /// </summary>
        public static void RunFrame()
        {
            var running = coroutines.ToList();
            var starting = unstarted.ToList();
            unstarted.Clear();
            foreach (var behaviour in starting)
                if (Send(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            foreach (var behaviour in Object.live.OfType<MonoBehaviour>().Where(b => b.enabled).ToList())
                Send(behaviour, "Update");
            foreach (var routine in running)
                if (!routine.MoveNext()) coroutines.Remove(routine);
            Time.NextFrame();
        }

        private static object Send(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
    }
}

namespace UnityEngine.AI
{
    public class NavMeshData : Object { }
}
