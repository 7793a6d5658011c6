// The Firebase layer's contract: the interfaces and value types that the back ends in _FirebaseImpl
// (Google over the Firebase SDK, REST over HTTP) implement, and the facades callers reach them by.
using System;
using System.Collections.Generic;

namespace EvFirebase
{
    /// <summary>
    /// One back end's full surface: analytics, apps, auth credentials and databases. The static
    /// facades App, Auth and Database below call it through _FirebaseImpl.Impl.Inst, so that back
    /// end must be chosen before they are used.
    /// </summary>
    public interface IImplementation
    {
        /// <summary>
        /// parameters defaults to null, so an event can be logged with its name alone.
        /// </summary>
        void logEvent(string eventName, Dictionary<string, object> parameters = null);
        /// <summary>
        /// The parameterless Inst properties stand beside the per-app getters that take an IApp
        /// from CreateApp.
        /// </summary>
        IApp AppInst { get; }
        IApp CreateApp(AppOptions options);
        /// <summary>
        /// The outcome arrives later as a bool in onComplete, not as a return value.
        /// </summary>
        void Delete(IApp app, Action<bool> onComplete);
        IAuth AuthInst { get; }
        IAuth GetAuthInst(IApp app);
        /// <summary>
        /// Each CredentialFor method wraps one provider's tokens in an IAuthCredential for
        /// LinkWithCredential or Reauthenticate; since the credential is IDisposable, the caller
        /// disposes it when done.
        /// </summary>
        IAuthCredential CredentialForEmail(string email, string password);
        IAuthCredential CredentialForFacebook(string accessToken);
        IAuthCredential CredentialForTwitter(string token, string secret);
        IAuthCredential CredentialForGoogle(string idToken, string accessToken);
        IAuthCredential CredentialForGithub(string token);
        IDatabase DatabaseInst { get; }
        IDatabase GetDatabaseInst(IApp app);
    }

    /// <summary>
    /// An app is known to callers only by its Name.
    /// </summary>
    public interface IApp
    {
        string Name { get; }
    }

    /// <summary>
    /// Every setting is an optional string; the whole object goes unchanged to
    /// IImplementation.CreateApp.
    /// </summary>
    public class AppOptions
    {
        public string AppId { get; set; }
        public string ApiKey { get; set; }
        public string DatabaseUrl { get; set; }
        public string AuthDomain { get; set; }
        public string GcmSenderId { get; set; }
        public string ClientId { get; set; }
        public string StorageBucket { get; set; }
    }

