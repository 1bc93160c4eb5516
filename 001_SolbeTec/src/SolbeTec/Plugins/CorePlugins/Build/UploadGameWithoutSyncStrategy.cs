/*
 * Uploads a built game package to a web endpoint as a multipart POST and reports the outcome
 * through the package program's output, the log and the returned flag. Upload reads the whole file
 * into memory and wraps it in content from ContentFactory. It then polls the POST once a second
 * until the request completes, the content reports an interruption, the editor or the package
 * program asks to stop, or a countdown runs out. OnContentReadingInterrupted is the callback
 * handed to that content, and it shares the ContentStreamReadingStatus flag with the wait loop. On
 * success the edit URL from the JSON reply is stored on the package program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    public sealed class UploadGameWithoutSyncStrategy : IUploadGameStrategy
    {
        /// <summary>
        /// Reset to Ok at the start of each Upload. It is set to Interrupted by the content
        /// callback or by any exception caught during the wait and response handling.
        /// </summary>
        public ContentStreamReadingStatus ContentStreamReadingStatus { get; private set; }

        /// <summary>
        /// To enable for unit testing only.
        /// </summary>
        public IContentFactory ContentFactory { get; set; }

        private readonly string serverURL;
        /// <summary>
        /// Maps a game name to the identifier used in the upload URL. It is looked up with gameName
        /// outside the try block, so a missing name throws out of Upload.
        /// </summary>
        private readonly Dictionary<string, string> gamesList;
        private readonly string filename;
        private readonly string gameName;
        private readonly IOperaPackageProgram packageProgram;

        public UploadGameWithoutSyncStrategy(string serverURL,
                                             Dictionary<string, string> gamesList,
                                             string filename,
                                             string gameName,
                                             IOperaPackageProgram packageProgram)
        {
            this.serverURL = serverURL;
            this.gamesList = gamesList;
            this.filename = filename;
            this.gameName = gameName;
            this.packageProgram = packageProgram;
        }

        /// <summary>
        /// Returns true if it's successful
        /// </summary>
        public bool Upload()
        {
            bool uploadSucceed = false;
            // Clears any interruption left from an earlier call on the same instance, since the
            // wait loop exits as soon as it sees Interrupted.
            ContentStreamReadingStatus = ContentStreamReadingStatus.Ok;

            var client = new HttpClient();
            // The HTTP-level timeout is switched off, so the only time limits come from the
            // countdown in the wait loop below.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {OperaAuthorization.m_OAUTH2_access_token}");

            MultipartFormDataContent multipartContent = new MultipartFormDataContent();
            var bytes1 = File.ReadAllBytes(filename);
            using (MemoryStream fs = new MemoryStream(bytes1, false))
            {
                // The bytes are handed over both as a stream and as an array, together with the
                // interruption callback that flips ContentStreamReadingStatus.
                var content = ContentFactory.CreateContent(fs, bytes1, OnContentReadingInterrupted);
                content.Headers.ContentType = new MediaTypeHeaderValue(@"application/zip");
                multipartContent.Add(content, "file", Path.GetFileName(filename));

                packageProgram.Output("tormevia_out_uploading");

                // serverURL is joined directly to the path, so it has to end with a separator for
                // the URL to be well formed.
                var uploadTask = client.PostAsync($"{serverURL}gms/games/{gamesList[gameName]}/bundles/upload", multipartContent);

                Log.WriteLine(eLog.Default, "GXC_Upload: Start Wait Loop");

                // Each pass of the loop waits up to one second and subtracts 1000. The limit is
                // therefore about 10,000 passes, roughly 10,000 seconds, which is a little under
                // three hours.
                int timeoutMs = 10000000;
                try
                {
                    // Wait(1000) returns true once the POST has finished, so the loop body runs
                    // only while the request is still pending.
                    while ((ContentStreamReadingStatus != ContentStreamReadingStatus.Interrupted) && (!uploadTask.Wait(1000)))
                    {
                        Thread.Sleep(1);
                        if (ContentStreamReadingStatus == ContentStreamReadingStatus.Interrupted) // double check after delay to prevent freezing at "Uploading game..."
                            break;
                        // Leaving the loop here ends the wait. A post that has not finished by
                        // then is cancelled below instead of having its result read.
                        if (IDE.Exiting || IDE.ProjectClosing ||
                            (packageProgram.CancelToken != null && packageProgram.CancelToken.IsCancellationRequested))
                        {
                            Log.WriteLine(eLog.Default, "GXC Upload Exiting");
                            packageProgram.Output("tormevia_out_upload_exiting");
                            break;
                        }

                        timeoutMs -= 1000;
                        if (timeoutMs <= 0)
                        {
                            Log.WriteLine(eLog.Default, "GXC Upload Timeout");
                            packageProgram.Output("tormevia_out_upload_timeout");
                            break;
                        }
                    }

                    Log.WriteLine(eLog.Default, "GXC_Upload: End Wait Loop");

                    HttpResponseMessage response = null;
                    // An interruption reported by the content wins over completion and timeout,
                    // and the method returns false whatever state the POST is in.
                    if (ContentStreamReadingStatus == ContentStreamReadingStatus.Interrupted)
                    {

                        return false;
                    }

                    // This is reached after an exit, cancellation or countdown break, and the
                    // pending request is cancelled instead of being waited on.
                    if (!uploadTask.IsCompleted)
                    {
                        client.CancelPendingRequests();
                        return false;
                    }

                    // Result can be read safely here because the task is known to be complete,
                    // although a faulted task throws into the catch below.
                    response = uploadTask.Result;
                    uploadSucceed = response.IsSuccessStatusCode;

                    if (uploadSucceed)
                    {
                        string resultContent = response.Content.ReadAsStringAsync().Result;
                        packageProgram.Output("tormevia_out_upload_success");
                        Log.WriteLine(eLog.Default, $"GXC_Upload: responsebody={resultContent}");
                        if (!string.IsNullOrEmpty(resultContent))
                        {
                            // Only the editUrl field of the data object is kept. The other fields
                            // are read but their values are not stored.
                            var entries = JsonHelper.DeserializeObject(resultContent);
                            if(entries.ContainsKey("data"))
                            {
                                var data = entries["data"] as Dictionary<string, object>;
                                data["name"].ToString();
                                data["id"].ToString();
                                data["internalShareUrl"].ToString();
                                string edit_url = data["editUrl"].ToString();
                                data["lang"].ToString();
                                data["publicShareUrl"].ToString();
                                packageProgram.EditUrl = edit_url;
                            }
                        }
                    }
                    else
                    {
                        packageProgram.Output("tormevia_out_upload_failed");
                        // {0:D} prints the numeric status and {0:F} its name, so a 404 reply shows
                        // as "404 - NotFound".
                        packageProgram.Output("Status code from server : {0:D} - {0:F}", response.StatusCode);
                        Log.WriteLine(eLog.Default, "FAILED UPLOAD : response from Game Upload - {0}", response.Content.ReadAsStringAsync().Result);
                    }

                    Log.WriteLine(eLog.Default, "POST for Game Upload - {0}", response.RequestMessage.RequestUri);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.Critical, "Exception inside the post async task");
                    Log.WriteLine(eLog.Critical, "Exception: {0}%", ex);
                    // The method still returns uploadSucceed, so an exception thrown after a
                    // success status has been recorded, for example while parsing the body, still
                    // returns true.
                    ContentStreamReadingStatus = ContentStreamReadingStatus.Interrupted;
                }
            }

            return uploadSucceed;
        }

        private void OnContentReadingInterrupted()
        {
            ContentStreamReadingStatus = ContentStreamReadingStatus.Interrupted;
        }
    }
}
