/*
 * Asynchronous source of a bundle's plugin releases: the latest one, the full list, or a download
 * by URL and name that returns a string.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using CorePlugins.PluginUpgrading;

namespace SolbeTec.Plugins.PluginUpgrading
{
    public interface IPluginReleaseEndpoint
    {
        Task<PluginRelease> GetLatestRelease(GMPluginBundle bundle);
        Task<List<PluginRelease>> ListReleases(GMPluginBundle bundle);
        Task<string> DownloadRelease(string url, string name);
    }
}
