// Stand-in for the Firebase SDK's realtime database client (namespace Firebase.Database) over the in-memory
// DatabaseStore of the app's database URL. Tasks come back already completed (or faulted); events fire
// synchronously on the writer's thread. While offline, writes wait (applied on GoOnline, dropped by
// PurgeOutstandingWrites) and .info/connected reads false; GoOffline applies the OnDisconnect writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class DatabaseError
    {
        public DatabaseError(int code, string message) { Code = code; Message = message; }
        public int Code { get; private set; }
        public string Message { get; private set; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(DataSnapshot snapshot) { Snapshot = snapshot; }
        public DataSnapshot Snapshot { get; private set; }
        /// <summary>
        /// This stub never sets it, so it is always null; the SDK sets it when a listener is
        /// cancelled, for example by the database's rules.
        /// </summary>
        public DatabaseError DatabaseError { get; private set; }
    }

    public class ChildChangedEventArgs : EventArgs
    {
        public ChildChangedEventArgs(DataSnapshot snapshot, string previousChildName) { Snapshot = snapshot; PreviousChildName = previousChildName; }
        public DataSnapshot Snapshot { get; private set; }
        public string PreviousChildName { get; private set; }
        public DatabaseError DatabaseError { get; private set; }
    }

    public class DataSnapshot
    {
        readonly JToken value;
        internal DataSnapshot(string key, JToken value) { Key = key; this.value = value; }

        public string Key { get; private set; }
        public bool Exists { get { return value != null; } }
        /// <summary>Dictionary&lt;string,object&gt;, List&lt;object&gt;, long, double, bool, string or null.</summary>
        public object Value { get { return Plain.From(value); } }
        public string GetRawJsonValue() { return DatabaseStore.ToJson(value); }
    }

    /// <summary>Conversions between plain values and the store's JSON tokens.</summary>
    static class Plain
    {
        public static object From(JToken value)
        {
            var token = DatabaseStore.Parse(DatabaseStore.ToJson(value));
            return token == null ? null : Convert(token);
        }

        static object Convert(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object: return ((JObject)t).Properties().ToDictionary(p => p.Name, p => Convert(p.Value));
                case JTokenType.Array: return t.Select(Convert).ToList();
                case JTokenType.Integer: return (long)t;
                case JTokenType.Float: return (double)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.String: return (string)t;
                default: return null;
            }
        }

        public static JToken ToToken(object value) { return value == null ? null : JToken.FromObject(value); }

        public static Dictionary<string, JToken> ToTokens(IDictionary<string, object> values)
        {
            return values.ToDictionary(kv => kv.Key, kv => ToToken(kv.Value));
        }
    }

    public class MutableData
    {
        internal MutableData(object value) { Value = value; }
        /// <summary>Dictionary&lt;string,object&gt;, List&lt;object&gt;, long, double, bool, string or null.</summary>
        public object Value { get; set; }
    }

    public class TransactionResult
    {
        TransactionResult(MutableData data) { Data = data; }
        internal MutableData Data { get; private set; }
        public static TransactionResult Success(MutableData data) { return new TransactionResult(data); }
        public static TransactionResult Abort() { return new TransactionResult(null); }
    }

    public class FirebaseDatabase
    {
        static readonly Dictionary<FirebaseApp, FirebaseDatabase> instances = new Dictionary<FirebaseApp, FirebaseDatabase>();
        readonly List<KeyValuePair<Action, Action<Exception>>> pending = new List<KeyValuePair<Action, Action<Exception>>>();
        internal readonly List<KeyValuePair<string[], Action>> DisconnectWrites = new List<KeyValuePair<string[], Action>>();
        /// <summary>
        /// This starts true, so .info/connected reads true from the very first read; the SDK
        /// reports false until its first connection is made.
        /// </summary>
        internal bool Online = true;
        internal event Action<string> InfoChanged;

        FirebaseDatabase(FirebaseApp app)
        {
            App = app;
            Store = app.Store;
            Store.Changed += path => FirebaseApp.Log(LogLevel.Debug, "write " + Store.Url + "/" + path);
        }

        public FirebaseApp App { get; private set; }
        internal DatabaseStore Store { get; private set; }

        public static FirebaseDatabase DefaultInstance { get { return GetInstance(FirebaseApp.DefaultInstance); } }

        public static FirebaseDatabase GetInstance(FirebaseApp app)
        {
            lock (instances)
            {
                FirebaseDatabase db;
                if (!instances.TryGetValue(app, out db))
                    instances[app] = db = new FirebaseDatabase(app);
                return db;
            }
        }

        public DatabaseReference RootReference { get { return new DatabaseReference(this, new string[0]); } }

        public DatabaseReference GetReference(string path) { return new DatabaseReference(this, DatabaseStore.Split(path)); }

        public void GoOffline()
        {
            List<KeyValuePair<string[], Action>> writes;
            lock (pending)
            {
                if (!Online)
                    return;
                Online = false;
                lock (DisconnectWrites)
                {
                    writes = DisconnectWrites.ToList();
                    DisconnectWrites.Clear();
                }
            }
            foreach (var w in writes)
                w.Value();
            RaiseInfo();
        }

        public void GoOnline()
        {
            List<KeyValuePair<Action, Action<Exception>>> writes;
            lock (pending)
            {
                if (Online)
                    return;
                Online = true;
                writes = pending.ToList();
                pending.Clear();
            }
            foreach (var w in writes)
                w.Key();
            RaiseInfo();
        }

        /// <summary>Drops the writes waiting while offline; their tasks fail.</summary>
        public void PurgeOutstandingWrites()
        {
            List<KeyValuePair<Action, Action<Exception>>> writes;
            lock (pending)
            {
                writes = pending.ToList();
                pending.Clear();
            }
            foreach (var w in writes)
                w.Value(new FirebaseException(-1, "The write was canceled by the user."));
        }

        void RaiseInfo()
        {
            var info = InfoChanged;
            if (info != null)
                info(".info/connected");
        }

        /// <summary>Runs op now when online, else when back online; the task carries its result or error.</summary>
        internal Task<T> Write<T>(Func<T> op)
        {
            var tcs = new TaskCompletionSource<T>();
            Action run = () =>
            {
                T result;
                try { result = op(); }
                catch (Exception e) { tcs.SetException(e); return; }
                tcs.SetResult(result);
            };
            lock (pending)
            {
                // A write made while offline is not applied at all until GoOnline, so
                // GetValueAsync and listeners keep seeing the old value; the SDK applies such a
                // write locally at once and raises events for it, and only the server's copy
                // waits.
                if (!Online)
                {
                    pending.Add(new KeyValuePair<Action, Action<Exception>>(run, e => tcs.SetException(e)));
                    return tcs.Task;
                }
            }
            run();
            return tcs.Task;
        }
    }

    public class Query
    {
        internal readonly FirebaseDatabase Db;
        internal readonly string[] PathParts;
        readonly QuerySpec spec;
        EventHandler<ValueChangedEventArgs> valueChanged;
        EventHandler<ChildChangedEventArgs> childAdded, childChanged, childMoved, childRemoved;
        JToken last;
        bool listening;

        internal Query(FirebaseDatabase db, string[] path, QuerySpec spec) { Db = db; PathParts = path; this.spec = spec; }

        internal string PathText { get { return string.Join("/", PathParts); } }
        string LastKey { get { return PathParts.Length == 0 ? null : PathParts[PathParts.Length - 1]; } }

        public DatabaseReference Reference { get { return new DatabaseReference(Db, PathParts); } }

        Query With(Action<QuerySpec> change)
        {
            var s = spec == null ? new QuerySpec() : spec.Clone();
            change(s);
            return new Query(Db, PathParts, s);
        }

        public Query OrderByChild(string path) { return With(s => s.OrderBy = path); }
        public Query OrderByKey() { return With(s => s.OrderBy = "$key"); }
        public Query OrderByValue() { return With(s => s.OrderBy = "$value"); }
        public Query StartAt(string value) { return With(s => s.StartAt = value); }
        public Query StartAt(double value) { return With(s => s.StartAt = value); }
        public Query StartAt(bool value) { return With(s => s.StartAt = value); }
        public Query EndAt(string value) { return With(s => s.EndAt = value); }
        public Query EndAt(double value) { return With(s => s.EndAt = value); }
        public Query EndAt(bool value) { return With(s => s.EndAt = value); }
        public Query EqualTo(string value) { return With(s => s.EqualTo = value); }
        public Query EqualTo(double value) { return With(s => s.EqualTo = value); }
        public Query EqualTo(bool value) { return With(s => s.EqualTo = value); }
        public Query LimitToFirst(int limit) { return With(s => s.LimitFirst = limit); }
        public Query LimitToLast(int limit) { return With(s => s.LimitLast = limit); }

        public Task<DataSnapshot> GetValueAsync() { return Task.FromResult(new DataSnapshot(LastKey, Current())); }

        internal JToken Current()
        {
            if (PathParts.Length > 0 && PathParts[0] == ".info")
            {
                var info = new JObject { { "connected", Db.Online } };
                // Only connected exists under .info here; the SDK also serves
                // .info/serverTimeOffset, which this stub gives as null.
                return PathParts.Length == 1 ? info : PathParts.Length == 2 ? info[PathParts[1]] : null;
            }
            return Db.Store.Query(PathText, spec);
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged
        {
            // The first event is raised synchronously inside the subscription, before add returns;
            // the SDK delivers it later.
            add { lock (this) { Listen(); valueChanged += value; value(this, new ValueChangedEventArgs(new DataSnapshot(LastKey, last))); } }
            remove { lock (this) { valueChanged -= value; Unlisten(); } }
        }

        public event EventHandler<ChildChangedEventArgs> ChildAdded
        {
            add
            {
                lock (this)
                {
                    Listen();
                    childAdded += value;
                    string prev = null;
                    foreach (var p in Children(last))
                    {
                        value(this, new ChildChangedEventArgs(new DataSnapshot(p.Name, p.Value), prev));
                        prev = p.Name;
                    }
                }
            }
            remove { lock (this) { childAdded -= value; Unlisten(); } }
        }

        public event EventHandler<ChildChangedEventArgs> ChildChanged
        {
            add { lock (this) { Listen(); childChanged += value; } }
            remove { lock (this) { childChanged -= value; Unlisten(); } }
        }

        public event EventHandler<ChildChangedEventArgs> ChildMoved
        {
            add { lock (this) { Listen(); childMoved += value; } }
            remove { lock (this) { childMoved -= value; Unlisten(); } }
        }

        public event EventHandler<ChildChangedEventArgs> ChildRemoved
        {
            add { lock (this) { Listen(); childRemoved += value; } }
            remove { lock (this) { childRemoved -= value; Unlisten(); } }
        }

        void Listen()
        {
            if (listening)
                return;
            listening = true;
            last = Current();
            Db.Store.Changed += OnChanged;
            Db.InfoChanged += OnChanged;
        }

        void Unlisten()
        {
            if (!listening || valueChanged != null || childAdded != null || childChanged != null || childMoved != null || childRemoved != null)
                return;
            listening = false;
            Db.Store.Changed -= OnChanged;
            Db.InfoChanged -= OnChanged;
        }

        static IEnumerable<JProperty> Children(JToken value)
        {
            var obj = value as JObject;
            return obj == null ? Enumerable.Empty<JProperty>() : obj.Properties();
        }

        /// <summary>Recomputes the query after a write that touches its location and raises what changed.</summary>
        void OnChanged(string changedPath)
        {
            var changed = DatabaseStore.Split(changedPath);
            int n = Math.Min(changed.Length, PathParts.Length);
            for (int i = 0; i < n; i++)
                if (changed[i] != PathParts[i])
                    return;
            lock (this)
            {
                if (!listening)
                    return;
                JToken old = last, now = Current();
                last = now;
                var oldKids = Children(old).ToDictionary(p => p.Name, p => p.Value);
                var newKeys = Children(now).Select(p => p.Name).ToList();
                var oldCommon = Children(old).Select(p => p.Name).Where(k => now is JObject && now[k] != null).ToList();
                var newCommon = newKeys.Where(oldKids.ContainsKey).ToList();
                foreach (var k in oldKids.Keys.Where(k => !newKeys.Contains(k)).ToList())
                    Raise(childRemoved, k, oldKids[k], null);
                for (int i = 0; i < newKeys.Count; i++)
                {
                    string k = newKeys[i], prev = i > 0 ? newKeys[i - 1] : null;
                    if (!oldKids.ContainsKey(k))
                        Raise(childAdded, k, now[k], prev);
                    else if (!JToken.DeepEquals(oldKids[k], now[k]))
                    {
                        int a = oldCommon.IndexOf(k), b = newCommon.IndexOf(k);
                        if ((a > 0 ? oldCommon[a - 1] : null) != (b > 0 ? newCommon[b - 1] : null))
                            Raise(childMoved, k, now[k], prev);
                        Raise(childChanged, k, now[k], prev);
                    }
                }
                if (!JToken.DeepEquals(old, now) && valueChanged != null)
                    valueChanged(this, new ValueChangedEventArgs(new DataSnapshot(LastKey, now)));
            }
        }

        void Raise(EventHandler<ChildChangedEventArgs> handler, string key, JToken value, string prev)
        {
            if (handler != null)
                handler(this, new ChildChangedEventArgs(new DataSnapshot(key, value), prev));
        }
    }

    public class DatabaseReference : Query
    {
        internal DatabaseReference(FirebaseDatabase db, string[] path) : base(db, path, null) { }

        public string Key { get { return PathParts.Length == 0 ? null : PathParts[PathParts.Length - 1]; } }
        public DatabaseReference Parent { get { return PathParts.Length == 0 ? null : new DatabaseReference(Db, PathParts.Take(PathParts.Length - 1).ToArray()); } }
        public DatabaseReference Root { get { return Db.RootReference; } }

        /// <summary>
        /// The path is split on slashes with no check of its characters; the SDK rejects keys
        /// containing . # $ [ or ], while this stub accepts and stores them.
        /// </summary>
        public DatabaseReference Child(string path) { return new DatabaseReference(Db, PathParts.Concat(DatabaseStore.Split(path)).ToArray()); }

        /// <summary>A child with a new unique, time-ordered key.</summary>
        public DatabaseReference Push() { return Child(DatabaseStore.PushKey()); }

        public OnDisconnect OnDisconnect() { return new OnDisconnect(this); }

        /// <summary>
        /// Only the raw-JSON setter exists in this stub; the SDK also offers SetValueAsync, which
        /// takes a plain object.
        /// </summary>
        public Task SetRawJsonValueAsync(string json)
        {
            return Db.Write(() => { Db.Store.Set(PathText, DatabaseStore.Parse(json)); return true; });
        }

        public Task RemoveValueAsync()
        {
            return Db.Write(() => { Db.Store.Set(PathText, null); return true; });
        }

        public Task UpdateChildrenAsync(IDictionary<string, object> update)
        {
            return Db.Write(() => { Db.Store.Update(PathText, Plain.ToTokens(update)); return true; });
        }

        /// <summary>Reads the value, hands it to the function and writes what it returns, as one step.
        /// The task fails when the function aborts.</summary>
        public Task<DataSnapshot> RunTransaction(Func<MutableData, TransactionResult> transaction)
        {
            return Db.Write(() =>
            {
                Db.Store.Transaction(PathText, current =>
                {
                    // The function runs exactly once, with the stored value; the SDK may run it
                    // several times, the first time with its locally cached value, which can be
                    // null.
                    var result = transaction(new MutableData(Plain.From(current)));
                    if (result == null || result.Data == null)
                        throw new FirebaseException(-1, "The transaction was aborted by the user.");
                    return Plain.ToToken(result.Data.Value);
                });
                return new DataSnapshot(Key, Db.Store.Query(PathText, null));
            });
        }

        /// <summary>The location's URL.</summary>
        public override string ToString()
        {
            return Db.Store.Url + (PathParts.Length == 0 ? "" : "/" + string.Join("/", PathParts.Select(Uri.EscapeDataString)));
        }
    }

    /// <summary>Writes the service makes when this client goes away (here: on GoOffline).</summary>
    public class OnDisconnect
    {
        readonly DatabaseReference reference;
        internal OnDisconnect(DatabaseReference reference) { this.reference = reference; }

        public Task SetValue(object value)
        {
            var token = Plain.ToToken(value);
            return Keep(() => reference.Db.Store.Set(reference.PathText, token));
        }

        public Task RemoveValue() { return Keep(() => reference.Db.Store.Set(reference.PathText, null)); }

        public Task UpdateChildren(IDictionary<string, object> values)
        {
            var tokens = Plain.ToTokens(values);
            return Keep(() => reference.Db.Store.Update(reference.PathText, tokens));
        }

        /// <summary>Drops the kept writes at or under this location.</summary>
        public Task Cancel()
        {
            var list = reference.Db.DisconnectWrites;
            lock (list)
                list.RemoveAll(w => w.Key.Length >= reference.PathParts.Length && w.Key.Take(reference.PathParts.Length).SequenceEqual(reference.PathParts));
            return Task.CompletedTask;
        }

        Task Keep(Action write)
        {
            lock (reference.Db.DisconnectWrites)
                reference.Db.DisconnectWrites.Add(new KeyValuePair<string[], Action>(reference.PathParts, write));
            return Task.CompletedTask;
        }
    }
}
