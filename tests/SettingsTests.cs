/*
 * Drives the Settings and TuneUp screens through the engine host and checks both the UI state and
 * the values the settings write. On and Label read a toggle's value and a label's text by object
 * name. Flash clicks a button and samples the Flash widget's colour once per frame as a letter, so
 * a colour sequence compares as a short string. One test restarts the host and rebuilds its scenes
 * to check that the choices are kept in PlayerPrefs.
 */
using System.Text;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The Settings screen (kept in PlayerPrefs) and TuneUp's colour codes.</summary>
    public class SettingsTests : EngineTest
    {
        /// <summary>
        /// Find returns the object by name; the toggle's value is its on state.
        /// </summary>
        static bool On(string toggle) { return Find(toggle).GetComponent<UIToggle>().value; }

        static string Label(string name) { return Find(name).GetComponent<UILabel>().text; }

        /// <summary>Presses the button, then notes the flash's colour letter on each of the next frames.</summary>
        static string Flash(string button, int frames)
        {
            Assert.True(EngineHost.Click(Find(button)));
            var letters = new StringBuilder();
            for (int i = 0; i < frames; i++)
            {
                EngineHost.RunFrame();
                GameObject flash = Find("Flash");
                Color c = flash != null ? flash.GetComponent<UIWidget>().color : Color.black;
                // Each channel above 0.5 counts as on: red adds 1, green 2 and blue 4, and the sum
                // indexes the letter string, so (0, 1, 1) gives 6, the letter C. A frame with no
                // Flash object records '-'.
                letters.Append(flash == null ? '-' : "KRGYBMCW"[(c.r > 0.5f ? 1 : 0) + (c.g > 0.5f ? 2 : 0) + (c.b > 0.5f ? 4 : 0)]);
            }
            return letters.ToString();
        }

        [Fact]
        public void SettingsStartOnAndAreKeptAcrossARestart()
        {
            Load("Home");
            Click("Setting");
            Assert.True(On("SoundToggle") && On("MusicToggle") && On("KeepAwakeToggle"));
            // The defaults are timeout 40, score 5 and a random blank tile.
            Assert.True(On("Timeout40") && On("Score5") && On("BlankTileRandom"));
            Assert.False(On("TimeoutNone") || On("Timeout20") || On("Score3") || On("BlankTileChoice"));

            // Each click turns a toggle off or picks another option in a group, moving every
            // default off.
            foreach (string toggle in new[] { "SoundToggle", "MusicToggle", "KeepAwakeToggle", "TimeoutNone", "Score3", "BlankTileChoice" })
                Click(toggle);
            // A switched-off toggle's label gets the [708189] prefix; once keep-awake is on again
            // after the restart, it shows [739325].
            Assert.Equal("[708189]SOUND FX", Label("SoundFxLabel"));
            Assert.Equal("[708189]MUSIC", Label("MusicLabel"));
            Assert.Equal("[708189]KEEP TABLET AWAKE", Label("KeepAwakeLabel"));
            Assert.False(GeneralSettings.ButtonSoundEnabled || GeneralSettings.ButtonMusicEnabled || GeneralSettings.KeepGameScreenAwake);
            // With keep-awake off, the screen follows the system sleep setting; turning it on
            // later sets NeverSleep.
            Assert.Equal(SleepTimeout.SystemSetting, Screen.sleepTimeout);
            // TimeoutNone is stored as -1, Score3 as 3 and BlankTileChoice as 1.
            Assert.Equal(-1, PlayerPrefs.GetInt("OzoPath_timeout"));
            Assert.Equal(3, PlayerPrefs.GetInt("OzoPath_score"));
            Assert.Equal(1, PlayerPrefs.GetInt("OzoPath_blankTile"));

            // A fresh start over the same data folder shows what was chosen.
            EngineHost.Reset();
            // Reset clears the host, so the scene builder must be set again before a scene can
            // load; PlayerPrefs keep the choices across it.
            EngineHost.SceneBuilder = Scenes.Build;
            Load("Home");
            Click("Setting");
            Assert.False(On("SoundToggle") || On("MusicToggle") || On("KeepAwakeToggle"));
            Assert.True(On("TimeoutNone") && On("Score3") && On("BlankTileChoice"));
            Assert.False(On("Timeout40") || On("Score5") || On("BlankTileRandom"));

            Click("KeepAwakeToggle");
            Click("Timeout20");
            Assert.Equal("[739325]KEEP TABLET AWAKE", Label("KeepAwakeLabel"));
            Assert.Equal(SleepTimeout.NeverSleep, Screen.sleepTimeout);
            // Picking Timeout20 stores 20 and turns TimeoutNone off.
            Assert.Equal(20, PlayerPrefs.GetInt("OzoPath_timeout"));
            Assert.False(On("TimeoutNone"));
        }

        [Fact]
        public void TheSoundToggleSilencesRegisteredButtonSounds()
        {
            Load("Home");
            Click("Setting");
            Click("SoundToggle");
            Load("LuckGame");
            // LuckGame has one registered button sound under the controller, held inactive while
            // sound is off.
            Transform sounds = Object.FindObjectOfType<SoundSettingsController>().transform;
            Assert.Equal(1, sounds.childCount);
            Assert.False(sounds.GetChild(0).gameObject.activeSelf);

            // Turning sound back on through GeneralSettings takes effect on the next frame,
            // without a reload.
            GeneralSettings.ButtonSoundEnabled = true;
            EngineHost.RunFrame();
            Assert.True(sounds.GetChild(0).gameObject.activeSelf);
        }

        [Fact]
        public void TuneUpFlashesTheSectionsColourCode()
        {
            Load("Home");
            Click("Setting");
            Click("TuneUpButton");
            Click("ColorButton");
            // The colour section shows its text but no flash until FlashStart is pressed.
            Assert.NotNull(Find("ColorText"));
            Assert.Null(Find("Flash"));
            // Sixteen frames show the eight-letter sequence CCRGCBCR twice.
            Assert.Equal("CCRGCBCRCCRGCBCR", Flash("FlashStart", 16));
        }

        [Fact]
        public void TuneUpSectionsResetTheFlashAndInnerChoicesSetTheirOwn()
        {
            Load("Home");
            // TuneUp is also reached straight from Home, not only through Setting.
            Click("TuneUp");
            Click("ColorButton");
            Flash("FlashStart", 3);

            // A section with no code of its own hides the flash and flashes white.
            Click("SpeedButton");
            Assert.Null(Find("Flash"));
            Assert.Null(Find("ColorText"));
            // The chosen section's button is disabled and the one chosen before returns to normal.
            Assert.Equal(UIButtonColor.State.Normal, Find("ColorButton").GetComponent<UIButton>().state);
            Assert.Equal(UIButtonColor.State.Disabled, Find("SpeedButton").GetComponent<UIButton>().state);
            Assert.Equal("WWW", Flash("FlashStart", 3));

            // Inner choices restart the flash with their code and keep the section open.
            Assert.Equal("CCRRCKCRGCBMRCC", Flash("slow", 15));
            Assert.Equal("CCRRYKYRGCBMRCC", Flash("fast", 15));
            Assert.NotNull(Find("SpeedText"));
            Assert.Equal(UIButtonColor.State.Normal, Find("slow").GetComponent<UIButton>().state);
            // The last choice is disabled, and the other stays enabled so it can be picked again.
            Assert.Equal(UIButtonColor.State.Disabled, Find("fast").GetComponent<UIButton>().state);
            Assert.True(Find("slow").GetComponent<UIButton>().enabled);

            // Tuning the motors hides TuneUp's header until another section is chosen.
            Click("TuneMotorsButton");
            Assert.Null(Find("TuneUpHeader"));
            Assert.Equal("RCMYMCR", Flash("FlashStart", 7));
            Click("ResetButton");
            // ResetButton brings the header back and flashes a sequence of its own.
            Assert.NotNull(Find("TuneUpHeader"));
            Assert.Equal("CCRGCBMKCYR", Flash("FlashStart", 11));
        }
    }
}
