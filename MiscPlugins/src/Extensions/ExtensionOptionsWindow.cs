/*
 * Shows an extension's options as rows of a table and keeps the rows in step with the extension's
 * option list. SetupEditor stores the interface and extension and calls PostSetup. PostSetup
 * builds the header and buttons, fills the rows through Update, and then watches the extension for
 * changes to "options". When the user drags rows into a new order, the option list is rewritten as
 * an undoable action. Update sets m_ignoreMovedEvent while it moves rows itself, so its own moves
 * are not recorded as user edits. SaveLayout and RestoreLayout store and restore the window's
 * geometry and the table layout under an "Options" XML element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    public class ExtensionOptionsWindow : Window
    {
        private IWindowInterface m_interface;
        private TableGadget m_table;
        
        /// <summary>
        /// Static flag: while it is set, ExtensionChanged ignores every change event in every
        /// instance of this window.
        /// </summary>
        internal static bool IgnoreNextEventFromThisObject;
        private static bool ms_ignoreEvent;
        /// <summary>
        /// Set for the whole of Update so that ListBoxReordered ignores the moves Update makes
        /// itself.
        /// </summary>
        private bool m_ignoreMovedEvent;

        private GMExtension m_extension;
        
        private void Callback_LayoutCreated()
        {
            // The header and buttons are only built when the layout contains the "table_options"
            // table; without it, later calls that use m_table would find it null.
            m_table = FindGadget<TableGadget>("table_options");

            if (m_table != null)
            {
                m_table.ListBox.HighlightSelected = false;
                CreateLayout();
            }
        }

        private void CreateLayout()
        {
            HelpTag = "object_editor#object_variables";

            /*
            * Header for the table
            */
            string[] tableHeaderNames = new string[]
            {
                /*(text)*/"ExtensionEditor_Option_Name",
                /*(text)*/"ExtensionEditor_Option_Default",
                /*(text)*/"ExtensionEditor_Option_Type",
                /*(text)*/"ExtensionEditor_Option_Extras"
            };

            GUIBase [] listGadget = new GUIBase[tableHeaderNames.Length];

            for (int i = 0; i < tableHeaderNames.Length; i++)
            {
                GUIBase holder = new GUIBase();
                
                Label name = new Label
                {
                    StyleName = "extension_options_header_label",
                    LocalisationCaption = tableHeaderNames[i]
                };

                Image helpIcon = null;
                // A help icon is added only when a "_Tooltip" localisation string exists for that
                // column.
                if (Language.HasString(tableHeaderNames[i] + "_Tooltip"))
                {
                    helpIcon = new Image
                    {
                        StyleName = "help_icon",
                        ToolTipLocalisationCaption = tableHeaderNames[i] + "_Tooltip"
                    };

                    helpIcon.StyleName = "extension_options_header_icon";

                    holder.OnLayoutUpdate.DoEveryTime((_upd, rect, clip) =>
                    {
                        // The icon hides when the column is narrow. For example, a 40-wide label
                        // and a 16-wide icon need (40+16)*1.5 = 84, so a column narrower than 84
                        // disables the icon.
                        helpIcon.RequestDisabled = rect.w < (name.RelativeContentRect.w + helpIcon.RelativeContentRect.w) * 1.5f;
                    });
                }

                holder.AddChildGadget(name);
                
                if (helpIcon != null)
                {
                    holder.AddChildGadget(helpIcon);
                }

                listGadget[i] = holder;
            }
            m_table.SetHeadings(listGadget);
            m_table.SetHeaderStyle("extension_options_table_header");

            m_table.ListBox.OnGadgetMoved.DoEveryTime(ListBoxReordered);

            // The splitter returned by FindSplitter(0, 3) stops handling mouse events.
            GridSplitter spltr = m_table.Header.FindSplitter(0, 3);
            if (spltr != null)
            {
                spltr.HandleMouseEvents = false;
            }

            Button addButton = FindGadget<Button>("button_add");
            if (addButton != null)
            {
                addButton.OnButtonClick.DoEveryTime(() =>
                {
                    // A new option is created at once, and its row's name box gets focus without
                    // panning the view.
                    GMExtensionOption opt = m_extension.CreateOption();
                    FocusVariableEntry(opt, false);
                });
            }

            Button addSectionButton = FindGadget<Button>("button_add_section");
            if (addSectionButton != null)
            {
                addSectionButton.OnButtonClick.DoEveryTime(() =>
                {
                    GMExtensionOption newOption = m_extension.CreateOption();
                    // Section headers are Label options, named uniquely from the base
                    // "__extOptLabel".
                    newOption.optName = m_extension.GetUniqueOptionName("__extOptLabel", newOption);
                    newOption.optType = eExtensionOptionType.Label;
                    FocusVariableEntry(newOption, false);
                });
            }
        }

        #region Externals

        public void SetupEditor(IWindowInterface _interface, GMExtension _obj)
        {
            m_interface = _interface;
            m_extension = _obj;

            PostSetup();
        }

        /// <summary>
        /// The matching row is found by reference equality with the option. If it exists, the list
        /// scrolls to it, the name text is selected and focused, and the view pans to this window
        /// when _dopan is true. Nothing happens if the row has not been created yet.
        /// </summary>
        public void FocusVariableEntry(GMExtensionOption _res, bool _dopan = true)
        {
            var row = m_table.GetRows().ToList().Find(_row => {

                GMExtensionOption opt = GetTableOption(_row);
                if (opt != null && opt == _res)
                {
                    return true;
                }
                return false;
            });
            
            if (row != null)
            {
                m_table.ListBox.ScrollToItem(row);

                DnDExpressionInput nameexpr = row.FindGadget<DnDExpressionInput>("expr_name");
                if (nameexpr != null)
                {
                    nameexpr.TextBox.SelectAll();

                    m_interface.SetFocus(nameexpr.TextBox);
                    
                    if (_dopan)
                    {
                        m_interface.PanToGadget(this);
                    }
                }
            }
        }

        #endregion

        private void ListBoxReordered(int _oldindex, int _newindex)
        {
            // Update moves rows itself, and those moves must not be written back as user reorders.
            if (m_ignoreMovedEvent) return;

            if (m_extension != null)
            {
                // The new order is read back from the rows as they now sit in the table, and the
                // option list is replaced inside an undoable action so the reorder can be undone.
                UndoManager.DoUndoableAction("Moved option", m_extension,
                    () =>{
                        m_extension.options = m_table.GetRows()
                        .OfType<OptionTableRow>()
                        .Select(r => r.Option)
                        .ToResourceList();
                    });
            }   
        }
        
        /// <summary>
        /// Order matters: the layout step assigns m_table, Update needs it to fill the rows, and
        /// watching starts only after the rows exist.
        /// </summary>
        private void PostSetup()
        {            
            Callback_LayoutCreated();

            Update();

            m_extension?.StartWatchingForChange(ExtensionChanged);
        }
        
        /// <summary>
        /// Only a change to the "options" property rebuilds the rows; other property changes on the
        /// extension are ignored here.
        /// </summary>
        private void ExtensionChanged(object _sender, string _propertyname) {
            if (ms_ignoreEvent) return;
            if (IgnoreNextEventFromThisObject) return;

            if (_propertyname == "options") {
                Update();
            }
        }

        /// <summary>
        /// Reconciles the table with m_extension.options. Existing rows are reused and rows are
        /// created for new options. Rows whose option was removed are destroyed. The kept rows are
        /// sorted by option index, then added to or moved within the list box so that row i matches
        /// option i.
        /// </summary>
        private void Update() {
            m_ignoreMovedEvent = true;
            
            ResourceList<GMExtensionOption> optList = m_extension.options;

            List<TableRow> addedRows = new List<TableRow>();
            
            List<OptionTableRow> modifiedRows = m_table.GetRows().OfType<OptionTableRow>().ToList();

            if (optList != null)
            {
                foreach (var prop in optList)
                {
                    var idx = modifiedRows.FindIndex(_r => _r.Option == prop);
                    if (idx != -1)
                    {
                        var row = modifiedRows.FirstOrDefault(_r => _r.Option == prop);
                        // A reused row goes in at its old index if that index is still within the
                        // list, otherwise at the end; either way, the sort below sets the final
                        // order.
                        if (idx > addedRows.Count)
                        {
                            addedRows.Add(row);
                        }
                        else
                        {
                            addedRows.Insert(idx, row);
                        }
                    }
                    else
                    {
                        // CreateNew returns null when the layout fails, and that null is not
                        // added to the list.
                        var row = OptionTableRow.CreateNew("ExtensionEditor_OptionTableRow",
                            m_interface, m_extension, prop);

                        if (row != null)
                        {
                            addedRows.Add(row);
                        }
                    }
                }
            }

            // When the option list is null no filter is applied, so every existing row counts as
            // removed and is destroyed.
            IEnumerable<GMExtensionOption> removedOpt = modifiedRows.Select(_r => _r.Option);

            if (optList != null) {
                removedOpt = removedOpt
                    .Where(_p => !optList.Contains(_p));
            }
            
            // ToList takes a snapshot of the options to remove before any rows are destroyed.
            foreach (var opt in removedOpt.ToList())
            {
                var row = modifiedRows.FirstOrDefault(_row => _row.Option == opt);
                row?.Destroy();
            }

            addedRows.Sort(SortTableRows);

            for (int i = 0; i < addedRows.Count; i++)
            {
                // A row already at position i is skipped. A row not yet in the list box (index -1)
                // is added at i. Any other row is moved to i, so after the loop the list box order
                // matches addedRows.
                int index = m_table.ListBox.GetListItemIndex(addedRows[i]);
                if (index == i) continue;
                
                if (index == -1)
                {
                    m_table.AddRow(addedRows[i], i, false);
                    continue;
                }
                
                m_table.ListBox.MoveListItem(addedRows[i], i);
            }
            
            m_table.ListBox.UpdateRowColouring();
            RequireRender = true;

            m_ignoreMovedEvent = false;
        }

        /// <summary>
        /// Compares two rows by their option's position in m_extension.options. An option not in
        /// the list (or a null list) counts as -1 and sorts first. For example, options at 2 and 5
        /// give -3, so the first row comes first.
        /// </summary>
        private int SortTableRows(TableRow a, TableRow b)
        {
            GMExtensionOption aOpt = GetTableOption(a);
            GMExtensionOption bOpt = GetTableOption(b);

            ResourceList<GMExtensionOption> optList = m_extension.options;
            int aidx = optList?.IndexOf(aOpt) ?? -1;
            int bidx = optList?.IndexOf(bOpt) ?? -1;

            return aidx - bidx;
        }

        private static GMExtensionOption GetTableOption(TableRow row)
        {
            // Assumes the row is an OptionTableRow; any other row type gives null here and the
            // property access throws.
            return (row as OptionTableRow).Option;
        }

        public override void Destroy()
        {
            // Unsubscribes first so that the extension does not call ExtensionChanged on a
            // destroyed window.
            m_extension?.StopWatchingForChange(ExtensionChanged);

            base.Destroy();
        }

        public void SaveLayout(System.Xml.XmlElement _rootNode, System.Xml.XmlDocument _doc)
        {
            // The window geometry goes under Options/Window and the table's own layout under
            // Options, which is the structure RestoreLayout reads back.
            System.Xml.XmlElement layoutNode = _doc.CreateElement("Options");
            _rootNode.AppendChild(layoutNode);

            UserPrefs.WindowInfo myInfo = new UserPrefs.WindowInfo(this, "Window", false, -1);
            myInfo.SaveLayout(_doc, layoutNode);

            m_table.SaveLayout(layoutNode, _doc);
        }

        public void RestoreLayout(System.Xml.XmlNode _rootNode)
        {
            // Restoring stops quietly if either the Options node or its Window child is missing,
            // and then the table layout is not restored either.
            System.Xml.XmlNode layoutNode = _rootNode.SelectSingleNode("Options");
            if (layoutNode == null)
                return;
            System.Xml.XmlNode node = layoutNode.SelectSingleNode("Window");
            if (node == null)
                return;

            UserPrefs.WindowInfo info = new UserPrefs.WindowInfo(this, "Window", false, -1);
            info.LoadLayout(node);
            // Only top, width and height are copied from the loaded info onto the window.
            Top = info.top;
            Width = info.width;
            Height = info.height;
            
            m_table.RestoreLayout(layoutNode);
        }
    }
}
