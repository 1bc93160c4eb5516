/*
 * Finds and downloads newer releases of plugin bundles from registered release endpoints. Bundles
 * are first attached to endpoints by name from their endpoint metadata. CheckForNewReleases then
 * queries, in parallel, every endpoint that lists each bundle and keeps only the newest release
 * number per bundle. DownloadPluginUpgrade walks the resulting upgrades by endpoint priority,
 * downloading, copying into the plugin system directory and unzipping until it finds a .gmplugin
 * file. Failures are reported through PluginWarningHandler or Log, and the next candidate is
 * tried.
 */
using CorePlugins.LoadingErrors.PluginUpgradeErrors;

namespace CorePlugins.PluginUpgrading;
#nullable enable

public static class PluginUpgradeManager
{
    public static string PluginUpgradeCacheDirectory { get; set; } = Path.Combine(".", "PluginCache");
    
    public static string PluginUpgradeDownloadDirectory { get; set; } = Path.Combine(".", "PluginDownloads");

    /// <summary>
    /// Throws on a null list and returns null for an empty one. Otherwise it returns a possibly
    /// empty list with one upgrade per newest release found; null bundles are logged and skipped.
    /// </summary>
    public static async Task<List<PluginUpgrade>?> CheckForNewReleases(List<GMPluginBundle>? bundles)
    {
        if (bundles == null) throw new ArgumentNullException(nameof(bundles));
        
        if (!bundles.Any()) return null;

        List<(GMPluginBundle bundle, Task<List<PluginRelease>> task)> tasks = new();

        foreach (GMPluginBundle bundle in bundles)
        {
            if (bundle == null)
            {
                Log.WriteLine(ILog.eLog.PluginDev, "Tried to check for new release of a null bundle");
                continue;
            }
            
            // Each bundle's task starts here, and all of them run concurrently until they are
            // awaited together below.
            tasks.Add((bundle, GetNewReleaseFromEndpoints(bundle)));
        }

        // WhenAll keeps the input order, so results line up with tasks.
        List<List<PluginRelease>> results = (await Task.WhenAll(tasks.Select(i => i.task))).ToList();

        List<PluginUpgrade> releases = new();
        
        foreach (List<PluginRelease> releases2 in results)
        {
            // All over an empty list is true, so bundles with no newer release are skipped here.
            if (releases2.All(r => r == null)) continue;

            // Finds the owning bundle by reference equality of the result list. Every
            // GetNewReleaseFromEndpoints call returns its own list, so exactly one task should
            // match.
            List<(GMPluginBundle bundle, Task<List<PluginRelease>> task)> matchingtask =
                tasks.Where(t => t.task.Result == releases2).ToList();

            if (matchingtask == null || matchingtask.Count != 1)
            {
                Log.WriteLine(ILog.eLog.PluginDev, "Error finding matching task for new plugin release");
                continue;
            }

            (GMPluginBundle bundle, Task<List<PluginRelease>> task) match = matchingtask.First();

            List<PluginRelease> validReleases = match.task.Result.Where(r => r != null).ToList();
            
            if(!validReleases.Any()) continue;
            
            foreach (PluginRelease r in validReleases)
            {
                if(r == null) continue;
                    
                releases.Add(new PluginUpgrade()
                {
                    OldBundle = match.bundle,
                    Release = r
                });
            }
        }
        
        return releases;
    }

    /// <summary>
    /// Queries every endpoint whose upgradeable bundles include this bundle and returns the
    /// releases that share the highest release number, provided it is above bundle.Version.
    /// Example: endpoints report 1.2, 1.3 and 1.3 for a bundle at 1.2, giving the two 1.3 releases;
    /// if the bundle were at 1.3, the result would be empty.
    /// </summary>
    private static async Task<List<PluginRelease>> GetNewReleaseFromEndpoints(GMPluginBundle bundle)
    {
        List<Task<PluginRelease>> releaseTasks = new();
        
        foreach (PluginReleaseEndpoint e in PluginReleaseEndpointManager.ReleaseEndpoints)
        {
            if(e.UpgradeableBundles.Select(e => e.PluginBundle).Contains(bundle))
            {
                Task<PluginRelease> task  = e.GetLatestRelease(bundle);
                releaseTasks.Add(task);
            }
        }

        if (!releaseTasks.Any()) return new List<PluginRelease>();

        List<PluginRelease> releases = (await Task.WhenAll(releaseTasks)).ToList();

        // An endpoint may return null, which counts as no release.
        releases = releases.Where(r => r != null).ToList();
        
        if (!releases.Any()) return new List<PluginRelease>();

        GMPluginBundleVersion maxRelease = releases.Max(r => r?.ReleaseNumber);

        if (maxRelease == null || maxRelease <= bundle.Version) return new List<PluginRelease>();

        return releases.Where(r => r?.ReleaseNumber == maxRelease).ToList();
    }
    
