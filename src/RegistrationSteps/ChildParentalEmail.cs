/*
 * Child-branch registration step that requires a plausible email address and stores it in the
 * context's Email field, which the account registration later receives.
 */
using UnityEngine;

namespace RegistrationSteps
{
    public class ChildParentalEmail : RegistrationStep
    {
        [SerializeField]
        private UIInput emailField;
 
        protected override void Reset()
        {
            emailField.value = string.Empty;
        }

        protected override string GetStateStepError()
        {
            return Jalvavel.Util.LiberalEmailTest(emailField.value) ? null : "Please provide a valid email address.";
        }

        protected override void PostProcess(RegistrationStep.Context context, System.Action<string> onResult)
        {
            context.Email = emailField.value;
            onResult(null);
        }
    }
}
