using UnityEngine;

/// <summary>
/// App-wide switches kept in PlayerPrefs (1 on, 0 off); each is on until turned off.
/// </summary>
public static class GeneralSettings
{
    static GeneralSettings()
    {
        ApplyKeepAwake(KeepGameScreenAwake);
    }

    public static bool ButtonSoundEnabled
    {
        get { return Get("ButtonSoundEnabled"); }
        set { Set("ButtonSoundEnabled", value); }
    }

    public static bool ButtonMusicEnabled
    {
        get { return Get("ButtonMusicEnabled"); }
        set { Set("ButtonMusicEnabled", value); }
    }

    /// <summary>Also sets the screen's sleep timeout: never sleep while on, the system's setting while off.</summary>
    public static bool KeepGameScreenAwake
    {
        get { return Get("KeepGameScreenAwake"); }
        set
        {
            Set("KeepGameScreenAwake", value);
            ApplyKeepAwake(value);
        }
    }

    private static void ApplyKeepAwake(bool awake)
    {
        Screen.sleepTimeout = awake ? SleepTimeout.NeverSleep : SleepTimeout.SystemSetting;
    }

    private static bool Get(string key)
    {
        return PlayerPrefs.GetInt(key, 1) != 0;
    }

    private static void Set(string key, bool value)
    {
        PlayerPrefs.SetInt(key, value ? 1 : 0);
        PlayerPrefs.Save();
    }
}
