// The example host's scenes: builds "Home", "LuckMenu", "LuckGame" and "ScannerExample" with the
// objects and serialized references the scripts look up or bind, as the engine's scene loader does
// (fields set before Awake, nulls of serialized strings, arrays and lists made empty). Buttons reach
// their handlers as the UI toolkit does: UIButtonMessage and the OnClick message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Draw;
using Jalvavel.Ozobase;
using Luck;
using RegistrationSteps;
using UnityEngine;

/// <summary>
/// Build is handed a scene name. The fields `building`, `header` and `panels` carry the scene under
/// construction between the helpers until Build ends.
/// </summary>
public static class Scenes
{
    /// <summary>The scene's root objects built by the host (the kept ones too), for finding and showing.</summary>
    public static readonly List<GameObject> Roots = new List<GameObject>();
    /// <summary>
    /// Besides holding the popup manager, PopupRoot being set tells Kept that the lasting objects
    /// already exist.
    /// </summary>
    public static GameObject PopupRoot;
    /// <summary>
    /// AvatarSelect gets this as its highlight colour, and Program.Selected compares a button's
    /// defaultColor against it to mark a "*".
    /// </summary>
    public static readonly Color Highlight = new Color(1, 1, 0, 1);

    /// <summary>
    /// Stands for a click event set up in the editor with an argument (the toolkit's event
    /// delegate): OnClick calls the wired action.
    /// </summary>
    public class OnClickCall : MonoBehaviour
    {
        /// <summary>
        /// `call` must be assigned before the first click, because OnClick invokes it without a
        /// check.
        /// </summary>
        public Action call;
        void OnClick() { call(); }
    }

    /// <summary>
    /// DeclaredOnly gives one class's own fields per lookup, so Loaded and Set each climb base
    /// types themselves.
    /// </summary>
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// These are the roots made during the current Build. They stay inactive until Build finishes.
    /// </summary>
    static readonly List<GameObject> building = new List<GameObject>();
    /// <summary>
    /// The Header of the scene being built. It stays null for a scene without HeaderBar, such as
    /// ScannerExample, and is reset after each Build.
    /// </summary>
    static Header header;
    static List<GameObject> panels;

    public static void Build(string scene)
    {
        // Entries for destroyed roots compare equal to null and are dropped. Objects kept across
        // loads stay listed.
        Roots.RemoveAll(r => r == null);
        // Kept does its work only on the first Build. Its roots join `building` and are activated
        // together with that first scene.
        Kept();
        switch (scene)
        {
            case "Home": Home(); break;
            case "LuckMenu": LuckMenu(); break;
            case "LuckGame": LuckGame(); break;
            case "ScannerExample": Go(null, "ScannerExample", typeof(EasyCodeScannerExample)); break;
            default: Debug.LogError("No scene named " + scene); break;
        }
        // The header gets its panels only after the whole scene exists, in creation order.
        if (header != null) header.panels = panels.ToArray();
        header = null;
        // The scene is complete: Awake and OnEnable run now, with every field in place.
        foreach (GameObject root in building) root.SetActive(true);
        building.Clear();
    }

    // ---- helpers ----

    /// <summary>A new object with these components; a root stays inactive until the scene is built.</summary>
    static GameObject Go(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        // Only roots are made inactive; children inherit inactivity through the hierarchy.
        // SetParent with false keeps the child's local position.
        if (parent == null)
        {
            go.SetActive(false);
            building.Add(go);
            Roots.Add(go);
        }
        else go.transform.SetParent(parent.transform, false);
        // Each component gets the loader's defaults right after it is added, before any Set call.
        foreach (Type type in components) Loaded(go.AddComponent(type));
        return go;
    }

