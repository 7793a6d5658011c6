/*
 * Holds the signed-in account's profile and ID token, filled from the getAccountInfo endpoint.
 * ReloadInternal posts the token and copies the first returned account into UserInfo,
 * EmailIsVerified and the provider list. It also saves the account JSON to PlayerPrefs, and
 * LoadFromCache reads that back at start-up without a request. Reload defers the request through
 * RequestQueue, while NonQueuedReload sends it at once. Delete, LinkWithCredential, Reauthenticate
 * and Unlink throw.
 */
using System;
using System.Collections.Generic;
using EvFirebase;
using EvFirebase.MiniJSON;
using UnityEngine;

namespace _FirebaseImpl.REST
{
    public class User : IUser
    {
        private const string PlayerPrefKey = "FirebaseEvREST_CachedUserInfo";
        private string apiKey;

        /// <summary>
        /// Starts empty, so ProviderData and SetProviderId work before any profile is loaded.
        /// </summary>
        private WebHack.AccountInfo.ProviderInfo[] providerInfo = new WebHack.AccountInfo.ProviderInfo[0];

        /// <summary>
        /// The token may be null, as on a cached start-up. GetAccountInfo then fails with
        /// INVALID_ID_TOKEN until AuthIDToken is set.
        /// </summary>
        public User(string authIdToken, string apiKey)
        {
            this.apiKey = apiKey;
            AuthIDToken = authIdToken;
        }

        //firebaseAuth GetAccountInfoAsync https://firebase.google.com/docs/reference/rest/auth/#section-get-account-info

        public IEnumerable<UserInfo> ProviderData
        {
            get
            {
                foreach (var provider in providerInfo)
                {
                    yield return new UserInfo()
                    {
                        Uid = provider.rawId,
                        DisplayName = provider.federatedId,
                        Email = provider.email,
                        ProviderId = provider.providerId
                    };
                }
            }
        }

        public UserInfo UserInfo { get; private set; }

        public bool IsAnonymous { get; private set; }
        public bool EmailIsVerified { get; private set; }
        public string AuthIDToken { get; set; }

        public void Delete(Action<AuthError> onComplete)
        {
            throw new Exception("Not Implemented");
        }

        public void LinkWithCredential(IAuthCredential credential,
            Action<AuthResult, AuthError> onComplete)
        {
            throw new Exception("Not Implemented");
        }

        public void Reauthenticate(IAuthCredential credential, Action<AuthError> onComplete)
        {
            throw new Exception("Not Implemented");
        }

        public void Reload(Action<AuthError> onComplete)
        {
            RequestQueue.Enqueue(() => ReloadInternal(onComplete));
        }

        public void Unlink(string providerId, Action<AuthResult, AuthError> onComplete)
        {
            throw new Exception("Not Implemented");
        }

        public void NonQueuedReload(Action<AuthError> onComplete)
        {
            ReloadInternal(onComplete);
        }

        /// <summary>
        /// An id missing from the provider list is logged as an error but still stored.
        /// </summary>
        public void SetProviderId(string providerId)
        {
            var valid = false;
            foreach (var provider in providerInfo)
                if (provider.providerId == providerId)
                {
                    valid = true;
                    break;
                }

            if (!valid)
                AuthLog.Error("Could not find provider Id for user: " + (providerId ?? string.Empty));

            var userInfo = UserInfo;
            userInfo.ProviderId = providerId;
            UserInfo = userInfo;
        }

        /// <summary>
        /// Returns false when the key is absent or the JSON cannot be parsed. Success restores the
        /// profile only, not a token.
        /// </summary>
        public bool LoadFromCache()
        {
            if (!PlayerPrefs.HasKey(PlayerPrefKey))
                return false;

            try
            {
                Set(JsonUtility.FromJson<WebHack.AccountInfo>(PlayerPrefs.GetString(PlayerPrefKey)));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void ClearCachedInfo()
        {
            PlayerPrefs.DeleteKey(PlayerPrefKey);
            PlayerPrefs.Save();
        }

        private void Set(WebHack.AccountInfo accountInfo)
        {
            // A response without providerUserInfo becomes an empty array, keeping providerInfo
            // non-null.
            providerInfo = accountInfo.providerUserInfo ?? new WebHack.AccountInfo.ProviderInfo[0];
            EmailIsVerified = accountInfo.emailVerified;
            // A fresh UserInfo clears ProviderId, so callers must call SetProviderId after each
            // reload, as Auth does.
            UserInfo = new UserInfo()
            {
                Uid = accountInfo.localId,
                Email = accountInfo.email,
                DisplayName = accountInfo.displayName,
                PhotoUri = accountInfo.photoUrl
            };
        }


        /// <summary>
        /// On error the previous profile and cache stay as they were, and only the error reaches
        /// the callback, which may be null.
        /// </summary>
        private void ReloadInternal(Action<AuthError> onComplete)
        {
            GetAccountInfo((accountInfo, error) =>
            {
                if (error == null)
                {
                    Set(accountInfo);
                    PlayerPrefs.SetString(PlayerPrefKey, JsonUtility.ToJson(accountInfo));
                    PlayerPrefs.Save();
                }

                if (onComplete != null)
                    onComplete(error);
            });
        }

        private void GetAccountInfo(Action<WebHack.AccountInfo, AuthError> onComplete)
        {
            // With no token, the error is reported at once and synchronously, and no request is
            // sent.
            if (string.IsNullOrEmpty(AuthIDToken))
            {
                onComplete(new WebHack.AccountInfo(), new AuthError(AuthError.Codes.INVALID_ID_TOKEN,
                    "No Token was set for user"));
                return;
            }

            var body = new Dictionary<string, object>
            {
                {"idToken", AuthIDToken}
            };

            var headers = new Dictionary<string, string>()
            {
                {"key", apiKey}
            };

            var requestBody = Json.Serialize(body);

            Http.Request(Http.Methods.POST, WebHack.BaseFirebaseAuthUrl + WebHack.GetAccountInfo, requestBody, headers,
                result =>
                {
                    if (result.Success)
                    {
                        var resonse = JsonUtility.FromJson<WebHack.AccountResponse>(result.Text);
                        // Only the first account in the response is used.
                        onComplete(resonse.users[0], null);
                    }
                    else
                    {
                        onComplete(new WebHack.AccountInfo(), WebHack.AuthErrorFromResult(result));
                    }
                });
        }
    }
}
