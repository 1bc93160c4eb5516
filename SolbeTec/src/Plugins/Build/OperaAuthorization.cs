/*
 * Signs the user in to the online service with OAuth2 and uses the resulting bearer token to
 * create and list games and mods there. The tokens come either from the IDE's single sign-on user
 * or from a browser authorization-code flow. In that flow a local HttpListener catches the
 * redirect and the returned code is exchanged for tokens. The tokens and their expiry are static,
 * so every instance shares them, and TokensChanged fires whenever one of the two main tokens
 * changes. GetNonce must run before either browser flow so the redirect's state can be matched,
 * and the create and list calls expect a token already set by one of the authorization paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.Build
{
    /// <summary>
    /// Instances carry the output sink, cancellation source and error handler for one caller, while
    /// all token state is static and shared by every instance.
    /// </summary>
    public class OperaAuthorization
    {
        /// <summary>
        /// Raised by SetTokenAndThrowChange only when the access or refresh token actually takes a
        /// different value.
        /// </summary>
        public static WeakEventStruct<Action> TokensChanged = new WeakEventStruct<Action>();

        /// <summary>
        /// Backing fields for the public token properties; write them through the properties so
        /// TokensChanged fires.
        /// </summary>
        private static string m_OAUTH2_access_token = null;
        private static string m_OAUTH2_refresh_token = null;
        /// <summary>
        /// Filled only by HandleOAuthTokenResponse; a missing key in the token response leaves an
        /// empty string here.
        /// </summary>
        private static string m_OAUTH2_token_id = null;
        private static string m_OAUTH2_scope = null;
        private static string m_OAUTH2_token_type = null;
        /// <summary>
        /// Kept as text so HandleOAuthTokenResponse can parse it into m_expiry; an unparseable
        /// value leaves the expiry unchanged.
        /// </summary>
        private static string m_OAUTH2_expires_in = null;
        /// <summary>
        /// Local-time expiry of the access token; it starts at DateTime.MinValue, so the first
        /// OAUTH2_Reauthorise_Act call always takes the refresh path.
        /// </summary>
        private static DateTime m_expiry;
        
        /// <summary>
        /// The ${...} placeholders are resolved with MacroExpansion.Expand at each use, never at
        /// declaration.
        /// </summary>
        private const string kAuthHost = "${oauth_opera_server}authorize/";
        private const string kTokenHost = "${oauth_opera_server}token/";
        public const string kServerURL = "${gxc_server}";
        private const string kRedirect = "${oauth_redirect_url}";
        /// <summary>
        /// Also used as the query-parameter name that carries the authorization code in the
        /// redirect.
        /// </summary>
        private const string responseType = "code";
        private const string clientID = "game-maker";
        private const string clientSecret = "";
        private const string scope = "${gxc_scopes}";
        /// <summary>
        /// 62 alphanumeric characters from which GetNonce draws each of its 32 state characters.
        /// </summary>
        private const string allowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Read by request code to build the Bearer header; set only inside this class.
        /// </summary>
        public static string OAUTH2_access_token
        {
            get => m_OAUTH2_access_token;
            private set => SetTokenAndThrowChange(value, ref m_OAUTH2_access_token);
        }

        public static string OAUTH2_refresh_token
        {
            get => m_OAUTH2_refresh_token;
            private set => SetTokenAndThrowChange(value, ref m_OAUTH2_refresh_token);
        }

        /// <summary>
        /// Subscribes once per process, so a user switch in the IDE clears and reloads the shared
        /// tokens for all instances.
        /// </summary>
        static OperaAuthorization()
        {
            IDE.OnUserChanged.DoEveryTime(OnUserChanged);
        }

        /// <summary>
        /// Clearing both tokens first means a new user with no SSO token ends up signed out rather
        /// than keeping the previous user's tokens.
        /// </summary>
        private static void OnUserChanged()
        {
            OAUTH2_access_token = null;
            OAUTH2_refresh_token = null;
            TryTakeTokensFromIDECurrentUser();
        }

        /// <summary>
        /// Shares the caller's cancellation source; it cancels the background tasks and is also
        /// polled inside the browser wait loop.
        /// </summary>
        private System.Threading.CancellationTokenSource CancelToken => outputTextProvider.CancelToken;

        /// <summary>
        /// Compares by string value, so assigning the same token again raises no event, but going
        /// from null to an empty string does.
        /// </summary>
        private static void SetTokenAndThrowChange(string value, ref string toSet)
        {
            bool hasChanged = toSet != value;

            toSet = value;

            if (hasChanged)
            {
                TokensChanged.Throw();
            }
        }

        /// <summary>
        /// Every GET made through this helper reports its request and response to LogRequest and
        /// LogResponse.
        /// </summary>
        private readonly TormeViaWebRequest operaWebRequest = new TormeViaWebRequest(LogRequest, LogResponse);
        private readonly TormeViaValidNamesChecker gameNameChecker = new TormeViaValidNamesChecker();

        /// <summary>
        /// Copies tokens only when the current user holds a non-empty SSO access token; otherwise
        /// the static tokens are left as they are.
        /// </summary>
        public static void TryTakeTokensFromIDECurrentUser()
        {
            if (IDE.CurrentUser != null)
            {
                if (!string.IsNullOrEmpty(IDE.CurrentUser.SSOAccessToken))
                {
                    // take SSO tokens from the current user
                    OAUTH2_access_token = IDE.CurrentUser.SSOAccessToken;
                    OAUTH2_refresh_token = IDE.CurrentUser.SSORefreshToken;
                    // The expiry is read from the token itself, since SSO tokens arrive without an
                    // expires_in value.
                    m_expiry = GetExpiryFromAccessToken(OAUTH2_access_token);
                }
            }
        }

        private readonly IOperaAuthorizedModule outputTextProvider;
        private readonly ErrorMessageHandler errorMessageHandler;

        public OperaAuthorization(IOperaAuthorizedModule outputTextProvider, ErrorMessageHandler errorMessageHandler)
        {
            this.outputTextProvider = outputTextProvider;
            this.errorMessageHandler = errorMessageHandler;
        }

        /// <summary>
        /// Value sent as the OAuth2 state parameter and checked against the redirect; it stays null
        /// until GetNonce runs, and then no redirect can match.
        /// </summary>
        string m_stateNonce;

        /// <summary>
        /// Builds 32 characters, each picked by the cryptographic RandomNumberGenerator from the
        /// 62-character alphabet.
        /// </summary>
        public void GetNonce()
        {
            this.m_stateNonce = new string(Enumerable.Repeat(allowedChars, 32).Select(s => s[System.Security.Cryptography.RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }

        /// <summary>
        /// Runs on a background task: if the shared expiry has passed it tries a refresh and falls
        /// back to the browser flow, then invokes onTokenReceived only if an access token is
        /// present, returning its result or false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> OAUTH2_Reauthorise_Act(Func<bool> onTokenReceived)
        {
            return await System.Threading.Tasks.Task<bool>.Factory.StartNew(() =>
            {
                bool done = false;

                // Compares local times, matching the local-time values stored in m_expiry.
                if (DateTime.Now > m_expiry)
                {
                    // refresh token has expired. we have to get both again
                    this.outputTextProvider.Output("tormevia_out_refreshing_token");
                    // A failed refresh with no SSO token means the legacy flow is in use, so a
                    // full browser authorization is started; with SSO only a message is shown.
                    if (!OAUTH2_RefreshToken(MacroExpansion.Expand(kTokenHost), clientID, clientSecret))
                    {
                        if (String.IsNullOrEmpty(IDE.CurrentUser.SSOAccessToken))
                        {
                            // in old token land, get a new one
                            OAUTH2_GetToken(MacroExpansion.Expand(kAuthHost), MacroExpansion.Expand(kTokenHost), MacroExpansion.Expand(kRedirect), responseType, clientID, clientSecret, MacroExpansion.Expand(scope), m_stateNonce);
                        }
                        else
                        {
                            // in new SSO world, log out and log in again is required
                            // there's nothing we can do about that
                            this.outputTextProvider.Output("tormevia_failed_to_refresh_token");
                            SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, "failed to refresh token... logout of GameMaker and login again");
                        }
                    }
                }

                // do whatever we need to do now that (hopefully) we have a new token
                if (!string.IsNullOrEmpty(OAUTH2_access_token))
                {
                    // The callback's result becomes the task's result; with no access token the
                    // task returns false without calling it.
                    done = onTokenReceived();
                }
                return done;
            }, CancelToken.Token);
        }

        /// <summary>
        /// Expands the endpoint macros and snapshots the nonce on the calling thread, then runs the
        /// browser flow on a background task.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> OAUTH2_GetToken_ASync_Act(Func<bool> onTokenReceived)
        {
            string authHost       = MacroExpansion.Expand(kAuthHost);
            string tokenHost      = MacroExpansion.Expand(kTokenHost);
            string redirect       = MacroExpansion.Expand(kRedirect);
            string scope          = MacroExpansion.Expand(OperaAuthorization.scope);
            string stateNonce     = this.m_stateNonce;

            return await System.Threading.Tasks.Task<bool>.Factory.StartNew(() =>
            {
                bool done = false;

                // OAUTH2_GetToken returns true only for exit, cancellation or timeout, so false
                // here is what triggers the callback.
                if (!OAUTH2_GetToken(authHost, tokenHost, redirect, responseType, clientID, clientSecret, scope, stateNonce))
                {
                    done = onTokenReceived();
                }
                return done;
            }, CancelToken.Token);
        }


        /// <summary>
        /// Reads the exp claim from the middle, payload segment of a dot-separated token; any
        /// failure, such as a missing dot, bad base64 or bad JSON, is swallowed and the current
        /// time is returned, so the token counts as already expired.
        /// </summary>
        public static DateTime GetExpiryFromAccessToken(string _accessToken)
        {
            DateTime expiry = DateTime.Now;
            try
            {
                // we need the 2nd item in base64 encoded .'s 
                int dotIdx = _accessToken.IndexOf('.');
                // Searches for the second dot after the first, so the substring below is exactly
                // the payload between them.
                int dotIdx2 = _accessToken.IndexOf('.', dotIdx + 1);
                // Converts base64url to standard base64 by mapping '-' to '+' and '_' to '/',
                // which Convert.FromBase64String needs.
                string base64Data = _accessToken.Substring(dotIdx + 1, dotIdx2 - 1 - dotIdx).Replace('-', '+').Replace('_', '/');

                // try and pad it out if it's less than a multiple of 4
                while (base64Data.Length % 4 != 0)
                    base64Data += '=';

                // The loop above pads with '=' to a multiple of 4; for example a 22-character
                // payload gets two '=' and becomes 24 characters.
                byte[] base64Bytes = System.Convert.FromBase64String(base64Data);

                Dictionary<string, object> jsonObject = JsonHelper.DeserializeObject(System.Text.Encoding.UTF8.GetString(base64Bytes));
                if (jsonObject.ContainsKey("exp"))
                {
                    // exp is in seconds since the Unix epoch; for example exp = 3600 gives one
                    // hour after the epoch in UTC, then converted to local time.
                    double js_seconds = System.Convert.ToDouble(jsonObject["exp"].ToString());
                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    expiry = dt.AddSeconds(js_seconds).ToLocalTime();
                }
            }
            catch (Exception) { }
            return expiry;
        }

        /// <summary>
        /// POSTs a JSON body with groupId, a fixed "en" language and the name, then adds the
        /// created game to gamesList keyed by name; returns true when the server sent a non-empty
        /// body.
        /// </summary>
        public bool GXC_Create_GAME(string serverURL, Dictionary<string, GXGameInfo> gamesList, string gameName, string groupId, out string serverResponse)
        {
            serverResponse = string.Empty;
            bool success = false;
            try
            {
                // Invalid names are rejected before any network call, and the method returns
                // false.
                if (!gameNameChecker.IsValid(gameName))
                {
                    outputTextProvider.Output("Error: {0}", new string[] { "invalid_characters_in_name" });
                    return success;
                }

                // serverURL is used as a prefix, so it must end with a separator for the path to
                // join correctly.
                HttpWebRequest webRequest = System.Net.WebRequest.Create(string.Format("{0}gms/v2/games", serverURL)) as HttpWebRequest;
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.Headers.Add("Authorization", string.Format("Bearer {0}", OAUTH2_access_token));
                webRequest.Accept = "*/*";

                // The double braces are format escapes for literal JSON braces; the values are
                // inserted as they are, without JSON escaping.
                string postData = string.Format("{{ \"groupId\" : \"{0}\", \"lang\" : \"en\", \"name\" : \"{1}\"}}", groupId, gameName);
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(postData);
                }

                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ GXC Create Game (gms/games/create) ###############################");
                    HttpUtil.LogWebRequest(webRequest, System.Text.Encoding.UTF8.GetBytes(postData));
                }

                // Non-success HTTP statuses raise WebException here and are handled by the first
                // catch below.
                HttpWebResponse listTokenRequest = (HttpWebResponse)webRequest.GetResponse();
                using (Stream responseStream = listTokenRequest.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        serverResponse = reader.ReadToEnd();
                    }
                }
                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ GXC Create Game (gms/games/create) ###############################");
                    HttpUtil.LogHttpResponse(listTokenRequest);
                }
                outputTextProvider.Output("tormevia_out_game_created");

                // success depends only on a non-empty body; a body without "data" still returns
                // true without adding anything to gamesList.
                if (!string.IsNullOrEmpty(serverResponse))
                {
                    Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);
                    if (dict.ContainsKey("data"))
                    {
                        // actual response is data -> { name .. id .. },
                        Dictionary<string, object> data = dict["data"] as Dictionary<string, object>;

                        string name = data["name"].ToString();
                        string id = data["id"].ToString();
                        string projectId = data["projectId"].ToString();
                        Log.WriteLine(eLog.Developer, "created game {0} id {1}", name, id);
                        // Dictionary.Add throws on a name already in gamesList; that lands in the
                        // general catch, which reports a create error and returns false.
                        gamesList.Add(name, new GXGameInfo(name, id, projectId));
                    }
                    success = true;
                }
            }
            catch (WebException ex)
            {
                // With a server reply, its JSON body is read and handed to the injected
                // errorMessageHandler; without one, such as a connection failure, a generic
                // message is shown.
                if (ex.Response != null)
                {
                    using (var responseStream = ex.Response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            serverResponse = reader.ReadToEnd();
                        }
                    }

                    Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);
                    errorMessageHandler.ShowErrorMessageFromResponseData(dict);

                }
                else
                {
                    this.outputTextProvider.Output("Create Error {0}", "Unknown Error - see log for details");
                }
                Log.WriteLine(eLog.Developer, "Exception (Create games) : {0}", ex);
            }
            catch (Exception ex)
            {
                outputTextProvider.Output("tormevia_out_game_create_error");
                Log.WriteLine(eLog.Developer, "Exception (Create games) : {0}", ex);
            }
            return success;
        }

        /// <summary>
        /// Same request and response pattern as GXC_Create_GAME, but creates a mod under the
        /// current project's game GUID and reads title, modId and projectId from the reply.
        /// </summary>
        public bool GXC_Create_MOD(string serverURL, Dictionary<string, GXGameInfo> gamesList, string gameName, string groupId, out string serverResponse)
        {
            serverResponse = string.Empty;
            bool success = false;
            try
            {
                if (!gameNameChecker.IsValid(gameName))
                {
                    outputTextProvider.Output("Error: {0}", new string[] { "invalid_characters_in_name" });
                    return success;
                }

                // The project ID comes from the open project's main options, so a project must be
                // loaded.
                string projectId = ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions().option_gameguid;
                // Every mod is created with this single fixed type.
                const string type = "live-wallpaper";
                HttpWebRequest webRequest = System.Net.WebRequest.Create(string.Format("{0}gms/mods", serverURL)) as HttpWebRequest;
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.Headers.Add("Authorization", string.Format("Bearer {0}", OAUTH2_access_token));
                webRequest.Accept = "*/*";

                string postData = string.Format("{{ \"projectId\": \"{0}\", \"studioId\": \"{1}\", \"title\": \"{2}\", \"types\": [\"{3}\"] }}", projectId, groupId, gameName, type);
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(postData);
                }

                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ GXC Create Mod (gms/mods) ###############################");
                    HttpUtil.LogWebRequest(webRequest, System.Text.Encoding.UTF8.GetBytes(postData));
                }

                HttpWebResponse listTokenRequest = (HttpWebResponse)webRequest.GetResponse();
                using (Stream responseStream = listTokenRequest.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        serverResponse = reader.ReadToEnd();
                    }
                }
                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ GXC Create Mod (gms/mods) ###############################");
                    HttpUtil.LogHttpResponse(listTokenRequest);
                }
                outputTextProvider.Output("tormevia_out_mod_created");

                if (!string.IsNullOrEmpty(serverResponse))
                {
                    Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);
                    if (dict.ContainsKey("data"))
                    {
                        // actual response is data -> { name .. id .. },
                        Dictionary<string, object> data = dict["data"] as Dictionary<string, object>;

                        string name = data["title"].ToString();
                        string id = data["modId"].ToString();
                        string pid = data["projectId"].ToString();
                        Log.WriteLine(eLog.Developer, "created mod {0} id {1} projectId {2}", name, id, pid);
                        // The mod is stored under its title, so a title already in gamesList
                        // throws and is reported as a create error.
                        gamesList.Add(name, new GXGameInfo(name, id, pid));
                    }
                    success = true;
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (var responseStream = ex.Response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            serverResponse = reader.ReadToEnd();
                        }
                    }

                    Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);
                    errorMessageHandler.ShowErrorMessageFromResponseData(dict);
                }
                else
                {
                    this.outputTextProvider.Output("Create Error {0}", "Unknown Error - see log for details");
                }
                Log.WriteLine(eLog.Developer, "Exception (Create mods) : {0}", ex);
            }
            catch (Exception ex)
            {
                outputTextProvider.Output("tormevia_out_game_create_error");
                Log.WriteLine(eLog.Developer, "Exception (Create mods) : {0}", ex);
            }
            return success;
        }

        /// <summary>
        /// Shows the message of the first entry in the response's "errors" list; when the
        /// dictionary has no "errors" key the text stays "&lt;unknown&gt;".
        /// </summary>
        void ShowErrorMessageFromResponseData(Dictionary<string, object> dict)
        {
            string errorMessage = "<unknown>";
            if(dict.ContainsKey("errors") )
            {
                ArrayList errorList = dict["errors"] as ArrayList;
                Dictionary<string, object> error = errorList[0] as Dictionary<string, object>;

                object response = error[OperaAuthorization.responseType];
                if (error != null)
                {
                    errorMessage = error.ContainsKey("message") ? error["message"].ToString() : errorMessage;
                }
                else
                {
                    errorMessage = dict["error"].ToString();
                }
            }
            outputTextProvider.Output("Create Error {0}", errorMessage);
        }


        /// <summary>
        /// GETs the game list and maps each entry of the "data" array to a GXGameInfo keyed by
        /// name; success is true only when a non-empty body contained "data".
        /// </summary>
        public Dictionary<string, GXGameInfo> GXC_ListGames(out string serverResponse, out bool success)
        {
            Dictionary<string, GXGameInfo> gamesList = new Dictionary<string, GXGameInfo>();

            serverResponse = string.Empty;
            success = false;
            try
            {
                // The path is relative; the request helper resolves it and logs through LogRequest
                // and LogResponse.
                serverResponse = this.operaWebRequest.Get("gms/v3/games");
                outputTextProvider.Output("tormevia_out_game_list");

                if (!string.IsNullOrEmpty(serverResponse))
                {
                    Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);
                    if (dict.ContainsKey("data"))
                    {
                        IList data = dict["data"] as IList;
                        foreach (var d in data)
                        {
                            Dictionary<string, object> jsonGame = d as Dictionary<string, object>;
                            string name = jsonGame["name"].ToString();
                            string id = jsonGame["id"].ToString();
                            string pid = jsonGame["projectId"].ToString();

                            Log.WriteLine(eLog.Developer, "found game {0} id {1} projectId {2}", name, id, pid);
                            // A repeated name throws, which ends the loop in the catch below, so
                            // the partial list is returned with success still false.
                            gamesList.Add(name, new GXGameInfo(name, id, pid));
                        }
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                outputTextProvider.Output("tormevia_out_game_list_error");
                Log.WriteLine(eLog.Developer, "Exception (List games) : {0}", ex);
            }
            return gamesList;
        }

        /// <summary>
        /// Pages through the mod list, merging every page into one dictionary keyed by title;
        /// success becomes true once any page's body contains "data".
        /// </summary>
        public Dictionary<string, GXGameInfo> GXC_ListMods(out string serverResponse, out bool success)
        {
            // Inverted flag: true stops the loop, and only a confirmed next page sets it to false.
            bool queryAnother;
            Dictionary<string, GXGameInfo> modsList = new Dictionary<string, GXGameInfo>();

            serverResponse = string.Empty;
            success = false;

            // 1000 is large enough to sort out most users and OpernGX clamps the maximum at 1000 gets anyway.
            const int kPageSize = 1000;   

            int currentPage = 0;
            queryAnother = true;
            // Each pass fetches one page; a request or parse exception leaves queryAnother true
            // and ends the paging with whatever was already gathered.
            do
            {
                queryAnother = true;

                try
                {
                    // pagination is zero index based.  Setting page 0 is the default anyway
                    string url = $"gms/mods?pageSize={kPageSize}&page={currentPage}";
                    serverResponse = this.operaWebRequest.Get(url);
                    outputTextProvider.Output("tormevia_out_mod_list");

                    if (!string.IsNullOrEmpty(serverResponse))
                    {
                        Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);
                        if (dict.ContainsKey("data"))
                        {
                            // actual response is data -> [ mods .. [], pagination .. {} ]

                            Dictionary<string, object> data = dict["data"] as Dictionary<string, object>;

                            // "data" is an object here holding both the mod array and the
                            // pagination block, unlike the game list, where it is an array.
                            if (data != null)
                            {
                                if (data.ContainsKey("mods"))
                                {
                                    IList modList = data["mods"] as IList;
                                    foreach (var m in modList)
                                    {
                                        Dictionary<string, object> jsonMod = m as Dictionary<string, object>;
                                        string name = jsonMod["title"].ToString();
                                        string id = jsonMod["modId"].ToString();
                                        string pid = jsonMod["projectId"].ToString();

                                        Log.WriteLine(eLog.Developer, "found mod {0} id {1} projectId {2}", name, id, pid);
                                        modsList.Add(name, new GXGameInfo(name, id, pid));
                                    }
                                }

                                try
                                {
                                    // Missing or malformed pagination throws inside this inner try
                                    // and is swallowed, which ends paging after the current page.
                                    Dictionary<string, object> jsonPagination = data["pagination"] as Dictionary<string, object>;
                                    // CurPage is 0 indexed
                                    int world = System.Convert.ToInt32(jsonPagination["currPage"]);
                                    // totalPages is 1 indexed
                                    int totalPages = System.Convert.ToInt32(jsonPagination["totalPages"]);

                                    // With totalPages = 3: page 0 gives 0 < 2 and moves to page 1,
                                    // page 1 gives 1 < 2 and moves to page 2, and page 2 gives 2 <
                                    // 2, which is false, so the loop stops.
                                    if (currentPage < (totalPages - 1))
                                    {
                                        ++currentPage;
                                        queryAnother = false;
                                    }
                                }
                                catch (Exception exPage) { }
                            }
                            // The OR keeps success true even if a later page fails.
                            success |= true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    outputTextProvider.Output("tormevia_out_mod_list_error");
                    Log.WriteLine(eLog.Developer, "Exception (List mods) : {0}", ex);
                }
            }
            while (!queryAnother);


            return modsList;
        }

        /// <summary>
        /// Passed to TormeViaWebRequest for every GET it makes, so the banner says "List games" for
        /// mod listing too.
        /// </summary>
        private static void LogRequest(HttpWebRequest listRequest)
        {
            if (HttpUtil.ms_logging)
            {
                Log.WriteLine(eLog.Developer, "############################ GXC List games (gms/games) ###############################");
                HttpUtil.LogWebRequest(listRequest, null);
            }
        }
        /// <summary>
        /// Paired with LogRequest for the request helper, and writes the same banner before each
        /// response.
        /// </summary>
        private static void LogResponse(HttpWebResponse listTokenRequest)
        {
            if (HttpUtil.ms_logging)
            {
                Log.WriteLine(eLog.Developer, "############################ GXC List games (gms/games) ###############################");
                HttpUtil.LogHttpResponse(listTokenRequest);
            }
        }

        /// <summary>
        /// Counts the user as signed in if either the IDE user holds both SSO tokens or the shared
        /// legacy tokens are both non-empty.
        /// </summary>
        public static bool UserIsLogged()
        {
            bool ssoLogged = !String.IsNullOrEmpty(IDE.CurrentUser.SSOAccessToken) &&
                             !String.IsNullOrEmpty(IDE.CurrentUser.SSORefreshToken);
            bool legacyLogged = !String.IsNullOrEmpty(OAUTH2_access_token) &&
                                !String.IsNullOrEmpty(OAUTH2_refresh_token);
            return ssoLogged || legacyLogged;
        }

        /// <summary>
        /// Runs the browser authorization-code flow: it listens on the redirect URL, opens the
        /// browser, waits for the redirect, then exchanges the code for tokens. Returns true only
        /// on exit, cancellation or timeout, and false otherwise, including when the listener
        /// cannot start.
        /// </summary>
        private bool OAUTH2_GetToken(string authHost, string tokenHost, string redirect, string responseType, string clientID, string clientSecret, string scope, string stateNonce)
        {

            // The values are inserted without URL encoding, so the scope and redirect must already
            // be valid in a query string.
            string authString = string.Format("{0}?response_type={1}&client_id={2}&redirect_uri={3}&state={4}&scope={5}", authHost, responseType, clientID, redirect, stateNonce, scope);
            string code = string.Empty;

            // Signalled by the listener callback after it has finished reading the redirect, so
            // the main thread reads code only after it has been written.
            WaitHandle handle = new AutoResetEvent(false);
            // Set before the listener stops, so a callback that still fires afterwards returns at
            // once instead of using the closed listener.
            bool fExitingEarly = false;

            HttpListener httplistener = new HttpListener();
            try
            {
                // The listener prefix must be exactly the registered redirect URL for the
                // browser's redirect to reach this process.
                httplistener.Prefixes.Add(redirect);
                httplistener.Start();
            }
            catch(Exception e)
            {
                return false;
            }

            // The callback is registered before the browser opens, so the redirect cannot arrive
            // before something is listening.
            IAsyncResult result = httplistener.BeginGetContext((IAsyncResult result) =>
            {
                if (fExitingEarly)
                {
                    return;
                }

                HttpListener listener = (HttpListener)result.AsyncState;
                HttpListenerContext context = listener.EndGetContext(result);
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // Splits the query on '&' and '=' taking the first and last parts, so "a=b=c"
                // gives key a with value c; values are not URL-decoded.
                Dictionary<string, string> queryParams = request.Url.Query.Replace("?", "").Split('&').ToDictionary(pair => pair.Split('=').First(), pair => pair.Split('=').Last());

                string returnedState;
                // An empty nonce, a missing state or an ordinal mismatch all reject the redirect,
                // so a code is accepted only for the state this run sent.
                bool stateMatches = !string.IsNullOrEmpty(stateNonce) &&
                                    queryParams.TryGetValue("state", out returnedState) &&
                                    string.Equals(returnedState, stateNonce, StringComparison.Ordinal);

                // On success the code is captured for the token exchange and the browser tab gets
                // a short plain-text reply.
                if (stateMatches && queryParams.ContainsKey(OperaAuthorization.responseType))
                {
                    code = queryParams[OperaAuthorization.responseType];
                    this.outputTextProvider.Output("tormevia_out_auth_received");
                    string responseString = "Ok. OAuth2 received... please close.";
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                    response.OutputStream.Close();
                }
                else
                {
                    // The standard OAuth2 error pair is shown when present; any other reply is
                    // dumped whole as key : value pairs.
                    if (queryParams.ContainsKey("error") && queryParams.ContainsKey("error_description"))
                    {
                        this.outputTextProvider.Output("Error received {0} - {1}", queryParams["error"], queryParams["error_description"]);
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("{ ");
                        foreach(KeyValuePair<string,string> pair in queryParams)
                        {
                            sb.AppendFormat("{0} : {1}, ", pair.Key, pair.Value);
                        }
                        sb.Append(" }");
                        this.outputTextProvider.Output("Unknown Error received {0}", sb.ToString());
                    }
                }

                ((AutoResetEvent)handle).Set();

                // Runs after the handle is signalled, so bringing the IDE window forward does not
                // hold up the token exchange.
                Log.WriteLine(eLog.Developer, "About to BringDesktopToFrontForGadget");
                IDE.BringDesktopToFrontForGadget(outputTextProvider.Window);
                Log.WriteLine(eLog.Developer, "Finished BringDesktopToFrontForGadget");

            }, httplistener);

            // Opens the authorization page in the browser; from here on the redirect can arrive at
            // any time.
            IDE.OpenTormeViaBrowser(authString);

            Log.WriteLine(eLog.Developer, "Begin HttpListener loop");
            bool bExiting = false;
            // Each pass takes roughly one second, so 10,000,000 decreased by 1000 per pass allows
            // about 10,000 passes, close to 10,000 seconds.
            int timeOut = 10000000;
            // AsyncWaitHandle is set once a request has arrived, which can be before the callback
            // finishes; the wait on handle below covers that gap.
            while (!result.AsyncWaitHandle.WaitOne(1000))
            {
                // WaitForAsyncResult using our own polling loop,  putting a parameter in does not seem to work
                System.Threading.Thread.Sleep(1);
                // The IDE shutting down, the project closing or a cancellation each end the wait
                // early.
                if (IDE.Exiting || IDE.ProjectClosing || (CancelToken != null && CancelToken.IsCancellationRequested))
                {
                    Log.WriteLine(eLog.Developer, "OAuth2 Exiting");
                    this.outputTextProvider.Output("tormevia_out_auth_exiting");
                    bExiting = true;
                    break;
                }

                timeOut -= 1000;
                if (timeOut <= 0)
                {
                    Log.WriteLine(eLog.Developer, "OAuth2 Timeout");
                    this.outputTextProvider.Output("tormevia_out_auth_timeout");
                    break;
                }

            }
            Log.WriteLine(eLog.Developer, "End HttpListener loop");

            // True only when the loop ended by exit or timeout; a received redirect of any kind
            // leaves it false.
            bool fDidNotComplete = bExiting || (timeOut <= 0);

            if (fDidNotComplete)
            {
                // The listener is stopped without waiting on handle, since no callback may ever
                // run.
                fExitingEarly = true;
                httplistener.Stop();
                httplistener.Close();
                return fDidNotComplete;
            }

            Log.WriteLine(eLog.Developer, "Start GetToken WaitOne");
            // Blocks until the callback has stored code, or has finished without one.
            handle.WaitOne();
            Log.WriteLine(eLog.Developer, "End GetToken WaitOne");
            httplistener.Stop();
            httplistener.Close();

            // An error or state-mismatch redirect leaves code empty, so no exchange is attempted
            // and the shared tokens stay unchanged.
            if (!string.IsNullOrEmpty(code))
            {
                OAUTH2_Authorisation(tokenHost, redirect, clientID, clientSecret, scope, code);
            }

            return fDidNotComplete;
        }

        /// <summary>
        /// Exchanges the shared refresh token at the token endpoint for a new token set; returns
        /// true only when a response was read and parsed.
        /// </summary>
        private bool OAUTH2_Old_RefreshToken(string tokenHost, string clientID, string clientSecret)
        {
            // After the current refresh token has expired, it needs to be refreshed again. Do so by specifying grant_type=refresh_token 
            // in the token request and supplying the current refresh token to generate a new access token and a new refresh token.

            // Request Parameters
            // grant_type    Required : Must be set to refresh_token.
            // refresh_token Required : The refresh token that was previously returned from the authorization endpoint.
            // client_id     Required : The Client ID value you received when you registered your client app.
            // client_secret Optional : The Client Secret value you received when you registered your client app with the service provider.

            string serverResponse;
            bool success = false;
            // Form-encoded body built without URL encoding of the token values.
            string postData = string.Format("grant_type=refresh_token&refresh_token={0}&client_id={1}&client_secret{2}", OAUTH2_refresh_token, clientID, clientSecret);
            HttpWebRequest webRequest = System.Net.WebRequest.Create(tokenHost) as HttpWebRequest;
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";

            // Opening and writing the request stream happens outside the try, so a failure there
            // reaches the caller as an exception instead of returning false.
            using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                streamWriter.Write(postData);
            }

            if (HttpUtil.ms_logging)
            {
                Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                HttpUtil.LogWebRequest(webRequest, null);
            }

            try
            {
                HttpWebResponse listTokenRequest = (HttpWebResponse)webRequest.GetResponse();
                using (Stream responseStream = listTokenRequest.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        serverResponse = reader.ReadToEnd();
                    }
                }
                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                    HttpUtil.LogHttpResponse(listTokenRequest);
                }
                // Replaces both shared tokens and recomputes the expiry from expires_in.
                HandleOAuthTokenResponse(serverResponse);
                success = true;
            }
            catch (Exception ex)
            {
                outputTextProvider.Output("tormevia_out_auth_error");
                Log.WriteLine(eLog.Developer, "Exception (OAUth Token) : {0}", ex);
            }

            return success;
        }

        /// <summary>
        /// Chooses the legacy refresh when the IDE user has no SSO access token; otherwise asks the
        /// IDE to refresh its SSO session and copies the new tokens.
        /// </summary>
        private bool OAUTH2_RefreshToken(string tokenHost, string clientID, string clientSecret)
        {
            bool success = false;
            if (String.IsNullOrEmpty(IDE.CurrentUser.SSOAccessToken))
            {
                return OAUTH2_Old_RefreshToken(tokenHost, clientID, clientSecret);
            }

            try
            {
                // Kept to spot a refresh that reports success but hands back the same access
                // token.
                string prevToken = OAUTH2_access_token;
                // ReSharper disable once PossibleNullReferenceException
                success = IDE.RefreshSSOAccessToken().Result == 0;
                // A result of 0 from the IDE refresh counts as success; .Result blocks this
                // background thread until the refresh completes.
                if (success)
                {
                    OAUTH2_access_token = IDE.CurrentUser.SSOAccessToken;
                    OAUTH2_refresh_token = IDE.CurrentUser.SSORefreshToken;
                    
                    // An unchanged token is reported as failure, so the caller takes its failure
                    // path.
                    if (prevToken == OAUTH2_access_token)
                    {
                        // refreshed token equal the previous one
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                outputTextProvider.Output("tormevia_out_auth_error");
                Log.WriteLine(eLog.Developer, "Exception (OAUth Token) : {0}", ex);
            }

            return success;
        }

        /// <summary>
        /// Exchanges an authorization code for tokens using the authorization_code grant; returns
        /// true only when a response was read and parsed.
        /// </summary>
        private bool OAUTH2_Authorisation(string tokenHost, string redirect, string clientID, string clientSecret, string scope, string code)
        {
            string serverResponse;
            bool success = false;
            // The redirect and scope must match the values sent with the authorization request for
            // the server to accept the code.
            string postData = string.Format("grant_type=authorization_code&code={0}&redirect_uri={1}&scope={2}&client_id={3}&client_secret{4}", code, redirect, scope, clientID, clientSecret);
            HttpWebRequest webRequest = System.Net.WebRequest.Create(tokenHost) as HttpWebRequest;
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";

            using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
            {
                streamWriter.Write(postData);
            }

            if (HttpUtil.ms_logging)
            {
                Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                HttpUtil.LogWebRequest(webRequest, null);
            }

            try
            {
                HttpWebResponse listTokenRequest = (HttpWebResponse)webRequest.GetResponse();
                using (Stream responseStream = listTokenRequest.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        serverResponse = reader.ReadToEnd();
                    }
                }
                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                    HttpUtil.LogHttpResponse(listTokenRequest);
                }
                // Any exception, including a non-success HTTP status raised as WebException, skips
                // this line and returns false.
                HandleOAuthTokenResponse(serverResponse);
                success = true;
            }
            catch (Exception ex)
            {
                outputTextProvider.Output("tormevia_out_auth_retrieve_error");
                Log.WriteLine(eLog.Developer, "Exception (OAUth Token) : {0}", ex);
            }

            return success;
        }

        /// <summary>
        /// Copies each token field from the JSON reply, using empty strings for missing keys, then
        /// sets the expiry from expires_in.
        /// </summary>
        private void HandleOAuthTokenResponse(string serverResponse)
        {
            Dictionary<string, object> dict = JsonHelper.DeserializeObject(serverResponse);

            // A present but non-string value becomes null through the as cast, rather than an
            // empty string.
            OAUTH2_access_token = dict.ContainsKey("access_token") ? dict["access_token"] as string : string.Empty;
            m_OAUTH2_token_id = dict.ContainsKey("token_id") ? dict["token_id"] as string : string.Empty;
            OAUTH2_refresh_token = dict.ContainsKey("refresh_token") ? dict["refresh_token"] as string : string.Empty;
            m_OAUTH2_scope = dict.ContainsKey("scope") ? dict["scope"] as string : string.Empty;
            m_OAUTH2_token_type = dict.ContainsKey("token_type") ? dict["token_type"] as string : string.Empty;
            // Converted with ToString because expires_in usually arrives as a JSON number.
            m_OAUTH2_expires_in = dict.ContainsKey("expires_in") ? dict["expires_in"].ToString() : string.Empty;

            // Even with the feature enabled, only whether the access token is empty is printed,
            // never its value.
            if (IDE.IsFeatureEnabled("authlogs", false))
            {
                StudioConsole.WriteLine(eOutputStream.Output, "OAUTH2_access_token  = {0}", string.IsNullOrEmpty(OAUTH2_access_token) ? "<empty>" : "<hidden>");
                StudioConsole.WriteLine(eOutputStream.Output, "OAUTH2_expires_in    = {0}", m_OAUTH2_expires_in);
            }

            this.outputTextProvider.Output("tormevia_out_auth_token_success");

            // Calculate an expiry date for the token

            int seconds = -1;
            // For example "3600" sets the expiry one hour from now; an empty or non-numeric value
            // leaves the previous expiry in place.
            if (int.TryParse(m_OAUTH2_expires_in, out seconds))
            {
                m_expiry = DateTime.Now + new TimeSpan(0, 0, seconds);
            }
        }
    }
}
