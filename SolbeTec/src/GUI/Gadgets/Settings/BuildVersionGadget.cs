/*
 * Edits a BuildVersion preference through up to four numeric boxes loaded from the
 * "settings_layout_version" layout. Initialise reads an optional single parameter to choose a
 * mode, builds m_settings from the preference value and adds the layout.
 * BuildVersion_LayoutCreated then finds the boxes, destroys the ones the mode doesn't use, fills
 * the rest through ApplySettings and forwards change and deactivation events. GetSettings writes
 * the box values back into m_settings, and UpdateValue copies one named field into m_settings by
 * reflection and refreshes the boxes.
 */
using System;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings
{
    /// <summary>   A preference editor gadget, that allows the user to enter a build version. </summary>
    /// <remarks>Found by its class (a BuildVersion preference), not for every text preference.</remarks>
    [SettingsGadget(ePrefType.children, typeof(BuildVersion))]
    public class BuildVersionGadget : StackPanel, ISettingsGadget
    {
        /// <summary>
        /// A box the mode doesn't use is destroyed and set to null, so later code checks for null
        /// or tests the mode flags before touching it.
        /// </summary>
        NumericTextBox m_major, m_minor, m_build, m_revision;
        Label m_label;
        /// <summary>
        /// Both flags stay false unless the preference has exactly one parameter, and that keeps
        /// all four boxes.
        /// </summary>
        bool m_isMajorMinorBuildOnly = false;
        bool m_isMajorOnly = false;
        /// <summary>
        /// GetSettings returns this same object every time, after updating it from the boxes.
        /// </summary>
        BuildVersion m_settings;
        /// <summary>
        /// The preference description, kept until the layout exists and the label can show it.
        /// </summary>
        string m_localizedCaption;

        /// <summary>	The on value changed event store. </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        /// <summary>	The on force save event store. </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();

        /// <summary>
        /// The on value changed event. This Event is raised when a new value is set.
        /// This is always raised regardless of whether or not any listeners are present.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get { return ref m_backing_OnValueChanged; }
        }

        /// <summary>
        /// The on force save event. This event is only raised when the value is changed via the text box,
        /// and forces the settings to save immediately, at the cost of potential performance.
        /// </summary>
        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get { return ref m_backing_OnForceSave; }
        }

        /// <summary>   Default constructor. </summary>
        public BuildVersionGadget() { }

        /// <summary>   Initialises this object. </summary>
        /// <param name="_pref">                The preference. </param>
        /// <param name="_optionsResourceID">   Identifier for the options resource. </param>
        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            StyleName = "settings_gadget_stack_panel";
            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(BuildVersion_LayoutCreated);
            m_localizedCaption = _pref.Attributes.description;

            // Only a single parameter changes the mode. For example, {3} gives major, minor and
            // build, {1} gives major only, and any other value or number of parameters keeps all
            // four boxes. The parameter must be a boxed int or the casts throw.
            if (1 == _pref.Attributes.parameters.Count())
            {
                m_isMajorMinorBuildOnly = (int)_pref.Attributes.parameters[0] == 3;
                m_isMajorOnly = (int)_pref.Attributes.parameters[0] == 1;
            }

            // The flags are stored on m_settings as well, so the BuildVersion object itself
            // records which parts are in use.
            m_settings = new BuildVersion((BuildVersion)_pref.value);
            m_settings.majorminorbuild_only = m_isMajorMinorBuildOnly;
            m_settings.major_only = m_isMajorOnly;
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_version"));
            LayoutCreated();
        }

        /// <summary>   When the layout has been created. </summary>
        private void BuildVersion_LayoutCreated()
        {
            AcceptsFlow = false;
            m_major = this.FindGadget<NumericTextBox>("major", true);
            m_minor = this.FindGadget<NumericTextBox>("minor", true);
            m_build = this.FindGadget<NumericTextBox>("build", true);
            m_revision = this.FindGadget<NumericTextBox>("revision", true);
            m_label = this.FindGadget<Label>("setting_label", true);

            // The two flags can't both be true, because they come from the same parameter compared
            // with 3 and with 1.
            if (m_isMajorMinorBuildOnly == true)
            {
                m_revision.Destroy();
                m_revision = null;
            }
            else if (m_isMajorOnly == true)
            {
                // In major-only mode just m_major survives, and every later step skips the other
                // three boxes.
                m_revision.Destroy();
                m_revision = null;
                m_build.Destroy();
                m_build = null;
                m_minor.Destroy();
                m_minor = null;
            }

            if (m_label != null)
            {
                m_label.LocalisationCaption = m_localizedCaption;
            }

            // The boxes are filled before the handlers below are attached, so these first values
            // don't go out through them.
            ApplySettings();

            // Forwarding is wired only if something already listens at layout time. A listener
            // added later receives no box changes.
            if (OnValueChanged.HasListeners)
            {
                if (m_major != null)
                    m_major.OnValueChanged.DoEveryTime(
                            delegate(string value)
                            {
                                OnValueChanged.Throw(value);
                            });

                if (m_minor != null)
                    m_minor.OnValueChanged.DoEveryTime(
                            delegate(string value)
                            {
                                OnValueChanged.Throw(value);
                            });

                if (m_build != null)
                    m_build.OnValueChanged.DoEveryTime(
                            delegate(string value)
                            {
                                OnValueChanged.Throw(value);
                            });

                if (m_revision != null)
                    m_revision.OnValueChanged.DoEveryTime(
                            delegate(string value)
                            {
                                OnValueChanged.Throw(value);
                            });
            }

            // One handler per remaining box, so a deactivation change on the gadget is passed on
            // to each box's own event. The label is set directly instead.
            if (m_major != null)
                OnDeactivatedChange.DoEveryTime(
                        delegate(bool value)
                        {
                            m_major.OnDeactivatedChange.Throw(value);
                        });

            if (m_minor != null)
                OnDeactivatedChange.DoEveryTime(
                        delegate(bool value)
                        {
                            m_minor.OnDeactivatedChange.Throw(value);
                        });

            if (m_build != null)
                OnDeactivatedChange.DoEveryTime(
                        delegate(bool value)
                        {
                            m_build.OnDeactivatedChange.Throw(value);
                        });

            if (m_revision != null)
                OnDeactivatedChange.DoEveryTime(
                        delegate(bool value)
                        {
                            m_revision.OnDeactivatedChange.Throw(value);
                        });

            if (m_label != null)
                OnDeactivatedChange.DoEveryTime(
                        delegate(bool value)
                        {
                            m_label.Deactivated = value;
                        });
        }


        /// <summary>   Applies the settings. </summary>
        private void ApplySettings()
        {
            // The null checks skip destroyed boxes, so one method serves all three modes.
            if (m_settings != null)
            {
                if (m_major != null)
                    m_major.Value = m_settings.major;

                if (m_minor != null)
                    m_minor.Value = m_settings.minor;

                if (m_build != null)
                    m_build.Value = m_settings.build;

                if (m_revision != null)
                    m_revision.Value = m_settings.revision;
            }
        }

        /// <summary>   Gets the settings. </summary>
        /// <returns>   The settings. </returns>
        public object GetSettings()
        {
            // Fields with no box keep whatever m_settings already held. For example, in
            // major/minor/build mode, revision keeps the value from the preference or from
            // UpdateValue.
            m_settings.major = (int)m_major.Value;
            if (m_isMajorOnly == false)
            {
                m_settings.minor = (int)m_minor.Value;
                m_settings.build = (int)m_build.Value;
                if (m_isMajorMinorBuildOnly == false)
                    m_settings.revision = (int)m_revision.Value;
            }

            return m_settings;
        }

        public void UpdateValue(Preference _pref)
        {
            // Only the text after the last '.' is matched, so a name like "a.b.c" matches the
            // property whose Prefs full_name is "c". A name with no '.' is matched whole.
            string[] parts = _pref.name.Split('.');
            string fieldName = parts[parts.Length - 1];
            System.Reflection.PropertyInfo[] properties = typeof(BuildVersion).GetProperties();

            foreach (System.Reflection.PropertyInfo p in properties)
            {
                Prefs attribs = p.GetCustomAttribute<Prefs>();
                // The first match wins. If nothing matches, m_settings is unchanged but
                // ApplySettings still runs.
                if (attribs != null && attribs.full_name.Equals(fieldName))
                {
                    SolbeTec.Core.Utils.Preferences.PreferencesManager.SetValue(_pref.value, m_settings, p);
                    break;
                }
            }

            // Copies the updated m_settings back into the boxes that still exist.
            ApplySettings();
        }
    }
}
