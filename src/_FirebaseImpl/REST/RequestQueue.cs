// Holds database and account requests until a later frame, and for as long as the database is offline.
using System;
using System.Collections;

namespace _FirebaseImpl.REST
{
    public static class RequestQueue
    {
        /// <summary>False while the current app's database has gone offline (GoOffline).</summary>
        public static bool IsOnline
        {
            get { return App.Inst == null || ((Database)Database.GetInst(App.Inst)).IsConnected; }
        }

        /// <summary>Actions run in the order they were queued.</summary>
        public static void Enqueue(Action action)
        {
            CoroutineRunner.Run(RunWhenOnline(action));
        }

        private static IEnumerator RunWhenOnline(Action action)
        {
            do
            {
                yield return null;
            } while (!IsOnline);
            action();
        }
    }
}
