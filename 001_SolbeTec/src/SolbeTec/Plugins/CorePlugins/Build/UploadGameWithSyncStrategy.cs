/*
 * Uploads a zip file as a new game bundle with a multipart POST authorized by a bearer token, and
 * reports progress through the package program's output. Upload reads the whole file and wraps it
 * through ContentFactory, passing a callback that switches ContentStreamReadingStatus to
 * Interrupted. It then polls the send task about once per second until the task completes, the
 * stream is interrupted, the IDE exits or the project closes, cancellation is requested, or the
 * time budget runs out. On success, the bundle data from the response sets the edit URL and is
 * handed to the synchronizer after layout; on failure, the status code and body go to the request
 * handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using MonoDevelop.Core.Assemblies;
using Newtonsoft.Json;
using SolbeTec.CompilerWrapper;
using SolbeTec.Core;
using SolbeTec.Core.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.CorePlugins;
using SolbeTec.CorePlugins.Build;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Properties;
using SolbeTec.Resources;
using SolbeTec.Resources.Builders;
using static SolbeTec.Core.FileAPI.BuildSettings;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    /// <summary>
    /// Platfrom service upload method.
    /// Uploads files according to its logic.
    /// </summary>
    public sealed class UploadGameWithSyncStrategy : IUploadGameStrategy
    {
        private readonly string serverURL;
        private readonly string filename;
        private readonly IOperaPackageProgram packageProgram;

        /// <summary>
        /// Set to Ok at the start of each Upload, and to Interrupted by the content callback or by
        /// any exception caught during the send; the wait loop reads it to stop early.
        /// </summary>
        public ContentStreamReadingStatus ContentStreamReadingStatus { get; private set; }

        /// <summary>
        /// Must be assigned before Upload runs, because Upload calls CreateContent on it directly.
        /// </summary>
        public IContentFactory ContentFactory { get; set; }

        /// <summary>
        /// Handler for possible https error.
        /// 469 - project guid is already taken. shows message.
        /// </summary>
        private readonly IRequestHandlerStrategy requestHandler = new ProjectGuidTakenRequestHandler();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serverURL">Base address of the server, ending with a slash.</param>
        /// <param name="filename">The path to the zip file to upload for a new version.</param>
        /// <param name="packageProgram">Output object.</param>
        public UploadGameWithSyncStrategy(string serverURL, string filename, IOperaPackageProgram packageProgram)
        {
            this.serverURL = serverURL;
            this.filename = filename;
            this.packageProgram = packageProgram;
        }

        /// <summary>
        /// Returns true only when the server answers with a success status code; interruption,
        /// cancellation, timeout, a failure status, or an exception before the status is read all
        /// give false.
        /// </summary>
        public bool Upload()
        {
            var statusOutcome = false;

            // Reset so that an interruption from an earlier call does not end this one
            // immediately.
            ContentStreamReadingStatus = ContentStreamReadingStatus.Ok;
            var client = new HttpClient();
            // The client's own timeout is turned off; the wait loop below enforces the limit
            // instead.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {OperaAuthorization.m_OAUTH2_access_token}");
            var content = new MultipartFormDataContent ();

            // The whole file is loaded into memory and handed to the factory both as a stream and
            // as raw bytes.
            var data = File.ReadAllBytes(filename);
            using (var ms = new MemoryStream(data))
            {
                // When invoked, the callback marks the status Interrupted, which the wait loop
                // checks on every pass.
                var streamContent = ContentFactory.CreateContent(ms, data, OnContentReadingInterrupted);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                content.Add(streamContent, "file", Path.GetFileName(filename));
                packageProgram.Output("tormevia_out_uploading");

                var versionToUpload = VersionToUpload();
                var portalGuid = Common.GetPlatformOptions<GMTormeViaOptions>().option_tormevia_guid;
                var projectGuid = Common.GetPlatformOptions<GMMainOptions>().option_gameguid;

                var requestPath =
                    $"{serverURL}gms/v3/games/{portalGuid}/bundles?projectId={projectGuid}&version={versionToUpload}";

                // Note the request would timeout at 100 seconds for HttpClients and less for WebClients
                // so instead we send it async and use the Wait function 
                // incase the function takes longer to complete.
                var postTask = client.PostAsync(requestPath, content);
                
                Log.WriteLine(eLog.Developer, "GXC_Upload: Start Wait Loop");

                // This for setting the timeout and to cancel uploading as well.
                var waitTimeOut = 10000000; //10000000ms == 10000s == 166.6666667m == 2.7777778hours

                // Exceptions from Wait, Result or response parsing are caught below and mark the
                // stream Interrupted.
                try
                {
                    // On Upload Start, Wait just works on only the content stream(no data) first.
                    // The function continues after the content stream is ready.
                    while (ContentStreamReadingStatus != ContentStreamReadingStatus.Interrupted && !postTask.Wait(1000))
                    {
                        // Each pass spends up to one second in Wait plus this sleep, while the
                        // budget drops by 1000, so a budget of 10000000 allows at most 10000
                        // passes.
                        Thread.Sleep(1);
                        // Checked again after the sleep so that an interruption during the wait
                        // exits before the cancel checks run.
                        if (ContentStreamReadingStatus == ContentStreamReadingStatus.Interrupted)
                        {
                            break;
                        }
                        // The cancel token is optional; a null token only disables that check.
                        if (IDE.Exiting || IDE.ProjectClosing || (packageProgram.CancelToken != null && packageProgram.CancelToken.IsCancellationRequested))
                        {
                            Log.WriteLine(eLog.Developer, "GXC Upload Exiting");
                            packageProgram.Output("tormevia_out_upload_exiting");
                            // After the break, the checks below give false whether the cancelled
                            // task is still pending or has ended as cancelled.
                            client.CancelPendingRequests();
                            break;
                        }
                        waitTimeOut -= 1000;
                        if (waitTimeOut <= 0)
                        {
                            Log.WriteLine(eLog.Developer, "GXC Upload Timeout");
                            packageProgram.Output("tormevia_out_upload_timeout");
                            client.CancelPendingRequests();
                            break;
                        }
                    }
                    Log.WriteLine(eLog.Developer, "GXC_Upload: End Wait Loop");
                    HttpResponseMessage response = null;
                    
                    // An interruption takes precedence over a completed task, so any response is
                    // ignored.
                    if (ContentStreamReadingStatus == ContentStreamReadingStatus.Interrupted)
                    {
                        return false;
                    }
                    // Reached after a cancel or timeout break; cancelling again covers a send that
                    // is still in flight.
                    if (!postTask.IsCompleted)
                    {
                        client.CancelPendingRequests();
                        return false;
                    }
                    
                    // The task is complete here, so Result returns at once; a faulted or cancelled
                    // task throws into the catch.
                    response = postTask.Result;
                    statusOutcome = response.IsSuccessStatusCode;
                    
                    if (statusOutcome)
                    {
                        var responseBody = response.Content.ReadAsStringAsync().Result;

                        packageProgram.Output("tormevia_out_upload_success");
                        Log.WriteLine(eLog.Developer, "GXC_Upload: responsebody={0}", responseBody);

                        if (!string.IsNullOrEmpty(responseBody))
                        {
                            // A missing field, or a data value that is not a dictionary, throws
                            // into the catch after statusOutcome is already true.
                            var responseData = JsonHelper.DeserializeObject(responseBody);
                            
                                
                            if(responseData.ContainsKey("data"))
                            {
                                var gameBundle = responseData["data"] as Dictionary<string, object>;
                                var name = gameBundle["name"].ToString();
                                var id = gameBundle["id"].ToString();
                                var internalShareUrl = gameBundle["internalShareUrl"].ToString();
                                var editUrl = gameBundle["editUrl"].ToString();
                                var lang = gameBundle["lang"].ToString();
                                var publicShareUrl = gameBundle["publicShareUrl"].ToString();

                                // Exposes the returned edit URL through the package program.
                                packageProgram.EditUrl = editUrl; 

                                // Scheduled as a single call after layout instead of running here,
                                // and passes the whole bundle dictionary.
                                WindowManager.ScheduleSingleCallOnPostLayout(()=>TormeViaSynchronizer.Instance.UpdateOptions(gameBundle));
                                                                
                            }
                            
                            
                        }
                    }
                    else
                    {
                        packageProgram.Output("tormevia_out_upload_failed");
                        // {0:D} prints the numeric code and {0:F} the enum name, for example 404 -
                        // NotFound.
                        packageProgram.Output("Status code from server : {0:D} - {0:F}",response.StatusCode);
                        string responseBody = response.Content.ReadAsStringAsync().Result;
                        Log.WriteLine(eLog.Developer, "FAILED UPLOAD : response from Game Upload - {0}", responseBody);
                        // Gets both the status and the body so it can show a message for codes it
                        // recognizes.
                        requestHandler.TryHandle(response.StatusCode, responseBody);
                    }
                    // Logged on both the success and the failure path; an exception earlier in the
                    // try skips it.
                    Log.WriteLine(eLog.Developer, "POST for Game Upload - {0}", response.RequestMessage.ToString());
                }

                catch (Exception e)
                {
                    Log.WriteLine(eLog.Critical, "Exception inside the post async task");
                    Log.WriteLine(eLog.Critical, "Exception: {0}%", e);
                    // statusOutcome keeps whatever it held, so a throw while parsing a success
                    // response still returns true.
                    ContentStreamReadingStatus = ContentStreamReadingStatus.Interrupted;
                }
            }
            return statusOutcome;
        }

        /// <summary>
        /// Reads the next version option fresh on each call; the value goes into the version query
        /// parameter.
        /// </summary>
        private string VersionToUpload()
        {
            return Common.GetPlatformOptions<GMTormeViaOptions>().option_tormevia_next_version.Replace('.', '.');
        }

        /// <summary>
        /// Only sets the flag; the wait loop notices it within about one second, the length of each
        /// Wait.
        /// </summary>
        private void OnContentReadingInterrupted()
        {
            this.ContentStreamReadingStatus = ContentStreamReadingStatus.Interrupted;
        }
    }
}
