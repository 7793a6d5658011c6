// Stand-in for the Firebase Realtime Database service (used by the Firebase SDK stand-in and by the REST
// server stand-in): one JSON tree per database URL, with the service's write rules, queries, change
// notification and persistence. Usable on its own (this file needs only Newtonsoft.Json).
//   DatabaseStore.For(url)  the store of a URL (trailing slash ignored); loaded on first use from
//                           $FIREBASE_STUB_DIR/<host>.json, else from Firebase/seed.json beside the program
//   Get / Query / Set / Update / Transaction, event Changed(path), Users (auth records, saved with the tree),
//   UserByEmail / AddUser / AddPasswordUser / PasswordMatches / NewUid (for the sign-in stand-ins), Save
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    /// <summary>What a query asks for. OrderBy: null (by key), "$key", "$value" or a child path.
    /// Bounds are JSON values (null = none); for key order they are strings.</summary>
    public class QuerySpec
    {
        public string OrderBy;
        public JToken StartAt, EndAt, EqualTo;
        public int? LimitFirst, LimitLast;

        public QuerySpec Clone() { return (QuerySpec)MemberwiseClone(); }
    }

    public class DatabaseStore
    {
        static readonly Dictionary<string, DatabaseStore> stores = new Dictionary<string, DatabaseStore>();
        JToken root;

        DatabaseStore(string url) { Url = url; }

        /// <summary>The database URL without a trailing slash ("" for an app without one: memory only).</summary>
        public string Url { get; private set; }
        /// <summary>Auth records of the apps using this database: uid -> {email, password, anonymous}.</summary>
        public JObject Users { get; private set; }
        /// <summary>Lock that every operation takes; hold it to read and write as one step.</summary>
        public readonly object Sync = new object();
        /// <summary>Raised after each write (synchronously, on the writer's thread) with the written path
        /// ("" = root; for Update, the path updated under).</summary>
        public event Action<string> Changed;

        public static DatabaseStore For(string url)
        {
            url = (url ?? "").Trim().TrimEnd('/');
            lock (stores)
            {
                DatabaseStore store;
                if (!stores.TryGetValue(url, out store))
                {
                    stores[url] = store = new DatabaseStore(url);
                    store.Load();
                }
                return store;
            }
        }

        string FilePath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("FIREBASE_STUB_DIR");
                if (string.IsNullOrEmpty(dir) || Url == "")
                    return null;
                return Path.Combine(dir, Regex.Replace(Regex.Replace(Url, "^[a-z]+://", ""), "[^A-Za-z0-9.-]", "_") + ".json");
            }
        }

        void Load()
        {
            var file = FilePath;
            if (file != null && File.Exists(file))
            {
                var saved = (JObject)Parse(File.ReadAllText(file));
                root = Normalize(saved["data"], 0);
                Users = saved["users"] as JObject ?? new JObject();
                return;
            }
            Users = new JObject();
            var seedFile = Path.Combine(AppContext.BaseDirectory, "Firebase", "seed.json");
            if (Url != "" && File.Exists(seedFile))
                foreach (var p in ((JObject)Parse(File.ReadAllText(seedFile))).Properties())
                    if (p.Name.TrimEnd('/') == Url)
                        root = Normalize(p.Value, 0);
        }

        /// <summary>The user with this e-mail (any case), null when there is none.</summary>
        public JProperty UserByEmail(string email)
        {
            lock (Sync)
                return Users.Properties().FirstOrDefault(p => string.Equals((string)p.Value["email"], email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds (or replaces) a user record and saves.</summary>
        public JObject AddUser(string uid, JObject record)
        {
            lock (Sync)
            {
                Users[uid] = record;
                Save();
            }
            return record;
        }

        /// <summary>Adds a user who signs in with e-mail and password; returns its uid and record.</summary>
        public JProperty AddPasswordUser(string email, string password)
        {
            string uid = NewUid();
            lock (Sync)
            {
                AddUser(uid, new JObject { { "email", email }, { "password", HashPassword(password) }, { "anonymous", false } });
                return Users.Property(uid);
            }
        }

        public static bool PasswordMatches(JProperty user, string password)
        {
            return (string)user.Value["password"] == HashPassword(password);
        }

        // How a password is kept in a user record.
        static string HashPassword(string password)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
        }

        public static string NewUid()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, 28).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }

        /// <summary>Writes the tree and the users to the store's file (nothing when FIREBASE_STUB_DIR is unset).</summary>
        public void Save()
        {
            var file = FilePath;
            if (file == null)
                return;
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var all = new JObject { { "data", root == null ? JValue.CreateNull() : root.DeepClone() }, { "users", Users.DeepClone() } };
                File.WriteAllText(file, all.ToString(Formatting.Indented));
            }
        }

        /// <summary>A copy of the value at path, null when there is none.</summary>
        public JToken Get(string path)
        {
            lock (Sync)
            {
                var node = Find(Split(path));
                return node == null ? null : node.DeepClone();
            }
        }

        /// <summary>The value at path; an object's children sorted and filtered as spec says (spec null:
        /// by key). Null when nothing is left.</summary>
        public JToken Query(string path, QuerySpec spec)
        {
            lock (Sync)
                return Apply(Find(Split(path)), spec ?? new QuerySpec());
        }

        /// <summary>Writes value at path: null deletes, {".sv":"timestamp"} becomes the server time,
        /// arrays become objects keyed by index, empty objects vanish.</summary>
        public void Set(string path, JToken value)
        {
            lock (Sync)
            {
                root = SetIn(root, Split(path), 0, Normalize(value, ServerTime()));
                Save();
            }
            Notify(path);
        }

        /// <summary>Sets each relative path ("a/b" allowed) under path, as one write.</summary>
        public void Update(string path, IDictionary<string, JToken> values)
        {
            lock (Sync)
            {
                long now = ServerTime();
                var parts = Split(path);
                foreach (var kv in values)
                    root = SetIn(root, parts.Concat(Split(kv.Key)).ToArray(), 0, Normalize(kv.Value, now));
                Save();
            }
            Notify(path);
        }

        /// <summary>Reads the value at path, hands it to update and writes what that returns, as one step
        /// (update throws to write nothing).</summary>
        public void Transaction(string path, Func<JToken, JToken> update)
        {
            lock (Sync)
            {
                var parts = Split(path);
                var found = Find(parts);
                root = SetIn(root, parts, 0, Normalize(update(found == null ? null : found.DeepClone()), ServerTime()));
                Save();
            }
            Notify(path);
        }

        void Notify(string path)
        {
            var changed = Changed;
            if (changed != null)
                changed(string.Join("/", Split(path)));
        }

        JToken Find(string[] parts)
        {
            JToken node = root;
            foreach (var part in parts)
            {
                var obj = node as JObject;
                node = obj == null ? null : obj[part];
            }
            return node;
        }

        static JToken SetIn(JToken node, string[] parts, int i, JToken value)
        {
            if (i == parts.Length)
                return value;
            var obj = node as JObject ?? new JObject();
            var existing = obj[parts[i]];
            var child = SetIn(existing, parts, i + 1, value);
            if (child == null)
                obj.Remove(parts[i]);
            else if (!ReferenceEquals(child, existing))
                obj[parts[i]] = child;
            return obj.Count == 0 ? null : obj;
        }

        static JToken Normalize(JToken value, long now)
        {
            if (value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Undefined)
                return null;
            if (value is JArray)
            {
                var arr = new JObject();
                for (int i = 0; i < ((JArray)value).Count; i++)
                    arr[i.ToString()] = value[i];
                value = arr;
            }
            if (value is JObject)
            {
                var obj = (JObject)value;
                var sv = obj[".sv"] as JValue;
                if (obj.Count == 1 && sv != null && sv.Value as string == "timestamp")
                    return new JValue(now);
                var result = new JObject();
                foreach (var p in obj.Properties())
                {
                    var child = Normalize(p.Value, now);
                    if (child != null)
                        result[p.Name] = child;
                }
                return result.Count == 0 ? null : result;
            }
            if (value.Type == JTokenType.Float)
            {
                double d = (double)value;
                return Math.Floor(d) == d && Math.Abs(d) < 9e15 ? new JValue((long)d) : new JValue(d);
            }
            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Boolean || value.Type == JTokenType.String)
                return ((JValue)value).DeepClone();
            return new JValue(value.ToString());
        }

        static JToken Apply(JToken data, QuerySpec q)
        {
            var obj = data as JObject;
            if (obj == null)
                return data == null ? null : data.DeepClone();
            bool byKey = q.OrderBy == null || q.OrderBy == "$key";
            Func<JProperty, JToken> sortValue = p => q.OrderBy == "$value" ? p.Value : FindIn(p.Value, q.OrderBy);
            Func<JProperty, JToken, int> toBound = (p, b) => byKey ? CompareKeys(p.Name, (string)b) : CompareValues(sortValue(p), b);
            var items = obj.Properties().ToList();
            items.Sort((a, b) =>
            {
                int c = byKey ? 0 : CompareValues(sortValue(a), sortValue(b));
                return c != 0 ? c : CompareKeys(a.Name, b.Name);
            });
            var start = q.EqualTo ?? q.StartAt;
            var end = q.EqualTo ?? q.EndAt;
            items = items.Where(p => (start == null || toBound(p, start) >= 0) && (end == null || toBound(p, end) <= 0)).ToList();
            if (q.LimitFirst.HasValue)
                items = items.Take(q.LimitFirst.Value).ToList();
            if (q.LimitLast.HasValue)
                items = items.Skip(Math.Max(0, items.Count - q.LimitLast.Value)).ToList();
            var result = new JObject();
            foreach (var p in items)
                result[p.Name] = p.Value.DeepClone();
            return result.Count == 0 ? null : result;
        }

        static JToken FindIn(JToken node, string path)
        {
            foreach (var part in Split(path))
                node = node is JObject ? node[part] : null;
            return node;
        }

        /// <summary>The database's key order: 32-bit integer keys first, numerically, then the rest as strings.</summary>
        static int CompareKeys(string a, string b)
        {
            int x, y;
            bool ax = int.TryParse(a, out x) && x.ToString() == a, bx = int.TryParse(b, out y) && y.ToString() == b;
            if (ax && bx)
                return x.CompareTo(y);
            if (ax != bx)
                return ax ? -1 : 1;
            return string.CompareOrdinal(a, b);
        }

        /// <summary>The database's value order: null, false, true, numbers, strings, objects.</summary>
        static int CompareValues(JToken a, JToken b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb)
                return ra.CompareTo(rb);
            if (ra == 3)
                return ((double)a).CompareTo((double)b);
            if (ra == 4)
                return string.CompareOrdinal((string)a, (string)b);
            return 0;
        }

        static int Rank(JToken v)
        {
            if (v == null || v.Type == JTokenType.Null)
                return 0;
            switch (v.Type)
            {
                case JTokenType.Boolean: return (bool)v ? 2 : 1;
                case JTokenType.Integer:
                case JTokenType.Float: return 3;
                case JTokenType.String: return 4;
                default: return 5;
            }
        }

        public static string[] Split(string path)
        {
            return (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static long ServerTime() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>JSON text to a token (strings stay strings; no date parsing). Null text gives null.</summary>
        public static JToken Parse(string json)
        {
            if (json == null)
                return null;
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(reader);
        }

        /// <summary>A value as the service sends it: objects whose keys are mostly 0..n become arrays.
        /// Null for no value.</summary>
        public static string ToJson(JToken value)
        {
            return value == null ? null : AsSent(value).ToString(Formatting.None);
        }

        static JToken AsSent(JToken value)
        {
            var obj = value as JObject;
            if (obj == null)
                return value;
            int n, max = -1;
            bool array = obj.Count > 0 && obj.Properties().All(p => int.TryParse(p.Name, out n) && n >= 0 && n.ToString() == p.Name && (max = Math.Max(max, n)) >= 0);
            if (array && max < 2 * obj.Count)
            {
                var arr = new JArray();
                for (int i = 0; i <= max; i++)
                    arr.Add(obj[i.ToString()] == null ? JValue.CreateNull() : AsSent(obj[i.ToString()]));
                return arr;
            }
            var result = new JObject();
            foreach (var p in obj.Properties())
                result[p.Name] = AsSent(p.Value);
            return result;
        }

        const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        static readonly Random random = new Random();
        static long lastPushTime;
        static readonly int[] lastRandom = new int[12];

        /// <summary>A new key: 8 characters of the time in ms, then 12 random ones (counted up within the
        /// same ms), so keys are unique and sort in the order they were made.</summary>
        public static string PushKey()
        {
            lock (lastRandom)
            {
                long now = ServerTime();
                if (now == lastPushTime)
                {
                    int i = 11;
                    for (; i >= 0 && lastRandom[i] == 63; i--)
                        lastRandom[i] = 0;
                    if (i >= 0)
                        lastRandom[i]++;
                }
                else
                {
                    lastPushTime = now;
                    for (int i = 0; i < 12; i++)
                        lastRandom[i] = random.Next(64);
                }
                var sb = new StringBuilder();
                for (int i = 7; i >= 0; i--)
                    sb.Append(PushChars[(int)((now >> (6 * i)) & 63)]);
                foreach (var r in lastRandom)
                    sb.Append(PushChars[r]);
                return sb.ToString();
            }
        }
    }
}
