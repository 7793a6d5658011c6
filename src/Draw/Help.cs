/*
 * Shows a help popup whose title, text, picture and PlayerPrefs key are set in the inspector.
 * HelpDialogIfOn shows it only when the key is absent or holds 1. HelpDialog passes the text when
 * non-empty, otherwise null text plus the alternate picture, and always hands the key to PopupMgr.
 */
using UnityEngine;
using eltero;

namespace Draw
{
public class Help : MonoBehaviour 
{ 
    [SerializeField]
    string helpTitle;

    [SerializeField]
    string helpText;

    [SerializeField]
    GameObject helpAltPicture;

    [SerializeField]
    string helpPlayerPrefsKey;

    public void HelpDialogIfOn(GameObject obj)
    {
        if (!PlayerPrefs.HasKey(this.helpPlayerPrefsKey) ||
            PlayerPrefs.GetInt(this.helpPlayerPrefsKey) == 1)
        {
            HelpDialog(obj);
        }
    }

    public void HelpDialog(GameObject obj)
    {
        if (this.helpText.Length > 0)
        {
            PopupMgr.ShowPopup(this.helpTitle, 
                this.helpText, 
                PopupMgr.Style.help, 
                this.helpPlayerPrefsKey);
        }
        else
        {
            PopupMgr.ShowPopup(this.helpTitle, 
                null,
                PopupMgr.Style.help, 
                this.helpPlayerPrefsKey,
                null,
                this.helpAltPicture);
        }
    }
}
}
