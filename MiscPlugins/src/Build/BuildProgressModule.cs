using System;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Created by "build_started" (Common raises it with the build's eBuildType when a build
    /// begins): shows the build as an indeterminate progress bar named after its type until
    /// "build_finished", then deactivates.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Build Progress", "Report build progress")]
    class BuildProgressModule : IProvideIDE, IDisposable, IShortcutContext
    {
        private const string PROGRESS_NAME = "Build";

        public ModulePackage Package { get; private set; }

        public eBuildType BuildType { get; private set; } = eBuildType.Nothing;

        public void Initialise(ModulePackage _ide)
        {
            Package = _ide;
            if (_ide.Params != null && _ide.Params.Length > 0 && _ide.Params[0] is eBuildType type)
            {
                BuildType = type;
            }
            IDE.UpdateProgressBar(PROGRESS_NAME, 0, true, new[] { BuildType.ToString() });
        }

        [global::CorePlugins.Attributes.PluginFunction("build_progress_finished", "build_finished", "End the build progress report", "command")]
        public void BuildFinished()
        {
            IDE.CompleteProgressBar(PROGRESS_NAME, true);
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        public void Dispose()
        {
        }
    }
}
