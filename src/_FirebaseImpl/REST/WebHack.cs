/*
 * Collects the Identity Toolkit and Secure Token REST endpoints, the shapes of their JSON replies,
 * and the mapping from an error reply to AuthError or DatabaseError. Endpoint constants are
 * appended to one of the two base URLs. JsonUtility matches fields by name, so each struct field
 * must be spelled exactly as the response key, like id_token. A renamed field is left at its
 * default without any error.
 */
using System;
using UnityEngine;

namespace _FirebaseImpl.REST
{
    public static class WebHack
    {
        /// <summary>Where the sign-in calls go; a caller may point it at another server.</summary>
        public static string BaseFirebaseAuthUrl = "https://www.googleapis.com/identitytoolkit/v3/relyingparty";
        public const string SignUpNewUserEndpoint = "/signupNewUser";
        public const string VerifyPasswordEndpoint = "/verifyPassword";
        public const string ResetPasswordEndpoint = "/getOobConfirmationCode";
        public const string GetAccountInfo = "/getAccountInfo";
        public const string SetAccountInfo = "/setAccountInfo";
        /// <summary>Where a refresh token is traded for a new idToken; a caller may point it at another server.</summary>
        public static string BaseSecureTokenUrl = "https://securetoken.googleapis.com/v1";
        /// <summary>
        /// Appended to BaseSecureTokenUrl, not BaseFirebaseAuthUrl. Auth stores it in the cached
        /// refresh request.
        /// </summary>
        public const string RefreshTokenEndpoint = "/token";

        [Serializable]
        public struct AuthResult
        {
            public string localId;
            public string email;
            public string displayName;

            public string idToken;

            public bool registered;
            public string refreshToken;
            public long expiresIn;
        }

        [Serializable]
        public struct TokenResult
        {
            public string id_token;
        }

        //https://firebase.google.com/docs/reference/rest/auth/
        [Serializable]
        public struct Error
        {
            public Info error;

            [Serializable]
            public struct Info
            {
                public int code;
                public string message;
            }
        }

        [Serializable]
        public struct AccountResponse
        {
            public AccountInfo[] users;
        }

        [Serializable]
        public struct AccountInfo
        {
            public string localId;
            public string email;
            public bool emailVerified;
            public string displayName;
            public string photoUrl;

            [Serializable]
            public struct ProviderInfo
            {
                public string providerId;
                public string federatedId;
                public string email;
                public string rawId;
            }

            public ProviderInfo[] providerUserInfo;
        }


        public static EvFirebase.AuthError AuthErrorFromResult(Http.Result result)
        {
            return ErrorFromResult(result, EvFirebase.AuthError.Codes.TOKEN_EXPIRED,
                (code, msg) => new EvFirebase.AuthError(code, msg));
        }

        public static EvFirebase.DatabaseError DatabaseErrorFromResult(Http.Result result)
        {
            return ErrorFromResult(result, EvFirebase.DatabaseError.Codes.EXPIRED_TOKEN,
                (code, msg) => new EvFirebase.DatabaseError(code, msg, msg));
        }

        /// <summary>
        /// An empty body gives the default code with the transport message. Otherwise the JSON
        /// error message is parsed as an enum name, ignoring case. For example, "TOKEN_EXPIRED"
        /// becomes AuthError.Codes.TOKEN_EXPIRED, but a message with extra text after the name
        /// fails to parse. On that failure, an empty message with code 500 maps to expiredValue,
        /// and anything else gets the default code. A body that is not JSON falls back to the
        /// transport message.
        /// </summary>
        private static ErrorType ErrorFromResult<ErrorType, CodeType>(Http.Result result, CodeType expiredValue,
            Func<CodeType, string, ErrorType> makeError)
        {
            if (string.IsNullOrEmpty(result.Text))
                return makeError(default(CodeType), result.ErrorMessage);

            try
            {
                var errorResponse = JsonUtility.FromJson<Error>(result.Text);
                var message = errorResponse.error.message ?? "Unknown Error";

                try
                {
                    return makeError((CodeType) Enum.Parse(typeof(CodeType), message, true), message);
                }
                catch
                {
                    //REST is not always clear
                    if (string.IsNullOrEmpty(errorResponse.error.message) && errorResponse.error.code == 500)
                        return makeError(expiredValue, "Expired Token");

                    return makeError(default(CodeType), message);
                }
            }
            catch
            {
                return makeError(default(CodeType), result.ErrorMessage);
            }
        }
    }
}
