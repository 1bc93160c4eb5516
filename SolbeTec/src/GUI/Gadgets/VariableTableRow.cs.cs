/*
 * Table row for one variable that an object defines itself, with a name box, type combo, typed
 * value input, remove button and options button. CreateNew sets Property once and watches it, so
 * name and type changes update the row. A type change rebuilds the input and reopens or closes a
 * separate options window. That window is a layout picked by type name and chained to the row.
 * List and resource types also get a helper that refreshes the window when items or filters
 * change. Renaming and removal write back to the object.
 */
using System.Collections.Generic;
using SolbeTec.DnD.Arguments;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using System;
using static SolbeTec.Utils.SearchReplace;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.GUI.Gadgets.Documents;
using FendaRen;
using SolbeTec.Plugins;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets
{
    public class VariableTableRow : TableRow
    {
        ///<summary>Accessor for WinInterface</summary>
        public IWindowInterface WinInterface { get; set; }

        ///<summary>Accessor for Object</summary>
        public GMObject Object { get; set; }

        /// <summary>
        /// The property instance that this gadget is bound to
        /// </summary>
        public GMObjectProperty Property
        {
            get
            {
                return m_property;
            }

            // Setting it swaps the change watcher and binds the row to the new property. It also
            // deactivates the options button when the type has no options layout.
            private set
            {
                if (m_property == value)
                {
                    return;
                }
                if (m_property != null)
                {
                    m_property.StopWatchingForChange(PropertyChanged);
                }
                m_property = value;
                if (m_property != null) // The routine may have been called with null
                {
                    BindModelObject(m_property);
                    m_property.StartWatchingForChange(PropertyChanged);

                    if (m_options != null)
                    {
                        m_options.Deactivated = !HasOptionsLayout(m_property.varType);
                    }
                }
                else
                {
                    // With no property, the options button stays active.
                    if (m_options != null)
                    {
                        m_options.Deactivated = false;
                    }
                }
            }
        }
        
        public VariableTableRow()
        {
            HandleMouseEvents = false;

            // Child gadgets exist only after the layout is built, so wiring waits for that
            // callback and runs once.
            OnLayoutCreated.DoOnce(Callback_LayoutCreated);
        }

        private void Callback_LayoutCreated()
        {
            m_options = FindGadget<Button>("btn_options");
            Button delb = FindGadget<Button>("btn_remove");
            ComboBox typeCombo = FindGadget<ComboBox>("combo_type");
            m_contentPanel = FindGadget("content_panel");

            // Every accepted name from the expression input's text box passes through
            // EnsureUniqueName.
            TextBox nameBox = FindGadget<DnDExpressionInput>("expr_name").TextBox;
            nameBox.OnTextUpdated.DoEveryTime(EnsureUniqueName);

            if (typeCombo != null)
            {
                // Builds one help key per member name, in the order Enum.GetNames returns them;
                // the List member gets Help_eObjectPropertyType_List.
                string[] typeNames = System.Enum.GetNames(typeof(eObjectPropertyType));
                string[] typeHelpNames = new string[typeNames.Length];
                for (int i = 0; i < typeHelpNames.Length; ++i)
                {
                    typeHelpNames[i] = "Help_eObjectPropertyType_" + typeNames[i];
                }

                typeCombo.AddEnumListWithHelp(typeof(eObjectPropertyType), typeHelpNames);
            }

            if (delb != null)
            {
                delb.OnButtonClick.DoEveryTime(RemoveThisProperty);
            }

            if (m_options != null)
            {
                m_options.OnButtonClick.DoEveryTime(OpenOptions);
            }
        }

        private void EnsureUniqueName(string _acceptedvalue)   // Ensures that the instance variable name is unique and does not conflict with its parents properties
        {
            // The adapter's result is written straight to varName and may differ from what was
            // typed.
            m_property.varName = Object.adapter<GMObjectAdapter>().GetUniquePropertyName(_acceptedvalue, m_property);
        }

        private void PropertyChanged(object _sender, string _propertyname)
        {
            // The plain name and the GMObjectProperty-prefixed form of each change are handled the
            // same way.
            switch (_propertyname)
            {
                case "varName":
                case "GMObjectProperty.varName":
                    {
                        if (m_optionsWindow != null)
                        {
                            // Keeps the options window title in step with the variable name.
                            m_optionsWindow.WindowTitleBar.LocalisationArguments = new string[] { Property.varName };
                        }
                    }
                    break;

                case "varType":
                case "GMObjectProperty.varType":
                    {
                        UpdateInputGadget();
                        if (m_options != null)
                        {
                            m_options.Deactivated = !HasOptionsLayout(Property.varType);
                        }
                        // An options window built for a different type is replaced if the new type
                        // has an options layout, and closed as cancelled otherwise. The
                        // replacement relies on the OnDestroyed handler from OpenOptions clearing
                        // m_optionsWindow; while it is still set, OpenOptions only refocuses the
                        // old window.
                        if (m_optionsWindow != null && m_optionsType != Property.varType)
                        {
                            if (HasOptionsLayout(Property.varType))
                            {
                                m_optionsWindow.Destroy();
                                OpenOptions();
                            }
                            else
                            {
                                m_optionsWindow.Close(eWindowCloseReason.Cancel);
                            }
                        }
                    }
                    break;

                case "listItems":
                case "GMObjectProperty.listItems":
                    {
                        // Only an open list options window refreshes on list items, and only an
                        // open resource one on filters.
                        if (m_optionsType == eObjectPropertyType.List && m_optionsHelper != null)
                        {
                            m_optionsHelper.Update();
                        }
                    }
                    break;

                case "filters":
                case "GMObjectProperty.filters":
                    {
                        if (m_optionsType == eObjectPropertyType.Resource && m_optionsHelper != null)
                        {
                            m_optionsHelper.Update();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the input only when varType differs from the last built type, then sets up the
        /// helper and binds the gadget to Property. Override receives null, since this row has no
        /// separate override object.
        /// </summary>
        private void UpdateInputGadget()
        {
            if (m_currentVarType != Property.varType)
            {
                if (m_inputgadget != null)
                {
                    m_inputgadget.RemoveFromParent();
                    m_inputgadget.Destroy();
                }
                m_currentVarType = Property.varType;
                m_inputgadget = ObjectPropertyHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);
                m_contentPanel.AddChildGadget(m_inputgadget, -1);
            }
            m_inputHelper.Setup(WinInterface, m_inputgadget, Property);
            m_inputgadget.BindModelObject(Property);
            if (m_property == null)
            {
                m_inputHelper.Revoke();
            }
            else
            {
                m_inputHelper.Override(null);
            }
        }

        private void OpenOptions()
        {
            // Keeps one options window per row: an open one is focused and panned to instead of
            // opening another.
            if (m_optionsWindow != null)
            {
                WinInterface.SetFocus(m_optionsWindow, true, false, false);
                WinInterface.PanToGadget(m_optionsWindow);
            }
            else
            {
                m_optionsHelper = null;
                m_optionsWindow = CreateOptionsByType(WinInterface, Property.varType);
                // For a type with no ObjEd_PropertyOptions_ layout the build gives null, and
                // nothing is linked or stored.
                if (m_optionsWindow == null)
                {
                    return;
                }
                // Records the type the window was built for, so a later type change can tell the
                // window is stale.
                m_optionsType = Property.varType;
                m_optionsWindow.WindowTitleBar.LocalisationArguments = new string[] { Property.varName };

                WinInterface.AddChainLink(this, m_optionsWindow, null);
                WinInterface.SetFocus(m_optionsWindow, true, false, false);
                WinInterface.PanToGadget(m_optionsWindow);

                // Resetting these fields on destruction lets the next OpenOptions build a fresh
                // window.
                m_optionsWindow.OnDestroyed.DoEveryTime(
                    (GUIBase a) =>
                    {
                        m_optionsType = eObjectPropertyType.None;
                        m_optionsWindow = null;
                        m_optionsHelper = null;
                    }
                );

                m_optionsWindow.BindModelObject(Property);

                // Only list and resource types get a helper; other types show the bound window
                // alone.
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
                    m_optionsHelper.Setup(WinInterface, m_optionsWindow, Property);
                }
            }
        }

        private void RemoveThisProperty()
        {
            if (m_property == null)
            {
                return;
            }
            // Undoable on the object. The property is deleted and the list written back only if it
            // was in the object's list.
            UndoManager.DoUndoableAction("Remove variable",
                Object,
                new System.Action(() =>
                {
                    ResourceList<GMObjectProperty> varList = Object.properties;
                    if (varList.Remove(m_property))
                    {
                        m_property.Delete();
                        Object.properties = varList;
                    }
                }),
                null
            );
        }

        /// <summary>
        /// Stops watching the property so its changes no longer reach a destroyed row.
        /// </summary>
        public override void Destroy()
        {
            if (m_property != null)
            {
                m_property.StopWatchingForChange(PropertyChanged);
            }

            base.Destroy();
        }

        /// <summary>
        /// The layout must yield exactly one VariableTableRow; otherwise this breaks into the
        /// debugger, logs and returns null. WinInterface and Object are set before Property, and
        /// UpdateInputGadget runs last because it builds the input with the interface and the
        /// property's type.
        /// </summary>
        public static VariableTableRow CreateNew(string _layout, IWindowInterface _interface, GMObject _object, GMObjectProperty _property)
        {
            IList<IGadget> rows = _interface.CreateLayout(_layout);
            if (rows == null || rows.Count != 1)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to create layout ObjectEditor_PropertyTableRow");
                return null;
            }
            VariableTableRow retval = rows[0] as VariableTableRow;
            if (retval == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "No VariableTableRow in layout ObjectEditor_PropertyTableRow");
                return null;
            }
            retval.WinInterface = _interface;
            retval.Object = _object;
            retval.Property = _property;

            retval.UpdateInputGadget();

            return retval;
        }

        /// <summary>
        /// True when a layout is registered under ObjEd_PropertyOptions_ plus the type name, for
        /// example ObjEd_PropertyOptions_Resource.
        /// </summary>
        private static bool HasOptionsLayout(eObjectPropertyType _type)
        {
            return LayoutManager.RetrieveLayoutID("ObjEd_PropertyOptions_" + _type.ToString()) != null;
        }

        /// <summary>
        /// Returns the layout's first gadget as a Window. An exception from building or indexing is
        /// printed and gives null, and a first gadget that is not a Window also gives null.
        /// </summary>
        private static Window CreateOptionsByType(IWindowInterface _interface, eObjectPropertyType _type)
        {
            try
            {
                return _interface.CreateLayout("ObjEd_PropertyOptions_" + _type.ToString())[0] as Window;
            }
            catch (Exception e)
            {
                YYDebug.PrintException(string.Format("Failed to create layout for object property type '{0}'", _type), e);
            }

            return null;
        }

        /// <summary>
        /// Type of the open options window, or None when none is open.
        /// </summary>
        private eObjectPropertyType m_optionsType = eObjectPropertyType.None;
        /// <summary>
        /// Type of the input gadget last built; None until the first build.
        /// </summary>
        private eObjectPropertyType m_currentVarType = eObjectPropertyType.None;
        private GUIBase       m_contentPanel;
        private GUIBase       m_inputgadget;
        /// <summary>
        /// Null when no options window is open or its type has no helper.
        /// </summary>
        private IOptionsHelper m_optionsHelper;
        private Button        m_options;
        private Window        m_optionsWindow;
        private GMObjectProperty m_property;
        private IVariableHelper m_inputHelper;
    }
}
