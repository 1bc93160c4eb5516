/*
 * Listener type for IIconCache that receives a cache file path string.
 */
namespace SolbeTec.Plugins
{
    public delegate void IconCacheFileUpdatedDelegate(string cacheFilePath);
}
