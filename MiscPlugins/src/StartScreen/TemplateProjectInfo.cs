/*
 * Describes template projects. It defines template types bounded by None at -1 and Max, the GML
 * and DnD script types, and an interface through which a template exposes its display text, icon
 * and image paths, local files per script type, position, id and kind.
 */
using System.Collections.Generic;
using System.IO.Compression;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    internal enum eTemplateType
    {
        None = -1,

        game = 0,
        live_wallpaper = 1,
        game_strip = 2,

        /// <summary>
        /// Max takes the next value, 3, which equals the number of types from game to game_strip.
        /// </summary>
        Max
    }

    internal enum eProjectScriptType
    {
        GML = 0,
        DnD = 1
    }

    interface ITemplateProject
    {
        /// <summary>
        /// These two take a download-cache callback instead of returning a path, while IconFilePath
        /// and ImageFilePath return paths directly.
        /// </summary>
        void GetIconFilePath(SSDownloadCache.GetFileResult _result);
        void GetImageFilePath(SSDownloadCache.GetFileResult _result);

        string IconFilePath
        {
            get;
        }

        string ImageFilePath
        {
            get;
        }

        string DisplayName
        {
            get;
        }

        string DescriptionUnicode
        {
            get;
        }

        /// <summary>
        /// Local-file lookups take a script type, so one template can hold a separate local file
        /// for GML and for DnD.
        /// </summary>
        string GetLocalFilePath(eProjectScriptType _scriptType);
        bool GetHasLocalFile(eProjectScriptType _scriptType);

        bool HasLocalFile
        {
            get;
        }

        string Id
        {
            get;
        }

        int Position
        {
            get;
        }

        eTemplateType TemplateType
        {
            get;
        }

        List<eProjectScriptType> ProjectTypes
        {
            get;
        }

        bool BlankProject
        {
            get;
        }
    }
}
