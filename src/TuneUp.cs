using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Shows one settings section at a time; each outer press first resets everything through hide,
/// then selects its own button and panel.
/// </summary>
public class TuneUp : MonoBehaviour {

    [SerializeField] private GameObject calibrate;
    [SerializeField] private GameObject tuneMotors;
    [SerializeField] private GameObject colorPicker;
    [SerializeField] private GameObject defaultSpeed;
    [SerializeField] private GameObject shutOff;
    [SerializeField] private GameObject reset;
    [SerializeField] private GameObject tuneMotorsButton;

    [SerializeField] private GameObject flash;

    [SerializeField] private GameObject startButton;
    [SerializeField] private GameObject header;

    [SerializeField] private List<UIButton> innerChoices;

    /// <summary>
    /// These defaults apply only until the scene stores its own values in the Inspector, which then
    /// take precedence.
    /// </summary>
    [SerializeField] private string motorColors = "RCMYMC";
    [SerializeField] private string colorColors = "CCRGCBCR";
    [SerializeField] private string slowColors = "CCRRCKCRGCBMR";
    [SerializeField] private string cruiseColors = "CCRRMKMRGCBMR";
    [SerializeField] private string fastColors = "CCRRYKYRGCBMR";
    [SerializeField] private string sec30Colors = "CCRRGCKCR";
    [SerializeField] private string sec90Colors = "CCRRGCKMR";
    [SerializeField] private string sec180Colors = "CCRRGCKYR";
    [SerializeField] private string resetColors = "CCRGCBMKCYR";

    void Start() {
        hide();
    }

    void OnEnable() {
        // Only enable tunening for motors on larger screen devices. NOTE: The hit detection on a small screen device is very touchy
        if (Screen.dpi == 0 || screen_size_in_inches() < 9) {
            tuneMotorsButton.SetActive(false);
        }
    }

    /// <summary>
    /// Diagonal in inches, e.g. 1536x2048 at 264 dpi gives 5.82 by 7.76, about 9.7.
    /// </summary>
    float screen_size_in_inches() {
        float wi = Screen.width / Screen.dpi;
        float hi = Screen.height / Screen.dpi;
        return Mathf.Sqrt(wi * wi + hi * hi);
    }

    // This hides all of the tuneup buttons, unselects all of the outer buttons, and hides the inner choices
    void hide() {
        calibrate.gameObject.SetActive(false);
        tuneMotors.gameObject.SetActive(false);
        colorPicker.gameObject.SetActive(false);
        defaultSpeed.gameObject.SetActive(false);
        shutOff.gameObject.SetActive(false);
        reset.gameObject.SetActive(false);

        flash.SetActive(false);
        // Resetting the code means sections that set none of their own do not keep the previous
        // section's colours.
        flash.GetComponent<Draw.UpdateColor>().SetColors("W");

        startButton.SetActive(false);

        // Only active children are returned, so buttons inside the panels just hidden are left as
        // they are.
        foreach (UIButton button in this.gameObject.GetComponentsInChildren<UIButton>()) {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        header.SetActive(true);
    }

    //When a button is pressed, show the correct section and highlight the correct button, and change the color shown
    public void press_calibrate(GameObject obj) {
        // hide must run first because it re-enables every button, which would undo the selection
        // made below.
        hide();
        // Disabling the pressed button keeps it highlighted and makes a second press of the
        // current section do nothing.
        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
        calibrate.SetActive(true);
    }

    public void press_tune(GameObject obj) {
        hide();
        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
        tuneMotors.SetActive(true);
        startButton.SetActive(true);
        // Only the motor section hides the header; hide shows it again on the next section change.
        header.SetActive(false);

        flash.GetComponent<Draw.UpdateColor>().SetColors(motorColors);
    }

    public void press_color(GameObject obj) {
        hide();
        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
        colorPicker.SetActive(true);
        startButton.SetActive(true);

        flash.GetComponent<Draw.UpdateColor>().SetColors(colorColors);
    }

    public void press_speed(GameObject obj) {
        hide();
        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
        defaultSpeed.SetActive(true);
        startButton.SetActive(true);
    }

    public void press_shutoff(GameObject obj) {
        hide();
        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
        shutOff.SetActive(true);
        startButton.SetActive(true);
    }

    public void press_reset(GameObject obj) {
        hide();
        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
        reset.SetActive(true);
        startButton.SetActive(true);

        flash.GetComponent<Draw.UpdateColor>().SetColors(resetColors);
    }

    // Sepaarte function for the inner choice of color
    public void press_slow(GameObject obj) {
        // Inner choices skip hide, so the open panel and its outer selection stay; only the colour
        // code and inner highlight change.
        flash.GetComponent<Draw.UpdateColor>().SetColors(slowColors);

        // No select circle on the inner selection. We have to show the icon unpressed
        foreach (UIButton button in innerChoices)
        {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
    }

    public void press_cruise(GameObject obj) {
        flash.GetComponent<Draw.UpdateColor>().SetColors(cruiseColors);

        // No select circle on the inner selection. We have to show the icon unpressed
        foreach (UIButton button in innerChoices)
        {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
    }

    public void press_fast(GameObject obj) {
        flash.GetComponent<Draw.UpdateColor>().SetColors(fastColors);

        // No select circle on the inner selection. We have to show the icon unpressed
        foreach (UIButton button in innerChoices)
        {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
    }

    public void press_sec30(GameObject obj) {
        flash.GetComponent<Draw.UpdateColor>().SetColors(sec30Colors);

        // No select circle on the inner selection. We have to show the icon unpressed
        foreach (UIButton button in innerChoices)
        {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
    }

    public void press_sec90(GameObject obj) {
        flash.GetComponent<Draw.UpdateColor>().SetColors(sec90Colors);

        // No select circle on the inner selection. We have to show the icon unpressed
        foreach (UIButton button in innerChoices)
        {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
    }

    public void press_sec180(GameObject obj) {
        flash.GetComponent<Draw.UpdateColor>().SetColors(sec180Colors);

        // No select circle on the inner selection. We have to show the icon unpressed
        foreach (UIButton button in innerChoices)
        {
            button.SetState(UIButtonColor.State.Normal, true);
            button.enabled = true;
        }

        obj.GetComponent<UIButton>().enabled = false;
        obj.GetComponent<UIButton>().SetState(UIButtonColor.State.Disabled, true);
    }

    //Called when the execute button is pressed, to turn th eflash on
    public void execute() {
        // The flash stays off until start is pressed and is turned off again by hide on any
        // section change.
        flash.SetActive(true);
    }


}
