/*
 * Builds two editor gadgets for an extension's settings. ExtensionConfigStack keeps one
 * OptionConfigItem per entry in the bound extension's options list: it reuses existing items,
 * creates missing ones from a layout, destroys those whose option is gone, and reorders its
 * children to match the list, redoing this whenever the extension reports an options change. Each
 * OptionConfigItem watches its own option and refreshes its label, visibility or input gadget
 * depending on which property changed, and rebinds its input when the active config changes.
 * TargetsTableListBox shows one checkbox row per target and maps the checkboxes to bits of a long
 * bound value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Utils;

using Color = SolbeTec.Core.Utils.Colour;
using Language = SolbeTec.Core.Utils.Language;
using Log = SolbeTec.Core.Utils.Log;
using eLog = SolbeTec.Core.Utils.eLog;
using YYDebug = SolbeTec.Core.Utils.YYDebug;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    /// <summary>
    /// SetupStack must run before the stack is used, since it supplies the interface and extension
    /// that Update reads.
    /// </summary>
    class ExtensionConfigStack : StackPanel
    {

        /// <summary>
        /// Passed to each new OptionConfigItem so it can create its layout and input gadgets.
        /// </summary>
        private IWindowInterface m_interface = null;

        /// <summary>
        /// One row of the stack, made from a layout by CreateNew. It holds a label, a reset button
        /// and a type-specific input gadget placed inside the "content_panel" gadget.
        /// </summary>
        class OptionConfigItem : Grid
        {

            public IWindowInterface WinInterface { get; set; } = null;

            public GMExtension Extension { get; set; } = null;

            /// <summary>
            /// The setter moves the change subscription from the old option to the new one; the
            /// equality check keeps a repeated assignment from subscribing twice. Only CreateNew
            /// assigns it.
            /// </summary>
            public GMExtensionOption Option
            {
                get { return m_option; }
                private set
                {
                    if (m_option == value) return;
                    m_option?.StopWatchingForChange(OptionChanged);
                    m_option = value;
                    m_option?.StartWatchingForChange(OptionChanged);
                }
            }

            /// <summary>
            /// Gadget lookups wait until the layout exists. The config-change subscription made
            /// here is removed in Destroy.
            /// </summary>
            public OptionConfigItem()
            {
                HandleMouseEvents = false;
                OnLayoutCreated.DoOnce(Callback_LayoutCreated);

                ProjectInfo.Current.OnActiveConfigChanged += ActiveConfigChanged;
            }

            /// <summary>
            /// Binding null and then Option again makes the input gadget reread its value for the
            /// newly active config.
            /// </summary>
            private void ActiveConfigChanged(string _config)
            {
                m_inputgadget.BindModelObject(null);
                m_inputgadget.BindModelObject(Option);
            }

            private void Callback_LayoutCreated()
            {
                m_contentPanel = FindGadget("content_panel");
                m_displayLabel = FindGadget<Label>("display_label");
                m_buttonReset = FindGadget<Button>("btn_reset");
                if (m_buttonReset != null) m_buttonReset.OnButtonClick.DoEveryTime(ResetConfigValue);

                // Kept so UpdateVisibility can restore the layout height after hiding has set it
                // to zero.
                cachedConfigItemHeight = Height;
            }

            /// <summary>
            /// Drops the external value stored for the current config; if there is none, returns
            /// without rebinding or saving. Otherwise it rebinds so the shown value refreshes, then
            /// saves the extension's external config.
            /// </summary>
            private void ResetConfigValue()
            {
                if (m_option.ExternalConfigValues == null) return;
                if (!m_option.ExternalConfigValues.Remove(ProjectInfo.Current.config)) return;
                this.UnbindModelObject();
                this.BindModelObject(Option);
                Extension.SaveExternalConfig();
            }

            private void UpdateVisibility()
            {
                RequestDisabled = Option.hidden;
                // A hidden option collapses to zero pixels and is disabled; showing it again
                // restores the cached layout height.
                Height = Option.hidden ? new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel) : cachedConfigItemHeight;
            }

            /// <summary>
            /// Property names arrive either bare or prefixed with "GMExtensionOption.", so both
            /// forms are matched. A type change also rebuilds the input gadget, because the gadget
            /// kind depends on the type; name, display name and default only change the label.
            /// Other names are ignored.
            /// </summary>
            private void OptionChanged(object _sender, string _propertyname)
            {
                switch (_propertyname)
                {
                    case nameof(GMExtensionOption.optType):
                    case nameof(GMExtensionOption) + "." + nameof(GMExtensionOption.optType):
                        Update();
                        UpdateInputGadget();
                        break;
                    case nameof(GMExtensionOption.name):
                    case nameof(GMExtensionOption) + "." + nameof(GMExtensionOption.name):
                    case nameof(GMExtensionOption.displayName):
                    case nameof(GMExtensionOption) + "." + nameof(GMExtensionOption.displayName):
                    case nameof(GMExtensionOption.defaultValue):
                    case nameof(GMExtensionOption) + "." + nameof(GMExtensionOption.defaultValue):
                        Update();
                        break;
                    case nameof(GMExtensionOption.description):
                    case nameof(GMExtensionOption) + "." + nameof(GMExtensionOption.description):
                        m_displayLabel.ToolTipCaption = Option.description;
                        break;
                    case nameof(GMExtensionOption.hidden):
                    case nameof(GMExtensionOption) + "." + nameof(GMExtensionOption.hidden):
                        UpdateVisibility();
                        break;
                }
            }

            /// <summary>
            /// Undoes both subscriptions; ProjectInfo.Current is checked because it can be null
            /// during teardown.
            /// </summary>
            public override void Destroy()
            {
                m_option?.StopWatchingForChange(OptionChanged);

                if (ProjectInfo.Current != null)
                {
                    ProjectInfo.Current.OnActiveConfigChanged -= ActiveConfigChanged;
                }
                base.Destroy();
            }

            private GMExtensionOption m_option;
            private eExtensionOptionType m_currentVarType = (eExtensionOptionType)(-1);             // So it creates on the first call to UpdateInputGadget
            private GUIBase m_contentPanel;
            private Button m_buttonReset;
            private Label m_displayLabel;
            private GUIBase m_inputgadget;
            private IOptionInputHelper m_inputHelper;
            private GUIAlignmentInput cachedConfigItemHeight;

            /// <summary>
            /// The layout must yield exactly one top-level gadget, and it must be an
            /// OptionConfigItem; otherwise this logs a critical error, breaks into the debugger and
            /// returns null. Interface, extension and option are assigned before the three update
            /// calls because those calls read them.
            /// </summary>
            static internal OptionConfigItem CreateNew(string _layout, IWindowInterface _interface, GMExtension _extension, GMExtensionOption _option)
            {
                var newlayout = _interface.CreateLayout(_layout);
                if ((newlayout == null) || (newlayout.Count != 1))
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Failed to create layout ExtensionEditor_OptionStackItem");
                    return null;
                }
                var result = newlayout[0] as OptionConfigItem;
                if (result == null)
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "No OptionStackItem in layout ExtensionEditor_OptionStackItem");
                    return null;
                }

                result.WinInterface = _interface;
                result.Extension = _extension;
                result.Option = _option;
                result.Update();
                result.UpdateVisibility();
                result.UpdateInputGadget();

                return result;
            }

            /// <summary>
            /// String options show their default value in grey with reset disabled. Other types
            /// show displayName, falling back to name when it is empty, in white with reset
            /// enabled. DirtyLayout requests a relayout because the caption may have changed size.
            /// </summary>
            private void Update()
            {
                if (Option.optType == eExtensionOptionType.String)
                {
                    m_displayLabel.Caption = Option.defaultValue;
                    m_displayLabel.ContentColour = new Color("#FF888888");
                    m_buttonReset.RequestDisabled = true;
                }
                else
                {
                    m_displayLabel.Caption = string.IsNullOrEmpty(Option.displayName) ? Option.name : Option.displayName;
                    m_displayLabel.ContentColour = new Color("#FFFFFFFF");
                    m_buttonReset.RequestDisabled = false;
                }
                DirtyLayout();
            }

            /// <summary>
            /// The input gadget is rebuilt only when the option type differs from the one it was
            /// built for; the new gadget is appended at the end of the content panel. Helper setup
            /// and binding run on every call, so a type-unchanged refresh still rebinds.
            /// </summary>
            private void UpdateInputGadget()
            {
                if (m_currentVarType != Option.optType)
                {
                    if (m_inputgadget != null)
                    {
                        m_inputgadget.RemoveFromParent();
                        m_inputgadget.Destroy();                        // We created it, so it is our responsibility to destroy.
                    }

                    m_currentVarType= Option.optType;
                    m_inputgadget = ExtensionOptionInputHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);

                    m_contentPanel.AddChildGadget(m_inputgadget, -1);
                }
                m_inputHelper.Setup(WinInterface, m_inputgadget, Option, false);
                m_inputgadget.BindModelObject(Option);

                // Override is applied when an option is bound, Revoke when none is.
                if (m_option == null)
                    m_inputHelper.Revoke();
                else
                    m_inputHelper.Override();
            }
        }

        /// <summary>
        /// Static, so it is shared by every stack; while either static flag is true,
        /// ExtensionChanged ignores all events.
        /// </summary>
        internal static bool IgnoreNextEventFromThisObject = false;
        private static bool ms_ignoreEvent = false;
        /// <summary>
        /// Raised for the duration of Update, while children are being re-added.
        /// </summary>
        private bool m_ignoreMovedEvent;

        private GMExtension m_extension = null;

        /// <summary>
        /// Clears the stack flags and builds the items before subscribing, so the first build does
        /// not depend on a change event.
        /// </summary>
        public void SetupStack(IWindowInterface _interface, GMExtension _obj)
        {
            this.m_interface = _interface;
            this.m_extension = _obj;

            this.StackFlags = eStackFlags.None;

            PostSetup();
        }

        private void PostSetup()
        {
            Update();

            m_extension?.StartWatchingForChange(ExtensionChanged);
        }

        /// <summary>
        /// Only a change to the options list triggers a rebuild; other extension properties are
        /// ignored.
        /// </summary>
        private void ExtensionChanged(object _sender, string _propertyname)
        {
            if (ms_ignoreEvent) return;

            if (IgnoreNextEventFromThisObject) return;

            switch (_propertyname)
            {
                case nameof(GMExtension.options):
                    Update();
                    break;
            }
        }

         /// <summary>
         /// Items are matched to options by reference. Matched items go to their old index, or are
         /// appended if that index is beyond the list; unmatched options get new items. The final
         /// sort sets the real order. Example: options [A,B,C] with current items [B,A]: A has
         /// index 1 &gt; 0, so it is appended, giving [A]; B is inserted at 0, giving [B,A]; C is
         /// new and appended, giving [B,A,C]; the sort then gives [A,B,C].
         /// </summary>
         private void Update()
        {
            m_ignoreMovedEvent = true;

            // Get our bound options
            var optList = m_extension.options;

            // Build a new config item ordering
            var sortedList = new List<GUIBase>();

            // Get our current list of config items in the order they appear in the stack
            var currentItems = GetAllGadgets().OfType<OptionConfigItem>().ToList();

            if (optList != null)
            {
                foreach (var opt in optList)
                {
                    // Search for this option in our current config items, if it is present get its index
                    int idx = currentItems.FindIndex(_r => _r.Option == opt);
                    if (idx != -1)
                    {
                        var cat = currentItems.FirstOrDefault(_r => _r.Option == opt);

                        if (idx > sortedList.Count)
                        {
                            sortedList.Add(cat);                                // The list is shorter than the index, append.
                        }
                        else
                        {
                            sortedList.Insert(idx, cat);                        // Insert at the appropriate location
                        }
                    }
                    else
                    {
                        // Create a new gadget for this option
                        var cgm = OptionConfigItem.CreateNew("ExtensionEditor_OptionConfigItem", m_interface, m_extension, opt);
                        sortedList.Add(cgm);
                    }
                }
            }

            // Now prune out items which are in our stack which are no longer in the list.
            foreach (var props in currentItems.Select(_item => _item.Option).Where(_p => optList?.Contains(_p) != true).ToList())
            {
                var cat = currentItems.FirstOrDefault(_item => _item.Option == props);
                cat?.Destroy();
            }

            sortedList.Sort(SortConfigItems);

            // Each child is added at its sorted position, so the stack order matches the options
            // list.
            for (int i = 0; i < sortedList.Count; ++i)
            {
                this.AddChildGadget(sortedList[i], i);
            }

            RequireRender = true;
            m_ignoreMovedEvent = false;
        }


        /// <summary>
        /// Compares by position in the options list, with -1 for a missing option or a null list.
        /// Example: positions 2 and 0 give 2, so a sorts after b.
        /// </summary>
        private int SortConfigItems(GUIBase a, GUIBase b)
        {
            var aOpt = GetStackItem(a);
            var bOpt = GetStackItem(b);
            var optList = m_extension.options;
            var aIdx = optList?.IndexOf(aOpt) ?? -1;
            var bIdx = optList?.IndexOf(bOpt) ?? -1;

            return aIdx - bIdx;
        }

        /// <summary>
        /// Every item passed in is expected to be an OptionConfigItem; any other gadget makes the
        /// cast null.
        /// </summary>
        private static GMExtensionOption GetStackItem(GUIBase item)
        {
            return (item as OptionConfigItem).Option;
        }

        /// <summary>
        /// Stops watching the extension so a destroyed stack no longer rebuilds on its changes.
        /// </summary>
        public override void Destroy()
        {
            m_extension?.StopWatchingForChange(ExtensionChanged);

            base.Destroy();
        }
    }

    partial class TargetsTableListBox : TableListBox
    {

        /// <summary>
        /// The checkbox rows are built once, here, from the target list.
        /// </summary>
        public TargetsTableListBox()
        {
            HighlightSelected = false;
            AddTargetCheckboxes();
        }

        /// <summary>
        /// Re-reads the bound value and resets every checkbox from it.
        /// </summary>
        public void Refresh()
        {
            var value = RetrieveBoundProperty();
            SetFromBoundProperty(value);
        }

        /// <summary>
        /// Each checkbox's Tag holds its target key, which is used as a bit index into the mask.
        /// The Apple TV row is skipped unless the user can run tvos. Each row's Tag holds the
        /// localised target name. The checkboxes take no mouse input, so row selection drives
        /// toggling.
        /// </summary>
        void AddTargetCheckboxes()
        {
            foreach (var target in Targets.TargetList)
            {
                if (!IDE.CurrentUser.CanRunPlatform("tvos") && target.Key == Targets.kTARGET_APPLE_TV)
                    continue;

                var cbox = new CheckBox();
                cbox.LocalisedLabel = target.Value;
                cbox.Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel);
                cbox.Tag = target.Key;
                cbox.HandleMouseEvents = false;
                GUIBase[] setup1 = { cbox };
                GridLayout[] setup2 = { new GridLayout(100.0f, eGridLayoutMode.RemainderProportion) };
                var row = AddRow(setup1, setup2);
                row.Tag = Language.GetString(target.Value);
            }
            UpdateRowColouring();
            OnGadgetSelected.DoEveryTime(GadgetSelected);
        }

        /// <summary>
        /// A click on a row toggles its target's checkbox (the checkboxes take no clicks
        /// themselves) and writes the mask back.
        /// </summary>
        void GadgetSelected(GUIBase _gadget, int _listIndex)
        {
            // Only rows whose first gadget is a checkbox are toggled.
            if (_gadget is TableRow row && row.GetGadget(0) is CheckBox cbox)
            {
                cbox.Checked = !cbox.Checked;
                ApplyToBoundProperty();
            }
        }

        /// <summary>
        /// Values that are not a long leave the checkboxes unchanged. Example: a key of 3 with
        /// flags 0b1010 tests bit value 8, which is set, so that box is checked.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            if (_propertyValue is long)
            {
                long flags = (long)_propertyValue;
                foreach (GUIBase gadget in Items)
                {
                    if (gadget is TableRow row)
                    {
                        if (row.GetGadget(0) is CheckBox cbox)
                        {
                            cbox.Checked = (bool)((flags & (1L << (int)cbox.Tag)) != 0);
                        }
                    }
                }
            }
        }

        protected override void ApplyToBoundProperty()
        {
            // The mask starts from the bound value, so targets without a row, such as a skipped
            // platform, keep their stored state.
            long flags = RetrieveBoundProperty() is long bound ? bound : 0;

            foreach (GUIBase gadget in Items)
            {
                if (gadget is TableRow row)
                {
                    if (row.GetGadget(0) is CheckBox cbox)
                    {
                        if (cbox.Checked)
                        {
                            // Example: a checked box with key 2 sets the bit with value 4, and
                            // clearing it removes only that bit.
                            flags |= 1L << (int)cbox.Tag;
                        }
                        else
                        {
                            flags &= ~(1L << (int)cbox.Tag);
                        }
                    }
                }
            }

            SetBoundProperty(flags);
        }

        /// <summary>
        /// Saves through the layout manager, then adds the multi_select setting as an attribute.
        /// </summary>
        public override System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
        {
            System.Xml.XmlElement result = SolbeTec.GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            result.SetAttribute("multi_select", MultiSelect.ToString());
            return result;
        }


    }

}
