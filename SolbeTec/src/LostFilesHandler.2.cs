/*
 * Handles a data file error by checking whether the project folder still exists. If the folder is
 * gone, the project is closed through an error dialog, and the start page is shown afterwards.
 * Otherwise the optional callback runs.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec
{
    public class LostFilesHandler : ILostFilesHandler
    {
        public void OnDataFileError( string projectPath, Action projectExistsCallback )
        {
            if ( !FileIO.CheckFolderExists( projectPath ) )
            {
                // The callback is skipped here because the project is being closed.
                CloseProjectWithErrorMessageBox();
                return;
            }
            else if ( projectExistsCallback != null )
            {
                projectExistsCallback.Invoke();
            }
        }

        public void CloseProjectWithErrorMessageBox()
        {
            Action closeProjectCallback = () =>
            {
                IDE.CloseProject( () =>
                {
                    Command.execute( "show_start_page" );
                }, false );
            };

            // Showing the dialog waits for the next post-layout pass and runs only once.
            WindowManager.OnPostLayout.DoOnce( () =>
            {
                MessageDialog.ShowError( "FileError_FilesLost", closeProjectCallback, null );
            } );
        }
    }
}
