// Stand-in for the Unity engine API: application, time, screen, cursor, logging and resources.
// Time and Screen are set by the host before each frame.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; }

        /// <summary>Set by Quit, for the host to observe; the host ends the session (EngineLoop.Shutdown).</summary>
        public static bool quitRequested { get; set; }

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static double realtimeSinceStartupAsDouble { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public enum CursorMode
    {
        Auto
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }

    /// <summary>Messages go to standard error.</summary>
    public static class Debug
    {
        public static void LogError(object message, Object context)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception, Object context)
        {
            Console.Error.WriteLine(exception);
        }
    }

    /// <summary>There are no resource assets: every load gives null.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
    }
}
