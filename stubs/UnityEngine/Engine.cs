// Stand-in for the Unity engine: the frame loop, time, input, screen and log. The engine's own
// player loop is replaced by Engine.RunFrame, which whoever drives the stand-in calls once per
// frame; keys and the mouse are set by that caller through Input.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Not an engine class: the host's handle on the frame loop.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        internal static readonly List<Object> Doomed = new List<Object>();

        /// <summary>One frame: Start on behaviours that have not started, then Update, then
        /// LateUpdate on every live behaviour; then objects destroyed during the frame go and the
        /// frame's key and button presses end.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            foreach (Behaviour b in Live()) if (!b.started && b.live) { b.started = true; b.Message("Start"); }
            foreach (Behaviour b in Live()) if (b.live) b.Message("Update");
            foreach (Behaviour b in Live()) if (b.live) b.Message("LateUpdate");
            foreach (Object doomed in Doomed.ToArray()) if (doomed) doomed.Dispose();
            Doomed.Clear();
            Input.EndFrame();
        }

        static Behaviour[] Live() { return Behaviours.Where(b => b && b.live).ToArray(); }
    }

    public static class Time
    {
        public static int frameCount;
        public static float time, unscaledTime;
        public static float deltaTime = 0.02f;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        static readonly bool[] ButtonHeld = new bool[3], ButtonDown = new bool[3];
        public static Vector3 mousePosition;

        /// <summary>Not an engine member: presses (or releases) a key for the next frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && Held.Add(key)) Down.Add(key);
            if (!held) Held.Remove(key);
        }
        /// <summary>Not an engine member: presses (or releases) a mouse button for the next frame.</summary>
        public static void SetMouseButton(int button, bool held)
        {
            if (held && !ButtonHeld[button]) ButtonDown[button] = true;
            ButtonHeld[button] = held;
        }
        internal static void EndFrame()
        {
            Down.Clear();
            for (int i = 0; i < 3; i++) ButtonDown[i] = false;
        }

        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        public static bool GetMouseButton(int button) { return ButtonHeld[button]; }
        public static bool GetMouseButtonDown(int button) { return ButtonDown[button]; }
    }

    public enum KeyCode
    {
        Escape = 27, F8 = 289, LeftControl = 306
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Application
    {
        public static bool isBatchMode;
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("[Unity warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Unity error] " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("[Unity exception] " + exception); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
