/*
 * Walks the Home scene's sign-up panels for an adult and a child account by clicking, typing and
 * turning picker wheels, then checks what was written to the adult or the child database store.
 * Next clicks the panel's Next button and waits for the named panel with no popup showing. Refused
 * expects a popup with an exact message while the panel stays, then closes it. Names and emails
 * come from Unique so runs do not collide in the stores, and device codes are fed through
 * EasyCodeScanner.NextCode before Scan is clicked.
 */
using System;
using System.Linq;
using System.Threading;
using Firebase.Database;
using Jalvavel.Ozobase;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The sign-up steps of the Home scene, driven as a user drives them.</summary>
    public class SignUpTests : EngineTest
    {
        /// <summary>
        /// Adult sign-ups are read back from the first store and child sign-ups from the second.
        /// </summary>
        const string AdultDb = "https://adult-db.firebaseio.example";
        const string ChildDb = "https://child-db.firebaseio.example";
        const string BadEmail = "Please provide a valid email address.";
        const string NoTerms = "Please click the check box to indicate that you agree with our terms of service.";
        const string ShortPassword = "Please choose a password with at least 6 characters.";
        const string Mismatch = "Your password confirmation needs to match your password.";

        static void StartSignUp()
        {
            Load("Home");
            Click("Register");
            Click("SignUp");
            // The Birthday panel is the first step for both account kinds.
            Assert.NotNull(Find("Birthday"));
        }

        static void Type(string input, string text) { Find(input).GetComponent<UIInput>().value = text; }

        static Transform[] Items(string wheel) { return Find(wheel).transform.Cast<Transform>().ToArray(); }

        static void Turn(string wheel, string value)
        {
            // Centres the wheel on the first item whose label equals value; First throws if no
            // item matches, which fails the test.
            Find(wheel).GetComponent<UICenterOnChild>().CenterOn(Items(wheel).First(t => t.GetComponentInChildren<UILabel>().text == value));
        }

        /// <summary>Next on the step's panel: reaches the panel named next.</summary>
        static void Next(string next)
        {
            Click("Next");
            // The failure message includes any popup text, which shows which check refused the
            // step.
            Assert.True(EngineHost.RunUntil(() => Find(next) != null), "not on " + next + ": " + PopupText());
            Assert.Null(PopupText());
        }

        /// <summary>Next on the step's panel: shows the message and stays on the panel.</summary>
        static void Refused(string panel, string message)
        {
            Click("Next");
            Assert.Equal(message, PopupText());
            Assert.NotNull(Find(panel));
            Click("Close");
        }

        static string PopupText()
        {
            GameObject popup = Find("Popup");
            // Returns null when no popup is open, which lets Next assert that none appeared.
            return popup == null ? null : popup.transform.FindChild("Text").GetComponent<UILabel>().text;
        }

        [Fact]
        public void AnAdultSignsUpAndIsStored()
        {
            StartSignUp();
            Turn("Year", "1990");
            Turn("Month", "March");
            Turn("Day", "15");
            Next("AdultUsernameAndPassword");
            string name = Unique("Adult ");
            // The typed value has spaces around the name, and the stored username is the name
            // alone, so the spaces must be trimmed.
            Type("Username", "  " + name + " ");
            Type("Password", "secret1");
            Type("PasswordConfirm", "secret1");
            Next("AdultEmailAndTOS");
            string email = Unique("a") + "@mail.example";
            Type("Email", email);
            Click("AgreeTOS");
            Next("AvatarSelect");
            Click("Avatar2");
            Next("RegisterBit");

            var account = OzobaseManager.Inst.Account;
            Assert.True(account.UserIsSignedIn);
            Assert.False(account.IsChildAccount);
            var db = DatabaseStore.For(AdultDb);
            string id = account.UserId;
            // The username index is keyed by the normalized name and points at the user id.
            Assert.Equal(id, (string)db.Get("name/domains/usernames/names/" + Names.NormalizedName(name))["id"]);
            Assert.Equal(name, (string)db.Get("user/profiles/" + id + "/username"));
            // Avatar2 on the adult panel is stored as adult2.
            Assert.Equal("adult2", (string)db.Get("user/profiles/" + id + "/avatar"));
            Assert.Equal(email, (string)db.Get("user/accounts/" + id + "/email"));
            // The wheels' 15 March 1990 is stored as the value FirebaseTimeFrom gives for that
            // date.
            Assert.Equal(Util.FirebaseTimeFrom(new DateTime(1990, 3, 15)), (long)db.Get("user/accounts/" + id + "/birthday"));

            // The box's SKU is refused; the device code is scanned, then stored cleaned.
            Type("DeviceCode", "0 12345-67890 5");
            Refused("RegisterBit", "Looks like you the SKU number instead of the device code!");
            Type("DeviceCode", "not a code");
            Refused("RegisterBit", "Looks like you entered a bad device code!");
            // A fresh 16-character lowercase hex code, scanned with a dash after the eighth
            // character, for example 0123abcd-ef456789.
            string code = Guid.NewGuid().ToString("N").Substring(0, 16);
            string scanned = code.Substring(0, 8) + "-" + code.Substring(8);
            EasyCodeScanner.NextCode = scanned;
            Click("Scan");
            // The scan fills the input with the code exactly as scanned.
            Assert.Equal(scanned, Find("DeviceCode").GetComponent<UIInput>().value);
            Next("Thankyou");
            // The stored serial drops the dash and is upper-cased: 0123abcd-ef456789 becomes
            // 0123ABCDEF456789.
            string sn = code.ToUpperInvariant();
            // The device records may appear after the Thankyou panel, so the owner is waited for.
            Assert.True(EngineHost.RunUntil(() => db.Get("bit/profiles/" + sn + "/owner") != null));
            Assert.Equal(id, (string)db.Get("bit/profiles/" + sn + "/owner"));
            // The registration under the serial and the user id holds an integer.
            Assert.Equal(JTokenType.Integer, db.Get("bit/registrations/" + sn + "/" + id).Type);
        }

        [Fact]
        public void AChildSignsUpWithAWordListName()
        {
            StartSignUp();
            // The year wheel runs up to this year.
            Turn("Year", (DateTime.Now.Year - 5).ToString());
            Next("ChildUsername");

            // Three words joined, one from each wheel; a combination no one has taken yet.
            var child = DatabaseStore.For(ChildDb);
            var random = new System.Random();
            string name;
            do
            {
                name = "";
                foreach (string wheel in new[] { "Word1", "Word2", "Word3" })
                {
                    Transform[] items = Items(wheel);
                    // Each wheel must hold more than one word.
                    Assert.True(items.Length > 1, wheel + " has no word list");
                    Transform pick = items[random.Next(items.Length)];
                    Find(wheel).GetComponent<UICenterOnChild>().CenterOn(pick);
                    name += pick.GetComponentInChildren<UILabel>().text;
                }
            } while (child.Get("name/domains/usernames/names/" + Names.NormalizedName(name)) != null);
            Next("ChildPassword");

            Type("Password", "secret1");
            Type("PasswordConfirm", "secret2");
            // secret1 against secret2 gives the mismatch message.
            Refused("ChildPassword", Mismatch);
            Type("PasswordConfirm", "secret1");
            Next("ChildParentalEmail");
            Type("ParentEmail", "parent at mail");
            Refused("ChildParentalEmail", BadEmail);
            string parent = Unique("p") + "@mail.example";
            Type("ParentEmail", parent);
            Next("ChildTOS");
            // Next without ticking AgreeTOS is refused.
            Refused("ChildTOS", NoTerms);
            Click("AgreeTOS");
            Next("ChildAvatarSelect");
            Click("Avatar1");
            Next("Thankyou");

            var account = OzobaseManager.Inst.Account;
            Assert.True(account.IsChildAccount);
            Assert.Equal(account.UserId, (string)child.Get("name/domains/usernames/names/" + Names.NormalizedName(name))["id"]);
            // The parent's email is kept under childInfo, keyed by the child's user id.
            Assert.Equal(parent, (string)child.Get("childInfo/guardianEmails/" + account.UserId));
            // Avatar1 on the child panel is stored as child1.
            Assert.Equal("child1", (string)child.Get("user/profiles/" + account.UserId + "/avatar"));
            Assert.NotNull(child.Get("user/accounts/" + account.UserId + "/birthday"));
        }

        [Fact]
        public void AdultStepsRefuseBadInput()
        {
            // A name someone already has, made and left before the sign-up starts.
            string taken = Unique("Taken ");
            // A GameObject carrying OzobaseManager makes Inst available before any scene loads, so
            // the taken name can be created directly.
            new GameObject("Ozobase", typeof(OzobaseManager));
            Account.Errors? created = null;
            OzobaseManager.Inst.Account.CreateFromUsernameAndPassword(taken, "secret1", false, e => created = e);
            // created stays null until the callback runs, so null means the creation is not
            // finished.
            EngineHost.RunUntil(() => created != null);
            Assert.Equal(Account.Errors.None, created);
            OzobaseManager.Inst.Account.SignOut();

            StartSignUp();
            // 31 February reads as no date at all.
            Turn("Day", "31");
            Refused("Birthday", "Please choose a valid birthday.");
            Turn("Day", "28");
            Next("AdultUsernameAndPassword");

            const string ShortName = "Please choose a user name must be at least 2 characters.";
            // An empty name and a trimmed one-letter name both give the short-name message.
            Refused("AdultUsernameAndPassword", ShortName);
            Type("Username", " a ");
            Refused("AdultUsernameAndPassword", ShortName);
            // The checks run in order: name length, password length, confirmation, then
            // availability. Each refusal here fixes one input and exposes the next, and the
            // lower-cased taken name must still be found taken.
            Type("Username", taken.ToLowerInvariant());
            Type("Password", "12345");
            Refused("AdultUsernameAndPassword", ShortPassword);
            Type("Password", "123456");
            Refused("AdultUsernameAndPassword", Mismatch);
            Type("PasswordConfirm", "1234567");
            Refused("AdultUsernameAndPassword", Mismatch);
            Type("PasswordConfirm", "123456");
            Refused("AdultUsernameAndPassword", "That user name is already taken. Please choose another one.");
            Type("Username", Unique("Free "));
            Next("AdultEmailAndTOS");

            Type("Email", "someone@");
            Click("AgreeTOS");
            Refused("AdultEmailAndTOS", BadEmail);
            Type("Email", "someone@mail.example");
            // This second click unticks AgreeTOS, so the valid email is refused for the terms
            // instead; the next click ticks it again.
            Click("AgreeTOS");
            Refused("AdultEmailAndTOS", NoTerms);
            Click("AgreeTOS");
            Next("AvatarSelect");
            // Next with no avatar picked is refused.
            Refused("AvatarSelect", "Please select an avatar.");
            // None of the refused steps may leave a signed-in account.
            Assert.False(OzobaseManager.Inst.Account.UserIsSignedIn);
        }
    }
}
