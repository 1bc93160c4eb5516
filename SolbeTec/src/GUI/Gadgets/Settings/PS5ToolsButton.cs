/*
 * Base for a settings button that runs a tool for the PS5 platform settings. A click closes any
 * dialog still tracked, then either calls the subclass's RunTool on Windows or shows a warning
 * naming the expanded project directory on any other OS. One static dialog field is shared by all
 * instances and subclasses, and it is cleared either by the dialog's destroyed-callback or by
 * CloseMessageDialog.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Settings
{
	public abstract class PS5ToolsButton: Button, ISettingsGadget
	{
		private WeakEventStruct< InputValueChanged > m_backing_OnForceSave = new WeakEventStruct< InputValueChanged >();

		private static MessageDialog ms_messageDialog;

		public ref WeakEventStruct< InputValueChanged > OnForceSave { get { return ref m_backing_OnForceSave; } }

		Preference m_pref;

		/// <summary>
		/// Wires every click to EditClicked; _optionsResourceID is not used here.
		/// </summary>
		public virtual void Initialise( Preference _pref, GMOptionsBase _optionsResourceID )
		{
			OnButtonClick.DoEveryTime( new ButtonClick( EditClicked ) );
			m_pref = _pref;
		}


		private void EditClicked()
		{
			CloseMessageDialog();
			// The OS values are compared as ints, and any value other than Windows counts as not
			// supported.
			if( (int)global::Core.CoreOS.System.Platform.OSType != (int)global::Core.CoreOS.System.OSType.Windows )
			{
				ShowMacErrorDialog();
			}
			else
			{
				RunTool();
			}
		}

		protected abstract void RunTool();

		public object GetSettings()
		{
			return "";
		}

		private void ApplySettings()
		{
		}

		public void UpdateValue( Preference _pref )
		{
		}

		protected void ShowMacErrorDialog()
		{
			string[] projectDir = { MacroExpansion.Expand( "${project_dir}" ) };
			ms_messageDialog = MessageDialog.ShowWarning( "Dialog_Error", "Error_PS5TrophyEditor", projectDir, true, null, -1 );
			ms_messageDialog.OnDestroyed.DoEveryTime( new DestroyedCallback( OnErrorDialogDestroyed ) );
		}

		protected void ShowToolsErrorDialog( string _errorMessage, string fullPath )
		{
			// Subclasses use this to report a setup problem; fullPath is passed as the message
			// argument, and the relabelled OK button opens the preferences tree at the PS5
			// tools_dir entry.
			ms_messageDialog = MessageDialog.ShowLayout( "MessageDialogBigButton", "Options_PS5ToolsSetupError", _errorMessage, new string[] { fullPath }, true, null, -1, false );

			ms_messageDialog.OnDestroyed.DoEveryTime( new DestroyedCallback( OnErrorDialogDestroyed ) );

			ms_messageDialog.Button_OK.LocalisedLabel = "Options_PS5ToolsPreference";
			ms_messageDialog.Button_OK.OnButtonClick.DoEveryTime( new ButtonClick( () =>
			{
				Command.execute( "open_prefs_tree", "machine.Platform Settings.PS5.tools_dir" );
			} ) );

		}

		private void OnErrorDialogDestroyed(GUIBase _g)
		{
			// The identity check keeps a late destruction of a replaced dialog from clearing the
			// field while a newer dialog is tracked.
			if (_g == ms_messageDialog)
				ms_messageDialog = null;
		}

		private void CloseMessageDialog()
		{
			if (ms_messageDialog != null)
			{
				// Detaching the callback first stops Close from calling back into
				// OnErrorDialogDestroyed, so the field is reset here instead.
				ms_messageDialog.OnDestroyed.Remove( new DestroyedCallback( OnErrorDialogDestroyed ) );
				ms_messageDialog.Close(eWindowCloseReason.Cancel);
				ms_messageDialog = null;
			}
		}
	}
}