    /// <summary>
    /// Attempts to retrieve the passed upgrades and returns the path of the first extracted plugin file
    /// </summary>
    /// <param name="pluginUpgrades"></param>
    public static async Task<string?> DownloadPluginUpgrade(List<PluginUpgrade> pluginUpgrades)
    {
        // Lower Priority values are tried first. The first upgrade that downloads, copies,
        // extracts and contains a .gmplugin file wins, and string.Empty is returned when none
        // does.
        IOrderedEnumerable<PluginUpgrade> priorityOrdered = pluginUpgrades.OrderBy(u => u.Release.Endpoint.Priority);

        foreach (PluginUpgrade upgrade in priorityOrdered)
        {
            var downloaded = await DownloadPlugin(upgrade);

            if (string.IsNullOrEmpty(downloaded)) continue;
            
            var copiedFile = CopyDownloadedFileToDestinationFolder(downloaded);
            
            if(string.IsNullOrEmpty(copiedFile)) continue;

            string extractionDestination;
            try
            {
                // Extraction failures surface as PluginDownloadErrorException and become a warning
                // tagged with the old bundle and the new version; then the next upgrade is tried.
                extractionDestination = ExtractPluginZipToDirectory(copiedFile);
            }
            catch (PluginDownloadErrorException e)
            {
                PluginDownloadError warning = e.DownloadError ?? new PluginDownloadError();
                warning.Metadata = upgrade.OldBundle;
                warning.NewVersion = upgrade.NewVersion;
                    
                PluginWarningHandler.AddWarning(warning);
                
                continue;
            }

            // The copied zip is deleted only after a successful extraction.
            File.Delete(copiedFile);
            
            if (!string.IsNullOrEmpty(extractionDestination))
            {
                // Only the top level of the extracted folder is searched, and the first file
                // ending in .gmplugin is taken.
                var gmPluginFile = Directory.EnumerateFiles(extractionDestination)
                    .Where(p => p.EndsWith(".gmplugin")).FirstOrDefault();

                if (!string.IsNullOrEmpty(gmPluginFile)) return gmPluginFile;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the passed plugin upgrade to attempt to download the
    /// upgrade into the downloads folder.
    /// </summary>
    /// <param name="upgrade"></param>
    /// <returns></returns>
    private static async Task<string?> DownloadPlugin(PluginUpgrade upgrade)
    {
        // Every failure becomes a warning plus string.Empty, so callers test for an empty result
        // instead of catching.
        try
        {
            // The second argument is the bundle name directly followed by the new version's value;
            // for example, a bundle named Tools with version value 2.0 gives Tools2.0.
            return await upgrade.Release.Endpoint.DownloadRelease(upgrade.Release.Url, 
                $"{upgrade.OldBundle.Name}{upgrade.NewVersion.Value}");
        }
        catch (PluginDownloadErrorException e)
        {
            PluginDownloadError warning = e.DownloadError ?? new PluginDownloadError();
            warning.Metadata = upgrade.OldBundle;
            warning.NewVersion = upgrade.NewVersion;
            
            PluginWarningHandler.AddWarning(warning);
        }
        catch (Exception e)
        {
            PluginWarningHandler.AddWarning(new PluginDownloadError()
            {
                Metadata = upgrade.OldBundle,
                NewVersion = upgrade.NewVersion
            });
        }

        return string.Empty;
    }

    /// <summary>
    /// Copies the file found in the downloadlocation to the plugin system folder
    /// </summary>
    /// <param name="downloadLocation"></param>
    private static string CopyDownloadedFileToDestinationFolder(string downloadLocation)
    {
        // Keeps only the file name, so the copy lands directly in PluginSystemDirectory under the
        // same name as the download.
        string? file = Path.GetFileName(downloadLocation);

        if (string.IsNullOrEmpty(CorePlugins.PluginSystemDirectory))
        {
            Log.WriteLine(ILog.eLog.PluginDev, "Could not copy plugin to plugin system directory - PluginSystemDirectory is null");
            return string.Empty;
        }
        
        if(string.IsNullOrEmpty(file))
        {
            Log.WriteLine(ILog.eLog.PluginDev, "Could not copy plugin to plugin system directory - downloaded filename is null");
            return string.Empty;
        }

        string destination = Path.Combine(CorePlugins.PluginSystemDirectory, file);

        string? destinationDir = Path.GetDirectoryName(destination);
        
        if(string.IsNullOrEmpty(destinationDir))
        {
            Log.WriteLine(ILog.eLog.PluginDev, "Could not copy plugin to plugin system directory - destination folder is null");
            return string.Empty;
        }
        
        if (!Directory.Exists(destinationDir))
        {
            try
            {
                Directory.CreateDirectory(destinationDir);
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, 
                    "Could not copy plugin to plugin system directory - Error creating destination directory - " +
                    e.Message);
                return string.Empty;
            }
        }

        // File.Copy without overwrite fails on an existing file, so an earlier copy with the same
        // name is removed first.
        if (File.Exists(destination))
        {
            try
            {
                File.Delete(destination);
            }
            catch (Exception e)
            {
                Log.WriteLine(ILog.eLog.PluginDev, 
                    $"Could not copy plugin to plugin system directory - " +
                    $"Error deleting existing file '{destination}' - {e.Message}");
                return string.Empty;
            }
        }

        bool success = true;
        
        try
        {
            File.Copy(downloadLocation, destination);
        }
        catch (Exception e)
        {
            success = false;
            
            Log.WriteLine(ILog.eLog.PluginDev, "Could not copy plugin to plugin system directory - Error copying file - " + e.Message);
        }
        
        // Removes a partial copy so a failed attempt leaves nothing behind; the destination path
        // is returned only on success.
        if (success == false)
        {
            if (File.Exists(destination)) File.Delete(destination);
            
            return string.Empty;
        }

        return destination;
    }

    /// <summary>
    /// Extracts the given zip file to folder with the same name in the same directory as the zip
    /// </summary>
    /// <param name="bundleZip"></param>
    /// <returns>The extraction location, empty on failure</returns>
    private static string ExtractPluginZipToDirectory(string bundleZip)
    {
        // Extracts next to the zip into a folder named after it without the extension; for
        // example, Plugins/Tools2.0.zip goes to Plugins/Tools2.0.
        var ext = Path.GetExtension(bundleZip);

        string extractLocation = bundleZip.Remove(bundleZip.Length - ext.Length); 
        
        try
        {
            // ExtractToDirectory throws IOException if an extracted file already exists. A corrupt
            // archive raises InvalidDataException and becomes a DownloadCorruptZipError; every
            // other failure becomes a generic PluginDownloadError.
            System.IO.Compression.ZipFile.ExtractToDirectory(bundleZip, extractLocation);
        }
        catch (InvalidDataException e)
        {
            throw new PluginDownloadErrorException(new DownloadCorruptZipError(), e);
        }
        catch (Exception e)
        {
            throw new PluginDownloadErrorException(new PluginDownloadError(), e);
        }
        
        return extractLocation;
    }

    /// <summary>
    /// Must run before CheckForNewReleases, because release lookup only queries endpoints that list
    /// a bundle among their upgradeable bundles.
    /// </summary>
    internal static void AddBundlesToReleaseEndpoints(IEnumerable<GMPluginBundle> bundles)
    {
        foreach(GMPluginBundle bundle in bundles) AddBundleToReleaseEndpoint(bundle);
    }
    
    private static void AddBundleToReleaseEndpoint(GMPluginBundle bundle)
    {
        // Each EndpointData entry names one endpoint. An entry that fails verification adds a
        // warning and is skipped, and an exception from registration is ignored so the remaining
        // entries are still processed.
        foreach (var upgradeMetadata in bundle.EndpointData)
        {
            if (!VerifyEndpointMetadata(upgradeMetadata, out PluginReleaseEndpoint? endpoint, out string? warningMessage))
            {
                if(warningMessage != null)
                    PluginWarningHandler.AddWarning(new LoadingErrors.PluginReleaseEndpointMetadataWarning(bundle, warningMessage));
                
                continue;
            }
            
            if (endpoint == null)
            {
                PluginWarningHandler.AddWarning(new LoadingErrors.PluginReleaseEndpointMetadataWarning(bundle, "endpoint was null"));
                continue;
            }

            try
            {
                endpoint.AddUpgradeableBundle(bundle, upgradeMetadata);
            }
            catch (Exception e)
            {
            }
        }
    }

    /// <summary>
    /// Reads endpoint_name and matches it case-insensitively against the registered endpoints.
    /// Exactly one match succeeds; none or several set a warning message and return false.
    /// </summary>
    private static bool VerifyEndpointMetadata(System.Text.Json.Nodes.JsonObject metadata,
        out PluginReleaseEndpoint? endpoint, out string? warningMessage)
    {
        warningMessage = null;
        
        endpoint = null;
        
        if (!metadata.TryGetPropertyValue("endpoint_name", out System.Text.Json.Nodes.JsonNode? nameToken))
        {
            warningMessage = "No endpoint_name field found in metadata";
            
            return false;
        }

        if (nameToken == null)
        {
            warningMessage = "name_token is null";
            return false;
        }

        // ToString on a string JsonValue gives its text without quotes.
        var name = nameToken.ToString();

        var endpointOptions = PluginReleaseEndpointManager.ReleaseEndpoints
            .Where(e => string.Equals(e.Name, name, StringComparison.InvariantCultureIgnoreCase));

        if (endpointOptions.Count() != 1)
        {
            string message = endpointOptions.Any() ? 
                "Multiple PluginReleaseEndpoints found matching name " + name : 
                "No PluginReleaseEndpoint found matching name " + name;
            warningMessage = message;
            
            return false;
        }
        
        endpoint = endpointOptions.First();

        return true;
    }
}
