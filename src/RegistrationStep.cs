/*
 * Base class for one panel of a registration wizard, with steps chained through nextStep and
 * sharing one Context that each step fills in. StartRegistration resets the whole chain and shows
 * the first panel. Next validates with GetStateStepError and runs the possibly asynchronous
 * PostProcess behind a wait popup. On success it hands the same context and scene controller to
 * the next step before switching to its panel. Subclasses override Reset, OnIsVisible,
 * GetStateStepError and PostProcess; the defaults accept everything and report success at once.
 */
using System;
using UnityEngine;

public class RegistrationStep : MonoBehaviour
{
    [SerializeField]
    protected RegistrationStep nextStep;

    private Context context;
    private BaseSceneController sceneController;

    public void StartRegistration(BaseSceneController sceneController)
    {
        ResetAll();
        this.sceneController = sceneController;
        context = new Context();
        sceneController.SwitchPanel(gameObject.name, true);
    }

    public void Next()
    {
        var stateStepError = GetStateStepError();
        if (string.IsNullOrEmpty(stateStepError))
        {
            PopupMgr.ShowPopup("Please Wait...", string.Empty, PopupMgr.Style.process);
            // PostProcess has to call onResult to close the wait popup; null or empty means
            // success, and any other text is shown as the error while the panel stays put.
            PostProcess(context, procError =>
            {
                PopupMgr.HidePopup();
                if (string.IsNullOrEmpty(procError))
                {
                    // A null nextStep marks the last step: the popup closes and the panel does not
                    // change.
                    if (nextStep != null)
                    {
                        // Passing the same Context object is what lets later steps read what
                        // earlier ones stored.
                        nextStep.context = context; 
                        nextStep.sceneController = sceneController;
                        sceneController.SwitchPanel(nextStep.gameObject.name);
                    }
                }
                else
                {
                    PopupMgr.ShowPopup("Ooops!", procError, PopupMgr.Style.oops);
                }

            });
        }
        else
        {
            PopupMgr.ShowPopup("Ooops!", stateStepError, PopupMgr.Style.oops);
        }
    }

    public void ResetAll()
    {
        this.sceneController = null;
        // Reset runs before nextStep is followed, so a step whose Reset changes nextStep (as
        // Birthday does) decides which steps get reset after it.
        Reset();
        if (nextStep != null)
        {
            nextStep.ResetAll();
        }
        context = new Context();
    }

    public static void SetGridOptions(UIGrid grid, string[] options)
    {
        if (options.Length == 0)
        {
            Debug.LogError("Cannot instantiate selection grid with 0 elements -- aborting");
            return;
        }
        // Extra items are removed from the front until the count matches; for example, five items
        // and three options leave three, which are then relabelled.
        while (grid.transform.childCount > options.Length)
        {
            grid.RemoveChild(grid.GetChild(0));
        }
        // The first remaining item is the template for any items that must be added.
        var prefab = grid.GetChild(0);
        for (int i = 0; i < options.Length; ++i)
        {
            var item = grid.GetChild(i);
            if (item == null)
            {
                item = ((GameObject)Instantiate(prefab.gameObject, new Vector3(0, 0, 0), Quaternion.identity)).transform;
                grid.AddChild(item);
                item.localScale = new Vector3(1, 1, 1);
            }
            var itemGo = item.gameObject;
            itemGo.name = "Item " + options[i];
            itemGo.GetComponentInChildren<UILabel>().text = options[i];
        }
    }

    protected virtual void Reset()
    {
    }

    protected virtual void OnIsVisible(Context context)
    {
    }

    protected virtual string GetStateStepError()
    {
        return null;
    }

    protected virtual void PostProcess(Context context, Action<string> onResult)
    {
        onResult(null);
    }

    private void OnEnable()
    {
        // Unity calls OnEnable each time the panel becomes active; context is non-null once
        // ResetAll or a previous step has set it.
        if (context != null)
        {
            OnIsVisible(context);
        }
    }

    public class Context
    {
        public bool IsChild;
        public DateTime Birthdate;
        public string Username;
        public string Email;
        public string Password;
        public string Avatar;
        public string[] ChildUsernameOptions1;
        public string[] ChildUsernameOptions2;
        public string[] ChildUsernameOptions3;
    }
}
