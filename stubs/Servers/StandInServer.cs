// Stand-in for the servers that can't be had here, on one HttpListener at http://127.0.0.1:<port>/:
//  - the Firebase Realtime Database REST API, over the in-memory Firebase.Database.DatabaseStore of the
//    server's own base URL: GET / PUT / PATCH / DELETE on <path>.json, the query parameters orderBy,
//    startAt, endAt, equalTo, limitToFirst, limitToLast (JSON values; "auth" accepted, not checked),
//    "Accept: text/event-stream" streams, errors as {"error": "..."} with a 4xx status;
//  - the identity toolkit's sign-in: POST /identitytoolkit/v3/relyingparty/ signupNewUser, verifyPassword,
//    getAccountInfo (an idToken this server issued) and getOobConfirmationCode (only printed), with users kept
//    as the Firebase SDK stand-in keeps them, errors as {"error": {"code": 400, "message": "EMAIL_EXISTS"}};
//    and the secure token service: POST /securetoken/v1/token trades a refresh token it issued for a new idToken;
//  - the CleanSpeak filter: POST /content/item/filter with {"content": text} answers {"replacement": text},
//    each word of the word-list file (one a line) replaced by asterisks (whole words, any case).
// StandInServer.Start(port, wordListPath) (port 0: a free one) runs it until Dispose.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Firebase.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Start reads the word list into a single case-insensitive regex, then starts the listener,
    /// hooks OnChanged to the store's Changed event and runs the Accept loop, which hands each
    /// request to Handle on its own task. Handle routes the request by method and path to the
    /// filter, to SignIn, or to the store. Failure carries a 4xx status back to the error reply.
    /// Streams sit in a list guarded by its own lock; each Subscriber is locked while its last
    /// result is compared with a fresh query and the difference is written. Dispose unhooks the
    /// store, closes every open stream and then the listener.
    /// </summary>
    public class StandInServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly List<Subscriber> streams = new List<Subscriber>();
        readonly Regex words;
        readonly DatabaseStore store;
        // idToken (and "refresh:" + refreshToken) -> uid of each sign-in this server answered.
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        const string SignInPath = "/identitytoolkit/v3/relyingparty/";
        const string TokenPath = "/securetoken/v1/token";

        /// <summary>The base URL, e.g. http://127.0.0.1:5000 (also the database URL and cleanspeak.url).</summary>
        public string Url { get; private set; }

        StandInServer(int port, string wordListPath)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            var list = File.ReadAllLines(wordListPath ?? Path.Combine(AppContext.BaseDirectory, "wordlist.txt"))
                .Select(w => w.Trim()).Where(w => w.Length > 0).Select(Regex.Escape).ToList();
            words = list.Count == 0 ? null : new Regex(@"\b(" + string.Join("|", list) + @")\b", RegexOptions.IgnoreCase);
            store = DatabaseStore.For(Url);
            listener.Prefixes.Add(Url + "/");
        }

        public static StandInServer Start(int port, string wordListPath = null)
        {
            var server = new StandInServer(port, wordListPath);
            server.listener.Start();
            server.store.Changed += server.OnChanged;
            Task.Run(server.Accept);
            return server;
        }

        public void Dispose()
        {
            store.Changed -= OnChanged;
            lock (streams)
            {
                foreach (var s in streams)
                    s.Close();
                streams.Clear();
            }
            listener.Close();
        }

        async Task Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var req = context.Request;
            var res = context.Response;
            try
            {
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                if (req.HttpMethod == "POST" && path == "/content/item/filter")
                {
                    string text = (string)DatabaseStore.Parse(body)["content"] ?? "";
                    string replaced = words == null ? text : words.Replace(text, m => new string('*', m.Length));
                    Reply(res, 200, new JObject { { "replacement", replaced } }.ToString(Formatting.None));
                    return;
                }
                if (req.HttpMethod == "POST" && (path.StartsWith(SignInPath) || path == TokenPath))
                {
                    SignIn(res, path == TokenPath ? "token" : path.Substring(SignInPath.Length), (JObject)DatabaseStore.Parse(body));
                    return;
                }
                if (!path.EndsWith(".json"))
                    throw new Failure(404, "Not found: " + path);
                path = path.Substring(0, path.Length - 5);
                var spec = ParseQuery(req);
                switch (req.HttpMethod)
                {
                    case "GET":
                        if ((req.AcceptTypes ?? new string[0]).Any(t => t.StartsWith("text/event-stream")))
                            Subscribe(res, path, spec);
                        else
                            Reply(res, 200, DatabaseStore.ToJson(store.Query(path, spec)) ?? "null");
                        return;
                    case "PUT":
                        store.Set(path, ParseBody(body));
                        Reply(res, 200, DatabaseStore.ToJson(store.Get(path)) ?? "null");
                        return;
                    case "PATCH":
                        var values = ParseBody(body) as JObject;
                        if (values == null)
                            throw new Failure(400, "Invalid data; couldn't parse JSON object. A PATCH body must be an object.");
                        store.Update(path, values.Properties().ToDictionary(p => p.Name, p => p.Value));
                        Reply(res, 200, values.ToString(Formatting.None));
                        return;
                    case "DELETE":
                        store.Set(path, null);
                        Reply(res, 200, "null");
                        return;
                }
                throw new Failure(405, "Method not allowed: " + req.HttpMethod);
            }
            catch (Failure f)
            {
                Reply(res, f.Status, new JObject { { "error", f.Message } }.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                try { Reply(res, 400, new JObject { { "error", e.Message } }.ToString(Formatting.None)); }
                catch (Exception) { }
            }
        }

        /// <summary>One identity-toolkit call: the answer WebHack's structs read, or {"error": {code, message}}.</summary>
        void SignIn(HttpListenerResponse res, string endpoint, JObject body)
        {
            string email = (string)body["email"], error = null;
            JProperty user;
            lock (store.Sync)
            {
                user = store.UserByEmail(email);
                switch (endpoint)
                {
                    case "signupNewUser":
                        if (user != null)
                            error = "EMAIL_EXISTS";
                        else
                            user = store.AddPasswordUser(email, (string)body["password"]);
                        break;
                    case "verifyPassword":
                        if (user == null)
                            error = "EMAIL_NOT_FOUND";
                        else if (!DatabaseStore.PasswordMatches(user, (string)body["password"]))
                            error = "INVALID_PASSWORD";
                        break;
                    case "getAccountInfo":
                    case "token":
                        string owner;
                        lock (tokens)
                            tokens.TryGetValue(endpoint == "token" ? "refresh:" + (string)body["refresh_token"] : (string)body["idToken"] ?? "", out owner);
                        user = owner == null ? null : store.Users.Property(owner);
                        if (user == null)
                            error = endpoint == "token" ? "INVALID_REFRESH_TOKEN" : "INVALID_ID_TOKEN";
                        break;
                    case "getOobConfirmationCode":
                        if (user == null)
                            error = "EMAIL_NOT_FOUND";
                        break;
                    default:
                        throw new Failure(404, "Not found: " + endpoint);
                }
            }
            if (error != null)
            {
                Reply(res, 400, new JObject { { "error", new JObject { { "code", 400 }, { "message", error } } } }.ToString(Formatting.None));
                return;
            }
            email = (string)user.Value["email"];
            JObject answer;
            if (endpoint == "getAccountInfo")
            {
                var provider = new JObject { { "providerId", "password" }, { "federatedId", email }, { "email", email }, { "rawId", email } };
                answer = new JObject { { "users", new JArray(new JObject { { "localId", user.Name }, { "email", email },
                    { "emailVerified", false }, { "displayName", null }, { "providerUserInfo", new JArray(provider) } }) } };
            }
            else if (endpoint == "getOobConfirmationCode")
            {
                Console.WriteLine("Sign-in: password reset e-mail sent to " + email);
                answer = new JObject { { "email", email } };
            }
            else
            {
                string token = Guid.NewGuid().ToString("N"), refresh = (string)body["refresh_token"] ?? Guid.NewGuid().ToString("N");
                lock (tokens)
                {
                    // These entries are never removed or timed out, so an idToken keeps working
                    // for as long as the server runs, although the answer says it expires in 3600
                    // seconds; tokens from Firebase's own services stop working after an hour.
                    tokens[token] = user.Name;
                    tokens["refresh:" + refresh] = user.Name;
                }
                if (endpoint == "token")
                    answer = new JObject { { "id_token", token }, { "refresh_token", refresh }, { "user_id", user.Name },
                        { "expires_in", "3600" }, { "token_type", "Bearer" } };
                else
                    answer = new JObject { { "localId", user.Name }, { "email", email }, { "idToken", token },
                        { "refreshToken", refresh }, { "expiresIn", 3600 }, { "registered", endpoint == "verifyPassword" } };
            }
            Reply(res, 200, answer.ToString(Formatting.None));
        }

        class Failure : Exception
        {
            public readonly int Status;
            public Failure(int status, string message) : base(message) { Status = status; }
        }

        static void Reply(HttpListenerResponse res, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        static JToken ParseBody(string body)
        {
            try { return DatabaseStore.Parse(body); }
            catch (Exception) { throw new Failure(400, "Invalid data; couldn't parse JSON object, array, or value."); }
        }

        static QuerySpec ParseQuery(HttpListenerRequest req)
        {
            var q = req.QueryString;
            var spec = new QuerySpec();
            Func<string, JToken> value = name =>
            {
                string text = q[name];
                if (text == null)
                    return null;
                try { return DatabaseStore.Parse(text); }
                catch (Exception) { return new JValue(text); } // e.g. orderBy=$key, sent without quotes
            };
            var orderBy = value("orderBy");
            spec.OrderBy = orderBy == null ? null : (string)orderBy;
            spec.StartAt = value("startAt");
            spec.EndAt = value("endAt");
            spec.EqualTo = value("equalTo");
            if (q["limitToFirst"] != null)
                spec.LimitFirst = (int)value("limitToFirst");
            if (q["limitToLast"] != null)
                spec.LimitLast = (int)value("limitToLast");
            bool byKey = spec.OrderBy == null || spec.OrderBy == "$key";
            if (spec.OrderBy == null && (spec.StartAt ?? spec.EndAt ?? spec.EqualTo) != null)
                throw new Failure(400, "orderBy must be defined when other query parameters are defined");
            if (byKey && (new[] { spec.StartAt, spec.EndAt, spec.EqualTo }).Any(b => b != null && b.Type != JTokenType.String))
                throw new Failure(400, "Key bounds must be strings when ordering by key");
            return spec;
        }

        // An open event stream: its location, query and the value last sent.
        class Subscriber
        {
            public HttpListenerResponse Response;
            public string Path;
            public QuerySpec Spec;
            public JToken Last;

            public void Close() { try { Response.Close(); } catch (Exception) { } }
        }

        void Subscribe(HttpListenerResponse res, string path, QuerySpec spec)
        {
            res.StatusCode = 200;
            res.ContentType = "text/event-stream";
            res.SendChunked = true;
            var stream = new Subscriber { Response = res, Path = string.Join("/", DatabaseStore.Split(path)), Spec = spec };
            lock (streams)
                streams.Add(stream);
            lock (stream)
            {
                stream.Last = store.Query(path, spec);
                Send(stream, "put", Sent(stream.Last));
            }
        }

        /// <summary>A write at path: each stream at, above or below it gets the change of its query's
        /// result, a patch of the changed children when both old and new values are objects, else a put.</summary>
        void OnChanged(string path)
        {
            Subscriber[] all;
            lock (streams)
                all = streams.ToArray();
            foreach (var stream in all)
            {
                if (!(Under(path, stream.Path) || Under(stream.Path, path)))
                    continue;
                lock (stream)
                {
                    var current = store.Query(stream.Path, stream.Spec);
                    if (JToken.DeepEquals(current, stream.Last))
                        continue;
                    var before = stream.Last as JObject;
                    var after = current as JObject;
                    stream.Last = current;
                    if (before == null || after == null)
                    {
                        Send(stream, "put", Sent(current));
                        continue;
                    }
                    var patch = new JObject();
                    foreach (var name in before.Properties().Select(p => p.Name).Union(after.Properties().Select(p => p.Name)))
                        if (!JToken.DeepEquals(before[name], after[name]))
                            patch[name] = Sent(after[name]);
                    Send(stream, "patch", patch);
                }
            }
        }

        static bool Under(string path, string location)
        {
            return location == "" || path == location || path.StartsWith(location + "/");
        }

        static JToken Sent(JToken value)
        {
            return value == null ? JValue.CreateNull() : DatabaseStore.Parse(DatabaseStore.ToJson(value));
        }

        void Send(Subscriber stream, string name, JToken data)
        {
            // Every event has path "/", so its data is the stream's whole query result (put) or
            // that result's changed top-level children (patch), where Firebase sends the path of
            // the changed location under the stream. No keep-alive events are sent between
            // changes, unlike Firebase's streaming API.
            string json = new JObject { { "path", "/" }, { "data", data } }.ToString(Formatting.None);
            var bytes = Encoding.UTF8.GetBytes("event: " + name + "\ndata: " + json + "\n\n");
            try
            {
                stream.Response.OutputStream.Write(bytes, 0, bytes.Length);
                stream.Response.OutputStream.Flush();
            }
            catch (Exception)
            {
                // The client went away.
                lock (streams)
                    streams.Remove(stream);
                stream.Close();
            }
        }
    }
}
