/*
 * Checks the GitHub REST API for plugin releases. AddUpgradeableBundle registers a bundle with its
 * repository API URL read from JSON, and the later calls find that entry again by bundle.
 * GetLatestRelease sends a conditional GET with the cached ETag: an unchanged repository answers
 * 304 and the release is rebuilt from the cache, while a 200 refreshes the cache entry.
 * ListReleases reads every release without caching, and DownloadRelease saves a zipball under a
 * file name not yet taken. One shared instance holds the HttpClient and the cache loaded when it
 * is built.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace CorePlugins.PluginUpgrading
{
    /// <summary>
    /// Querying the github API for new plugin releases. The API doesn't seem too stable for scraping by version,
    /// so currently all this does is check if the repo has been updated since the last query.
    /// </summary>
    internal sealed class GithubReleaseEndpointSingleton : PluginReleaseEndpoint
    {
        // Singleton

        private static readonly GithubReleaseEndpointSingleton instance;

        /// <summary>
        /// Runs once, before Instance is first read, so the client and cache are built a single
        /// time.
        /// </summary>
        static GithubReleaseEndpointSingleton()
        {
            instance = new GithubReleaseEndpointSingleton();
        }

        // Dummy class to separate the API response
        public class GithubEndpointMetadata : EndpointData
        {
            /// <summary>
            /// Read from the github_url key. The release paths are appended to this URL directly,
            /// so it must be the repository's API base with no trailing slash.
            /// </summary>
            [JsonPropertyName("github_url")]
            public string URL { get; set; }

            public GithubEndpointMetadata() : base() { }
        }

        public override uint Priority { get; set; } = 10;

        private GithubReleaseEndpointSingleton()
        {
            // One client serves every request, and its default headers go with each one. The
            // Accept header asks for GitHub's JSON media type, and the GitHub API rejects requests
            // that have no User-Agent.
            ClientHandler = new HttpClientHandler();
            Client = new HttpClient(ClientHandler);
            Client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/vnd.github+json");
            Client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "GameMaker ZenlaRel");

            // Full path under the upgrade cache directory, so the cache file does not depend on
            // the working directory.
            CacheLocation = Path.GetFullPath(Path.Combine(
                PluginUpgradeManager.PluginUpgradeCacheDirectory,
                "GithubReleasePluginCache.json"));
            try
            {
                // If the cache cannot be built, Cache stays null. Every later use is
                // null-conditional, so lookups still work, just with no ETag sent and nothing
                // stored.
                Cache = new PluginUpgradeCache(CacheLocation);
            }
            catch (Exception)
            {
                Log.WriteLine(ILog.eLog.PluginDev, $"Error creating GithubReleaseEndpoint");
                Cache = null;
            }
        }

        internal static GithubReleaseEndpointSingleton Instance
        {
            get => instance;
        }

        public override string Name => "github";

        // Client connection things

        private HttpClientHandler ClientHandler { get; }
        private HttpClient Client { get;  }

        public override string CacheLocation { get; init; }

        private PluginUpgradeCache Cache { get; set; }

        // Adding to upgradeable bundles

        internal override bool AddUpgradeableBundle(GMPluginBundle bundle, JsonObject jObject)
        {
            if (bundle == null)            { throw new ArgumentNullException(nameof(bundle));  }
            if (jObject == null)          { throw new ArgumentNullException(nameof(jObject));   }

            // The JsonObject is turned back into text to deserialize it with the shared options. A
            // null result throws.
            var endpointData = JsonSerializer.Deserialize<GithubEndpointMetadata>(jObject.ToString(), CorePlugins.DefaultSerialiserOptions);
            if (endpointData == null) { throw new ArgumentException("Given argument could not be deserialized", nameof(jObject)); }
            endpointData.PluginBundle = bundle;
            
            // Entries are matched by bundle name here, while the API getters match by bundle
            // equality.
            var existingSearch = this.UpgradeableBundles.FindAll((data) => data.PluginBundle.Name == bundle.Name);
                
            // FindAll returns an empty list, not null, when nothing matches, so the new entry is
            // simply added.
            if (existingSearch == null || existingSearch.Count() == 0)
            {
                this.UpgradeableBundles.Add(endpointData);
                return true;
            }

            // Handle rare accidental duplicate entries. Don't let people install the same plugin with multiple
            // different bundles, its messy.
            // The newer of the bundles wins.
            if (existingSearch.Count() > 1)
            {
                // Example: entries at 1.0 and 1.2 with a new one at 1.1 leave only the 1.2 entry,
                // and the call returns false.
                var unionSearch = existingSearch.Union(new List<GithubEndpointMetadata>() { endpointData });
                var newest = unionSearch.MaxBy(data => data.PluginBundle.Version);
                this.UpgradeableBundles.RemoveAll(data => data.PluginBundle.Name == bundle.Name);
                this.UpgradeableBundles.Add(newest);

                // True only when the bundle just given is the one kept.
                return newest.PluginBundle == bundle;
            }

            // The case where the existing plugin upgrade is in the list

            EndpointData existing = existingSearch.First();
            // With exactly one earlier entry, an equal or higher version wins. For example, an
            // existing 2.0 against a new 2.0 keeps the existing entry and returns false.
            if (existing.PluginBundle.Version >= bundle.Version) { return false; }


            this.UpgradeableBundles.Remove(existingSearch.First());
            this.UpgradeableBundles.Add(endpointData);
            return true;
        }

        // Gets Github release data asynchronously.
        #region API Getters
        internal override async Task<List<PluginRelease>?> ListReleases(GMPluginBundle bundle)
        {
            if (bundle == null) { throw new ArgumentNullException(nameof(bundle)); }

            // Found by bundle equality. An entry of another endpoint data type becomes null
            // through the as cast and throws below.
            var searchResult = this.UpgradeableBundles.Where(data => data.PluginBundle.Equals(bundle));
            GithubEndpointMetadata? endpointData = searchResult.FirstOrDefault() as GithubEndpointMetadata;

            if (endpointData == null)
            {
                throw new ArgumentException("UpgradeableBundles does not contain an instance of " + bundle.Name);
            }

            var releasesData = new List<PluginReleaseData>();
            try
            {
                // Appends "/releases" to the stored base URL. Only the first page GitHub returns
                // is read.
                var uriBuilder = endpointData.URL + "/releases";

                var getResult = await Client.GetAsync(uriBuilder);
                // A non-success status throws into the catch, which logs it and returns null.
                getResult.EnsureSuccessStatusCode();
                var jsonResultArray = JsonSerializer.Deserialize<JsonArray>(await getResult.Content.ReadAsStringAsync(), CorePlugins.DefaultSerialiserOptions);

                if (jsonResultArray == null) { throw new Exception("Received null JSON response"); }

                foreach (var releaseNode in jsonResultArray)
                {
                    // Releases missing a name or a zipball URL are skipped.
                    string releaseName = releaseNode?["name"]?.GetValue<string>();
                    string releaseURL = releaseNode?["zipball_url"]?.GetValue<string>();
                    if (releaseName != null && releaseURL != null)
                    {
                        releasesData.Add(new PluginReleaseData() {
                            ReleaseString = releaseName,
                            ReleaseURL = releaseURL });
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the request or the parsing gives null instead of an exception, so
                // callers can tell it apart from an empty list.
                Log.WriteLine(ILog.eLog.Default, $"Failed listing {GithubReleaseEndpointSingleton.Instance.Name} releases for " +
                    $"{bundle.Name} - {e.Message}");
                return null;
            }

            // Filling remaining release data
            List<PluginRelease> pluginReleases = new List<PluginRelease>();
            foreach (var release in releasesData)
            {
                // The version is parsed from the release name, not from its tag.
                pluginReleases.Add(new PluginRelease() { Endpoint = this, ReleaseNumber = new GMPluginBundleVersion(release.ReleaseString), Url = release.ReleaseURL });
            }
            return pluginReleases;

        }
        
        #region GetLatestRelease
        internal override async Task<PluginRelease?> GetLatestRelease(GMPluginBundle bundle)
        {
            if (bundle == null) { throw new ArgumentNullException(nameof(bundle)); }

            var searchResult = this.UpgradeableBundles.Where(data => data.PluginBundle.Equals(bundle));
            GithubEndpointMetadata? endpointData = searchResult.FirstOrDefault() as GithubEndpointMetadata;

            if (endpointData == null)
            {
                throw new ArgumentException("UpgradeableBundles does not contain an instance of " + bundle.Name);
            }

            var uri = new Uri(endpointData.URL + "/releases/latest");
            Etag? etagData = null;
            // A copy, so changes made while handling the response reach the cache only through
            // UpdateCacheEntry.
            PluginUpgradeCache.PluginCacheEntry? cacheEntry = Cache?.GetCacheEntryCopy(bundle.Name);
            if (cacheEntry != null)
            {
                // An empty stored ETag sends no If-None-Match, so GitHub answers with the full
                // body.
                etagData = GetEtagFromCacheEntry(cacheEntry);
            }

            RequestData requestData = new RequestData(uri, etagData);

            try
            {
                var request = CreateRequest(requestData);

                var response = await Client.SendAsync(request);

                var responseData = new ResponseData() { Bundle = bundle, CacheEntry = cacheEntry, Response = response };

                // Exceptions from sending or from handling the response are logged, and null is
                // returned.
                return await HandleResponse(responseData);
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.Default, $"Failed checking {GithubReleaseEndpointSingleton.Instance.Name} release endpoint for " +
                    $"new release - {e.Message}");
                return null;
            }
        }

        private struct RequestData
        {
            public Uri Uri { get; init; }
            public Etag? EtagData { get; init; }

            public RequestData(Uri uri, Etag? etagData)
            {
                this.Uri = uri;
                this.EtagData = etagData;
            }
        }

        private HttpRequestMessage CreateRequest(RequestData requestData)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, requestData.Uri);
            if (requestData.EtagData != null)
            {
                var eTagToSend = requestData.EtagData.Value.Value;
                var isWeakETag = requestData.EtagData.Value.IsWeak;
                // Example: a stored tag "abc" in quotes goes out as W/"abc", letting GitHub answer
                // 304 when nothing changed.
                request.Headers.IfNoneMatch.Add(new(eTagToSend, isWeakETag));
            }
            return request;
        }

        private struct Etag
        {
            public string Value { get; init; }
            public bool IsWeak { get; init; }

            public Etag(string value, bool isWeak)
            {
                this.Value = value;
                this.IsWeak = isWeak;
            }
        }

        private Etag? GetEtagFromCacheEntry(PluginUpgradeCache.PluginCacheEntry cacheEntry)
        {
            Etag? etagData = null;

            // Github ETags are weak, the API prepends "W/" to all responses
            if (!string.IsNullOrEmpty(cacheEntry.ETag))
            {
                // Always marked weak, to match the weak ETags GitHub returns.
                etagData = new Etag(cacheEntry.ETag, true);
            }
            return etagData;
        }

        private struct ResponseData
        {
            public GMPluginBundle Bundle { get; init; }
            public HttpResponseMessage Response { get; init; }
            public PluginUpgradeCache.PluginCacheEntry? CacheEntry { get; init; }
        }

        private async Task<PluginRelease?> HandleResponse(ResponseData responseData)
        {
            // Only 200 and 304 give a release. 403, 404 and every other status add a plugin
            // warning and return null.
            switch (responseData.Response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    return await HandleOkResponse(responseData);
                case System.Net.HttpStatusCode.NotModified:
                    return HandleNotModifiedResponse(responseData);
                case System.Net.HttpStatusCode.Forbidden:
                    HandleForbiddenResponse(responseData);
                    return null;
                case System.Net.HttpStatusCode.NotFound:
                    HandleNotFoundResponse(responseData);
                    return null;
                default:
                    HandleUnexpectedResponse(responseData);
                    return null;
            }
        }

        private async Task<PluginRelease?> HandleOkResponse(ResponseData responseData)
        {
            var bundle = responseData.Bundle; var cacheEntry = responseData.CacheEntry; var response = responseData.Response;
            // the cache entry will be replaced with a new one if the cache didn't have an existing bundle
            if (cacheEntry != null)
            {
                // The new ETag is stored so the next call can get a 304.
                cacheEntry.ETag = response.Headers.ETag.Tag;
            }
            else
            {
                cacheEntry = new PluginUpgradeCache.PluginCacheEntry()
                {
                    BundleName = bundle.Name,
                    ETag = response.Headers.ETag.Tag
                };
            }

            PluginReleaseData pluginReleaseData;

            // here we deserialize the json response
            var jsonObj = JsonSerializer.Deserialize<JsonObject>(await response.Content.ReadAsStringAsync(), CorePlugins.DefaultSerialiserOptions);

            // Reads the release name and zipball URL from the response body.
            pluginReleaseData = new PluginReleaseData() { ReleaseString = jsonObj["name"].GetValue<string>(), ReleaseURL = jsonObj["zipball_url"].GetValue<string>() };

            if (pluginReleaseData != null)
            {
                // An empty name or URL returns null before the cache is touched, so the old entry
                // stays.
                if (String.IsNullOrEmpty(pluginReleaseData.ReleaseString)) { return null; }
                if (String.IsNullOrEmpty(pluginReleaseData.ReleaseURL)) { return null; }
            }

            var pluginRelease = new PluginRelease() { Endpoint = this, ReleaseNumber = new GMPluginBundleVersion(pluginReleaseData.ReleaseString), Url = pluginReleaseData.ReleaseURL };

            // The cache is updated only after the release parsed, storing what a later 304 will
            // rebuild.
            cacheEntry.BundleVersion = pluginRelease.ReleaseNumber;
            cacheEntry.Url = pluginRelease.Url;
            Cache?.UpdateCacheEntry(cacheEntry);

            return pluginRelease;
        }

        private PluginRelease? HandleNotModifiedResponse(ResponseData responseData)
        {
            // A 304 only comes back when an ETag was sent, which needs a cache entry. The release
            // is then rebuilt from the stored version and URL with no body read.
            var cacheEntry = responseData.CacheEntry;
            var pluginRelease = new PluginRelease()
            {
                Endpoint = this,
                ReleaseNumber = cacheEntry.BundleVersion,
                Url = cacheEntry.Url
            };
            return pluginRelease;
        }

        private void HandleForbiddenResponse(ResponseData responseData)
        {
            // Records the bundle and the server's reason phrase as a warning. The caller then
            // returns null.
            PluginWarningHandler.AddWarning(new LoadingErrors.PluginUpgradeErrors.ForbiddenResponseError()
            {
                Metadata = responseData.Bundle,
                ReasonPhrase = responseData.Response.ReasonPhrase
            });
        }

        private void HandleNotFoundResponse(ResponseData responseData)
        {
            PluginWarningHandler.AddWarning(new LoadingErrors.PluginUpgradeErrors.NotFoundResponseError()
            {
                Metadata = responseData.Bundle,
                ReasonPhrase = responseData.Response.ReasonPhrase
            });
        }

        private void HandleUnexpectedResponse(ResponseData responseData)
        {
            PluginWarningHandler.AddWarning(new LoadingErrors.PluginUpgradeErrors.UnexpectedResponseError()
            {
                Metadata = responseData.Bundle,
                ReasonPhrase = responseData.Response.ReasonPhrase
            });
        }

        #endregion GetLatestRelease
        #endregion API getters

        #region DownloadRelease
        internal override async Task<string> DownloadRelease(string url, string name)
        {
            // Creates the download directory on first use.
            if (!Directory.Exists(PluginUpgradeManager.PluginUpgradeDownloadDirectory)) { Directory.CreateDirectory(PluginUpgradeManager.PluginUpgradeDownloadDirectory); }

            var downloadLocation = Path.Combine(PluginUpgradeManager.PluginUpgradeDownloadDirectory, name + ".zip");

            // Handle existing zip files in the same location
            if (File.Exists(downloadLocation))
            {
                // Example: if name.zip exists, name(1).zip, name(2).zip and so on are tried in
                // turn. Once name(100).zip is also taken, the call throws.
                int iterations = 0;
                do
                {
                    iterations++;
                    if (iterations > 100) { throw new Exception("Too many similar downloads already exist"); }
                    downloadLocation = Path.Combine(PluginUpgradeManager.PluginUpgradeDownloadDirectory, $"{name}({iterations}).zip");
                } while (File.Exists(downloadLocation));
            }

            byte[] fileBytes = null;

            // The whole file is held in memory. Network errors are not caught here, so they reach
            // the caller.
            fileBytes = await Client.GetByteArrayAsync(url);

            if (fileBytes == null) { throw new Exception("fileBytes is null"); }
            
            await File.WriteAllBytesAsync(downloadLocation, fileBytes);

            // Returns the path actually written, which may carry a number suffix.
            return downloadLocation;
        }
        #endregion
    }
}
