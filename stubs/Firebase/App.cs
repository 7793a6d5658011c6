// Stand-in for the Firebase SDK (namespace Firebase): apps by name, their options, the log level and the
// exception that failed tasks carry.
using System;
using System.Collections.Generic;

namespace Firebase
{
    public enum LogLevel { Debug, Info, Warning, Error }

    public class AppOptions
    {
        public string ApiKey { get; set; }
        public string AppId { get; set; }
        public Uri DatabaseUrl { get; set; }
        public string GoogleAnalyticsTrackingId { get; set; }
        public string MessageSenderId { get; set; }
    }

    public class FirebaseException : Exception
    {
        public FirebaseException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; private set; }
    }

    public sealed class FirebaseApp
    {
        const string DefaultName = "__FIRAPP_DEFAULT";
        static readonly Dictionary<string, FirebaseApp> apps = new Dictionary<string, FirebaseApp>();

        FirebaseApp(AppOptions options, string name) { Options = options; Name = name; }

        public string Name { get; private set; }
        public AppOptions Options { get; private set; }

        /// <summary>Messages of the stand-in at or above this level are printed (Error by default).</summary>
        public static LogLevel LogLevel { get; private set; } = LogLevel.Error;

        public static void SetLogLevel(LogLevel level) { LogLevel = level; }

        internal static void Log(LogLevel level, string message)
        {
            if (level >= LogLevel)
                Console.WriteLine("Firebase: " + message);
        }

        /// <summary>The app created without a name (no options: its database has no URL).</summary>
        public static FirebaseApp DefaultInstance
        {
            get { return GetInstance(DefaultName) ?? Create(new AppOptions(), DefaultName); }
        }

        /// <summary>Null when no app of that name was created.</summary>
        public static FirebaseApp GetInstance(string name)
        {
            lock (apps)
            {
                FirebaseApp app;
                return apps.TryGetValue(name ?? DefaultName, out app) ? app : null;
            }
        }

        public static FirebaseApp Create(AppOptions options, string name)
        {
            lock (apps)
            {
                var app = new FirebaseApp(options ?? new AppOptions(), name ?? DefaultName);
                apps[app.Name] = app;
                return app;
            }
        }

        /// <summary>The store of this app's database URL, shared by its database and its users.</summary>
        internal Firebase.Database.DatabaseStore Store
        {
            get { return Firebase.Database.DatabaseStore.For(Options.DatabaseUrl == null ? "" : Options.DatabaseUrl.ToString()); }
        }
    }
}
