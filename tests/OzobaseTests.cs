/*
 * Holds the shared base for back-end tests, plus the tests for names, users, friends, evos, bits
 * and leaderboards. OzobaseTest sets up the manager and a signed-up user, reads raw stored values
 * from the adult database through Stored and polls them with StoredWhen. The tests call the
 * services through Oz and turn callback results into values with Await. They then check both the
 * results and the stored paths, since some writes and every subscription land only on later
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvFirebase;
using Firebase.Database;
using Jalvavel.Ozobase;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Ozobase services through OzobaseManager, as a signed-in adult on the Google back end.</summary>
    public abstract class OzobaseTest : EngineTest
    {
        /// <summary>
        /// Every service is reached through the manager's Inst.
        /// </summary>
        protected static OzobaseManager Oz { get { return OzobaseManager.Inst; } }

        /// <summary>Starts the manager, signs up a new adult and returns its id (a user kept signed in
        /// by an earlier test is signed out first).</summary>
        protected static string SignIn(string name = null)
        {
            // Each call creates a new object carrying the manager component before Oz is used.
            new GameObject("Ozobase", typeof(OzobaseManager));
            if (Oz.Account.UserIsSignedIn)
                SignOut();
            // Without a name, a unique one is made, so sign-ups never clash.
            return SignUp(name ?? Unique("Oz "));
        }

        /// <summary>Signs out and lets the auth change arrive (it comes on a later frame).</summary>
        protected static void SignOut()
        {
            Oz.Account.SignOut();
            Assert.True(EngineHost.RunUntil(() => !Oz.Account.UserIsSignedIn));
        }

        protected static string SignUp(string name)
        {
            // Sign-up must report no error, and the id is read only after it completes.
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(d => Oz.Account.CreateFromUsernameAndPassword(name, "secret1", false, d)));
            return Oz.Account.UserId;
        }

        protected static JToken Stored(string path)
        {
            // Null means nothing is stored at the path, which the tests use to check removals.
            return DatabaseStore.For("https://adult-db.firebaseio.example").Get(path);
        }

        /// <summary>Runs frames until the stored value at path passes ok, and returns it.</summary>
        protected static JToken StoredWhen(string path, Func<JToken, bool> ok)
        {
            JToken value = null;
            // The lambda keeps the last value read, so that value is returned on success and shown
            // in the failure message.
            Assert.True(EngineHost.RunUntil(() => (value = Stored(path)) != null && ok(value)), "not stored as expected: " + path + " = " + value);
            return value;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, the unit of the stored timestamps compared with it.
        /// </summary>
        protected static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
    }

    public class OzobaseTests : OzobaseTest
    {
        [Fact]
        public void NamesAreKeyedByTheirNormalizedFormAndBadNamesRefused()
        {
            SignIn();
            var names = Oz.Names;
            var domain = Names.Domains.Usernames;
            string name = Unique("Robo Kid "), id = Unique("id");
            Assert.True(Await<bool>(d => names.Reserve(domain, name, id, d)));

            // Uppercasing and dropping spaces still finds the id, so lookup goes by the normalized
            // form. display keeps the name as it was reserved.
            var byName = Await<Names.IdInfo>(d => names.FindIdByName(domain, name.ToUpper().Replace(" ", ""), d));
            Assert.Equal(id, byName.id);
            Assert.Equal(name, byName.display);
            var byId = Await<Names.NameInfo>(d => names.FindNameById(domain, id, d));
            Assert.Equal(Names.NormalizedName(name), byId.normalized);
            // A lowercase spelling counts as in use too. A fresh unique name is available, and an
            // unknown name gives a null id.
            Assert.Equal(Names.UsernameAvailabilityResults.InUse, Await<Names.UsernameAvailabilityResults>(d => names.CheckIfNameIsAvailable(domain, name.ToLower(), d)));
            Assert.Equal(Names.UsernameAvailabilityResults.Available, Await<Names.UsernameAvailabilityResults>(d => names.CheckIfNameIsAvailable(domain, Unique("Free "), d)));
            Assert.Null(Await<Names.IdInfo>(d => names.FindIdByName(domain, Unique("nobody"), d)).id);

            // Refused names are empty, one character, with a leading or trailing space, with
            // punctuation, or 65 characters long. Each gives Error and cannot be reserved.
            foreach (string bad in new[] { "", "a", " lead", "trail ", "bad!", new string('a', 65) })
            {
                Assert.Equal(Names.UsernameAvailabilityResults.Error, Await<Names.UsernameAvailabilityResults>(d => names.CheckIfNameIsAvailable(domain, bad, d)));
                Assert.False(Await<bool>(d => names.Reserve(domain, bad, id, d)));
            }

            // A subscriber to an id's name hears a later reservation for that id.
            string heard = null;
            // The subscriber first hears the current name, then the new one once the same id is
            // reserved under another name.
            names.SubscribeToName(domain, id, (key, display) => heard = display);
            Assert.True(EngineHost.RunUntil(() => heard == name));
            Assert.True(Await<bool>(d => names.Reserve(domain, "Renamed " + name, id, d)));
            Assert.True(EngineHost.RunUntil(() => heard == "Renamed " + name));
        }

        [Fact]
        public void UsersStoreProfilePrivateDataProgressAndOnlineStatus()
        {
            string name = Unique("Oz ");
            string me = SignIn(name);
            var users = Oz.Users;
            Assert.True(Await<bool>(d => users.SetProfileImage("avatar3", d)));
            var profile = Await<Users.Profile>(d => users.GetProfile(me, d));
            Assert.Equal(name, profile.username);
            Assert.Equal("avatar3", profile.avatar);
            // The creation time is stored as an integer under the user's id.
            Assert.Equal(JTokenType.Integer, Stored("user/creationTimes/" + me).Type);

            var birthday = new DateTime(1990, 5, 6);
            Assert.True(Await<bool>(d => users.SetEmail("parent@mail.example", d)));
            Assert.True(Await<bool>(d => users.SetBirthday(birthday, d)));
            var account = Stored("user/accounts/" + me);
            Assert.Equal("parent@mail.example", (string)account["email"]);
            // The birthday is stored as milliseconds from the Unix epoch.
            Assert.Equal((long)(birthday - new DateTime(1970, 1, 1)).TotalMilliseconds, (long)account["birthday"]);

            Assert.True(Await<bool>(d => users.SetProgressEntry("luck", "level", 3, d)));
            var progress = Await<IDictionary<string, object>>(d => users.UpdateProgress(d));
            // Progress read back holds the number as a long.
            Assert.Equal(3L, ((IDictionary<string, object>)progress["luck"])["level"]);

            Users.Settings settings = default(Users.Settings);
            users.SettingsChanged += (key, s) => settings = s;
            users.UpdateSettings(new Users.Settings { mute = true, noBlocklyAutoPlay = true });
            // Settings changes arrive through SettingsChanged on a later frame.
            Assert.True(EngineHost.RunUntil(() => settings.mute && settings.noBlocklyAutoPlay));

            // The online flag turns true once the user is signed in and false after sign-out.
            StoredWhen("user/statuses/" + me + "/online", v => (bool)v);
            SignOut();
            StoredWhen("user/statuses/" + me + "/online", v => !(bool)v);

            // Signing in again keeps the account's creation time.
            long created = (long)Stored("user/creationTimes/" + me);
            // The pause makes any rewrite of the creation time differ from the value kept.
            System.Threading.Thread.Sleep(5);
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(d => Oz.Account.SignInWithUsernameAndPassword(name, "secret1", false, d)));
            EngineHost.RunFrames(5);
            Assert.Equal(created, (long)Stored("user/creationTimes/" + me));
        }

        [Fact]
        public void FriendsInviteAndAcceptWriteBothSides()
        {
            string bName = Unique("Oz ");
            string b = SignIn(bName);
            SignOut();
            string a = SignUp(Unique("Oz "));
            Assert.True(Await<bool>(d => Oz.Friends.SendInvite(b, d)));
            // The inviter's side reads inviteOut and the invited side reads inviteIn, with an
            // integer update time.
            Assert.Equal("inviteOut", (string)Stored("friend/relationships/" + a + "/" + b + "/state"));
            Assert.Equal("inviteIn", (string)Stored("friend/relationships/" + b + "/" + a + "/state"));
            Assert.Equal(JTokenType.Integer, Stored("friend/relationships/" + b + "/" + a + "/updated").Type);

            // The invited user sees the invite and accepts it.
            SignOut();
            Assert.Equal(Account.Errors.None, Await<Account.Errors>(d => Oz.Account.SignInWithUsernameAndPassword(bName, "secret1", false, d)));
            var seen = new List<Friends.Relationship.States>();
            // After the invited user signs back in, the first state seen for the inviter is
            // inviteIn.
            Oz.Friends.Relationships += (type, key, rel, prev) => { if (key == a) seen.Add(rel.state); };
            Assert.True(EngineHost.RunUntil(() => seen.Count > 0));
            Assert.Equal(Friends.Relationship.States.inviteIn, seen[0]);
            Assert.True(Await<bool>(d => Oz.Friends.AcceptInvite(a, d)));
            // Accepting sets both sides to friend, and the subscriber then sees that state.
            Assert.Equal("friend", (string)Stored("friend/relationships/" + a + "/" + b + "/state"));
            Assert.Equal("friend", (string)Stored("friend/relationships/" + b + "/" + a + "/state"));
            Assert.True(EngineHost.RunUntil(() => seen.Last() == Friends.Relationship.States.friend));

            Oz.Friends.MarkRelationshipAsViewed(a);
            // Marking as viewed writes a positive viewed time on the viewer's side.
            StoredWhen("friend/relationships/" + b + "/" + a + "/viewed", v => (long)v > 0);
            Assert.True(Await<bool>(d => Oz.Friends.Unfriend(a, d)));
            // Unfriending removes the relationship nodes on both sides.
            Assert.Null(Stored("friend/relationships/" + a + "/" + b));
            Assert.Null(Stored("friend/relationships/" + b + "/" + a));
        }

        [Fact]
        public void EvosAreClaimedTheirStatsAccumulateAndAnEmptyOwnerDeletesThem()
        {
            string me = SignIn();
            var evos = Oz.Evos;
            string bot = Unique("bot");
            var owned = new List<string>();
            // Claimed bots show up through the owner's subscription as key:name entries.
            evos.SubscribeToOwnersBots(me, (type, key, p, prev) => { if (type == DatabaseChildUpdateTypes.Added) owned.Add(key + ":" + p.name); });
            Assert.True(Await<bool>(d => evos.ClaimOwnership(bot, "Zippy", d)));
            Assert.True(EngineHost.RunUntil(() => owned.Contains(bot + ":Zippy")));
            Assert.Equal(JTokenType.Integer, Stored("evo/profiles/" + bot + "/claimedTime").Type);
            Assert.True(Await<bool>(d => evos.SetName(bot, "Zappy", d)));
            Assert.Equal("Zappy", Await<Evos.Profile>(d => evos.GetProfile(bot, (ok, p) => { Assert.True(ok); d(p); })).name);

            var stats = new Evos.Stats { l_distance = 1.5, led_3 = 2, picked_up = 1 };
            evos.AccumulateStats(bot, stats);
            evos.AccumulateStats(bot, stats);
            // Two calls with the same stats add up: led_3 2+2 = 4, l_distance 1.5+1.5 = 3.0,
            // picked_up 1+1 = 2.
            var total = StoredWhen("evo/stats/" + bot, v => (long)v["led_3"] == 4);
            Assert.Equal(3.0, (double)total["l_distance"]);
            Assert.Equal(2L, (long)total["picked_up"]);

            evos.UpdateStatus(bot, 0.75);
            // The status records the battery level given and the signed-in user as connectedTo.
            var status = StoredWhen("evo/statuses/" + bot, v => v["connectedTo"] != null);
            Assert.Equal(me, (string)status["connectedTo"]);
            Assert.Equal(0.75, (double)status["battery"]);

            Assert.True(Await<bool>(d => evos.PassOwnership(bot, "other", d)));
            Assert.Equal("other", (string)Stored("evo/profiles/" + bot + "/owner"));
            // Passing to another id changes the owner, and passing to an empty owner deletes the
            // profile.
            Assert.True(Await<bool>(d => evos.PassOwnership(bot, "", d)));
            Assert.Null(Stored("evo/profiles/" + bot));
        }

        [Fact]
        public void BitsRegisterTheSerialToTheUser()
        {
            string me = SignIn();
            string serial = Unique("SN");
            long before = Now;
            Oz.Bits.Register(serial);
            // Register writes the owner on a later frame, so StoredWhen only polls for its
            // presence.
            Assert.Equal(me, (string)StoredWhen("bit/profiles/" + serial + "/owner", v => true));
            // The registration time under the user falls between before and Now.
            Assert.InRange((long)Stored("bit/registrations/" + serial + "/" + me), before, Now);
        }

        [Fact]
        public void LeaderboardScoresCombineByUpdateType()
        {
            SignIn();
            string board = Unique("board");
            var seen = new Dictionary<string, double>();
            Oz.Leaderboards.SubscribeToLeaderboard(board, (type, key, entry, prev) => seen[key] = entry.score);
            // score writes one entry for a user id, with the given update type.
            Action<string, Leaderboards.UpdateTypes, double> score = (uid, type, value) =>
                Oz.Leaderboards.SetLeaderboardScore(board, uid, type, new Leaderboards.Entry { botId = "bot", userId = uid, score = value });
            // stored waits until the subscriber has seen all four entries with the expected
            // scores.
            Func<double, double, double, double, bool> stored = (acc, min, max, val) => EngineHost.RunUntil(() =>
                new[] { "acc", "min", "max", "val" }.All(seen.ContainsKey) && seen["acc"] == acc && seen["min"] == min && seen["max"] == max && seen["val"] == val);

            // The first score is stored as given, whatever the type.
            score("acc", Leaderboards.UpdateTypes.Accumulate, 12);
            score("min", Leaderboards.UpdateTypes.Min, 10);
            score("max", Leaderboards.UpdateTypes.Max, 3);
            score("val", Leaderboards.UpdateTypes.Value, 8);
            // First scores are stored as given: 12, 10, 3 and 8.
            Assert.True(stored(12, 10, 3, 8));

            score("acc", Leaderboards.UpdateTypes.Accumulate, 5);
            score("min", Leaderboards.UpdateTypes.Min, 4);
            score("min", Leaderboards.UpdateTypes.Min, 7);
            score("max", Leaderboards.UpdateTypes.Max, 9);
            score("max", Leaderboards.UpdateTypes.Max, 1);
            score("val", Leaderboards.UpdateTypes.Value, 2);
            // Twenty frames let all six writes settle before the check.
            EngineHost.RunFrames(20);
            // Accumulate adds 12+5 = 17. Min keeps 4 over 10 and 7, Max keeps 9 over 3 and 1, and
            // Value takes the last score, 2.
            Assert.True(stored(17, 4, 9, 2));
            Assert.Equal(4.0, (double)Stored("leaderboards/" + board + "/min/score"));
            // The stored min entry keeps its own userId.
            Assert.Equal("min", (string)Stored("leaderboards/" + board + "/min/userId"));
        }
    }
}
