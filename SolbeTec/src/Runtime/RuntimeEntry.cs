using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;

namespace SolbeTec.Runtime
{
    /// <summary>
    /// One runtime from a runtime feed: its version, publication date and download address, and
    /// where it is installed (a "runtime-VERSION" folder under ${runtimeBaseLocation}, one
    /// sub-folder per installed module). The active runtime sets ${runtimeLocation}.
    /// </summary>
    public class RuntimeEntry
    {
        public enum RuntimeInstallStatus
        {
            Success,
            Failed,
        }

        /// <summary>
        /// The runtime in use; setting it (directly or through Activate) sets ${runtimeLocation}.
        /// </summary>
        public static RuntimeEntry Active
        {
            get => ms_active;
            set
            {
                ms_active = value;
                if (value != null)
                    MacroExpansion.Add("runtimeLocation", value.InstallFolder);
            }
        }

        private static RuntimeEntry ms_active;

        /// <summary>
        /// The runtime version asked for (by a project or the command line), as text.
        /// </summary>
        public static string RequestedRuntime { get; set; }

        [JsonProperty("version")]
        public Version Version { get; set; }

        [JsonProperty("date")]
        public DateTime PublicationDate { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("feed")]
        public string FeedUrl { get; set; }

        [JsonIgnore]
        public string InstallFolder => RalvoVel.Combine(MacroExpansion.Expand("${runtimeBaseLocation}"), "runtime-" + Version);

        [JsonIgnore]
        public bool Installed => Directory.Exists(InstallFolder);

        /// <summary>
        /// The module folders present in the install folder ("bin" is the runtime itself).
        /// </summary>
        public List<string> GetInstalledModules()
        {
            if (!Installed)
                return new List<string>();
            return Directory.GetDirectories(InstallFolder).Select(Path.GetFileName).Where(_m => _m != "bin").ToList();
        }

        /// <summary>
        /// From runtime 2022.x on, YYC has its own module per platform.
        /// </summary>
        public bool RequiresSeparateYYCModuleFor(string _platformLowercase)
        {
            return Version != null && Version.Major >= 2022;
        }

        /// <summary>
        /// Downloads each module's package (MODULE.zip beside the feed's download address) and
        /// unpacks it into the install folder. An existing module is kept unless _overwrite;
        /// _purge empties the install folder first.
        /// </summary>
        public async Task<RuntimeInstallStatus> Install(string _folder, List<string> _modules, bool overwrite, bool purge)
        {
            try
            {
                if (purge && Directory.Exists(_folder))
                    Directory.Delete(_folder, true);
                Directory.CreateDirectory(_folder);
                string baseUrl = Location == null ? null : Location.Substring(0, Location.LastIndexOf('/') + 1);
                using var client = new HttpClient();
                foreach (string module in _modules ?? new List<string>())
                {
                    string target = Path.Combine(_folder, module);
                    if (Directory.Exists(target) && !overwrite)
                        continue;
                    if (baseUrl == null)
                        return RuntimeInstallStatus.Failed;
                    byte[] package = await client.GetByteArrayAsync(baseUrl + module + ".zip");
                    using var zip = new ZipArchive(new MemoryStream(package));
                    zip.ExtractToDirectory(target, true);
                }
                return RuntimeInstallStatus.Success;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Runtime {0}: install failed: {1}", Version, e.Message);
                return RuntimeInstallStatus.Failed;
            }
        }

        public static void Activate(RuntimeEntry _entry)
        {
            Active = _entry;
        }

        public static bool IsModuleInstalledForActiveRuntime(string _module)
        {
            return Active != null && Active.GetInstalledModules().Contains(_module);
        }

        static string RuntimeJSONPath => RalvoVel.Combine(MacroExpansion.Expand("${runtimeBaseLocation}"), "runtime.json");

        /// <summary>
        /// The runtimes known from every feed, as last saved; empty when none were saved.
        /// </summary>
        public static List<RuntimeEntry> LoadRuntimeJSON()
        {
            try
            {
                if (File.Exists(RuntimeJSONPath))
                    return JsonConvert.DeserializeObject<List<RuntimeEntry>>(File.ReadAllText(RuntimeJSONPath)) ?? new List<RuntimeEntry>();
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Runtime list unreadable: {0}", e.Message);
            }
            return new List<RuntimeEntry>();
        }

        public static void UpdateRuntimeJSON(List<RuntimeEntry> _runtimes)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RuntimeJSONPath));
                File.WriteAllText(RuntimeJSONPath, JsonConvert.SerializeObject(_runtimes, Formatting.Indented));
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Runtime list not saved: {0}", e.Message);
            }
        }

        /// <summary>
        /// Reads an RSS runtime feed: each item's title ends with the version, its pubDate is the
        /// publication date and its enclosure the download address. Items are returned oldest first.
        /// </summary>
        public static List<RuntimeEntry> LoadRuntimeRSS(MemoryStream _stream, string _feedUrl)
        {
            var list = new List<RuntimeEntry>();
            XDocument doc = XDocument.Load(_stream);
            foreach (XElement item in doc.Descendants("item"))
            {
                string title = (string)item.Element("title") ?? string.Empty;
                string versionText = title.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                if (!Version.TryParse(versionText?.TrimStart('v'), out Version version))
                    continue;
                DateTime.TryParse((string)item.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime date);
                list.Add(new RuntimeEntry
                {
                    Version = version,
                    PublicationDate = date,
                    Location = (string)item.Element("enclosure")?.Attribute("url"),
                    FeedUrl = _feedUrl,
                });
            }
            list.Sort((_a, _b) => _a.PublicationDate.CompareTo(_b.PublicationDate));
            return list;
        }
    }
}
