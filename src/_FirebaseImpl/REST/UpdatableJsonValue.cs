// A parsed JSON value (objects are Dictionary<string, object>) that is edited at slash paths.
using System;
using System.Collections.Generic;
using EvFirebase.MiniJSON;

namespace _FirebaseImpl.REST
{
    public class UpdatableJsonValue
    {
        /// <summary>An object made only to hold a path; ChildJsonValues looks through it to the values set.</summary>
        private class Node : Dictionary<string, object> { }

        /// <summary>Null when there is no data.</summary>
        public object Value { get; set; }

        public bool IsObject { get { return Value is IDictionary<string, object>; } }

        /// <summary>Sets the value at path (null is kept as a value), making the objects on the way.</summary>
        public void UpdateWithValue(string path, object value)
        {
            string[] keys = Split(path);
            if (keys.Length == 0)
            {
                Value = value;
                return;
            }
            if (!IsObject)
                Value = new Node();
            var dict = (IDictionary<string, object>)Value;
            for (int i = 0; i < keys.Length - 1; i++)
            {
                object next;
                if (!dict.TryGetValue(keys[i], out next) || !(next is IDictionary<string, object>))
                    dict[keys[i]] = next = new Node();
                dict = (IDictionary<string, object>)next;
            }
            dict[keys[keys.Length - 1]] = value;
        }

        public void UpdateWithJson(string path, string json)
        {
            UpdateWithValue(path, Json.Deserialize(json));
        }

        /// <summary>Removes the value at path; objects left empty vanish, as in the database.</summary>
        public void Remove(string path)
        {
            string[] keys = Split(path);
            var dict = Value as IDictionary<string, object>;
            if (keys.Length == 0)
                Value = null;
            else if (dict != null && RemoveIn(dict, keys, 0) && dict.Count == 0)
                Value = null;
        }

        /// <summary>
        /// Each value set, by its full path ("a/b": JSON), as a multi-path update takes them; null when
        /// nothing is held.
        /// </summary>
        public IDictionary<string, string> ChildJsonValues
        {
            get
            {
                var result = new Dictionary<string, string>();
                var dict = Value as IDictionary<string, object>;
                if (dict != null)
                    foreach (var kv in dict)
                        Collect(kv.Key, kv.Value, result);
                return result.Count == 0 ? null : result;
            }
        }

        private static void Collect(string path, object value, IDictionary<string, string> result)
        {
            var node = value as Node;
            if (node == null)
                result[path] = Json.Serialize(value);
            else
                foreach (var kv in node)
                    Collect(path + "/" + kv.Key, kv.Value, result);
        }

        // True when something was removed.
        private static bool RemoveIn(IDictionary<string, object> dict, string[] keys, int i)
        {
            if (i == keys.Length - 1)
                return dict.Remove(keys[i]);
            object child;
            var sub = dict.TryGetValue(keys[i], out child) ? child as IDictionary<string, object> : null;
            if (sub == null || !RemoveIn(sub, keys, i + 1))
                return false;
            if (sub.Count == 0)
                dict.Remove(keys[i]);
            return true;
        }

        private static string[] Split(string path)
        {
            return (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
