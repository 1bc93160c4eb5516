/*
 * Contract for fetching groups as id and name pairs from a given server URL.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.GameMaker.Export;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Main;
using SolbeTec.Plugins.CorePlugins.Build.Opera;
using SolbeTec.Plugins.CorePlugins.Build.TargetPlatforms;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Windows;
using QRCoder;
using MQTTnet.Implementations;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    public interface IGroupsFinder
    {
        List<IdNamePair> GXC_GetGroups(string serverURL);
    }
}
