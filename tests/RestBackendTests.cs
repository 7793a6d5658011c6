/*
 * Runs the REST implementations of the app, database and sign-in interfaces against a
 * StandInServer that each test instance starts on port 0, with server.Url pointing at it. The
 * constructor builds one app and one database from that URL. Dispose tears down the engine base
 * before the server. The static helpers turn callback APIs into blocking calls: Read waits for one
 * snapshot, Ok pumps the engine until a completion callback arrives, and Same compares JSON by
 * structure, so key order and spacing do not matter. Each test writes under a Unique path so tests
 * do not see each other's data.
 */
using System;
using System.Collections.Generic;
using EvFirebase;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The REST back end against the database stand-in server, started on a free port.</summary>
    public class RestBackendTests : EngineTest, IDisposable
    {
        readonly StandInServer server = StandInServer.Start(0);
        readonly IApp app;
        readonly IDatabase db;

        public RestBackendTests()
        {
            // The database URL ties every read and write to this server's store; the restarted app
            // in the sign-in test is built from the same options.
            app = _FirebaseImpl.REST.App.Create(new EvFirebase.AppOptions { DatabaseUrl = server.Url, ApiKey = "stand-in" });
            db = _FirebaseImpl.REST.Database.GetInst(app);
        }

        public override void Dispose()
        {
            base.Dispose();
            server.Dispose();
        }

        static string Read(IDatabaseQuery query)
        {
            // SingleValueChange delivers one snapshot; the callback asserts there is no error and
            // hands the snapshot to done, and JsonValue is the node's JSON text, for example "42"
            // for a number.
            return Await<IDataSnapshot>(done => query.SingleValueChange((s, e) => { Assert.Null(e); done(s); })).JsonValue;
        }

        static void Same(string expected, string json)
        {
            // Parsing both sides makes {"a":1,"b":2} equal to {"b":2,"a":1}; on failure the
            // message shows the JSON actually received.
            Assert.True(JToken.DeepEquals(JToken.Parse(expected), JToken.Parse(json)), json);
        }

        static void Ok(Action<Action<DatabaseError>> call)
        {
            bool done = false;
            // The flag is set only inside the callback, and a non-null error fails the assertion
            // there.
            call(e => { Assert.Null(e); done = true; });
            // The engine is pumped for up to 5000 ms; if the callback has not run by then, the
            // test fails.
            Assert.True(EngineHost.RunUntil(() => done, 5000));
        }

        static void Set(IDatabaseReference reference, string json)
        {
            // Adapts SetJsonValue's (reference, error) callback to the error-only shape that Ok
            // expects.
            Ok(d => reference.SetJsonValue(json, (r, e) => d(e)));
        }

        [Fact]
        public void WritesUpdatesRemovesAndReads()
        {
            var node = db.Reference(Unique("w"));
            Set(node.Child("a"), "{\"n\":1,\"s\":\"x\"}");
            // Update paths are relative to node: "a/n" replaces only n inside a, so the s written
            // just above survives, and b is added as a sibling, giving {a:{n:5,s:x},b:true}.
            Ok(d => node.UpdateJsonChildren(new Dictionary<string, string> { { "b", "true" }, { "a/n", "5" } }, (r, e) => d(e)));
            Same("{\"a\":{\"n\":5,\"s\":\"x\"},\"b\":true}", Read(node));

            // RemoveValue already takes an error callback, so the method group fits Ok directly.
            Ok(node.Child("a").RemoveValue);
            Same("{\"b\":true}", Read(node));

            // Malformed JSON must fail through the callback, with the HTTP status 400 in the error
            // message.
            var error = Await<DatabaseError>(d => node.SetJsonValue("{not json", (r, e) => d(e)));
            Assert.Contains("400", error.Message);
        }

        [Fact]
        public void QueriesOrderFilterAndLimit()
        {
            var node = db.Reference(Unique("q"));
            Set(node, "{\"a\":{\"age\":3},\"b\":{\"age\":1},\"c\":{\"age\":2}}");

            // Ordered by age the children are b(1), c(2), a(3); StartAt(2) drops b, and
            // LimitToFirst(1) keeps only c.
            Same("{\"c\":{\"age\":2}}", Read(node.OrderByChild("age").StartAt(2).LimitToFirst(1)));
            // In key order the children are a, b, c; EndAt("b") keeps a and b.
            Same("{\"a\":{\"age\":3},\"b\":{\"age\":1}}", Read(node.OrderByKey().EndAt("b")));
            // EqualTo(1) on age matches only b.
            Same("{\"b\":{\"age\":1}}", Read(node.OrderByChild("age").EqualTo(1)));
        }

        [Fact]
        public void FollowsValueAndChildChangesOncePerHandlerOnOneReference()
        {
            string path = Unique("f");
            var node = db.Reference(path);
            Set(node.Child("a"), "1");

            var values = new List<string>();
            var children = new List<string>();
            Action<IDataSnapshot> onValue = s => values.Add(s.JsonValue);
            Action<DatabaseChildUpdateTypes, IDataSnapshot, string> onChild = (t, s, p) => children.Add(t + " " + s.Key + " " + s.JsonValue);
            // A second reference to the same path carries the handlers, while node does the
            // writes.
            var pets = db.Reference(path);
            pets.OnValueChange += onValue;
            pets.OnChildChange += onChild;
            // Adding the handlers starts the stream; the first value and an Added event for the
            // existing child a must arrive before any further write.
            Assert.True(EngineHost.RunUntil(() => values.Count >= 1 && children.Count >= 1, 5000));
            Same("{\"a\":1}", values[0]);
            Assert.Equal(new[] { "Added a 1" }, children);

            Set(node.Child("b"), "2");
            Set(node.Child("a"), "3");
            // Two more writes give two more values, three in all.
            Assert.True(EngineHost.RunUntil(() => values.Count >= 3 && children.Contains("Changed a 3"), 5000));
            // Each child event must appear exactly once, so one reference must not deliver an
            // event twice to the same handler.
            Assert.Single(children, "Added b 2");
            Assert.Single(children, "Changed a 3");
            Assert.Equal(3, values.Count);
            Same("{\"a\":3,\"b\":2}", values[2]);

            // A handler added once the stream is live still gets the current value.
            string late = null;
            Action<IDataSnapshot> onLate = s => late = s.JsonValue;
            pets.OnValueChange += onLate;
            Assert.True(EngineHost.RunUntil(() => late != null, 5000));
            Same("{\"a\":3,\"b\":2}", late);

            // Writing null deletes b; the child event reports Removed with the key and a null
            // value.
            Set(node.Child("b"), "null");
            Assert.True(EngineHost.RunUntil(() => children.Contains("Removed b null"), 5000));
            // The late handler keeps receiving updates after its first value.
            Same("{\"a\":3}", late);

            pets.OnValueChange -= onValue;
            pets.OnValueChange -= onLate;
            pets.OnChildChange -= onChild;
            // With all handlers removed, the counts are noted before one more write.
            int seen = values.Count + children.Count;
            Set(node.Child("c"), "4");
            // The result is ignored because this wait is expected to time out after 500 ms with no
            // new events.
            EngineHost.RunUntil(() => values.Count + children.Count > seen, 500);
            Assert.Equal(seen, values.Count + children.Count);
        }

        [Fact]
        public void SignsUpAndSignsInAgainstTheStandInSignInService()
        {
            // This assigns a static setting, so the sign-in URL stays pointed at this server for
            // anything that runs later in the process.
            _FirebaseImpl.REST.WebHack.BaseFirebaseAuthUrl = server.Url + "/identitytoolkit/v3/relyingparty";
            IAuth auth = _FirebaseImpl.REST.Auth.GetInst(app);
            Func<string, string> signUp = email => Await<AuthResult>(d => auth.CreateUserWithEmailAndPassword(email, "secret1",
                (r, e) => { Assert.Null(e); d(r); })).User.UserInfo.Uid;
            // The email is built first and then used to sign up, giving that user's uid.
            string first = Unique("r") + "@mail.example", uid = signUp(first);
            Assert.Equal(first, auth.CurrentUser.UserInfo.Email);
            // A second sign-up with a different email must give a different uid.
            Assert.NotEqual(uid, signUp(Unique("r") + "@mail.example"));

            auth.SignOut();
            // After SignOut, a wrong password yields INVALID_PASSWORD and leaves no user signed
            // in.
            var error = Await<AuthError>(d => auth.SignInWithEmailAndPassword(first, "wrong1", (r, e) => d(e)));
            Assert.Equal(AuthError.Codes.INVALID_PASSWORD, error.Code);
            Assert.Null(auth.CurrentUser);
            Await<AuthResult>(d => auth.SignInWithEmailAndPassword(first, "secret1", (r, e) => { Assert.Null(e); d(r); }));
            Assert.Equal(uid, auth.CurrentUser.UserInfo.Uid);

            // The cached sign-in keeps a refresh token, not the password; a restarted app trades it for a token.
            var key = typeof(_FirebaseImpl.REST.Auth).GetField("cucode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // The key is the value of Auth's private static field cucode, read by reflection on
            // the line above. The cached entry sits in PlayerPrefs under a name ending in the
            // server URL, so each database URL has its own cache.
            string cached = _FirebaseImpl.REST.Obfuscation.Decrypt(PlayerPrefs.GetString("FirebaseEvREST_CachedAuth" + server.Url), (string)key.GetValue(null));
            Assert.DoesNotContain("secret1", cached);
            _FirebaseImpl.REST.WebHack.BaseSecureTokenUrl = server.Url + "/securetoken/v1";
            // A new app with the same options acts as a restarted app. GetInst on it must restore
            // the cached user at once, while the token is only waited for below, because the
            // exchange with the secure token path completes later.
            var restarted = (_FirebaseImpl.REST.Auth)_FirebaseImpl.REST.Auth.GetInst(_FirebaseImpl.REST.App.Create(new EvFirebase.AppOptions { DatabaseUrl = server.Url, ApiKey = "stand-in" }));
            Assert.Equal(uid, restarted.CurrentUser.UserInfo.Uid);
            Assert.True(EngineHost.RunUntil(() => restarted.Token != null, 5000));
            // NonQueuedReload on the restored user must then succeed with no error.
            Assert.Null(Await<AuthError>(d => ((_FirebaseImpl.REST.User)restarted.CurrentUser).NonQueuedReload(d)));

            Assert.Null(Await<AuthError>(d => auth.SendPasswordResetEmail(first, d)));
            // An unknown email gives EMAIL_NOT_FOUND, while the known one just above gives a null
            // error.
            Assert.Equal(AuthError.Codes.EMAIL_NOT_FOUND, Await<AuthError>(d => auth.SendPasswordResetEmail("nobody@mail.example", d)).Code);
            auth.SignOut();
        }

        [Fact]
        public void RunsTransactions()
        {
            var counter = db.Reference(Unique("t")).Child("count");
            Set(counter, "41");
            // The transaction function receives the current value as JSON text, "41", and returns
            // "42"; Read checks that the stored value is the function's result.
            Ok(d => counter.RunJsonTransaction(json => (long.Parse(json) + 1).ToString(), (r, e) => d(e)));
            Assert.Equal("42", Read(counter));
        }

        [Fact]
        public void ReportsConnectionAndAppliesDisconnectWritesOnGoOffline()
        {
            string path = Unique("d");
            var node = db.Reference(path);
            Set(node, "{\"here\":true}");
            var connected = new List<bool>();
            // Every reported connection state is appended in order.
            db.Reference(".info/connected").OnValueChange += s => connected.Add(s.GetValue<bool>());
            // These register writes for the server to apply on disconnect: status is set to "gone"
            // and here is removed.
            node.Child("status").OnDisconnect.SetJsonValue("\"gone\"");
            node.Child("here").OnDisconnect.RemoveValue();

            db.GoOffline();

            // Both states are already logged when GoOffline returns, since nothing pumps the
            // engine in between.
            Assert.Equal(new[] { true, false }, connected);
            // The store is read on the server side, because the client is now offline.
            var store = Firebase.Database.DatabaseStore.For(server.Url);
            // The disconnect writes land later, so the removal is waited for before status is
            // checked.
            Assert.True(EngineHost.RunUntil(() => store.Get(path + "/here") == null, 5000));
            Assert.Equal("gone", (string)store.Get(path + "/status"));
        }
    }
}
