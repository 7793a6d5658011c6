using EvFirebase;

namespace _FirebaseImpl.REST
{
    /// <summary>
    /// The REST path builds no credentials. Every factory returns null, so callers must handle a
    /// null credential.
    /// </summary>
    public class AuthCredential : IAuthCredential
    {
        public string ProviderId { get; private set; }

        public void Dispose()
        {
        }

        public static IAuthCredential ForEmail(string email, string password)
        {
            //not implemented for REST
            return null;
        }

        public static IAuthCredential ForFacebook(string accessToken)
        {
            //not implemented for REST
            return null;
        }

        public static IAuthCredential ForTwitter(string token, string secret)
        {
            //not implemented for REST
            return null;
        }

        public static IAuthCredential ForGoogle(string idToken, string accessToken)
        {
            //not implemented for REST
            return null;
        }

        public static IAuthCredential ForGithub(string token)
        {
            //not implemented for REST
            return null;
        }
    }
}
