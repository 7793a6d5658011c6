/*
 * Runs read queries against one database path over REST and keeps listeners updated through a
 * shared HTTP event stream. A query holds its path, REST URL and query parameters, and each
 * ordering, range or limit method returns a new query that has one more parameter. One-time reads
 * go through RequestQueue as authenticated GETs. Value and child listeners attach to an
 * EventSourceProxy kept in a static dictionary keyed by QueryId, so queries with the same URL and
 * parameters share one stream. Stream messages are merged into a per-query cache, which is diffed
 * before and after each change to raise child events and a whole-value event.
 */
using System;
using System.Collections;
using System.Text;

using EvFirebase;


namespace _FirebaseImpl.REST
{
    public class DatabaseQuery : IDatabaseQuery
    {
        /// <summary>
        /// Query string parameters sent with every GET and used to key the shared stream; values
        /// are already in wire form, such as a quoted child name for orderBy or MiniJSON output for
        /// range bounds.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, string> queryParams;

        // C# events can be attached any number of callbacks. To keep track how many callbacks are
        // subscribed to the same base url, but with different query parameters, we have to use a dictionary.
        // When we add and remove to an event, we also need to add and remove to the http event-source.
        // We use refCounting on the dictionary elements to keep track of unique query callbacks.
        private static System.Collections.Generic.Dictionary<string, EventSourceProxy> eventSources =
            new System.Collections.Generic.Dictionary<string, EventSourceProxy>();
        /// <summary>
        /// True while this query's two handlers are attached to its proxy; it stops a second
        /// attach, since each attach adds two to the proxy's count and HandleEventSourceEventRemove
        /// takes two away.
        /// </summary>
        private bool connectedToEventSource;
        /// <summary>
        /// It belongs to this query, not to the shared proxy, so each listening query builds its
        /// own copy from the same messages.
        /// </summary>
        private UpdatableJsonValue cachedDataObject = new UpdatableJsonValue(); // this is used to cache the state of the database so eventSource event notifications can diff differences

        /// <summary>
        /// The REST URL is computed once from the path and the app's database URL, and is reused by
        /// reads, by writes in DatabaseReference and by QueryId.
        /// </summary>
        public DatabaseQuery(App app, DatabasePath path, System.Collections.Generic.IDictionary<string, string> queryParams)
        {
            this.queryParams = queryParams;

            this.AppInst = app;
            this.Path = path;
            this.Url = path.RestUrl(app.Options.DatabaseUrl);
        }

        /// <summary>
        /// Starts with an empty delegate so it can be raised with no subscribers; it is raised for
        /// failed reads, stream cancel messages and expired-token errors.
        /// </summary>
        public event Action<DatabaseError> OnCancelled = delegate { };

        public event Action<DatabaseChildUpdateTypes, IDataSnapshot, string> OnChildChange
        {
            // Adding a child handler attaches this query to the stream if needed. If the stream is
            // not connected yet, its first message will deliver the starting data, so nothing more
            // is done. If it is already connected, that message has passed, so the current
            // children are fetched once and reported as Added.
            add
            {
                childChangeEvents += value;
                if (!SetupEventSourceHandledInitialValue())
                {
                    this.SingleValueChange(delegate (IDataSnapshot snapshot, DatabaseError error)
                    {
                        if (error == null)
                        {
                            foreach (IDataSnapshot child in snapshot.Children)
                            {
                                if (childChangeEvents != null)
                                {
                                    // This invokes every subscribed child handler, not only the
                                    // one just added, once per child in the snapshot.
                                    childChangeEvents(DatabaseChildUpdateTypes.Added, child, "");
                                }
                            }
                        }
                        else
                        {
                            OnCancelled(error);
                        }
                    });
                }
            }
            remove
            {
                // The query detaches from the stream only after both the child and the value
                // handler lists are empty.
                childChangeEvents -= value;
                HandleEventSourceEventRemove();
            }
        }



