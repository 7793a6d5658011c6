// Stand-in for the Unity engine (UnityEngine): the device and its services: Debug (stderr), Application,
// SystemInfo, Screen, Time, Input, GUI, Handheld, PlayerPrefs. Fixed numbers stand for the device (the screen
// size comes from the SCREEN_SIZE environment variable); input comes from EngineHost; settings persist in the
// folder named by the UNITY_DATA_DIR environment variable.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor }

    public static class Application
    {
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("UNITY_DATA_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "engine-stand-in-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void OpenURL(string url) { EngineHost.Show("OpenURL", url); }

        public static void Quit()
        {
            PlayerPrefs.Save();
            Console.WriteLine("Application.Quit");
            EngineHost.QuitRequested = true;
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return "Stand-in Tablet"; } }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width { get { return Size()[0]; } }
        public static int height { get { return Size()[1]; } }

        // The SCREEN_SIZE setting, WIDTHxHEIGHT (e.g. 1920x1080); 1024x768 when unset or unreadable.
        static int[] Size()
        {
            string[] parts = (Environment.GetEnvironmentVariable("SCREEN_SIZE") ?? "").Split('x');
            int w, h;
            return parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) ? new[] { w, h } : new[] { 1024, 768 };
        }
        public static float dpi { get { return 132; } }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class Time
    {
        public static float time { get { return (float)EngineHost.time; } }
        public static float deltaTime { get { return EngineHost.FrameSeconds; } }
    }

    public enum KeyCode { None, Backspace, Tab, Return, Escape, Space }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        /// <summary>
        /// Only stored. Turning it off does not cut Input.touches down to one touch, as Unity does.
        /// </summary>
        public static bool multiTouchEnabled { get; set; }
        public static Vector3 mousePosition { get { return EngineHost.mousePosition; } }
        /// <summary>
        /// Only button 0 can be down here. Unity also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButton(int button) { return button == 0 && EngineHost.mouseDown; }
        public static Touch[] touches { get { return (Touch[])EngineHost.touches.Clone(); } }
        public static Touch GetTouch(int index) { return EngineHost.touches[index]; }
        public static bool GetKeyDown(KeyCode key) { return EngineHost.keysNow.Contains(key); }
    }

    public static class GUI
    {
        // True once for each EngineHost.PressGUIButton(text).
        public static bool Button(Rect position, string text) { return EngineHost.TakeGUIPress(text); }
        // Nothing types into it here: the text comes back as it was.
        public static string TextArea(Rect position, string text) { return text; }
    }

    public enum FullScreenMovieControlMode { Full, Minimal, CancelOnInput, Hidden }

    public static class Handheld
    {
        public static bool PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode)
        {
            // The background colour and control mode are ignored, and no movie plays.
            EngineHost.Show("PlayFullScreenMovie", path);
            return true;
        }
    }

    // Ints and strings kept apart (as the engine does), in PlayerPrefs.json under Application.persistentDataPath.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                var path = FilePath;
                if (values == null || loadedFrom != path)
                {
                    loadedFrom = path;
                    values = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        internal static void Unload() { values = null; }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { Values.Remove(key); Save(); }
        public static int GetInt(string key, int defaultValue = 0)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is long ? (int)(long)v : defaultValue;
        }
        public static void SetInt(string key, int value) { Values[key] = (long)value; Save(); }
        public static string GetString(string key, string defaultValue = "")
        {
            object v;
            return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
        }
        public static void SetString(string key, string value) { Values[key] = value ?? ""; Save(); }

        // Written through on every change as well, so nothing is lost when the host stops.
        public static void Save()
        {
            if (values != null) File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }
}
