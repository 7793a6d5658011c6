// The app's settings: a read-only view over Resources/config.json (or the file named by APP_CONFIG).
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Jalvavel
{
    public class Config
    {
        private readonly JObject node;

        private Config(JObject node) { this.node = node ?? new JObject(); }

        /// <summary>
        /// Read afresh on each access (the file is small), so a changed APP_CONFIG takes effect at once.
        /// </summary>
        public static Config Root
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("APP_CONFIG");
                string text = string.IsNullOrEmpty(path) ? Resources.Load<TextAsset>("config").text : File.ReadAllText(path);
                return new Config(JObject.Parse(text));
            }
        }

        /// <summary>An empty node when there is no such child object.</summary>
        public Config Child(string name) { return new Config(node[name] as JObject); }

        public Config Child(string name, string subName) { return Child(name).Child(subName); }

        public Config PlatformChild
        {
            get
            {
                string platform = Application.platform.ToString();
                return Has(platform) ? Child(platform) : this;
            }
        }

        public bool Has(string key) { return node[key] != null; }

        public string Str(string key, string defaultValue)
        {
            return (string)(node[key] as JValue) ?? defaultValue;
        }
    }
}
