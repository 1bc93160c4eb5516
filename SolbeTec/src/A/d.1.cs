/*
 * Runs the HTTP exchanges of a partial UserAccountManager. ProcessLogin sends a login form and
 * moves bqu to success, fail or tertiary according to the state A returns. CheckForUpdate fetches
 * two or three version documents in parallel and goes to success only when a newer version than
 * the running one is found. Three static helpers send a form, send a file name with a token, or
 * send a query-string request, and return the parsed or raw reply. Every path builds a fresh
 * WebRequest, writes any UTF-8 body, reads the whole reply and sends once more only if that reply
 * is HTML; fail details are left in bpy, bpg or bpi on some paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Core.CoreOS.System;
using SolbeTec.GUI;
using SolbeTec.User;
using SolbeTec.User.Steam;

namespace A
{
    internal partial class UserAccountManager
    {
        private async void ProcessLogin(string login)
        {
            // Held in a local because the same value is sent in the request and later passed to A
            // together with the reply.
            int deviceId = bpl.Next();
            // Entry assembly, so this reports the version of the program that was started, whereas
            // CheckForUpdate reads the executing assembly.
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();

            // Send login request
            var szInnerRequest = string.Format(
                fd.aru.eF(),
                SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode(bov[fd.aru.BU()]),
                SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode(login),
                SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode(a()),
                SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode(Environment.MachineName),
                deviceId,
                SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode(version),
                SolbeTec.Core.Utils.EvdaRenHttpUtility.UrlEncode(Platform.OSTypeName)
            );
            // The text from N() is appended after the encoded fields, only when the interface
            // reports itself initialised, and is not passed through UrlEncode here.
            if (SteamInterface.IsInitialised == true)
            {
                szInnerRequest += N();
            }

            // ContentLength must be the byte count, not the string length, because a UTF-8
            // character can take several bytes.
            var requestData = Encoding.UTF8.GetBytes(szInnerRequest);

            try
            {
                System.Net.WebRequest webrq = null;
                string sResponse = string.Empty;
                int attempts = 0;
                // At most two requests: attempts goes 0 to 1 after the first pass, and an HTML
                // reply repeats the loop once; after the second pass attempts is 2 and the loop
                // stops whatever came back.
                do
                {
                    // A new request is built on each pass because a WebRequest can be sent only
                    // once.
                    webrq = SolbeTec.Core.Utils.HttpUtil.CreateWebRequest(SolbeTec.Core.Utils.MacroExpansion.Expand(fd.aru.ef()));
                    webrq.Credentials = CredentialCache.DefaultCredentials;
                    webrq.Method = fd.aru.da();
                    // ContentLength has to be set before GetRequestStream is called, or the length
                    // can no longer be changed.
                    webrq.ContentLength = requestData.Length;
                    webrq.ContentType = fd.aru.EL();
                    sResponse = string.Empty;
                    using (var dataStream = webrq.GetRequestStream())
                    {
                        dataStream.Write(requestData, 0, requestData.Length);
                    }
                    if (bqa)
                        SolbeTec.Core.Utils.HttpUtil.LogWebRequest(webrq as HttpWebRequest, requestData);
                    // ConfigureAwait(false) lets the rest of the method, including the bqu calls
                    // below, continue on a thread-pool thread rather than the caller's context.
                    var webrp = (HttpWebResponse)await webrq.GetResponseAsync().ConfigureAwait(false);
                    using (var responseStream = webrp.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        sResponse = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                    if (SolbeTec.Core.Utils.HttpUtil.ms_logging)
                    {
                        SolbeTec.Core.Utils.HttpUtil.LogHttpResponse(webrp, sResponse);
                    }
                    ++attempts;
                }
                while (attempts < 2 && SolbeTec.Core.Utils.HttpUtil.IsHTMLResponse(sResponse));

                // a() is called again here instead of reusing the value sent in the request.
                eProcessLoginState state = A(sResponse, deviceId, a());
                // Only OK and TwoStep leave bpy untouched on their way out; every failing state is
                // stored in bpy before GotoFail so it can be read afterwards.
                switch (state)
                {
                    case eProcessLoginState.OK:
                        bqu.GotoSuccess();
                        break;
                    case eProcessLoginState.Fail:
                    // Falls through: a plain failure and the device-limit failure are handled the
                    // same way.
                    case eProcessLoginState.Fail_MaxDevice:
                        bpy = state;
                        bqu.GotoFail();
                        break;
                    case eProcessLoginState.TwoStep:
                        bqu.GotoTertiary();
                        break;
                    case eProcessLoginState.TrialExpired:
                        bpy = state;
                        bqu.GotoFail();
                        break;
                    case eProcessLoginState.LicenseExpired:
                        bpy = state;
                        bqu.GotoFail();
                        break;
                    // Any other state is only logged, and bqu is not moved to success, fail or
                    // tertiary.
                    default:
                        SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.eG(), state);
                        break;
                }
            }
            catch (WebException ex)
            {
                // Network failures fail the state and store a message in bpg and the exception
                // text in bpi; exceptions of other types are not caught here.
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.eg(), ex.ToString());
                bqu.GotoFail();
                bpg = fd.aru.cb();
                bpi = new string[] { ex.Message };
            }
            catch (ProtocolViolationException ex)
            {
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.eg(), ex.ToString());
                bqu.GotoFail();
                bpg = fd.aru.cb();
                bpi = new string[] { ex.Message };
            }
        }

        private async void CheckForUpdate()
        {
            // Returns with GotoFail before any request when the IDE is loaded, when C() is true,
            // or when the named feature is enabled on Windows or macOS.
            if (WindowManager.IDELoaded || C() || (SolbeTec.IDE.IsFeatureEnabled(fd.aru.De(), false) && (Platform.OSType == global::Core.CoreOS.System.OSType.Windows || Platform.OSType == global::Core.CoreOS.System.OSType.MacOS)))
            {
                bqu.GotoFail();
                return;
            }

            // Task to get a list of downloads URL's
            try
            {
                // urls is kept in step with tasks so that results[i] and urls[i] describe the same
                // source.
                var urls = new List<string>();
                var tasks = new List<Task<string>>();
                tasks.Add(f(fd.aru.eH()));
                urls.Add(SolbeTec.Core.Utils.MacroExpansion.Expand(fd.aru.eH()));

                tasks.Add(f(fd.aru.DM()));
                urls.Add(SolbeTec.Core.Utils.MacroExpansion.Expand(fd.aru.DM()));

                // The third source is queried only when bqn holds a non-empty value.
                if (!string.IsNullOrEmpty(bqn))
                {
                    tasks.Add(f(bqn));
                    urls.Add(SolbeTec.Core.Utils.MacroExpansion.Expand(bqn));
                }

                // WhenAll returns results in the order the tasks were added; if a task faulted,
                // the await rethrows its exception, so a WebException goes to the outer catch.
                var results = await Task.WhenAll(tasks);

                try
                {
                    // Get the existing version
                    Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.EF(), currentVersion.ToString());

                    Version availVersion = null;
                    XmlNode thisNode = null;
                    var isBeta = false;
                    // check if its beta
                    if (A(results[0], currentVersion))
                    {
                        // When A reports a beta from the first result, both macros are replaced,
                        // removing each before adding it again so Add meets no existing key.
                        SolbeTec.IDE.IsBeta = true;
                        SolbeTec.Core.Utils.MacroExpansion.Remove(fd.aru.eh());
                        SolbeTec.Core.Utils.MacroExpansion.Add(fd.aru.eh(), fd.aru.eH());
                        SolbeTec.Core.Utils.MacroExpansion.Remove(fd.aru.eI());
                        SolbeTec.Core.Utils.MacroExpansion.Add(fd.aru.eI(), fd.aru.DG());
                    }

                    // Starts at 1: the first result serves only the beta check above, and each
                    // later one may update availVersion, thisNode and isBeta through ref.
                    for (int i = 1; i < results.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(results[i]))
                        {
                            A(urls[i], results[i], currentVersion, ref availVersion, ref thisNode, ref isBeta);
                        }
                    }

                    if (availVersion != null)
                    {
                        SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.Ef(), availVersion.ToString());
                        if (availVersion > currentVersion)
                        {
                            bps = thisNode;
                            // The XmlNode indexer returns the first child element with that name,
                            // or null, in which case setting InnerText throws and the inner catch
                            // fails the state.
                            bps[fd.aru.cO()].InnerText = isBeta ? fd.aru.cp() : fd.aru.co();
                            SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.ei(), bps.InnerXml);
                            bqu.GotoSuccess();
                        }
                        else
                        {
                            SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.eJ());
                            bqu.GotoFail();
                        }
                    }
                    else
                    {
                        SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.ej());
                        bqu.GotoFail();
                    }
                }
                catch (Exception ex)
                {
                    // Catches any error while reading or comparing versions, but sets neither bpg
                    // nor bpi, unlike the network catch below.
                    SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.cc(), ex.ToString());
                    bqu.GotoFail();
                }
            }
            catch (WebException ex)
            {
                SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Developer, fd.aru.cc(), ex.ToString());
                bqu.GotoFail();
                bpg = fd.aru.cb();
                bpi = new string[] { ex.Message };
            }
        }

        private static async Task<Dictionary<string, object>> PostFormAsync(string value0, string value1, string value2, string value3, string szURL)
        {
            // The four values go into the body exactly as passed; no URL encoding is applied here,
            // unlike in ProcessLogin.
            var szInnerRequest = string.Format(fd.aru.eK(), value0, value1, value2, value3);
            var requestData = Encoding.UTF8.GetBytes(szInnerRequest);
            try
            {
                System.Net.WebRequest webrq = null;
                string sResponse = string.Empty;
                int attempts = 0;
                do
                {
                    webrq = SolbeTec.Core.Utils.HttpUtil.CreateWebRequest(SolbeTec.Core.Utils.MacroExpansion.Expand(szURL));
                    webrq.Credentials = CredentialCache.DefaultCredentials;
                    webrq.ContentLength = requestData.Length;
                    webrq.ContentType = fd.aru.EL();
                    webrq.Method = fd.aru.da();
                    sResponse = string.Empty;
                    using (var dataStream = webrq.GetRequestStream())
                    {
                        dataStream.Write(requestData, 0, requestData.Length);
                    }
                    if (bqa)
                        SolbeTec.Core.Utils.HttpUtil.LogWebRequest(webrq as HttpWebRequest, requestData);
                    var webrp = (HttpWebResponse)await webrq.GetResponseAsync().ConfigureAwait(false);
                    using (var responseStream = webrp.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        sResponse = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                    if (SolbeTec.Core.Utils.HttpUtil.ms_logging)
                    {
                        SolbeTec.Core.Utils.HttpUtil.LogHttpResponse(webrp, sResponse);
                    }
                    ++attempts;
                }
                while (attempts < 2 && SolbeTec.Core.Utils.HttpUtil.IsHTMLResponse(sResponse));
                // After two HTML replies the second is still handed to the JSON parser, and a
                // parse error lands in the catch below.
                var results = SolbeTec.Core.Utils.FileAPI.JsonHelper.DeserializeObject(sResponse);
                return results;
            }
            catch (Exception ex)
            {
                // Every failure, network or parsing, is logged as critical and reported to the
                // caller as a null result.
                SolbeTec.Core.Utils.Log.Write(SolbeTec.Core.Utils.eLog.Critical, fd.aru.Q(), ex);
                return null;
            }
        }

        private static async Task<Dictionary<string, object>> PostGmlRequestAsync(string gmlFileName, string token, string szURL)
        {
            // The static field bra fills the first slot of the body, before the file name and
            // token.
            var szInnerRequest = string.Format(fd.aru.ek(), UserAccountManager.bra, gmlFileName, token);
            var requestData = Encoding.UTF8.GetBytes(szInnerRequest);
            try
            {
                System.Net.WebRequest webrq = null;
                var sResponse = string.Empty;
                int attempts = 0;
                do
                {
                    webrq = SolbeTec.Core.Utils.HttpUtil.CreateWebRequest(SolbeTec.Core.Utils.MacroExpansion.Expand(szURL));
                    webrq.Credentials = CredentialCache.DefaultCredentials;
                    webrq.ContentLength = requestData.Length;
                    webrq.ContentType = fd.aru.EL();
                    webrq.Method = fd.aru.da();
                    sResponse = string.Empty;
                    using (var dataStream = webrq.GetRequestStream())
                    {
                        dataStream.Write(requestData, 0, requestData.Length);
                    }
                    if (bqa)
                        SolbeTec.Core.Utils.HttpUtil.LogWebRequest(webrq as HttpWebRequest, requestData);
                    var webrp = (HttpWebResponse)await webrq.GetResponseAsync().ConfigureAwait(false);
                    using (var responseStream = webrp.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        sResponse = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                    if (SolbeTec.Core.Utils.HttpUtil.ms_logging)
                    {
                        SolbeTec.Core.Utils.HttpUtil.LogHttpResponse(webrp, sResponse);
                    }
                    ++attempts;
                }
                while (attempts < 2 && SolbeTec.Core.Utils.HttpUtil.IsHTMLResponse(sResponse));
                var results = SolbeTec.Core.Utils.FileAPI.JsonHelper.DeserializeObject(sResponse);
                return results;
            }
            catch (Exception ex)
            {
                SolbeTec.Core.Utils.Log.Write(SolbeTec.Core.Utils.eLog.Critical, fd.aru.Q(), ex);
                return null;
            }
        }

        private static async Task<string> GetWithIdAsync(int id, string url)
        {
            // The query joins fixed text, the id and a value read from the user manager's bov
            // table.
            string query = fd.aru.eL() + id.ToString() + fd.aru.O() + SolbeTec.IDE.UserManager.bov[fd.aru.Bh()];
            // Joining two items with '?' gives url + "?" + query, for example "u" and "q" become
            // "u?q".
            string fullUrl = string.Join('?', new string[] { url, query });
            try
            {
                System.Net.WebRequest val = null;
                var sResponse = string.Empty;
                int attempts = 0;
                do
                {
                    // No body is sent, so ContentLength is not set and GetRequestStream is not
                    // used, and null is logged as the request data.
                    val = SolbeTec.Core.Utils.HttpUtil.CreateWebRequest(SolbeTec.Core.Utils.MacroExpansion.Expand(fullUrl));
                    val.Credentials = CredentialCache.DefaultCredentials;
                    val.ContentType = fd.aru.el();
                    val.Method = fd.aru.ec();
                    val.Headers.Add(fd.aru.eM(), fd.aru.em());
                    sResponse = string.Empty;
                    if (bqa)
                        SolbeTec.Core.Utils.HttpUtil.LogWebRequest(val as HttpWebRequest, null);
                    var rp = (HttpWebResponse)await val.GetResponseAsync().ConfigureAwait(false);
                    using (var responseStream = rp.GetResponseStream())
                    using (var reader = new StreamReader(responseStream))
                    {
                        sResponse = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                    if (SolbeTec.Core.Utils.HttpUtil.ms_logging)
                    {
                        SolbeTec.Core.Utils.HttpUtil.LogHttpResponse(rp, sResponse);
                    }
                    ++attempts;
                }
                while (attempts < 2 && SolbeTec.Core.Utils.HttpUtil.IsHTMLResponse(sResponse));
                // Returns the raw text with no parsing, null on any exception, and may still be
                // HTML after both attempts.
                return sResponse;
            }
            catch (Exception ex)
            {
                SolbeTec.Core.Utils.Log.Write(SolbeTec.Core.Utils.eLog.Critical, fd.aru.Q(), ex);
                return null;
            }
        }
    }
}
