/*
 * Callback type that receives a single ResourceBase and returns nothing.
 */
namespace SolbeTec.Resources
{
    public delegate void ResourceMenuItemSelect(ResourceBase _resId);
}
