/*
 * Signs the user in with OAuth2 and sends questions to a remote AI help endpoint, using the
 * resulting bearer token. The browser flow opens the authorize URL and waits on a local
 * HttpListener for the redirect carrying the code and state nonce, then exchanges that code for
 * tokens. Once the stored expiry passes, a refresh-token grant renews the tokens, falling back to
 * the browser flow if the refresh fails. Tokens and expiry are static, so every instance shares
 * them, and a change to either token raises TokensChanged. SendQuery runs authorisation and the
 * request on a worker task, reuses an authorisation task that is still running, and reports
 * through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Plugins.Build;

namespace SolbeTec.User
{
    /// <summary>
    /// Per-instance state is the nonce, the latest authorisation task and a cancellation source;
    /// everything token-related lives in statics.
    /// </summary>
    class UserAI : IOperaAuthorizedModule, IAIChatService
    {
        /// <summary>
        /// Handlers may run on a worker thread, because tokens are set inside tasks started by
        /// SendQuery and the reauthorisation helpers.
        /// </summary>
        public static WeakEventStruct<Action> TokensChanged = new ();
        static void SetTokenAndThrowChange(string value, ref string toSet)
        {
            // Compares before assigning so listeners fire only on a real change; for example, a
            // refresh that returns the same access token raises nothing. The field is written
            // before the event, so handlers read the new value.
            bool changed = toSet != value;
            toSet = value;
            if (changed)
            {
                TokensChanged.Throw();
            }
        }
        /// <summary>
        /// Static, so one sign-in serves all instances; null until the first token response, and
        /// empty if a response lacked access_token.
        /// </summary>
        private static string m_OAUTH2_access_token = null;
        public static string OAUTH2_access_token
        {
            get
            {
                return m_OAUTH2_access_token;
            }
            private set
            {
                SetTokenAndThrowChange( value, ref m_OAUTH2_access_token );
            }
        }

        /// <summary>
        /// Overwritten only when a response contains refresh_token, so a refresh reply without one
        /// keeps the previous value.
        /// </summary>
        private static string m_OAUTH2_refresh_token = null;
        public static string OAUTH2_refresh_token
        {
            get
            { return m_OAUTH2_refresh_token; }
            private set
            { 
                SetTokenAndThrowChange(value, ref m_OAUTH2_refresh_token);
            }
        }
        private static string m_OAUTH2_token_id = null;
        private static string m_OAUTH2_scope = null;
        private static string m_OAUTH2_token_type = null;
        /// <summary>
        /// Kept as text because the JSON value may be a number; it is parsed into m_expiry after
        /// each token response.
        /// </summary>
        private static string m_OAUTH2_expires_in = null;


        /// <summary>
        /// Set to this instance in the constructor, so messages pass through Output and are
        /// localised before being logged.
        /// </summary>
        IOperaAuthorizedModule outputTextProvider;
        CancellationTokenSource CancelToken;
        public UserAI()
        {
            outputTextProvider = this;
            CancelToken = new CancellationTokenSource();
        }

        public void Output(string _format, params object[] _parameters)
        {
            // Both the format and each argument go through localisation first, so callers can pass
            // message keys instead of literal text.
            string format = Language.GetLocalisedFormat(_format);
            object[] parameters = Language.GetLocalisedParameters(_parameters);

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(format, parameters);

            // The same text goes to the developer log and to the studio output console.
            Log.WriteLine(eLog.Developer, "{0}", sb.ToString());
            StudioConsole.WriteLine(eOutputStream.Output, sb.ToString());
        }

        public GUI.Gadgets.Window Window
        {
            get { return null; }
        }

        CancellationTokenSource IOperaAuthorizedModule.CancelToken
        {
            get { return CancelToken; }
        }

        // Redirect URL setup
        const string kShodanServer = "https://shodan.example";
        const string kOperaAuthStaging = "https://oauth2.example/oauth2/v1/";

        // Oauth2 details
        const string kAuthHost = "https://oauth2.example/oauth2/v1/authorize/";
        const string kTokenHost = "https://oauth2.example/oauth2/v1/token/";
        /// <summary>
        /// A macro placeholder expanded at each use. The expanded value is both the listener prefix
        /// and the redirect_uri, so it must be a URL that HttpListener accepts as a prefix (ending
        /// in '/'); otherwise OAUTH2_GetToken returns false before opening the browser.
        /// </summary>
        const string kRedirect = "${oauth_redirect_url}";
        /// <summary>
        /// Alphabet of 62 letters and digits from which the 32-character state nonce is drawn.
        /// </summary>
        const string allowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Also the query key under which the redirect carries the authorisation code.
        /// </summary>
        const string responseType = "code";
        const string clientID = "<client-id>";
        const string clientSecret = "";
        const string scope = "shodan:aria";

        /// <summary>
        /// Per-instance; it must be set by GetNonce before a flow starts, because an empty nonce
        /// never matches the returned state.
        /// </summary>
        string m_stateNonce;
        /// <summary>
        /// Holds the latest authorisation task, so a query that arrives while it is still running
        /// waits on it instead of starting another.
        /// </summary>
        Task<bool> mAuthTask;

        /// <summary>
        /// Runs the browser authorisation-code flow and blocks until the redirect arrives, the wait
        /// is cancelled or it times out. Returns true when cancelled or timed out, and false after
        /// a redirect was handled or when the listener could not start. The outcome of the token
        /// exchange is visible only through the static tokens.
        /// </summary>
        private bool OAUTH2_GetToken(string authHost, string tokenHost, string redirect, string responseType, string clientID, string clientSecret, string scope, string stateNonce, CancellationToken _ct)
        {
            // The state nonce sent here is the value the redirect handler later compares against.
            string authUrl = $"{authHost}?response_type={responseType}&client_id={clientID}&redirect_uri={redirect}&state={stateNonce}&scope={scope}";

            string code = string.Empty;

            // Signalled by the listener callback once it has finished with the request, so code is
            // read only after the callback has assigned it.
            WaitHandle handle = new AutoResetEvent(false);
            // Set before the listener is stopped on timeout or cancel, so a callback that runs
            // after that point skips EndGetContext on the closed listener.
            bool fExitingEarly = false;

            HttpListener listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(redirect);
                listener.Start();
            }
            catch (Exception)
            {
                // Covers an invalid or already registered prefix; the method returns before the
                // browser is opened.
                return false;
            }

            // Accepts a single context: the callback handles one redirect request and does not
            // call BeginGetContext again.
            var result = listener.BeginGetContext(result =>
            {
                if (!fExitingEarly)
                {
                    HttpListener innerListener = (HttpListener)result.AsyncState;
                    HttpListenerContext context = innerListener.EndGetContext(result);
                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;

                    // Splits the raw query into key/value pairs; a segment like a=b=c yields key a
                    // and value c, and values keep their URL escaping.
                    Dictionary<string, string> queryStringContent = request.Url.Query.Replace("?", "")
                        .Split('&')
                        .ToDictionary(pair => pair.Split('=').First(), pair => pair.Split('=').Last());

                    // The state must be present, the local nonce non-empty and the two equal under
                    // ordinal comparison.
                    bool stateMatches = queryStringContent.TryGetValue("state", out string returnedState)
                        && !string.IsNullOrEmpty(stateNonce)
                        && string.Equals(returnedState, stateNonce, StringComparison.Ordinal);

                    // A code with a missing or mismatched state is reported and discarded, leaving
                    // code empty, so no token exchange happens.
                    if (queryStringContent.ContainsKey(UserAI.responseType) && !stateMatches)
                    {
                        outputTextProvider.Output("Error received {0} - {1}", "invalid_state", "state parameter does not match the request");
                    }
                    else if (queryStringContent.ContainsKey(UserAI.responseType))
                    {
                        code = queryStringContent[UserAI.responseType];

                        outputTextProvider.Output("tormevia_out_auth_received");

                        // This text appears in the browser tab that followed the redirect.
                        string responseString = "Ok. OAuth2 received... please close.";
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                        response.ContentLength64 = buffer.Length;
                        response.OutputStream.Write(buffer, 0, buffer.Length);
                        response.OutputStream.Close();
                    }
                    else if (queryStringContent.ContainsKey("error") && queryStringContent.ContainsKey("error_description"))
                    {
                        // The standard OAuth2 error redirect, reported only when both fields are
                        // present.
                        outputTextProvider.Output("Error received {0} - {1}", queryStringContent["error"], queryStringContent["error_description"]);
                    }
                    else
                    {
                        // Any other query is echoed as { key : value, ... } for diagnosis.
                        StringBuilder Result = new StringBuilder();
                        Result.Append("{ ");
                        foreach (var pair in queryStringContent)
                        {
                            Result.AppendFormat("{0} : {1}, ", pair.Key, pair.Value);
                        }
                        Result.Append(" }");

                        outputTextProvider.Output("Unknown Error received {0}", Result.ToString());
                    }

                    (handle as AutoResetEvent).Set();

                    Log.WriteLine(eLog.Developer, "About to BringDesktopToFrontForGadget");
                    Log.WriteLine(eLog.Developer, "Finished BringDesktopToFrontForGadget");
                }
            }, listener);

            // Opened only after the listener has started and a receive is pending, so the redirect
            // has somewhere to land.
            IDE.OpenTormeViaBrowser(authUrl);

            Log.WriteLine(eLog.Developer, "Begin HttpListener loop");

            bool cancelled = false;
            // Decreases by 1000 per loop while each WaitOne lasts up to 1000 ms, so 10,000,000
            // allows about 10,000 iterations, roughly 10,000 seconds (close to three hours) of
            // waiting.
            int timeoutCount = 10 * 1000 * 1000;
            // AsyncWaitHandle is signalled when the redirect request arrives, which can be before
            // the callback has finished processing it.
            while (!result.AsyncWaitHandle.WaitOne(1000)) 
            {
                Thread.Sleep(1);

                // Checked about once a second: IDE shutdown, project close or caller cancellation
                // ends the wait.
                if (IDE.Exiting || IDE.ProjectClosing || _ct.IsCancellationRequested)
                {
                    Log.WriteLine(eLog.Developer, "OAuth2 Exiting");
                    outputTextProvider.Output("tormevia_out_auth_exiting");
                    cancelled = true;
                    break;
                }

                timeoutCount -= 1000;
                if (timeoutCount <= 0)
                {
                    Log.WriteLine(eLog.Developer, "OAuth2 Timeout");
                    outputTextProvider.Output("tormevia_out_auth_timeout");
                    break;
                }
            }
            Log.WriteLine(eLog.Developer, "End HttpListener loop");

            // Timeout and cancellation both count as failure; a handled redirect does not, even
            // one that carried an error.
            bool failed = cancelled || (timeoutCount <= 0);
            if (failed)
            {
                fExitingEarly = true;
                listener.Stop();
                listener.Close();
                return failed;
            }

            Log.WriteLine(eLog.Developer, "Start GetToken WaitOne");
            // Waits without a timeout for the callback to finish, so code is set before it is read
            // below.
            handle.WaitOne();
            Log.WriteLine(eLog.Developer, "End GetToken WaitOne");
            listener.Stop();
            listener.Close();

            // Get token via authorisation code
            if (!string.IsNullOrEmpty(code))
            {
                // Its return value is not used here; the result shows up in the static tokens.
                OAUTH2_Authorisation(tokenHost, redirect, clientID, clientSecret, scope, code);
            }

            return failed;
        }

        /// <summary>
        /// Exchanges the authorisation code for tokens with a form-encoded POST and stores them
        /// through HandleOAuthTokenResponse. Returns true only when a response body was read and
        /// handled without throwing. HTTP error statuses arrive as WebException and are only
        /// logged, while other failures also show a message to the user.
        /// </summary>
        bool OAUTH2_Authorisation(string tokenHost, string redirect,  string clientID, string clientSecret, string scope, string code)
        {
            string serverResponse;
            bool success = false;
            string tokenRequestBody = $"grant_type=authorization_code&code={code}&redirect_uri={redirect}&scope={scope}&client_id={clientID}&client_secret{clientSecret}";
            // The body is written before the try block, so a failure opening the request stream
            // propagates to the caller.
            HttpWebRequest requestTokenRequest = (HttpWebRequest)WebRequest.Create(tokenHost);
            {
                requestTokenRequest.Method = "POST";
                requestTokenRequest.ContentType = "application/x-www-form-urlencoded";

                using (var requestWriter = new StreamWriter(requestTokenRequest.GetRequestStream()))
                {
                    requestWriter.Write(tokenRequestBody);
                }
            }

            if (HttpUtil.ms_logging)
            {
                Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                HttpUtil.LogWebRequest(requestTokenRequest, System.Text.Encoding.UTF8.GetBytes(tokenRequestBody));
            }

            try
            {
                var responseTokenRequest = (HttpWebResponse)requestTokenRequest.GetResponse();

                using (var stream = responseTokenRequest.GetResponseStream())
                using (var sr = new StreamReader(stream))
                {
                    serverResponse = sr.ReadToEnd();
                }

                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                    HttpUtil.LogHttpResponse(responseTokenRequest, null);
                }

                HandleOAuthTokenResponse(serverResponse);
                success = true;
            }
            catch (WebException _ex)
            {
                if (HttpUtil.ms_logging && _ex.Response != null)
                {
                    HttpUtil.LogHttpResponse(_ex.Response as HttpWebResponse, null);
                }
                Log.WriteLine(eLog.Developer, "Exception (OAUth Token) : {0}", _ex);
            }
            catch (Exception _ex)
            {
                outputTextProvider.Output("tormevia_out_auth_retrieve_error");
                Log.WriteLine(eLog.Developer, "Exception (OAUth Token) : {0}", _ex);
            }
            return success;
        }

        /// <summary>
        /// Copies fields from the token endpoint's JSON reply into the statics. A missing
        /// access_token sets the access token to empty, which raises TokensChanged if one was held.
        /// For example, expires_in 3600 sets m_expiry one hour from now, while a missing or
        /// non-integer value leaves the previous expiry in place.
        /// </summary>
        void HandleOAuthTokenResponse(string serverResponse)
        {
            Dictionary<string, object> responseObject = JsonHelper.DeserializeObject(serverResponse);
            OAUTH2_access_token = responseObject.ContainsKey("access_token") ? responseObject["access_token"] as string : string.Empty;
            m_OAUTH2_token_id = responseObject.ContainsKey("token_id") ? responseObject["token_id"] as string : string.Empty;
            if (responseObject.ContainsKey("refresh_token"))
            {
                OAUTH2_refresh_token = responseObject["refresh_token"] as string;
            }
            m_OAUTH2_scope = responseObject.ContainsKey("scope") ? responseObject["scope"] as string : string.Empty;
            m_OAUTH2_token_type = responseObject.ContainsKey("token_type") ? responseObject["token_type"] as string : string.Empty;
            m_OAUTH2_expires_in = responseObject.ContainsKey("expires_in") ? responseObject["expires_in"].ToString() : string.Empty;

            // The raw access token is printed only when the authlogs feature is enabled.
            if (IDE.IsFeatureEnabled("authlogs", false))
            {
                StudioConsole.WriteLine(eOutputStream.Output, "OAUTH2_access_token  = {0}", OAUTH2_access_token);
                StudioConsole.WriteLine(eOutputStream.Output, "OAUTH2_expires_in    = {0}", m_OAUTH2_expires_in);
            }

            outputTextProvider.Output("tormevia_out_auth_token_success");

            int seconds = -1;
            if (int.TryParse(m_OAUTH2_expires_in, out seconds))
            {
                m_expiry = DateTime.Now + new TimeSpan(0, 0, seconds);
            }
        }

        /// <summary>
        /// Static and shared; its default value lies in the past, so the first reauthorisation
        /// always attempts a refresh.
        /// </summary>
        static DateTime m_expiry;

        /// <summary>
        /// Sends one question and returns a new AIResponse. Only the body copy is awaited; opening
        /// the request stream and GetResponse block the calling thread. Unlike SendAIRequest2 it
        /// leaves Answer unset; Test calls it.
        /// </summary>
        async Task<AIResponse> SendAIRequest(string _message)
        {
            AIResponse ret = new AIResponse(_message);
            string url = $"{kShodanServer}/api/v1/gamemakerhelp";

            // The body is a bare JSON string literal; for example, the text a"b is sent as "a\"b".
            string tokenRequestBody = Newtonsoft.Json.JsonConvert.ToString(_message);
            HttpWebRequest requestAIRequest = (HttpWebRequest)WebRequest.Create(url);
            {
                requestAIRequest.Method = "POST";
                requestAIRequest.ContentType = "application/json";
                requestAIRequest.Headers.Add("Authorization", string.Format("Bearer {0}", OAUTH2_access_token));

                using (var requestWriter = new StreamWriter(requestAIRequest.GetRequestStream()))
                {
                    requestWriter.Write(tokenRequestBody);
                }
            }

            if (HttpUtil.ms_logging)
            {
                HttpUtil.LogWebRequest(requestAIRequest, System.Text.Encoding.UTF8.GetBytes(tokenRequestBody));
            }

            try
            {
                // State moves to Waiting, then to Partial once headers are in and the body is
                // streaming, then to Success, so observers can poll it while the copy runs.
                ret.State = AIResponseState.Waiting;
                HttpWebResponse responseTokenRequest = (HttpWebResponse)requestAIRequest.GetResponse();
                using (var stream = responseTokenRequest.GetResponseStream())
                {
                    ret.State = AIResponseState.Partial;
                    await stream.CopyToAsync(ret.Result);
                    ret.State = AIResponseState.Success;
                }

                if (HttpUtil.ms_logging)
                {
                    HttpUtil.LogHttpResponse(responseTokenRequest, null);
                }
            }
            catch (WebException _ex)
            {
                // An HTTP error keeps its status code, and the server's error body goes into
                // Result, so callers see the error text instead of an answer.
                ret.State = AIResponseState.Error;
                if (_ex.Response != null)
                {
                    ret.StatusCode = (_ex.Response as HttpWebResponse).StatusCode;
                }

                Log.WriteLine(eLog.Developer, "############################ AI Web Exception ###############################");
                if (_ex.Response != null)
                {
                    using (var stream = _ex.Response.GetResponseStream())
                    {
                        await stream.CopyToAsync(ret.Result);
                    }
                }
                Log.WriteLine(eLog.Developer, "AI (WebException) : {0}", UTF8Encoding.UTF8.GetString(ret.Result.ToArray()));

                if (HttpUtil.ms_logging && _ex.Response != null)
                {
                    HttpUtil.LogHttpResponse(_ex.Response as HttpWebResponse, null);
                }

                Log.WriteLine(eLog.Developer, "AI (WebException) : {0}", _ex);
            }
            catch (Exception _ex)
            {
                // Other failures write the exception text into Result as UTF-8.
                ret.State = AIResponseState.Error;
                string exceptionString = _ex.ToString();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(exceptionString);
                ret.Result.Write(bytes, 0, bytes.Length);
                Log.WriteLine(eLog.Developer, "############################ AI Exception ###############################");
                outputTextProvider.Output("tormevia_out_auth_retrieve_error");
                Log.WriteLine(eLog.Developer, "AI : {0}", exceptionString);
            }
            return ret;
        }

        /// <summary>
        /// Each of the 32 characters is picked from allowedChars with a cryptographic random index,
        /// giving 62^32 possible nonces.
        /// </summary>
        public void GetNonce()
        {
            m_stateNonce = new string(Enumerable.Repeat(allowedChars, 32)
                              .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

        }

        /// <summary>
        /// Blocking path that obtains or renews a token, sends the question through SendAIRequest
        /// and logs the question with its answer. With no access token it runs the browser flow on
        /// this thread; otherwise it reuses a running authorisation task or starts a
        /// reauthorisation and waits for it.
        /// </summary>
        public void Test(string _question)
        {
            if (string.IsNullOrEmpty(OAUTH2_access_token))
            {
                // A fresh nonce for each browser flow started here.
                GetNonce();
                OAUTH2_GetToken(MacroExpansion.Expand(kAuthHost),
                                MacroExpansion.Expand(kTokenHost),
                                MacroExpansion.Expand(kRedirect),
                                responseType, clientID, string.Empty, MacroExpansion.Expand(scope), m_stateNonce, CancellationToken.None);
            }
            else
            {
                if (m_stateNonce == null)
                {
                    GetNonce();
                }
                if (mAuthTask == null || mAuthTask.IsCompleted)
                {
                    mAuthTask = OAUTH2_Reauthorise_Async(CancellationToken.None);
                }
                // Blocks until the reauthorisation finishes, before the request is sent.
                bool tokenError = mAuthTask.Result;
            }

            var task = SendAIRequest(_question);

            task.Wait();

            string resultString = UTF8Encoding.UTF8.GetString(task.Result.Result.ToArray());
            Log.WriteLine(eLog.Developer, "AI : Q-{0}, A-{1}", _question, resultString);
        }

        public string FriendlyName => $"Opera AI";
        public string Id => $"shodan.op-test";
        public bool IsPremium => true;
        public bool IsLocal => false;
        /// <summary>
        /// Returns the AIResponse at once and runs authorisation and the request on a thread-pool
        /// task, reporting the response and whether a token was obtained through _onComplete. The
        /// callback also runs when no token was obtained, and then no query is sent. An exception
        /// thrown before the callback is only logged, and the callback is then not invoked.
        /// </summary>
        public AIResponse SendQuery(string _query, AIQueryResponse _onComplete)
        {
            AIResponse ret = new AIResponse( _query );

            // Generated once per instance and kept, so later browser flows started from this path
            // reuse the same nonce.
            if (m_stateNonce == null)
            {
                GetNonce();
            }

            Task.Run(() => 
            {
                try
                {
                    if (!string.IsNullOrEmpty(OAUTH2_access_token))
                    {
                        bool reset = false;
                        // An authorisation still running for another query is waited on; a true
                        // result means a token is ready, and no new attempt is made.
                        if (mAuthTask != null && !mAuthTask.IsCompleted)
                            reset = mAuthTask.Result;

                        if (!reset)
                        {
                            // If ret.CTS is cancelled before the task starts, the task is
                            // cancelled and Result throws, so control lands in the catch below.
                            mAuthTask = OAUTH2_Reauthorise_Async(ret.CTS.Token);
                            reset = mAuthTask.Result;
                        }
                        // True here means an access token is held after reauthorisation.
                        if (reset)
                        {
                            // Issue query
                            SendAIRequest2(_query, ret);
                        }
                        _onComplete(ret, reset);
                    }
                    else
                    {
                        bool token = false;
                        if (mAuthTask != null && !mAuthTask.IsCompleted)
                            token = mAuthTask.Result;

                        if (!token)
                        {
                            // True means the browser wait neither timed out nor was cancelled,
                            // which by itself does not prove that a token was stored.
                            mAuthTask = OAUTH2_GetToken_ASync(ret.CTS.Token);
                            token = mAuthTask.Result;
                        }
                        if (token)
                        {
                            // Issue query
                            SendAIRequest2(_query, ret);
                        }
                        _onComplete(ret, token);
                    }
                }
                catch (Exception _ex)
                {
                    Log.WriteLine(eLog.Critical, "Exception in UserAI::SendAIRequest: {0}", _ex.Message);
                }
            });
            
            return ret;
        }

        /// <summary>
        /// Synchronous request used by SendQuery. It fills the caller's AIResponse in place and,
        /// after a successful response, parses the body as JSON and sets Answer from its msg field,
        /// or to empty when that field is absent.
        /// </summary>
        void SendAIRequest2(string _message, AIResponse ret)
        {
            string url = $"{kShodanServer}/api/v1/gamemakerhelp";

            string tokenRequestBody = Newtonsoft.Json.JsonConvert.ToString(_message);
            HttpWebRequest requestAIRequest = (HttpWebRequest)WebRequest.Create(url);
            {
                requestAIRequest.Method = "POST";
                requestAIRequest.ContentType = "application/json";
                requestAIRequest.Headers.Add("Authorization", string.Format("Bearer {0}", OAUTH2_access_token));

                using (var requestWriter = new StreamWriter(requestAIRequest.GetRequestStream()))
                {
                    requestWriter.Write(tokenRequestBody);
                }
            }

            if (HttpUtil.ms_logging)
            {
                HttpUtil.LogWebRequest(requestAIRequest, System.Text.Encoding.UTF8.GetBytes(tokenRequestBody));
            }

            try
            {
                ret.State = AIResponseState.Waiting;
                HttpWebResponse responseTokenRequest = (HttpWebResponse)requestAIRequest.GetResponse();
                using (var stream = responseTokenRequest.GetResponseStream())
                {
                    ret.State = AIResponseState.Partial;
                    stream.CopyTo(ret.Result);
                    ret.State = AIResponseState.Success;
                }
                // Parsing runs inside the try, so a body that fails to parse turns State from
                // Success to Error and appends the exception text after the body.
                Dictionary<string, object> responseObject = JsonHelper.DeserializeObject(ret.GetResultString());
                ret.Answer = responseObject.ContainsKey("msg") ? responseObject["msg"] as string : string.Empty;
                if (HttpUtil.ms_logging)
                {
                    HttpUtil.LogHttpResponse(responseTokenRequest, null);
                }
            }
            catch (WebException _ex)
            {
                ret.State = AIResponseState.Error;

                Log.WriteLine(eLog.Developer, "############################ AI Web Exception ###############################");
                if (_ex.Response != null)
                {
                    using (var stream = _ex.Response.GetResponseStream())
                    {
                        stream.CopyTo(ret.Result);
                    }
                    Log.WriteLine(eLog.Developer, "AI (WebException) : {0}", UTF8Encoding.UTF8.GetString(ret.Result.ToArray()));
                    ret.StatusCode = ((_ex.Response)as HttpWebResponse).StatusCode;

                    if (HttpUtil.ms_logging)
                    {
                        HttpUtil.LogHttpResponse(_ex.Response as HttpWebResponse, null);
                    }
                } 
                else
                {
                    // With no server response, for example after a connection failure, the
                    // exception message becomes the result text.
                    using ( var writer = new StreamWriter(ret.Result, Encoding.UTF8) )
                    {
                        writer.Write(_ex.Message);
                    }
                }

                Log.WriteLine(eLog.Developer, "AI (WebException) : {0}", _ex);
            }
            catch (Exception _ex)
            {
                ret.State = AIResponseState.Error;
                string exceptionString = _ex.ToString();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(exceptionString);
                ret.Result.Write(bytes, 0, bytes.Length);
                Log.WriteLine(eLog.Developer, "############################ AI Exception ###############################");
                outputTextProvider.Output("tormevia_out_auth_retrieve_error");
                Log.WriteLine(eLog.Developer, "AI : {0}", exceptionString);
            }
        }

        /// <summary>
        /// Runs the browser flow on a task and inverts its result, so true means the wait completed
        /// instead of timing out or being cancelled.
        /// </summary>
        Task<bool> OAUTH2_GetToken_ASync(CancellationToken _ct)
        {
            return Task.Factory.StartNew<bool>(() =>
            {
                return !OAUTH2_GetToken(MacroExpansion.Expand(kAuthHost),
                                MacroExpansion.Expand(kTokenHost),
                                MacroExpansion.Expand(kRedirect),
                                responseType, clientID, string.Empty, MacroExpansion.Expand(scope), m_stateNonce, _ct);
            }, _ct);
        }
        /// <summary>
        /// Renews only after m_expiry has passed, trying the refresh-token grant first and the
        /// browser flow if that fails. True means an access token is held afterwards, whichever
        /// path produced it; before expiry it returns true at once if a token is held.
        /// </summary>
        Task<bool> OAUTH2_Reauthorise_Async(CancellationToken _ct)
        {
            return Task.Factory.StartNew<bool>(() =>
            {
                bool token = false;
                if (DateTime.Now > m_expiry)
                {
                    outputTextProvider.Output("tormevia_out_refreshing_token");
                    if (!OAUTH2_RefreshToken(MacroExpansion.Expand(kTokenHost), clientID, string.Empty))
                    {
                        OAUTH2_GetToken(MacroExpansion.Expand(kAuthHost),
                                    MacroExpansion.Expand(kTokenHost),
                                    MacroExpansion.Expand(kRedirect),
                                    responseType, clientID, string.Empty, MacroExpansion.Expand(scope), m_stateNonce, _ct);
                    }
                }
                if (!string.IsNullOrEmpty(OAUTH2_access_token))
                {
                    token = true;
                }
                return token;
            }, _ct);
        }

        /// <summary>
        /// Sends a refresh_token grant with the stored refresh token and stores the reply the same
        /// way as the code exchange. Any failure, including an HTTP error status, shows an error
        /// message and returns false, which makes the reauthorisation fall back to the browser
        /// flow.
        /// </summary>
        bool OAUTH2_RefreshToken(string tokenHost, string clientID, string clientSecret)
        {
            string serverResponse;
            bool success = false;
            string tokenRequestBody = $"grant_type=refresh_token&refresh_token={OAUTH2_refresh_token}&client_id={clientID}&client_secret{clientSecret}";
            HttpWebRequest requestTokenRequest = (HttpWebRequest)WebRequest.Create(tokenHost);
            {
                requestTokenRequest.Method = "POST";
                requestTokenRequest.ContentType = "application/x-www-form-urlencoded";

                using (var requestWriter = new StreamWriter(requestTokenRequest.GetRequestStream()))
                {
                    requestWriter.Write(tokenRequestBody);
                }
            }

            if (HttpUtil.ms_logging)
            {
                Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                HttpUtil.LogWebRequest(requestTokenRequest, System.Text.Encoding.UTF8.GetBytes(tokenRequestBody));
            }

            try
            {
                var responseTokenRequest = (HttpWebResponse)requestTokenRequest.GetResponse();

                using (var stream = responseTokenRequest.GetResponseStream())
                using (var sr = new StreamReader(stream))
                {
                    serverResponse = sr.ReadToEnd();
                }

                if (HttpUtil.ms_logging)
                {
                    Log.WriteLine(eLog.Developer, "############################ OAuth2 request token ###############################");
                    HttpUtil.LogHttpResponse(responseTokenRequest, null);
                }

                HandleOAuthTokenResponse(serverResponse);
                success = true;
            }
            catch (Exception _ex)
            {
                outputTextProvider.Output("tormevia_out_auth_error");
                Log.WriteLine(eLog.Developer, "Exception (OAUth Token) : {0}", _ex);
            }
            return success;
        }
    }
}
