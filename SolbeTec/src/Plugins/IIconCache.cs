/*
 * Icon cache contract: sprites are passed to RequestIcon, and listeners added or removed here take
 * a cache file path string.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins
{
    public interface IIconCache
    {
        void RequestIcon(GMSprite _sprite);
        void AddListener(IconCacheFileUpdatedDelegate listener);
        void RemoveListener(IconCacheFileUpdatedDelegate listener);
    }
}
