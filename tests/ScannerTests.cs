/*
 * Drives the scanner example scene and the Scanner singleton, with each scan result set in advance
 * through EasyCodeScanner.NextCode. The constructor clears that value and the SCANNER_CODE
 * environment variable so no code from an earlier test is used. TextArea reads the example's
 * private static text by reflection. LaunchExample presses the launch button, runs one frame, and
 * returns that text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ScannerTests : EngineTest
    {
        public ScannerTests()
        {
            Environment.SetEnvironmentVariable("SCANNER_CODE", null);
            EasyCodeScanner.NextCode = null;
        }

        /// <summary>The example's text area (its dataStr), as the host shows it.</summary>
        static string TextArea
        {
            // dataStr is static, so its value outlives the scene unless the example resets it; the
            // second test checks that it starts empty again.
            get { return (string)typeof(EasyCodeScannerExample).GetField("dataStr", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        static string LaunchExample(string code)
        {
            EasyCodeScanner.NextCode = code;
            EngineHost.PressGUIButton("Launch scanner");
            EngineHost.RunFrame();
            return TextArea;
        }

        [Fact]
        public void ExampleShowsTheScannedCode()
        {
            Load("ScannerExample");
            Assert.Equal("", TextArea);
            Assert.Equal("4D2A-0001-BEEF-0042", LaunchExample("4D2A-0001-BEEF-0042"));
            // A closed scan leaves the text as it was.
            Assert.Equal("4D2A-0001-BEEF-0042", LaunchExample(null));
        }

        [Fact]
        public void ExampleLetsGoOfTheScannerWhenItsSceneEndsAndStartsEmptyAgain()
        {
            Load("ScannerExample");
            LaunchExample("first");
            Load("Home");
            EasyCodeScanner.NextCode = "second";
            // With the example's scene gone, this scan must not reach the example's handler, so
            // the text stays "first".
            Scanner.Instance.Scan(data => { });
            Assert.Equal("first", TextArea);

            Load("ScannerExample");
            // Loading the example again must start with empty text.
            Assert.Equal("", TextArea);
            // Escape in the example scene must ask the host to quit.
            EngineHost.PressKey(KeyCode.Escape);
            EngineHost.RunFrame();
            Assert.True(EngineHost.QuitRequested);
        }

        [Fact]
        public void ScanCallsBackOnceWithTheCodeOrWithNullWhenClosed()
        {
            Load("Home");
            var results = new List<string>();
            EasyCodeScanner.NextCode = "ABCD0123456789EF";
            Scanner.Instance.Scan(data => results.Add(data));
            // The first scan used up NextCode, so this one gets null: "closed:" + null is
            // "closed:".
            Scanner.Instance.Scan(data => results.Add("closed:" + data));
            Assert.Equal(new[] { "ABCD0123456789EF", "closed:" }, results);
        }
    }
}
