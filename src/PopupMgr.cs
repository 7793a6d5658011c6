using System;
using UnityEngine;

/// <summary>
/// The scene's popup: a title, a text, an optional picture and a "don't show again" toggle. It sits
/// on an active object of the scene and shows or hides its popup object; the close button sends
/// Close to it.
/// </summary>
public class PopupMgr : MonoBehaviour
{
    public enum Style
    {
        process,
        oops,
        help
    }

    [SerializeField] private GameObject popup;
    [SerializeField] private UILabel titleLabel;
    [SerializeField] private UILabel textLabel;
    /// <summary>Decoration per style, in Style order (a spinner, an error mark, a help mark); any may be null.</summary>
    [SerializeField] private GameObject[] styleObjects = new GameObject[0];
    /// <summary>The close button, hidden while a process popup waits for HidePopup.</summary>
    [SerializeField] private GameObject closeButton;
    [SerializeField] private UIToggle dontShowAgain;

    private string prefsKey;
    private Action onClose;
    private GameObject picture;

    public static void ShowPopup(string title, string text, Style style, string prefsKey = null, Action onClose = null, GameObject picture = null)
    {
        PopupMgr mgr = FindObjectOfType<PopupMgr>();
        if (mgr == null)
        {
            Debug.LogWarning("PopupMgr: no popup in the scene for " + title + ": " + text);
            return;
        }
        mgr.Show(title, text, style, prefsKey, onClose, picture);
    }

    public static void HidePopup()
    {
        PopupMgr mgr = FindObjectOfType<PopupMgr>();
        if (mgr != null)
        {
            mgr.Close();
        }
    }

    private void Show(string title, string text, Style style, string prefsKey, Action onClose, GameObject picture)
    {
        if (this.picture != null && this.picture != picture)
        {
            this.picture.SetActive(false);
        }
        this.prefsKey = prefsKey;
        this.onClose = onClose;
        this.picture = picture;

        titleLabel.text = title ?? string.Empty;
        textLabel.text = text ?? string.Empty;
        textLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
        if (picture != null)
        {
            picture.SetActive(true);
        }
        for (int i = 0; i < styleObjects.Length; i++)
        {
            if (styleObjects[i] != null)
            {
                styleObjects[i].SetActive(i == (int)style);
            }
        }
        if (closeButton != null)
        {
            closeButton.SetActive(style != Style.process);
        }
        if (dontShowAgain != null)
        {
            dontShowAgain.value = false;
            dontShowAgain.gameObject.SetActive(!string.IsNullOrEmpty(prefsKey));
        }
        popup.SetActive(true);
    }

    /// <summary>
    /// Hides the popup. With the toggle on, 0 is stored under the popup's key (Help then stays
    /// quiet); then the popup's onClose runs.
    /// </summary>
    public void Close()
    {
        if (!popup.activeSelf)
        {
            return;
        }
        popup.SetActive(false);
        if (picture != null)
        {
            picture.SetActive(false);
            picture = null;
        }
        if (!string.IsNullOrEmpty(prefsKey) && dontShowAgain != null && dontShowAgain.value)
        {
            PlayerPrefs.SetInt(prefsKey, 0);
            PlayerPrefs.Save();
        }
        Action closed = onClose;
        onClose = null;
        prefsKey = null;
        if (closed != null)
        {
            closed();
        }
    }
}
