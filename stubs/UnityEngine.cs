// Stand-in for the Unity engine's UnityEngine assembly, which no registry here serves. It holds
// game objects with their components and the few value types and helpers the plugin uses; the
// host's part plays the engine's frame loop by advancing Time and sending messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public string name { get; set; }
        public Transform transform { get; }

        // As in the engine, a newly attached behaviour is sent Awake at once.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour)
                Invoke(component, "Awake");
            return component;
        }

        // Calls the named method, private ones too, on every component that has it.
        public void SendMessage(string methodName)
        {
            foreach (Component component in _components.ToArray())
                Invoke(component, methodName);
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T match)
                    return match;
            }
            return default(T);
        }

        // This stand-in has no child objects, so only the object's own components are returned.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (Component component in _components)
            {
                if (component is T match)
                    found.Add(match);
            }
            return found.ToArray();
        }

        private static void Invoke(Component component, string methodName)
        {
            // A component without the method is skipped quietly here, unlike Unity, whose
            // SendMessage by default logs an error when no component on the object has it.
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null)
                method.Invoke(component, null);
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        /// <summary>
        /// Scale is fixed at one here, unlike Unity, where lossyScale follows the object and its
        /// parents.
        /// </summary>
        public Vector3 lossyScale { get; } = new Vector3(1f, 1f, 1f);
    }

    public class SphereCollider : Component
    {
        public float radius;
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

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(Vector2Int other) { return x == other.x && y == other.y; }
        public override bool Equals(object obj) { return obj is Vector2Int other && Equals(other); }
        public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
        public static bool operator ==(Vector2Int a, Vector2Int b) { return a.Equals(b); }
        public static bool operator !=(Vector2Int a, Vector2Int b) { return !a.Equals(b); }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    /// <summary>
    /// The clock has a setter here, unlike Unity, where realtimeSinceStartup is read-only and
    /// follows real time.
    /// </summary>
    public static class Time
    {
        // The host's part advances this once per frame.
        public static float realtimeSinceStartup { get; set; }
    }
}
