// A plain stand-in of the engine (UnityEngine) for running the script outside it: the player loop's state and log.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isEditor { get { return true; } }
        public static bool isPlaying { get; set; } = true;
    }

    public static class Time
    {
        static int s_frameCount;

        // Advancing the frame ends the one before it.
        public static int frameCount
        {
            get { return s_frameCount; }
            set
            {
                Object.EndFrame();
                s_frameCount = value;
            }
        }

        public static float deltaTime { get; set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }
    }
}
