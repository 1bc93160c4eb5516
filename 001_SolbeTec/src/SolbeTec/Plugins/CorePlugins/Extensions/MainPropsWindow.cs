/*
 * Builds two parts of an extension's property editor: a stack that shows one editable row per
 * option of an extension, and a checkbox table that maps target platforms to a bit mask. The stack
 * watches the extension and rebuilds its rows whenever its "options" list changes, reusing rows
 * whose option is still present, destroying rows for removed options and ordering the rest by
 * their index in the list. Each row watches its own option, relabelling itself, swapping its input
 * gadget when the option's type changes and collapsing when the option is hidden. The target table
 * reads and writes a long where bit n is set when the checkbox tagged with target key n is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Coconut.Base.Libs.GMLReference;
using SolbeTec.Core.Messages;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.ActionProxies;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.TabGroups;
using SolbeTec.GUI.Themes;
using SolbeTec.IDE;
using SolbeTec.Resources;
using SolbeTec.Resources.Actions;
using SolbeTec.Resources.Undo;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.Extensions
{
    class ExtensionConfigStack : StackPanel
    {
        IWindowInterface m_interface;

        /// <summary>
        /// Must run before the stack is used, because Update reads both m_interface and
        /// m_extension; rows are built straight away by PostSetup.
        /// </summary>
        public void SetupStack(IWindowInterface _interface, GMExtension _obj)
        {
            m_interface = _interface;
            m_extension = _obj;
            StackFlags = eStackFlags.SubItemOnly;
            PostSetup();
        }

        /// <summary>
        /// Rows are built directly first; later edits to the extension reach the stack through
        /// ExtensionChanged.
        /// </summary>
        void PostSetup()
        {
            Update();
            m_extension?.StartWatchingForChange(ExtensionChanged);
        }

        /// <summary>
        /// One row of the stack, bound to a single option; it is made from a layout by CreateNew,
        /// and its child gadgets are only found once the layout has been created.
        /// </summary>
        class OptionConfigItem : Grid
        {
            public IWindowInterface WinInterface {get;set;}

            public GMExtension Extension {get;set;}

            GUIBase m_contentPanel;
            Button m_buttonReset;
            Label m_displayLabel;
            GUIBase m_inputgadget;
            
            GMExtensionOption m_option;

            public GMExtensionOption Option
            {
                get{return m_option;}
                // Moves the change subscription from the old option to the new one, so a row never
                // listens to an option it no longer shows; assigning the same option again does
                // nothing.
                private set
                {
                    if(value == m_option)
                        return;
                    if(m_option!=null)
                        m_option.StopWatchingForChange(OptionChanged);
                    m_option = value;
                    if(m_option!=null)
                        m_option.StartWatchingForChange(OptionChanged);
                }
            }

            IOptionInputHelper m_inputHelper;

            /// <summary>
            /// Holds the type the current input gadget was built for; the initial -1 cast makes the
            /// first UpdateInputGadget call create a gadget whenever no option type has that value.
            /// </summary>
            eExtensionOptionType m_currentVarType = (eExtensionOptionType)(-1);

            public OptionConfigItem()
            {
                HandleMouseEvents = false;
                OnLayoutCreated+=Callback_LayoutCreated;
                // Subscribes to the project-wide configuration change; Destroy removes this
                // handler again.
                ProjectInfo.Current.OnActiveConfigChanged += ActiveConfigChanged;
            }

            /// <summary>
            /// Binding null and then the option again makes the input gadget reload its value for
            /// the newly active configuration.
            /// </summary>
            void ActiveConfigChanged(string _config)
            {
                m_inputgadget.BindModelObject(null);
                m_inputgadget.BindModelObject(Option);
            }

            /// <summary>
            /// Runs only once, since the handler removes itself; the height cached here is what
            /// UpdateVisibility restores when a hidden option becomes visible again.
            /// </summary>
            void Callback_LayoutCreated()
            {
                OnLayoutCreated.RemoveThis();
                m_contentPanel = FindGadget("content_panel");
                m_displayLabel = FindGadget<Label>("display_label");
                m_buttonReset = FindGadget<Button>("btn_reset");
                if (m_buttonReset != null)
                {
                    m_buttonReset.OnButtonClick += ResetConfigValue;
                }
                cachedConfigItemHeight = Height;
            }

            /// <summary>
            /// Drops the override stored for the active configuration; if there is no override map,
            /// or no entry for that configuration, nothing is rebound or saved.
            /// </summary>
            void ResetConfigValue()
            {
                if(m_option.ExternalConfigValues == null)
                    return;
                if(!m_option.ExternalConfigValues.Remove(ProjectInfo.Current.config))
                    return;
                UnbindModelObject();
                BindModelObject(Option);
                Extension.SaveExternalConfig();
            }

            GUIAlignmentInput cachedConfigItemHeight;
            
            void UpdateVisibility()
            {
                // Hidden options stay in the stack but are disabled and shrunk to zero absolute
                // height.
                RequestDisabled = Option.hidden;
                Height = Option.hidden ?
                    new GUIAlignmentInput(0, eGUIAlignmentMode.Absolute, true) : cachedConfigItemHeight;
            }

            void OptionChanged(object _sender, string _propertyname)
            {
                // Each property is matched in both its bare and its "GMExtensionOption."-prefixed
                // form. A type change needs a relabel and a new input gadget, name and default
                // changes only a relabel.
                switch(_propertyname)
                {
                    case "optType":
                    case "GMExtensionOption.optType": Update(); UpdateInputGadget(); break;
                    case "name":
                    case "GMExtensionOption.name":
                    case "displayName":
                    case "GMExtensionOption.displayName":
                    case "defaultValue":
                    case "GMExtensionOption.defaultValue": Update(); break;
                    case "description":
                    case "GMExtensionOption.description": m_displayLabel.ToolTipCaption = Option.description; break;
                    case "hidden":
                    case "GMExtensionOption.hidden": UpdateVisibility(); break;
                }
            }

            public override void Destroy()
            {
                m_option?.StopWatchingForChange(OptionChanged);
                if (ProjectInfo.Current!=null)
                {
                    ProjectInfo.Current.OnActiveConfigChanged -= ActiveConfigChanged;
                }
                base.Destroy();
            }

            /// <summary>
            /// Returns null and logs a critical message when the layout does not yield exactly one
            /// gadget or that gadget is not an OptionConfigItem. WinInterface and Extension are set
            /// before the three updates, because UpdateInputGadget passes WinInterface to the input
            /// helper.
            /// </summary>
            internal static OptionConfigItem CreateNew(string _layout, IWindowInterface _interface, GMExtension _extension, GMExtensionOption _option)
            {
                var gadgets = _interface.CreateLayout(_layout);
                if(gadgets == null || gadgets.Count!=1)
                {
                    YYDebug.BreakDebugger(null, "CreateNew", @"D:\a\SolbeTec\SolbeTec\SolbeTec\IDE\Plugins\CorePlugins\Extensions\MainPropsWindow.cs", 0x570);
                    Log.WriteLine(eLog.Critical, "Failed to create layout ExtensionEditor_OptionStackItem");
                    return null;
                }
                if ((gadgets[0] is OptionConfigItem stackitem) == false)
                {
                    YYDebug.BreakDebugger(null, "CreateNew", @"D:\a\SolbeTec\SolbeTec\SolbeTec\IDE\Plugins\CorePlugins\Extensions\MainPropsWindow.cs", 0x577);
                    Log.WriteLine(eLog.Critical, "No OptionStackItem in layout ExtensionEditor_OptionStackItem");
                    return null;
                }
                stackitem.WinInterface = _interface;
                stackitem.Extension = _extension;
                stackitem.Option = _option;

                stackitem.Update();
                stackitem.UpdateVisibility();
                stackitem.UpdateInputGadget();

                return stackitem;
            }

            void Update()
            {
                // Constant options show their default value in grey and cannot be reset; the
                // others show displayName, or name when displayName is empty, in white. For
                // example, displayName "" and name "api_key" give the caption "api_key".
                if(Option.optType == eExtensionOptionType.Constant)
                {
                    m_displayLabel.Caption = Option.defaultValue;
                    m_displayLabel.ContentColour = new Colour("#FF888888");
                    m_buttonReset.RequestDisabled = true;
                }
                else
                {
                    m_displayLabel.Caption = String.IsNullOrEmpty(Option.displayName) ? Option.name : Option.displayName;
                    m_displayLabel.ContentColour = new Colour("#FFFFFFFF");
                    m_buttonReset.RequestDisabled = false;
                }
                DirtyLayout();
            }

            /// <summary>
            /// The gadget and helper are recreated only when the option type differs from the one
            /// they were built for; otherwise the existing pair is set up again and rebound.
            /// </summary>
            void UpdateInputGadget()
            {
                if(m_currentVarType != Option.optType)
                {
                    if(m_inputgadget != null)
                    {
                        m_inputgadget.RemoveFromParent();
                        m_inputgadget.Destroy();
                    } 
                    m_currentVarType = Option.optType;
                    m_inputgadget = ExtensionOptionInputHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);
                    m_contentPanel.AddChildGadget(m_inputgadget);
                }
                m_inputHelper.Setup(WinInterface, m_inputgadget, Option, false);
                m_inputgadget.BindModelObject(Option);
                if(m_option==null)
                {
                    m_inputHelper.Revoke();
                    return;
                }
                m_inputHelper.Override();
            }
        }

        bool m_ignoreMovedEvent;

        GMExtension m_extension;

        /// <summary>
        /// Only a change to "options" triggers a rebuild; every other property change of the
        /// extension is ignored here.
        /// </summary>
        void ExtensionChanged(object _sender, string _propertyname)
        {
            if(ms_ignoreEvent)
                return;
            if(IgnoreNextEventFromThisObject)
                return;
            if(_propertyname == "options"){//The order of this list matters so just rebuild it from scratch
                Update();
            }
        }

        /// <summary>
        /// Static, so it is shared by all stacks: while it is true, ExtensionChanged returns early
        /// in every instance.
        /// </summary>
        internal static bool IgnoreNextEventFromThisObject = false;
        static bool ms_ignoreEvent;

        /// <summary>
        /// Rebuilds the rows: existing rows are reused for options still in the list, new rows are
        /// created for new options, rows whose option is gone are destroyed, and the result is
        /// sorted and re-added by position. For example, options [A, C] with rows for A and B keep
        /// row A, create row C, destroy row B, and place A at 0 and C at 1.
        /// </summary>
        void Update()
        {
            m_ignoreMovedEvent = true;
            var options = m_extension.options;
            var orderedItems = new List<GUIBase>();
            var existingItems = GetAllGadgets().OfType<OptionConfigItem>().ToList();
            if (options != null)
            {
                foreach (var opt in options)
                {
                    int existingIndex = existingItems.FindIndex(_r => _r.Option == opt);
                    if (existingIndex != -1)
                    {
                        var existing = existingItems.FirstOrDefault(_r => _r.Option == opt);
                        if (existingIndex > orderedItems.Count)
                            orderedItems.Add(existing);
                        else
                            orderedItems.Insert(existingIndex, existing);
                    }
                    else
                    {
                        var created = OptionConfigItem.CreateNew("ExtensionEditor_OptionConfigItem", m_interface, m_extension, opt);
                        orderedItems.Add(created);
                    }
                }
            }

            // When options is null, every existing row counts as removed and is destroyed.
            IEnumerable<GMExtensionOption> removedOptions = existingItems.Select(_item => _item.Option);
            if (options != null)
            {
                removedOptions = removedOptions.Where(_p => !options.Contains(_p));
            }
            foreach (var opt in removedOptions.ToList())
            {
                var stale = existingItems.FirstOrDefault(_item => _item.Option == opt);
                if (stale != null)
                    stale.Destroy();
            }

            // Sorting by option index makes the final order independent of how orderedItems was
            // assembled above.
            orderedItems.Sort(SortConfigItems);
            for (int i = 0; i < orderedItems.Count; i++)
            {
                AddChildGadget(orderedItems[i], i);
            }
            RequireRender = true;
            m_ignoreMovedEvent = false;
        }

        /// <summary>
        /// Returns the difference of the two options' list indices. For indices 3 and 1 the result
        /// is 2, so the first row sorts after the second; an option missing from the list gets -1
        /// and sorts to the front.
        /// </summary>
        int SortConfigItems(GUIBase _first, GUIBase _second)
        {
            var firstOption = GetStackItem(_first);
            var secondOption = GetStackItem(_second);
            var options = m_extension.options;
            int firstIndex = options == null ? -1 : options.IndexOf(firstOption);
            int secondIndex = options == null ? -1 : options.IndexOf(secondOption);
            return firstIndex - secondIndex;
        }

        /// <summary>
        /// Reads a row's option; the items passed in are expected to be OptionConfigItem rows.
        /// </summary>
        static GMExtensionOption GetStackItem(GUIBase item)
        {
            return (item as OptionConfigItem).Option;
        }

        public override void Destroy()
        {
            m_extension?.StopWatchingForChange(ExtensionChanged);
            base.Destroy();
        }
    }

    partial class TargetsTableListBox : TableListBox
    {
        public TargetsTableListBox()
        {
            HighlightSelected = false;
            AddTargetCheckboxes();
        }

        /// <summary>
        /// Reads the bound value again and reapplies it, so the checkboxes follow changes made
        /// elsewhere.
        /// </summary>
        public void Refresh()
        {
            object obj = RetrieveBoundProperty();
            SetFromBoundProperty(obj);
        }

        /// <summary>
        /// Adds one row per entry of Targets.TargetList, each holding a single checkbox whose Tag
        /// is the target key, later used as a bit position.
        /// </summary>
        void AddTargetCheckboxes()
        {
            foreach (KeyValuePair<int, string> target in Targets.TargetList)
            {
                // this is a bit ugly, but necessary to prevent tvos from appearing when not yet available
                if (CurrentUser.CanRunPlatform("tvos") == false)
                {
                    if (target.Key == (int)eTargets.tvOS)
                        continue;
                }


                CheckBox cb = new CheckBox();
                cb.LocalisedLabel = target.Value;
                cb.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Absolute);
                cb.Tag = target.Key;
                cb.HandleMouseEvents = false;
                GUIBase[] gadgets = { cb };
                GridLayout[] grid =
                {
                    new GridLayout(100, eGridLayoutMode.Weighted)
                };
                var row = AddRow(gadgets, grid);
                row.Tag = Language.GetString(target.Value); // Store the tag as the target name, it's used in sorting and filter
            }
            UpdateRowColouring();
            // Subscribed only after all rows exist.
            OnGadgetSelected += GadgetSelected;
        }

        /// <summary>
        /// Only a long is applied; any other value leaves the checkboxes as they were. For example,
        /// 5 (binary 101) checks the targets with keys 0 and 2 and clears the rest.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            if (_propertyValue is long)
            {
                long l = (long)_propertyValue;

                foreach (GUIBase item in Items)
                {
                    TableRow tableItem = item as TableRow;
                    if (tableItem != null)
                    {
                        CheckBox cb = tableItem.GetGadget(0) as CheckBox;
                        if (cb != null)
                        {
                            cb.Checked = ((l & 1L << (int)cb.Tag) != 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the mask from the checked boxes alone, starting from zero. Checking the targets
        /// with keys 1 and 3 gives 2 + 8 = 10; targets that have no row never set a bit.
        /// </summary>
        protected override void ApplyToBoundProperty()
        {
            long bitflags = 0;
            foreach (GUIBase item in Items)
            {
                TableRow tableItem = item as TableRow;
                if (tableItem != null)
                {
                    CheckBox cb = tableItem.GetGadget(0) as CheckBox;
                    if ((cb != null) && cb.Checked)
                    {
                        bitflags |= (1L << (int)cb.Tag);
                    }
                }
            }

            SetBoundProperty(bitflags);
        }

        /// <summary>
        /// Saved like any other gadget, with the MultiSelect setting added as a "multi_select"
        /// attribute.
        /// </summary>
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            var node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);

            node.SetAttribute("multi_select", MultiSelect.ToString());

            return node;
        }
    }
}
