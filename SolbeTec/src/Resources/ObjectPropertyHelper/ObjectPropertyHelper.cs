/*
 * Builds the object-property editing UI for the instance editor. CreateInputByType picks an
 * IVariableHelper for a property type and creates the matching "InstanceEditor_PropertyType_"
 * layout. ShowVariableLabelEditor opens a popup that edits a property's friendly name and
 * description. ListOptions keeps a tree of editable rows in step with a property's listItems and
 * routes adds, removals and renames through UndoManager. ResourceOptions fills a list box with
 * resource types and binds it to the property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Core.CoreOS.Input;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;

namespace SolbeTec.Resources.ObjectPropertyHelper
{
    public static class ObjectPropertyHelper
    {
        public static GUIBase CreateInputByType(IWindowInterface _interface, eObjectPropertyType _type, out IVariableHelper _helper)
        {            
            // Real and Integer share the number helper. A type not listed here gets a null helper,
            // but the layout is still attempted. The helper is only constructed here; Setup is not
            // called.
            switch (_type)
            {
                case eObjectPropertyType.Real:
                case eObjectPropertyType.Integer:
                    _helper = new NumberVariableHelper();
                    break;
                case eObjectPropertyType.String:
                    _helper = new StringVariableHelper();
                    break;
                case eObjectPropertyType.Boolean:
                    _helper = new BooleanVariableHelper();
                    break;
                case eObjectPropertyType.Expression:
                    _helper = new ExpressionVariableHelper();
                    break;
                case eObjectPropertyType.List:
                    _helper = new ListVariableHelper();
                    break;
                case eObjectPropertyType.Color:
                    _helper = new ColorVariableHelper();
                    break;
                case eObjectPropertyType.Resource:
                    _helper = new ResourceVariableHelper();
                    break;
                default:
                    _helper = null;
                    break;
            }

            try
            {
                // The layout name is formed from the enum name, so Integer gives
                // "InstanceEditor_PropertyType_Integer", and only the first created gadget is
                // returned. A failure to create, index or cast is logged and null is returned.
                return (GUIBase)_interface.CreateLayout($"InstanceEditor_PropertyType_{_type}")[0];
            }
            catch (Exception e)
            {
                YYDebug.PrintException(String.Format("Failed to create instance layout for object property type '{0}'", _type), e);
            }

            return null;
        }

        public static PopupWindow ShowVariableLabelEditor(GMObjectProperty _prop)
        {
            // A null property opens no dialog.
            if (_prop == null)
            {
                return null;
            }

            VariableLabelWindow dialog = new VariableLabelWindow(_prop);
            dialog.ActivateAtMouse();

            // Focusing the name box and selecting all of its text lets typing replace the current
            // friendly name at once.
            if (dialog.NameTextbox != null)
            {
                IDE.WindowManager.SetFocus(dialog.NameTextbox);
                dialog.NameTextbox.SelectAll();
            }

            return dialog;
        }

        /// <summary>
        /// Popup that edits a property's varFriendlyName and varDescription; DestroyOnClose
        /// disposes of it when it is closed.
        /// </summary>
        private class VariableLabelWindow : PopupWindow
        {
            private TextBox m_nameTextbox;
            private MultiLineTextBox m_descTextbox;

            public TextBox NameTextbox { get => m_nameTextbox; }

            public VariableLabelWindow(GMObjectProperty _property)
            {
                DestroyOnClose = true;

                StyleName = "ab_drop_shadow";
                StyleName = "inspector_objvar_label_win";
                m_clientStyle = "ab_borderless_client_panel";

                LocaliseTitle = "ObjVar_VariableLabelArg";
                LocaliseArgs = [_property.varName];

                AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));
                OnLayoutCreated.Throw();

                // The first gadget of the ObjVar_LabelEditor layout becomes the client content;
                // icon_cell and both textboxes are looked up in it afterwards.
                GUIBase layout = LayoutManager.CreateLayout("ObjVar_LabelEditor")[0] as GUIBase;
                ClientPanel.AddChildGadget(layout);

                if (WindowTitleBar?.TitleLabel != null)
                {
                    WindowTitleBar.TitleLabel.StyleName = "label_italic";
                }

                GUIBase iconCell = FindGadget("icon_cell");
                if (iconCell != null)
                {
                    Image icon = new Image()
                    {
                        StyleName = "tag_editor_icon"
                    };
                    iconCell.AddChildGadget(icon);
                }

                m_nameTextbox = this.FindGadget<TextBox>("textbox_name");
                m_descTextbox = this.FindGadget<MultiLineTextBox>("textbox_description");

                // Both textboxes must be found; otherwise neither is filled or wired, and the
                // window shows no property data.
                if (m_nameTextbox != null && m_descTextbox != null)
                {
                    m_nameTextbox.Text = _property.varFriendlyName;

                    m_descTextbox.WrapDefaultText = true;
                    m_descTextbox.WrapText = true;
                    m_descTextbox.Text = _property.varDescription;

                    // Enter is not swallowed by the textbox, so the key handler below sees it. The
                    // handler moves focus to the description and returns true to mark the key
                    // handled; other keys return false.
                    m_nameTextbox.ConsumeEnter = false;
                    m_nameTextbox.OnKeyDown.DoEveryTime(delegate (Key _key,
                                                                  Scancode _scanCode,
                                                                  KeyModifiers _modifiers,
                                                                  bool _repeat)
                    {
                        if (_key == Key.Enter)
                        {
                            IDE.WindowManager.SetFocus(m_descTextbox);
                            return true;
                        }

                        return false;
                    });

                    // Edits are written back trimmed when input completes, so "  Speed " is stored
                    // as "Speed".
                    m_nameTextbox.OnInputComplete.DoEveryTime(delegate (string _text)
                    {
                        _property.varFriendlyName = _text.Trim();
                    });

                    m_descTextbox.OnInputComplete.DoEveryTime(delegate (string _text)
                    {
                        _property.varDescription = _text.Trim();
                    });
                }
            }
        }
    }

    /// <summary>
    /// Editor for a List property's options: one tree node per entry of listItems, with each node's
    /// Tag holding that entry's string.
    /// </summary>
    public class ListOptions : IOptionsHelper
    {
        /// <summary>
        /// Snapshot of listItems taken on each Update; the row handlers compare against it by
        /// index.
        /// </summary>
        private ResourceList<string> m_currentList;
        /// <summary>
        /// Raised only during a rename, so an Update call at that moment only refreshes
        /// m_currentList and keeps the existing rows.
        /// </summary>
        private bool m_ignoreUpdate = false;
        private Button m_add;
        private TreeView m_tree;
        private GMObjectProperty m_property;
        private IWindowInterface m_interface;

        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _property)
        {
            m_tree = _root.FindGadget<TreeView>("tree");
            // Zero insets keep the flat rows from being indented.
            m_tree.RootNode.DefaultInsetMargin = GUIMeasurement.NativePixels(0);
            m_tree.RootNode.TreeLineInsetMargin = GUIMeasurement.NativePixels(0);
            m_tree.OnNodeDropCompleted.DoEveryTime(NodeReordered);

            m_add = _root.FindGadget<Button>("btn_add");

            m_property = _property;
            m_interface = _interface;

            m_add.OnButtonClick.DoEveryTime(AddListItem);

            Update();
        }

        private void NodeReordered(TreeViewNode _gadgetDropped, TreeViewNode _newParent, int _newIndex)
        {
            // After a drag-drop, the new order is read from the node Tags in tree order and stored
            // as the whole list.
            m_property.listItems = m_tree.Nodes.Select(x => (string)x.Tag).ToResourceList();
        }

        private void SetUndoContext()
        {
            if (m_interface.Owner is IProvideIDE ide)
            {
                UndoManager.SetContext(ide);
            }
        }

        private void AddListItem()
        {
            // A null list is replaced by a new one with capacity 4. The new entry includes literal
            // quotes and is numbered by the count before adding, so an empty list gets "\"Item
            // 0\"" and a two-item list gets "\"Item 2\"". listItems is reassigned after the
            // in-place change.
            ResourceList<string> list = m_property.listItems ?? new ResourceList<string>(4);

            UndoManager.DoUndoableAction("Add list option", m_property, () => 
            {
                list.Add($"\"Item {list.Count}\"");
                m_property.listItems = list;
            });
        }

        private void RemoveItem(int _index)
        {
            ResourceList<string> list = m_property.listItems;
            // With no list there is nothing to remove.
            if (list == null)
            {
                return;
            }

            UndoManager.DoUndoableAction("Remove list option", m_property, () =>
            {
                list.RemoveAt(_index);
                m_property.listItems = list;
            });
        }

        private void ReplaceItem(int _index, string _new)
        {
            ResourceList<string> list = m_property.listItems;
            if (list == null)
            {
                return;
            }

            SetUndoContext();

            UndoManager.DoUndoableAction("Rename list option", m_property, () =>
            {
                // The flag brackets the assignment, so an Update made during it does not rebuild
                // the rows.
                m_ignoreUpdate = true;
                // Removing and then inserting at the same index replaces the entry in place; for
                // example, index 1 of [a, b, c] with x gives [a, x, c].
                list.RemoveAt(_index);
                list.Insert(_index, _new);
                m_property.listItems = list;
                m_ignoreUpdate = false;
            });
        }

        public void Update()
        {
            // The list is refreshed before the ignore check, so rename handlers compare against
            // the latest list even when the rows are kept.
            m_currentList = m_property.listItems;

            if (m_ignoreUpdate)
            {
                return;
            }
            // Focus moves to the tree, only if its window is active, before the tree's rows are
            // removed.
            if (m_interface.ActiveWindow == m_tree.GetParentWindow())
            {
                m_interface.SetFocus(m_tree);
            }

            m_tree.RemoveAllNodes();

            if (m_currentList != null && m_currentList.Count > 0)
            {
                for (int i = 0; i < m_currentList.Count; ++i)
                {
                    IList<IGadget> layout = m_interface.CreateLayout("PropertyOptions_List_Item");
                    // Each row layout must be exactly one gadget. Otherwise the debugger is broken
                    // into, a critical line is logged, and building stops, leaving the rows made
                    // so far.
                    if (layout == null || layout.Count != 1)
                    {
                        YYDebug.BreakDebugger();
                        Log.WriteLine(eLog.Critical, "No layout PropertyOptions_List_Item");
                        return;
                    }

                    GUIBase guiLayout = layout[0] as GUIBase;

                    TextBox inputBox = guiLayout.FindGadget<TextBox>("textbox");
                    Button remove = guiLayout.FindGadget<Button>("btn_remove");

                    TreeViewNode node = new TreeViewNode(guiLayout, "treeViewNode", "treeviewnode_panel");
                    node.StyleName = "object_properties_list_tree_node";
                    // Rows have no children, so the expand/collapse control is removed.
                    node.ExpandCollapseNode.RemoveFromParent();
                    
                    m_tree.AddNode(node, null);

                    // A per-iteration copy, so each row's handlers use their own index and not the
                    // loop's final value.
                    int index = i;
                    inputBox.Text = m_currentList[i];
                    node.Tag = m_currentList[i];

                    inputBox.OnInputComplete.DoEveryTime(delegate(string _value)
                    {
                        // Only a real change is recorded as an undoable rename. The node Tag is
                        // updated too, so a later reorder keeps the new text.
                        if (_value != m_currentList[index])
                        {
                            ReplaceItem(index, _value);
                            node.Tag = _value;
                        }
                    });

                    remove.OnButtonClick.DoEveryTime(delegate() { RemoveItem(index); });
                }
            }
        }
    }

    /// <summary>
    /// Offers the primary resource types, except notes and extensions, as labels in a list box
    /// bound to the property.
    /// </summary>
    public class ResourceOptions : IOptionsHelper
    {
        private ListBox m_listBox;
        private GMObjectProperty m_property;
        private IWindowInterface m_interface;

        public void Setup(IWindowInterface _interface, GUIBase _root, GMObjectProperty _property)
        {
            m_property = _property;
            m_interface = _interface;

            m_listBox = _root.FindGadget<ListBox>("list");
            m_listBox.ClearSelectionOnEmptyClick = false;

            // Labels are sorted by localised name, and each label's Tag carries the type name.
            var primaryResources = ResourcesHelper.GetPrimaryResourceTypes()
                .Where(x => x.type != typeof(GMNotes) && x.type != typeof(GMExtension))
                .OrderBy(x => x.localisedName)
                .ToList();

            foreach (var item in primaryResources)
            {
                Label label = new Label();
                label.LocalisationCaption = item.localisedName;
                label.StyleName = "list_box_enum_label";
                label.Tag = item.typeName;
                
                m_listBox.AddListItem(label);
            }

            // Unbinds first, so the list box is attached only to this property.
            m_listBox.UnbindModelObject();
            m_listBox.BindModelObject(_property);
        }

        public void Update()
        {
        }
    }
}
