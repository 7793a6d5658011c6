/*
 * Child-branch step that builds a username from one part chosen in each of three scrolling
 * pickers, filled with the option lists Birthday stored in the context. The pickers are filled
 * once per reset, on the first showing, and centred a few frames later. The chosen parts are
 * joined and checked with the account service before the flow moves on.
 */
using System;
using System.Collections;
using UnityEngine;

namespace RegistrationSteps
{
    public class ChildUsername : RegistrationStep
    {
        [SerializeField]
        private UICenterOnChild usernameOptions1;
        [SerializeField]
        private UICenterOnChild usernameOptions2;
        [SerializeField]
        private UICenterOnChild usernameOptions3;


        private UIGrid usernameOptionsGrid1;
        private UIGrid usernameOptionsGrid2;
        private UIGrid usernameOptionsGrid3;

        private bool needsToSetUsernameOptions;

        protected override void Reset()
        {
            // Set by every reset so the next showing fills the pickers from fresh context data.
            needsToSetUsernameOptions = true;
        }

        protected override void OnIsVisible(RegistrationStep.Context context)
        {
            // Filling only once keeps the user's picks when the panel is shown again later.
            if (needsToSetUsernameOptions)
            {
                needsToSetUsernameOptions = false;
                // The grids are looked up on first use and kept afterwards.
                if (usernameOptionsGrid1 == null || usernameOptionsGrid2 == null || usernameOptionsGrid3 == null)
                {
                    usernameOptionsGrid1 = usernameOptions1.transform.parent.GetComponentInChildren<UIGrid>();
                    usernameOptionsGrid2 = usernameOptions2.transform.parent.GetComponentInChildren<UIGrid>();
                    usernameOptionsGrid3 = usernameOptions3.transform.parent.GetComponentInChildren<UIGrid>();
                }
                StartCoroutine(PopulateUsernames(context.ChildUsernameOptions1, context.ChildUsernameOptions2, context.ChildUsernameOptions3));
            }
        }
        
        protected override void PostProcess(RegistrationStep.Context context, Action<string> onResult)
        {
            context.Username = Username;
            Jalvavel.Ozobase.AccountUtil.CheckIfOkayToRegisterWithUsername(Jalvavel.Ozobase.OzobaseManager.Inst.Account, context.IsChild, context.Username,
                resultErr =>
                {
                    if (!string.IsNullOrEmpty(resultErr))
                    {
                        // A rejected name is cleared from the context before the error is handed
                        // to Next.
                        context.Username = null;
                    }
                    onResult(resultErr);
                });
        }

        private string Username
        {
            get
            {
                try
                {
                    // Parts are joined with no separator; for example, picks "Blue", "Sky" and
                    // "Fox" give "BlueSkyFox".
                    return (FindGridItemLabelText(usernameOptions1.centeredObject)
                               + FindGridItemLabelText(usernameOptions2.centeredObject)
                               + FindGridItemLabelText(usernameOptions3.centeredObject));
                }
                catch
                {
                    Debug.LogError("Could not parse child usename choice");
                    return string.Empty;
                }
            }
        }

        IEnumerator PopulateUsernames(string[] options1, string[] options2, string[] options3)
        {
            // Each list is reversed before display, so the first option in the context sits at the
            // last grid index.
            SetGridOptions(usernameOptionsGrid1, Reverse(options1));
            SetGridOptions(usernameOptionsGrid2, Reverse(options2));
            SetGridOptions(usernameOptionsGrid3, Reverse(options3));
            // Wait till the easy fonts are read in before we center the items.  Otherwise, the text is too wide and
            // messes up the simple math for centering on a particular item.
            yield return null; // Wait until easy font has had a chance to instantiate
            yield return null; // Wait until the frame after the easy fonts instantiate
            yield return null;
            // Centring on the last index therefore starts each picker on the first option: for {a,
            // b, c} the grid holds c, b, a, and index 2 is a.
            usernameOptions1.CenterOn(usernameOptionsGrid1.GetChild((options1.Length - 1)));
            usernameOptions2.CenterOn(usernameOptionsGrid2.GetChild((options2.Length - 1)));
            usernameOptions3.CenterOn(usernameOptionsGrid3.GetChild((options3.Length - 1)));
        }

        private static string FindGridItemLabelText(GameObject item)
        {
            var label = item.GetComponentInChildren<UILabel>();
            return label ? label.text : "????";
        }
        private static T[] Reverse<T>(T[] arr)
        {
            // Returns a new array, leaving the context's lists in their original order for any
            // later refill.
            var toReturn = new T[arr.Length];
            for (int i = 0; i < arr.Length; ++i)
            {
                toReturn[i] = arr[arr.Length - 1 - i];
            }
            return toReturn;
        }
    }
}
