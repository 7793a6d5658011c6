// Example host: the engine's part for the app. It builds the scenes the scripts name (Scenes.cs),
// runs frames, reads typed commands from standard input and, after each command, runs frames until
// nothing is pending and prints what a screen would show. Settings (environment variables):
// UNITY_DATA_DIR (PlayerPrefs, saved games) and FIREBASE_STUB_DIR (the Firebase stand-in's data),
// both defaulting to folders under ./appdata.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    const string Help = @"commands:
  click NAME [N]       click the (N-th) visible object of that name
  type NAME TEXT       type TEXT into the input NAME
  toggle NAME [on|off] set (or flip) the toggle NAME
  wheel NAME VALUE     turn the wheel NAME to the item VALUE
  key KEYCODE          press a key (e.g. Escape)
  gui TEXT             press the on-screen GUI button TEXT
  frames N             run N frames
  scene NAME           load a scene (Home, LuckMenu, LuckGame, ScannerExample)
  skip NAME...         place a HeaderSkip that presses these header buttons
  scan [CODE]          the code the scanner reads next (none: the scan is closed)
  show | help | quit";

    static int shownPrinted;
    static readonly StringBuilder flashes = new StringBuilder();
    static readonly List<string> sounds = new List<string>();
    static readonly HashSet<AudioSource> playing = new HashSet<AudioSource>();

    static void Main()
    {
        Default("UNITY_DATA_DIR", "appdata");
        Default("FIREBASE_STUB_DIR", Path.Combine("appdata", "firebase"));
        EngineHost.SceneBuilder = Scenes.Build;
        SceneManager.LoadScene("Home");
        Console.WriteLine("Type 'help' for the commands.");
        Settle();
        Console.WriteLine(Screen(true));
        string line;
        while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            try
            {
                string error = Run(line);
                if (error != null) { Console.WriteLine(error); continue; }
            }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); continue; }
            if (line != "show") Settle();
            Console.WriteLine(Screen(true));
        }
    }

    static void Default(string name, string folder)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
            Environment.SetEnvironmentVariable(name, Path.GetFullPath(folder));
        Directory.CreateDirectory(Environment.GetEnvironmentVariable(name));
    }

    // Carries out one command; returns an error text, or null.
    static string Run(string line)
    {
        // Words are split on runs of spaces. `rest` is every word from the third on, rejoined with
        // single spaces, so "type Email a  b" sets the text "a b". `w[0]` always exists because
        // Main skips blank lines.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = w.Length > 2 ? string.Join(" ", w.Skip(2)) : "";
        switch (w[0])
        {
            case "help": return Help;
            case "show": return null;
            case "click":
            {
                int n = 1, k;
                string name = string.Join(" ", w.Skip(1));
                // A trailing number counts as an index only when there are at least three words.
                // "click Player 3" finds the third visible "Player", while "click 2" looks for an
                // object named "2". An index of 0 or less never reaches zero in Find, so it
                // reports nothing visible.
                if (w.Length > 2 && int.TryParse(w[w.Length - 1], out k)) { n = k; name = string.Join(" ", w.Skip(1).Take(w.Length - 2)); }
                GameObject go = Find(name, n);
                if (go == null) return "nothing visible is named " + name;
                return EngineHost.Click(go) ? null : name + " does not take clicks now";
            }
            case "type":
            {
                UIInput input = Find(Arg(w, 1))?.GetComponent<UIInput>();
                if (input == null) return "no visible input " + Arg(w, 1);
                // The text is assigned straight to the input's value and is not typed key by key.
                input.value = rest;
                return null;
            }
            case "toggle":
            {
                GameObject go = Find(Arg(w, 1));
                UIToggle toggle = go?.GetComponent<UIToggle>();
                if (toggle == null) return "no visible toggle " + Arg(w, 1);
                // Without a state word the toggle is always clicked. With one, it is clicked only
                // when its value differs: a toggle already on is left alone by "toggle X on". Any
                // word other than "on" counts as off.
                if (w.Length < 3 || toggle.value != (w[2] == "on")) EngineHost.Click(go);
                return null;
            }
            case "wheel":
            {
                UICenterOnChild wheel = Find(Arg(w, 1))?.GetComponent<UICenterOnChild>();
                if (wheel == null) return "no visible wheel " + Arg(w, 1);
                // The wheel's direct children are scanned in order. The first child whose first
                // label text equals `rest` exactly is centred.
                foreach (Transform item in wheel.transform)
                {
                    UILabel label = item.GetComponentInChildren<UILabel>();
                    if (label != null && label.text == rest) { wheel.CenterOn(item); return null; }
                }
                return "the wheel " + Arg(w, 1) + " has no item " + rest;
            }
            // Key names are matched ignoring case. An unknown name throws, and Main prints the
            // exception as an error without settling.
            case "key": EngineHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), Arg(w, 1), true)); return null;
            // This takes the raw text after the word, so inner spacing survives, unlike `rest`.
            case "gui": EngineHost.PressGUIButton(line.Substring(3).Trim()); return null;
            // Exactly N frames run here. Main still settles afterwards, so more frames can follow.
            case "frames": Frames(int.Parse(Arg(w, 1))); return null;
            case "scene": SceneManager.LoadScene(Arg(w, 1)); return null;
            case "skip":
            {
                // A new GameObject starts active. Adding it to Roots lets Find, Frames and Screen
                // walk it; the buttons are listed in the order given.
                GameObject go = new GameObject("HeaderSkip");
                go.AddComponent<Draw.HeaderSkip>().buttonsToPress.AddRange(w.Skip(1));
                Scenes.Roots.Add(go);
                return null;
            }
            // "scan" on its own sets null. Otherwise everything after the word becomes the code,
            // inner spaces included.
            case "scan": EasyCodeScanner.NextCode = w.Length > 1 ? line.Substring(4).Trim() : null; return null;
            default: return "unknown command; " + Help;
        }
    }

    /// <summary>
    /// A missing argument becomes "". Lookups then fail with the command's own message instead of
    /// an index error.
    /// </summary>
    static string Arg(string[] w, int i) { return i < w.Length ? w[i] : ""; }

    // The n-th active object (tree order) named name or ending with the path name ("Cell/right").
    static GameObject Find(string name, int n = 1)
    {
        // An open popup covers the screen: only its own objects take input.
        GameObject popup = OpenPopup();
        // With a popup open, only the popup's subtree is searched. `n` is decremented only on
        // matches, so it counts matches in depth-first tree order.
        foreach (GameObject go in Visible(popup != null ? new[] { popup } : Scenes.Roots))
            if ((go.name == name || PathOf(go).EndsWith("/" + name)) && --n == 0) return go;
        return null;
    }

    static GameObject OpenPopup()
    {
        // The popup counts as open only when both PopupRoot and its "Popup" child are active in
        // the hierarchy.
        return Visible(new[] { Scenes.PopupRoot }).FirstOrDefault(go => go.name == "Popup");
    }

    static string PathOf(GameObject go)
    {
        // The path is built recursively up to the root, for example "UI Root/HeaderBar/Back".
        return go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
    }

    static IEnumerable<GameObject> Visible(IEnumerable<GameObject> roots)
    {
        // The roots are copied first, so adding a root during a walk does not invalidate the
        // enumeration. Destroyed roots compare equal to null and are skipped. An inactive object
        // hides its whole subtree.
        foreach (GameObject root in roots.ToArray())
            if (root != null && root.activeInHierarchy)
            {
                yield return root;
                foreach (GameObject go in Visible(root.transform.Cast<Transform>().Select(t => t.gameObject)))
                    yield return go;
            }
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n && !EngineHost.QuitRequested; i++)
        {
            EngineHost.RunFrame();
            Thread.Sleep(1);
            // Flash letters are sampled after each frame, so a flash lasting k frames adds k
            // letters.
            NoteFlash();
            // Sounds that started this frame.
            foreach (GameObject go in Visible(Scenes.Roots))
            {
                AudioSource source = go.GetComponent<AudioSource>();
                // HashSet.Add is false while a source is still tracked, so a long sound is listed
                // once. It is listed again only after a frame where it was seen stopped.
                if (source != null && source.isPlaying && playing.Add(source)) sounds.Add(source.clip.name);
                else if (source != null && !source.isPlaying) playing.Remove(source);
            }
        }
    }

    // Runs frames until the screen has stayed the same for a while with no coroutine pending (or
    // for much longer while one runs for good, such as a colour flash).
    static void Settle()
    {
        string last = null;
        int same = 0;
        // Settling is capped at 3000 frames even if the screen keeps changing.
        for (int i = 0; i < 3000 && !EngineHost.QuitRequested; i++)
        {
            Frames(1);
            // The non-final screen is used so that flashes, sounds and Shown entries are left for
            // the printed screen.
            string now = Screen(false);
            same = now == last ? same + 1 : 0;
            last = now;
            bool waiting = now.Contains("Please Wait");
            // A normal screen settles after 30 unchanged frames with no coroutine pending, or
            // after 300 unchanged frames regardless. While "Please Wait" shows, 1000 unchanged
            // frames are needed, and that count already passes the 300 test.
            if (same >= (waiting ? 1000 : 30) && (EngineHost.PendingCoroutines == 0 || same >= 300)) break;
        }
    }

    // Keeps the letters a colour flash (Draw.UpdateColor) has shown, one per frame.
    static void NoteFlash()
    {
        foreach (GameObject go in Visible(Scenes.Roots))
            if (go.GetComponent<Draw.UpdateColor>() != null)
            {
                // Every UpdateColor object is assumed to carry a UIWidget as well; the Flash
                // object in Scenes has a UISprite.
                Color c = go.GetComponent<UIWidget>().color;
                // Each channel above half adds a bit (red 1, green 2, blue 4) that indexes the
                // letter string. Colour (1,1,0) gives index 3; (0,0,1) gives index 4.
                flashes.Append("KRGYBMCW"[(c.r > 0.5f ? 1 : 0) + (c.g > 0.5f ? 2 : 0) + (c.b > 0.5f ? 4 : 0)]);
            }
    }

    // What a screen would show: the scene and panel, the account, the popup, then the visible
    // labels, inputs, toggles, wheels and buttons; with final set, also what was shown through
    // OpenURL or a movie and the flash letters since the last print.
    static string Screen(bool final)
    {
        var sb = new StringBuilder();
        // Only the first Header found is reported. Its nextPanel names the panel line.
        Draw.Header header = UnityEngine.Object.FindObjectOfType<Draw.Header>();
        sb.Append("== scene " + SceneManager.GetActiveScene().name);
        if (header != null && header.nextPanel != null) sb.Append(" | panel " + header.nextPanel.name);
        // When OzobaseManager.Inst is null, or it has no Account, the account part is left out.
        var account = Jalvavel.Ozobase.OzobaseManager.Inst?.Account;
        if (account != null)
            sb.Append(account.UserIsSignedIn ? " | signed in: " + account.Username + (account.IsChildAccount ? " (child)" : " (adult)") : " | signed out");
        sb.AppendLine();
        GameObject popup = OpenPopup();
        if (popup != null)
        {
            // The popup must have children named "Title" and "Text", which Scenes.Kept builds. The
            // text is shown only while its object is itself active.
            UILabel text = popup.transform.FindChild("Text").GetComponent<UILabel>();
            sb.AppendLine("popup: " + popup.transform.FindChild("Title").GetComponent<UILabel>().text
                + (text.gameObject.activeSelf ? " - " + text.text.Replace("\n", " ") : ""));
            // Labels are left out here because the title and text are already printed. Replacing
            // the two-space indent marks the popup's lines with "| " so they read as nested under
            // it.
            sb.Append(Describe(Visible(new[] { popup }).Where(go => go.GetComponent<UILabel>() == null)).Replace("  ", "  | "));
        }
        // PopupRoot is excluded so popup contents are not listed a second time.
        sb.Append(Describe(Visible(Scenes.Roots.Where(r => r != Scenes.PopupRoot))));
        // The scanner example draws with the immediate-mode GUI: its button and its text area
        // (the text the stand-in's GUI.TextArea is given, kept in the script's dataStr).
        if (UnityEngine.Object.FindObjectOfType<EasyCodeScannerExample>() != null)
            sb.AppendLine("  gui: [Launch scanner]  text area: " + typeof(EasyCodeScannerExample)
                .GetField("dataStr", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        if (final)
        {
            if (flashes.Length > 0) sb.AppendLine("flash: " + Last(flashes.ToString(), 60));
            // Both buffers are emptied even when nothing was printed, so each final screen reports
            // only what came after the previous one.
            flashes.Clear();
            if (sounds.Count > 0) sb.AppendLine("sound: " + string.Join(", ", sounds));
            sounds.Clear();
            // Only entries added to EngineHost.Shown since the last final screen are printed, and
            // each is printed once.
            for (; shownPrinted < EngineHost.Shown.Count; shownPrinted++) sb.AppendLine("shown: " + EngineHost.Shown[shownPrinted]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A 65-letter string keeps its last 60 letters behind "...". Strings of 60 or fewer are
    /// unchanged.
    /// </summary>
    static string Last(string s, int n) { return s.Length > n ? "..." + s.Substring(s.Length - n) : s; }

    static string Describe(IEnumerable<GameObject> objects)
    {
        var lines = new StringBuilder();
        var buttons = new List<string>();
        foreach (GameObject go in objects)
        {
            UILabel label = go.GetComponent<UILabel>();
            UIInput input = go.GetComponent<UIInput>();
            UIToggle toggle = go.GetComponent<UIToggle>();
            UICenterOnChild wheel = go.GetComponent<UICenterOnChild>();
            UIPanel panel = go.GetComponent<UIPanel>();
            // A label is listed when enabled, not inside a wheel, non-empty and not fully
            // transparent.
            if (label != null && label.enabled && !InWheel(go.transform) && !string.IsNullOrEmpty(label.text) && label.color.a > 0)
                lines.AppendLine("  " + go.name + ": " + Shorten(label.text));
            if (input != null) lines.AppendLine("  [" + go.name + ": " + input.value + "]");
            if (toggle != null) lines.AppendLine("  (" + (toggle.value ? "x" : " ") + ") " + go.name);
            if (wheel != null && wheel.centeredObject != null)
            {
                // The centred item, between its neighbours on the wheel.
                var items = wheel.transform.Cast<Transform>().ToList();
                int at = items.IndexOf(wheel.centeredObject.transform);
                // Only items within two places of the centre are kept. With the centre at index 3
                // of 7 items, indices 1 to 5 show, and index 3 is bracketed.
                lines.AppendLine("  <" + go.name + ": " + string.Join(" ", items.Select((t, i) => Math.Abs(i - at) > 2 ? null
                    : (i == at ? "[" : "") + t.GetComponentInChildren<UILabel>().text + (i == at ? "]" : "")).Where(x => x != null)) + ">");
            }
            // Any UIPanel below full alpha is reported with its alpha to two decimals, for example
            // 0.35.
            if (panel != null && panel.alpha < 1) lines.AppendLine("  " + go.name + " (fading, alpha " + panel.alpha.ToString("0.00") + ")");
            RotateCollider carousel = go.GetComponent<RotateCollider>();
            if (carousel != null)
            {
                // The child with the smallest absolute local x counts as in front. OrderBy is
                // stable, so ties go to the first child.
                Transform front = carousel.transform.Cast<Transform>().OrderBy(t => Math.Abs(t.localPosition.x)).FirstOrDefault();
                if (front != null) lines.AppendLine("  " + go.name + " shows " + front.name);
            }
            // Clickable objects are those with a UIButtonMessage or an OnClickCall, or a
            // "Blocker"-tagged object with a TriggerController. Toggles are left out because they
            // already print as "( )" or "(x)".
            if (toggle == null && (go.GetComponent<UIButtonMessage>() != null || go.GetComponent<Scenes.OnClickCall>() != null
                || (go.tag == "Blocker" && go.GetComponent<Luck.TriggerController>() != null)))
                buttons.Add(go.name + (Selected(go.GetComponent<UIButton>()) ? "*" : ""));
        }
        // Buttons go on one line after all other lines, in tree order; a "*" marks Selected.
        if (buttons.Count > 0) lines.AppendLine("  buttons: " + string.Join(" ", buttons));
        return lines.ToString();
    }

    // A wheel shows only its centred item.
    static bool InWheel(Transform t)
    {
        // The walk starts at `t` itself and climbs, so any label under a wheel's grid is hidden
        // from the plain label list.
        for (; t != null; t = t.parent) if (t.GetComponent<UICenterOnChild>() != null) return true;
        return false;
    }

    // A button drawn as chosen: disabled (TuneUp), showing its pressed sprite, or highlighted.
    static bool Selected(UIButton b)
    {
        // In Scenes, the LuckMenu player-count buttons start with normal "countOff" and pressed
        // "countOn". They show "*" only once their normal sprite has become "countOn".
        return b != null && (b.state == UIButtonColor.State.Disabled
            || (!string.IsNullOrEmpty(b.pressedSprite) && b.normalSprite == b.pressedSprite) || b.defaultColor == Scenes.Highlight);
    }

    // The first line, with the toolkit's colour markup ("[739325]") written as a note.
    static string Shorten(string text)
    {
        // Only the first colour code is reported, but every code is stripped from the text.
        Match colour = Regex.Match(text, @"\[([0-9A-Fa-f]{6})\]");
        if (colour.Success) text = Regex.Replace(text, @"\[[0-9A-Fa-f]{6}\]", "") + " (colour " + colour.Groups[1].Value + ")";
        string first = text.Split('\n')[0];
        // Text is cut to its first line. A first line longer than 90 characters keeps 90 plus
        // "..."; otherwise " ..." is added when more lines follow.
        return first.Length > 90 ? first.Substring(0, 90) + "..." : first + (text.Contains('\n') ? " ..." : "");
    }
}
