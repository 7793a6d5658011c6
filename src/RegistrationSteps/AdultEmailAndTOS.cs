/*
 * Adult registration step that requires a plausible email address and a ticked terms-of-service
 * box, then stores the email in the shared context; OnTOS opens the terms page in the browser.
 */
using UnityEngine;

namespace RegistrationSteps
{
    public class AdultEmailAndTOS : RegistrationStep
    {
        [SerializeField]
        private UIInput emailField;
        [SerializeField]
        private UIToggle checkbox;

        public void OnTOS()
        {
            Application.OpenURL("http://vendor.example/TOS-app");
        }

        protected override void Reset()
        {
            emailField.value = string.Empty;
        }

        protected override string GetStateStepError()
        {
            if (!Jalvavel.Util.LiberalEmailTest(emailField.value))
            {
                return "Please provide a valid email address.";
            }

            // The email is checked first, so only the email message shows when both are wrong.
            if(!checkbox.value)
            {
                return "Please click the check box to indicate that you agree with our terms of service.";
            }

            return null;
        }

        protected override void PostProcess(RegistrationStep.Context context, System.Action<string> onResult)
        {
            context.Email = emailField.value;
            onResult(null);
        }
    }
}
