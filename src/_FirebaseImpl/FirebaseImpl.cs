/*
 * Wraps Firebase Unity SDK objects in proxy classes that implement the EvFirebase interfaces, and
 * adds a REST-namespace App that caches one service object per type. ProxyObj keeps a static map
 * from each wrapped SDK object to a single proxy, so repeated lookups return the same proxy along
 * with its listener state. Impl creates Google.Implementation once, which forwards to the App,
 * Auth and Database types. Database calls hand SDK tasks to AsyncCallbackMgr so callbacks run on
 * the main thread, and DatabaseUtil turns results into DataSnapshot and DatabaseError values.
 * DatabaseQuery hooks native events once per SDK query and replays the current state to listeners
 * that subscribe later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using EvFirebase;
using EvFirebase.MiniJSON;

using UnityEngine;



namespace _FirebaseImpl
{
    // Abstract the Auth.AuthResult, database.DataSnapshot, and different credentials.
    public class ProxyObjBase<ObjT>
    {
        /// <summary>
        /// The wrapped SDK object; Dispose sets it to null, which also marks the proxy as disposed.
        /// </summary>
        protected ObjT obj;
    }

    /// <summary>
    /// ProxyT is the concrete proxy type, and each closed generic type gets its own static map, so
    /// for example DatabaseQuery and OnDisconnect proxies never share entries.
    /// </summary>
    public class ProxyObj<ObjT,ProxyT> : ProxyObjBase<ObjT>, IDisposable
        where ObjT : class
        where ProxyT : ProxyObjBase<ObjT>,new()
    {
        /// <summary>
        /// Keyed by the SDK object with default equality. An entry stays until Dispose is called,
        /// so the map keeps both the proxy and its SDK object alive.
        /// </summary>
        private static readonly IDictionary<ObjT,ProxyT> objects = new Dictionary<ObjT,ProxyT>();

        public ObjT Obj { get { return obj; } }
        /// <summary>
        /// Cleanup runs while obj is still set so subclasses can unhook from it, and only then is
        /// the map entry removed. A second call does nothing because obj is already null.
        /// </summary>
        public void Dispose() {
            if (obj != null) {
                Cleanup();
                objects.Remove(obj);
                obj = null;
            }
        }

        /// <summary>
        /// Returns the cached proxy or creates and registers a new one. A null input gives null,
        /// and two calls with the same SDK object give the same proxy instance.
        /// </summary>
        public static ProxyT GetProxy(ObjT obj) {
            if (obj == null)
                return null;
            ProxyT proxy;
                    if (!objects.TryGetValue(obj, out proxy)) {
                        proxy = new ProxyT();
                       (proxy as ProxyObj<ObjT,ProxyT>).obj = obj;
                        objects[obj] = proxy;
            }
            return proxy;
        }

        /// <summary>
        /// Works like GetProxy but creates the subclass ExtProxyT, and it shares ProxyT's map. If
        /// the object is already mapped to a proxy that is not an ExtProxyT, the final as cast
        /// yields null.
        /// </summary>
        public static ExtProxyT GetExtProxy<ExtObjT, ExtProxyT>(ExtObjT obj) where ExtObjT : class, ObjT where ExtProxyT : class, ProxyT, new()
        {
            if (obj == null)
                return null;
            ProxyT proxy;
            if (!objects.TryGetValue(obj, out proxy))
            {
                proxy = new ExtProxyT();
                (proxy as ProxyObj<ObjT, ProxyT>).obj = obj;
                objects[obj] = proxy;
            }
            return proxy as ExtProxyT;
        }

        /// <summary>
        /// Hook for subclasses; Dispose calls it before removing the map entry.
        /// </summary>
        public virtual void Cleanup() { }
    }
}

namespace _FirebaseImpl
{
    /// <summary>
    /// Holds the process-wide IImplementation, created by the static constructor on first access to
    /// Impl.
    /// </summary>
    public static class Impl {
        static Impl() {
            Inst = new Google.Implementation();
        }

        public static IImplementation Inst {
            get; private set;
        }
    }
}

namespace _FirebaseImpl.REST
{
    public class App : IApp
    {
        /// <summary>
        /// Base class for per-app services. It holds the App through a WeakReference so it does not
        /// keep the App alive; AppInst reads null once the App has been collected.
        /// </summary>
        public class InterfaceObject {
            private WeakReference app = new WeakReference(null);
            public App AppInst {
                get { return app.Target == null ? null : (App)app.Target; }
                set { app = new WeakReference(value); }
            }
            /// <summary>
            /// Called by GetInterface after AppInst is set, so overrides can already use the App.
            /// </summary>
            public virtual void InitInterfaceObject() { }
        }


        public string Name { get; private set; }
        public AppOptions Options { get; private set; }

        /// <summary>
        /// At most one instance per concrete service type, keyed by typeof(T).
        /// </summary>
        private Dictionary<Type, InterfaceObject> interfaceObjects = new Dictionary<Type, InterfaceObject>();

        /// <summary>
        /// Always the App from the most recent Create call.
        /// </summary>
        public static IApp Inst { get; private set; }

        /// <summary>
        /// Each call builds a new App named "default" and replaces Inst, so earlier Apps and their
        /// cached services are no longer reachable through Inst.
        /// </summary>
        public static IApp Create(AppOptions options) {
            App app = new App();
            app.Options = options;
            app.Name = "default";
            Inst = app;
            return app;
        }

        /// <summary>
        /// Reports success at once without touching the app or Inst.
        /// </summary>
        public static void Delete(IApp app, Action<bool> onComplete) {
            onComplete(true);
        }

        /// <summary>
        /// Creates the service lazily and caches it. AppInst is assigned before InitInterfaceObject
        /// so the init step can reach the App.
        /// </summary>
        public T GetInterface<T>() where T : InterfaceObject, new() {
            if (interfaceObjects.ContainsKey(typeof(T))) {
                return (T)interfaceObjects[typeof(T)];
            }

            T result = new T();
            result.AppInst = this;
            result.InitInterfaceObject();
            interfaceObjects.Add(typeof(T), result);

            return result;
        }
    }
}
namespace _FirebaseImpl.Google
{
    public static class Util {
        /// <summary>
        /// Returns the first FirebaseException among the inner exceptions of a faulted task. It
        /// returns null when the task did not fault or when no inner exception is of that type.
        /// </summary>
        public static Firebase.FirebaseException GetFirebaseExeption(System.Threading.Tasks.Task task) {
            if (task.IsFaulted) {
                foreach (var ex in task.Exception.InnerExceptions) {
                    if (ex is Firebase.FirebaseException) {
                        return ex as Firebase.FirebaseException;
                    }
                }
                return null;
            }
            return null;
        }
    }





    /// <summary>
    /// logEvent does nothing and every Credential method returns null. The remaining members
    /// forward to the static App, Auth and Database accessors.
    /// </summary>
    public class Implementation : IImplementation
    {
        public void logEvent(string eventName, Dictionary<string, object> parameters = null) { }

        public IApp AppInst {
            get { return App.Inst; }
        }

        public IApp CreateApp(AppOptions options) {
            return App.Create(options);
        }

        public void Delete(IApp app, System.Action<bool> onComplete) {
            App.Delete(app, onComplete);
        }

        public IAuth AuthInst {
            get { return Auth.Inst; }
        }

        public IAuth GetAuthInst(IApp app) {
            return Auth.GetInst(app);
        }

        public IAuthCredential CredentialForEmail(string email, string password) {
            return null;
        }

        public IAuthCredential CredentialForFacebook(string accessToken) {
            return null;
        }

        public IAuthCredential CredentialForTwitter(string token, string secret) {
            return null;
        }

        public IAuthCredential CredentialForGoogle(string idToken, string accessToken) {
            return null;
        }

        public IAuthCredential CredentialForGithub(string token) {
            return null;
        }

        public IDatabase DatabaseInst {
            get { return Database.Inst; }
        }

        public IDatabase GetDatabaseInst(IApp app) {
            return Database.GetInst(app);
        }
    }

    /////////////////////////////////////////////////////////
    // Database
    public static class DatabaseUtil
    {
        /// <summary>
        /// Returns null only for a task that completed without fault or cancellation. Faulted,
        /// canceled and unfinished tasks all yield UNKNOWN_ERROR with a fixed message, and any
        /// exception is logged as a warning first.
        /// </summary>
        public static DatabaseError GetError(System.Threading.Tasks.Task task) {
            if (task.IsCompleted)
            {
                if (task.IsFaulted || task.IsCanceled)
                {
                    if (task.Exception != null)
                    {
                        Debug.LogWarning("DatabaseError: " + task.Exception);
                        return new DatabaseError(DatabaseError.Codes.UNKNOWN_ERROR, "standin error", "standin error");
                    }
                    else
                    {
                        return new DatabaseError(DatabaseError.Codes.UNKNOWN_ERROR, "standin error", "standin error");
                    }
                }

                return null;
            }
            else
            {
                Debug.LogWarning("DatabaseError: was canceled or not completed");
                return new DatabaseError(DatabaseError.Codes.UNKNOWN_ERROR, "standin error", "standin error");
            }
            
           
        }

        /// <summary>
        /// The result's raw JSON is parsed by MiniJSON into plain dictionaries, lists and
        /// primitives. For any finished task, exactly one of this method and GetError returns
        /// non-null.
        /// </summary>
        public static IDataSnapshot GetSnapshot(System.Threading.Tasks.Task<Firebase.Database.DataSnapshot> task) {
            if (task.IsCompleted && !task.IsFaulted && !task.IsCanceled) {
			return new DataSnapshot(task.Result.Key, Json.Deserialize(task.Result.GetRawJsonValue()));
            }
            return null;
        }

        /// <summary>
        /// A null SDK snapshot maps to null; otherwise the key and parsed raw JSON are copied into
        /// a DataSnapshot.
        /// </summary>
        public static IDataSnapshot GetSnapshot(Firebase.Database.DataSnapshot snap) {
            if (snap == null)
                return null;
			return new DataSnapshot(snap.Key, Json.Deserialize(snap.GetRawJsonValue()));
        }
    }



    /// <summary>
    /// Proxy for the SDK's on-disconnect handle. Each operation reports back on the main thread
    /// together with the owning reference.
    /// </summary>
    public class OnDisconnect : ProxyObj<Firebase.Database.OnDisconnect,OnDisconnect>, IOnDisconnect
    {
        /// <summary>
        /// Set by the DatabaseReference.OnDisconnect getter each time it is read. Because the proxy
        /// is cached per SDK object, it holds whichever reference read it last.
        /// </summary>
        public IDatabaseReference Ref;

        public void Cancel(Action<IDatabaseReference, DatabaseError> onComplete = null) {
            AsyncCallbackMgr.ContinueOnMainThreadWith(Obj.Cancel(), (task) => {
                if (onComplete != null) {
                    onComplete(Ref, DatabaseUtil.GetError(task));
                }
            });
        }

        public void SetJsonValue(string json, Action<IDatabaseReference, DatabaseError> onComplete = null) {
            // The JSON is parsed locally by MiniJSON and the resulting objects are passed to
            // SetValue. DatabaseReference.SetJsonValue sends the raw string instead.
            AsyncCallbackMgr.ContinueOnMainThreadWith(Obj.SetValue(Json.Deserialize(json)), (task) => {
                if (onComplete != null) {
                    onComplete(Ref, DatabaseUtil.GetError(task));
                }
            });
        }

        public void RemoveValue(Action<IDatabaseReference, DatabaseError> onComplete = null) {
            AsyncCallbackMgr.ContinueOnMainThreadWith(Obj.RemoveValue(), (task) => {
                if (onComplete != null) {
                    onComplete(Ref, DatabaseUtil.GetError(task));
                }
            });
        }

        /// <summary>
        /// Each value is parsed as its own JSON text. For example, {"a":"1","b":"{\"x\":true}"}
        /// sends a as a number and b as a dictionary holding x=true.
        /// </summary>
        public void UpdateJsonChildren(IDictionary<string, string> children, Action<IDatabaseReference, DatabaseError> onComplete = null) {
            Dictionary<string, object> childs = new Dictionary<string, object>();
            foreach (var pa in children)
                childs.Add(pa.Key, Json.Deserialize(pa.Value));

            AsyncCallbackMgr.ContinueOnMainThreadWith(Obj.UpdateChildren(childs), (task) => {
                if (onComplete != null) {
                    onComplete(Ref, DatabaseUtil.GetError(task));
                }
            });
        }
    }



    public class DatabaseReference : DatabaseQuery,
   IDatabaseReference
    {
		/// <summary>
		/// The whole hierarchy shares ObjT = Query, so the reference is stored as a Query and cast
		/// back here.
		/// </summary>
		Firebase.Database.DatabaseReference RefObj { get { return Obj as Firebase.Database.DatabaseReference; } }

		/// <summary>
		/// Maps a null reference to null. The same SDK reference always yields the same proxy
		/// unless it was first wrapped as a plain DatabaseQuery.
		/// </summary>
		public static DatabaseReference GetRefProxy(Firebase.Database.DatabaseReference refer) {
			return GetExtProxy<Firebase.Database.DatabaseReference, DatabaseReference>(refer);
		}

        public DatabaseReference()
        {
        }

    public string Key { get { return RefObj.Key; } }
    /// <summary>
    /// Parent and Root wrap the SDK's results through GetRefProxy, so they share the proxy cache
    /// with every other reference.
    /// </summary>
    public IDatabaseReference Parent { get { return GetRefProxy(RefObj.Parent); } }
    public IDatabaseReference Root { get { return GetRefProxy(RefObj.Root); } }
    /// <summary>
    /// A null or empty path returns this proxy without asking the SDK.
    /// </summary>
    public IDatabaseReference Child(string path) {
            if (string.IsNullOrEmpty(path))
                return this;
            return GetRefProxy(RefObj.Child(path));
    }

    /// <summary>
    /// Each read looks up the cached OnDisconnect proxy for the SDK handle and points its Ref back
    /// at this reference.
    /// </summary>
    public IOnDisconnect OnDisconnect {
        get {
            var result = ProxyObj<Firebase.Database.OnDisconnect,OnDisconnect>.GetProxy(RefObj.OnDisconnect());
            result.Ref = this;
            return result;
        }
    }

    public void SetJsonValue(string json, Action<IDatabaseReference, DatabaseError> onComplete) {
        // The JSON string goes straight to the SDK without local parsing, and the callback
        // receives this proxy plus the error from GetError.
        AsyncCallbackMgr.ContinueOnMainThreadWith(RefObj.SetRawJsonValueAsync(json), (task) => {
            if (onComplete != null) {
                onComplete(this,DatabaseUtil.GetError(task));
            }
        });
    }

    /// <summary>
    /// Wraps the SDK child that Push creates under a generated key.
    /// </summary>
    public IDatabaseReference Push() {
       return GetRefProxy(RefObj.Push());
    }

    /// <summary>
    /// Unlike the other write methods, the callback here receives only the error, not the
    /// reference.
    /// </summary>
    public void RemoveValue(Action<DatabaseError> onComplete) {
        AsyncCallbackMgr.ContinueOnMainThreadWith(RefObj.RemoveValueAsync(), (task) => {
            if (onComplete != null) {
                onComplete(DatabaseUtil.GetError(task));
            }
        });
    }

   

    /// <summary>
    /// Each value is parsed as separate JSON by MiniJSON, the same way as
    /// OnDisconnect.UpdateJsonChildren.
    /// </summary>
    public void UpdateJsonChildren(IDictionary<string, string> children, Action<IDatabaseReference, DatabaseError> onComplete) {
        Dictionary<string, object> childs = new Dictionary<string, object>();
        foreach (var pa in children)
            childs.Add(pa.Key, Json.Deserialize(pa.Value));

       
        AsyncCallbackMgr.ContinueOnMainThreadWith(RefObj.UpdateChildrenAsync(childs),(task) => {
            if (onComplete != null) {
                onComplete(this, DatabaseUtil.GetError(task));
            }
        });
    }

    /// <summary>
    /// func gets the current value as JSON ("null" when none) and returns the new value's JSON;
    /// the SDK may call it again when the value changed meanwhile.
    /// </summary>
    public void RunJsonTransaction(Func<string, string> func, Action<IDatabaseReference, DatabaseError> onComplete) {
        // The current value is serialized to JSON, func's output is parsed back, and the result is
        // always Success, so func cannot abort the transaction. For example, a stored 5 reaches
        // func as "5", and returning "6" stores 6.
        AsyncCallbackMgr.ContinueOnMainThreadWith(RefObj.RunTransaction((data) => {
            data.Value = Json.Deserialize(func(Json.Serialize(data.Value)));
            return Firebase.Database.TransactionResult.Success(data);
        }), (task) => {
            if (onComplete != null) {
                onComplete(this, DatabaseUtil.GetError(task));
            }
        });
    }

        /// <summary>
        /// Delegates to the SDK reference's own text form.
        /// </summary>
        public override string ToString()
        {
          return  RefObj.ToString();
        }
    }

    /// <summary>
    /// Proxy for an SDK query. Since proxies are cached per SDK object, every subscriber on one SDK
    /// query shares this instance, its registration flags and its pending list.
    /// </summary>
    public class DatabaseQuery : ProxyObj<Firebase.Database.Query,DatabaseQuery>,
   IDatabaseQuery
    {

        public DatabaseQuery()
        {
           
        }


        /// <summary>
        /// The no-op default handler lets Cancelled invoke the event without a null check.
        /// </summary>
        public event Action<DatabaseError> OnCancelled = (a) => { };
        /// <summary>
        /// The first subscriber hooks the four native child events once. Later subscribers go
        /// through the replay path below, because the native events are already flowing.
        /// </summary>
        public event Action<DatabaseChildUpdateTypes, IDataSnapshot, string> OnChildChange {
            add {
                if (childListenersRegistered) {
                    // Fake some child add events for the current state.
                    // A late subscriber missed the earlier Added events. It gets one synthetic
                    // Added per current child, with an empty previous name, and joins
                    // onChildChange only after that. On a read error, it joins without the
                    // synthetic events. Removed before the read completes, it gets nothing.
                    pendingListeners.Add(value);
                    SingleValueChange((snap, err) => {
                        // Remove both clears the pending entry and reports whether the listener
                        // was unsubscribed while the read was in flight.
                        if (!pendingListeners.Remove(value))
                            return;
                        if (err == null) {
                            foreach (var child in snap.Children) {
								value(DatabaseChildUpdateTypes.Added, child, string.Empty);
                            }
                        }
                        // Still need to add part after we get this single value
                        // listener completed.
						onChildChange += value;
                    });
                } else {
                    // Google complains if you append two of the same listeners,
                    // so use our own event invocation to support multiple listeners.
					onChildChange += value;
                    // The flag is set before hooking, so every later add takes the replay path,
                    // even after all listeners have been removed.
                    childListenersRegistered = true;
                    Obj.ChildAdded += OnChildAdded;
                    Obj.ChildMoved += OnChildMoved;
                    Obj.ChildChanged += OnChildChanged;
                    Obj.ChildRemoved += OnChildRemoved;
                }
            }
            // Removes from both lists, so unsubscribing works whether the listener is still
            // waiting for its replay or already active. The native handlers stay hooked until
            // Cleanup.
            remove {
                pendingListeners.Remove(value);
				onChildChange -= value;
            }
        }


        /// <summary>
        /// Works like OnChildChange with one native handler. A late subscriber gets one snapshot
        /// from a single read and then joins onValueChange.
        /// </summary>
        public event Action<IDataSnapshot> OnValueChange {
            add {
                if (valueListenersRegistered) {
                    // Fake an initial value event for the new listener.
                    pendingListeners.Add(value);
                    SingleValueChange((snap, err) => {
                        if (!pendingListeners.Remove(value))
                            return;
                        // The error is not checked here, so after a failed read the listener
                        // receives a null snapshot and still joins.
                        value(snap);
                        // Still need to add part after we get this single value
                        // listener completed.
                        onValueChange += value;
                    });
                } else {
                    // Google complains if you append two of the same listeners,
                    // so use our own event invocation to support multiple listeners.
                    onValueChange += value;
                    valueListenersRegistered = true;
                    Obj.ValueChanged += OnValueChanged;
                }
            }
            remove {
                pendingListeners.Remove(value);
                onValueChange -= value;
            }
            
        }



        public IDatabaseReference Reference { get { return DatabaseReference.GetRefProxy(Obj.Reference); } }

        /// <summary>
        /// onValue runs on the main thread. For a finished read, exactly one of its two arguments
        /// is non-null.
        /// </summary>
        public void SingleValueChange(Action<IDataSnapshot, DatabaseError> onValue) {
            AsyncCallbackMgr.ContinueOnMainThreadWith(Obj.GetValueAsync(), (task) => {
                onValue(DatabaseUtil.GetSnapshot(task), DatabaseUtil.GetError(task));
            });
        }

        public IDatabaseQuery OrderByChild(string path) {
            // Each ordering and filter method wraps the new SDK query in its own proxy, so
            // listeners on this proxy are not carried over to it.
            return GetProxy(Obj.OrderByChild(path));
        }

        public IDatabaseQuery OrderByKey() {
            return GetProxy(Obj.OrderByKey());
        }

        public IDatabaseQuery OrderByValue() {
            return GetProxy(Obj.OrderByValue());
        }

        /// <summary>
        /// Dispatches on the runtime type: bool and string use their typed overloads, and anything
        /// else goes through GetNumber. For example, StartAt(3) becomes 3.0, and StartAt(null) logs
        /// an error and starts at 0.
        /// </summary>
        public IDatabaseQuery StartAt(object obj) {
            if (obj is bool) {
				return GetProxy(Obj.StartAt((bool)obj));
            }
            else if (obj is string) {
				return GetProxy(Obj.StartAt((string)obj)); 
			}
			return GetProxy(Obj.StartAt(GetNumber(obj)));
        }

        /// <summary>
        /// Uses the same type dispatch as StartAt.
        /// </summary>
        public IDatabaseQuery EndAt(object obj) {
            if (obj is bool) {
				return GetProxy(Obj.EndAt((bool)obj));
            }
            else if (obj is string) {
				return GetProxy(Obj.EndAt((string)obj)); 
			}
			return GetProxy(Obj.EndAt(GetNumber(obj)));
        }

        /// <summary>
        /// Uses the same type dispatch as StartAt.
        /// </summary>
        public IDatabaseQuery EqualTo(object obj) {
            if (obj is bool) {
				return GetProxy(Obj.EqualTo((bool)obj));
            }
            else if (obj is string) {
				return GetProxy(Obj.EqualTo((string)obj)); 
			}
			return GetProxy(Obj.EqualTo(GetNumber(obj)));
        }

        /// <summary>
        /// LimitToFirst and LimitToLast pass the limit to the SDK unchanged and wrap the new query.
        /// </summary>
        public IDatabaseQuery LimitToFirst(int limit) {
            return GetProxy(Obj.LimitToFirst(limit));
        }

        public IDatabaseQuery LimitToLast(int limit) {
            return GetProxy(Obj.LimitToLast(limit));
        }

       

        /// <summary>
        /// Unhooks only the native handlers and resets the flags. The delegates in onChildChange,
        /// onValueChange and pendingListeners are left as they are.
        /// </summary>
        public override void Cleanup() {
            if (childListenersRegistered) {
                Obj.ChildAdded -= OnChildAdded;
                Obj.ChildMoved -= OnChildMoved;
                Obj.ChildChanged -= OnChildChanged;
                Obj.ChildRemoved -= OnChildRemoved;
                childListenersRegistered = false;
            }
            if (valueListenersRegistered) {
                 Obj.ValueChanged -= OnValueChanged;
                 valueListenersRegistered = false;
            }
        }

        /// <summary>
        /// Native events can arrive off the main thread, so the dispatch is queued. Events that
        /// carry a DatabaseError raise OnCancelled instead.
        /// </summary>
        private void OnChildAdded(object obj, Firebase.Database.ChildChangedEventArgs args) {
            if (args.DatabaseError == null) {
                AsyncCallbackMgr.Enqueue(() => { onChildChange(DatabaseChildUpdateTypes.Added, DatabaseUtil.GetSnapshot(args.Snapshot), args.PreviousChildName); });
            } else {
                Cancelled(args.DatabaseError);
            }
        }

        /// <summary>
        /// Same as OnChildAdded, but reports the Changed type.
        /// </summary>
        private void OnChildChanged(object obj, Firebase.Database.ChildChangedEventArgs args) {
            if (args.DatabaseError == null) {
                AsyncCallbackMgr.Enqueue(() => { onChildChange(DatabaseChildUpdateTypes.Changed, DatabaseUtil.GetSnapshot(args.Snapshot), args.PreviousChildName); });
            } else {
                Cancelled(args.DatabaseError);
            }
        }

        /// <summary>
        /// Same as OnChildAdded, but reports the Moved type.
        /// </summary>
        private void OnChildMoved(object obj, Firebase.Database.ChildChangedEventArgs args) {
            if (args.DatabaseError == null) {
                AsyncCallbackMgr.Enqueue(() => { onChildChange(DatabaseChildUpdateTypes.Moved, DatabaseUtil.GetSnapshot(args.Snapshot), args.PreviousChildName); });
            } else {
                Cancelled(args.DatabaseError);
            }
        }

        /// <summary>
        /// Same as OnChildAdded, but reports the Removed type.
        /// </summary>
        private void OnChildRemoved(object obj, Firebase.Database.ChildChangedEventArgs args) {
            if (args.DatabaseError == null) {
                AsyncCallbackMgr.Enqueue(() => { onChildChange(DatabaseChildUpdateTypes.Removed, DatabaseUtil.GetSnapshot(args.Snapshot), args.PreviousChildName); });
            } else {
                Cancelled(args.DatabaseError);
            }
        }

        /// <summary>
        /// Queues a single-snapshot dispatch to onValueChange, or routes the event's error to
        /// OnCancelled.
        /// </summary>
        private void OnValueChanged(object obj, Firebase.Database.ValueChangedEventArgs args) {
            if (args.DatabaseError == null) {
                AsyncCallbackMgr.Enqueue(() => { onValueChange(DatabaseUtil.GetSnapshot(args.Snapshot)); });
            } else {
                Cancelled(args.DatabaseError);
            }
        }

        /// <summary>
        /// Every SDK error maps to UNKNOWN_ERROR, with the SDK message used as both message and
        /// details. It is queued so OnCancelled also fires on the main thread.
        /// </summary>
        private void Cancelled(Firebase.Database.DatabaseError error) {
            AsyncCallbackMgr.Enqueue(() => { OnCancelled(new DatabaseError(DatabaseError.Codes.UNKNOWN_ERROR, error.Message, error.Message)); });
        }

        /// <summary>
        /// Widens the listed numeric types to double. Any other type logs an error and returns 0:
        /// for example, (short)5 or a decimal gives 0. Very large long or ulong values can lose
        /// precision in the conversion.
        /// </summary>
        static double GetNumber(object obj) {
            if (obj is double)
                return (double)obj;
            if (obj is float)
                return (float)obj;
            if (obj is int)
                return (int)obj;
            if (obj is uint)
                return (uint)obj;
            if (obj is long)
                return (long)obj;
            if (obj is ulong)
                return (ulong)obj;
            Debug.LogError("DatabaseQuery: could not convert type " + (obj == null ? "null" : obj.GetType().ToString()) + " to double");
            return 0;
        }

        // Avoid issues with multiple child listener registration.
        private bool childListenersRegistered = false;
        /// <summary>
        /// childListenersRegistered and valueListenersRegistered record whether the native handlers
        /// are hooked. The event accessors set them, and only Cleanup clears them.
        /// </summary>
        private bool valueListenersRegistered = false;
        // Late subscribers whose first single read has not completed yet.
        private readonly List<Delegate> pendingListeners = new List<Delegate>();
        /// <summary>
        /// The internal multicast event that the native handlers dispatch to. Its no-op default
        /// means invoking it never hits null, even before any subscriber.
        /// </summary>
        public event Action<DatabaseChildUpdateTypes, IDataSnapshot, string> onChildChange = (a, b, c) => { };
        /// <summary>
        /// Same pattern as onChildChange, for whole-value snapshots.
        /// </summary>
        public event Action<IDataSnapshot> onValueChange = (a) => { };
	}

}
