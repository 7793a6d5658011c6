/*
 * Child-branch step that lets the flow continue only once the terms checkbox is ticked; Reset
 * unticks it and OnTOS opens the terms page.
 */
using UnityEngine;

namespace RegistrationSteps
{
    public class ChildTOS : RegistrationStep
    {

        [SerializeField]
        private UIToggle checkbox;

        public void OnTOS()
        {
            Application.OpenURL("http://vendor.example/TOS-app");
        }

        protected override void Reset()
        {
            checkbox.value = false;
        }

        protected override string GetStateStepError()
        {
            return checkbox.value ? null : "Please click the check box to indicate that you agree with our terms of service.";
        }
    }
}
