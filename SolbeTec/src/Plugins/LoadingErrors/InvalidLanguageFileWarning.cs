/*
 * Warning, code 5010, about a language plugin's file at the given path. The constructor rejects a
 * null plugin, a null or empty path, and any plugin whose type is not Language.
 */
using System;
using System.Collections.Generic;
using PluginWarningHandler;

namespace SolbeTec.Plugins.LoadingErrors;

internal class InvalidLanguageFileWarning : PluginLoadWarning
{
    private string path = string.Empty;

    public override uint ErrorCode => PluginWarningErrorCodeLookup.ErrorCodeLookup.GetValueOrDefault(typeof(InvalidLanguageFileWarning));

    public InvalidLanguageFileWarning(GMPlugin languagePlugin, string path)
    {
        if (languagePlugin == null)
            throw new ArgumentNullException("languagePlugin");

        if (string.IsNullOrEmpty(path))
            throw new ArgumentNullException(path);

        if (languagePlugin.PluginType != ePluginType.Language)
            throw new ArgumentException("languagePlugin is not of type Language");
        
        this.MetaData = languagePlugin;
        this.path = path;
    }
}
