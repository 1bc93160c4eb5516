/*
 * Settings gadget for a folder path that shows whether required entries exist inside the chosen
 * folder. Initialise splits the preference parameters into path checks and commands, stores the
 * starting value, and then builds the layout. The layout's creation callback wires the text box,
 * the check label and a browse button. Each text change runs DoCheck, which updates the found or
 * not-found label and raises OnValueChanged; the handler registered in Initialise then runs every
 * stored command with the current text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget(ePrefType.text_path, null)]
	public class PathWithCheckGadget : StackPanel, ISettingsGadget
	{
		private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

		public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

		/// <summary>
		/// Holds the starting text for the box, which stays empty unless UpdateValue receives a
		/// non-empty string.
		/// </summary>
		private string m_text = "";
		private List<string> m_commands = new List<string>();
		private List<string> m_checkPath = new List<string>();
		private Label m_checkingLabel;
		private Label m_settingLabel;
		private TextBox m_textbox;
		private int counter = 0;

		public PathWithCheckGadget()
		{
		}

		/// <summary>
		/// Every check must pass, so an empty check list reports found. For example, an entry
		/// "dir:bin" with val "C:\sdk" tests Directory.Exists("C:\sdk\bin"). Entries with dir: are
		/// not macro-expanded, while all other entries are expanded and tested as files.
		/// </summary>
		private void DoCheck( string val )
		{
			bool found = true;
			foreach ( var check in m_checkPath )
			{
				if ( check.StartsWith( "dir:" ) )
				{
					found = found && Directory.Exists( Path.Combine( val, check.Substring( 4 ) ) );
				}
				else
				{
					var checkPath = MacroExpansion.Expand( check );
					found = found && File.Exists( Path.Combine( val, checkPath ) );
				}
			}

			if ( found )
			{
				m_checkingLabel.LocalisationCaption = "PathCheck_Found";
				m_checkingLabel.StyleName = "settings_check_okay";
			}
			else
			{
				m_checkingLabel.LocalisationCaption = "PathCheck_NotFound";
				m_checkingLabel.StyleName = "settings_check_fail";
			}

			// throw the input along
			if ( OnValueChanged.HasListeners )
				OnValueChanged.Throw( new object[]{ val } );
		}

		private void PathCheck_LayoutCreated()
		{
			m_settingLabel = FindGadget<Label>( "setting_label" );
			m_checkingLabel = FindGadget<Label>( "checking_label" );
			m_textbox = FindGadget<TextBox>( "setting_value" );

			// do other checks.
			m_textbox.OnTextChanged.DoEveryTime( DoCheck );

			// do paths.
			m_textbox.Text = m_text;

			// The box rejects the platform's invalid path characters, and typing one triggers the
			// invalid-filename tooltip.
			m_textbox.InvalidChars = new string(System.IO.Path.GetInvalidPathChars());
			m_textbox.OnInvalidCharsDetected.DoEveryTime( ShowInvalidCharactersTooltip );
			// configure the button
			var btn = FindGadget( "setting_button" ) as Button;
			if ( btn != null )
			{
				btn.OnButtonClick.DoEveryTime(
					() =>
					{
						String dirName;
						// If the current text makes GetDirectoryName throw ArgumentException, the
						// folder dialog opens with an empty initial directory.
						try
						{
							dirName = RalvoVel.GetDirectoryName( m_textbox.Text );
						}
						catch( ArgumentException )
						{
							dirName = "";
						}

						IOpenFileDialog iofd = FileSystem.OpenFileDialog();
						iofd.Filters.Add( new Tuple< string, string >( Language.GetString( "FileFilters_All" ), "*.*" ) );
						iofd.MultiSelect = false;
						iofd.InitialDirectory = dirName;
						iofd.SelectFolder = true;
						// Only the first selected folder is used; a null or empty result leaves
						// the text unchanged, and the error callback does nothing.
						iofd.ShowDialog( ( result, r ) =>
						                 {
							                 List<string> files = result as List<string>;
							                 if ( files != null && files.Count > 0 )
							                 {
								                 m_textbox.Text = files[ 0 ];
							                 }
						                 }, ( e, f, o ) =>
						                    {
						                    } );
					} );
			}
		}
		
		private void ShowInvalidCharactersTooltip()
		{
			ToolTipInfo tooltipInfo = new ToolTipInfo();
			tooltipInfo.LocalisationCaption = "IDETooltip_InvalidFilename";
			ToolTip.ActivateToolTip(m_textbox, tooltipInfo, 2000);
		}
		
		public void Initialise( Preference _pref, GMOptionsBase _optionsResourceID )
		{
			// Set the style before the controls are created, or they can't inherit any properties from the style
			this.StyleName = "settings_gadget_stack_panel";

			// This is registered before AddLayout and LayoutCreated below, so the text box and
			// labels already exist when Initialise continues past those calls.
			OnLayoutCreated.DoOnce( PathCheck_LayoutCreated );

			// get the files to check
			foreach ( object str in (object[])_pref.Attributes.parameters )
			{
				// Non-string parameters are skipped; a leading @ marks a command that is stored
				// without the @, so "@refresh" is stored as "refresh".
				string s = str as string;
				if ( s != null )
				{
					if ( !s.StartsWith( "@" ) )
						m_checkPath.Add( s );
					else
						m_commands.Add( s.Substring( 1 ) );
				}
			}

			OnValueChanged.DoEveryTime( 
				( string U ) =>
					{
						foreach ( string str in m_commands )
						{
							Command.execute( str, m_textbox.Text );
						}
					} );

			// UpdateValue must run before the layout is created, because the creation callback
			// copies m_text into the box.
			UpdateValue( _pref );
			LayoutManager.AddLayout( this, LayoutManager.RetrieveLayoutID( "settings_layout_path_with_check" ) );
			LayoutCreated();

			// The caption falls back from the localised description, to the plain description, to
			// the preference name.
			if ( m_settingLabel != null )
			{
				if ( !string.IsNullOrEmpty( _pref.Attributes.localised_description ) )
					m_settingLabel.LocalisationCaption = _pref.Attributes.localised_description;
				else if ( !string.IsNullOrEmpty( _pref.Attributes.description ) )
					m_settingLabel.Caption = _pref.Attributes.description;
				else
					m_settingLabel.Caption = _pref.Attributes.name;
			}
		}

		public object GetSettings()
		{
			// Reads the box directly, so the layout must have been created first.
			return m_textbox.Text;
		}

		public void UpdateValue( Preference _pref )
		{
			String prefvalue = _pref.value as String;

			// prevent null being set into the textbox.
			if ( !string.IsNullOrEmpty( prefvalue ) )
				m_text = prefvalue;
		}
	}
}
