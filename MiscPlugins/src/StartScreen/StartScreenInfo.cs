/*
 * Defines start-screen enums for a list or grid layout and for showing all, official or user
 * templates.
 */
using System.Collections.Generic;
using System.IO.Compression;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    public enum eListStyle
    {
        List,
        Grid
    }

    public enum eTemplateFilter
    {
        ShowAll,
        Official,
        User
    }
}
