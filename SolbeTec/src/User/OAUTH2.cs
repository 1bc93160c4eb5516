/*
 * Holds OAuth 2.0 client settings and a token record. The settings are the authorisation, token
 * and redirect hosts, the response type, the client credentials, the scope and a state value. The
 * token record keeps all its fields as strings.
 */
namespace SolbeTec.User
{
    /// <summary>
    /// Plain field container; ExpiresIn is kept as text rather than as a number.
    /// </summary>
    public class OAUTH2Token
    {
        public string Access;
        public string Refresh;
        public string ID;
        public string Scope;
        public string Type;
        public string ExpiresIn;
    }

    public class OAUTH2
    {
        public string AuthHost { get; private set; }
        public string TokenHost { get; private set; }
        public string RedirectHost { get; private set; }
        public string ResponseType { get; private set; }
        public string ClientID { get; private set; }
        public string ClientSecret { get; private set; }
        public string Scope { get; private set; }
        public string StateNonce { get; private set; }
        public OAUTH2Token Token { get; private set; }


        /// <summary>
        /// Stores all eight arguments exactly as given, without checks, and the private setters
        /// keep them fixed afterwards. Token stays null until code inside the class assigns it.
        /// </summary>
        public OAUTH2(string authHost, string tokenHost, string redirect, string responseType, string clientID, string clientSecret, string scope, string stateNonce)
        {
            AuthHost = authHost;
            TokenHost = tokenHost;
            RedirectHost = redirect;
            ResponseType = responseType;
            ClientID = clientID;
            ClientSecret = clientSecret;
            Scope = scope;
            StateNonce = stateNonce;
        }

        private void LoadToken()
        {
        }

        private void SaveToken()
        {
        }

        public void Authorise()
        {
        }

        public void Refresh()
        {
        }

        public bool IsTokenValid()
        {
            return true;
        }
    }
}
