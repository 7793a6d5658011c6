using System;
using Firebase.Database;
using Jalvavel.Ozobase;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AccountTests : EngineTest
    {
        const string AdultDb = "https://adult-db.firebaseio.example";

        static Account.Errors? Run(Action<Action<Account.Errors>> call)
        {
            Account.Errors? result = null;
            call(e => result = e);
            EngineHost.RunUntil(() => result != null);
            return result;
        }

        [Fact]
        public void CreatingAnAdultAccountReservesItsName()
        {
            new GameObject("Ozobase", typeof(OzobaseManager));
            var account = OzobaseManager.Inst.Account;
            string name = Unique("Adult ");

            Assert.Equal(Account.Errors.None, Run(done => account.CreateFromUsernameAndPassword(name, "secret1", false, done)));

            Assert.True(account.UserIsSignedIn);
            var reserved = DatabaseStore.For(AdultDb).Get("name/domains/usernames/names/" + Names.NormalizedName(name));
            Assert.Equal(name, (string)reserved["display"]);
            Assert.Equal(account.UserId, (string)reserved["id"]);
            account.SignOut();
        }
    }
}
