// Stand-in for the Unity engine (Unity is the host and is not rebuilt here): the play state, time,
// screen and log that BelmeZa MultiSprite reads, settable so that an example or a test plays the engine.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying = true;
        public static bool isEditor = false;
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Screen
    {
        public static int height;
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    // Writes to the console, the level before the message.
    public static class Debug
    {
        public static void Log(object aMessage)
        {
            Console.WriteLine(aMessage);
        }

        public static void LogWarning(object aMessage)
        {
            Console.WriteLine("Warning: " + aMessage);
        }

        public static void LogError(object aMessage)
        {
            Console.WriteLine("Error: " + aMessage);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type;

        public RequireComponent(Type aType)
        {
            m_Type = aType;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