        // turn this event into an action
        public event Action<IDataSnapshot> OnValueChange
        {
            // On the connection-info path no stream is opened; the handler goes to the database's
            // online status event. Any other path takes the same attach-then-maybe-fetch steps as
            // OnChildChange, and the fetched snapshot goes to the value handlers.
            add
            {
                if (Path.IsConnectedInfo)
                {
                    // special case for connection data...just fake it
                    Database db = (Database)Database.GetInst(AppInst);
                    db.OnlineStatusChanged += value;
                }
                else
                {
                    valueChangeEvents += value;
                    if (!SetupEventSourceHandledInitialValue())
                    {
                        this.SingleValueChange(delegate (IDataSnapshot snapshot, DatabaseError error)
                        {
                            if (error == null)
                            {
                                if (valueChangeEvents != null)
                                {
                                    valueChangeEvents(snapshot);
                                }
                            }
                            else
                            {
                                OnCancelled(error);
                            }
                        });
                    }
                }
            }
            remove
            {
                // This must mirror the add branch, because a connection-info handler was added to
                // OnlineStatusChanged, not to valueChangeEvents.
                if (Path.IsConnectedInfo)
                {
                    Database db = (Database)Database.GetInst(AppInst);
                    db.OnlineStatusChanged -= value;
                }
                else
                {
                    valueChangeEvents -= value;
                    HandleEventSourceEventRemove();
                }
            }
        }

        /// <summary>
        /// Builds a fresh reference from the path's string form; query parameters are not carried
        /// over.
        /// </summary>
        public IDatabaseReference Reference { get { return new DatabaseReference(AppInst, Path.ToString()); } }


        /// <summary>
        /// Reads the current value once. The connection-info path answers at once, on the caller's
        /// stack, with a snapshot named connected that holds the database's IsConnected value.
        /// Other paths queue an authenticated GET of Url plus the encoded parameters. On success
        /// the callback gets a parsed snapshot keyed by Path.Key; on failure it gets a null
        /// snapshot and an error.
        /// </summary>
        public void SingleValueChange(Action<IDataSnapshot, DatabaseError> onValue)
        {
            if (Path.IsConnectedInfo)
            {
                // special case for connection data...just fake it
                onValue(new DataSnapshot("connected", ((Database)Database.GetInst(AppInst)).IsConnected), null);
            }
            else
            {
                RequestQueue.Enqueue(delegate ()
                {
                    // AuthToken is read when the queued request runs, not when SingleValueChange
                    // is called, so a token set in between is used.
                    Http.RequestWithAuth(Http.Methods.GET, this.Url + HttpUtil.UrlParams(queryParams), null, this.AuthToken, delegate (Http.Result result)
                    {
                        if (onValue != null)
                        {
                            if (result.Success)
                            {
                                onValue(new DataSnapshot(Path.Key, EvFirebase.MiniJSON.Json.Deserialize(result.Text)), null);
                            }
                            else
                            {
                                onValue(null, WebHack.DatabaseErrorFromResult(result));
                            }
                        }
                    });
                });
            }
        }

        public IDatabaseQuery OrderByChild(string path)
        {
            // The child path is wrapped in double quotes, so OrderByChild("score") adds
            // orderBy="score", while OrderByKey and OrderByValue add the unquoted $key and $value.
            return new DatabaseQuery(AppInst, Path, Util.DictPlus(queryParams, "orderBy", '"' + path + '"'));
        }

        public IDatabaseQuery OrderByKey()
        {
            return new DatabaseQuery(this.AppInst, Path, Util.DictPlus(queryParams, "orderBy", "$key"));
        }

        public IDatabaseQuery OrderByValue()
        {
            return new DatabaseQuery(this.AppInst, Path, Util.DictPlus(queryParams, "orderBy", "$value"));
        }

