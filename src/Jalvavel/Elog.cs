// Logging tagged with the calling class, over the engine's Debug log.
using UnityEngine;

namespace Jalvavel
{
    public static class Elog<T>
    {
        private static string Tag(string message) { return "[" + typeof(T).Name + "] " + message; }

        public static void Spam(string message) { Debug.Log(Tag(message)); }
        public static void Info(string message) { Debug.Log(Tag(message)); }
        public static void Warning(string message) { Debug.LogWarning(Tag(message)); }
        public static void Error(string message) { Debug.LogError(Tag(message)); }
    }
}
