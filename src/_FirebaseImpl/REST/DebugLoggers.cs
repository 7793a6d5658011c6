/*
 * Sends log output through Unity's Debug with a per-area prefix and one global level filter.
 * Firebug's four methods print only when LogLevel is at or above the message's level, and the
 * small static classes below set the tag for one area each, so callers pass only the message.
 */
using System.Collections.Generic;
using UnityEngine;
using EvFirebase;

namespace _FirebaseImpl.REST
{
    public static class Firebug
    {
        public enum Tags
        {
            Analytics,
            App,
            Auth,
            Database,
            Storage,
            Http,
        }

        public static void LogError(Tags tag, object obj)
        {
            // The message is appended to the tag's prefix by string concatenation, so a null obj
            // prints just the prefix.
            if (LogLevel >= LogLevels.Error)
            {
                Debug.LogError(prepends[tag] + obj);
            }
        }

        public static void LogWarning(Tags tag, object obj)
        {
            if (LogLevel >= LogLevels.Warning)
            {
                Debug.LogWarning(prepends[tag] + obj);
            }
        }

        public static void LogInfo(Tags tag, object obj)
        {
            if (LogLevel >= LogLevels.Info)
            {
                // Info and Debug both go to Debug.Log and differ only in the LogLevel they need.
                Debug.Log(prepends[tag] + obj);
            }
        }

        public static void LogDebug(Tags tag, object obj)
        {
            if (LogLevel >= LogLevels.Debug)
            {
                Debug.Log(prepends[tag] + obj);
            }
        }

        /// <summary>
        /// A single setting shared by every tag, so changing it affects all areas at once.
        /// </summary>
        public static LogLevels LogLevel { get; set; }

        /// <summary>
        /// Has an entry for each of the six Tags values; a tag added without one would make the log
        /// methods throw on lookup.
        /// </summary>
        private static Dictionary<Tags, string> prepends = new Dictionary<Tags, string>
        {
            { Tags.Analytics, "Analytics: " },
            { Tags.App, "FirebaseApp: " },
            { Tags.Auth, "FirebaseAuth: " },
            { Tags.Database, "FirebaseDatabase: " },
            { Tags.Storage, "FirebaseStorage: " },
            { Tags.Http, "FirebaseHttp: " },
        };
    }

    public static class AuthLog
    {
        /// <summary>
        /// Each wrapper calls the Firebug method of the same level with the Auth tag, and the
        /// classes below do the same with their own tags.
        /// </summary>
        public static void Error(object obj) { Firebug.LogError(Firebug.Tags.Auth, obj); }
        public static void Warning(object obj) { Firebug.LogWarning(Firebug.Tags.Auth, obj); }
        public static void Info(object obj) { Firebug.LogInfo(Firebug.Tags.Auth, obj); }
        public static void Debug(object obj) { Firebug.LogDebug(Firebug.Tags.Auth, obj); }
    }

    public static class DbLog
    {
        public static void Error(object obj) { Firebug.LogError(Firebug.Tags.Database, obj); }
        public static void Warning(object obj) { Firebug.LogWarning(Firebug.Tags.Database, obj); }
        public static void Info(object obj) { Firebug.LogInfo(Firebug.Tags.Database, obj); }
        public static void Debug(object obj) { Firebug.LogDebug(Firebug.Tags.Database, obj); }
    }

    public static class AppLog
    {
        public static void Error(object obj) { Firebug.LogError(Firebug.Tags.App, obj); }
        public static void Warning(object obj) { Firebug.LogWarning(Firebug.Tags.App, obj); }
        public static void Info(object obj) { Firebug.LogInfo(Firebug.Tags.App, obj); }
        public static void Debug(object obj) { Firebug.LogDebug(Firebug.Tags.App, obj); }
    }

    public static class StorageLog
    {
        public static void Error(object obj) { Firebug.LogError(Firebug.Tags.Storage, obj); }
        public static void Warning(object obj) { Firebug.LogWarning(Firebug.Tags.Storage, obj); }
        public static void Info(object obj) { Firebug.LogInfo(Firebug.Tags.Storage, obj); }
        public static void Debug(object obj) { Firebug.LogDebug(Firebug.Tags.Storage, obj); }
    }

    public static class HttpLog
    {
        public static void Error(object obj) { Firebug.LogError(Firebug.Tags.Http, obj); }
        public static void Warning(object obj) { Firebug.LogWarning(Firebug.Tags.Http, obj); }
        public static void Info(object obj) { Firebug.LogInfo(Firebug.Tags.Http, obj); }
        public static void Debug(object obj) { Firebug.LogDebug(Firebug.Tags.Http, obj); }

    }
}
