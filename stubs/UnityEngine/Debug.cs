// Stand-in for the Unity engine: Debug, writing to the console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Logs and warnings report no stack trace, unlike Unity's default.
        /// </summary>
        public static void Log(object message) => Write(LogType.Log, Text(message), "");
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), "");
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);
        public static void LogException(Exception exception) => LogException(exception, null);

        /// <summary>
        /// The context argument is ignored, unlike Unity, which links the message to that object.
        /// </summary>
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        }

        private static string Text(object message) => message == null ? "Null" : message.ToString();

        private static void Write(LogType type, string message, string stackTrace)
        {
            if (type == LogType.Log || type == LogType.Warning)
            {
                Console.Out.WriteLine(message);
            }
            else
            {
                Console.Error.WriteLine(message);
                if (type == LogType.Exception && stackTrace.Length > 0) Console.Error.WriteLine(stackTrace);
            }
            Application.Report(message, stackTrace, type);
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