        public IDatabaseQuery StartAt(object obj)
        {
            // Bounds are serialized as JSON, so the string a is sent as "a" with quotes and the
            // number 5 as 5.
            return new DatabaseQuery(AppInst, Path, Util.DictPlus(queryParams, "startAt", EvFirebase.MiniJSON.Json.Serialize(obj)));
        }

        public IDatabaseQuery EndAt(object obj)
        {
            return new DatabaseQuery(AppInst, Path, Util.DictPlus(queryParams, "endAt", EvFirebase.MiniJSON.Json.Serialize(obj)));
        }

        public IDatabaseQuery EqualTo(object obj)
        {
            return new DatabaseQuery(AppInst, Path, Util.DictPlus(queryParams, "equalTo", EvFirebase.MiniJSON.Json.Serialize(obj)));
        }

        public IDatabaseQuery LimitToFirst(int limit)
        {
            // The limit is sent as plain decimal text, so LimitToFirst(10) adds limitToFirst=10.
            return new DatabaseQuery(AppInst, Path, Util.DictPlus(queryParams, "limitToFirst", limit.ToString()));
        }

        public IDatabaseQuery LimitToLast(int limit)
        {
            return new DatabaseQuery(AppInst, Path, Util.DictPlus(queryParams, "limitToLast", limit.ToString()));
        }

        public DatabasePath Path { get; private set; }
        protected App AppInst { get; private set; }
        protected string Url { get; private set; }
        /// <summary>
        /// Read from Auth on every access, so each request and each new stream uses the current
        /// token.
        /// </summary>
        protected string AuthToken
        {
            get
            {
                return ((Auth)Auth.GetInst(AppInst)).Token;
            }
        }


        // private events
        private event Action<DatabaseChildUpdateTypes, IDataSnapshot, string> childChangeEvents;
        /// <summary>
        /// These hold this query's own subscribers. The public events forward add and remove to
        /// them, and null on both means no listener is left.
        /// </summary>
        private event Action<IDataSnapshot> valueChangeEvents;


        /// <summary>
        /// Key for the shared proxy dictionary. With no parameters it is just Url. Otherwise the
        /// key:value pairs are appended after sorting by key, so insertion order does not matter:
        /// with Url U and parameters orderBy=$key and limitToFirst=5, the id is
        /// UlimitToFirst:5orderBy:$key.
        /// </summary>
        private string QueryId
        {
            get
            {
                if (this.queryParams.Count == 0)
                {
                    return this.Url;
                }
                else
                {
                    StringBuilder b = new StringBuilder();
                    b.Append(this.Url);
                    foreach (var kv in new System.Collections.Generic.SortedDictionary<string, string>(this.queryParams))
                    {
                        b.Append(kv.Key);
                        b.Append(":");
                        b.Append(kv.Value);
                    }
                    return b.ToString();
                }
            }
        }

        /// <summary>
        /// One parsed stream change: the path it targets, relative to this query's location, and
        /// its decoded JSON data.
        /// </summary>
        private struct ResultOfUpdate
        {
            public string Path;
            public object Object;
        };

