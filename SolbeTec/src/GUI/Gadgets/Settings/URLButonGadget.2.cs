/*
 * Settings gadget that shows one button which opens the URL held in a preference through the IDE.
 * On initialisation it builds its layout from a stored single-button template, labels the button
 * with the preference's description and registers for change notifications on the options
 * resource. Each notification, and each change to Deactivated, re-evaluates whether the button is
 * usable. The button is disabled whenever the gadget itself is deactivated or the preference value
 * converts to an empty string. Destroy unregisters the change handler.
 */
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Settings
{
	[SettingsGadget(ePrefType.url_button)]
	public class URLButonGadget : StackPanel, ISettingsGadget
	{

		//--------------------------------------------------------------------------------
		#region Member Variables

		private Preference m_pref = null;
		private GMOptionsBase m_optionsResourceID = null;

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

		#endregion


		//--------------------------------------------------------------------------------
		#region Properties

		public Button button { get; private set; }

		public ref WeakEventStruct<InputValueChanged> OnValueChanged
		{
			get { return ref m_backing_OnValueChanged; }
		}

		public ref WeakEventStruct<InputValueChanged> OnForceSave
		{
			get { return ref m_backing_OnForceSave; }
		}

		/// <summary>
		/// Re-read from the preference on every access, so it reflects edits made after
		/// initialisation.
		/// </summary>
		private string url
		{
			get { return m_pref.value.ToString(); }
		}

		private bool urlIsValid
		{
			get { return !string.IsNullOrEmpty(url); }
		}

		public override bool Deactivated
		{
			get { return base.Deactivated; }
			set
			{
				base.Deactivated = value;
				// This uses button, so it relies on the layout having been built.
				SetActiveDependingOnValue();
			}
		}

		#endregion


		//--------------------------------------------------------------------------------
		#region Public Functions

		public object GetSettings()
		{
			return url;
		}


		public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
		{
			m_pref = _pref;
			m_optionsResourceID = _optionsResourceID;
			// The layout must come first: it assigns button, which the next call dereferences.
			AddLayout();
			SetActiveDependingOnValue();
			StartWatchingForChanges();
		}


		private void AddLayout()
		{
			StyleName = "settings_long_button";
			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_singlebutton")));
			LayoutCreated();
			button = this.FindGadget<Button>("button");
			
			// If the layout has no gadget named "button", no label or click handler is attached.
			if (button != null)
			{
				button.LocalisedLabel = m_pref.Attributes.localised_description;
				button.OnButtonClick.DoEveryTime(OnButtonClick);
			}
		}


		public void OnButtonClick()
		{
			// Clicking with an empty value does nothing, even if the button were somehow enabled.
			if(urlIsValid)
			{
				IDE.OpenTormeViaBrowser(url);
			}
		}

		private void StartWatchingForChanges()
		{
			// The preference's first parameter must be an object array whose first element names
			// the watched property path.
			string path_to_watch = ((object[]) m_pref.Attributes.parameters)[0].ToString();
			m_optionsResourceID.StartWatchingForChange(OnUrlChanged, path_to_watch);
		}
    

		public void OnUrlChanged(object _sender, string _property)
		{
			SetActiveDependingOnValue();
		}


		private void SetActiveDependingOnValue()
		{
			button.Deactivated = Deactivated || !urlIsValid;
		}
	
	
		public override void Destroy()
		{
			base.Destroy();
			m_optionsResourceID.StopWatchingForChange(OnUrlChanged, Changeable.Wildcard);
		}
	
	
		public void UpdateValue(Preference _pref)
		{
		}
		#endregion
	}
}
