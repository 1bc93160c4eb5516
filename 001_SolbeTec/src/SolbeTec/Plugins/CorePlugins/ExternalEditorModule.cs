/*
 * Launches an external editor for a SWF or Spine sprite passed as the first module parameter. The
 * editor path comes from a per-type preference, and the first associated file of the sprite's
 * first frame is the only argument. The module deactivates itself straight away in every case
 * except a failed launch. In that case a warning dialog is shown and deactivation waits until the
 * dialog starts closing.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVCFormat;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName("External editor controller", "Handles spawning of external editors for Spine+SWF")]
    class ExternalEditorModule : IModule
	{
        public ModulePackage Package
		{
			get;
			private set;
		}

        #region IModule implementation
        public void Initialise(ModulePackage _ide)
		{
            Package = _ide;
            // Stays true on every path except a failed launch, so the module normally deactivates
            // as soon as it runs.
            bool shutdown = true;
            //Determine which type of resource we have
            if(_ide.Params != null)
            {
                var spriteController = _ide.Params[0] as GMSprite_Controller;
                if(spriteController != null)
                {
                    string path = null;
                    // Sprite types other than SWF and Spine leave path null, so nothing is
                    // launched.
                    if (spriteController.type == eGMSpriteType.SWF)
                        path = PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SWF_Editor");
                    else if (spriteController.type == eGMSpriteType.Spine)
                        path = PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Spine_Editor");

                    // An unset preference also means nothing is launched, with no message.
                    if(!string.IsNullOrEmpty(path))
                    {
                        // SWF sprites open their SWF file; Spine sprites open their skeleton file.
                        eSpriteAssociatedFile fileType = spriteController.type == eGMSpriteType.SWF ? eSpriteAssociatedFile.SWF : eSpriteAssociatedFile.Skeleton;

                        string args= spriteController.frames[0].GetAssociatedFilePath(fileType)[0];

                        var process = new CmdProcess(path, args, eOutputStream.Output);
                        // The editor runs without waiting, with its own folder as the working
                        // directory.
                        try
                        {
                            //We don't need to wait
                            process.RunAsync(false, RalvoVel.GetDirectoryName(path));
                        }
                        catch(System.Exception e)
                        {
                            // Keeps the module alive while the error dialog is open; ShowError
                            // deactivates it when the dialog closes.
                            shutdown = false;
                            ShowError(path);
                            YYDebug.PrintException("Failed to run external editor " + path, e);
                        }
                    }
                }
            }

            if(shutdown)
            {
                PluginManager.DeactivateModule(GetType(), this);
			}
		}

        private void ShowError(string path)
        {
            // The editor path is supplied as the message's argument, so the user sees which
            // executable failed.
            var d = MessageDialog.ShowWarning("Dialog_Error", "ExternalEditor_FailedToOpen", new[] { path });
            d.OnCloseBegin += () =>
            {
                PluginManager.DeactivateModule(GetType(), this);
            };
        }
        #endregion

        #region IDisposable implementation
        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records disposal; the module holds no resources to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~ExternalEditorModule()
        {
            Dispose(false);
        }
        #endregion
    }
}
