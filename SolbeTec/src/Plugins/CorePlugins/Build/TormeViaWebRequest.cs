/*
 * Performs an authenticated GET against the server named by the ${gxc_server} macro and returns
 * the response body as a string. Optional callbacks let callers adjust the request before it is
 * sent and inspect the response afterwards.
 */
using System;
using System.IO;
using System.Net;
using SolbeTec.Core;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    public class TormeViaWebRequest
    {
        private readonly Action<HttpWebRequest> onBeforeRequest;
        private readonly Action<HttpWebResponse> onAfterRequest;
        
        public TormeViaWebRequest() {}

        public TormeViaWebRequest(Action<HttpWebRequest> onBeforeRequest, Action<HttpWebResponse> onAfterRequest)
        {
            this.onBeforeRequest = onBeforeRequest;
            this.onAfterRequest = onAfterRequest;
        }
        
        public string Get(string requestPath)
        {
            // requestPath is appended with no separator, so it has to carry its own leading slash
            // if the server value lacks one.
            HttpWebRequest request = WebRequest.Create(MacroExpansion.Expand("${gxc_server}") + requestPath) as HttpWebRequest;
            request.Method = "GET";
            request.Headers.Add("Authorization", $"Bearer {OperaAuthorization.OAUTH2_access_token}");

            // Runs after the method and authorization header are set, so the callback can override
            // either.
            onBeforeRequest?.Invoke(request);

            // GetResponse throws a WebException on error status codes, in which case no body is
            // returned and onAfterRequest does not run.
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();

            string responseString = "";
            using(Stream responseStream = response.GetResponseStream())
            using (StreamReader responseStreamReader = new StreamReader(responseStream))
            {
                responseString = responseStreamReader.ReadToEnd();
            }

            // Invoked only after the body stream has been read and closed, so the callback can use
            // status and headers but not the body.
            onAfterRequest?.Invoke(response);

            return responseString;
        }
    }
}
