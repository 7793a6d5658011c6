/*
 * Settings panel that shows general options (sound effects, music and keeping the screen awake)
 * and three game options stored in PlayerPrefs on toggles, and writes changes back. Awake seeds
 * missing preferences with defaults and sets every toggle from the stored values. Each toggle
 * handler stores its value immediately, saving PlayerPrefs on each change. OnEnable hides the
 * header's settings button if one exists.
 */
using UnityEngine;
using Draw;

public class SettingsMenu : MonoBehaviour
{
	[SerializeField]
	private UILabel soundFx;
	[SerializeField]
	private UILabel keepAwake;
	[SerializeField]
	private UILabel music;
	
	[SerializeField]
	private UIToggle soundToggle;
	[SerializeField]
	private UIToggle kaToggle;
    [SerializeField]
    private UIToggle musicToggle;

    [SerializeField]
    private UIToggle pathTimeoutNone;
    [SerializeField]
    private UIToggle pathTimeout40;
    [SerializeField]
    private UIToggle pathTimeout20;

    [SerializeField]
    private UIToggle pathMaxScore3;
    [SerializeField]
    private UIToggle pathMaxScore5;

    [SerializeField]
    private UIToggle pathBlankTileRandom;
    [SerializeField]
    private UIToggle pathBlankTileChoice;

    public void Awake()
    {
        // Initialize the default if the game has not been played in the past
        if(!PlayerPrefs.HasKey("OzoPath_timeout"))
        {
            // The defaults are a timeout of 40, a score of 5 and blank tile mode 0, which the
            // switches below show as random.
            PlayerPrefs.SetInt("OzoPath_timeout", 40);
            PlayerPrefs.Save();
        }
        if (!PlayerPrefs.HasKey("OzoPath_score"))
        {
            PlayerPrefs.SetInt("OzoPath_score", 5);
            PlayerPrefs.Save();
        }
        if (!PlayerPrefs.HasKey("OzoPath_blankTile"))
        {
            PlayerPrefs.SetInt("OzoPath_blankTile", 0);
            PlayerPrefs.Save();
        }

        soundToggle.value = GeneralSettings.ButtonSoundEnabled;
        musicToggle.value = GeneralSettings.ButtonMusicEnabled;
        kaToggle.value = GeneralSettings.KeepGameScreenAwake;
        // Each optional group is set up only when its first toggle is assigned; the other toggles
        // of that group are then used without a check.
        if (pathTimeoutNone)
        {
            // 20 and 40 select their own toggles; any other stored value, including the -1 written
            // by onTimerNil, selects the no-timeout toggle.
            switch(PlayerPrefs.GetInt("OzoPath_timeout"))
            {
                default:
                    Debug.Log("odd timeout is " + PlayerPrefs.GetInt("OzoPath_timeout"));
                    pathTimeoutNone.value = true;
                    break;
                case 20:
                    pathTimeout20.value = true;
                    break;
                case 40:
                    pathTimeout40.value = true;
                    break;
            }
        }
        if (pathMaxScore3)
        {
            // Only 3 selects the three toggle; every other value shows five.
            switch (PlayerPrefs.GetInt("OzoPath_score"))
            {
                default:
                    pathMaxScore5.value = true;
                    break;
                case 3:
                    pathMaxScore3.value = true;
                    break;
            }
        }
        if (pathBlankTileRandom)
        {
            // 1 selects choice; every other value shows random.
            switch (PlayerPrefs.GetInt("OzoPath_blankTile"))
            {
                default:
                    pathBlankTileRandom.value = true;
                    break;
                case 1:
                    pathBlankTileChoice.value = true;
                    break;
            }
        }
    }
	
	public void OnEnable() {
		//Check to see if there is a setting gear
		Draw.Header headerGear = UnityEngine.Object.FindObjectOfType<Draw.Header>();
		// FindObjectOfType returns the first active header it finds, or null when none exists.
		if (headerGear != null && headerGear.SettingButton != null) {
			headerGear.SettingButton.SetActive(false);
		}
	}
	
	public void OnDisable() {
	}
	
	public void onSoundFxToggle()
	{
		if(soundToggle.value)
		{
			// The label text carries an NGUI colour tag, and the on and off states use different
			// tags, so the label colour follows the toggle.
			soundFx.text = "[739325]SOUND FX";
			GeneralSettings.ButtonSoundEnabled = true;
		}
		else
		{
			soundFx.text = "[708189]SOUND FX";
			GeneralSettings.ButtonSoundEnabled = false;
		}
	}

    public void onMusicToggle()
    {
        if (musicToggle.value)
        {
            music.text = "[739325]MUSIC";
            GeneralSettings.ButtonMusicEnabled = true;
        }
        else
        {
            music.text = "[708189]MUSIC";
            GeneralSettings.ButtonMusicEnabled = false;
        }
    }

	public void onKeepAwakeToggle()
	{
		if(kaToggle.value)
		{
			keepAwake.text = "[739325]KEEP TABLET AWAKE";
			GeneralSettings.KeepGameScreenAwake = true;
		}
		else
		{
			keepAwake.text = "[708189]KEEP TABLET AWAKE";
			GeneralSettings.KeepGameScreenAwake = false;
		}
	}

    public void onTimer20()
    {
        // Writes only when this toggle is on, so a change notification for the toggle being
        // switched off stores nothing.
        if (pathTimeout20.value)
        {
            setTimer(20);
        }
    }

    public void onTimer40()
    {
        if (pathTimeout40.value)
        {
            setTimer(40);
        }
    }

    public void onTimerNil()
    {
        if (pathTimeoutNone.value)
        {
            Debug.Log("onTimerNil!!!");
            // onTimerNil stores -1, which Awake's default branch maps back to the no-timeout
            // toggle.
            setTimer(-1);
        }
    }

    private void setTimer(int value)
    {
        // Saved at once so the choice persists even if the app exits before PlayerPrefs would
        // otherwise be written.
        PlayerPrefs.SetInt("OzoPath_timeout", value);
        PlayerPrefs.Save();
    }

    public void onScore3()
    {
        if (pathMaxScore3.value)
        {
            setScore(3);
        }
    }

    public void onScore5()
    {
        if (pathMaxScore5.value)
        {
            setScore(5);
        }
    }

    private void setScore(int value)
    {
        PlayerPrefs.SetInt("OzoPath_score", value);
        PlayerPrefs.Save();
    }

    public void onBlankTileRandom()
    {
        if (pathBlankTileRandom.value)
        {
            setBlankTile(0);
        }
    }

    public void onBlankTileChoice()
    {
        if (pathBlankTileChoice.value)
        {
            setBlankTile(1);
        }
    }

    private void setBlankTile(int value)
    {
        PlayerPrefs.SetInt("OzoPath_blankTile", value);
        PlayerPrefs.Save();
    }
}
