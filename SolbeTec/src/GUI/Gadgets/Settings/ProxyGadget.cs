/*
 * Settings gadget that edits the shared proxy object NetworkProxy.ProxyClass through four text
 * boxes. Each box writes straight into that object and raises OnValueChanged, and a handler added
 * in Initialise switches the machine proxy_settings preference on whenever any box changes.
 * GetSettings saves the object, blanking its fields first when that preference is off, and then
 * reloads the boxes from NetworkProxy.ProxyClass.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using GMSProxy;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget( ePrefType.proxy_settings, null )]
	public class ProxyGadget : Grid, ISettingsGadget
	{
		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
		public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;

		private NetworkProxy networkProxy;

		public object GetSettings()
		{
			// With proxy use switched off, the address, credentials, domain and bypass list are
			// cleared before saving. If the layout was never created, networkProxy is still null,
			// and nothing is cleared or saved.
			if( PreferencesManager.Get< bool >( "machine.General Settings.Proxy Settings.proxy_settings", false ) == false && networkProxy != null )
			{
				networkProxy.proxy_text = "";
				networkProxy.username = "";
				networkProxy.password = "";
				networkProxy.domain = "";
				networkProxy.bypass = null;
			}
			networkProxy?.SaveProxySettings();
			UpdateProxyInput();
			// The saved values live in the proxy object rather than in this return value, which is
			// always true.
			return true;
		}

		public void Initialise( Preference _pref, GMOptionsBase _optionsResourceID )
		{
			OnRender.DoEveryTime( RenderContent );

			// Registered before AddLayout and LayoutCreated, so the boxes are wired as soon as the
			// layout is built.
			OnLayoutCreated.DoOnce( ThisLayoutCreated );

			OnValueChanged.DoEveryTime( ( string _ ) => 
			{
				PreferencesManager.Set( "machine.General Settings.Proxy Settings.proxy_settings", true );
			} );

			this.StyleName = "proxysettingsgadget_style";
			AddLayout( LayoutManager.RetrieveLayout( LayoutManager.RetrieveLayoutID( "settings_proxy_gadget" ) ) );

			LayoutCreated();
		}

		private void ThisLayoutCreated()
		{
			// Each field is copied into its box with ??, so a null field shows as empty text.
			networkProxy = NetworkProxy.ProxyClass;

			// Get the four text boxes, assign the proper text
			TextBox proxyAddress = this.FindGadget< TextBox >( "proxy_address_id" );
			proxyAddress.Text = networkProxy.proxy_text ?? "";
			proxyAddress.OnValueChanged.DoEveryTime( ( string value ) => 
			{
				networkProxy.proxy_text = value;
				// This runs only when proxy_text reads back empty straight after a non-empty value
				// was assigned; when the dialog closes, UpdateProxyInput reloads all four boxes
				// from NetworkProxy.ProxyClass.
				if( string.IsNullOrEmpty(networkProxy.proxy_text) && !string.IsNullOrEmpty(value) )
				{
					ConfirmDialog.ShowDialog("MessageDialog", ( ConfirmDialog.eResult _res) => { UpdateProxyInput(); }, "Proxy_Address_Error", "Proxy_Error_Title", null, true, -1, null);
				}
				OnValueChanged.Throw(value);
			} );

			TextBox proxyUsername = this.FindGadget<TextBox>("proxy_username_id");
			proxyUsername.Text = networkProxy.username ?? "";
			proxyUsername.OnValueChanged.DoEveryTime((string value) =>
			{
				networkProxy.username = value;
				OnValueChanged.Throw(value);
			});

			TextBox proxyPassword = this.FindGadget<TextBox>("proxy_password_id");
			proxyPassword.Text = networkProxy.password ?? "";
			proxyPassword.OnValueChanged.DoEveryTime((string value) =>
			{
				networkProxy.password = value;
				OnValueChanged.Throw(value);
			});

			TextBox proxyDomain = this.FindGadget<TextBox>("proxy_domain_id");
			proxyDomain.Text = networkProxy.domain ?? "";
			proxyDomain.OnValueChanged.DoEveryTime((string value) =>
			{
				networkProxy.domain = value;
				OnValueChanged.Throw(value);
			});
		}

		private void UpdateProxyInput()
		{
			// NetworkProxy.ProxyClass is read again before the boxes are filled, so they show
			// whatever it holds after saving.
			networkProxy = NetworkProxy.ProxyClass;
			// Get the four text boxes, assign the proper text
			TextBox proxyAddress = this.FindGadget<TextBox>("proxy_address_id");
			proxyAddress.Text = networkProxy.proxy_text ?? "";

			TextBox proxyUsername = this.FindGadget<TextBox>("proxy_username_id");
			proxyUsername.Text = networkProxy.username ?? "";

			TextBox proxyPassword = this.FindGadget<TextBox>("proxy_password_id");
			proxyPassword.Text = networkProxy.password ?? "";

			TextBox proxyDomain = this.FindGadget<TextBox>("proxy_domain_id");
			proxyDomain.Text = networkProxy.domain ?? "";
		}

		public void UpdateValue( Preference _pref )
		{
		}
	}
}
