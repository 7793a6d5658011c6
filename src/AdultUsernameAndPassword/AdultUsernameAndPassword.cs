/*
 * Registration step that checks an adult's user name, password and confirmation, then asks the
 * account service whether the name may be registered. Next calls GetStateStepError first, which
 * reports the first failing check. PostProcess runs only when every check passes and copies the
 * values into the shared context.
 */
using System;
using UnityEngine;
using Jalvavel.Ozobase;

namespace AdultUsernameAndPassword
{
    public class AdultUsernameAndPassword : RegistrationStep
    {
        [SerializeField]
        private UIInput usernameField;
        [SerializeField]
        private UIInput passwordField;
        [SerializeField]
        private UIInput passwordConfirmField;

        protected override void Reset()
        {
            usernameField.value = string.Empty;
            passwordField.value = string.Empty;
            passwordConfirmField.value = string.Empty;
        }

        protected override string GetStateStepError()
        {
            // The name is trimmed before validation, and the ?. passes null on to IsValidName when
            // the field has no value.
            if(!Names.IsValidName(usernameField.value?.Trim()))
            {
                return "Please choose a user name must be at least 2 characters.";
            }

            if (!Jalvavel.Ozobase.Account.IsValidPassword(passwordField.value))
            {
                return "Please choose a password with at least 6 characters.";
            }

            if (string.IsNullOrEmpty(passwordConfirmField.value))
            {
                return "Your password confirmation needs to match your password.";
            }
            if (!string.Equals(passwordField.value, passwordConfirmField.value))
            {
                return "Your password confirmation needs to match your password.";
            }

            return null;
        }

        protected override void PostProcess(RegistrationStep.Context context, Action<string> onResult)
        {
            context.Password = passwordField.value;
            // Trimmed the same way as during validation, so the stored name is the one that was
            // checked.
            context.Username = usernameField.value.Trim();
            AccountUtil.CheckIfOkayToRegisterWithUsername(OzobaseManager.Inst.Account, context.IsChild, context.Username, 
                resultErr =>
                {
                    if(!string.IsNullOrEmpty(resultErr))
                    {
                        // A rejected name is removed from the shared context so no later step
                        // registers with it; the error then reaches Next, which shows it and stays
                        // on this panel.
                        context.Username = null;
                    }
                    onResult(resultErr);
                });
        }
    }
}
