/*
 * Settings button that converts a chosen file into a configuration file by running an external
 * command-line tool from the configured tools directory. Its preference parameters give the
 * relative destination path and an optional file-dialog filter. A click is ignored while an
 * earlier conversion is still running; otherwise any open error dialog is closed first. On
 * non-Windows systems an error dialog is shown instead. After a file is chosen, the tool's
 * existence is checked; if it is missing, a dialog offers to open the tools-directory preference.
 * The running process and the open error dialog are static, so every instance of this button
 * shares one of each.
 */
using System;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
	
	[SettingsGadget(ePrefType.xbox_service_config, null)]
	public class XBoxServiceConfigButton : Button, ISettingsGadget
	{
		//--------------------------------------------------------------------------------
		#region Member Variables
		
		private GMOptionsBase m_optionsID = null;
		
		private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

		private string m_relativeFilePath = "";
		private string m_fileFilter = "*";
		private string m_fileFilter_Localisation = "";
		private string m_value = "";

		/// <summary>
		/// Shared across all instances, so only one error dialog from these buttons is tracked at a
		/// time.
		/// </summary>
		private static MessageDialog ms_messageDialog = null;
		/// <summary>
		/// Shared across all instances, so a running conversion blocks clicks on every such button.
		/// </summary>
		private static CmdProcess ms_xceProcess = null;

		#endregion


		//--------------------------------------------------------------------------------
		#region Properties

		public ref WeakEventStruct<InputValueChanged> OnForceSave
		{
			get { return ref m_backing_OnForceSave; }
		}
		
		#endregion


		//--------------------------------------------------------------------------------
		#region Public Functions
        
		public virtual void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
		{
			m_optionsID = _optionsResourceID;
			OnButtonClick.DoEveryTime(XBoxServiceConfig_Process);
			StyleName = "settings_xbox_service_config_button";
			LocalisedLabel = _pref.Attributes.localised_description;
			UpdateValue(_pref);

			// Parameter 0 is the relative path; the filter pair at indices 1 and 2 is read only
			// when there are at least three parameters.
			var paramsLength = _pref.Attributes.parameters.Length;
			if(paramsLength > 0)
				m_relativeFilePath = _pref.Attributes.parameters[0] as string;
			
			if(paramsLength > 2)
			{
				m_fileFilter_Localisation = _pref.Attributes.parameters[1] as string;
				m_fileFilter = _pref.Attributes.parameters[2] as string;
			}

			OnDestroyed.DoOnce( delegate ( GUIBase _g ){ } );
		}
    
		private void XBoxServiceConfig_Process()
		{
			// A process that has already finished is discarded, and a new run may start.
			if(ms_xceProcess != null && ms_xceProcess.isRunning)
				return;
		
			ms_xceProcess = null;
			// Closes any earlier error dialog so that repeated clicks never stack dialogs.
			CloseMessageDialog();
		
			if(global::Core.CoreOS.System.Platform.OSType != eOSType.Windows)
			{
				ShowMacErrorDialog();
				return;
			}

			IOpenFileDialog dialog = FileSystem.OpenFileDialog();
			// With no localisation key, the dialog gets no filter, and m_fileFilter is not used.
			if(!string.IsNullOrEmpty(m_fileFilter_Localisation))
			{
				dialog.Filters.Add(new Tuple<string, string>( Language.GetString(m_fileFilter_Localisation), m_fileFilter ));
			}
			string destination = m_relativeFilePath;
			// Without an options resource, the raw relative path is used as the destination.
			if(m_optionsID != null)
			{
				destination = m_optionsID.GetConfigFilePath(m_relativeFilePath);
			}
			string fullDestination = MacroExpansion.Expand(destination);
			dialog.InitialDirectory = RalvoVel.GetDirectoryName(destination);
			
			dialog.ShowDialog( delegate ( object a, object b )
			{
				string source = (string)a;          
				// The case-insensitive comparison skips conversion when the chosen file is already
				// the destination.
				if(source.ToLower() != fullDestination.ToLower())
				{
					string relative_path = RalvoVel.Combine("bin", "xcetool.exe");
					string tools_path = PreferencesManager.GetSetting<string>("machine.Platform Settings.Xbox Series XS.tools_dir");
					string full_path = RalvoVel.Combine(tools_path, relative_path);
					
					FileSystem.FileExists(full_path, delegate(object _result, object _data)
						{
							if((FileError)_result != FileError.OK)
							{
								ShowToolsErrorDialog("Options_XBoxToolsSetupServiceConfigMessage", full_path);
								return;
							}
							
							GMProject project = m_optionsID?.project;
							// The options resource stays ignored until the process completes; the
							// completion handler unignores it whatever the exit code.
							project?.Watcher?.IgnoreResource( m_optionsID );
						
							// Paths are quoted, so paths containing spaces reach the tool as
							// single arguments, e.g. "in.json" -etx "out.config".
							ms_xceProcess = new CmdProcess( full_path,$"\"{source}\" -etx \"{fullDestination}\"");
							ms_xceProcess.OnCompletion.DoEveryTime(delegate( int _exitCode )
                            {
                                project?.Watcher?.UnignoreResource( m_optionsID );
                            });
							ms_xceProcess.RunAsync();
							// The stored value is set, and listeners notified, as soon as the
							// process starts, before the tool has finished.
							m_value = destination;
							
							if (OnValueChanged.HasListeners)
							{
								OnValueChanged.Throw(m_value);
							}
						});
				}
			}, 
			delegate(FileError a, string b, object c)
			{
				Log.WriteLine(eLog.Developer, "No file selected");
			});
		}
		
	
		public object GetSettings()
		{
			return m_value;
		}
	
	
		public void UpdateValue(Preference _pref)
		{
			// A preference value that is not a string makes the stored value null.
			m_value = _pref.value as string;
		}

		// ------------------------------------------------------------------------
		// Error Handling.
		protected void ShowMacErrorDialog( )
		{
			string[] str = new string[1];
			// The expanded project directory is the single argument for the error message.
			str[0] = MacroExpansion.Expand("${project_dir}");
			
			ms_messageDialog = MessageDialog.ShowWarning( "Dialog_Error" , "Error_XBoxTools" , str );
			ms_messageDialog.OnDestroyed.DoEveryTime(OnErrorDialogDestroyed);
		}

		protected void ShowToolsErrorDialog( string _errorMessage, string fullPath )
		{
			ms_messageDialog = MessageDialog.ShowLayout( "MessageDialogBigButton" , "Options_XBoxToolsSetupError" , _errorMessage, new []{fullPath} );
			ms_messageDialog.OnDestroyed.DoEveryTime(OnErrorDialogDestroyed);
			
			ms_messageDialog.Button_OK.LocalisedLabel = "Options_XBoxToolsPreference";
			ms_messageDialog.Button_OK.OnButtonClick.DoEveryTime(delegate
			{
				// The OK button opens the preferences tree at the same tools-directory setting
				// that produced the missing path.
				SolbeTec.Plugins.Command.execute("open_prefs_tree", "machine.Platform Settings.Xbox Series XS.tools_dir");
			});
		}
	
		private void OnErrorDialogDestroyed( GUIBase _g )
		{
			// Clears the shared reference only if it still points at this dialog, so closing an
			// older dialog cannot forget a newer one.
			if(_g == ms_messageDialog)
			{
				ms_messageDialog = null;
			}
		}
	
		private void CloseMessageDialog()
		{
			if(ms_messageDialog != null)
			{
				// The handler is removed before closing, and the field is cleared here directly.
				ms_messageDialog.OnDestroyed.Remove( OnErrorDialogDestroyed );
				ms_messageDialog.Close( eWindowCloseReason.Cancel );
				ms_messageDialog = null;
			}
		}

		#endregion
	}
}
