/*
 * Describes a user-made game template stored at a given file path for the start screen, with a
 * name taken from the file name, a default description and artwork, and both GML and DnD script
 * types. The path serves as both Id and local file path, and the entry always reports that a local
 * file exists.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    internal class UserTemplateProject : ITemplateProject
    {
        private string m_filePath;

        /// <summary>
        /// Invokes the callback at once with the stored path, with no download or lookup.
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
        /// Reports 0, whereas the blank template entry reports -1.
        /// </summary>
        public int Position { get { return 0; } }

        public eTemplateType TemplateType { get; set; }

        public List<eProjectScriptType> ProjectTypes { get; private set; }

        public bool BlankProject { get { return false; } }

        public UserTemplateProject(string _fileName)
        {
            m_filePath = _fileName;
            DisplayName = RalvoVel.GetFileNameWithoutExtension(_fileName);
            DescriptionUnicode = "User Template Project description...";
            IconFilePath = TemplateProjects.DefaultIconPath;
            ImageFilePath = TemplateProjects.DefaultImagePath;
            ProjectTypes = new List<eProjectScriptType>() { eProjectScriptType.GML, eProjectScriptType.DnD };
            // The template type is fixed to game here, while the blank entry takes it as a
            // constructor argument.
            TemplateType = eTemplateType.game;
        } /// UserTemplateProject
    } /// UserTemplateProject
} /// SolbeTec.Plugins.MiscPlugins.StartScreen
