/*
 * Declares two void callback types, each receiving an item and a string path; they differ only in
 * the item type.
 */
using System.Windows;
using EvdaRenClient.API;
using SolbeTec;
using SolbeTec.Core.Net;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Misc
{
    public delegate void DemoIconCachedCallback(DemoAssetItem _item, string _path);
    public delegate void IconCachedCallback(TutorialAssetItem _item, string _path);
}
