/*
 * Settings gadget for a numeric ID entered as text. Initialise stores the preference value and
 * builds the layout. The creation callback fills the box and, only when OnValueChanged already has
 * listeners, attaches a handler that accepts whole numbers and restores the last accepted text
 * otherwise. GetSettings returns that last accepted string.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget( SolbeTec.Core.Utils.Preferences.ePrefType.steam_id, null)]
	public class SteamIdGadget : StackPanel, ISettingsGadget
	{
		private WeakEventStruct< InputValueChanged > m_backing_OnValueChanged = new WeakEventStruct< InputValueChanged >();
		private WeakEventStruct< InputValueChanged > m_backing_OnForceSave = new WeakEventStruct< InputValueChanged >();

		public ref WeakEventStruct< InputValueChanged > OnValueChanged => ref m_backing_OnValueChanged;
		public ref WeakEventStruct< InputValueChanged > OnForceSave => ref m_backing_OnForceSave;

		private string m_setting;
		private TextBox m_textbox;
		private Label m_label;


		public SteamIdGadget()
		{
		}

		public void Initialise( Preference _pref, GMOptionsBase _optionsResourceID )
		{
			// Set the style before the controls are created, or they can't inherit any properties from the style
			this.StyleName = "settings_gadget_stack_panel";

			OnRender.DoEveryTime(this.RenderContent);

			OnLayoutCreated.DoOnce( SteamId_LayoutCreated );
			// Null when the preference value is not a string.
			m_setting = _pref.value as string;

			OnDestroyed.DoOnce( (g) =>
			                    {
			                    } );

			LayoutManager.AddLayout( this, LayoutManager.RetrieveLayoutID( "settings_layout_steam_id" ) );
			LayoutCreated();
		}

		private void SteamId_LayoutCreated()
		{
			AcceptsFlow = (false);

			m_textbox = FindGadget<TextBox>( "setting_value" );
			m_label = FindGadget<Label>( "setting_label" );
            m_label.LocalisationCaption = "ggs_steam_id";

            m_textbox.Text = m_setting;

			ApplySettings();

			// This check runs once, at layout creation, so the edit handler is attached only if
			// listeners were added before Initialise, as CreateGadget does when given a handler;
			// without listeners, edits never reach m_setting.
			if ( OnValueChanged.HasListeners )
			{
				m_textbox.OnValueChanged.DoEveryTime( (value) =>
					                                       {
						                                       int val = 0;
						                                       // For example, with "123" stored, typing "12a",
						                                       // clearing the box or entering "3000000000" (above
						                                       // 2147483647) fails parsing, so the box is reset to
						                                       // "123" and "123" is thrown again.
						                                       if (!int.TryParse(value, out val))
						                                       {
							                                       value = m_setting;
							                                       m_textbox.Text = value;  // Reset to prev known value
						                                       }
						                                       OnValueChanged.Throw(value);
						                                       m_setting = value;
						                                       m_textbox.SetTextCursorToEnd();
					                                       } );
			}
		}

		private void ApplySettings()
		{
			// The stored value is copied into the box only when it parses as an int, so a null or
			// non-numeric value leaves the box as it is.
			if ( m_setting != null )
			{
				int val = 0;
				if ( int.TryParse( m_setting, out val ) )
					m_textbox.Text = m_setting;
			}
		}

		public object GetSettings()
		{
			return m_setting;
		}

		public void UpdateValue( Preference _pref )
		{
			// The stored value is replaced even when it is not numeric, so GetSettings returns it
			// while the box keeps its old text.
			m_setting = _pref.value as string;
			ApplySettings();
		}
	}
}
