using System;
using System.IO;
using System.Threading;
using Jalvavel.Ozobase;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from an empty engine with a data folder of its own; the Firebase stand-in keeps
    /// its stores in memory for the whole run, so tests use names of their own. Scenes are the example
    /// host's, built as the program builds them.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        // Frames sleep on a pool thread while the Firebase callbacks wait for one: keep enough pool threads.
        static EngineTest() { ThreadPool.SetMinThreads(8, 8); }

        protected EngineTest()
        {
            Environment.SetEnvironmentVariable("UNITY_DATA_DIR", Path.Combine(Path.GetTempPath(), "app-tests", Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
            EngineHost.SceneBuilder = Scenes.Build;
        }

        public virtual void Dispose()
        {
            // The Firebase stand-in is never reset: a user left signed in would stay so for the next test.
            OzobaseManager manager = OzobaseManager.Inst;
            if (manager != null && manager.Account.UserIsSignedIn)
            {
                manager.Account.SignOut();
                EngineHost.RunUntil(() => !manager.Account.UserIsSignedIn);
            }
            EngineHost.Reset();
        }

        protected static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Runs test with APP_CONFIG naming a copy of config.json that change has edited, then restores APP_CONFIG.</summary>
        protected static void WithConfig(Action<JObject> change, Action test)
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "config.json")));
            change(config);
            string file = Path.Combine(Path.GetTempPath(), Unique("config-") + ".json");
            File.WriteAllText(file, config.ToString());
            Environment.SetEnvironmentVariable("APP_CONFIG", file);
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("APP_CONFIG", null);
                File.Delete(file);
            }
        }

        /// <summary>Runs call and frames until it reports, and returns what it reported.</summary>
        protected static T Await<T>(Action<Action<T>> call)
        {
            bool done = false;
            T result = default(T);
            call(r => { result = r; done = true; });
            Assert.True(EngineHost.RunUntil(() => done, 3000), "no result");
            return result;
        }

        /// <summary>Loads one of the host's scenes and lets it start.</summary>
        protected static void Load(string scene)
        {
            SceneManager.LoadScene(scene);
            Settle();
        }

        /// <summary>Runs frames until no coroutine has been pending for a while (or a frame cap).</summary>
        protected static void Settle()
        {
            int idle = 0;
            EngineHost.RunUntil(() => (idle = EngineHost.PendingCoroutines == 0 ? idle + 1 : 0) >= 20, 2000);
        }

        /// <summary>The first active object of that name in the host's scene, depth first.</summary>
        protected static GameObject Find(string name)
        {
            foreach (GameObject root in Scenes.Roots)
            {
                Transform found = root != null && root.activeInHierarchy ? Find(root.transform, name) : null;
                if (found != null) return found.gameObject;
            }
            return null;
        }

        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                Transform found = child.gameObject.activeInHierarchy ? Find(child, name) : null;
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Clicks the active object of that name as the UI toolkit does, then settles.</summary>
        protected static void Click(string name)
        {
            GameObject go = Find(name);
            Assert.True(go != null, "nothing active is named " + name);
            Assert.True(EngineHost.Click(go), name + " takes no click");
            Settle();
        }
    }
}
