/*
 * Uploads a packaged zip file to a server as a multipart POST and blocks the calling thread until
 * the request completes, is cancelled or runs out of time. Upload chooses the game or mod option
 * set from the platform options and builds the URL from it. It then polls the pending task once a
 * second. While polling it watches a flag that the content's interrupt callback sets, whether the
 * IDE is exiting or closing the project, and the package program's cancel token. On success it
 * reads the JSON reply, hands the edit URL to the package program and schedules a local options
 * update. On failure it reports the status and error code and passes them to requestHandler.
 * ContentFactory must be set before Upload is called.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Resources;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Build;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Game Upload Strategy where the operation is started first, then to a amount of time is slept, then wait on the handle.
    /// This implementation allows the ide to consequently fire a progress bar cancellation request when it determines it must.
    /// </summary>
    sealed class UploadGameStrategy : IUploadGameStrategy
    {
        /// <summary>
        /// serverURL is put directly in front of "gms/..." with no separator added, so it must
        /// already end with '/'.
        /// </summary>
        public UploadGameStrategy(string serverURL, string filename, IOperaPackageProgram packageProgram)
        {
            this.serverURL = serverURL;
            this.filename = filename;
            this.packageProgram = packageProgram;
        }

        /// <summary>
        /// Upload resets this to Ok at the start of each call. OnContentReadingInterrupted and the
        /// catch block set it to Interrupted, and the wait loop reads it.
        /// </summary>
        public ContentStreamReadingStatus ContentStreamReadingStatus { get; private set; }
        /// <summary>
        /// Upload dereferences this without a null check, so it must be assigned before Upload is
        /// called.
        /// </summary>
        public IContentFactory ContentFactory { get; set; }

        /// <summary>
        /// Returns true only when the server answers with a success status. Interruption,
        /// cancellation, timeout and non-success statuses all return false.
        /// </summary>
        public bool Upload(Preferences.TormeViaPackageChoice _packageType)
        {
            bool succeeded = false;

            // Only the game choice takes the game path; every other choice, wallpaper included, is
            // uploaded as a mod.
            bool bIsGame = _packageType == Preferences.TormeViaPackageChoice.TormeViaPackage_Game;
            GMTormeViaOptionsAdapter gmTormeViaAdapter = Common.GetPlatformOptions<GMTormeViaOptions>().adapter<GMTormeViaOptionsAdapter>();
            IGXOptionAccessor gxOptionAccessor = bIsGame
                ? gmTormeViaAdapter.GameOptions
                : gmTormeViaAdapter.ModOptions;
            TormeViaSettingsMediator tormeViaMediatorType = bIsGame ? TormeViaSettingsMediator.Game : TormeViaSettingsMediator.Mod;

            // The reset is needed because an Interrupted value left from an earlier run would end
            // the wait loop at once and make the call return false.
            ContentStreamReadingStatus = ContentStreamReadingStatus.Ok;

            System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient();
            // The client has no timeout of its own, so the request can only end early through the
            // wait loop's own budget and CancelPendingRequests.
            httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            httpClient.DefaultRequestHeaders.Add("Authorization", string.Format("Bearer {0}", OperaAuthorization.OAUTH2_access_token));

            MultipartFormDataContent form = new MultipartFormDataContent();

            // The whole file is read into memory. The factory receives both the bytes and a stream
            // over the same bytes.
            byte[] dataArray = FileIO.ReadDataFile(filename);
            using (MemoryStream fileStream = new MemoryStream(dataArray))
            {
                // The callback lets the content raise the Interrupted flag while it is being read;
                // the wait loop polls that flag.
                HttpContent content = ContentFactory.CreateContent(fileStream, dataArray, OnContentReadingInterrupted);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                form.Add(content, "file", Path.GetFileName(filename));
                packageProgram.Output("tormevia_out_uploading");

                string version = VersionToUpload(gxOptionAccessor);
                string guid = gxOptionAccessor.guid;
                string guidIDE = Common.GetPlatformOptions<GMMainOptions>().option_gameguid;

                string _url;
                if (bIsGame)
                {
                    // The game URL has the guid in the path and the project id and version in the
                    // query, e.g. "{server}gms/v3/games/{guid}/bundles?projectId=...&version=...".
                    _url = string.Format("{0}gms/v3/games/{1}/bundles?projectId={2}&version={3}", serverURL, guid, guidIDE, version);
                }
                else
                {
                    // Any non-game choice other than wallpaper is sent with type "game-strip".
                    string contenttype =  _packageType == Preferences.TormeViaPackageChoice.TormeViaPackage_Wallpaper
                        ? "live-wallpaper"
                        : "game-strip";
                    _url = string.Format("{0}gms/mods/{1}/bundles?type={2}&version={3}", serverURL, guid, contenttype, version);
                }

                // The request is started without being awaited, so it runs while this thread polls
                // it below.
                System.Threading.Tasks.Task<HttpResponseMessage> _t = httpClient.PostAsync(_url, form);

                Log.WriteLine(eLog.Critical, "GXC_Upload: Start Wait Loop");
                int timeout = 10000000; // give the operation 10000 seconds (~166 minutes) before logging a time out.

                try
                {
                    // Wait(1000) returns true as soon as the task has finished, which ends the
                    // loop. Otherwise each pass waits up to one second.
                    while (ContentStreamReadingStatus != ContentStreamReadingStatus.Interrupted
                        && !_t.Wait(1000/*ms*/))
                    {
                        System.Threading.Thread.Sleep(1); // Randomly we found the await wanted to execute so give it a chance 
                        if(ContentStreamReadingStatus == ContentStreamReadingStatus.Interrupted)
                        {
                            break;
                        }

                        // CancelToken is optional. When it is null, only IDE exit and project
                        // close can end the loop.
                        if (IDE.Exiting || IDE.ProjectClosing || (packageProgram.CancelToken != null && packageProgram.CancelToken.IsCancellationRequested))
                        {
                            Log.WriteLine(eLog.Critical, "GXC Upload Exiting");
                            packageProgram.Output("tormevia_out_upload_exiting");
                            // After this break the task is usually not finished yet, so the
                            // IsCompleted check below returns false.
                            httpClient.CancelPendingRequests();
                            break;
                        }

                        // The budget drops by 1000 on each pass whatever the real elapsed time, so
                        // the limit is a count of 10,000 unfinished waits.
                        timeout -= 1000;
                        if (timeout <= 0)
                        {
                            //TimedOut
                            Log.WriteLine(eLog.Critical, "GXC Upload Timeout");
                            packageProgram.Output("tormevia_out_upload_timeout");
                            httpClient.CancelPendingRequests();
                            break;
                        }
                    }

                    Log.WriteLine(eLog.Critical, "GXC_Upload: End Wait Loop");

                    HttpResponseMessage response = null;
                    // Interruption is checked first, so even a finished request is discarded once
                    // reading was interrupted.
                    if (ContentStreamReadingStatus == ContentStreamReadingStatus.Interrupted)
                    {
                        return false;
                    }
                    // This is reached after an exit, cancel or timeout break. The result is never
                    // read and Upload returns false.
                    if (!_t.IsCompleted)
                    {
                        httpClient.CancelPendingRequests();
                        return false;
                    }
                    // If the task faulted or was cancelled, Result throws an AggregateException,
                    // which the catch below handles.
                    response = _t.Result;

                    succeeded = response.IsSuccessStatusCode;
                    if (succeeded)
                    {
                        string responsebody = response.Content.ReadAsStringAsync().Result;
                        packageProgram.Output("tormevia_out_upload_success");
                        Log.WriteLine(eLog.Critical, "GXC_Upload: responsebody={0}", responsebody);

                        if (!string.IsNullOrEmpty(responsebody))
                        {
                            // Because succeeded is already true here, an exception thrown while
                            // parsing the reply is caught below. Upload still returns true in that
                            // case, with the status left as Interrupted.
                            Dictionary<string, object> response_json = JsonHelper.DeserializeObject(responsebody);
                            if (response_json.ContainsKey("data"))
                            {
                                // If "data" is not a JSON object, game becomes null and the
                                // indexers below throw into the catch block.
                                Dictionary<string, object> game = response_json["data"] as Dictionary<string, object>;

                                string name; string projId; string lang; string title; string modid;
                                // Game replies must contain name, id and lang, and mod replies
                                // must contain title and modId. Both must contain the three URL
                                // keys read after this, or the indexer throws.
                                if (bIsGame)
                                {
                                    name = game["name"].ToString();
                                    projId = game["id"].ToString();
                                    lang = game["lang"].ToString();
                                }
                                else
                                {
                                    title = game["title"].ToString();
                                    modid = game["modId"].ToString();
                                }
                                string shareUrl = game["internalShareUrl"].ToString();
                                string editUrl = game["editUrl"].ToString();
                                string publicShareUrl = game["publicShareUrl"].ToString();

                                // editUrl is the one value from the reply that is handed back to
                                // the package program.
                                packageProgram.EditUrl = editUrl;

                                // The options update runs in a later post-layout pass, not on this
                                // thread. It captures the parsed "data" dictionary.
                                IDE.WindowManager.ScheduleSingleCallOnPostLayout(() =>
                                {
                                    // update the local options to match this game
                                    tormeViaMediatorType.UpdateOptions(game);
                                });
                            }
                        }
                    }
                    else
                    {
                        packageProgram.Output("tormevia_out_upload_failed");

                        string contentString = response.Content.ReadAsStringAsync().Result;
                        string errorCode = GXErrorHelper.ExtractErrorCode(contentString);
                        // The error code is quoted only when one was extracted. Otherwise nothing
                        // follows the status text.
                        string s = String.IsNullOrEmpty(errorCode) ? String.Empty : string.Format("'{0}'", errorCode);
                        // {0:D} prints the status number and {0:F} its enum name, e.g. "404 -
                        // NotFound 'code'".
                        packageProgram.Output("Status code from server : {0:D} - {0:F} {1}", response.StatusCode, s);

                        Log.WriteLine(eLog.Critical, "FAILED UPLOAD : response from Game Upload - {0}", contentString);

                        // Handle a problem we can correct for the user.
                        requestHandler.TryHandle(response.StatusCode, contentString);
                    }
                    // This line runs after both the success and the failure branch.
                    Log.WriteLine(eLog.Critical, "POST for Game Upload - {0}", response.RequestMessage.ToString());
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.Critical, "Exception inside the post async task");
                    Log.WriteLine(eLog.Critical, "Exception: {0}%", ex);
                    // Any exception, including a faulted task or a missing JSON key, is reported
                    // as Interrupted, and Upload then returns the current value of succeeded.
                    ContentStreamReadingStatus = ContentStreamReadingStatus.Interrupted;
                }
            }

            return succeeded;
        }

        /// <summary>
        /// Turns the accessor's next_version into the string used for the version query parameter.
        /// It is not URL-escaped.
        /// </summary>
        private string VersionToUpload(IGXOptionAccessor _gxOptionsAccess)
        {
            // starting from the options in GMTormeViaOptions
            // convert the version number into the right output format
            return _gxOptionsAccess.next_version.ToString().Replace('.', '.');
        }

        /// <summary>
        /// Passed to the content factory as its interrupt callback. It only sets the flag, and the
        /// wait loop acts on it.
        /// </summary>
        private void OnContentReadingInterrupted()
        {
            ContentStreamReadingStatus = ContentStreamReadingStatus.Interrupted;
        }

        /// <summary>
        /// Receives the status code and body of each failed upload.
        /// </summary>
        private readonly IRequestHandlerStrategy requestHandler = new ProjectGuidTakenRequestHandler();

        private readonly string serverURL;
        private readonly string filename;
        private readonly IOperaPackageProgram packageProgram;
    }
}
