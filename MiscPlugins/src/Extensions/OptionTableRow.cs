/*
 * Shows one extension option as a table row: a name input, a type combo, an input gadget for the
 * option's type, and a button that opens an extras window. CreateNew builds the row from a layout
 * and sets the interface, extension and option. Setting the option binds the row to it and watches
 * it for changes; the input gadget is built after that. Option change events rebuild the input
 * gadget when the type changes. They also reopen or close the extras window, refresh the list
 * extras, and update the window title. Label options act as section headers, with only the section
 * name input enabled. Removal goes through the undo manager on the extension.
 */
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System;
using System.Linq;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    public class OptionTableRow : TableRow
    {
        private GUIBase m_contentPanel;
        private GUIBase m_inputgadget;
        private Button m_extras;
        private Window m_extrasWindow;
        
        public IWindowInterface WinInterface { get; set; }
        public GMExtension Extension { get; set; }

        private GMExtensionOption m_option;
        /// <summary>
        /// Assigning the same option again does nothing. Otherwise the old option stops being
        /// watched, and the new one is bound and watched. The extras button is deactivated for
        /// types that have no extras layout.
        /// </summary>
        public GMExtensionOption Option {
            get => m_option;
            private set
            {
                if (m_option == value)
                    return;

                m_option?.StopWatchingForChange(OptionChanged);

                m_option = value;
                if (m_option != null)
                {
                    BindModelObject(m_option);
                    m_option.StartWatchingForChange(OptionChanged);

                    if (m_extras != null)
                    {
                        m_extras.Deactivated = !HasExtrasLayout(m_option.optType);
                    }
                }
                else if (m_extras != null)
                {
                    m_extras.Deactivated = false;
                }
                
                UpdateVisibleElements();
            }
        }

        /// <summary>
        /// Holds the type the open extras window was built for; it is reset to the
        /// (eExtensionOptionType)(-1) sentinel when that window is destroyed.
        /// </summary>
        private eExtensionOptionType m_optionsType = (eExtensionOptionType) (-1);

        /// <summary>
        /// UpdateInputGadget compares this against the option's type, and a difference rebuilds the
        /// input gadget.
        /// </summary>
        private eExtensionOptionType m_currentVarType = (eExtensionOptionType) (-1);

        private ComboBox m_comboType;
        private DnDExpressionInput m_nameInput;
        private TextBox m_sectionNameInput;

        private IExtrasHelper m_extrasHelper;
        private IOptionInputHelper m_inputHelper;

        public OptionTableRow()
        {
            // The row turns off its own mouse handling, and its gadgets are wired once the layout
            // exists.
            HandleMouseEvents = false; 
            OnLayoutCreated.DoOnce(Callback_LayoutCreated);
        }

        private void Callback_LayoutCreated()
        {
            m_extras = FindGadget<Button>("btn_extras");
            m_contentPanel = FindGadget("content_panel");
            m_nameInput = FindGadget<DnDExpressionInput>("expr_name");
            // Every accepted edit of the name is passed through EnsureUniqueName, so the stored
            // name may differ from what was typed.
            m_nameInput.TextBox.OnTextUpdated.DoEveryTime(EnsureUniqueName);

            m_comboType = FindGadget<ComboBox>("combo_type");
            m_sectionNameInput = FindGadget<TextBox>("section_input");
            if (m_comboType != null)
            {
                string[] eTypes = Enum.GetNames(typeof(eExtensionOptionType));

                string[] keys = new string[eTypes.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    // Each help key is the enum member name with a fixed prefix; for example,
                    // Number gives "Help_eExtensionOptionType_Number".
                    keys[i] = "Help_eExtensionOptionType_" + eTypes[i];
                }
                
                m_comboType.AddEnumListWithHelp(typeof(eExtensionOptionType), keys);

                // The Label entry is taken out of the combo, so a row cannot be switched to Label
                // here; Label options come from the add-section button.
                var label = m_comboType.SelectionListBox.Items
                    .First(x => x.Tag?.ToString() == "Label");

                if (label != null)
                {
                    m_comboType.RemoveItem(label);
                }
            }
            
            Button removeButton = FindGadget<Button>("btn_remove");
            if (removeButton != null)
            {
                removeButton.OnButtonClick.DoEveryTime(RemoveThisOption);
            }

            if (m_extras != null)
            {
                m_extras.OnButtonClick.DoEveryTime(OpenExtras);
            }

        }
        private void EnsureUniqueName(string _acceptedvalue)
        {
            // The accepted text is stored as the option's name after GetUniqueOptionName has made
            // it unique among the extension's options.
            m_option.optName = Extension.GetUniqueOptionName(_acceptedvalue, m_option);
        }
        private void OptionChanged(object _sender, string _propertyname)
        {
            // Property names arrive either bare or prefixed with "GMExtensionOption.", so each
            // case accepts both forms.
            switch(_propertyname)
            {
            case "optName":
            case "GMExtensionOption.optName":
                if (m_extrasWindow != null)
                {
                    m_extrasWindow.WindowTitleBar.LocalisationArguments = new[]{Option.optName};
                }
                break;
            case "optType":
            case "GMExtensionOption.optType":
            {
                UpdateInputGadget();
                
                if (m_extras != null)
                {
                    m_extras.Deactivated = !HasExtrasLayout(Option.optType);
                }

                if (m_extrasWindow != null)
                {
                    // If the open extras window was built for this type, break leaves the switch,
                    // and UpdateVisibleElements is skipped as well.
                    if (m_optionsType == Option.optType)
                        break;

                    // A type that has extras replaces the window. OpenExtras creates a new one
                    // only once the OnDestroyed handler has cleared m_extrasWindow. A type with no
                    // extras layout cancels the window instead.
                    if (HasExtrasLayout(Option.optType))
                    {
                        m_extrasWindow.Destroy();
                        OpenExtras();
                    }
                    else
                    {
                        m_extrasWindow.Close(eWindowCloseReason.Cancel);
                    }
                }
                
                UpdateVisibleElements();
            }
                break;
            case "listItems":
            case "GMExtensionOption.listItems":
            {
                // Only a List-type extras window has a helper, so list item changes refresh it
                // only in that case.
                if (m_optionsType == eExtensionOptionType.List 
                    && m_extrasHelper != null )
                {
                    m_extrasHelper.Update();
                }
            }
                break;
            }
        }

        private void UpdateInputGadget()
        {
            // The gadget is rebuilt only when the type has changed: the old gadget is removed and
            // destroyed, and the new one goes into the content panel.
            if (m_currentVarType != Option.optType)
            {
                if (m_inputgadget != null)
                {
                    m_inputgadget.RemoveFromParent();
                    m_inputgadget.Destroy();
                }
                m_currentVarType = Option.optType;
                m_inputgadget = ExtensionOptionInputHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);
                m_contentPanel.AddChildGadget(m_inputgadget);
            }
            
            // The helper is set up and the gadget bound on every call, even when the type is
            // unchanged.
            m_inputHelper.Setup(WinInterface, m_inputgadget, Option);

            m_inputgadget.BindModelObject(Option);

            // Revoke is used for a null option and Override otherwise.
            if (m_option == null)
            {
                m_inputHelper.Revoke();
            }
            else
            {
                m_inputHelper.Override();
            }
        }

        private void UpdateVisibleElements()
        {
            // A Label row enables only the section name input; every other type enables all inputs
            // except that one.
            if (Option.optType == eExtensionOptionType.Label)
            {
                m_extras.RequestDisabled = true;
                m_nameInput.RequestDisabled = true;
                m_comboType.RequestDisabled = true;
                m_contentPanel.RequestDisabled = true;
                m_sectionNameInput.RequestDisabled = false;
            }
            else
            {
                m_extras.RequestDisabled = false;
                m_nameInput.RequestDisabled = false;
                m_comboType.RequestDisabled = false;
                m_contentPanel.RequestDisabled = false;
                m_sectionNameInput.RequestDisabled = true;
            }
        }

        private void OpenExtras()
        {
            // An extras window that is already open is focused and panned to instead of opening a
            // second one.
            if (m_extrasWindow != null)
            {
                WinInterface.SetFocus(m_extrasWindow);
                WinInterface.PanToGadget(m_extrasWindow);
                return;
            }

            m_extrasWindow = CreateExtras(WinInterface, Option.optType);
            if (m_extrasWindow == null)
                return;

            m_optionsType = Option.optType;
            
            m_extrasWindow.WindowTitleBar.LocalisationArguments = new[]{Option.name};
            
            WinInterface.AddChainLink(this, m_extrasWindow);
            WinInterface.SetFocus(m_extrasWindow);
            WinInterface.PanToGadget(m_extrasWindow);

            // When the window is destroyed, its field and the recorded type are cleared, which
            // lets OpenExtras create a new window later.
            m_extrasWindow.OnDestroyed.DoEveryTime(_o =>
            {
                m_optionsType = (eExtensionOptionType) (-1);
                m_extrasWindow = null;
            });
            
            m_extrasWindow.BindModelObject(Option);
            
            // Only List options get an extras helper (ListExtras), and it is set up against the
            // new window and the option.
            if (m_optionsType == eExtensionOptionType.List)
            {
                m_extrasHelper = new ListExtras();
            }
            else
            {
                m_extrasHelper = null;
            }
            if (m_extrasHelper != null)
            {
                m_extrasHelper.Setup(WinInterface, m_extrasWindow, Option);
            }
        }

        private void RemoveThisOption()
        {
            // The option is removed from the extension inside an undoable action; the row itself
            // is not destroyed here.
            if (m_option == null) return;
            
            UndoManager.DoUndoableAction("Remove variable", Extension, () => {
                Extension.RemoveOption(m_option);
            });
        }

        public override void Destroy()
        {
            // The row stops watching the option so that the option no longer calls OptionChanged
            // on a destroyed row.
            m_option?.StopWatchingForChange(OptionChanged);
            
            base.Destroy();
        }

        public static OptionTableRow CreateNew(string _layout, IWindowInterface _interface, GMExtension _object, GMExtensionOption _option)
        {
            // The layout must yield exactly one item, and that item must be an OptionTableRow.
            // Otherwise the debugger is broken into, a critical line is logged, and null is
            // returned.
            var fromLayout = _interface.CreateLayout(_layout);
            if (fromLayout == null || fromLayout.Count != 1)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to create layout ExtensionEditor_OptionTableRow");
                return null;
            }
        
            if (!(fromLayout[0] is OptionTableRow row))
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, $"No {nameof(OptionTableRow)} in layout ExtensionEditor_OptionTableRow");
                return null;
            }

            // WinInterface and Extension are set before Option, and Option before
            // UpdateInputGadget, because each later step reads the earlier values.
            row.WinInterface = _interface;
            row.Extension = _object;
            row.Option = _option;
            
            row.UpdateInputGadget();
            
            return row;
        }

        private static bool HasExtrasLayout(eExtensionOptionType _type)
        {
            // Label is the only type without an extras window.
            switch (_type)
            {
                case eExtensionOptionType.Label:
                    return false;
                default:
                    return true;
            }
        }
        
        private static Window CreateExtras(IWindowInterface _interface, eExtensionOptionType _type)
        {
            try
            {
                //Window has another name than expected if options type is of type list. 
                if (_type == eExtensionOptionType.List)
                {
                    return _interface.CreateLayout("ExtensionEditor_Option_Extras_List")[0] as Window;
                }
                else
                {
                    return _interface.CreateLayout("ExtensionEditor_Option_Extras")[0] as Window;
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("Failed to create layout for extension option extra window", e);
            }
            return null;
        }
    }
}
