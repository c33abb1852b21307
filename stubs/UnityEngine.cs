// Stand-in for UnityEngine: plain objects with no engine behind them, enough for the plugin's code to run.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public class Object { }

    public class Component : Object
    {
        // What this object holds in place of a scene's children.
        public readonly List<Component> components = new List<Component>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();
    }

    public class MonoBehaviour : Component { }

    public class Animator : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Coroutine { }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
    }
}
