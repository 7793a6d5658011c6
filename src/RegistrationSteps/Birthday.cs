/*
 * First registration step: reads a date from three scrolling pickers for year, month and day. It
 * rejects dates that cannot be built or that lie in the future, and picks the adult or child
 * branch as the next step from that date. Start fills the pickers once, SetDefaultDate centres
 * them a few frames after each showing, and BirthDate reads the centred labels back. For children
 * it also fetches three lists of username parts that the child username step later shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RegistrationSteps
{
    public class Birthday : RegistrationStep
    {

        [SerializeField]
        private RegistrationStep adultFlow;
        [SerializeField]
        private RegistrationStep childFlow;
        [SerializeField]
        private UICenterOnChild birthdayMonth;
        [SerializeField]
        private UICenterOnChild birthdayDay;
        [SerializeField]
        private UICenterOnChild birthdayYear;

        private UIGrid monthGrid;
        private UIGrid yearGrid;
        private UIGrid dayGrid;
        private static string[] monthStrings = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

        protected override void Reset()
        {
            // Base ResetAll follows only nextStep, which this sets to null, so both branches are
            // reset here explicitly.
            adultFlow.ResetAll();
            childFlow.ResetAll();
            nextStep = null;
        }

        protected override void OnIsVisible(RegistrationStep.Context context)
        {
            StartCoroutine(SetDefaultDate());
            // Clearing the branch on every showing means Next moves on only after PostProcess has
            // chosen one again.
            nextStep = null;
        }

        protected override string GetStateStepError()
        {
            Debug.Log(BirthDate);
            // An unparsable pick yields DateTime.MaxValue, which also fails this check.
            return (BirthDate <= DateTime.Now) ? null : "Please choose a valid birthday.";
        }

        protected override void PostProcess(RegistrationStep.Context context, Action<string> onResult)
        {
            context.Birthdate = BirthDate;
            context.IsChild = Jalvavel.Ozobase.AccountUtil.IsChildBirthDate(context.Birthdate);
            if (context.IsChild)
            {
                // The three lists arrive asynchronously, and all of them must be non-null for the
                // child branch to be taken.
                Jalvavel.Ozobase.OzobaseManager.Inst.Account.GetChildUsernameOptions((opt1, opt2, opt3) =>
                {
                    if (opt1 == null || opt2 == null || opt3 == null)
                    {
                        onResult("Could not setup registration at this time.  Please try again later!");
                    }
                    else
                    {
                        context.ChildUsernameOptions1 = Jalvavel.Util.ToArray(opt1);
                        context.ChildUsernameOptions2 = Jalvavel.Util.ToArray(opt2);
                        context.ChildUsernameOptions3 = Jalvavel.Util.ToArray(opt3);
                        // nextStep is set before onResult because Next reads it right after the
                        // callback.
                        this.nextStep = childFlow;
                        onResult(null);
                    }
                });
            }
            else
            {
                this.nextStep = adultFlow;
                onResult(null);
            }
        }
        
        private DateTime BirthDate
        {
            get
            {
                try
                {
                    // Any failure gives MaxValue: for example, 30 February makes the DateTime
                    // constructor throw, an unknown month name gives -1 which also throws, and a
                    // missing label gives text that int.Parse rejects.
                    return new DateTime(int.Parse(FindGridItemLabelText(birthdayYear.centeredObject))
                        , MonthStringToInt(FindGridItemLabelText(birthdayMonth.centeredObject))
                        , int.Parse(FindGridItemLabelText(birthdayDay.centeredObject))
                        , 0, 0, 0);
                }
                catch (Exception e)
                {
                    Debug.Log(e.StackTrace);
                    Debug.LogError("Could not parse birthday");
                    return DateTime.MaxValue;
                }
            }
        }

        void CreateGridNumbers(UIGrid grid, int startNum, int endNum)
        {
            // Both directions work: going from the current year Y down to 1900 gives Y - 1900 + 1
            // items, newest first, and going from 1 to 31 gives 31 items.
            int numElems = Math.Abs(endNum - startNum) + 1;

            string[] gridOptions = new string[numElems];
            int dir = endNum > startNum ? 1 : -1;

            for (int i = 0; i < numElems; ++i)
            {
                gridOptions[i] = (startNum + dir * i).ToString();
            }
            SetGridOptions(grid, gridOptions);
        }

        void Start()
        {
            // Done here cause this script seem to init before EasyFontItems
            monthGrid = birthdayMonth.transform.parent.GetComponentInChildren<UIGrid>();
            yearGrid = birthdayYear.transform.parent.GetComponentInChildren<UIGrid>();
            dayGrid = birthdayDay.transform.parent.GetComponentInChildren<UIGrid>();
            CreateGridNumbers(yearGrid, DateTime.Now.Year, 1900);
            CreateGridNumbers(dayGrid, 1, 31);
            SetGridOptions(monthGrid, monthStrings);
        }

        /// Wait till the easy fonts are read in before we center the items.  Otherwise, the text is too wide and
        /// messes up the simple math for centering on a particular item.
        IEnumerator SetDefaultDate()
        {
            yield return null; // Wait until easy font has had a chance to instantiate
            yield return null; // Wait until the frame after the easy fonts instantiate
            yield return null;
            // Child indexes pick the starting selection: day 2, February, and the year 2000, counted
            // back from the current year at the top.
            birthdayDay.CenterOn(dayGrid.GetChild(1));
            birthdayMonth.CenterOn(monthGrid.GetChild(1));
            birthdayYear.CenterOn(yearGrid.GetChild(DateTime.Now.Year - 2000));
        }

        private static int MonthStringToInt(string monthStr)
        {
            // Returns 1 for January up to 12 for December, or -1 for a name not in the list.
            for (int i = 0; i < monthStrings.Length; ++i)
            {
                if (monthStrings[i].Equals(monthStr)) return i + 1;
            }
            return -1;
        }

        private static string FindGridItemLabelText(GameObject item)
        {
            var label = item.GetComponentInChildren<UILabel>();
            // The fallback text fails both int.Parse and the month lookup, so a missing label
            // turns into an invalid date.
            return label ? label.text : "????";
        }
    }
}