        /// <summary>
        /// Applies a put or patch to the cache, then raises listeners. A put replaces the value at
        /// its path, or removes it when data is null. Child events come from comparing top-level
        /// keys before and after the change: with keys {a, b} before and {b, c} after, c is Added,
        /// a is Removed and b is Changed. Every key present on both sides is reported as Changed,
        /// even if its value is the same. Value handlers then get the whole cached value.
        /// </summary>
        private void OnEventSourceMessage(HttpEventSource.Message message)
        {
            if (message.Event == "put" || message.Event == "patch")
            {
                Firebug.LogDebug(Firebug.Tags.Database, "change message: " + message.Data);

                ResultOfUpdate resultOfUpdate = ParseChangeMessage(message.Data);

                // Keys are collected only when a child handler exists, since the diff serves only
                // child events.
                System.Collections.Generic.HashSet<string> keysBefore = null;
                if (childChangeEvents != null)
                {
                    keysBefore = new System.Collections.Generic.HashSet<string>(ObjectKeysAsStrings(cachedDataObject.Value));
                }

                if (message.Event == "put")
                {
                    if (resultOfUpdate.Object == null)
                    {
                        cachedDataObject.Remove(resultOfUpdate.Path);
                    }
                    else
                    {
                        cachedDataObject.UpdateWithValue(resultOfUpdate.Path, resultOfUpdate.Object);
                    }
                }
                else
                {
                    // A patch's data is taken as a JSON object, and each of its keys becomes a
                    // child path: path /a with data {x:1, y:null} sets /a/x and removes /a/y.
                    foreach (DictionaryEntry child in resultOfUpdate.Object as System.Collections.IDictionary)
                    {
                        string childId = resultOfUpdate.Path + "/" + (string)child.Key;
                        if (child.Value == null)
                        {
                            cachedDataObject.Remove(childId);
                        }
                        else
                        {
                            cachedDataObject.UpdateWithValue(childId, child.Value);
                        }
                    }
                }

                if (childChangeEvents != null)
                {
                    System.Collections.Generic.HashSet<string> keysAfter = new System.Collections.Generic.HashSet<string>(ObjectKeysAsStrings(cachedDataObject.Value));
                    System.Collections.IDictionary valueDictionary = cachedDataObject.Value as System.Collections.IDictionary;
                    foreach (string child in Util.Except(keysAfter, keysBefore))
                    {
                        // Added children carry their current cached value and Removed ones carry
                        // null. The third argument is null here, while the initial fetch in
                        // OnChildChange passes an empty string.
                        childChangeEvents(DatabaseChildUpdateTypes.Added, new DataSnapshot(child, valueDictionary[child]), null);
                    }
                    foreach (string child in Util.Except(keysBefore, keysAfter))
                    {
                        childChangeEvents(DatabaseChildUpdateTypes.Removed, new DataSnapshot(child, null), null);
                    }
                    // This guards the lookups into valueDictionary, which is null when the cache
                    // does not hold an object.
                    if (cachedDataObject.IsObject)
                    {
                        foreach (string child in Util.Intersect(keysBefore, keysAfter))
                        {
                            childChangeEvents(DatabaseChildUpdateTypes.Changed, new DataSnapshot(child, valueDictionary[child]), null);
                        }
                    }
                }

                if (valueChangeEvents != null)
                {
                    valueChangeEvents(new DataSnapshot(Path.Key, cachedDataObject.Value));
                }
            }
            else if (message.Event == "cancel")
            {
                // this happens when a permissions change is notified.
                this.OnCancelled(new DatabaseError(DatabaseError.Codes.PERMISSION_DENIED, message.Data, message.Data));
            }

        }

        /// <summary>
        /// Only errors whose text contains Auth token is expired are raised as a cancellation with
        /// EXPIRED_TOKEN. Every error, those included, is logged as a warning.
        /// </summary>
        private void OnEventSourceError(string error)
        {
            if (error.Contains("Auth token is expired"))
            {
                this.OnCancelled(new DatabaseError(DatabaseError.Codes.EXPIRED_TOKEN, error, error));
            }

            DbLog.Warning("DatabaseQuery error for: " + Url + ", " + error);
        }