    /// <summary>The loader's defaults: serialized strings, arrays and lists are never null.</summary>
    static Component Loaded(Component c)
    {
        // The walk goes from the concrete type up to, not including, Component. Only null public
        // or [SerializeField] fields change: a string[] becomes an empty array, while GameObject
        // and other reference fields stay null.
        for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(Fields))
                if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && f.GetValue(c) == null)
                {
                    if (f.FieldType == typeof(string)) f.SetValue(c, "");
                    else if (f.FieldType.IsArray) f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                    else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(f.FieldType));
                }
        return c;
    }

    /// <summary>
    /// This is AddComponent plus the loader's defaults.
    /// </summary>
    static T Add<T>(GameObject go) where T : Component { return (T)Loaded(go.AddComponent<T>()); }

    /// <summary>Sets serialized fields by name (name, value, ...); an object given for a component field gives its component.</summary>
    static T Set<T>(T target, params object[] nameValues)
    {
        // Arguments must come in name/value pairs. Each name must exist on the type or one of its
        // bases, or MissingFieldException is thrown.
        for (int i = 0; i < nameValues.Length; i += 2)
        {
            FieldInfo f = null;
            for (Type t = target.GetType(); f == null && t != null; t = t.BaseType) f = t.GetField((string)nameValues[i], Fields);
            if (f == null) throw new MissingFieldException(target.GetType().Name, (string)nameValues[i]);
            object value = nameValues[i + 1];
            // A GameObject given for a field of another type is replaced by the result of the
            // generic, argument-less GetComponent for that field's type. Passing Toggle(...) for a
            // UIToggle field therefore stores its UIToggle.
            if (value is GameObject && f.FieldType != typeof(GameObject))
                value = typeof(GameObject).GetMethod("GetComponent", 1, Type.EmptyTypes).MakeGenericMethod(f.FieldType).Invoke(value, null);
            f.SetValue(target, value);
        }
        return target;
    }

    /// <summary>A button whose click sends each function to target (with the button as argument).</summary>
    static GameObject Btn(GameObject parent, string name, GameObject target, params string[] functions)
    {
        // The BoxCollider lets the button take clicks. Each function adds its own UIButtonMessage,
        // so one click can send several messages, as with the LuckMenu player buttons.
        GameObject go = Go(parent, name, typeof(BoxCollider), typeof(UIButton));
        foreach (string fn in functions) Msg(go, target, fn);
        return go;
    }

    static GameObject Msg(GameObject go, GameObject target, string function)
    {
        // This component is added without Loaded, because its target and functionName are set
        // right here.
        var msg = go.AddComponent<UIButtonMessage>();
        msg.target = target;
        msg.functionName = function;
        return go;
    }

    /// <summary>A button routed to the scene's Header.ButtonClicked, which goes by the button's name.</summary>
    static GameObject HBtn(GameObject parent, string name) { return Btn(parent, name, header.gameObject, "ButtonClicked"); }

    static GameObject Toggle(GameObject parent, string name, GameObject target = null, string function = null, int group = 0)
    {
        GameObject go = Go(parent, name, typeof(BoxCollider), typeof(UIToggle));
        // In Home the timeout toggles share group 1, the score toggles group 2 and the blank-tile
        // toggles group 3. Every other toggle keeps 0.
        go.GetComponent<UIToggle>().group = group;
        // A toggle without a target sends no message. It still clicks and shows its value.
        return target != null ? Msg(go, target, function) : go;
    }

    static GameObject Label(GameObject parent, string name, string text)
    {
        GameObject go = Go(parent, name, typeof(UILabel));
        go.GetComponent<UILabel>().text = text;
        return go;
    }

    static GameObject Input(GameObject parent, string name) { return Go(parent, name, typeof(BoxCollider), typeof(UIInput)); }

    /// <summary>A wheel: a scroll view holding a grid (centred by UICenterOnChild) with one template item.</summary>
    static GameObject Wheel(GameObject parent, string name)
    {
        // The hierarchy is NameView/Name/Item/Label. The returned grid holds the UICenterOnChild
        // that Program's wheel command and InWheel look for, with one item whose label is empty.
        GameObject grid = Go(Go(parent, name + "View", typeof(UIScrollView)), name, typeof(UIGrid), typeof(UICenterOnChild));
        Label(Go(grid, "Item"), "Label", "");
        return grid;
    }

    /// <summary>The scene controller (Header) and the header bar with these header buttons.</summary>
    static GameObject HeaderBar(GameObject ui, params string[] buttons)
    {
        // The scene controller is a root of its own. From here on, `header` and a fresh `panels`
        // list serve the rest of this Build.
        header = Add<Header>(Go(null, "SceneController"));
        panels = new List<GameObject>();
        GameObject bar = Go(ui, "HeaderBar");
        header.UIRoot = bar;
        foreach (string b in buttons)
            typeof(Header).GetField(b + "Button").SetValue(header, HBtn(bar, b));
        return bar;
    }

    /// <summary>A panel of the scene controller; the first one starts shown.</summary>
    static GameObject Panel(GameObject ui, string name, bool back = true)
    {
        GameObject p = Go(ui, name);
        // Only the first panel is marked active. The others start hidden once the roots are
        // activated.
        p.SetActive(panels.Count == 0);
        panels.Add(p);
        // Back sends ButtonClicked to the header, which goes by the button's name.
        if (back) HBtn(p, "Back");
        return p;
    }

    static T Step<T>(GameObject ui, string name, RegistrationStep next) where T : RegistrationStep
    {
        GameObject p = Panel(ui, name);
        // nextStep is null for Thankyou and for Birthday, which instead chooses between adultFlow
        // and childFlow.
        T step = Set(Add<T>(p), "nextStep", next);
        // Next sends its message to the step's own panel. Thankyou has no Next and gets a Home
        // button instead.
        if (typeof(T) != typeof(Thankyou)) Btn(p, "Next", p, "Next");
        return step;
    }

    static AvatarSelect Avatars(AvatarSelect step)
    {
        GameObject box = Go(step.gameObject, "Avatars");
        // Three buttons, Avatar1 to Avatar3, each send OnAvatarSelect to the step and carry a
        // UITexture.
        for (int i = 1; i <= 3; i++) Btn(box, "Avatar" + i, step.gameObject, "OnAvatarSelect").AddComponent<UITexture>();
        return Set(step, "avatars", box, "defaultColor", Color.white, "highlightColor", Highlight);
    }

    static Texture2D Blank(string name)
    {
        // Each icon texture is a 4×4 blank; only its name tells the icons apart.
        var tex = new Texture2D(4, 4, TextureFormat.RGB24, false);
        tex.name = name;
        return tex;
    }

    static GameObject Overlay(GameObject parent, string name)
    {
        // Go leaves child objects active, so the overlay is hidden explicitly after its ShowHide
        // end action is set.
        GameObject go = Go(parent, name, typeof(BoxCollider), typeof(UIPanel), typeof(AnimationController));
        Set(go.GetComponent<AnimationController>(), "animEndAction", AnimationController.AnimEndActions.ShowHide);
        go.SetActive(false);
        return go;
    }

    // ---- scenes ----

    /// <summary>The singletons kept across scenes, built with the first scene.</summary>
    static void Kept()
    {
        // After the first Build this returns at once, so the kept objects are built only once.
        if (PopupRoot != null) return;
        Go(null, "OzobaseManager", typeof(OzobaseManager));
        PopupRoot = Go(null, "PopupMgr", typeof(PopupMgr));
        GameObject popup = Go(PopupRoot, "Popup");
        // The children are named "Title" and "Text" because Program.Screen finds them by those
        // names. The popup is hidden only after its fields are wired.
        Set(PopupRoot.GetComponent<PopupMgr>(), "popup", popup, "titleLabel", Label(popup, "Title", ""), "textLabel", Label(popup, "Text", ""),
            "closeButton", Btn(popup, "Close", PopupRoot, "Close"), "dontShowAgain", Toggle(popup, "DontShowAgain"));
        popup.SetActive(false);
        var icons = new List<UserAvatarIcons.Icon>();
        foreach (string kind in new[] { "adult", "child" })
            for (int i = 1; i <= 3; i++)
                icons.Add(new UserAvatarIcons.Icon { ID = kind + i, IsChild = kind == "child", Big = Blank(kind + i), Small = Blank(kind + i + "-small") });
        GameObject avatarIcons = Go(null, "UserAvatarIcons", typeof(UserAvatarIcons));
        Set(avatarIcons.GetComponent<UserAvatarIcons>(), "icons", icons.ToArray(), "Default", icons[0]);
        // These five roots are marked to survive scene loads. Build's cleanup keeps them in Roots
        // because they never become null.
        foreach (GameObject go in new[] { PopupRoot, avatarIcons, Go(null, "Scanner", typeof(Scanner)), Go(null, "WordFilter", typeof(WordFilter)),
            Go(null, "SoundSettingsController", typeof(SoundSettingsController)) })
            UnityEngine.Object.DontDestroyOnLoad(go);
    }

    static void Home()
    {
        GameObject ui = Go(null, "UI Root");
        // The Home header shows Profile and Setting. Its Home and Back buttons start hidden here.
        GameObject bar = HeaderBar(ui, "Profile", "Setting", "Home", "Back");
        Set(header, "TitleLabel", Go(bar, "TitleLabel", typeof(UITexture)));
        header.HomeButton.SetActive(false);
        header.BackButton.SetActive(false);
        GameObject arrows = Go(bar, "Arrows", typeof(ScrolBtnsController));
        Btn(arrows, "MoveLeft", arrows, "moveLeft");
        Btn(arrows, "MoveRight", arrows, "moveRight");

        GameObject home = Panel(ui, "Home", false);
        GameObject homeSlide = Go(home, "HomeSlide", typeof(RotateCollider));
        // Each carousel choice is a header button, so ButtonClicked routes it by name, for example
        // "TuneUp".
        Set(homeSlide.GetComponent<RotateCollider>(), "choices", new[] { "StartButton", "MainMenu", "Register", "TuneUp", "Faq", "Video", "About",
            "HowToPlay", "Rules", "MarketingContent", "GetTordatia", "GetOzoGroove", "LoginOrCreate", "RegisterTwitter" }.Select(n => HBtn(homeSlide, n)).ToArray());
        GameObject help = Go(home, "Help", typeof(Help));
        // The help's PlayerPrefs key is "HomeHelp"; FreeStyle's Help uses "FreeStyleHelp".
        Set(help.GetComponent<Help>(), "helpTitle", "Help", "helpText", "Turn the carousel with the arrows and tap a choice.", "helpPlayerPrefsKey", "HomeHelp");
        Btn(home, "HelpButton", help, "HelpDialog");

        GameObject about = Panel(ui, "About", false);
        GameObject aboutSlide = Go(about, "AboutSlide", typeof(RotateCollider));
        Set(aboutSlide.GetComponent<RotateCollider>(), "choices", Enumerable.Range(1, 3).Select(i => Label(aboutSlide, "About" + i, "About page " + i + " of 3")).ToArray());
        // One arrows controller serves both the About and the Home carousels.
        Set(arrows.GetComponent<ScrolBtnsController>(), "aboutScroll", aboutSlide, "homescroll", homeSlide);

        Panel(ui, "Profile");
        GameObject setting = Panel(ui, "Setting");
        Set(Add<SettingsMenu>(setting),
            "soundFx", Label(setting, "SoundFxLabel", "SOUND FX"), "soundToggle", Toggle(setting, "SoundToggle", setting, "onSoundFxToggle"),
            "music", Label(setting, "MusicLabel", "MUSIC"), "musicToggle", Toggle(setting, "MusicToggle", setting, "onMusicToggle"),
            "keepAwake", Label(setting, "KeepAwakeLabel", "KEEP TABLET AWAKE"), "kaToggle", Toggle(setting, "KeepAwakeToggle", setting, "onKeepAwakeToggle"),
            "pathTimeoutNone", Toggle(setting, "TimeoutNone", setting, "onTimerNil", 1), "pathTimeout20", Toggle(setting, "Timeout20", setting, "onTimer20", 1),
            "pathTimeout40", Toggle(setting, "Timeout40", setting, "onTimer40", 1), "pathMaxScore3", Toggle(setting, "Score3", setting, "onScore3", 2),
            "pathMaxScore5", Toggle(setting, "Score5", setting, "onScore5", 2), "pathBlankTileRandom", Toggle(setting, "BlankTileRandom", setting, "onBlankTileRandom", 3),
            "pathBlankTileChoice", Toggle(setting, "BlankTileChoice", setting, "onBlankTileChoice", 3));
        // TuneUpButton sends TuneUpClicked straight to the header rather than ButtonClicked.
        Btn(setting, "TuneUpButton", header.gameObject, "TuneUpClicked");

        // Registration: every step is a panel, chained by nextStep (built from the last one back).
        GameObject register = Panel(ui, "Register");
        // The steps are built from Thankyou backwards, because each Step call needs its next step
        // to exist.
        GameObject thanks = Step<Thankyou>(ui, "Thankyou", null).gameObject;
        Label(thanks, "ThanksText", "Thank you for signing up!");
        HBtn(thanks, "Home");
        RegisterBit bit = Step<RegisterBit>(ui, "RegisterBit", thanks.GetComponent<Thankyou>());
        Set(bit, "deviceID", Input(bit.gameObject, "DeviceCode"));
        Btn(bit.gameObject, "Scan", bit.gameObject, "OnScanClicked");
        AvatarSelect adultAvatar = Avatars(Step<AvatarSelect>(ui, "AvatarSelect", bit));
        AdultEmailAndTOS adultEmail = Step<AdultEmailAndTOS>(ui, "AdultEmailAndTOS", adultAvatar);
        Set(adultEmail, "emailField", Input(adultEmail.gameObject, "Email"), "checkbox", Toggle(adultEmail.gameObject, "AgreeTOS"));
        Btn(adultEmail.gameObject, "TOS", adultEmail.gameObject, "OnTOS");
        var adultName = Step<AdultUsernameAndPassword.AdultUsernameAndPassword>(ui, "AdultUsernameAndPassword", adultEmail);
        Set(adultName, "usernameField", Input(adultName.gameObject, "Username"), "passwordField", Input(adultName.gameObject, "Password"),
            "passwordConfirmField", Input(adultName.gameObject, "PasswordConfirm"));

        // The child chain ends at the same Thankyou: ChildUsername, then ChildPassword,
        // ChildParentalEmail, ChildTOS, ChildAvatarSelect, then thanks.
        AvatarSelect childAvatar = Avatars(Step<AvatarSelect>(ui, "ChildAvatarSelect", thanks.GetComponent<Thankyou>()));
        ChildTOS childTos = Step<ChildTOS>(ui, "ChildTOS", childAvatar);
        Set(childTos, "checkbox", Toggle(childTos.gameObject, "AgreeTOS"));
        Btn(childTos.gameObject, "TOS", childTos.gameObject, "OnTOS");
        ChildParentalEmail parentEmail = Step<ChildParentalEmail>(ui, "ChildParentalEmail", childTos);
        Set(parentEmail, "emailField", Input(parentEmail.gameObject, "ParentEmail"));
        ChildPassword childPassword = Step<ChildPassword>(ui, "ChildPassword", parentEmail);
        Set(childPassword, "passwordField", Input(childPassword.gameObject, "Password"), "passwordConfirmField", Input(childPassword.gameObject, "PasswordConfirm"));
        ChildUsername childName = Step<ChildUsername>(ui, "ChildUsername", childPassword);
        Set(childName, "usernameOptions1", Wheel(childName.gameObject, "Word1"), "usernameOptions2", Wheel(childName.gameObject, "Word2"),
            "usernameOptions3", Wheel(childName.gameObject, "Word3"));

        Birthday birthday = Step<Birthday>(ui, "Birthday", null);
        Set(birthday, "adultFlow", adultName, "childFlow", childName, "birthdayMonth", Wheel(birthday.gameObject, "Month"),
            "birthdayDay", Wheel(birthday.gameObject, "Day"), "birthdayYear", Wheel(birthday.gameObject, "Year"));
        // The header is copied to a local because the static field is reset to null when Build
        // ends. The lambda runs later, on a click.
        Header h = header;
        // SignUp has a collider and an OnClickCall but no UIButton or UIButtonMessage. Program
        // still lists it as a button.
        Add<OnClickCall>(Go(register, "SignUp", typeof(BoxCollider))).call = () => birthday.StartRegistration(h);

        // Tune up: outer section buttons, the sections, their inner choices and the colour flash.
        GameObject tune = Panel(ui, "TuneUp", false);
        GameObject tuneHeader = Go(tune, "TuneUpHeader");
        HBtn(tuneHeader, "Back");
        var sections = new Dictionary<string, GameObject>();
        foreach (var s in new[] { ("calibrate", "Calibrate", "press_calibrate", "Put the robot on the flash to calibrate it."),
            ("tuneMotors", "TuneMotors", "press_tune", "Let the robot drive across the screen to tune its motors."),
            ("colorPicker", "Color", "press_color", "Choose the colour of the robot's light."),
            ("defaultSpeed", "Speed", "press_speed", "Choose the robot's default speed."),
            ("shutOff", "ShutOff", "press_shutoff", "Choose when the robot shuts off."),
            ("reset", "Reset", "press_reset", "Put the robot back to its factory settings.") })
        {
            // For ("calibrate", "Calibrate", ...) this makes "CalibrateButton", which sends
            // press_calibrate to the panel, and the "Calibrate" section with its "CalibrateText"
            // label. The dictionary keys are "calibrateButton" and "calibrate".
            sections[s.Item1 + "Button"] = Btn(tune, s.Item2 + "Button", tune, s.Item3);
            sections[s.Item1] = Go(tune, s.Item2);
            Label(sections[s.Item1], s.Item2 + "Text", s.Item4);
        }
        GameObject flash = Go(tune, "Flash", typeof(UISprite), typeof(UpdateColor));
        flash.SetActive(false);
        var inner = new List<UIButton>();
        // Choices starting with "sec" go under ShutOff and the rest under Speed. Each sends
        // "press_" + its name, for example press_sec90.
        foreach (string choice in new[] { "slow", "cruise", "fast", "sec30", "sec90", "sec180" })
            inner.Add(Btn(sections[choice.StartsWith("sec") ? "shutOff" : "defaultSpeed"], choice, tune, "press_" + choice).GetComponent<UIButton>());
        // TuneUp is added only after every section, the flash and the inner choices exist, so Set
        // can wire them all.
        Set(Add<TuneUp>(tune), "calibrate", sections["calibrate"], "tuneMotors", sections["tuneMotors"], "colorPicker", sections["colorPicker"],
            "defaultSpeed", sections["defaultSpeed"], "shutOff", sections["shutOff"], "reset", sections["reset"],
            "tuneMotorsButton", sections["tuneMotorsButton"], "flash", flash,
            "startButton", Btn(tune, "FlashStart", tune, "execute"), "header", tuneHeader, "innerChoices", inner);

        GameObject faq = Panel(ui, "Faq");
        Faq faqs = Add<Faq>(faq);
        // `cam` is assigned directly, without Set.
        faqs.cam = Go(faq, "FaqCamera", typeof(UIDraggableCamera)).GetComponent<UIDraggableCamera>();
        // cellsParent, InputField and the three buttons get no field here; they exist only by
        // name.
        Go(faq, "cellsParent");
        Input(faq, "InputField");
        Btn(faq, "SearchButton", faq, "Search");
        Btn(faq, "LessButton", faq, "LessFaq");
        Btn(faq, "MoreButton", faq, "MoreFaq");

        GameObject video = Panel(ui, "Video");
        Set(Add<VideoController>(video), "Root", video, "text", Label(video, "VideoText", "How-to videos"),
            "MovieFrame", Go(video, "MovieFrame", typeof(UITexture)), "PlayButton", Btn(video, "PlayButton", video, "play_video"));
        // Each video button is named "Video_" + its name and sends "load_" + its name, for example
        // load_charge.
        foreach (string v in new[] { "calibrate", "calibrate_ipad", "charge", "clean" }) Btn(video, "Video_" + v, video, "load_" + v);

        Add<webview>(Panel(ui, "www"));
        Panel(ui, "HowToPlay");
        Panel(ui, "RulesPanel");
        HBtn(Panel(ui, "MainMenu"), "Start");
        GameObject modes = Panel(ui, "ModeMenu");
        foreach (string m in new[] { "FreeStyleGame", "challenge_1", "playgrounds_1", "StartPathButton" }) HBtn(modes, m);
        GameObject free = Panel(ui, "FreeStyle");
        GameObject freeHelp = Go(free, "Help", typeof(Help));
        Set(freeHelp.GetComponent<Help>(), "helpTitle", "Free Style", "helpText", "Draw any path and let your robot follow it.", "helpPlayerPrefsKey", "FreeStyleHelp");
        // FreeStyleGame is already a header button. This adds a second message, HelpDialogIfOn,
        // sent to the FreeStyle help, so one click sends both.
        Msg(modes.transform.FindChild("FreeStyleGame").gameObject, freeHelp, "HelpDialogIfOn");
        GameObject codes = Go(free, "CodeScroll", typeof(UIScrollView));
        // Three code cells sit under CodeScroll and are passed as a List<GameObject> with a cell
        // width of 100.
        Set(Add<DynamicCodeHandler>(free), "cells", Enumerable.Range(1, 3).Select(i => Go(codes, "Code" + i, typeof(UISprite), typeof(UIDragScrollView))).ToList(),
            "cellWidth", 100, "scroll", codes);
        // These panels are empty apart from their Back buttons.
        foreach (string p in new[] { "Challenge", "PanelGamePlay", "LoginOrCreate", "RegisterTwitter" }) Panel(ui, p);
    }

    static void LuckMenu()
    {
        GameObject ui = Go(null, "UI Root");
        HeaderBar(ui, "Home");
        GameObject select = Panel(ui, "PanelGameSelectionHandler", false);
        // The selection panel's TriggerController is marked as a panel and linked to this scene's
        // header.
        Set(Add<TriggerController>(select), "isPanel", true, "baseSceneController", header);

        // The carousel: one cell a unit apart per game, the camera on the middle one (Vortex).
        GameObject carousel = Go(select, "Carousel");
        GameObject view = Go(carousel, "ScrollView", typeof(UIScrollView));
        string[] games = { "DoublePlay", "TimeMachine", "Vortex", "Equilebrium" };
        GameObject[] cells = games.Select((game, i) =>
        {
            GameObject cell = Go(view, game, typeof(BoxCollider), typeof(AnimationController));
            // Cells sit at x = i − 2, that is −2, −1, 0 and 1, so Vortex (index 2) is at 0 and
            // shows as the front.
            cell.transform.localPosition = new Vector3(i - 2, 0, 0);
            Set(cell.GetComponent<AnimationController>(), "animEndAction", AnimationController.AnimEndActions.ShowHide);
            Go(cell, "Selected", typeof(UIWidget));
            Go(cell, "Rising", typeof(UISprite));
            Go(cell, "Steady", typeof(UISprite));
            return cell;
        }).ToArray();
        ScrollController scroll = Add<ScrollController>(carousel);
        // matchingText parallels gamesGObjArr, so the label can show the name of the centred game.
        Set(scroll, "addZoomFactor", true, "gamesGObjArr", cells, "scrollCam", Go(carousel, "ScrollCamera"), "scrollView", view,
            "scrollButtonStrength", 1f, "matchingText", games, "matchTextDisplay", Label(select, "GameName", ""));
        scroll.LeftArrow = Btn(carousel, "LeftArrow", carousel, "ScrollLeft");
        scroll.RightArrow = Btn(carousel, "RightArrow", carousel, "ScrollRight");
        Set(header, "scrollController", scroll);

        GameObject players = Go(select, "Players");
        // This makes five buttons, 2_Button to 6_Button. Each sends OnMazeSelection and HideFlower
        // to the header.
        for (int n = 2; n <= 6; n++)
        {
            UIButton b = Btn(players, n + "_Button", header.gameObject, "OnMazeSelection", "HideFlower").GetComponent<UIButton>();
            b.normalSprite = b.disabledSprite = "countOff";
            b.pressedSprite = "countOn";
        }
        HBtn(select, "GoButton");
    }

    static void LuckGame()
    {
        GameObject ui = Go(null, "UI Root");
        GameObject bar = HeaderBar(ui, "Home");
        GameObject play = Panel(ui, "PanelGamePlayHandler", false);
        Add<ScaleHandler>(play);
        // All six seats are named "Player", so the host's "click Player 3" picks the third seat.
        // Each seat has its own "Preset" label.
        GameObject[] seats = Enumerable.Range(1, 6).Select(i =>
        {
            GameObject seat = HBtn(play, "Player");
            Label(seat, "Preset", "Player " + i);
            return seat;
        }).ToArray();

        GameObject outcome = Overlay(ui, "OutcomePanel");
        // The "Blocker" tag together with the TriggerController makes Program list the outcome
        // overlay as a button.
        outcome.tag = "Blocker";
        Add<TriggerController>(outcome);
        Label(outcome, "OutcomeText", "Tap to close");
        GameObject save = Overlay(ui, "SaveGamePanel");
        Btn(save, "SaveButton", header.gameObject, "ButtonClicked");
        // The save overlay itself, besides its SaveButton, sends ButtonClicked; so does the load
        // overlay below.
        Msg(save, header.gameObject, "ButtonClicked");
        GameObject load = Overlay(ui, "LoadGamePanel");
        Msg(load, header.gameObject, "ButtonClicked");
        GameObject grid = Go(load, "LoadGrid", typeof(UIGrid));
        GameObject cellTemplate = HBtn(load, "LoadCell");
        Label(cellTemplate, "GameText", "");
        // The load-cell template starts hidden. GamePlayController receives it alongside the grid
        // it fills.
        cellTemplate.SetActive(false);
        Set(Add<GamePlayController>(play), "playerSeats", seats, "loadGrid", grid, "loadCellTemplate", cellTemplate);

        Set(header, "startGameBtn", HBtn(bar, "StartGamePlayButton"), "stopGameBtn", HBtn(bar, "StopGamePlayButton"),
            "outcomePanel", outcome, "saveGamePanel", save, "loadGamePanel", load,
            "outcomeButtonSource", AudioClip.Create("outcome sound", 44100, 1, 44100, false));
        HBtn(bar, "SaveGameButton");
        HBtn(bar, "LoadButton");
        // The stop button starts hidden, leaving only StartGamePlayButton visible in the bar.
        bar.transform.FindChild("StopGamePlayButton").gameObject.SetActive(false);
    }
}
