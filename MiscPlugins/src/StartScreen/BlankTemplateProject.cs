/*
 * Describes a template entry that stands for a blank project stored at a given file path,
 * supplying the start screen with its name, description, default artwork and supported script
 * types. The constructor sets every property except ProjectFlags. The file path doubles as the
 * entry's Id and its local file path.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    internal class BlankTemplateProject : ITemplateProject
    {
        private string m_filePath;

        /// <summary>
        /// Calls the callback at once with the stored path, with no download or lookup, and
        /// GetImageFilePath below does the same with the image path.
        /// </summary>
        public void GetIconFilePath( SSDownloadCache.GetFileResult _result )
        {
            _result.Invoke(IconFilePath);
        }

        public void GetImageFilePath( SSDownloadCache.GetFileResult _result )
        {
            _result.Invoke(ImageFilePath);
        }

        public string IconFilePath { get; set; }
        public string ImageFilePath { get; set; }

        public string DisplayName { get; set; }

        public string DescriptionUnicode { get; set; }

        /// <summary>
        /// Returns the same path whatever the script type, so GML and DnD share one file.
        /// </summary>
        public string GetLocalFilePath(eProjectScriptType _scriptType = eProjectScriptType.GML)
        {
            return m_filePath;
        }

        public bool GetHasLocalFile(eProjectScriptType _scriptType)
        {
            return true;
        }

        public bool HasLocalFile { get { return true; } }

        public eDefaultScriptType ProjectFlags { get; set; }

        public string Id { get { return m_filePath; } }

        /// <summary>
        /// Reports -1, whereas the user template entry reports 0.
        /// </summary>
        public int Position { get { return -1; } }

        public eTemplateType TemplateType { get; set; }

        public List<eProjectScriptType> ProjectTypes { get; private set; }

        public bool BlankProject { get { return true; } }

        public BlankTemplateProject( string _fileName, eTemplateType templateType )
        {
            m_filePath = _fileName;
            DisplayName = RalvoVel.GetFileNameWithoutExtension(_fileName);
            DescriptionUnicode = "User Template Project description...";
            IconFilePath = TemplateProjects.DefaultIconPath;
            ImageFilePath = TemplateProjects.DefaultImagePath;
            ProjectTypes = new List<eProjectScriptType>() { eProjectScriptType.GML, eProjectScriptType.DnD };

            // The template type comes from the caller, while the user template entry fixes it to
            // game.
            TemplateType = templateType;
        } /// BlankTemplateProject
    } /// BlankTemplateProject
} /// SolbeTec.Plugins.MiscPlugins.StartScreen
