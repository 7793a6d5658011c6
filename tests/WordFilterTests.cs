/*
 * Tests WordFilter end to end against a local server started on port 0. WithFilter writes that
 * server's url into the config and creates the filter, and Filter makes the callback-based
 * filtering blocking by pumping the engine until the result arrives. One test checks clean and
 * masked text; the other uses a server that has already been shut down.
 */
using System;
using Servers;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>WordFilter against the CleanSpeak stand-in server (word list: darn, heck, drat).</summary>
    public class WordFilterTests : EngineTest
    {
        /// <summary>Points cleanspeak.url at url through a config copy and runs test with a new WordFilter.</summary>
        static void WithFilter(string url, Action<WordFilter> test)
        {
            WithConfig(config => config["cleanspeak"]["url"] = url, () =>
            {
                new GameObject("WordFilter", typeof(WordFilter));
                test(WordFilter.Inst);
            });
        }

        static Tuple<WordFilter.Results, string> Filter(WordFilter filter, string text)
        {
            Tuple<WordFilter.Results, string> result = null;
            filter.Filter(text, (r, s) => result = Tuple.Create(r, s));
            // Fails the test if the callback has not fired within the 5000 limit passed to
            // RunUntil.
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
                    // Matching ignores case, and each listed word becomes stars of its own length,
                    // so "Darn" and "HECK" each become four stars.
                    Assert.Equal(Tuple.Create(WordFilter.Results.Filtered, "**** it, what the ****!"), Filter(filter, "Darn it, what the HECK!"));
                });
        }

        [Fact]
        public void ReportsAnErrorWhenTheServerIsDown()
        {
            string url;
            // Disposing the server before filtering leaves the url pointing at nothing, so the
            // request fails.
            using (var server = StandInServer.Start(0))
                url = server.Url;
            WithFilter(url, filter => Assert.Equal(WordFilter.Results.Error, Filter(filter, "hello").Item1));
        }
    }
}
