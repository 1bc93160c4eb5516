/*
 * Declares callbacks that report job progress as a percentage, and a job's success flag with
 * optional data.
 */
namespace SolbeTec.Plugins.MiscPlugins.MarketplacePackage
{
    internal delegate void JobProgressCallback(float progressPercent);
    internal delegate void JobResultCallback(bool _bSuccess, object _data = null);
}
