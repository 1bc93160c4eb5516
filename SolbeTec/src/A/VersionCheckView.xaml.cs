/*
 * Runs a two-step sign-in through the browser. RequestSignInAsync asks the server named by the
 * expanded NORVIROCheckAuth resource for an auth URL and a state value. Only when both come back
 * does it store them in ad and aE and open the auth URL in the browser. PollSignInAsync then sends
 * a request to the URL held in aE and turns the reply into a code: 1 when the full user record
 * arrived and was stored, 2 when data was missing or the call threw, 3 for one of four fixed
 * status replies, and 0 otherwise. PollSignInAsync therefore needs a successful RequestSignInAsync
 * first, because aE is set nowhere else in this code.
 */
namespace A
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using SolbeTec.Core.Utils;
    using SolbeTec.Core.Utils.FileAPI;
    using SolbeTec.Controls;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;


    internal partial class UserAccountManager
    {
        /// <summary>
        /// Callback shape that takes a single bool.
        /// </summary>
        internal delegate void BoolCallback(bool value);

       
             /// <summary>
             /// Holds two static callback slots, one taking a message string and one taking no
             /// arguments; both start as null.
             /// </summary>
             private static class DefaultHandlers
            {
                 public static Action<string> OnMessage;
                 public static Action OnAction;
            }
        
        /// <summary>
        /// Returns true only when the reply's result object carries both a non-empty auth URL and a
        /// non-empty state. Nothing here catches exceptions, so network, parse or key-lookup
        /// failures fault the returned task instead of yielding false.
        /// </summary>
        private  async Task<bool> RequestSignInAsync ()
        {
            bool resultCode = false;
            
            string responseText = string.Empty;
            
            WebRequest request = HttpUtil.CreateWebRequest(MacroExpansion.Expand(ServersResources.NORVIROCheckAuth));
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Method = ServersResources.MethodType;
            request.ContentType = ServersResources.ContentType;
            if (bqa)
            {
                HttpUtil.LogWebRequest(request as HttpWebRequest, null);
            }

            // HttpWebRequest throws WebException for error status codes, so reaching the next line
            // means the server sent a success reply.
            var webResponse = await request.GetResponseAsync().ConfigureAwait(false);
            var response = (HttpWebResponse)webResponse;
            using (Stream responseStream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(responseStream))
            {
                responseText = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
            
            // The request is logged under bqa and the response under HttpUtil.ms_logging, so the
            // two kinds of logging can be switched on separately.
            if (HttpUtil.ms_logging)
            {
                HttpUtil.LogHttpResponse(response, responseText);
            }
         
            string authURL = string.Empty;
            string state = string.Empty; 
            if (!string.IsNullOrEmpty(responseText))
            {
                // The parsed reply is kept in brl, so it stays on the instance after the method
                // returns.
                brl = JsonHelper.DeserializeObject(responseText);
                if (brl.ContainsKey(ServersResources.stdResponse))
                {
                // The `as` cast gives null when the value is not a string-keyed dictionary; the
                // `?.` together with `== true` then turns that null into a false test rather than
                // an exception.
                var responseDictA =
                brl[ServersResources.stdResponse] as Dictionary<string, object>;
                
                
                if (responseDictA?.ContainsKey(ServersResources.stdResult) == true)
                    {
                    
                    var data =
                            responseDictA[ServersResources.stdResult] as Dictionary<string, object>;
                    
                    if (data?.ContainsKey(ServersResources.AuthURL) == true)
                        {
                            authURL = data[ServersResources.AuthURL].ToString();
                            // Runs only when the auth URL key is present. It requires the
                            // status-line key in the response object, and Dictionary's indexer
                            // throws KeyNotFoundException if that key is absent, failing the whole
                            // call.
                            string statusLine = responseDictA[ServersResources.stdStatusLine].ToString();
                        }

                        if (data?.ContainsKey(ServersResources.state) == true)
                        {
                            state = data[ServersResources.state].ToString();
                        }
                        // For example, a reply with an auth URL but an empty state leaves
                        // resultCode false and ad, aE and the browser untouched.
                        if (!string.IsNullOrEmpty(authURL) && !string.IsNullOrEmpty(state))
                        {
                            resultCode = true;
                            this.ad = authURL;
                            this.aE = state;
                            // The URL is stored in ad before the browser opens, so ad is already
                            // set by the time the sign-in page loads.
                            SolbeTec.IDE.OpenBrowser(authURL, true);
                        }
                    }
                }
            }

            return resultCode;
        } 
        
        /// <summary>
        /// Meant to be called repeatedly until it returns a non-zero code. Code 0 means the reply
        /// was empty, equalled stdError, or lacked the response or result objects, so nothing was
        /// decided yet.
        /// </summary>
        private async Task<int> PollSignInAsync ()
        {
            string responseText = string.Empty;
            // The stored state value is used as the whole request URL. If RequestSignInAsync never
            // succeeded, aE holds whatever it held before.
            WebRequest request = HttpUtil.CreateWebRequest(aE);
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Method = ServersResources.MethodType;
                request.ContentType = ServersResources.ContentType;
                if (bqa)
                {
                    HttpUtil.LogWebRequest(request as HttpWebRequest, null);
                }
                int resultCode = 0;
                
                try
                {
                    var webResponse = await request.GetResponseAsync().ConfigureAwait(false);
                    var response = (HttpWebResponse)webResponse;
                    using (Stream responseStream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        responseText = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                    
                    if (HttpUtil.ms_logging)
                    {
                        HttpUtil.LogHttpResponse(response, responseText);
                    }
                    
                    if (!string.IsNullOrEmpty(responseText))
                    {
                    
                    // These four replies are plain strings compared exactly, case included, before
                    // any JSON parsing. Each one stores a message built from the YYGP prefix plus
                    // the reply and returns 3.
                    if (responseText == ServersResources.stdRejected ||
                            responseText == ServersResources.stdApprove ||
                            responseText == ServersResources.stdTimedOut ||
                            responseText == ServersResources.stdForbidden)
                        {
                            bpg = ServersResources.YYGP + responseText;
                            resultCode = 3;
                        }
                        else if (responseText != ServersResources.stdError)
                        {
                        
                            // Any other reply except stdError is treated as JSON and kept in brm.
                            brm = JsonHelper.DeserializeObject(responseText);
                        
                            if (brm.ContainsKey(ServersResources.stdResponse))
                            {
                                var responseDictA =
                                    brm[ServersResources.stdResponse] as Dictionary<string, object>;
                                if (responseDictA?.ContainsKey(ServersResources.stdResult) == true)
                                {
                                var data =
                                        responseDictA[ServersResources.stdResult] as Dictionary<string, object>;
                                // Each field defaults to empty, so a missing key, or a null data
                                // object, reads the same as an empty value in the check below.
                                string name = string.Empty;
                                string email = string.Empty;
                                string image = string.Empty;
                                string refreshToken = string.Empty;
                                string access_token = string.Empty;
                                string platform = string.Empty;
                                string status = string.Empty;
                                if (data?.ContainsKey(ServersResources.stdName) == true)
                                    {
                                        name = data[ServersResources.stdName].ToString();
                                    }
                                    if (data?.ContainsKey(ServersResources.stdEmail) == true)
                                    {
                                        email = data[ServersResources.stdEmail].ToString();
                                    }
                                    if (data?.ContainsKey(ServersResources.access_token) == true)
                                    {
                                        access_token = data[ServersResources.access_token].ToString();
                                    }
                                    if (data?.ContainsKey(ServersResources.stdStatus) == true)
                                    {
                                        status = data[ServersResources.stdStatus].ToString();
                                    }
                                    if (data?.ContainsKey(ServersResources.Image) == true)
                                    {
                                        image = data[ServersResources.Image].ToString();
                                    }
                                    if (data?.ContainsKey(ServersResources.RefreshToken) == true)
                                    {
                                        refreshToken = data[ServersResources.RefreshToken].ToString();
                                    }
                                    if (data?.ContainsKey(ServersResources.stdPlatform) == true)
                                    {
                                        platform = data[ServersResources.stdPlatform].ToString();
                                    }
                                    // All seven values must be non-empty. If even one is missing,
                                    // for example the image, nothing is stored and the method
                                    // returns 2 with the NORVIRODataMissing message.
                                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(email) &&
                                            !string.IsNullOrEmpty(image) && !string.IsNullOrEmpty(refreshToken) &&
                                            !string.IsNullOrEmpty(access_token) && !string.IsNullOrEmpty(status) &&
                                            !string.IsNullOrEmpty(platform))
                                    {
                                        resultCode = 1;
                                        this.ae = name;
                                        this.aF = email;
                                        this.af = image;
                                        this.aG = refreshToken;
                                        this.ag = platform;
                                        // true.ToString() writes the string "True". The values go
                                        // into bov under their setting names, while the access
                                        // token is also copied to HttpUtil.ms_accessToken as the
                                        // last step.
                                        bov[box] = true.ToString();
                                        bov[ServersResources.SettingName] = name;
                                        bov[ServersResources.SettingEmail] = email;
                                        bov[ServersResources.SettingImage] = image;
                                        bov[ServersResources.SettingRefreshToken] = refreshToken;
                                        bov[ServersResources.SettingAccessToken] = access_token;
                                        H(status);
                                        bov[ServersResources.SettingLoginState] = ServersResources.LoginStateValue;
                                        g();
                                        HttpUtil.ms_accessToken = access_token;
                                    
                                    }
                                    else
                                    {
                                    bpg = ServersResources.NORVIRODataMissing;
                                    resultCode = 2;
                                }
                            }
                        }
                    }
                }
                }
                catch (Exception ex)
                {
                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, ServersResources.SignInCheckFailed, ex.ToString());
                    bpg = ServersResources.MissingData;
                    bpi = new string[] { ex.Message };
                    resultCode = 2;
                }
                // Callers can tell the outcomes apart only by the code, with bpg and bpi carrying
                // the message text for 2 and 3.
                return resultCode;
            
        }
    }
}
