/*
 * Reads and writes per-user data under the database's "user" node: public profiles, online status,
 * settings, tutorial and progress records, and a Blockly upload record. Paths for the signed-in
 * user are rebuilt from Account.UserId on every access. Typed change events go through the shared
 * subscription tables, which key handlers by node path. The constructor hooks account and
 * connection events to keep the user's online flag current, using an on-disconnect write so the
 * server clears the flag when the connection drops.
 */
using EvFirebase;
using Jalvavel.Ozobase;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalvavel.Ozobase
{
    public class Users
    {
        public struct Profile
        {
            public string username;
            public string avatar;
        }

        public struct Private
        {
            public string email;
        }

        public struct Status
        {
            public bool online;
        }

        public struct Settings
        {
            public bool noEvoAutoConnect;
            public bool onlyFriendsCanConnectToEvos;
            public bool noBlocklyAutoPlay;
            public bool mute;
        }

        public struct BlocklyUpdate
        {
            public string fullPath;
            public string downloadURL;
            public long timestamp;
        }

        /// <summary>
        /// Every path hangs off Account.DatabaseRoot, read again on each call.
        /// </summary>
        static IDatabaseReference UsersRootRef { get { return Account.DatabaseRoot.Child("user"); } }
        static IDatabaseReference ProfileRef(string id) { return UsersRootRef.Child("profiles").Child(id); }
        static IDatabaseReference CreationTimeRef(string id) { return UsersRootRef.Child("creationTimes").Child(id); }
        static IDatabaseReference StatusRef(string id) { return UsersRootRef.Child("statuses").Child(id); }
        public IDatabaseReference PrivateRef(string id) { return UsersRootRef.Child("accounts").Child(id); }
        /// <summary>
        /// Per-user properties resolve to whichever user is signed in at the moment of access.
        /// </summary>
        public IDatabaseReference SettingsRef { get { return UsersRootRef.Child("settings/evoApp").Child(OzobaseManager.Inst.Account.UserId); } }
        public IDatabaseReference TutorialsRef { get { return UsersRootRef.Child("tutorials").Child(OzobaseManager.Inst.Account.UserId); } }
        public IDatabaseReference ProgressRef { get { return UsersRootRef.Child("progress").Child(OzobaseManager.Inst.Account.UserId); } }
        public IDatabaseReference BlocklyStreamRef { get { return UsersRootRef.Child("blocklyWorkspaces").Child(OzobaseManager.Inst.Account.UserId).Child("lastUpload"); } }

        public event Action<string, Settings> SettingsChanged
        {
            // Add and remove each rebuild SettingsRef; if UserId changed between them, the paths
            // differ and the handler is not found.
            add { FirebaseValueSubscriptions<Settings>.Subscribe(SettingsRef, value); }
            remove { FirebaseValueSubscriptions<Settings>.UnSubscribe(SettingsRef, value); }
        }

        public event Action<string, BlocklyUpdate> BlocklyStream
        {
            add { FirebaseValueSubscriptions<BlocklyUpdate>.Subscribe(BlocklyStreamRef, value); }
            remove { FirebaseValueSubscriptions<BlocklyUpdate>.UnSubscribe(BlocklyStreamRef, value); }
        }

        public event Action<DatabaseChildUpdateTypes, string, Dictionary<string, object>, string> Tutorials
        {
            // Child events deliver each tutorial as a MiniJSON-shaped dictionary, keyed by
            // TutorialsRef's path.
            add { FirebaseChildSubscriptions<Dictionary<string, object>>.Subscribe(TutorialsRef, value); }
            remove { FirebaseChildSubscriptions<Dictionary<string, object>>.UnSubscribe(TutorialsRef, value); }
        }

        public event Action<DatabaseChildUpdateTypes, string, Dictionary<string, object>, string> Progress
        {
            add { FirebaseChildSubscriptions<Dictionary<string, object>>.Subscribe(ProgressRef, value); }
            remove { FirebaseChildSubscriptions<Dictionary<string, object>>.UnSubscribe(ProgressRef, value); }
        }

        public Users()
        {
            // Relies on Account already existing on the manager when Users is constructed.
            OzobaseManager.Inst.Account.AuthChangedEvents += OnAccountChange;
            OzobaseManager.Inst.Account.ConnectionChanged += OnConnectionChange;
        }

        public void GetProfile(string userId, Action<Profile> action)
        {
            ProfileRef(userId).SingleValueChangeIfConnected((snap, err) =>
            {
                // A failed read and a missing node both give a default Profile with null username
                // and avatar.
                if (err == null)
                    action(snap.DeserializeObject<Profile>());
                else
                    action(default(Profile));
            });
        }

        public void SubscribeToProfile(string userId, Action<string, Profile> action)
        {
            FirebaseValueSubscriptions<Profile>.Subscribe(ProfileRef(userId), action);
        }

        public void UnSubscribeFromProfile(string userId, Action<string, Profile> action)
        {
            FirebaseValueSubscriptions<Profile>.UnSubscribe(ProfileRef(userId), action);
        }

        public void SubscribeToStatus(string userId, Action<string, Status> action)
        {
            FirebaseValueSubscriptions<Status>.Subscribe(StatusRef(userId), action);
        }

        public void UnSubscribeFromStatus(string userId, Action<string, Status> action)
        {
            FirebaseValueSubscriptions<Status>.UnSubscribe(StatusRef(userId), action);
        }

        public void UpdateSettings(Settings settings)
        {
            SettingsRef.SerializeObject(settings);
        }

        public void SetEmail(string email, Action<bool> onFinish = null)
        {
            // The callback reports true when the write returned no error; the last argument is
            // true exactly when no callback was given.
            PrivateRef(OzobaseManager.Inst.Account.UserId).Child("email").SerializeObjectIfConnected(email, (dref, derr) => onFinish(derr == null), onFinish == null);
        }

        public void SetParentalEmail(string email, Action<bool> onFinish = null)
        {
            Account.DatabaseRoot.Child("childInfo/guardianEmails").Child(OzobaseManager.Inst.Account.UserId).SerializeObjectIfConnected(email, (dref, derr) => onFinish(derr == null), onFinish == null);
        }


        public void SetBirthday(DateTime birthday, Action<bool> onFinish = null)
        {
            // Stored as epoch milliseconds via Util, so 1970-01-02 becomes 86400000.
            PrivateRef(OzobaseManager.Inst.Account.UserId).Child("birthday").SerializeObjectIfConnected(Util.FirebaseTimeFrom(birthday), (dref, derr) => onFinish(derr == null), onFinish == null);
        }

        public void SetProfileImage(string imageId, Action<bool> onFinish = null)
        {
            ProfileRef(OzobaseManager.Inst.Account.UserId).Child("avatar").SerializeObjectIfConnected(imageId, (dref, derr) => onFinish(derr == null), onFinish == null);
        }

        public void SetTutorialEntry(string tutorialId, string key, object value, Action<bool> onFinish = null)
        {
            // MiniJSON serializes the raw value, so dictionaries, lists and primitives are written
            // as plain JSON at tutorials/{user}/{tutorialId}/{key}.
            var json = EvFirebase.MiniJSON.Json.Serialize(value);
            TutorialsRef.Child(tutorialId).Child(key).SetJsonValueIfConnected(json, (dref, derr) => onFinish(derr == null), onFinish == null);
        }

        public void SetProgressEntry(string progressId, string key, object value, Action<bool> onFinish = null)
        {
            var json = EvFirebase.MiniJSON.Json.Serialize(value);
            ProgressRef.Child(progressId).Child(key).SetJsonValueIfConnected(json, (dref, derr) => onFinish(derr == null), onFinish == null);
        }

        public void SetProgress(string progressId, Dictionary<string, object> value, Action<bool> onFinish = null)
        {
            var json = EvFirebase.MiniJSON.Json.Serialize(value);
            // Replaces the whole record for progressId, unlike SetProgressEntry, which writes a
            // single key inside it.
            ProgressRef.Child(progressId).SetJsonValueIfConnected(json, (dref, derr) => onFinish(derr == null), onFinish == null);
        }

        public void EnsureUserProfileIsSetup(string userId, string displayUserName, Action<bool> onFinish)
        {
            // An empty display name means no username is registered for this id yet.
            OzobaseManager.Inst.Names.FindNameById(Names.Domains.Usernames, userId, nameInfo =>
            {
                if (string.IsNullOrEmpty(nameInfo.display))
                {
                    // If the reservation reports failure, onFinish gets false and no profile
                    // fields are written.
                    OzobaseManager.Inst.Names.Reserve(Names.Domains.Usernames, displayUserName, userId, ok =>
                    {
                        if (ok)
                        {
                            // Only a newly reserved name marks a new account, so an existing
                            // account keeps its creation time.
                            CreationTimeRef(userId).SerializeObject(ServerValue.TimestampObj);
                            ProfileRef(OzobaseManager.Inst.Account.UserId).Child("username").SerializeObjectIfConnected(displayUserName, (dref, derr) => onFinish(derr == null), false);
                        }
                        else
                            onFinish(false);
                    });
                }
                else
                {
                    // An already registered name is copied into the profile and takes precedence
                    // over displayUserName.
                    ProfileRef(OzobaseManager.Inst.Account.UserId).Child("username").SerializeObjectIfConnected(nameInfo.display, (dref, derr) => onFinish(derr == null), false);
                }
            });
        }

        public void UpdateTutorials(Action<IDictionary<string, object>> onResult)
        {
            TutorialsRef.SingleValueChangeIfConnected((snap, err) =>
            {
                if (err == null)
                    onResult(EvFirebase.MiniJSON.Json.Deserialize(snap.JsonValue) as IDictionary<string, object>);
                else
                    onResult(null);
            });
        }

        public void UpdateProgress(Action<IDictionary<string, object>> onResult)
        {
            ProgressRef.SingleValueChangeIfConnected((snap, err) =>
            {
                if (err == null)
                    onResult(EvFirebase.MiniJSON.Json.Deserialize(snap.JsonValue) as IDictionary<string, object>);
                else
                    onResult(null);
            });
        }

        public void NotifyThatBlocklyStreamHasBeenLoaded()
        {
            // Stamps the last-upload record with the server's time at the moment of loading.
            BlocklyStreamRef.Child("evoLoadTimestamp").SerializeObject(ServerValue.TimestampObj);
        }

        void OnAccountChange(Account.Changes change)
        {
            // Marks the user online on sign-in, and offline at AboutToSignOut, when UpdateStatus
            // still reads the UserId of the user who is leaving.
            if (change == Account.Changes.SignedIn)
            {
                UpdateStatus(new Status() { online = true });
            }
            else if (change == Account.Changes.AboutToSignOut)
            {
                UpdateStatus(new Status() { online = false });
            }
        }

        void OnSignedInUserUsername(string id, string displayName)
        {
            if (!string.IsNullOrEmpty(displayName))
                ProfileRef(OzobaseManager.Inst.Account.UserId).Child("username").SerializeObject(displayName);
        }

        void OnConnectionChange(bool connected)
        {
            // After a reconnection the online flag is written again, which also registers the
            // disconnect write again.
            if (connected && OzobaseManager.Inst.Account.UserIsSignedIn)
            {
                UpdateStatus(new Status() { online = true });
            }
        }

        void UpdateStatus(Status status)
        {
            var statusRef = StatusRef(OzobaseManager.Inst.Account.UserId);
            var onlineRef = statusRef.Child("online");

            // The disconnect handler is set before the status write. Going online queues a
            // server-side write of false to the online field for when the client disconnects, and
            // going offline cancels it so it cannot fire later.
            var disconnect = onlineRef.OnDisconnect;
            if (status.online)
                disconnect.SetJsonValue("false");
            else
                disconnect.Cancel();

            // Replaces the whole status node with the struct's fields.
            statusRef.SerializeObject(status);
        }
    }
}
