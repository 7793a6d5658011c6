/*
 * Exercises the asset, user content, messaging and misc services against the adult database,
 * reading stored values through Stored and waiting on them through Find. Each test signs up a
 * fresh user first. Calls that report through a callback become return values with Await, and
 * changes that arrive later are polled with EngineHost.RunUntil. Ids and names come from Unique,
 * so tests don't meet each other's data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EvFirebase;
using Firebase.Database;
using Jalvavel.Ozobase;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class OzobaseContentTests : OzobaseTest
    {
        [Fact]
        public void AssetsUploadThenExploreAndFetchGiveTheSameBytesAndCrcs()
        {
            SignIn();
            var assets = Oz.Assets;
            string src = Path.Combine(Application.persistentDataPath, "assets");
            Directory.CreateDirectory(Path.Combine(src, "Sub"));
            File.WriteAllText(Path.Combine(src, "Check.bin"), "123456789");
            File.WriteAllText(Path.Combine(src, "Check.json"), "{\"subtype\":2,\"size\":999}");
            File.WriteAllBytes(Path.Combine(src, "Sub", "Pic.png"), new byte[] { 137, 80, 78, 71, 0, 255 });
            // Uploads read each file's metadata through this delegate, which deserializes the JSON
            // file beside it.
            Assets.ParseMetadata parse = (path, json) => JsonConvert.DeserializeObject<Assets.Metadata>(json);

            // A file without its metadata file stops the upload before anything is written.
            var liveBefore = Stored("assets/liveVersion");
            // Pic.png has no Pic.json yet, so the upload returns an error string and liveVersion
            // stays as it was.
            Assert.Contains("No meta file found", Await<string>(d => assets.Upload(src, 4, true, parse, d)));
            Assert.True(JToken.DeepEquals(liveBefore, Stored("assets/liveVersion")));

            File.WriteAllText(Path.Combine(src, "Sub", "Pic.json"), "{\"character\":7}");
            // A null result means success, and the new version becomes live.
            Assert.Null(Await<string>(d => assets.Upload(src, 4, true, parse, d)));
            string first = (string)Stored("assets/liveVersion");
            // The header beside the source holds the file's CRC-32 (that of "123456789" is CBF43926).
            Assert.Equal(0xCBF43926u, BitConverter.ToUInt32(File.ReadAllBytes(Path.Combine(src, "Check.bi$")), 0));

            var files = new List<Assets.FileInfo>();
            Assert.Equal(Assets.Errors.None, Await<Assets.Errors>(d => assets.Explore(dir => true, files.Add, d)));
            // Only the data files are listed, not their .json files. Names come back lowercase
            // without their extension. dir is the lowercased subfolder path with a leading
            // separator, or empty at the root.
            Assert.Equal(2, files.Count);
            var check = files.Single(f => f.name == "check");
            Assert.Equal("", check.dir);
            Assert.Equal(0xCBF43926u, check.crc);
            Assert.Equal(2, check.metaData.subtype);
            // The size of 9 is the byte count of Check.bin, not the 999 written in its metadata.
            Assert.Equal(9, check.metaData.size);
            var pic = files.Single(f => f.name == "pic");
            Assert.Equal(Path.DirectorySeparatorChar + "sub", pic.dir);
            Assert.Equal(7, pic.metaData.character);
            Assert.Equal(BitConverter.ToUInt32(File.ReadAllBytes(Path.Combine(src, "Sub", "Pic.pn$")), 0), pic.crc);
            foreach (var file in new[] { check, pic })
            {
                // Fetch hands its callback the bytes together with an error code, which must be
                // None here.
                var data = Await<byte[]>(d => assets.Fetch(file, (info, bytes, error) => { Assert.Equal(Assets.Errors.None, error); d(bytes); }));
                Assert.Equal(File.ReadAllBytes(file.name == "pic" ? Path.Combine(src, "Sub", "Pic.png") : Path.Combine(src, "Check.bin")), data);
            }

            // Directories the caller declines are not listed; a declined root lists nothing.
            files.Clear();
            // With only the root accepted, the file in Sub is skipped.
            Assert.Equal(Assets.Errors.None, Await<Assets.Errors>(d => assets.Explore(dir => dir.path == "", files.Add, d)));
            Assert.Equal(new[] { "check" }, files.Select(f => f.name));
            files.Clear();
            Assert.Equal(Assets.Errors.None, Await<Assets.Errors>(d => assets.Explore(dir => false, files.Add, d)));
            Assert.Empty(files);

            // A new upload (headers skipped) becomes live and removes the previous version.
            Assert.Null(Await<string>(d => assets.Upload(src, 4, false, parse, d)));
            Assert.NotEqual(first, (string)Stored("assets/liveVersion"));
            // The previous live version's node is gone, and the new version holds one fileData
            // entry per data file.
            Assert.Null(Stored("assets/versions/" + first));
            Assert.Equal(2, Stored("assets/versions/" + (string)Stored("assets/liveVersion") + "/fileData").Count());

            // Data missing from the version read is an error; an upload of an empty folder lists nothing.
            Assert.Equal(Assets.Errors.Unknown, Await<Assets.Errors>(d => assets.Fetch(check, (info, bytes, error) => d(error))));
            string empty = Path.Combine(Application.persistentDataPath, "empty");
            Directory.CreateDirectory(empty);
            // An empty folder uploads without error and becomes live with nothing to list.
            Assert.Null(Await<string>(d => assets.Upload(empty, 4, false, parse, d)));
            files.Clear();
            Assert.Equal(Assets.Errors.None, Await<Assets.Errors>(d => assets.Explore(dir => true, files.Add, d)));
            Assert.Empty(files);
        }

        [Fact]
        public void UserContentIsSharedListedFetchedAndDeletedWithItsLastViewer()
        {
            string me = SignIn();
            var content = Oz.UserContent;
            var sandbox = new[] { UserContent.Lists.userSandbox };
            byte[] bytes = { 1, 2, 3, 250 };
            string friend = Unique("friend");
            // Each creation waits 3 ms first, which keeps consecutive items apart in time.
            Func<string, IEnumerable<UserContent.Lists>, IEnumerable<string>, string> create = (name, lists, with) =>
            {
                Thread.Sleep(3);
                return Await<string>(d => content.Create(UserContent.Types.recording, null, name, "about " + name, lists, bytes, with, d));
            };

            // The creator is always a viewer, also when the share list names it again.
            string id = create("first", sandbox, new[] { friend, me });
            Assert.NotNull(id);
            Assert.Equal(bytes, Await<byte[]>(d => content.Fetch(id, d)));
            // The friend's view carries the name, type, creator and sharer, and each list it
            // belongs to maps to an integer.
            var view = Stored("content/viewers/" + friend + "/views/" + id);
            Assert.Equal("first", (string)view["name"]);
            Assert.Equal("recording", (string)view["type"]);
            Assert.Equal(me, (string)view["creator"]);
            Assert.Equal(me, (string)view["sharedBy"]);
            Assert.Equal(JTokenType.Integer, view["lists"]["userSandbox"].Type);
            // The data node lists its viewers, and the creator is among them.
            Assert.Equal(JTokenType.Integer, Stored("content/data/" + id + "/viewers/" + me).Type);

            // The list keeps the newest N of this user's views in that list.
            create("second", sandbox, null);
            string third = create("third", sandbox, null);
            // This Create overload takes no lists, so the item stays out of the sandbox list.
            Assert.NotNull(Await<string>(d => content.Create(UserContent.Types.blockly, null, "unlisted", "", bytes, d)));
            var listed = new List<string>();
            // With a limit of 2, only the two newest sandbox items are added: second and third.
            // first and the unlisted item are not.
            content.SubscribeToList(UserContent.Lists.userSandbox, 2, (type, key, v, prev) => { if (type == DatabaseChildUpdateTypes.Added) listed.Add(v.name); });
            EngineHost.RunFrames(10);
            Assert.Equal(new[] { "second", "third" }, listed);

            // Sharing reuses the stored type and creator.
            string other = Unique("other");
            // Share is given no type or creator, yet the other user's view gets the new name and
            // takes the creator from the stored item.
            Assert.True(Await<bool>(d => content.Share(id, new[] { other }, "renamed", "", new UserContent.Lists[0], d)));
            view = Stored("content/viewers/" + other + "/views/" + id);
            Assert.Equal("renamed", (string)view["name"]);
            Assert.Equal(me, (string)view["creator"]);

            // Deleting removes this user's view; the data goes only with its last viewer.
            Assert.True(Await<bool>(d => content.Delete(id, d)));
            Assert.Null(Stored("content/viewers/" + me + "/views/" + id));
            Assert.Null(Stored("content/data/" + id + "/viewers/" + me));
            // first still has other viewers, so its data can still be fetched.
            Assert.Equal(bytes, Await<byte[]>(d => content.Fetch(id, d)));
            Assert.True(Await<bool>(d => content.Delete(third, d)));
            // third had only its creator as viewer, so deleting it removes its data and a fetch
            // then yields null.
            Assert.Null(Stored("content/data/" + third));
            Assert.Null(Await<byte[]>(d => content.Fetch(third, d)));
        }

        [Fact]
        public void MessagesReachEveryInboxWithTheSenderAndAServerTimestamp()
        {
            string me = SignIn();
            string other = Unique("user");
            var inbox = new List<KeyValuePair<string, Messaging.Message>>();
            Oz.Messaging.Inbox += (type, key, m, prev) => { if (type == DatabaseChildUpdateTypes.Added) inbox.Add(new KeyValuePair<string, Messaging.Message>(key, m)); };
            long before = Now;
            // The sender and timestamp given here are replaced: the stored copy carries the
            // signed-in id and a server time between before and Now.
            var message = new Messaging.Message { sender = "someone else", text = "hi", timestamp = 1 };
            Assert.True(Await<bool>(d => Oz.Messaging.SendMessage(message, new[] { me, other }, d)));

            var theirs = ((JObject)Stored("message/inboxes/" + other)).Properties().Single().Value;
            Assert.Equal("hi", (string)theirs["text"]);
            Assert.Equal(me, (string)theirs["sender"]);
            Assert.InRange((long)theirs["timestamp"], before, Now);
            // The sender's own inbox subscription hears the same message, with the same stored
            // timestamp.
            Assert.True(EngineHost.RunUntil(() => inbox.Count == 1));
            Assert.Equal(me, inbox[0].Value.sender);
            Assert.Equal((long)theirs["timestamp"], inbox[0].Value.timestamp);

            // Removing by key clears only this user's inbox, and the other recipient's copy stays.
            Oz.Messaging.RemoveMessage(inbox[0].Key);
            Assert.True(EngineHost.RunUntil(() => Stored("message/inboxes/" + me) == null));
            Assert.NotNull(Stored("message/inboxes/" + other));
        }

        [Fact]
        public void MiscReadsTitleSettingsAndStoresFeedbackAndDebugEvents()
        {
            string me = SignIn();
            var misc = Oz.Misc;
            // Settings are written straight to the store, so the misc reads can be checked against
            // them.
            var store = DatabaseStore.For("https://adult-db.firebaseio.example");
            string key = Unique("setting");
            store.Set("evoApp/settings/" + key, "Welcome back");
            Assert.Equal("Welcome back", Await<string>(d => misc.GetTitleSetting(key, d)));
            // A key with no setting yields null.
            Assert.Null(Await<string>(d => misc.GetTitleSetting(Unique("missing"), d)));
            string heard = null;
            // The subscriber hears the current value first and then each later change.
            misc.SubscribeToTitleSetting(key, (k, v) => heard = v);
            Assert.True(EngineHost.RunUntil(() => heard == "Welcome back"));
            store.Set("evoApp/settings/" + key, "Bye");
            Assert.True(EngineHost.RunUntil(() => heard == "Bye"));

            string text = Unique("feedback ");
            misc.SubmitFeedback(Misc.FeedbackCategories.bug, text);
            // Feedback is stored under its category, with the sender's id and an integer
            // timestamp.
            var feedback = Find("feedback/categories/bug", "text", text);
            Assert.Equal(me, (string)feedback["sender"]);
            Assert.Equal(JTokenType.Integer, feedback["timestamp"].Type);

            // Caller keys win over the standard fields; nothing is stored once signed out.
            misc.SubmitDebugEvent(new Dictionary<string, object> { { "event", text }, { "evoId", "mine" } }, "bot1");
            var debug = Find("debugEvents/evoApp", "event", text);
            Assert.Equal(me, (string)debug["userId"]);
            Assert.Equal("mine", (string)debug["evoId"]);
            // The service fills in userId and platform, while evoId keeps the caller's value.
            Assert.Equal(Application.platform.ToString(), (string)debug["platform"]);
            SignOut();
            string late = Unique("late ");
            misc.SubmitDebugEvent(new Dictionary<string, object> { { "event", late } });
            // Twenty frames give any write time to arrive before the check that none did.
            EngineHost.RunFrames(20);
            Assert.DoesNotContain(((JObject)Stored("debugEvents/evoApp")).Properties(), p => (string)p.Value["event"] == late);
        }

        /// <summary>Waits for the child under path whose field has that value.</summary>
        static JToken Find(string path, string field, string value)
        {
            JToken found = null;
            // The lambda assigns found while testing it, so the matching child is kept when
            // RunUntil stops. A value that isn't an object reads as null, and polling goes on.
            Assert.True(EngineHost.RunUntil(() => (found = (Stored(path) as JObject)?.Properties().Select(p => p.Value).FirstOrDefault(v => (string)v[field] == value)) != null));
            return found;
        }
    }
}