    /// <summary>
    /// Static entry points; they go to the back end that _FirebaseImpl.Impl picked.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Has no logic of its own, so its behaviour is whatever the chosen back end's CreateApp
        /// does.
        /// </summary>
        public static IApp Create(AppOptions options) { return _FirebaseImpl.Impl.Inst.CreateApp(options); }
    }

    public static class Auth
    {
        public static IAuth GetInst(IApp app) { return _FirebaseImpl.Impl.Inst.GetAuthInst(app); }
    }

    public static class Database
    {
        public static IDatabase GetInst(IApp app) { return _FirebaseImpl.Impl.Inst.GetDatabaseInst(app); }
    }

    // ---- Auth

    public interface IAuth
    {
        /// <summary>A new handler is called at once with the current state.</summary>
        event Action<IAuth> OnAuthStateChange;
        /// <summary>
        /// Read it again after OnAuthStateChange fires.
        /// </summary>
        IUser CurrentUser { get; }
        /// <summary>
        /// Each completion callback takes a result and an error together.
        /// </summary>
        void CreateUserWithEmailAndPassword(string email, string password, Action<AuthResult, AuthError> onComplete);
        void SendPasswordResetEmail(string email, Action<AuthError> onComplete);
        void SignInAynonymously(Action<AuthResult, AuthError> onComplete);
        void SignInWithEmailAndPassword(string email, string password, Action<AuthResult, AuthError> onComplete);
        void SignOut();
    }

    /// <summary>
    /// Account operations report through callbacks, so their outcome arrives after the call
    /// returns.
    /// </summary>
    public interface IUser
    {
        IEnumerable<UserInfo> ProviderData { get; }
        UserInfo UserInfo { get; }
        bool IsAnonymous { get; }
        bool EmailIsVerified { get; }
        void Delete(Action<AuthError> onComplete);
        /// <summary>
        /// Takes a credential from one of the IImplementation.CredentialFor methods.
        /// </summary>
        void LinkWithCredential(IAuthCredential credential, Action<AuthResult, AuthError> onComplete);
        void Reauthenticate(IAuthCredential credential, Action<AuthError> onComplete);
        void Reload(Action<AuthError> onComplete);
        /// <summary>
        /// providerId matches the ProviderId of a credential or UserInfo entry.
        /// </summary>
        void Unlink(string providerId, Action<AuthResult, AuthError> onComplete);
    }

    /// <summary>
    /// A struct, so each read of UserInfo or ProviderData hands out a copy; changing its fields
    /// changes nothing on the user.
    /// </summary>
    public struct UserInfo
    {
        public string DisplayName;
        public string Email;
        public string PhotoUri;
        public string ProviderId;
        public string Uid;
    }

    public interface IAuthCredential : IDisposable
    {
        string ProviderId { get; }
    }

    public class AuthResult
    {
        /// <summary>
        /// User is set only here; the private setter keeps the result fixed afterwards.
        /// </summary>
        public AuthResult(IUser user) { User = user; }
        public IUser User { get; private set; }
    }

    /// <summary>
    /// Code names match the auth service's error messages, so a message parses to its code.
    /// </summary>
    public class AuthError
    {
        /// <summary>
        /// UNKNOWN_ERROR is the first member, so default(Codes) and an uninitialised code both read
        /// as UNKNOWN_ERROR.
        /// </summary>
        public enum Codes { UNKNOWN_ERROR, EMAIL_NOT_FOUND, INVALID_PASSWORD, INVALID_EMAIL, EMAIL_EXISTS, TOKEN_EXPIRED, INVALID_ID_TOKEN }

        public AuthError(Codes code, string message) { Code = code; Message = message; }
        public Codes Code { get; private set; }
        public string Message { get; private set; }
    }

    // ---- Database

    /// <summary>Ordered from least to most verbose; parsed by name from config text.</summary>
    public enum LogLevels { None, Error, Warning, Info, Debug }

    public interface IDatabase
    {
        bool PersistenceEnabled { get; set; }
        uint PersistenceCacheSize { get; set; }
        /// <summary>
        /// RootReference is the top of the tree; Reference(path) reaches a node below it directly.
        /// </summary>
        IDatabaseReference RootReference { get; }
        IDatabaseReference Reference(string path);
        void GoOffline();
        void GoOnline();
        void PurgeOutstandingWrites();
        /// <summary>
        /// Takes the LogLevels enum rather than its text.
        /// </summary>
        void SetLogLevel(LogLevels logLevel);
    }

    /// <summary>
    /// The first argument of IDatabaseQuery.OnChildChange.
    /// </summary>
    public enum DatabaseChildUpdateTypes { Added, Changed, Moved, Removed }

    /// <summary>
    /// Ordering, range and limit methods each return an IDatabaseQuery, so a query is built by
    /// chaining them.
    /// </summary>
    public interface IDatabaseQuery
    {
        event Action<DatabaseError> OnCancelled;
        /// <summary>Update type, the child's snapshot and the previous child's name.</summary>
        event Action<DatabaseChildUpdateTypes, IDataSnapshot, string> OnChildChange;
        event Action<IDataSnapshot> OnValueChange;
        IDatabaseReference Reference { get; }
        /// <summary>
        /// A one-time read whose callback takes a snapshot and an error, unlike the OnValueChange
        /// event.
        /// </summary>
        void SingleValueChange(Action<IDataSnapshot, DatabaseError> onValue);
        IDatabaseQuery OrderByChild(string path);
        IDatabaseQuery OrderByKey();
        IDatabaseQuery OrderByValue();
        IDatabaseQuery StartAt(object obj);
        IDatabaseQuery EndAt(object obj);
        IDatabaseQuery EqualTo(object obj);
        IDatabaseQuery LimitToFirst(int limit);
        IDatabaseQuery LimitToLast(int limit);
    }

    /// <summary>
    /// Extends IDatabaseQuery, so a reference can be listened to or queried directly.
    /// </summary>
    public interface IDatabaseReference : IDatabaseQuery
    {
        string Key { get; }
        IDatabaseReference Parent { get; }
        IDatabaseReference Root { get; }
        IDatabaseReference Child(string path);
        IOnDisconnect OnDisconnect { get; }
        void SetJsonValue(string json, Action<IDatabaseReference, DatabaseError> onComplete);
        /// <summary>
        /// Returns a reference to a new child; nothing is stored until a value is written there.
        /// </summary>
        IDatabaseReference Push();
        void RemoveValue(Action<DatabaseError> onComplete);
        /// <summary>
        /// Each dictionary value is JSON text for the child named by its key.
        /// </summary>
        void UpdateJsonChildren(IDictionary<string, string> children, Action<IDatabaseReference, DatabaseError> onComplete);
        /// <summary>func gets the current value as JSON ("null" when none) and returns the new one.</summary>
        void RunJsonTransaction(Func<string, string> func, Action<IDatabaseReference, DatabaseError> onComplete);
    }

    /// <summary>Writes the server applies when this client disconnects.</summary>
    public interface IOnDisconnect
    {
        /// <summary>
        /// Every completion callback here defaults to null, so it can be left out.
        /// </summary>
        void Cancel(Action<IDatabaseReference, DatabaseError> onComplete = null);
        void SetJsonValue(string json, Action<IDatabaseReference, DatabaseError> onComplete = null);
        void RemoveValue(Action<IDatabaseReference, DatabaseError> onComplete = null);
        void UpdateJsonChildren(IDictionary<string, string> children, Action<IDatabaseReference, DatabaseError> onComplete = null);
    }

    public interface IDataSnapshot
    {
        bool Exists { get; }
        string Key { get; }
        IEnumerable<IDataSnapshot> Children { get; }
        /// <summary>
        /// A long rather than an int.
        /// </summary>
        long ChildCount { get; }
        string JsonValue { get; }
        bool HasChild(string path);
        T GetValue<T>();
    }

    public class DatabaseError
    {
        /// <summary>
        /// UNKNOWN_ERROR comes first, so it is the enum's default value.
        /// </summary>
        public enum Codes { UNKNOWN_ERROR, EXPIRED_TOKEN, INVALID_TOKEN, PERMISSION_DENIED, MAX_RETRIES }

        public DatabaseError(Codes code, string message, string details) { Code = code; Message = message; Details = details; }
        public Codes Code { get; private set; }
        public string Message { get; private set; }
        public string Details { get; private set; }
    }

    /// <summary>The placeholder the server replaces with its time in milliseconds.</summary>
    public static class ServerValue
    {
        /// <summary>
        /// JSON text for SetJsonValue or UpdateJsonChildren, the same value as TimestampObj.
        /// </summary>
        public const string TimestampJson = "{\".sv\":\"timestamp\"}";
        /// <summary>
        /// Builds a new dictionary on each read, so a caller that changes one leaves every later
        /// read untouched.
        /// </summary>
        public static object TimestampObj { get { return new Dictionary<string, object> { { ".sv", "timestamp" } }; } }
    }
}
