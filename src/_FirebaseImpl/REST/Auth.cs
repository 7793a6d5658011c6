/*
 * Signs users in and out through the Firebase Auth REST API and keeps the current user's ID token
 * fresh. Email sign-up and sign-in first sign out. AuthenticateUser then posts the credentials,
 * builds a User from the returned ID token, reloads its profile and stores an encrypted
 * refresh-token request in PlayerPrefs. InitInterfaceObject restores a cached profile without a
 * token and starts TokenRefreshLoop, which replays the stored request once online and then about
 * every 30 minutes. Each sign-in, sign-out and successful refresh raises OnAuthStateChange.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using EvFirebase;
using EvFirebase.MiniJSON;
using UnityEngine;

namespace _FirebaseImpl.REST
{
    public class Auth : App.InterfaceObject, IAuth
    {
        /// <summary>
        /// Adding the database URL to the key keeps each configured database's cached refresh
        /// request separate.
        /// </summary>
        private string CachedUserPrefsKey
        {
            get { return "FirebaseEvREST_CachedAuth" + AppInst.Options.DatabaseUrl; }
        }

        /// <summary>
        /// Stored encrypted under CachedUserPrefsKey. AuthEndpoint is relative to
        /// WebHack.BaseSecureTokenUrl, and AuthRequestBody is the JSON posted there unchanged.
        /// </summary>
        [Serializable]
        private struct CacheAuth
        {
            public string AuthProfiderId;
            public string AuthEndpoint;
            public string AuthRequestBody;
        }

        private const string cucode = "CHANGEME";
        
        public static IAuth Inst
        {
            get { return ((App)App.Inst).GetInterface<Auth>(); }
        }
        public static IAuth GetInst(IApp app)
        {
            return ((App)app).GetInterface<Auth>();
        }

        /// <summary>
        /// Static, so it counts requests in flight across every Auth instance. Each request
        /// increments it once, and each branch of that request's callback decrements it once.
        /// </summary>
        public static int AnyAuthenitcating;

        /// <summary>
        /// Starts as a no-op, so it can be invoked without a null check.
        /// </summary>
        public event Action<IAuth> onAuthStateChangeInternal = a => {};
        /// <summary>
        /// Adding a handler calls it once right away, so a late subscriber sees an existing sign-in
        /// without waiting for a change.
        /// </summary>
        public event Action<IAuth> OnAuthStateChange
        {
            add
            {
                onAuthStateChangeInternal += value;
                value(this);
            }
            remove 
            {
                onAuthStateChangeInternal -= value;
            } 
        }
        public IUser CurrentUser { get; private set; }

        /// <summary>
        /// Null when signed out. After a cached start-up it also stays null until the loop's first
        /// refresh succeeds.
        /// </summary>
        public string Token
        {
            get { return CurrentUser == null ? null : ((User)CurrentUser).AuthIDToken; }
        }

        public bool IsAuthenticating { get; private set; }
        

        /// <summary>
        /// Only the profile comes back from the cache, with no ID token. That is why the refresh
        /// loop, started last, refreshes as soon as it is online. If the profile cannot be read,
        /// the refresh cache is dropped too.
        /// </summary>
        public override void InitInterfaceObject()
        {
            //attempt to load cached user;
            if (PlayerPrefs.HasKey(CachedUserPrefsKey))
            {
                var user = new User(null, AppInst.Options.ApiKey);
                if (user.LoadFromCache())
                {
                    CurrentUser = user;
                }
                else
                {
                    AuthLog.Warning("Firebase REST Auth: could not load cached user");
                    PlayerPrefs.DeleteKey(CachedUserPrefsKey);
                }
            }

            CoroutineRunner.Run(TokenRefreshLoop());
        }

        public void CreateUserWithEmailAndPassword(string email, string password,
            Action<AuthResult, AuthError> onComplete)
        {
            // Clearing CurrentUser first sends AuthenticateUser down the path that reloads the
            // profile and rewrites the refresh cache. With a user still set, it would only swap
            // the token.
            SignOut();
            CallPasswordUserAuth(WebHack.SignUpNewUserEndpoint, email, password, onComplete);
        }

        public void SendPasswordResetEmail(string email, System.Action<AuthError> onComplete)
        {
            var headers = new Dictionary<string, string>()
            {
                {"key", AppInst.Options.ApiKey}
            };
 
            var body = new Dictionary<string, string>()
            {
                {"email", email},
                {"requestType", "PASSWORD_RESET"}
            };

            var bodyString = Json.Serialize(body);

            Http.Request(Http.Methods.POST, WebHack.BaseFirebaseAuthUrl + WebHack.ResetPasswordEndpoint, bodyString, headers, result =>
            {
                if(result.Success)
                    onComplete(null);
                else
                    onComplete(WebHack.AuthErrorFromResult(result));
            });
        }

        public void SignInAynonymously(Action<AuthResult, AuthError> onComplete)
        {
            throw new Exception("Not Implemented");
        }

        public void SignInWithEmailAndPassword(string email, string password,
            Action<AuthResult, AuthError> onComplete)
        {
            // Same reason as in CreateUserWithEmailAndPassword: the new account's profile and
            // refresh token replace the old ones.
            SignOut();
            CallPasswordUserAuth(WebHack.VerifyPasswordEndpoint, email, password, onComplete);
        }

        /// <summary>
        /// Does nothing and raises no event when nobody is signed in. Otherwise it clears User's
        /// profile cache and this class's refresh cache, saves, then notifies.
        /// </summary>
        public void SignOut()
        {
            if (CurrentUser != null)
            {
                CurrentUser = null;
                User.ClearCachedInfo();
                PlayerPrefs.DeleteKey(CachedUserPrefsKey);
                PlayerPrefs.Save();
                onAuthStateChangeInternal(this);
            }
        }

        private void CallPasswordUserAuth(string endpoint, string email, string password, Action<AuthResult, AuthError> onComplete)
        {
            // returnSecureToken asks for the ID and refresh tokens in the reply. The provider id
            // recorded is "password".
            var body = new Dictionary<string, object>()
            {
                {"email", email},
                {"password", password},
                {"returnSecureToken", true}
            };

            AuthenticateUser(endpoint, "password", body, onComplete);
        }

        /// <summary>
        /// Replaces only the ID token and provider id, keeping the profile. A failed refresh leaves
        /// the user and the old token in place.
        /// </summary>
        private void RefreshToken(CacheAuth cachedAuth, Action<AuthResult, AuthError> onComplete)
        {
            IsAuthenticating = true;
            ++AnyAuthenitcating;

            var headers = new Dictionary<string, string>()
            {
                {"key", AppInst.Options.ApiKey}
            };

            // The cached body holds the refresh token, never the password.
            Http.Request(Http.Methods.POST, WebHack.BaseSecureTokenUrl + cachedAuth.AuthEndpoint, cachedAuth.AuthRequestBody, headers, result =>
            {
                IsAuthenticating = false;
                --AnyAuthenitcating;
                if (result.Success && CurrentUser != null)
                {
                    ((User)CurrentUser).AuthIDToken = JsonUtility.FromJson<WebHack.TokenResult>(result.Text).id_token;
                    ((User)CurrentUser).SetProviderId(cachedAuth.AuthProfiderId);
                    if (onComplete != null)
                        onComplete(new AuthResult(CurrentUser), null);
                    onAuthStateChangeInternal(this);
                }
                else if (onComplete != null)
                    onComplete(null, WebHack.AuthErrorFromResult(result));
            });
        }

        /// <summary>
        /// With nobody signed in, the new User must load its profile before it becomes CurrentUser.
        /// If that reload fails, CurrentUser stays null and nothing is cached. With a user already
        /// set, only its token and provider id change, and the cache does not.
        /// </summary>
        private void AuthenticateUser(string endpoint, string providerId, string requestBody, Action<AuthResult, AuthError> onComplete)
        {
            IsAuthenticating = true;
            ++AnyAuthenitcating;
            
            var headers = new Dictionary<string, string>()
            {
                {"key", AppInst.Options.ApiKey}
            };

            Http.Request(Http.Methods.POST, WebHack.BaseFirebaseAuthUrl + endpoint, requestBody, headers, result =>
            {
                if (result.Success)
                {
                    var authResult = JsonUtility.FromJson<WebHack.AuthResult>(result.Text);

                    if (CurrentUser == null)
                    {
                        var newUser = new User(authResult.idToken, AppInst.Options.ApiKey);
                        
                        // NonQueuedReload sends the profile request now instead of waiting in
                        // RequestQueue.
                        newUser.NonQueuedReload(userError =>
                        {
                            IsAuthenticating = false;
                            --AnyAuthenitcating;

                            if (userError == null)
                            {
                                newUser.SetProviderId(providerId);
                                CurrentUser = newUser;

                                // Later token refreshes trade the refresh token; the password is not kept.
                                PlayerPrefs.SetString(CachedUserPrefsKey, EncodeCachedAuth(new CacheAuth()
                                {
                                    AuthProfiderId = providerId,
                                    AuthEndpoint = WebHack.RefreshTokenEndpoint,
                                    AuthRequestBody = Json.Serialize(new Dictionary<string, object>()
                                    {
                                        {"grant_type", "refresh_token"},
                                        {"refresh_token", authResult.refreshToken}
                                    }),
                                }));
                                PlayerPrefs.Save();

                                if (onComplete != null)
                                    onComplete(new AuthResult(CurrentUser), null);

                                onAuthStateChangeInternal(this);
                            }
                            else if (onComplete != null)
                                onComplete(null, userError);
                        });
                    }
                    else
                    {
                        IsAuthenticating = false;
                        --AnyAuthenitcating;
                        ((User)CurrentUser).AuthIDToken = authResult.idToken;
                        ((User)CurrentUser).SetProviderId(providerId);
                        if (onComplete != null)
                            onComplete(new AuthResult(CurrentUser), null);
                        onAuthStateChangeInternal(this);
                    }
                }
                else
                {
                    IsAuthenticating = false;
                    --AnyAuthenitcating;
                    if (onComplete != null)
                        onComplete(null, WebHack.AuthErrorFromResult(result));
                }
                
            });
        }

        private void AuthenticateUser(string endpoint, string providerId, Dictionary<string, object> body, Action<AuthResult, AuthError> onComplete)
        {
            AuthenticateUser(endpoint, providerId, Json.Serialize(body), onComplete);
        }

        /// <summary>
        /// Each pass waits for RequestQueue to be online, starts a refresh if a user is set and
        /// idle, waits for that request or a sign-in to finish, then counts the period in 1-second
        /// steps.
        /// </summary>
        private IEnumerator TokenRefreshLoop()
        {
            var tokenRefreshPersiod = new TimeSpan(0, 0, 30*60);

            while (true)
            {
                while (!RequestQueue.IsOnline)
                {
                    yield return null;
                }

                if (CurrentUser != null && !IsAuthenticating)
                {
                    RefreshToken(DecodeCachedUser(PlayerPrefs.GetString(CachedUserPrefsKey)), (result, error) => { });
                }

                while (CurrentUser == null || IsAuthenticating)
                {
                    yield return new WaitForSeconds(1);
                }

                var userBeforeWaitingToRefresh = CurrentUser.UserInfo.Uid;
                var endTime = DateTime.Now + tokenRefreshPersiod;

                while (DateTime.Now < endTime)
                {
                    yield return new WaitForSeconds(1);

                    // Signing out ends the wait early, and the next pass idles until someone signs
                    // in.
                    if (CurrentUser == null)
                        break;

                    // A different account has a fresh token, so the timer restarts. For example, a
                    // switch 25 minutes in puts the next refresh 30 minutes after the switch, not
                    // 5.
                    if (CurrentUser.UserInfo.Uid != userBeforeWaitingToRefresh)
                    {
                        userBeforeWaitingToRefresh = CurrentUser.UserInfo.Uid;
                        endTime = DateTime.Now + tokenRefreshPersiod;
                    }
                }
            }
        }

        private static UserInfo UserInfoFromAuthResult(WebHack.AuthResult authResult)
        {
            return new UserInfo()
            {
                DisplayName = authResult.displayName,
                Email = authResult.email,
                Uid = authResult.localId
            };
        }

        /// <summary>
        /// JsonUtility JSON encrypted with the class constant as key. DecodeCachedUser undoes the
        /// two steps in reverse order.
        /// </summary>
        private static string EncodeCachedAuth(CacheAuth cachedUser)
        {
            return Obfuscation.Encrypt(JsonUtility.ToJson(cachedUser), cucode);
        }

        private static CacheAuth DecodeCachedUser(string str)
        {
            return JsonUtility.FromJson<CacheAuth>(Obfuscation.Decrypt(str, cucode));
        }
    }
}
