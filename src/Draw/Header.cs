/*
 * Drives the menu header, game-selection and gameplay screens from button clicks. ButtonClicked
 * maps the clicked object's name to a panel switch, scene load, web view or gameplay call, then
 * refreshes the title label and which header buttons show. Panel switching and the inherited
 * nextPanel come from BaseSceneController, whose OnSceneStart and PopulatePanel hooks are
 * overridden here. The chosen player count and game type reach the LuckGame scene through
 * PlayerPrefs. Update and Skip drain a HeaderSkip object in the scene, feeding its queued names
 * through ButtonClicked one per frame as if each were clicked.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using Jalvavel.Ozobase;
using eltero;
using System;
using Luck;
using Home;
using System.Resources;

namespace Draw
{
public class Header : BaseSceneController {

    // Reference to the header panel
    public GameObject UIRoot;
    public GameObject ProfileButton;
    public GameObject SettingButton;
    public GameObject HomeButton;
    public GameObject BackButton;
    [SerializeField]
    GameObject TitleLabel;

    // Luck Gameplay Controls
    GamePlayController gameplayCtrl;
    [SerializeField]
    ScrollController scrollController;
    [SerializeField]
    GameObject startGameBtn;
    [SerializeField]
    GameObject stopGameBtn;
    [SerializeField]
    GameObject outcomePanel;
    [SerializeField]
    GameObject saveGamePanel;
    [SerializeField]
    GameObject loadGamePanel;
    /// <summary>
    /// Set after PanelGameSelectionHandler is first populated, so the two-player default is applied
    /// only once per Header.
    /// </summary>
    bool started = false;

    [SerializeField]
    AudioClip outcomeButtonSource;
    /// <summary>
    /// Stays null unless OnSceneStart finds a SoundSettingsController to register
    /// outcomeButtonSource with; the Player case checks for that.
    /// </summary>
    AudioSource outcomeButtonSound;

    /// <summary>
    /// Overwritten in OnSceneStart by the stored count when present and in HideFlower by the chosen
    /// button; GoButton writes it back to PlayerPrefs.
    /// </summary>
    int noOfPlayersSelected = 2; // default to 2 players
    /// <summary>
    /// True while a Skip chain runs, so Update does not start a second chain for the same
    /// HeaderSkip.
    /// </summary>
    bool skipping = false;

    /// <summary>
    /// A HeaderSkip in the scene starts one chain of Skip coroutines, which runs until its queue is
    /// empty.
    /// </summary>
    void Update()
    {
        HeaderSkip skip = skipping ? null : FindObjectOfType<HeaderSkip>();
        if (skip)
        {
            skipping = true;
            StartCoroutine(Skip());
        }
    }

    // Disabling stops the chain, so the next Update may start another.
    void OnDisable()
    {
        skipping = false;
    }

    IEnumerator Skip()
    {
        // Waiting one frame before each press spaces the queued presses one frame apart.
        yield return null;
        
        HeaderSkip skip = FindObjectOfType<HeaderSkip>();
        if (skip)
        {
            GameObject skipObject = skip.gameObject;
            
            if (skip.buttonsToPress.Count > 0)
            {
                // ButtonClicked dispatches on the object's name, so renaming the skip object to
                // the queued entry makes it act as that button; e.g. a queue of "Start" then
                // "FreeStyleGame" opens ModeMenu, then FreeStyle on the next frame.
                skipObject.name = skip.buttonsToPress[0];
                this.ButtonClicked(skipObject);
                skip.buttonsToPress.RemoveAt(0);
                
                // Each step starts a fresh coroutine instead of looping, and the entry is removed
                // only after its click, so the chain ends in the else branch once the list is
                // empty.
                StartCoroutine(Skip());
            }
            else
            {
                // The emptied HeaderSkip is destroyed so later Updates find none and start no new
                // chain.
                Destroy(skipObject);
                skipping = false;
            }
        }
        else
        {
            skipping = false;
        }
    }


    protected override void OnSceneStart()
    {

        /**** Check of over number of players */

        if (PlayerPrefs.HasKey("Private-LuckGame-Players"))
        {
            // Restores the count last stored by the GoButton case.
            this.noOfPlayersSelected = PlayerPrefs.GetInt("Private-LuckGame-Players");
        }

        /*** Update header button ***/
        switch (SceneManager.GetActiveScene().name)
        {
            case "Home":
                Alerts.Instance.CheckHomeAlert();
                break;

            // In these scenes the header buttons keep the state the scene was built with.
            case "DrawFreeStyle":
            case "DrawFreeStyle-Alt":
            case "DrawChallenge-Alt":
            case "DrawPlayground-Alt":
                // do nothing, leave var at defaults
                break;

            // Any other scene shows all four header buttons, and outside the Home scene none is
            // hidden again.
            default:
                EnableDisbleHeaderButton("Home");
                break;
        }

        if (outcomeButtonSource != null)
        {
            SoundSettingsController sound = FindObjectOfType<SoundSettingsController>();
            if (sound != null)
            {
                outcomeButtonSound = sound.RegisterSound(outcomeButtonSource);
            }
        }
    }

    protected override void OnSceneDestroy()
    {
    }

    public void ButtonClicked(GameObject clickedObject)
    {
        bool setLabelToHeader = false;
        var buttonName = clickedObject.name;

        // all matching game modes will go to challenge game scene
        if (buttonName.IndexOf("challenge_") >= 0)
        {
            // IndexOf finds the marker anywhere in the name, not only as a prefix; e.g.
            // "level_challenge_4" becomes ChallengeGame. The challenge test runs first, so a name
            // holding both markers opens the Challenge panel.
            buttonName = "ChallengeGame";
        }
        // all matching free style modes will stay in free style
        else if (buttonName.IndexOf("playgrounds_") >= 0)
        {
            buttonName = "PlaygroundGame";
        }

        switch (buttonName)
        {
            case "Profile":
                setLabelToHeader = true;
                SwitchPanel("Profile", false);
                LoadLabel("Profile");
                break;

            case "Setting":
                setLabelToHeader = true;
                SwitchPanel("Setting", false);
                LoadLabel("Setting");
                break;
            case "Back":
                setLabelToHeader = true;
                // The label check below reads nextPanel after this switch back.
                SwitchToBackPanel();

                // this is to handle the accidental case where we
                // previously went to a screen w/ a label, but then
                // came back to a screen w/o a label
                if (TitleLabel)
                {
                    if (nextPanel)
                    {
                        if (nextPanel.gameObject.name == "About" ||
                            nextPanel.gameObject.name == "Setting" ||
                            nextPanel.gameObject.name == "Profile" ||
                            nextPanel.gameObject.name == "Register" ||
                            nextPanel.gameObject.name == "TuneUp" ||
                            nextPanel.gameObject.name == "Faq" ||
                            nextPanel.gameObject.name == "RulesPanel" ||
                            nextPanel.gameObject.name == "HowToPlay")
                        {
                            LoadLabel(nextPanel.gameObject.name);
                            // This break leaves the switch early, so the title texture is kept
                            // instead of being cleared below.
                            break;
                        }
                    }
                    // Any other back target, or no current panel, leaves the title empty.
                    TitleLabel.GetComponent<UITexture>().mainTexture = null;
                }
                break;
            case "Home":
                setLabelToHeader = true;
                SceneManager.LoadScene("Home");
                break;

            case "Register":
                setLabelToHeader = true;
                SwitchPanel("Register", false);
                LoadLabel("Register");
                break;

            case "TuneUp":
                setLabelToHeader = true;
                SwitchPanel("TuneUp", false);
                LoadLabel("TuneUp");
                break;

            case "RegisterTwitter":
                setLabelToHeader = true;
                SwitchPanel("RegisterTwitter", false);
                break;

            case "LoginOrCreate":
                setLabelToHeader = true;
                SwitchPanel("LoginOrCreate", false);
                break;

            case "About":
                setLabelToHeader = true;
                SwitchPanel("About", false);
                LoadLabel("About");
                break;

            case "Faq":
                setLabelToHeader = true;
                SwitchPanel("Faq", false);
                LoadLabel("Faq");
                break;

            case "Video":
                setLabelToHeader = true;
                SwitchPanel("Video", false);
                break;

            case "MarketingContent":
                // setLabelToHeader takes ShowWebContent's result, so the header buttons are
                // refreshed only when the web panel actually opened.
                setLabelToHeader = ShowWebContent("https://www.youtube.com/user/examplechannel", 
                                "Please visit www.youtube.com/examplechannel for some cool vidoes!");
                break;

            case "GetTordatia":
                setLabelToHeader = ShowWebContent("https://www.shop.example/order",
                                "Please visit www.shop.example/order to purchase!");
                break;

            case "GetOzoGroove":
                setLabelToHeader = ShowWebContent("https://play.google.com/store/apps/details?id=com.example.musicapp&hl=en",
                                "Please visit the Google Play store for some great Tordatia apps!");
                break;

            case "HowToPlay":
                setLabelToHeader = true;
                SwitchPanel("HowToPlay", false);
                LoadLabel("HowToPlay");
                break;

			case "Rules":
				setLabelToHeader = true;
				SwitchPanel("RulesPanel", false);
				LoadLabel("Rules");
				break;
			case "MainMenu":
				setLabelToHeader = true;
				SwitchPanel("MainMenu", false);
				break;
            case "Start":
                setLabelToHeader = true;
                SwitchPanel("ModeMenu", false);
                break;

            case "FreeStyleGame":
                SwitchPanel("FreeStyle", false);
                break;

            case "PlaygroundGame":
                SwitchPanel("FreeStyle", false);
                break;

            case "ChallengeGame":
                SwitchPanel("Challenge", false);
                break;

            case "StartButton":
                SceneManager.LoadScene("LuckMenu");
                break;

            case "GoButton":
                setLabelToHeader = true;

                // Parsing ignores case, so the selected cell's name must equal a GameTypes member
                // name in any casing; Enum.Parse throws ArgumentException otherwise.
                Luck.Constants.GameTypes gameType = (Luck.Constants.GameTypes)Enum.Parse(typeof(Luck.Constants.GameTypes), scrollController.SelectedCell.name, true);
                PlayerPrefs.SetInt("Private-LuckGame-Players", noOfPlayersSelected);
                PlayerPrefs.SetInt("Private-LuckGame-GameType", (int)gameType);
                // Saved before LuckGame loads so that scene can read both values.
                PlayerPrefs.Save();
                SceneManager.LoadScene("LuckGame");
                break;

            case "StartGamePlayButton":
                // The controller is looked up again on each use rather than reused from an earlier
                // click.
                gameplayCtrl = GetPanel("PanelGamePlayHandler").GetComponent<GamePlayController>();
                gameplayCtrl.OnGameStart();

                startGameBtn.SetActive(false);
                stopGameBtn.SetActive(true);

                break;

            case "StopGamePlayButton":
                gameplayCtrl = GetPanel("PanelGamePlayHandler").GetComponent<GamePlayController>();
                gameplayCtrl.OnGamePlayStop();

                startGameBtn.SetActive(true);
                stopGameBtn.SetActive(false);
                break;


            case "Player":
                gameplayCtrl = GetPanel("PanelGamePlayHandler").GetComponent<GamePlayController>();
                // Players cannot be picked while a game is in progress.
                if (!gameplayCtrl.ozoLuckGameInProgress)
                {
                    if (outcomeButtonSound != null && outcomeButtonSound.gameObject.activeSelf)
                    {
                        outcomeButtonSound.Play();
                    }

                    outcomePanel.SetActive(true);
                    // The controller receives the clicked player before the outcome panel fades
                    // in.
                    gameplayCtrl.ClickedPlayer = clickedObject;
                    StartCoroutine(outcomePanel.GetComponent<AnimationController>().PlayFadeIn(null));
                }
                break;

            case "SaveGameButton":
                var saveBtn = saveGamePanel.transform.FindChild("SaveButton");
                if (saveBtn)
                {
                    // SaveButton hides itself when pressed, so it is shown again each time the
                    // save panel opens.
                    saveBtn.gameObject.SetActive(true);
                }

                saveGamePanel.SetActive(true);
                StartCoroutine(saveGamePanel.GetComponent<AnimationController>().PlayFadeIn(null));
                break;

            case "SaveGamePanel":
                // A click on the panel object itself fades it out.
                StartCoroutine(clickedObject.GetComponent<AnimationController>().PlayFadeOut(null));
                break;

            case "SaveButton":
                // Hidden at once so a second press cannot save again while the panel fades out.
                clickedObject.SetActive(false);

                gameplayCtrl = GetPanel("PanelGamePlayHandler").GetComponent<GamePlayController>();
                gameplayCtrl.SaveGame();
                StartCoroutine(saveGamePanel.GetComponent<AnimationController>().PlayFadeOut(null));
                break;

            case "LoadButton":
                gameplayCtrl = GetPanel("PanelGamePlayHandler").GetComponent<GamePlayController>();
                loadGamePanel.SetActive(true);
                StartCoroutine(loadGamePanel.GetComponent<AnimationController>().PlayFadeIn(null));
                StartCoroutine(gameplayCtrl.PopulateLoadGamesPanel());
                break;

            case "LoadGamePanel":
                StartCoroutine(clickedObject.GetComponent<AnimationController>().PlayFadeOut(null));
                break;

            case "StartPathButton":
                SwitchPanel("PanelGamePlay", false);
                break;

            default:
                // Do nothing
                break;
        }

        // Saved-game cells are recognised by tag, not name; the cell's name is passed as the game
        // to load, and the load panel closes without a fade.
        if (clickedObject.tag.Equals("LoadCell"))
        {
            gameplayCtrl = GetPanel("PanelGamePlayHandler").GetComponent<GamePlayController>();
            gameplayCtrl.LoadSelectedGame(clickedObject.name);
            loadGamePanel.SetActive(false);
        }

        // In the Home scene the header root stays shown only when no panel is current or the
        // current one is Home, HomeSlide, AboutSlide or About.
        if (SceneManager.GetActiveScene().name == "Home")
        {
            UIRoot.SetActive(false);

            if (nextPanel == null || nextPanel.gameObject.name == "Home" || nextPanel.gameObject.name == "HomeSlide" ||
             nextPanel.gameObject.name == "AboutSlide" || nextPanel.gameObject.name == "About")
            {
                UIRoot.SetActive(true);
            }
        }

        // Tests the clicked object's own name, not the mapped buttonName, and falls back to "Home"
        // when no panel is current.
        if (setLabelToHeader && clickedObject.name != "Home")
        {
            EnableDisbleHeaderButton((nextPanel == null) ? "Home" : nextPanel.gameObject.name);
        }
    }

    public void TuneUpClicked()
    {
        // Opens TuneUp as the TuneUp case does, but refreshes the header as for Setting, which
        // also hides the Setting button.
        SwitchPanel("TuneUp", false);
        LoadLabel("TuneUp");
        EnableDisbleHeaderButton("Setting");
    }

    void LoadLabel(string name)
    {
        if (TitleLabel)
        {
            // Label textures are resources named "T" plus the given name, e.g. "Profile" loads
            // "TProfile"; if none is found the current title is left as it is.
            Texture tex = Resources.Load("T" + name) as Texture;
            if (tex)
            {
                GameObject labelObject = TitleLabel.gameObject;

                if (labelObject)
                {
                    UITexture label = labelObject.GetComponent<UITexture>();

                    // The scale is saved before MakePixelPerfect and restored after it, so
                    // resizing to the texture cannot leave the label's localScale changed.
                    Vector3 scale = label.transform.localScale;
                    label.mainTexture = tex;
                    label.MakePixelPerfect();
                    label.transform.localScale = scale;
                }
            }
        }
    }

    static bool OkayToShowWebContent
    {
        get
        {
            return OzobaseManager.Inst.Account.UserIsSignedIn &&
                   !OzobaseManager.Inst.Account.IsChildAccount;
        }
    }

    /// <summary>
    /// For a signed-in child account, shows childMsg in a popup and returns false; anyone else,
    /// signed out included, gets the www panel pointed at url and true.
    /// </summary>
    bool ShowWebContent(string url, string childMsg)
    {
        // if we are a child user, popup a message
        if (OzobaseManager.Inst.Account.UserIsSignedIn && 
            OzobaseManager.Inst.Account.IsChildAccount)
        {
            PopupMgr.ShowPopup("Please Visit Us!", childMsg, PopupMgr.Style.help);
            return false;
        }

        // otherwise go off to a web viewer
        SwitchPanel("www", false);
        GetPanel("www").gameObject.GetComponent<webview>().URL(url);
        return true;
    }

    /// <summary>
    /// For any name but Challenge or FreeStyle all four buttons are shown first, then the one
    /// matching the current panel is hidden; e.g. "TuneUp" shows all, then hides Setting. For
    /// Challenge or FreeStyle nothing changes. Each button may be unassigned, hence the null
    /// checks.
    /// </summary>
    private void EnableDisbleHeaderButton(string name)
    {
        if (name != "Challenge" && name != "FreeStyle")
        {
            if (ProfileButton)
            {
                ProfileButton.SetActive(true);
            }

            if (HomeButton)
            {
                HomeButton.SetActive(true);
            }

            if (BackButton)
            {
                BackButton.SetActive(true);
            }

            if (SettingButton)
            {
                SettingButton.SetActive(true);
            }
        }

        if (name == "Profile")
        {
            if (ProfileButton)
            {
                ProfileButton.SetActive(false);
            }
        }
        else if (name == "Home" || name == "HomeSlide")
        {
            // Home and Back are hidden only in the Home scene; a Home panel in another scene keeps
            // them visible.
            if (SceneManager.GetActiveScene().name == "Home")
            {
                if (HomeButton)
                {
                    HomeButton.SetActive(false);
                }

                if (BackButton)
                {
                    BackButton.SetActive(false);
                }
            }
        }
        else if (name == "Setting" || name == "TuneUp")
        {
            if (SettingButton)
            {
                SettingButton.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Makes the clicked button's siblings look like a radio group: the clicked one gets its
    /// pressed sprite as its normal sprite and every other child its disabled sprite. Each child of
    /// the parent needs a UIButton.
    /// </summary>
    public void OnMazeSelection(GameObject clickedBtn)
    {
        int count = clickedBtn.transform.parent.childCount;
        Transform child;

        for (int i = 0; i < count; i++)
        {
            child = clickedBtn.transform.parent.GetChild(i);

            if (child.gameObject == clickedBtn)
            {
                child.GetComponent<UIButton>().normalSprite = child.GetComponent<UIButton>().pressedSprite;
            }
            else
            {
                child.GetComponent<UIButton>().normalSprite = child.GetComponent<UIButton>().disabledSprite;
            }
        }
    }

    /// <summary>
    /// Reads the player count from the part of the name before the first underscore, e.g.
    /// "2_Button" gives 2; Convert.ToInt32 throws if that part is not a number. With no GoButton or
    /// no UIButton on it, returns early and leaves the count unchanged.
    /// </summary>
    void HideFlower(GameObject button)
    {
        GameObject goButtonObj = GameObject.Find("GoButton");
        if (goButtonObj == null)
        {
            return;
        }

        UIButton goButton = goButtonObj.GetComponent<UIButton>();
        if (goButton == null)
        {
            return; // gobutton object not found
        }

        string[] split = button.name.Split('_');
        noOfPlayersSelected = Convert.ToInt32(split[0]);

        // if the selected number of cells is odd then
        // go button should be disabled
        if (this.noOfPlayersSelected % 2 != 0)
        {
            // An odd count disables Go and plays the delete animation for cell 0; an even count
            // enables Go and plays the insert animation, e.g. 3 disables and 4 enables.
            goButton.SetState(UIButtonColor.State.Disabled, true);
            scrollController.PlayDeleteCellAnimation(0);
        }
        else
        {
            goButton.SetState(UIButtonColor.State.Normal, true);
            scrollController.PlayInsertCellAnimation(0);
        }
    }

    public override void PopulatePanel(GameObject panelGameObj)
    {
        switch (panelGameObj.name)
        {
            case "PanelGameSelectionHandler":
                if (!started)
                {
                    // Applies the two-player default on first show, matching noOfPlayersSelected's
                    // starting value.
                    OnMazeSelection(GameObject.Find("2_Button"));
                    HideFlower(GameObject.Find("2_Button"));
                    started = true;
                }
                break;
        }
    }
}
}
