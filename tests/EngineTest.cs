using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from an empty engine with a data folder of its own; the Firebase stand-in keeps
    /// its stores in memory for the whole run, so tests use names of their own.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            Environment.SetEnvironmentVariable("UNITY_DATA_DIR", Path.Combine(Path.GetTempPath(), "app-tests", Guid.NewGuid().ToString("N")));
            EngineHost.Reset();
        }

        public void Dispose()
        {
            EngineHost.Reset();
        }

        protected static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
