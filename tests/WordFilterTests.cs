using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>WordFilter against the CleanSpeak stand-in server (word list: darn, heck, drat).</summary>
    public class WordFilterTests : EngineTest
    {
        /// <summary>Points cleanspeak.url at url through a config copy, runs test with a new WordFilter, restores APP_CONFIG.</summary>
        static void WithFilter(string url, Action<WordFilter> test)
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "config.json")));
            config["cleanspeak"]["url"] = url;
            string file = Path.Combine(Path.GetTempPath(), Unique("config-") + ".json");
            File.WriteAllText(file, config.ToString());
            Environment.SetEnvironmentVariable("APP_CONFIG", file);
            try
            {
                new GameObject("WordFilter", typeof(WordFilter));
                test(WordFilter.Inst);
            }
            finally
            {
                Environment.SetEnvironmentVariable("APP_CONFIG", null);
                File.Delete(file);
            }
        }

        static Tuple<WordFilter.Results, string> Filter(WordFilter filter, string text)
        {
            Tuple<WordFilter.Results, string> result = null;
            filter.Filter(text, (r, s) => result = Tuple.Create(r, s));
            Assert.True(EngineHost.RunUntil(() => result != null, 5000));
            return result;
        }

        [Fact]
        public void PassesCleanTextAndFiltersListedWords()
        {
            using (var server = StandInServer.Start(0))
                WithFilter(server.Url, filter =>
                {
                    Assert.Equal(Tuple.Create(WordFilter.Results.Passed, "What a nice day"), Filter(filter, "What a nice day"));
                    Assert.Equal(Tuple.Create(WordFilter.Results.Filtered, "**** it, what the ****!"), Filter(filter, "Darn it, what the HECK!"));
                });
        }

        [Fact]
        public void ReportsAnErrorWhenTheServerIsDown()
        {
            string url;
            using (var server = StandInServer.Start(0))
                url = server.Url;
            WithFilter(url, filter => Assert.Equal(WordFilter.Results.Error, Filter(filter, "hello").Item1));
        }
    }
}
