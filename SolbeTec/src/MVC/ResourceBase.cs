/*
 * Callback signature for choosing a resource from a menu.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
    public delegate void ResourceMenuItemSelect(GMResource_Controller _res);
}
