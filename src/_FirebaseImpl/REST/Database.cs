/*
 * Serves the realtime database over REST by handing out DatabaseReference objects for paths. It
 * also keeps a local offline flag that GoOffline and GoOnline toggle, telling subscribers through
 * a "connected" snapshot.
 */
using System;
using EvFirebase;
using UnityEngine;

namespace _FirebaseImpl.REST
{
    public class Database : App.InterfaceObject, IDatabase
    {
        public static IDatabase Inst
        {
            get { return ((App)App.Inst).GetInterface<Database>(); }
        }
        public static IDatabase GetInst(IApp app)
        {
            return ((App)app).GetInterface<Database>();
        }

        private event Action<IDataSnapshot> onlineStatusSubscriptions  = a => {};
        
        /// <summary>
        /// Reports only the flag set by GoOffline and GoOnline; no connection is probed.
        /// </summary>
        public bool IsConnected { get { return !offline; } }
        public bool PersistenceEnabled { get { return false; }
            set { Firebug.LogWarning(Firebug.Tags.Database, string.Format("Persistence is not implemented, cannot set to {0}", value));} }
        public uint PersistenceCacheSize { get { return 0; }
            set { Firebug.LogWarning(Firebug.Tags.Database, string.Format("Persistence size is not implemented, cannot set to {0}", value)); } }
        public IDatabaseReference RootReference { get { return Reference(string.Empty); } }

        public IDatabaseReference Reference(string path)
        {
            return new DatabaseReference(AppInst, path);
        }

        public void GoOffline()
        {
            if (!offline)
            {
                // Pending on-disconnect writes are applied first. The flag flips after the
                // notification, so handlers still see IsConnected as true.
                OnDisconnect.ApplyChanges(null, AppInst);
                DbLog.Info("Firebase: Going Offline");
                onlineStatusSubscriptions(new DataSnapshot("connected", false));
                offline = true;
            }
        }

        public void GoOnline()
        {
            if (offline)
            {
                DbLog.Info("Firebase: Going Online");
                // The flag flips after the notification, so handlers still see IsConnected as
                // false.
                onlineStatusSubscriptions(new DataSnapshot("connected", true));
                offline = false;
            }
        }

        public void PurgeOutstandingWrites()
        {
            DbLog.Warning("PurgeOutstandingWrites not implemented");
        }

        public void SetLogLevel(LogLevels logLevel)
        {
            Firebug.LogLevel = logLevel;
        }

        /// <summary>
        /// Adding a handler first calls it with the current status, so it never waits for a change.
        /// </summary>
        public event Action<IDataSnapshot> OnlineStatusChanged
        {
            add
            {
                value(new DataSnapshot("connected", !offline));
                onlineStatusSubscriptions += value;
            }
            remove { onlineStatusSubscriptions -= value; }
        }

        private bool offline = false;
    }
}
