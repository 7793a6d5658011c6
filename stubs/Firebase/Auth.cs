// Stand-in for the Firebase SDK's sign-in client (namespace Firebase.Auth): users per app, kept in the store of
// the app's database URL (so they are saved with it); errors as faulted tasks carrying FirebaseException with
// the service's messages. A password-reset e-mail is only printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Database;
using Newtonsoft.Json.Linq;

namespace Firebase.Auth
{
    /// <summary>
    /// These codes reach callers through FirebaseException.ErrorCode and follow this internal
    /// enum's own numbering from 1, whereas the SDK's public AuthError enum numbers its members
    /// differently, so an ErrorCode from this stub need not match the SDK's code for the same
    /// error.
    /// </summary>
    internal enum AuthError { Failure = 1, UserNotFound, WrongPassword, EmailAlreadyInUse, WeakPassword }

    public interface IUserInfo
    {
        string DisplayName { get; }
        string Email { get; }
        Uri PhotoUrl { get; }
        string ProviderId { get; }
        string UserId { get; }
    }

    public class FirebaseUser : IUserInfo
    {
        readonly FirebaseAuth auth;

        internal FirebaseUser(FirebaseAuth auth, string uid, JObject record)
        {
            this.auth = auth;
            UserId = uid;
            Email = (string)record["email"];
            IsAnonymous = (bool?)record["anonymous"] == true;
        }

        public string UserId { get; private set; }
        public string Email { get; private set; }
        /// <summary>No profile is ever set through this stand-in.</summary>
        public string DisplayName { get { return null; } }
        public Uri PhotoUrl { get { return null; } }
        public string ProviderId { get { return "firebase"; } }
        public bool IsAnonymous { get; private set; }
        /// <summary>No verification e-mail is ever sent, so no address is verified.</summary>
        public bool IsEmailVerified { get { return false; } }

        /// <summary>Deletes the account (and signs it out when it is the current user).</summary>
        public Task DeleteAsync() { return auth.Delete(this); }

        /// <summary>Reads the account again; fails when it no longer exists.</summary>
        public Task ReloadAsync()
        {
            var record = auth.Record(UserId);
            if (record == null)
                return Task.FromException(FirebaseAuth.Error(AuthError.UserNotFound));
            Email = (string)record["email"];
            return Task.CompletedTask;
        }
    }

    public sealed class FirebaseAuth
    {
        static readonly Dictionary<FirebaseApp, FirebaseAuth> instances = new Dictionary<FirebaseApp, FirebaseAuth>();
        readonly DatabaseStore store;

        FirebaseAuth(FirebaseApp app)
        {
            App = app;
            store = app.Store;
            // The signed-in user is kept with the users, so a restart finds them still signed in.
            lock (store.Sync)
            {
                JProperty kept = store.Users.Properties().FirstOrDefault(p => (bool?)p.Value["signedIn"] == true);
                if (kept != null)
                    CurrentUser = new FirebaseUser(this, kept.Name, (JObject)kept.Value);
            }
        }

        public FirebaseApp App { get; private set; }
        public FirebaseUser CurrentUser { get; private set; }
        /// <summary>Raised on every sign-in and sign-out.</summary>
        public event EventHandler StateChanged;

        public static FirebaseAuth DefaultInstance { get { return GetAuth(FirebaseApp.DefaultInstance); } }

        public static FirebaseAuth GetAuth(FirebaseApp app)
        {
            lock (instances)
            {
                FirebaseAuth auth;
                if (!instances.TryGetValue(app, out auth))
                    instances[app] = auth = new FirebaseAuth(app);
                return auth;
            }
        }

        internal static FirebaseException Error(AuthError code)
        {
            switch (code)
            {
                case AuthError.UserNotFound: return new FirebaseException((int)code, "There is no user record corresponding to this identifier. The user may have been deleted.");
                case AuthError.WrongPassword: return new FirebaseException((int)code, "The password is invalid or the user does not have a password.");
                case AuthError.EmailAlreadyInUse: return new FirebaseException((int)code, "The email address is already in use by another account.");
                case AuthError.WeakPassword: return new FirebaseException((int)code, "The given password is invalid. [ Password should be at least 6 characters ]");
                default: return new FirebaseException((int)code, "An internal error has occurred.");
            }
        }

        internal JObject Record(string uid)
        {
            lock (store.Sync)
                return store.Users[uid] as JObject;
        }

        Task<FirebaseUser> SignedIn(string uid, JObject record)
        {
            // The returned task has already completed, and StateChanged has already been raised on
            // the caller's thread before it returns; the SDK finishes a sign-in later,
            // asynchronously.
            CurrentUser = new FirebaseUser(this, uid, record);
            KeepSignedIn(uid);
            RaiseStateChanged();
            return Task.FromResult(CurrentUser);
        }

        void RaiseStateChanged()
        {
            var handler = StateChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public Task<FirebaseUser> CreateUserWithEmailAndPasswordAsync(string email, string password)
        {
            JProperty added;
            lock (store.Sync)
            {
                // Only a duplicate e-mail and a password under six characters are rejected here;
                // an empty or malformed e-mail is accepted, while the SDK fails those with an
                // error of its own.
                if (store.UserByEmail(email) != null)
                    return Task.FromException<FirebaseUser>(Error(AuthError.EmailAlreadyInUse));
                if (password == null || password.Length < 6)
                    return Task.FromException<FirebaseUser>(Error(AuthError.WeakPassword));
                added = store.AddPasswordUser(email, password);
            }
            return SignedIn(added.Name, (JObject)added.Value);
        }

        public Task<FirebaseUser> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            JProperty user;
            lock (store.Sync)
                user = store.UserByEmail(email);
            if (user == null)
                return Task.FromException<FirebaseUser>(Error(AuthError.UserNotFound));
            if (!DatabaseStore.PasswordMatches(user, password))
                return Task.FromException<FirebaseUser>(Error(AuthError.WrongPassword));
            return SignedIn(user.Name, (JObject)user.Value);
        }

        public Task<FirebaseUser> SignInAnonymouslyAsync()
        {
            string uid = DatabaseStore.NewUid();
            return SignedIn(uid, store.AddUser(uid, new JObject { { "anonymous", true } }));
        }

        public Task SendPasswordResetEmailAsync(string email)
        {
            lock (store.Sync)
                if (store.UserByEmail(email) == null)
                    return Task.FromException(Error(AuthError.UserNotFound));
            Console.WriteLine("Firebase: password reset e-mail sent to " + email);
            return Task.CompletedTask;
        }

        public void SignOut()
        {
            if (CurrentUser == null)
                return;
            CurrentUser = null;
            KeepSignedIn(null);
            RaiseStateChanged();
        }

        void KeepSignedIn(string uid)
        {
            lock (store.Sync)
            {
                foreach (JProperty user in store.Users.Properties())
                    ((JObject)user.Value).Remove("signedIn");
                if (uid != null)
                    store.Users[uid]["signedIn"] = true;
                store.Save();
            }
        }

        internal Task Delete(FirebaseUser user)
        {
            lock (store.Sync)
            {
                if (store.Users[user.UserId] == null)
                    return Task.FromException(Error(AuthError.UserNotFound));
                store.Users.Remove(user.UserId);
                store.Save();
            }
            if (CurrentUser != null && CurrentUser.UserId == user.UserId)
                SignOut();
            return Task.CompletedTask;
        }
    }
}
