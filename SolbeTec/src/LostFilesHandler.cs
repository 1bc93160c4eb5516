/*
 * Handles a data file error by checking whether the project folder still exists: if so, the
 * caller's callback runs; if not, an error dialog is queued whose callback closes the project and
 * runs show_start_page.
 */
using System;
using SolbeTec.Plugins;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec
{
  public class LostFilesHandler : ILostFilesHandler
  {
    public void OnDataFileError( string projectPath, Action projectExistsCallback )
    {
      if( !FileIO.CheckFolderExists( projectPath ) )
      {
        CloseProjectWithErrorMessageBox();
        // Returning here means projectExistsCallback runs only while the folder exists.
        return;
      }

      // A null callback is allowed; nothing then happens when the folder exists.
      if( projectExistsCallback != null )
      {
        projectExistsCallback();
      }
    }

    public void CloseProjectWithErrorMessageBox()
    {
      Action closeProjectCallback = delegate ()
      {
        IDE.CloseProject( delegate ()
        {
          Command.execute( "show_start_page" );
        }, false );
      };

      WindowManager.OnPostLayout.DoOnce( delegate
      {
        MessageDialog.ShowError( "FileError_FilesLost", closeProjectCallback, null );
      } );
    }
  }
}
