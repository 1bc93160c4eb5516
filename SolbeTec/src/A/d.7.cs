/*
 * Sends the two account requests to the server and turns each reply into a small integer status
 * for the caller. ValidateLoginAsync posts a form body with the entry assembly version, a fresh
 * request id from bpl and the value of a(). It adds the Steam user and app ids when Steam is
 * online, then hands a successful reply to A for checking. RequestLicenseFileAsync posts the value
 * stored in bov under bow, writes a successful reply to the LicenseFile path and records the
 * request id. Both report problems through bpg and bpi, and both log the raw request and reply
 * only when their logging flags are set.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using static SolbeTec.GUI.WindowManager;
using SolbeTec.User;
using SolbeTec.User.Steam;
using FileError = Core.CoreOS.FileAPI.FileError;

namespace A
{
  internal partial class UserAccountManager
  {
    /// <summary>
    /// Returns 0 when the login is accepted, and also when the server rejects it with one of the
    /// listed 4xx codes. Returns 1 for a success status other than OK or Created, or for server
    /// error code 69. Returns 2 when the request fails without an HTTP reply, and 3 for a device
    /// limit or any other server error; in that case bpg and bpi describe the error.
    /// </summary>
    private async Task<int> ValidateLoginAsync()
    {
      int result = 0;
      string str1 = string.Empty;
      // The same id goes into the body and is passed again to A together with the reply.
      int requestId = this.bpl.Next();
      string str2 = Assembly.GetEntryAssembly().GetName().Version.ToString();
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.AppendFormat(fd.aru.eU(), (object) EvdaRenHttpUtility.UrlEncode(str2), (object) requestId, (object) EvdaRenHttpUtility.UrlEncode(this.a()));
      // The Steam user and app ids are appended only when the Steam interface is both initialised
      // and online; otherwise the body goes out without them.
      if (SteamInterface.IsInitialised && SteamInterface.Online)
      {
        ulong userSteamId = SteamInterface.GetUserSteamID();
        uint appId = SteamInterface.GetAppID();
        stringBuilder.AppendFormat(fd.aru.eu(), (object) userSteamId.ToString(), (object) appId.ToString());
      }
      stringBuilder.Append(fd.aru.er());
      // ContentLength below takes the UTF-8 byte count, which differs from the string length when
      // the body holds non-ASCII characters.
      byte[] bytes = Encoding.UTF8.GetBytes(stringBuilder.ToString());
      WebRequest livePresenceWebRequest = HttpUtil.CreateWebRequest(MacroExpansion.Expand(fd.aru.eV()));
      livePresenceWebRequest.Credentials = CredentialCache.DefaultCredentials;
      livePresenceWebRequest.Method = fd.aru.da();
      livePresenceWebRequest.ContentLength = (long) bytes.Length;
      livePresenceWebRequest.ContentType = fd.aru.dB();
      str1 = string.Empty;
      // The body must be written before the response is requested. Opening and writing the stream
      // happen outside the try, so a failure there reaches the caller as an exception instead of a
      // status.
      using (Stream requestStream = livePresenceWebRequest.GetRequestStream())
        requestStream.Write(bytes, 0, bytes.Length);
      if (UserAccountManager.bqa)
        HttpUtil.LogWebRequest(livePresenceWebRequest as HttpWebRequest, bytes);
      try
      {
        // ConfigureAwait(false) lets the rest of the method continue on any thread, so the fields
        // written below may be set off the caller's thread.
        HttpWebResponse response1 = (HttpWebResponse) await livePresenceWebRequest.GetResponseAsync().ConfigureAwait(false);
        using (Stream responseStream = response1.GetResponseStream())
        {
          using (StreamReader streamReader = new StreamReader(responseStream))
            str1 = await streamReader.ReadToEndAsync().ConfigureAwait(false);
        }
        if (HttpUtil.ms_logging)
          HttpUtil.LogHttpResponse(response1, str1);
        HttpStatusCode statusCode = response1.StatusCode;
        if (statusCode == HttpStatusCode.OK || statusCode == HttpStatusCode.Created)
        {
          result = 0;
          // Only a Fail_MaxDevice verdict from A changes the status; any other verdict keeps 0.
          if (this.A(str1, requestId, this.a()) == eProcessLoginState.Fail_MaxDevice)
            result = 3;
        }
        else
          result = 1;
      }
      catch (WebException ex)
      {
        // 2 stands for a failure with no HTTP reply; when a reply exists, every branch of the
        // switch below overwrites it.
        result = 2;
        this.bpg = fd.aru.cy();
        bool flag = false;
        if (ex.Response is HttpWebResponse)
        {
          UserAccountManager.ServerErrorMessage errorContext = new UserAccountManager.ServerErrorMessage();
          using (Stream responseStream = ex.Response.GetResponseStream())
          {
            using (StreamReader streamReader = new StreamReader(responseStream))
              str1 = await streamReader.ReadToEndAsync().ConfigureAwait(false);
          }
          if (HttpUtil.ms_logging)
            HttpUtil.LogHttpResponse(ex.Response as HttpWebResponse, str1);
          HttpStatusCode statusCode = (ex.Response as HttpWebResponse).StatusCode;
          // A 404 is not in the client-error list below, so it takes the default branch; the flag
          // only picks which log message is written at the end.
          flag = statusCode == HttpStatusCode.NotFound;
          errorContext.error = (ServerErrorResponse) null;
          // An empty body leaves error null, and so does a body that fails to deserialize as
          // ServerErrorResponse (that failure is logged). The default branch then falls back to
          // the raw status code.
          if (!string.IsNullOrEmpty(str1))
          {
            Log.WriteLine(eLog.Developer, fd.aru.ev(), (object) str1);
            try
            {
              errorContext.error = JsonConvert.DeserializeObject<ServerErrorResponse>(str1);
            }
            catch (Exception ex2)
            {
              Log.WriteLine(eLog.Developer, fd.aru.eW(), (object) ex2.ToString());
            }
          }
          switch (statusCode)
          {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.PaymentRequired:
            case HttpStatusCode.Forbidden:
            case HttpStatusCode.MethodNotAllowed:
            case HttpStatusCode.NotAcceptable:
            case HttpStatusCode.ProxyAuthenticationRequired:
            case HttpStatusCode.RequestTimeout:
            case HttpStatusCode.Conflict:
            case HttpStatusCode.Gone:
            case HttpStatusCode.LengthRequired:
            case HttpStatusCode.PreconditionFailed:
            case HttpStatusCode.RequestEntityTooLarge:
            case HttpStatusCode.RequestUriTooLong:
            case HttpStatusCode.UnsupportedMediaType:
            case HttpStatusCode.RequestedRangeNotSatisfiable:
            case HttpStatusCode.ExpectationFailed:
            case HttpStatusCode.MisdirectedRequest:
            case HttpStatusCode.UnprocessableEntity:
            case HttpStatusCode.Locked:
            case HttpStatusCode.FailedDependency:
            case HttpStatusCode.UpgradeRequired:
            case HttpStatusCode.PreconditionRequired:
            case HttpStatusCode.TooManyRequests:
            case HttpStatusCode.RequestHeaderFieldsTooLarge:
            case HttpStatusCode.UnavailableForLegalReasons:
              // For these client errors the method calls K and reports 0, so the caller sees the
              // same status as for an accepted login.
              Log.WriteLine(eLog.Developer, fd.aru.ew(), (object) (ex.Response as HttpWebResponse).StatusCode);
              this.K();
              result = 0;
              break;
            default:
              if (errorContext.error != null)
              {
                switch (errorContext.error.code)
                {
                  // Code 29 sets bqh and gives bpi one string in which the expanded link appears
                  // twice.
                  case 29:
                    this.bqh = true;
                    this.bpg = fd.aru.cu();
                    string link = MacroExpansion.Expand(fd.aru.cV());
                    this.bpi = new string[1]
                    {
                      string.Format(fd.aru.cv() + link + fd.aru.cW() + link + fd.aru.cw())
                    };
                    Log.WriteLine(eLog.Developer, fd.aru.cX(), (object) errorContext.error.status, (object) errorContext.error.code);
                    result = 3;
                    break;
                  case 69:
                    result = 1;
                    break;
                  default:
                    // The error code is formatted into a string that is tried with
                    // Language.HasString. If no such string exists, the generic bpg is used
                    // instead, with the numeric code and the server's message as its two
                    // arguments.
                    string userMessage = string.Format(fd.aru.cZ(), (object) errorContext.error.code);
                    if (!Language.HasString(userMessage))
                    {
                      this.bpg = fd.aru.cz();
                      this.bpi = new string[2]
                      {
                        errorContext.error.code.ToString(),
                        errorContext.error.message
                      };
                    }
                    else
                      this.bpg = userMessage;
                    result = 3;
                    break;
                }
              }
              else
              {
                // With no parsed error body, the two arguments are the numeric status and its enum
                // name, for example 503 and ServiceUnavailable.
                this.bpg = fd.aru.cz();
                this.bpi = new string[2]
                {
                  ((int) statusCode).ToString(),
                  statusCode.ToString()
                };
                result = 3;
              }
              break;
          }
          if (flag)
            Log.WriteLine(eLog.Default, fd.aru.eX(), (object) ex.ToString());
          else
            Log.WriteLine(eLog.Default, fd.aru.ex(), (object) ex.ToString());
          // Forbidden is also in the client-error list, so in this case the result has already
          // been set to 0. Show is queued to run once through OnPostInput.DoOnce rather than being
          // called here.
          if (statusCode == HttpStatusCode.Forbidden && errorContext.error != null && errorContext.error.code == 99)
            OnPostInput.DoOnce(new PostInputEvent(errorContext.Show));
        }
      }
      return result;
    }

    /// <summary>
    /// Returns 0 when the license text was received and written, and 2 when the server answers
    /// Forbidden without throwing. Every other outcome returns 1, including any WebException and
    /// any failure to write the file.
    /// </summary>
    private async Task<int> RequestLicenseFileAsync()
    {
      int result = 0;
      string empty = string.Empty;
      int requestId = this.bpl.Next();
      // A missing bow key sends an empty value rather than failing.
      string str1 = this.bov.ContainsKey(this.bow) ? this.bov[this.bow] : string.Empty;
      string str2 = Assembly.GetEntryAssembly().GetName().Version.ToString();
      string str3 = string.Format(fd.aru.eY(), (object) str1, (object) requestId, (object) EvdaRenHttpUtility.UrlEncode(this.a()));
      byte[] bytes = Encoding.UTF8.GetBytes(str3);
      WebRequest webRequest = HttpUtil.CreateWebRequest(MacroExpansion.Expand(fd.aru.ey()));
      webRequest.Credentials = CredentialCache.DefaultCredentials;
      webRequest.Method = fd.aru.da();
      webRequest.ContentLength = (long) bytes.Length;
      webRequest.ContentType = fd.aru.dB();
      empty = string.Empty;
      using (Stream requestStream = webRequest.GetRequestStream())
        requestStream.Write(bytes, 0, bytes.Length);
      if (UserAccountManager.bqa)
        HttpUtil.LogWebRequest(webRequest as HttpWebRequest, bytes);
      try
      {
        HttpWebResponse response = (HttpWebResponse) await webRequest.GetResponseAsync().ConfigureAwait(false);
        using (Stream responseStream = response.GetResponseStream())
        {
          using (StreamReader streamReader = new StreamReader(responseStream))
            empty = await streamReader.ReadToEndAsync().ConfigureAwait(false);
        }
        if (HttpUtil.ms_logging)
          HttpUtil.LogHttpResponse(response, empty);
        HttpStatusCode statusCode = response.StatusCode;
        switch (statusCode)
        {
          case HttpStatusCode.OK:
          case HttpStatusCode.Created:
            result = 0;
            eFileMode mode = eFileMode.Create;
            // The reply body becomes the license file text, written in Create mode; a null task
            // means the write could not be started.
            IFileRequest task = FileSystem.WriteText(this.A().LicenseFile, empty, mode);
            if (task != null)
            {
              // wait blocks this thread until the write finishes, so Result is read only once the
              // write has completed.
              task.wait();
              if (task.Result == FileError.OK)
              {
                // Only a successful write records the request id, both in bpm and as text in bov,
                // before g is called.
                this.bpm = requestId;
                this.bov[fd.aru.bE()] = requestId.ToString();
                this.g();
              }
              else
              {
                this.bpg = fd.aru.bF();
                // The three arguments are the file path, the error's name and its number.
                this.bpi = new string[3]
                {
                  this.A().LicenseFile,
                  task.Result.ToString(),
                  ((int) task.Result).ToString()
                };
                Log.WriteLine(eLog.Developer, fd.aru.eZ(), (object) this.A().LicenseFile, (object) task.Result, (object) (int) task.Result);
                result = 1;
              }
            }
            else
            {
              this.bpg = fd.aru.bg();
              this.bpi = new string[1]
              {
                this.A().LicenseFile
              };
              Log.WriteLine(eLog.Developer, fd.aru.ez(), (object) this.A().LicenseFile);
              result = 1;
            }
            break;
          case HttpStatusCode.Forbidden:
            result = 2;
            break;
          default:
            result = 1;
            break;
        }
      }
      catch (WebException ex)
      {
        bool flag = false;
        if (ex.Response is HttpWebResponse)
        {
          using (Stream responseStream = ex.Response.GetResponseStream())
          {
            using (StreamReader streamReader = new StreamReader(responseStream))
              empty = await streamReader.ReadToEndAsync().ConfigureAwait(false);
          }
          if (HttpUtil.ms_logging)
            HttpUtil.LogHttpResponse(ex.Response as HttpWebResponse, empty);
          // A 404 is logged with a short message and no exception text; other failures log the
          // full exception.
          flag = (ex.Response as HttpWebResponse).StatusCode == HttpStatusCode.NotFound;
        }
        if (flag)
          Log.WriteLine(eLog.Default, fd.aru.FA());
        else
          Log.WriteLine(eLog.Default, fd.aru.Fa(), (object) ex.ToString());
        // Every WebException reports 1, whatever the status or reply body.
        result = 1;
      }
      return result;
    }
  }
}
