using CorePlugins.Attributes;
using System;
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning for language files (introduced by plugins) that could not be found.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class LanguageFileNotFoundWarning : PluginLoadWarning
    {
        /// <summary>
        /// Unlisted types map to code 0.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(LanguageFileNotFoundWarning));
        public override string ErrorMessage => "PluginWarning_LanguageFileNotFoundWarning";
        public override string[] ErrorArgs => new string[] { Path };
        private string Path { get; set; } = string.Empty;
        /// <summary>
        /// Same guards as InvalidLanguageFileWarning: the plugin must be non-null and of Language
        /// type, and the path must be non-empty.
        /// </summary>
        public LanguageFileNotFoundWarning(GMPlugin languagePlugin, string path)
        {
            if (languagePlugin == null)
            {
                throw new ArgumentNullException(nameof(languagePlugin));
            }
            if (string.IsNullOrEmpty(path))
            {
                // An empty string is rejected with ArgumentNullException, just like null.
                throw new ArgumentNullException(nameof(path));
            }
            if (languagePlugin.PluginType != ePluginType.Language)
            {
                throw new ArgumentException($"{nameof(languagePlugin)} is not of type Language");
            }

            Metadata = languagePlugin;
            Path = path;
        }
    }
}
