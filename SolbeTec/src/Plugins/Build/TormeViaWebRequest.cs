/*
 * Sends authenticated GET requests to the configured server and returns the response body as text,
 * with optional hooks that run before and after each request.
 */
using System;
using System.IO;
using System.Net;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.Plugins.Build
{
    public class TormeViaWebRequest
    {
        private readonly Action<HttpWebRequest> onBeforeRequest;
        private readonly Action<HttpWebResponse> onAfterRequest;

        public TormeViaWebRequest() { }
        public TormeViaWebRequest(Action<HttpWebRequest> onBeforeRequest, Action<HttpWebResponse> onAfterRequest)
        {
            this.onBeforeRequest = onBeforeRequest;
            this.onAfterRequest = onAfterRequest;
        }

        public string Get(string requestPath)
        {
            // The path is joined to the expanded server macro as-is, with no separator added
            // between them.
            var request = WebRequest.Create(MacroExpansion.Expand("${gxc_server}") + requestPath) as HttpWebRequest;
            request.Method = "GET";
            request.Headers.Add("Authorization", string.Format("Bearer {0}", OperaAuthorization.OAUTH2_access_token));
            // Runs after the method and bearer header are set, so the hook can change or replace
            // them.
            onBeforeRequest?.Invoke(request);

            // An error status surfaces here as a WebException, so the body read and the after-hook
            // are skipped.
            var response = (HttpWebResponse)request.GetResponse();
            var responseAsText = "";

            using (Stream stream = response.GetResponseStream())
            using (StreamReader sr = new StreamReader(stream))
            {
                responseAsText = sr.ReadToEnd();
            }
            onAfterRequest?.Invoke(response);

            return responseAsText;
        }
    }
}
