// A slash-separated database location, e.g. "users/abc/name" (the root is the empty path).
using System;
using System.Collections.Generic;
using System.Linq;

namespace _FirebaseImpl
{
    public class DatabasePath
    {
        private readonly string[] keys;

        public DatabasePath(string path)
        {
            keys = (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static DatabasePath For(string path)
        {
            return new DatabasePath(path);
        }

        /// <summary>The keys leading to Key (every key but the last).</summary>
        public IEnumerable<string> Parts { get { return keys.Take(keys.Length - 1); } }

        /// <summary>The last key; null at the root.</summary>
        public string Key { get { return keys.Length == 0 ? null : keys[keys.Length - 1]; } }

        public DatabasePath Parent
        {
            get { return keys.Length == 0 ? null : new DatabasePath(string.Join("/", Parts)); }
        }

        public DatabasePath Child(string path)
        {
            return new DatabasePath(ToString() + "/" + path);
        }

        public bool IsConnectedInfo { get { return ToString() == ".info/connected"; } }

        public string RestUrl(string baseUrl)
        {
            return baseUrl.TrimEnd('/') + "/" + ToString() + ".json";
        }

        public override string ToString()
        {
            return string.Join("/", keys);
        }
    }
}
