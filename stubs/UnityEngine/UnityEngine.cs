// Stand-in for the Unity engine (namespace UnityEngine), not Unity's code: only what the launcher calls,
// and the player loop that Unity runs, stepped by the start (example/) and the tests through Player.Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Player
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        public static bool quit { get; internal set; }

        internal static void Add(MonoBehaviour behaviour) => behaviours.Add(behaviour);

        // Drops every component and its coroutines, as a new run of the player.
        public static void Reset()
        {
            behaviours.Clear();
            quit = false;
        }

        public static void Frame()
        {
            Thread.Sleep(10);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                behaviour.Frame();
        }
    }

    public class GameObject
    {
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component
    {
        public GameObject gameObject { get; } = new GameObject();
    }

    public class MonoBehaviour : Component
    {
        readonly List<Coroutine> coroutines = new List<Coroutine>();
        bool started;

        /// <summary>
        /// Unlike Unity, where a MonoBehaviour made with new gets a warning and never runs, this
        /// one joins the player loop from its constructor.
        /// </summary>
        protected MonoBehaviour() => Player.Add(this);

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step())
                coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Frame()
        {
            if (!started)
            {
                started = true;
                // Only Start and coroutines run here; Unity also calls Update and its other
                // messages each frame.
                GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.Step())
                    coroutines.Remove(coroutine);
            }
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        Func<bool> ready = () => true;

        internal Coroutine(IEnumerator routine) => routines.Push(routine);

        // Runs one frame of the coroutine; false once it has ended. A nested IEnumerator runs to its end first.
        internal bool Step()
        {
            if (!ready())
                return true;
            while (routines.Count > 0)
            {
                IEnumerator routine = routines.Peek();
                if (!routine.MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                switch (routine.Current)
                {
                    case IEnumerator nested:
                        routines.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        // Real UTC time here, where Unity counts scaled game time.
                        DateTime end = DateTime.UtcNow.AddSeconds(wait.seconds);
                        ready = () => DateTime.UtcNow >= end;
                        return true;
                    case AsyncOperation operation:
                        ready = () => operation.isDone;
                        return true;
                    // A yielded Coroutine lands here and waits one frame, while Unity waits for
                    // that coroutine to end.
                    default:
                        ready = () => true;
                        return true;
                }
            }
            return false;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation
    {
        readonly Task task;

        internal AsyncOperation(Task task) => this.task = task;

        public bool isDone => task.IsCompleted;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>
        /// Writable fields here; in Unity these are read-only, set in the player settings.
        /// </summary>
        public static string companyName = "";
        public static string productName = "";

        // As Unity lays it out on Linux: the user's config folder (XDG_CONFIG_HOME, else ~/.config)/unity3d/<company>/<product>.
        public static string persistentDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", companyName, productName);

        public static void Quit() => Player.quit = true;
    }

    public enum OperatingSystemFamily
    {
        Other,
        MacOSX,
        Windows,
        Linux
    }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows
            : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX
            : OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux
            : OperatingSystemFamily.Other;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip) => this.tooltip = tooltip;
    }
}
