/*
 * A popup window that lets the user pick the type of an object variable from a column of radio
 * buttons, and shows options content for the chosen type underneath. The constructor starts
 * watching the property through BaseProperty and builds the frame. It also builds one radio button
 * per eObjectPropertyType name, then calls SetupFromType with the property's current type.
 * Selecting a radio button writes that type to the property. When the property reports a "varType"
 * change, BasePropertyChanged calls SetupFromType again, which rebuilds the options content only
 * if the type differs from the one shown. Destroy clears BaseProperty so the watcher is removed.
 */
using System;
using System.Collections.Generic;

using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    internal class InspectorObjVarOptionsWin : PopupWindow
    {
        /// <summary>
        /// Fixed pixel width for every radio button label; AutoSize is turned off below so all
        /// labels share this width.
        /// </summary>
        static int ms_rbLabelWidth = 82;

        protected IWindowInterface  WinInterface;
        private RadioButton[]       m_radioButtons;
        private GUIBase             m_optionsCell;
        private GUIBase             m_optionsContent;
        /// <summary>
        /// Set only when List or Resource content is shown, otherwise null.
        /// </summary>
        protected IOptionsHelper    m_optionsHelper;
        protected GMObjectProperty  m_baseProperty;

        public GMObjectProperty BaseProperty
        {
            get { return m_baseProperty; }
            // Moves the change watcher from the old property to the new one; the equality check
            // keeps the same property from being subscribed twice, and assigning null just
            // unsubscribes.
            protected set
            {
                if (m_baseProperty == value) return;
                if (m_baseProperty != null)
                {
                    m_baseProperty.StopWatchingForChange(BasePropertyChanged);
                }
                m_baseProperty = value;
                if (m_baseProperty != null)
                {
                    m_baseProperty.StartWatchingForChange(BasePropertyChanged);
                }
            }
        }

        /// <summary>
        /// Starts at -1 so that the first SetupFromType call, given any real type, builds content
        /// rather than returning early.
        /// </summary>
        protected eObjectPropertyType m_optionsType = (eObjectPropertyType)(-1);

        /// <summary>
        /// BaseProperty must be set before Init, which reads its varType and varName.
        /// </summary>
        public InspectorObjVarOptionsWin(GMObjectProperty _prop, IWindowInterface _wi)
        {
            WinInterface = _wi;
            DestroyOnClose = true;
            BaseProperty = _prop;
            _wi.SetOwner(this);
            Init();
        }

        public override void Destroy()
        {
            BaseProperty = null;
            base.Destroy();
        }

        private void Init()
        {
            #pragma warning disable 618
            StyleName = "ab_drop_shadow";
            m_clientStyle = "ab_borderless_client_panel";
            #pragma warning restore 618

            StyleName = "ins_objprop_option_win";
            LocaliseTitle = "ObjectEditor_WindowOptions";

            AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));
            OnLayoutCreated.Throw();

            GUIBase panel = WinInterface.CreateLayout("Inspector_ObjVarOptionsContent")[0] as GUIBase;
            ClientPanel.AddChildGadget(panel);

            StackPanel radioStack = panel.FindGadget<StackPanel>("radio_stack", true);
            m_optionsCell = panel.FindGadget("options_panel", true);

            // Radio button i stands for (eObjectPropertyType)i in SetupFromType, so enum values
            // are assumed to run 0..n-1 in declaration order.
            string[] propNames = Enum.GetNames(typeof(eObjectPropertyType));
            m_radioButtons = new RadioButton[propNames.Length];
            for (int i = 0; i < propNames.Length; ++i)
            {
                RadioButton rb  = new RadioButton();
                // Localisation keys are built from the enum name, e.g. "List" gives
                // "ListBoxEnum_eObjectPropertyType_List".
                string label    = "ListBoxEnum_eObjectPropertyType_" + propNames[i];
                string tooltip  = "Help_eObjectPropertyType_" + propNames[i];

                rb.Height = new GUIAlignmentInput(21f, eGUIAlignmentMode.Pixel);
                rb.LabelGadget.Width = new GUIAlignmentInput(ms_rbLabelWidth, eGUIAlignmentMode.Pixel);
                rb.LabelGadget.AutoSize = false;
                rb.StackOrder = eStackOrder.RightToLeft;
                rb.LocalisedLabel = label;
                var icon = new Image();
                icon.StyleName = "help_icon_listbox";
                icon.ToolTipLocalisationCaption = tooltip;
                rb.AddGadget(icon);
                m_radioButtons[i] = rb;

                radioStack.AddChildGadget(rb);
            }

            SetupFromType(BaseProperty.varType);

            if (WindowTitleBar != null)
            {
                WindowTitleBar.LocalisationArguments = new [] {BaseProperty.varName};
            }
        }

        /// <summary>
        /// Notifications from any other property are ignored; a "listItems" change only refreshes
        /// the helper while List content is shown.
        /// </summary>
        protected void BasePropertyChanged(object _sender, string _property)
        {
            GMObjectProperty prop = _sender as GMObjectProperty;
            if (prop == null || prop != BaseProperty) return;

            if (_property == "varType")
            {
                SetupFromType(prop.varType);
            }
            else if (_property == "listItems" && m_optionsType == eObjectPropertyType.List && m_optionsHelper != null)
            {
                m_optionsHelper.Update();
            }
        }

        private void SetupFromType(eObjectPropertyType _type)
        {
            for (int i = 0; i < m_radioButtons.Length; ++i)
            {
                var rb = m_radioButtons[i];
                // Listeners are cleared on every call so they don't pile up. Selected is set
                // before the new listener is attached, so this assignment cannot trigger a write
                // back to varType.
                rb.OnSelected.ClearListeners();
                // A fresh local per iteration, so each lambda captures its own type.
                eObjectPropertyType rbType = (eObjectPropertyType)i;
                rb.Selected = rbType == _type;
                rb.OnSelected.DoEveryTime(() =>
                {
                    m_baseProperty.varType = rbType;
                });
            }

            // The radio state above is refreshed on every call, but content is rebuilt only when
            // the type changes.
            if (_type == m_optionsType)
                return;

            m_optionsHelper = null;
            if (m_optionsContent != null)
                m_optionsContent.Destroy();

            // May be null if the layout is missing or fails to build; m_optionsType is still
            // updated, so the same type is not retried.
            m_optionsContent = CreateOptionsByType(_type);
            m_optionsType = _type;

            if (m_optionsContent != null)
            {
                m_optionsContent.BindModelObject(m_baseProperty);
                m_optionsCell.AddChildGadget(m_optionsContent);

                if (m_optionsType == eObjectPropertyType.List)
                {
                    m_optionsHelper = new ListOptions();
                }
                else if (m_optionsType == eObjectPropertyType.Resource)
                {
                    m_optionsHelper = new ResourceOptions();
                }

                if (m_optionsHelper != null)
                {
                    // The helper is set up only after the content has been bound and added to the
                    // options cell.
                    m_optionsHelper.Setup(WinInterface, m_optionsContent, m_baseProperty);
                }
            }
        }

        /// <summary>
        /// Loads the layout named after the type, e.g. "ObjEd_PropertyOptionsContent_Resource". An
        /// exception is printed and null is returned.
        /// </summary>
        private GUIBase CreateOptionsByType(eObjectPropertyType _type)
        {
            GUIBase result = null;
            try
            {
                List<IGadget> layout = WinInterface.CreateLayout("ObjEd_PropertyOptionsContent_" + _type);
                if (layout != null)
                {
                    result = layout[0] as GUIBase;
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException($"Failed to create layout for object property type '{_type}'", e);
            }
            return result;
        }
    }
}
