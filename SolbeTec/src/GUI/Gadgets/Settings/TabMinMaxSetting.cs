/*
 * Stores a tab width range as a "min,max" string preference and edits it with two integer text
 * boxes. TabMinMax formats and parses that string, falling back to 120 and 200 when the text is
 * missing or malformed. The gadget reads the string in Initialise and UpdateValue and writes it
 * back in GetSettings. When the user edits a box, its update handler pulls that box back to the
 * other box's value if the pair would cross, then raises OnValueChanged. UpdateValue sets
 * m_bIgnoreChange around its writes so those handlers neither clamp nor raise events.
 */
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.Settings
{
    public struct TabMinMax
    {
        public int Min { get; init; }
        public int Max { get; init; }

        public TabMinMax(int min, int max)
        {
            Min = min; Max = max;
        }

        /// <summary>
        /// Produces the same form FromString reads, e.g. Min 120 and Max 200 give "120,200".
        /// </summary>
        public override string ToString()
        {
            return $"{Min},{Max}";
        }

        /// <summary>
        /// Needs exactly two comma-separated fields that both parse as int, so "80,180" gives 80
        /// and 180, while null, "80", "80,180,200" or "a,180" all give the default 120,200.
        /// </summary>
        public static TabMinMax FromString(string str)
        {
            int min = 0;
            int max = 0;
            string[] split = str?.Split(",");
            if (split != null && split.Length == 2)
            {
                if (int.TryParse(split[0], out min) && int.TryParse(split[1], out max))
                {
                    return new TabMinMax() {Min = min, Max = max};
                }
            }
            return new TabMinMax() {Min = 120, Max = 200};
        }
    }


    [SettingsGadget(ePrefType.tab_min_max)]
    public class TabMinMaxSettingsGadget : StackPanel, ISettingsGadget
    {
        NumericTextBox m_minText;
        NumericTextBox m_maxText;

        /// <summary>
        /// True only while UpdateValue writes both boxes, so the OnUpdate handlers skip clamping
        /// and OnValueChanged for those writes.
        /// </summary>
        bool m_bIgnoreChange = false;

        #region ISettingsGadget Members

        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;


        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            TabMinMax minMax = TabMinMax.FromString(_pref.value as string);

            StackOrder = eStackOrder.TopToBottom;
            ResizeMode = eStackPanelResizeMode.ResizeHeight;

            {
                // Need these layouts to be different instances for the label callbacks to work
                GUIBase layout = LayoutManager.CreateLayout("settings_layout_text_int").FirstOrDefault() as GUIBase;
                // Max is added before min, so with TopToBottom stacking the max row appears above
                // the min row.
                m_maxText = layout.FindGadget<NumericTextBox>("setting_value", true);
                m_maxText.InputType = eNumericInputType.Integer;
                // Max accepts 100 to 250, while min below accepts 50 to 250.
                m_maxText.MinValue = 100;
                m_maxText.MaxValue = 250;
                Label maxLabel = layout.FindGadget<Label>("setting_label", true);
                maxLabel.LocalisationCaption = "ws_tab_max_width";
                AddChildGadget(layout);
            }

            {
                GUIBase layout = LayoutManager.CreateLayout("settings_layout_text_int").FirstOrDefault() as GUIBase;
                m_minText = layout.FindGadget<NumericTextBox>("setting_value", true);
                m_minText.InputType = eNumericInputType.Integer;
                m_minText.MinValue = 50;
                m_minText.MaxValue = 250;
                Label minLabel = layout.FindGadget<Label>("setting_label", true);
                minLabel.LocalisationCaption = "ws_tab_min_width";
                AddChildGadget(layout);
            }

            // These initial writes happen before the OnUpdate handlers below are subscribed, so a
            // stored pair with min above max is shown as stored.
            m_minText.Value = minMax.Min;
            m_maxText.Value = minMax.Max;
            
            m_maxText.OnUpdate.DoEveryTime(() =>
            {
                if (!m_bIgnoreChange)
                {
                    // Example: with min 150, entering 130 for max sets max back to 150, and
                    // OnValueChanged is still raised.
                    if (m_maxText.Value < m_minText.Value)
                    {
                        m_maxText.Value = m_minText.Value;
                    }
                    OnValueChanged.Throw(string.Empty);
                }
            });

            m_minText.OnUpdate.DoEveryTime(() =>
            {
                if (!m_bIgnoreChange)
                {
                    // Example: with max 180, entering 200 for min sets min back to 180.
                    if (m_minText.Value > m_maxText.Value)
                    {
                        m_minText.Value = m_maxText.Value;
                    }
                    OnValueChanged.Throw(string.Empty);
                }
            });
        }


        public object GetSettings()
        {
            // Both values are cast to int, and the result is returned as the string form, e.g.
            // "120,200".
            TabMinMax minMax = new TabMinMax((int)m_minText.Value, (int)m_maxText.Value);
            return minMax.ToString();
        }


        public void UpdateValue(Preference _pref)
        {
            // The flag must be set before both writes and cleared after them, or the first write
            // could be clamped against the stale value in the other box.
            m_bIgnoreChange = true;

            TabMinMax minMax = TabMinMax.FromString(_pref.value as string);
            m_minText.Value = minMax.Min;
            m_maxText.Value = minMax.Max;

            m_bIgnoreChange = false;
        }

        #endregion

        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        private WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new WeakEventStruct<InputValueChanged>();
    }
}
