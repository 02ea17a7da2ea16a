// Stand-in for the engine (UnityEngine): just the objects, components, positions and clock that
// the plug-in, the two mod stand-ins and the host call. No scene, frames or rendering.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        // Unity's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            return (object)x == null || (object)y == null ? !Alive(x) && !Alive(y) : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool Alive(Object obj)
        {
            return (object)obj != null && !obj._destroyed;
        }

        // Destroys at once (the engine waits for the frame's end); a GameObject takes its
        // components with it, each told through its OnDestroy.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj))
            {
                return;
            }

            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.Components.ToList())
                {
                    Destroy(component);
                }
            }

            Component destroyed = obj as Component;
            if (destroyed != null)
            {
                destroyed.gameObject.Components.Remove(destroyed);
                GameObject.Live.Remove(destroyed);
                GameObject.Call(destroyed, "OnDestroy");
            }

            obj._destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public string name { get; set; }

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            Live.Add(component);
            Call(component, "Awake");
            return component;
        }

        // The engine calls its messages (Awake, OnDestroy) whatever their access.
        internal static void Call(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(component, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    // The engine's clock in seconds; the host advances it.
    public static class Time
    {
        public static float time { get; set; }
    }
}
