/*
 * Glue between typed C# objects and the realtime database. Extension methods serialize an object
 * with Newtonsoft and write it to a reference, or turn a snapshot back into a typed value. Util
 * converts between objects, MiniJSON dictionaries and patched JSON strings, and between DateTime
 * values and millisecond timestamps. FirebaseWriteQueue collects raw JSON writes and sends them
 * one at a time from a coroutine, stopping at the first error. The two generic subscription
 * classes keep one static handler list per payload type so single listeners can be removed later,
 * and they drop every listener when the account signs out.
 */
using Jalvavel;
using EvFirebase;
using Jalvavel.Ozobase;
using EvFirebase.MiniJSON;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jalvavel.Ozobase
{
    public static class FirebaseExtensions
    {
        /// <summary>
        /// Serializes obj with Newtonsoft and writes the resulting JSON to the reference, replacing
        /// whatever was there; onComplete is handed straight to SetJsonValue.
        /// </summary>
        public static void SerializeObject(this IDatabaseReference fb, object obj, Action<IDatabaseReference, DatabaseError> onComplete = null)
        {
            var json = JsonConvert.SerializeObject(obj);
            fb.SetJsonValue(json, onComplete);
        }

        public static T DeserializeObject<T>(this IDataSnapshot ds)
        {
            // A missing node yields default(T): null for reference types, or a zero-filled struct
            // for value types such as Users.Profile, so absent data is never parsed.
            if (!ds.Exists)
                return default(T);

            return JsonConvert.DeserializeObject<T>(ds.JsonValue);
        }
    }

    public static class Util
    {
        public const string Symbols = "$e#%.jpg";

        /// <summary>
        /// Round-trips through two serializers: Newtonsoft produces the JSON and MiniJSON parses it
        /// into a string-keyed dictionary. The as-cast gives null when the JSON is not an object.
        /// </summary>
        public static IDictionary<string, object> MakeDict<T>(T obj) where T : new()
        {
            var json = JsonConvert.SerializeObject(obj);
            return Json.Deserialize(json) as IDictionary<string, object>;
        }

        public static string MakeDictAndPatch<T>(T obj, IDictionary<string, object> patchWith) where T : new()
        {
            var dict = MakeDict<T>(obj);
            // Patch entries overwrite keys of the same name and add new ones. For example, fields
            // {username, avatar} patched with {avatar: "x", online: true} give three keys, with
            // avatar replaced.
            foreach (var kvp in patchWith)
                dict[kvp.Key] = kvp.Value;

            return Json.Serialize(dict);
        }

        /// <summary>
        /// Unix epoch, built fresh on each access with an unspecified DateTimeKind; both
        /// conversions below measure against it.
        /// </summary>
        public static DateTime Epoch { get { return new DateTime(1970, 1, 1); } }

        public static DateTime FromFirebaseTime(long timestamp)
        {
            // Timestamps are milliseconds since the epoch, so 86,400,000 gives 1970-01-02 00:00.
            return Epoch + TimeSpan.FromMilliseconds(timestamp);
        }

        public static long FirebaseTimeFrom(DateTime dt)
        {
            // Inverse of FromFirebaseTime. The cast to long drops any sub-millisecond fraction,
            // and dates before 1970 give negative values.
            return (long)(dt - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Deserializes json, applies a patch, then re-serializes it.
        /// </summary>
        public static string PatchJsonString(string json, IDictionary<string, object> patch)
        {
            // Only a JSON object can be patched; an array, a scalar or unparsable text makes dict
            // null and falls through to the error path.
            var dict = Json.Deserialize(json) as IDictionary<string, object>;
            if (dict != null)
            {
                foreach (var kvp in patch)
                    dict[kvp.Key] = kvp.Value;

                return Json.Serialize(dict);
            }

            Debug.LogError("PatchJsonObject got bad json: " + json);
            // On bad input the original string is returned unchanged.
            return json;
        }

        /// <summary>
        /// Deserializes json, applies a patch, then re-serializes it.
        /// </summary>
        public static string PatchJsonString(string json, string patchKey, object patchValue)
        {
            var dict = Json.Deserialize(json) as IDictionary<string, object>;
            if (dict != null)
            {
                // Sets or replaces a single top-level key; the key is used literally, so "a/b"
                // becomes one key named "a/b" rather than a nested path.
                dict[patchKey] = patchValue;
                return Json.Serialize(dict);
            }

            Debug.LogError("PatchJsonObject got bad json: " + json);
            return json;
        }

        public static object PatchJsonObject<T>(object obj, string patchKey, object patchValue)
        {
            // Serializes with Newtonsoft, patches one key, then parses again with MiniJSON, so the
            // result is MiniJSON's dictionary form rather than an instance of obj's type.
            return Json.Deserialize(PatchJsonString(JsonConvert.SerializeObject(obj), patchKey, patchValue));
        }
    }

    /// <summary>
    /// Collects JSON writes and sends them in order. Each Write sends only what was added since the
    /// previous Write.
    /// </summary>
    class FirebaseWriteQueue
    {
        struct Request
        {
            public IDatabaseReference Ref;
            public string Json;
            public string ErrorDetail;
        }

        List<Request> requests = new List<Request>();

        public void Add(IDatabaseReference dref, string json, string errorDetail)
        {
            requests.Add(new Request() { Ref = dref, Json = json, ErrorDetail = errorDetail });
        }

        public void Write(Action<DatabaseError> onComplete)
        {
            // Swapping in a fresh list hands the pending batch to the coroutine, so Adds made
            // while it is still writing go into the next batch instead of changing the list being
            // enumerated.
            var curRequests = requests;
            requests = new List<Request>();
            _FirebaseImpl.CoroutineRunner.Run(WriteCR(curRequests, onComplete));
        }

        static IEnumerator WriteCR(IEnumerable<Request> requests, Action<DatabaseError> onComplete)
        {
            foreach (var request in requests)
            {
                // Local flags captured by the callback turn the asynchronous write into a
                // frame-by-frame wait, so each write finishes before the next one starts.
                bool isDone = false;
                DatabaseError curError = null;
                request.Ref.SetJsonValue(request.Json, (dref, error) =>
                {
                    curError = error;
                    isDone = true;
                });

                while (!isDone)
                  yield return null;

                // The first failed write ends the batch: its error goes to onComplete and the
                // remaining requests are not written. ErrorDetail is not read here.
                if (curError != null)
                {
                    onComplete(curError);
                    yield break;
                }

                // Waits eight frames after each successful write before starting the next one.
                for (int i = 0; i < 8; ++i)
                    yield return null;
            }

            // Reached only when every request succeeded; an empty batch reports null without
            // writing anything.
            onComplete(null);
        }
    }

    /// <summary>
    /// This class mitigates the issue of not being able to unsubscribe individual event-handlers from nodes.
    /// Each subscriber gets its own ActionHandler, keyed by the node's path and the subscriber's action,
    /// so that it can later be removed on its own.
    /// </summary>
    static class FirebaseValueSubscriptions<T>
    {
        class ActionHandler : IDisposable
        {
            /// <summary>
            /// Holds the query until Dispose; setting it to null makes a second Dispose do nothing.
            /// </summary>
            IDatabaseQuery node;

            public ActionHandler(IDatabaseQuery query, Action<string, T> action)
            {
                Action = action;
                // The reference path, not the query object, identifies the handler, so UnSubscribe
                // cannot tell apart two queries on the same node.
                Path = query.Reference.ToString();
                node = query;

                node.OnValueChange += HandleValueChange;
            }

            public Action<string, T> Action { get; private set; }
            public string Path { get; private set; }

            public void Dispose()
            {
                if (node != null)
                {
                    node.OnValueChange -= HandleValueChange;
                    node = null;
                    Action = null;
                }
            }

            void HandleValueChange(IDataSnapshot snapshot)
            {
                // Deserializes each snapshot into T before calling the subscriber; a deleted node
                // arrives as default(T) together with its key.
                Action(snapshot.Key, snapshot.DeserializeObject<T>());
            }
        }



        /// <summary>
        /// Null until the first Subscribe and again after sign-out. Static fields of a generic
        /// class exist per closed type, so each T has its own list.
        /// </summary>
        static List<ActionHandler> handlers;

        public static void Subscribe(IDatabaseQuery query, Action<string, T> action)
        {
            CheckInit();
            // Subscribing the same action to the same path twice adds two handlers, and the action
            // then runs twice for each change.
            handlers.Add(new ActionHandler(query, action));
        }

        public static void UnSubscribe(IDatabaseQuery query, Action<string, T> action)
        {
            if (handlers == null)
                return;

            var queryPath = query.Reference.ToString();
            // Removes only the first handler whose path and delegate both match. Breaking right
            // after Remove keeps the foreach from continuing over the changed list.
            foreach (var handler in handlers)
            {
                if (handler.Path == queryPath && handler.Action == action)
                {
                    handler.Dispose();
                    handlers.Remove(handler);
                    break;
                }
            }
        }

        public static void UnSubscribeAll(Action<string, T> action)
        {
            if (handlers == null)
                return;

            // Removes this action from every path at once, disposing each handler as RemoveAll
            // takes it out of the list.
            handlers.RemoveAll(handler =>
            {
                if (handler.Action == action)
                {
                    handler.Dispose();
                    return true;
                }
                return false;
            });
        }

        static void CheckInit()
        {
            if (handlers == null)
            {
                handlers = new List<ActionHandler>();
                // The sign-out hook is added only when the list is created, so it is attached once
                // per T until OnAuthChange removes it.
                OzobaseManager.Inst.Account.AuthChangedEvents += OnAuthChange;
            }
        }

        static void OnAuthChange(Account.Changes change)
        {
            // Only SignedOut clears the table. Afterwards the list is null, so the next Subscribe
            // starts a new list and hooks the event again.
            if (change == Account.Changes.SignedOut)
            {
                Debug.Log("Removing all value-change handlers for: " + typeof(FirebaseValueSubscriptions<T>));
                foreach (var handler in handlers)
                    handler.Dispose();

                handlers.Clear();
                handlers = null;
                OzobaseManager.Inst.Account.AuthChangedEvents -= OnAuthChange;
            }
        }
    }

    static class FirebaseChildSubscriptions<T>
    {
        // This top part class mitigates the issue of not being able to remove certain listeners individually
        class ActionHandler : IDisposable
        {
            IDatabaseQuery query;

            public ActionHandler(IDatabaseQuery query, string key, Action<DatabaseChildUpdateTypes, string, T, string> action)
            {
                Action = action;
                // Key is either a label chosen by the caller or, in the query overload, the
                // reference path; besides the action, it is the only thing UnSubscribe compares.
                Key = key;
                this.query = query;
                this.query.OnChildChange += HandleChildChange;
            }

            public Action<DatabaseChildUpdateTypes, string, T, string> Action { get; private set; }
            public string Key { get; private set; }

            public void Dispose()
            {
                if (query != null)
                {
                    query.OnChildChange -= HandleChildChange;
                    query = null;
                    Action = null;
                }
            }

            void HandleChildChange(DatabaseChildUpdateTypes updateType, IDataSnapshot snapshot, string prevChildKey)
            {
                // Passes the update type and the previous sibling key through unchanged; the
                // child's value is deserialized into T, giving default(T) when absent.
                Action(updateType, snapshot.Key, snapshot.DeserializeObject<T>(), prevChildKey);
            }
        }

        static List<ActionHandler> handlers;

        public static void Subscribe(IDatabaseQuery query, string key, Action<DatabaseChildUpdateTypes, string, T, string> action)
        {
            CheckInit();
            handlers.Add(new ActionHandler(query, key, action));
        }

        /// <summary>
        /// Uses the reference path as the key, so it pairs with the UnSubscribe overload that takes
        /// a query.
        /// </summary>
        public static void Subscribe(IDatabaseQuery query, Action<DatabaseChildUpdateTypes, string, T, string> action)
        {
            CheckInit();
            handlers.Add(new ActionHandler(query, query.Reference.ToString(), action));
        }

        public static void UnSubscribe(string key, Action<DatabaseChildUpdateTypes, string, T, string> action)
        {
            if (handlers == null)
                return;

            foreach (var handler in handlers)
            {
                // Only the first match is removed, as in the value-subscription version.
                if (handler.Key == key && handler.Action == action)
                {
                    handler.Dispose();
                    handlers.Remove(handler);
                    break;
                }
            }
        }

        public static void UnSubscribe(IDatabaseQuery query, Action<DatabaseChildUpdateTypes, string, T, string> action)
        {
            UnSubscribe(query.Reference.ToString(), action);
        }

        public static void UnSubscribeAll(Action<DatabaseChildUpdateTypes, string, T, string> action)
        {
            if (handlers == null)
                return;

            handlers.RemoveAll(handler =>
            {
                if (handler.Action == action)
                {
                    handler.Dispose();
                    return true;
                }
                return false;
            });
        }

        static void CheckInit()
        {
            if (handlers == null)
            {
                handlers = new List<ActionHandler>();
                OzobaseManager.Inst.Account.AuthChangedEvents += OnAuthChange;
            }
        }

        static void OnAuthChange(Account.Changes change)
        {
            // Sign-out disposes every child handler for this T and returns the table to its
            // uninitialized state.
            if (change == Account.Changes.SignedOut)
            {
                Debug.Log("Removing all child-change handlers for: " + typeof(FirebaseChildSubscriptions<T>));

                foreach (var handler in handlers)
                    handler.Dispose();

                handlers.Clear();
                handlers = null;
                OzobaseManager.Inst.Account.AuthChangedEvents -= OnAuthChange;
            }
        }
    }

}
