/*
 * Tests the Account that OzobaseManager.Inst exposes once a GameObject carrying OzobaseManager
 * exists. Each account call takes a completion callback, and Await runs engine frames until that
 * callback reports. The tests check that creating an account reserves its name in the adult
 * database, and how sign-in and reset failures map to Account.Errors. They also check name
 * availability in each database, the auth and connection events, and main-thread continuations.
 * The back-end stores last for the whole run, so every name comes from Unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Firebase.Database;
using Jalvavel.Ozobase;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AccountTests : EngineTest
    {
        /// <summary>
        /// Root of the adult database. DatabaseStore.For reads it to check the reservation records
        /// that account creation writes.
        /// </summary>
        const string AdultDb = "https://adult-db.firebaseio.example";

        [Fact]
        public void CreatingAnAdultAccountReservesItsName()
        {
            // Adding an OzobaseManager component is what makes OzobaseManager.Inst exist. Each
            // test does this first because EngineTest resets the engine before every test.
            new GameObject("Ozobase", typeof(OzobaseManager));
            var account = OzobaseManager.Inst.Account;
            string name = Unique("Adult ");

            // The last false argument picks an adult account; the child test in HeaderTests passes
            // true.
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(name, "secret1", false, done)));

            Assert.True(account.UserIsSignedIn);
            // The reservation is keyed by the normalized name, but it stores the display name
            // exactly as typed together with the new user's id.
            var reserved = DatabaseStore.For(AdultDb).Get("name/domains/usernames/names/" + Names.NormalizedName(name));
            Assert.Equal(name, (string)reserved["display"]);
            Assert.Equal(account.UserId, (string)reserved["id"]);
            account.SignOut();
        }

        [Fact]
        public void SignInErrorsAndPasswordResetMapToAccountErrors()
        {
            new GameObject("Ozobase", typeof(OzobaseManager));
            var account = OzobaseManager.Inst.Account;
            string name = Unique("Signer ");
            Assert.Equal(Account.Errors.InvalidPassword, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(name, "short", false, done)));
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(name, "secret1", false, done)));
            account.SignOut();
            // Sign-out finishes asynchronously, so frames run until the flag clears before the
            // sign-in checks start.
            EngineHost.RunUntil(() => !account.UserIsSignedIn);

            // A wrong password for a known name gives InvalidPassword. An unknown name gives
            // InvalidEmail instead, because the name stands in the e-mail's place.
            Assert.Equal(Account.Errors.InvalidPassword, Await<Account.Errors>(done => account.SignInWithUsernameAndPassword(name, "secret2", false, done)));
            Assert.Equal(Account.Errors.InvalidEmail, Await<Account.Errors>(done => account.SignInWithUsernameAndPassword(Unique("Nobody "), "secret1", false, done)));
            Assert.False(account.UserIsSignedIn);
            // A reset for a known adult name succeeds; an unknown name again maps to InvalidEmail.
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.PasswordReset(name, false, done)));
            Assert.Equal(Account.Errors.InvalidEmail, Await<Account.Errors>(done => account.PasswordReset(Unique("Nobody "), false, done)));

            // The name signs in in any case: the account's e-mail is the normalized name.
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.SignInWithUsernameAndPassword(name.ToUpperInvariant(), "secret1", false, done)));
            Assert.True(account.UserIsSignedIn);
            // Username reports the normalized form, not the upper-cased text that was typed.
            Assert.Equal(Names.NormalizedName(name), account.Username);

            // Signing in as another user at once takes that user's id and name.
            string id = account.UserId, other = Unique("Other ");
            // Creating an account while signed in replaces the current session without a sign-out.
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(other, "secret1", false, done)));
            Assert.NotEqual(id, account.UserId);
            Assert.Equal(Names.NormalizedName(other), account.Username);

            // A reset for a child account is refused while an adult is signed in: it would switch back ends.
            Assert.Equal(Account.Errors.Unknown, Await<Account.Errors>(done => account.PasswordReset(name, true, done)));
            // The refused reset leaves the adult session and its account kind untouched.
            Assert.False(account.IsChildAccount);

            // With no e-mail suffix set, the user name is the whole e-mail.
            WithConfig(config => ((JObject)config["firebase"]["database"]["adult"]).Remove("usernameEmailSuffix"), () =>
            {
                var bare = new Account();
                // A fresh Account built under the edited config finds the session already signed
                // in, so RunUntil must turn true.
                Assert.True(EngineHost.RunUntil(() => bare.UserIsSignedIn));
                Assert.Equal(Names.NormalizedName(other) + "@adult-users.example", bare.Username);
            });
            account.SignOut();
        }

        [Fact]
        public void ATakenNameIsRefused()
        {
            new GameObject("Ozobase", typeof(OzobaseManager));
            var account = OzobaseManager.Inst.Account;
            string name = Unique("Owner ");
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(name, "secret1", false, done)));

            // The nullable result doubles as a "no answer yet" flag. RunUntil runs frames until
            // the callback fills it in.
            Func<string, bool, Names.UsernameAvailabilityResults?> check = (n, child) =>
            {
                Names.UsernameAvailabilityResults? result = null;
                account.CheckIfUserNameIsAvailable(n, child, r => result = r);
                EngineHost.RunUntil(() => result != null);
                return result;
            };
            Func<string, string> okay = n =>
            {
                string message = "pending";
                AccountUtil.CheckIfOkayToRegisterWithUsername(account, false, n, m => message = m);
                EngineHost.RunUntil(() => message != "pending");
                return message;
            };
            // No check while someone is signed in: the check may switch databases.
            Assert.Equal(Names.UsernameAvailabilityResults.Error, check(Unique("Free "), false));
            account.SignOut();
            EngineHost.RunUntil(() => !account.UserIsSignedIn);

            // The lower-cased form of a taken name is still InUse, so availability compares names
            // after normalizing them.
            Assert.Equal(Names.UsernameAvailabilityResults.InUse, check(name.ToLowerInvariant(), false));
            Assert.Equal(Names.UsernameAvailabilityResults.Available, check(Unique("Free "), false));
            // Each database has names of its own: the adult's name is free among children.
            Assert.Equal(Names.UsernameAvailabilityResults.Available, check(name, true));
            // Checking the child database in between does not leave the check stuck there.
            Assert.Equal(Names.UsernameAvailabilityResults.InUse, check(name, false)); // and back to the adults
            // A one-letter name yields Error rather than InUse or Available.
            Assert.Equal(Names.UsernameAvailabilityResults.Error, check("x", false));
            // okay turns InUse and Error into the user-facing messages and Available into null.
            Assert.Equal("That user name is already taken. Please choose another one.", okay(name));
            Assert.Null(okay(Unique("Free ")));
            Assert.Equal("Could not check that user name at this time. Please try again later!", okay("x"));
        }

        [Fact]
        public void SignOutAndConnectionRaiseTheirEvents()
        {
            new GameObject("Ozobase", typeof(OzobaseManager));
            var account = OzobaseManager.Inst.Account;
            var changes = new List<Account.Changes>();
            account.AuthChangedEvents += changes.Add;
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(done => account.CreateFromUsernameAndPassword(Unique("Events "), "secret1", false, done)));
            account.SignOut();
            // Four changes are expected. The first SignedOut arrives even though nobody was signed
            // in when the handler subscribed.
            EngineHost.RunUntil(() => changes.Count == 4);
            Assert.Equal(new[] { Account.Changes.SignedOut, Account.Changes.SignedIn, Account.Changes.AboutToSignOut, Account.Changes.SignedOut }, changes);
            Assert.False(account.UserIsSignedIn);
            // After sign-out UserId is the empty string, not null.
            Assert.Equal(string.Empty, account.UserId);

            // The adult database goes offline and back: connection changes reach the handler.
            var connected = new List<bool>();
            // The connection is up before the handler subscribes, yet the expected sequence still
            // begins with true, followed by the offline false and the online true.
            EngineHost.RunUntil(() => account.Connected);
            account.ConnectionChanged += connected.Add;
            // The gcmsenderid read from the adult database's platform settings names the
            // FirebaseApp whose database the test takes offline; an absent key reads as "".
            string sender = Jalvavel.Config.Root.Child("firebase").Child("database", "adult").PlatformChild.Str("gcmsenderid", "");
            var database = FirebaseDatabase.GetInstance(Firebase.FirebaseApp.GetInstance(sender));
            database.GoOffline();
            EngineHost.RunUntil(() => !account.Connected);
            database.GoOnline();
            EngineHost.RunUntil(() => connected.Count == 3);
            Assert.Equal(new[] { true, false, true }, connected);

            // Every continuation registered on one back-end task runs on the main thread.
            var task = new System.Threading.Tasks.TaskCompletionSource<bool>();
            var ran = new List<string>();
            // Two continuations are put on the same task. Sorting before the compare checks only
            // that both run, not in which order.
            _FirebaseImpl.Google.AsyncCallbackMgr.ContinueOnMainThreadWith(task.Task, t => ran.Add("first"));
            _FirebaseImpl.Google.AsyncCallbackMgr.ContinueOnMainThreadWith(task.Task, t => ran.Add("second"));
            task.SetResult(true);
            EngineHost.RunUntil(() => ran.Count == 2);
            // Extra frames give a repeated run the chance to show up as a third entry before the
            // assertion.
            EngineHost.RunFrames(3);
            Assert.Equal(new[] { "first", "second" }, ran.OrderBy(r => r));
        }
    }
}
