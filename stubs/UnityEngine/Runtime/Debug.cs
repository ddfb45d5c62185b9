// Stands in for part of the Unity engine: Debug, printing one line per message (errors to standard error).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object Gate = new object();

        public static void Log(object message)
        {
            Write(Console.Out, message);
        }

        /// <summary>
        /// The context is ignored here. Unity ties the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Write(Console.Out, message);
        }

        public static void LogWarning(object message)
        {
            Write(Console.Out, message);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(Console.Out, message);
        }

        public static void LogError(object message)
        {
            Write(Console.Error, message);
        }

        public static void LogError(object message, Object context)
        {
            Write(Console.Error, message);
        }

        public static void LogException(Exception exception)
        {
            Write(Console.Error, exception);
        }

        public static void LogException(Exception exception, Object context)
        {
            Write(Console.Error, exception);
        }

        private static void Write(System.IO.TextWriter writer, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            lock (Gate)
            {
                writer.WriteLine(text);
            }
        }
    }
}
