/*
 * Records a plugin-level load warning holding the path of a language file tied to a Language
 * plugin; the constructor checks its arguments before storing them, so the path given as the only
 * message argument is never null or empty.
 */
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// This represents a warning for language files (introduced by plugins) that are invalid.
    /// <br></br>
    /// THIS SHOULD ONLY BE CREATED BY THE PLUGIN MANAGER.
    /// </summary>
    public class InvalidLanguageFileWarning : PluginLoadWarning
    {
        /// <summary>
        /// The code is looked up by this exact type in the shared lookup; GetValueOrDefault gives 0
        /// when the type has no entry.
        /// </summary>
        public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(InvalidLanguageFileWarning));
        public override string ErrorMessage => "PluginWarning_InvalidLanguageFileWarning";
        public override string[] ErrorArgs => new string[] { Path };
        private string Path { get; set; } = string.Empty;
        public InvalidLanguageFileWarning(GMPlugin languagePlugin, string path)
        {
            if (languagePlugin == null)
            {
                throw new ArgumentNullException(nameof(languagePlugin));
            }
            if (string.IsNullOrEmpty(path))
            {
                // An empty path is also reported with ArgumentNullException, not
                // ArgumentException.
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
