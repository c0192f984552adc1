// Stand-in for Unity's player loop, Time, Input, KeyCode and Debug. EngineLoop itself is not a Unity API: it is
// the engine's own job (running frames, pressing keys), made public so the host and the tests can drive it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static bool s_inFrame;

        // One frame over the live, active, enabled MonoBehaviours in creation order: Start (once, before the first
        // Update), FixedUpdate, Update, the coroutines, LateUpdate; then time moves on and this frame's presses end.
        public static void Frame()
        {
            s_inFrame = true;
            try { RunFrame(); }
            finally { s_inFrame = false; }
            Time.frameCount++;
            Input.s_down.Clear();
        }

        private static void RunFrame()
        {
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            foreach (Object o in Object.s_live) if (o is MonoBehaviour mb) all.Add(mb);
            foreach (MonoBehaviour mb in all)
                if (Runs(mb) && !mb.m_started) { mb.m_started = true; Object.Send(mb, "Start"); }
            foreach (string message in new[] { "FixedUpdate", "Update", null, "LateUpdate" })
                foreach (MonoBehaviour mb in all)
                {
                    // Coroutines go on while the object is active, even with the behaviour disabled, as in Unity.
                    if (message == null) { if (!mb.m_destroyed && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy) mb.StepCoroutines(); }
                    else if (Runs(mb) && mb.m_started) Object.Send(mb, message);
                }
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // GetKeyDown(key) is true until the end of the next frame, GetKey(key) until Release(key).
        public static void Press(KeyCode key)
        {
            Input.s_down.Add(key);
            Input.s_held.Add(key);
        }

        public static void Release(KeyCode key)
        {
            Input.s_held.Remove(key);
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.m_awoken && mb.isActiveAndEnabled;
    }

    public static class Time
    {
        // 50 frames a second: deltaTime is 0.02 s.
        public static float time => frameCount / 50f;
        public static int frameCount { get; internal set; }
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
        public static float unscaledTime => time;
        // Follows the frames too, so runs don't depend on how fast the machine is.
        public static float realtimeSinceStartup => time;
    }

    public enum KeyCode
    {
        None = 0,
        Minus = 45,
        B = 98,
        E = 101,
        H = 104,
        KeypadMinus = 269,
        LeftShift = 304,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public static class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine(message);
    }
}
