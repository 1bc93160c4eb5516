using System;
using System.Reflection;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CorePlugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadgetAttribute(ePrefType.PREF_PLATFORM_DETECT_BUILD_TOOLS_VERSION, typeof(AndroidBuildToolsVersionGadget))]
	public class AndroidBuildToolsVersionGadget : Grid, ISettingsGadget
	{
		private bool m_settings;
		private ComboBox m_versionToUse;

		private string m_target;
		private int m_highestDetectedVersion = 0;

		private bool m_configured = false;

		//Event implementation
		public WeakEvent<InputValueChanged> OnValueChanged { get; set; }

		// Force a save of the gadget data.  Normally the default is to always save on lost_focus.  However, sometimes that is not possible where we are linked to externally updated data.
		public WeakEvent<InputValueChanged> OnForceSave { get; set; }

		#region Implementation of ISettingsGadget

		//Constructor

		public AndroidBuildToolsVersionGadget()
		{
		}

		public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
		{
			// The preference value must be a bool, or the cast throws.
			m_settings = (bool)_pref.value;

			if (_pref.name.Contains("Amazon Fire"))
			{
				m_target = "Amazon Fire";
			}

			else if (_pref.name.Contains("Android"))
			{
				m_target = "Android";
			}

			StyleName = "androidoptions_tools_version";

			//Grid Basics
			OnRender += RenderContent;

			//Triggers for post-initialization
			OnLayoutCreated += MyLayoutCreated;

			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_androidtoolsversion")));
			LayoutCreated();
		}

		private void MyLayoutCreated()
		{
			// The handler removes itself so that the list is built only once.
			OnLayoutCreated.RemoveThis();
			m_versionToUse = FindGadget<ComboBox>("versionToUse");

			if (null == m_versionToUse)
			{
				return;
			}

			GMAndroidOptions androidOptions = Common.GetPlatformOptions<GMAndroidOptions>();

			if (0 == m_highestDetectedVersion)
			{
				DetectHighestVersion();
			}

			// The usual GM default is to select the highest available SDK
			int targetSdk;

			// An unset or non-numeric target SDK falls back to the highest detected level.
			if (!Int32.TryParse(androidOptions.option_android_target_sdk, out targetSdk))
			{
				targetSdk = m_highestDetectedVersion;
			}

			// Add the API levels to the list
			if (0 == m_highestDetectedVersion)
			{
				Label l = new Label();
				l.LocalisationCaption = "ComboBox_FlagMode_NoneSelected";
				m_versionToUse.AddItem(l);
				m_versionToUse.SelectionListBox.SelectLastItem();
			}

			// Levels run from 1 up to the highest detected level. Tag holds the number as a
			// string, which UpdateVersions parses.
			for (int i = 1; i <= m_highestDetectedVersion; i++)
			{
				Label l = new Label("API Level " + i);
				l.Tag = i.ToString();
				m_versionToUse.AddItem(l);

				if (i == targetSdk)
				{
					m_versionToUse.SelectionListBox.SelectLastItem();
				}
			}

			m_versionToUse.OnSelectionChange += UpdateVersions;

			// Auto selection works under Amazon but not under Android
			if ("Android" == m_target && String.IsNullOrWhiteSpace(androidOptions.option_android_target_sdk))
			{
				// With no target SDK stored, the current selection is applied straight away so the
				// options receive values.
				UpdateVersions(m_versionToUse.SelectionListBox.GadgetSelections[0]);
			}

			if (m_settings)
			{
				ApplySettings();
			}

			// Set after setup, so any UpdateVersions call made during setup defers its refresh.
			m_configured = true;

			RetranslateEventsToGadgets(new GUIBase[] {
					m_versionToUse,
					FindGadget<Label>("setting_label") });
		}

		private void ApplySettings()
		{
		}

		public object GetSettings()
		{
			return m_settings;
		}

		public void UpdateValue(Preference _pref)
		{
			//Prefs attributes can have a '.' in them to denote a nested settings gadget where the FullName of the tStructBase object is specified
			string[] fullNamePieces = _pref.name.Split('.');
			// Only the last dot-separated piece is matched against the Prefs full names.
			string realFullName = fullNamePieces[fullNamePieces.Length - 1];

			foreach (PropertyInfo prop in typeof(AndroidBuildToolsVersionGadget).GetProperties())
			{
				Prefs propertyInfo = prop.GetCustomAttribute<Prefs>();
				if (null != propertyInfo && propertyInfo.full_name.Equals(realFullName))
				{
					PreferencesManager.SetValue(_pref.value, m_settings, prop);
					break;
				}
			}

			ApplySettings();
		}

		#endregion

		#region core functionality

		private void DetectHighestVersion()
		{
			m_highestDetectedVersion = Common.GetAndroidSDKLatestVersion(Preferences.android_preferences.sdk_location);
		}

		private void UpdateVersions(GUIBase _selection)
		{
			string strSelection = _selection.Tag as string;

			if (String.IsNullOrWhiteSpace(strSelection))
			{
				return;
			}

			// Strip the ".0" off the end
			string[] delims = new string[1] { "." };
			// Only the part before the first dot is used, so "23.0" gives 23. A non-numeric tag
			// makes Parse throw.
			int selection = Int32.Parse(strSelection.Split(delims, StringSplitOptions.RemoveEmptyEntries)[0]);
			GMAndroidOptions androidOptions = Common.GetPlatformOptions<GMAndroidOptions>();

			// The selection never exceeds the highest detected level.
			if (selection > m_highestDetectedVersion)
			{
				selection = m_highestDetectedVersion;
			}

			int target_sdk = selection;

			int minimum_sdk = selection;

			int support_sdk = selection;
			int min_support = 23; // For modern targets, assume that we are fine with Marshmallow at lowest

			int compile_sdk = selection;
			int min_compile = 23; // For modern targets, assume that we are fine with Marshmallow at lowest

			int minimum_API = 4;
			string build_tools = "23.0.2";
			string support_lib = "23.1.1"; // < 26

			if (minimum_sdk < 21)
			{
				minimum_sdk = 21;
			}

			// The compile SDK is held at 23 or higher. Above 23, build tools become "N.0.0", for
			// example 27 gives "27.0.0". From 28 up this is replaced below.
			if (compile_sdk <= min_compile)
			{
				compile_sdk = min_compile;
			}
			else
			{
				// This is in the correct format
				build_tools = compile_sdk.ToString() + ".0.0";
			}

			// Above 23, the support library version follows the same "N.0.0" form. At 23 or below
			// it stays "23.1.1".
			if (support_sdk <= min_support)
			{
				support_sdk = min_support;
			}
			else
			{
				support_lib = support_sdk.ToString() + ".0.0";
			}

			// minimum_API is 9 below 26, 14 for 26 and 27, and 16 from 28 up.
			if (target_sdk < 26)
			{
				minimum_API = 9;
			}

			// Google play set minimum API level to 26 on new apps only as of 8/2018
			else if (target_sdk < 28)
			{
				minimum_API = 14;
			}

			// Google play set minimum API level to 26 on all apps as of 11/2018
			else
			{
				minimum_API = 16;

				if (target_sdk < 30)
				{
					build_tools = "28.0.3";
				}
				else
				{
					// At some point these will be 29, and then 30, etc. so just leave it to automatically pick which one to use
					build_tools = "";
				}
			}

			androidOptions.option_android_build_tools = build_tools;
			androidOptions.option_android_support_lib = support_lib;
			androidOptions.option_android_target_sdk = target_sdk.ToString();
			androidOptions.option_android_compile_sdk = compile_sdk.ToString();
			androidOptions.option_android_minimum_sdk = minimum_API.ToString();

			// Once configured, the options refresh immediately. Before that, the refresh runs on
			// the next post-layout pass, and the handler then removes itself.
			if (m_configured)
			{
				Command.execute("refresh_options", new object[] { androidOptions });
			}
			else
			{
				// The options UI is probably still initializing. Wait until the context window has been created so we can modify it.
				WindowManager.OnPostLayout += delegate {
					WindowManager.OnPostLayout.RemoveThis();
					Command.execute("refresh_options", new object[] { androidOptions });
				};
			}
		}

		#endregion
	}
}
