// Stand-in for Unity's UnityEngine API (Object, GameObject, Component, Transform, MonoBehaviour,
// Resources, Application): the engine cannot run here. Only the members the plugin calls exist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every engine object; the stand-in keeps the live ones in a registry.</summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> Pending = new List<KeyValuePair<Object, float>>();
        private static float _clock;

        public string name { get; set; }

        public Object()
        {
            lock (Live) { Live.Add(this); }
        }

        /// <summary>
        /// The object is destroyed at once here, whereas Unity delays destruction until the end of
        /// the current frame. A destroyed object also stays unequal to null here, unlike Unity,
        /// whose overloaded == makes it equal null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            lock (Live)
            {
                if (!Live.Remove(obj))
                    return;
            }
            obj.OnDestroyed();
        }

        /// <summary>Destroys the object once <paramref name="t"/> seconds of frames have run.</summary>
        public static void Destroy(Object obj, float t)
        {
            lock (Live) { Pending.Add(new KeyValuePair<Object, float>(obj, _clock + t)); }
        }

        internal virtual void OnDestroyed()
        {
        }

        /// <summary>Stand-in only: runs one frame of <paramref name="deltaTime"/> seconds, destroying
        /// the objects whose time has come and calling Update of the live behaviours.</summary>
        public static void RunFrame(float deltaTime)
        {
            List<Object> due;
            MonoBehaviour[] behaviours;
            lock (Live)
            {
                _clock += deltaTime;
                due = Pending.Where(p => p.Value <= _clock).Select(p => p.Key).ToList();
                Pending.RemoveAll(p => p.Value <= _clock);
            }
            foreach (Object obj in due)
                Destroy(obj);
            lock (Live) { behaviours = Live.OfType<MonoBehaviour>().ToArray(); }
            foreach (MonoBehaviour behaviour in behaviours)
                behaviour.Invoke("Update");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
        }

        public Transform transform { get; private set; }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
                behaviour.Invoke("Awake");
            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in Components.ToArray())
                Destroy(component);
            Destroy(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        internal override void OnDestroyed()
        {
            if (gameObject != null)
                gameObject.Components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Invoke(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null)
                info.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Invoke("OnDestroy");
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.Live) { return Object.Live.OfType<T>().ToArray(); }
        }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed value here; in Unity it is the version set in the project's player settings.
        /// </summary>
        public static string version
        {
            get { return "1.0"; }
        }

        public static string unityVersion
        {
            get { return "stand-in"; }
        }
    }
}
