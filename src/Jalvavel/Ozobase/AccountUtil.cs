// Registration helpers used by the sign-up steps: age check, user name check and account creation.
using System;

namespace Jalvavel.Ozobase
{
    public static class AccountUtil
    {
        private const int AdultAge = 13;

        /// <summary>True when someone born on birthDate is under 13 today.</summary>
        public static bool IsChildBirthDate(DateTime birthDate)
        {
            return birthDate.Date.AddYears(AdultAge) > DateTime.Today;
        }

        /// <summary>Reports null when the name is free, else a message for the user.</summary>
        public static void CheckIfOkayToRegisterWithUsername(Account account, bool isChild, string username, Action<string> onResult)
        {
            account.CheckIfUserNameIsAvailable(username, isChild, result =>
            {
                switch (result)
                {
                    case Names.UsernameAvailabilityResults.Available:
                        onResult(null);
                        break;
                    case Names.UsernameAvailabilityResults.InUse:
                        onResult("That user name is already taken. Please choose another one.");
                        break;
                    default:
                        onResult("Could not check that user name at this time. Please try again later!");
                        break;
                }
            });
        }

        /// <summary>
        /// Creates the account, then stores birthday, e-mail (the parent's for a child) and avatar;
        /// reports null on success, else a message for the user.
        /// </summary>
        public static void Register(Account account, bool isChild, DateTime birthDate, string username, string password,
            string email, string avatar, Action<string> onResult)
        {
            account.CreateFromUsernameAndPassword(username, password, isChild, error =>
            {
                if (error != Account.Errors.None)
                {
                    onResult(CreateErrorMessage(error));
                    return;
                }

                const string saveError = "Your account was created, but its details could not be saved. Please try again later!";
                var users = OzobaseManager.Inst.Users;
                Action<Action<bool>> setEmail = done =>
                {
                    if (isChild) users.SetParentalEmail(email, done); else users.SetEmail(email, done);
                };
                users.SetBirthday(birthDate, okBirthday =>
                    setEmail(okEmail =>
                        users.SetProfileImage(avatar, okAvatar =>
                            onResult(okBirthday && okEmail && okAvatar ? null : saveError))));
            });
        }

        private static string CreateErrorMessage(Account.Errors error)
        {
            switch (error)
            {
                case Account.Errors.EmailTaken:
                    return "That user name is already taken. Please choose another one.";
                case Account.Errors.InvalidEmail:
                    return "That user name cannot be used. Please choose another one.";
                case Account.Errors.InvalidPassword:
                    return "Please choose a password with at least 6 characters.";
                default:
                    return "Could not create your account at this time. Please try again later!";
            }
        }
    }
}