        // this is called when events are added, if any of them need the EventSource attached.
        // if returns true, then it fires a single value change of the initial syncing
        private bool SetupEventSourceHandledInitialValue()
        {
            // Returns true when the stream has not connected yet, meaning its first message will
            // carry the starting value and the caller need not fetch it. A newly created proxy
            // counts as not connected here, because its Connect is only queued.
            bool alreadyConnected = false;
            if (this.connectedToEventSource == false)
            {
                EventSourceProxy eventSource;
                string queryId = this.QueryId;
                if (eventSources.TryGetValue(queryId, out eventSource) == false)
                {
                    // The proxy is stored before it connects, so other queries with the same
                    // QueryId that subscribe before the queued Connect runs join it instead of
                    // creating a second stream.
                    eventSource = new EventSourceProxy(AppInst, this.Url, queryParams);
                    eventSources.Add(queryId, eventSource);

                    // we need to wait for global initialization of the Database so the app does not get
                    // the initial message before subscriptions are hooked up.
                    RequestQueue.Enqueue(delegate ()
                    {
                        EventSourceProxy _actual;

                        // another gotcha: eventSource might be disposed, and another eventsource requested for the same key,
                        // so we need to check for intent here.
                        if (eventSources.TryGetValue(queryId, out _actual) && _actual == eventSource)
                        {
                            eventSource.Connect();
                        }
                    });
                }
                else
                {
                    alreadyConnected = eventSource.IsConnected;
                }

                // Each of these two subscriptions adds one to the proxy's count, so one listening
                // query counts as two.
                eventSource.EventSourceErrorEvents += OnEventSourceError;
                eventSource.EventSourceMessageEvents += OnEventSourceMessage;
                connectedToEventSource = true;
            }
            else
            {
                // Already subscribed: a handler added after the stream connected fetches the
                // starting value itself.
                alreadyConnected = eventSources[QueryId].IsConnected;
            }
            return alreadyConnected == false;
        }

        // This is called when an OnValue events get removed, this will release the event source
        private void HandleEventSourceEventRemove()
        {
            // Detaching removes both handlers and takes two off the proxy's count. At zero the
            // proxy closes its stream but stays in the dictionary; a later subscriber with the
            // same QueryId reuses it and reconnects through IncrRefCount.
            if (childChangeEvents == null && valueChangeEvents == null)
            {
                EventSourceProxy eventSource = eventSources[QueryId];
                eventSource.EventSourceMessageEvents -= OnEventSourceMessage;
                eventSource.EventSourceErrorEvents -= OnEventSourceError;

                connectedToEventSource = false;
            }
        }

        /// <summary>
        /// Expects a payload object with path and data members: for {"path":"/a","data":{"x":1}} it
        /// returns Path /a and an Object holding the decoded dictionary.
        /// </summary>
        private static ResultOfUpdate ParseChangeMessage(string json)
        {
            System.Collections.Generic.Dictionary<string, object> parsed = EvFirebase.MiniJSON.Json.Deserialize(json) as System.Collections.Generic.Dictionary<string, object>;

            ResultOfUpdate result = new ResultOfUpdate();
            result.Path = parsed["path"] as string;
            result.Object = parsed["data"];
            return result;
        }

