/*
 * Child-branch step that validates a password and its confirmation and stores the password in the
 * shared context. Unlike the adult step it asks for no name, since the child's name comes from the
 * username pickers.
 */
using System;
using UnityEngine;
using Jalvavel.Ozobase;

namespace RegistrationSteps
{
    public class ChildPassword : RegistrationStep
    {
        [SerializeField]
        private UIInput passwordField;
        [SerializeField]
        private UIInput passwordConfirmField;

        protected override void Reset()
        {
            passwordField.value = string.Empty;
            passwordConfirmField.value = string.Empty;
        }

        protected override string GetStateStepError()
        {

            // Checked first, so a weak password is reported before any confirmation problem.
            if (!Jalvavel.Ozobase.Account.IsValidPassword(passwordField.value))
            {
                return "Please choose a password with at least 6 characters.";
            }

            // An empty confirmation fails with the same message as a mismatch.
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

        protected override void PostProcess(Context context, Action<string> onResult)
        {
            context.Password = passwordField.value;
            onResult(null);
        }
    }
}
