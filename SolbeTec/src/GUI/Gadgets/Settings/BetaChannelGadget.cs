using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Settings
{

    /// <summary>	Betachannel agreement setting proxy. </summary>
    public class BetaChannelAgreementSettingProxy
    {
        /// <summary>	Gets or sets the agreement. </summary>
        ///
        /// <value>	The agreement. </value>
        public BetaChannelAgreementSetting Agreement { get; set; }

        /// <summary>	Default constructor. </summary>
        public BetaChannelAgreementSettingProxy()
        {
            Agreement = new BetaChannelAgreementSetting(); 
        }
    }

    /// <summary>	Beta channel agreement setting. </summary>
    public class BetaChannelAgreementSetting
    {
        /// <summary>	Gets or sets the status for the beta channel. </summary>
        /// <value>	The agreement. </value>
        [Prefs("agreement", "agreement", null, ePrefType.boolean)]
        public bool agreement { get; set; }

        /// <summary>	Default constructor. </summary>
        public BetaChannelAgreementSetting()
        {
            agreement = false;
        }
    }

    /// <summary>	Beta channel settings gadget. </summary>
    [SettingsGadget(ePrefType.beta_channel, typeof(BetaChannelAgreementSetting))]
    public class BetaChannelGadget : Grid, ISettingsGadget
    {
        /// <summary>	The settings. </summary>
        private BetaChannelAgreementSetting mSettings;

        /// <summary>
        /// The two acknowledgement check boxes must both be ticked before the agree toggle becomes
        /// active.
        /// </summary>
        private CheckBox mAccept1;
        private CheckBox mAccept2;
        private ToggleButton mIAgree;
        /// <summary>
        /// Set while a channel switch is waiting on a restart or exit dialog; it stops toggle
        /// events from being handled again and lets CloseCancelled know there is state to restore.
        /// </summary>
        private bool mIsRestarting = false;

        /// <summary>	The on value changed event store. </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        /// <summary>	The on force save event store. </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        /// <summary>
        /// The on value changed event. This Event is raised when the state changes
        /// This is always raised regardless of whether or not any listeners are present.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get { return ref m_backing_OnValueChanged; }
        }

        /// <summary>
        /// The on force save event. This event is only raised when a new value is typed into the text box,
        /// and forces the settings to save immediately, at the cost of potential performance.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get { return ref m_backing_OnForceSave; }

        }

        /// <summary>	Default constructor. </summary>
        public BetaChannelGadget()
        {
        }

        /// <summary>	Initialises this. </summary>
        /// <param name="_pref">			   	The preference. </param>
        /// <param name="_optionsResourceID">	char array resource identifier. </param>
        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "betachannelgadget_style";

            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(Gadget_LayoutCreated);

            // The preference value must be a BetaChannelAgreementSetting; any other type makes
            // this cast throw.
            mSettings = (BetaChannelAgreementSetting)_pref.value;

            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_betachannelgadget")), null);
            // The layout is added and created right away, so Gadget_LayoutCreated can run before
            // Initialise returns.
            LayoutCreated();

            // The command is registered under a fixed name and removed when the gadget is
            // destroyed, so a cancelled close can reset the controls.
            var closeCancelled = Command.add(CloseCancelled, "BetaChannelGadget_CloseCancelled", "request_close_cancelled", "Beta Channel Gadget close cancelled");

            OnDestroyed.DoEveryTime((GUIBase _g) =>
             {
                 Command.remove(closeCancelled);
             });
        }

        /// <summary>	Gadget layout created. </summary>
        private void Gadget_LayoutCreated()
        {
            mAccept1 = this.FindGadget<CheckBox>("corrupt", true);
            mAccept2 = this.FindGadget<CheckBox>("backup", true);
            mIAgree = this.FindGadget<ToggleButton>("agreement", true);

            // The toggle label shows the action available now: opt out when already on beta, opt
            // in otherwise.
            if (IDE.IsOptedIntoBeta)
            {
                mIAgree.LocalisedLabel = "beta_check_opt-out";
            }
            else
            {
                mIAgree.LocalisedLabel = "beta_check_opt-in";
            }

            Label boldLabel = this.FindGadget<Label>("boldlabel", true);
            // These three gadgets are used without null checks, so the layout must contain them.
            boldLabel.SetFont(boldLabel.FontName, boldLabel.FontSize, eAntiAliasMode.Normal, eFontStyleFlags.Bold);

            // The toggle starts inactive; ApplySettings activates it when the user is already
            // opted in.
            mIAgree.Deactivated = true;

            if (mSettings != null)
            {
                ApplySettings();
            }

            // Activates the toggle only when both boxes are ticked; unticking either one releases
            // a pressed toggle and deactivates it.
            var c = new InputValueChanged(delegate (string value)
            {
                if (mAccept1.Checked && mAccept2.Checked)
                {
                    mIAgree.Deactivated = false;
                }
                else
                {
                    if (mIAgree.Pressed)
                    {
                        mIAgree.ClickButton();
                    }
                    mIAgree.Deactivated = true;
                }
            });

            // Nothing is wired unless a listener is attached, so without one the check boxes never
            // activate the toggle.
            if (OnValueChanged.HasListeners)
            {
                if (mAccept1 != null)
                {
                    mAccept1.OnValueChanged.DoEveryTime(c);
                }

                if (mAccept2 != null)
                {
                    mAccept2.OnValueChanged.DoEveryTime(c);
                }

                if (mIAgree != null)
                {
                    mIAgree.OnButtonStateChange.DoEveryTime(delegate(bool value)
                    {
                        if (mIsRestarting)
                        {
                            return;
                        }

                        // All controls are locked while a switch is in progress; CloseCancelled
                        // unlocks them.
                        if (mIAgree != null)
                        {
                            mIAgree.Deactivated = true;
                        }
                            
                        if (mAccept1 != null)
                        {
                            mAccept1.ReadOnly = true;
                        }

                        if (mAccept2 != null)
                        {
                            mAccept2.ReadOnly = true;
                        }

                        var onBeta = value;
                        // A press that matches the current channel changes nothing, yet the
                        // controls still stay locked.
                        if (onBeta != IDE.IsOptedIntoBeta)
                        {
                            mIsRestarting = true;

                            Action switchChannel =  () =>
                            {
                                RuntimeFeedManager.SetBetaChannelActive(onBeta);

                                if (onBeta)
                                {
                                    List<string> analyticDetails = new List<string>();
                                    analyticDetails.Add("Opted-in");
                                    analyticDetails.Add(onBeta.ToString());

                                    IDE.Analytics_Send("beta_channel", analyticDetails.ToArray());
                                }
                            };

                            if (onBeta)
                            {
                                // Opting in asks for an IDE restart and hands over the switch to
                                // run as part of that request.
                                Command.execute("request_restart_ide", "beta_channel_warning", null, switchChannel);
                            }
                            else
                            {
                                // Opting out needs confirmation; OK switches the channel, opens
                                // the release notes and exits, while Cancel restores the controls.
                                ConfirmDialog.ShowDialog("OKCancelDialog", (_result) =>
                                    {
                                        if (_result == ConfirmDialog.eResult.OK)
                                        {  
                                            switchChannel();
                                            // Change channel and quit:
                                            IDE.OpenBrowser("https://releases.example/ReleaseNotes.html", true);
                                            Command.execute("request_exit_ide", false);

                                            // Send analytics
                                            List<string> analyticDetails = new List<string>();
                                            analyticDetails.Add(onBeta.ToString());
                                            IDE.Analytics_Send("beta_channel", analyticDetails.ToArray());
                                        }
                                        else
                                        {
                                            // Cancel
                                            CloseCancelled();
                                        }
                                    }, "beta_channel_downgrade");
                            }
                        }
                    });
                }
            }
        }

        public void CloseCancelled()
        {
            // Does nothing unless a switch was started, so an unrelated cancelled close leaves the
            // gadget alone.
            if (mIsRestarting)
            {
                if (mIAgree != null && mAccept1 != null && mAccept2 != null)
                {
                    bool onBeta = IDE.IsOptedIntoBeta;
                    mAccept1.Checked = onBeta;
                    mAccept1.ReadOnly = false;
                    mAccept2.Checked = onBeta;
                    mAccept2.ReadOnly = false;

                    mIAgree.Pressed = onBeta;
                    // Restores the controls to the current channel and recomputes whether the
                    // toggle is active, using the same rule as the check-box handler.
                    mIAgree.Deactivated = !(mAccept1.Checked && mAccept2.Checked);
                }
                mIsRestarting = false;
            }
        }


        /// <summary>	Applies the settings. </summary>
        private void ApplySettings()
        {
            if (mIAgree != null)
            {
                   
                mIAgree.Pressed = IDE.IsOptedIntoBeta;
                if (mIAgree.Pressed)
                {
                    mIAgree.Deactivated = false;
                    if (mAccept1 != null)
                    {
                        mAccept1.Checked = true;
                    }
                    if (mAccept2 != null)
                    {
                        mAccept2.Checked = true;
                    }
                }
                // Pushes the current opt-in state to the feed manager each time settings are
                // applied.
                RuntimeFeedManager.SetBetaChannelActive(IDE.IsOptedIntoBeta);
            }
        }

        /// <summary>	Gets the settings. </summary>
        /// <returns>	The settings. </returns>
        public object GetSettings()
        {
            UpdateSettings();

            return mSettings;
        }

        /// <summary>	Updates the preference. </summary>
        /// <param name="_pref">	The preference. </param>
        public void UpdateValue(Preference _pref)
        {
			// We expect fields to be in the format 'options_main.licensing.legal_agreement'.
			// Therefore we can split by '.' and get the last value.
			string[] parts = _pref.name.Split('.');
			// A name with no '.' yields the whole name as the field name.
			string fieldName = parts[parts.Length - 1];
			System.Reflection.PropertyInfo[] properties = typeof(BetaChannelAgreementSetting).GetProperties();

			// Iterate through our settings and match up the field we're interested in.
			foreach (System.Reflection.PropertyInfo p in properties)
			{
				// Properties without a Prefs attribute are skipped.
				Prefs attribs = p.GetCustomAttribute <Prefs>();
					
				if (attribs != null && attribs.full_name.Equals(fieldName))
				{
					// Copy the value into the custom setting object.
					SolbeTec.Core.Utils.Preferences.PreferencesManager.SetValue(_pref.value, mSettings, p);
					break;
				}
			}

            // Ensure settings match up with what the gadget is showing.
            ApplySettings();
        }

        /// <summary>	Updates the settings. Since we don't need to use the settings, do nothing. </summary>
        public void UpdateSettings()
        {
        }
    }
}