        /// <summary>
        /// Yields the keys of a decoded JSON object and nothing for any other value, so a scalar or
        /// null cache has an empty key set.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ObjectKeysAsStrings(object obj)
        {
            System.Collections.IDictionary dict = obj as System.Collections.IDictionary;
            if (dict != null)
            {
                foreach (string key in dict.Keys)
                {
                    yield return key;
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty segment, so /a/b/ gives a, while / or an empty string give
        /// null.
        /// </summary>
        private static string FirstPartOfPath(string path)
        {
            string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                return parts[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Owns one HttpEventSource for a URL and parameter set, and passes its messages and errors
        /// on to every attached query. refCount counts subscriptions to either proxy event. Connect
        /// opens the stream only while refCount is above zero, and the stream closes when the count
        /// drops back to zero.
        /// </summary>
        private class EventSourceProxy : System.IDisposable
        {
            private string baseUrl;
            private System.Collections.Generic.IDictionary<string, string> paramsWithNoAuth;
            private App app;
            private HttpEventSource eventSource;

            private int refCount;
            private bool wasConnected;

            public EventSourceProxy(App app, string baseUrl, System.Collections.Generic.IDictionary<string, string> paramsWithNoAuth)
            {
                this.app = app;
                this.baseUrl = baseUrl;
                // The parameters are copied, so later changes to the caller's dictionary do not
                // change this proxy's URL.
                this.paramsWithNoAuth = new System.Collections.Generic.Dictionary<string, string>(paramsWithNoAuth);
            }

            /// <summary>
            /// Empty initial delegates let the forwarding handlers raise these events with no null
            /// check.
            /// </summary>
            public event Action<HttpEventSource.Message> internalEventSourceMessageEvents = delegate { };
            public event Action<string> internalEventSourceErrorEvents = delegate { };

            // event proxies
            public event Action<HttpEventSource.Message> EventSourceMessageEvents
            {
                add
                {
                    internalEventSourceMessageEvents += value;
                    IncrRefCount();
                }

                remove
                {
                    internalEventSourceMessageEvents -= value;
                    DecrRefCout();
                }
            }

            public event Action<string> EventSourceErrorEvents
            {
                add
                {
                    internalEventSourceErrorEvents += value;
                    IncrRefCount();
                }

                remove
                {
                    internalEventSourceErrorEvents -= value;
                    DecrRefCout();
                }
            }

            /// <summary>
            /// True once a stream object has been created, which does not prove that it has opened
            /// yet.
            /// </summary>
            public bool IsConnected { get { return this.eventSource != null; } }


            // connected needs to be called when the globals in App have been initialized.
            public void Connect()
            {
                // The auth token is read and added as the auth parameter each time a stream is
                // created, so a reconnect after a close uses the current token; an empty token
                // leaves the parameter out. wasConnected is set even when nothing is created, so
                // later subscriptions connect at once instead of waiting for the queue.
                if ((this.eventSource == null) && (this.refCount > 0))
                {
                    string token = ((Auth)Auth.GetInst(this.app)).Token;

                    System.Collections.Generic.IDictionary<string, string> _params = String.IsNullOrEmpty(token) ? this.paramsWithNoAuth : Util.DictPlus(this.paramsWithNoAuth, "auth", token);
                    string url = this.baseUrl + HttpUtil.UrlParams(_params);

                    DbLog.Debug("Connecting EventSource for: " + this.baseUrl);

                    this.eventSource = new HttpEventSource(url, null);
                    eventSource.OnError += OnEventSourceError;
                    eventSource.OnMessage += OnEventSourceMessage;
                    eventSource.Connect();
                }
                this.wasConnected = true;
            }

            public void Dispose()
            {
                this.CloseEventSource();
            }


            void OnEventSourceMessage(HttpEventSource.Message message)
            {
                internalEventSourceMessageEvents(message);
            }

            void OnEventSourceError(string error)
            {
                internalEventSourceErrorEvents(error);
            }

            void IncrRefCount()
            {
                // Until the first queued Connect runs, wasConnected is false and new subscribers
                // do not open the stream. After that, a subscriber that raises the count from zero
                // reopens it; otherwise Connect does nothing because a stream already exists.
                this.refCount++;
                if (this.wasConnected)
                {
                    Connect();
                }
            }

            void DecrRefCout()
            {
                // Extra releases are logged and the count is clamped at zero; the release that
                // brings it to zero closes the stream.
                this.refCount--;
                if (this.refCount < 0)
                {
                    DbLog.Error("Tried to release too many events, for: " + this.baseUrl);
                    this.refCount = 0;
                }
                else if (this.refCount == 0)
                {
                    CloseEventSource();
                }
            }

            void CloseEventSource()
            {
                // Setting the field back to null makes IsConnected false and lets Connect create a
                // new stream later.
                if (this.eventSource != null)
                {
                    this.eventSource.OnMessage -= OnEventSourceMessage;
                    this.eventSource.OnError -= OnEventSourceError;
                    this.eventSource.Dispose();
                    this.eventSource = null;
                }
            }
        }
    }
}
