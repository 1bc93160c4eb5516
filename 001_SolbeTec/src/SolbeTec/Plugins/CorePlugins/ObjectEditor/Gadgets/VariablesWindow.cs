/*
 * Builds the rows of an object editor's variable table. One row kind edits a variable the object
 * defines itself. The other shows a variable inherited from a parent object and lets it be
 * overridden, either on the object or on a room instance. Each row is made from a named layout by
 * its static CreateNew, which sets the window interface, owner and property and then builds the
 * input gadget; the named child gadgets are looked up once the layout reports it is built. Rows
 * watch their bound property for changes and rebuild the input gadget or options window when the
 * type changes; Destroy stops the watching. Edits to the owner's lists run as undo actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Networking;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    /// <summary>
    /// Row for a variable owned by the object: a name input, a type combo, an input gadget chosen
    /// by the variable's type, a remove button, and an options button that opens an options window
    /// for that type.
    /// </summary>
    public class VariableTableRow : TableRow
    {
        public IWindowInterface WinInterface { get; set; }
        public GMObject Object { get; set; }

        /// <summary>
        /// Only this class can set this. Swapping the property moves the change subscription from
        /// the old property to the new one, so only one property ever calls PropertyChanged.
        /// Assigning the same instance returns early, which keeps the handler from being added
        /// twice. The options button is deactivated when no options layout exists for the type.
        /// </summary>
        public GMObjectProperty Property
        {
            get
            {
                return m_property;
            }
            private set
            {
                if (m_property == value)
                    return;

                if (m_property != null)
                    m_property.StopWatchingForChange(PropertyChanged);
                m_property = value;
                if (m_property != null)
                {
                    BindModelObject(m_property);
                    m_property.StartWatchingForChange(PropertyChanged);

                    // Update visual state
                    if (m_options != null)
                        m_options.Deactivated = !HasOptionsLayout(m_property.varType);
                }
                else
                {
                    // With no property there is no type to check, so the options button is left
                    // active.
                    if (m_options != null)
                        m_options.Deactivated = false;
                }
            }
        }

        // Options
        private GUIBase m_contentPanel;
        /// <summary>
        /// Input gadget built for m_currentVarType; it is replaced whenever the type changes and is
        /// driven through m_inputHelper.
        /// </summary>
        private GUIBase m_inputgadget;
        /// <summary>
        /// Fills the options window; set only for list and resource types, and cleared when that
        /// window is destroyed.
        /// </summary>
        private IOptionsHelper m_optionsHelper;

        private Button m_options;
        /// <summary>
        /// The open options window, or null; a row has at most one open at a time.
        /// </summary>
        private Window m_optionsWindow;
        /// <summary>
        /// Type the open options window was built for; -1 marks that no window is open.
        /// </summary>
        private eObjectPropertyType m_optionsType = (eObjectPropertyType)(-1);

        //
        private GMObjectProperty m_property;
        private IVariableHelper m_inputHelper;
        /// <summary>
        /// Type the current input gadget was built for; -1 is a no-type marker, so the first
        /// UpdateInputGadget call builds a gadget.
        /// </summary>
        private eObjectPropertyType m_currentVarType = (eObjectPropertyType)(-1);

        public VariableTableRow()
        {
            // Gadget lookups have to wait until the layout exists, so they are done in the
            // layout-created callback instead of here.
            HandleMouseEvents = false;
            OnLayoutCreated += Callback_LayoutCreated;
        }

        private void Callback_LayoutCreated()
        {
            // Detaching the handler keeps the event wiring below from being added a second time.
            OnLayoutCreated.RemoveThis();

            m_options = FindGadget<Button>("btn_options");
            Button remove = FindGadget<Button>("btn_remove");
            ComboBox comboType = FindGadget<ComboBox>("combo_type");
            m_contentPanel = FindGadget("content_panel");

            DnDExpressionInput nameInput = FindGadget<DnDExpressionInput>("expr_name");
            // Each accepted name is run through the object's adapter so that the stored name is
            // unique among the object's properties.
            nameInput.TextBox.OnTextUpdated += EnsureUniqueName;

            if (comboType != null)
            {
                // Builds one help key per enum name, in the same order, so each combo entry gets
                // matching help text. For example, a member TYPE_LIST gets
                // "Help_eObjectPropertyType_TYPE_LIST".
                var definedTypes = Enum.GetNames(typeof(eObjectPropertyType));
                var typeSpans = new String[definedTypes.Length];
                for (int i = 0; i < typeSpans.Length; ++i)
                {
                    typeSpans[i] = "Help_eObjectPropertyType_" + definedTypes[i];
                }

                comboType.AddEnumListWithHelp(typeof(eObjectPropertyType), typeSpans);
            }

            if (remove != null)
                remove.OnButtonClick += RemoveThisProperty;

            if (m_options != null)
                m_options.OnButtonClick += OpenOptions;
        }

        private void EnsureUniqueName(String _acceptedvalue)
        {
            // Writing varName raises a change notice, which PropertyChanged handles by retitling
            // any open options window.
            m_property.varName = Object.adapter<GMObjectAdapter>().GetUniquePropertyName(_acceptedvalue, m_property);
        }

        private void PropertyChanged(object _sender, string _propertyname)
        {
            // Each case matches both the bare member name and the "GMObjectProperty."-prefixed
            // form, since a change may be reported under either one.
            switch (_propertyname)
            {
                case "varName":
                case "GMObjectProperty.varName":
                    if (m_optionsWindow != null)
                        m_optionsWindow.WindowTitleBar.LocalisationArguments = new string[] { Property.varName };
                    break;

                case "varType":
                case "GMObjectProperty.varType":
                    UpdateInputGadget();
                    if (m_options != null)
                        m_options.Deactivated = !HasOptionsLayout(Property.varType);
                    // An open options window built for a different type is replaced if the new
                    // type has an options layout, and closed if it does not.
                    if (m_optionsWindow != null && m_optionsType != Property.varType)
                    {
                        if (HasOptionsLayout(Property.varType))
                        {
                            // Destroy has to come first. OpenOptions only refocuses while
                            // m_optionsWindow is set, and the OnDestroyed handler added there is
                            // what clears it.
                            m_optionsWindow.Destroy();
                            OpenOptions();
                        }
                        else
                        {
                            m_optionsWindow.Close(eWindowCloseReason.OBJECT_DELETED);
                        }
                    }
                    break;

                case "listItems":
                case "GMObjectProperty.listItems":
                    // A helper is refreshed only when its window matches: list items for a list
                    // options window, filters for a resource options window.
                    if (m_optionsType == eObjectPropertyType.TYPE_LIST && m_optionsHelper != null)
                        m_optionsHelper.Update();
                    break;

                case "filters":
                case "GMObjectProperty.filters":
                    if (m_optionsType == eObjectPropertyType.TYPE_RESOURCE && m_optionsHelper != null)
                        m_optionsHelper.Update();
                    break;
            }
        }

        private void UpdateInputGadget()
        {
            // The gadget is rebuilt only when the type differs. The old gadget is detached and
            // destroyed before ObjectPropertyHelper creates a new one and its helper, which is
            // then added to the content panel. Setup and binding run again on every call.
            if (m_currentVarType != Property.varType)
            {
                if (m_inputgadget != null)
                {
                    m_inputgadget.RemoveFromParent();
                    m_inputgadget.Destroy();
                }

                m_currentVarType = Property.varType;
                m_inputgadget = ObjectPropertyHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);
                m_contentPanel.AddChildGadget(m_inputgadget);
            }

            m_inputHelper.Setup(WinInterface, m_inputgadget, Property);
            m_inputgadget.BindModelObject(Property);

            // Update values

            if (m_property == null)
            {
                m_inputHelper.Revoke();
                return;
            }

            // Passes null because this variable is owned directly rather than overridden; the
            // inherited row passes its override object here instead.
            m_inputHelper.Override(null);
        }


        private void OpenOptions()
        {
            // If a window is already open, it is focused and panned to instead of a second one
            // being made.
            if (m_optionsWindow != null)
            {
                WinInterface.SetFocus(m_optionsWindow, true, false);
                WinInterface.PanToGadget(m_optionsWindow);
                return;
            }

            // Cleared first so a helper left over from an earlier window is never reused.
            m_optionsHelper = null;
            m_optionsWindow = CreateOptionsByType(WinInterface, Property.varType);
            // A type with no options layout leaves m_optionsWindow null, so a later call tries
            // again.
            if (m_optionsWindow == null)
                return;

            m_optionsType = Property.varType;
            m_optionsWindow.WindowTitleBar.LocalisationArguments = new string[] { Property.varName };

            // Chains the window to this row before focusing and panning to it.
            WinInterface.AddChainLink(this, m_optionsWindow, null);
            WinInterface.SetFocus(m_optionsWindow, true, false);
            WinInterface.PanToGadget(m_optionsWindow);

            // However the window goes away, these three fields are reset. The next OpenOptions
            // then builds a fresh window, and PropertyChanged stops refreshing a helper that no
            // longer exists.
            m_optionsWindow.OnDestroyed += delegate(GUIBase a)
                {
                    m_optionsType = (eObjectPropertyType)(-1);
                    m_optionsWindow = null;
                    m_optionsHelper = null;
                }
            ;

            m_optionsWindow.BindModelObject(Property);

            // Only list and resource types get a helper; other option layouts work through the
            // model binding alone.
            if (m_optionsType == eObjectPropertyType.TYPE_LIST)
                m_optionsHelper = new ListOptions();
            else if (m_optionsType == eObjectPropertyType.TYPE_RESOURCE)
                m_optionsHelper = new ResourceOptions();

            if (m_optionsHelper != null)
            {
                m_optionsHelper.Setup(WinInterface, m_optionsWindow, Property);
            }
        }

        private void RemoveThisProperty()
        {
            if (m_property == null)
                return;

            // The list read from Object.properties is edited and assigned back only when Remove
            // found the property, so the assignment happens only on a real removal, inside an undo
            // action on the object.
            UndoManager.DoUndoableAction("Remove variable", Object, () =>
            {
                var newList = Object.properties;
                if (newList.Remove(m_property))
                    Object.properties = newList;
            });
        }

        public override void Destroy()
        {
            // Stops the property from calling back into a destroyed row.
            if (m_property != null)
                m_property.StopWatchingForChange(PropertyChanged);

            base.Destroy();
        }

        // Layout creation

        public static VariableTableRow CreateNew(string _layout, IWindowInterface _interface, GMObject _object, GMObjectProperty _property)
        {
            IList<IGadget> layout = _interface.CreateLayout(_layout);
            // The layout must produce exactly one gadget, and it must be this row type. Otherwise
            // the debugger breaks, the problem is logged and null is returned.
            if (layout == null || layout.Count != 1)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to create layout ObjectEditor_PropertyTableRow");
                return null;
            }

            VariableTableRow newGadget = layout[0] as VariableTableRow;
            if (newGadget == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "No VariableTableRow in layout ObjectEditor_PropertyTableRow");
                return null;
            }

            // The order matters. UpdateInputGadget needs WinInterface to create the gadget and
            // reads Property.varType, so both are set before it runs.
            newGadget.WinInterface = _interface;
            newGadget.Object = _object;
            newGadget.Property = _property;
            newGadget.UpdateInputGadget();

            return newGadget;
        }

        private static bool HasOptionsLayout(eObjectPropertyType _type)
        {
            // The layout key is the prefix plus the enum member name; for example, TYPE_LIST looks
            // up "ObjEd_PropertyOptions_TYPE_LIST".
            return LayoutManager.RetrieveLayoutID("ObjEd_PropertyOptions_" + _type) != null;
        }

        private static Window CreateOptionsByType(IWindowInterface _interface, eObjectPropertyType _type)
        {
            // Any exception while building the layout, such as indexing an empty result, is logged
            // and becomes null. A first element that is not a Window also gives null.
            try
            {
                return _interface.CreateLayout("ObjEd_PropertyOptions_" + _type)[0] as Window;
            }
            catch (Exception e)
            {
                YYDebug.PrintException(String.Format("Failed to create layout for object property type '{0}'", _type), e);
            }

            return null;
        }

    } // class VariableTableRow

    /// <summary>
    /// Row for a variable inherited from a parent. It serves an object when Object is set, and a
    /// room instance when Object is null and Instance is set. InheritedProperty is the parent's
    /// definition, ParentOverride is an override set higher up if there is one, and Property is
    /// this owner's own override, or null.
    /// </summary>
    public class InheritedVariableTableRow : TableRow
    {
        public IWindowInterface WinInterface { get; set; }
        public GMObject Object { get; set; }
        public GMRInstance Instance { get; set; }

        /// <summary>
        /// Swaps the change subscription like the owned row does, and sets the inheritance tooltip
        /// to the name of the object that owns the inherited definition, read through
        /// parent.resource.
        /// </summary>
        public GMObjectProperty InheritedProperty 
        {
            get { return m_inheritedProperty; }
            set
            {
                if (m_inheritedProperty == value)
                    return;

                if (m_inheritedProperty != null)
                    m_inheritedProperty.StopWatchingForChange(InheritedPropertyChanged);
                m_inheritedProperty = value;
                if (m_inheritedProperty != null)
                {
                    UpdateBinding();
                    m_inheritedProperty.StartWatchingForChange(InheritedPropertyChanged);
                    if (m_inheritanceImage != null)
                    {
                        var obj = value.parent.resource as GMObject;
                        m_inheritanceImage.ToolTipLocalisationArguments = new string[] { obj.name };
                    }
                }
            }
        }
        /// <summary>
        /// Used as a fallback binding source, and as the starting value when a new override is
        /// made.
        /// </summary>
        public GMOverriddenProperty ParentOverride 
        {
            get { return m_parentOverride; }
            set
            {
                if (m_parentOverride == value)
                    return;

                m_parentOverride = value;
                UpdateBinding();
            }
        }
        /// <summary>
        /// There is no same-value check, so every assignment rebinds the row and reapplies the
        /// visual state: non-null shows it as overridden, and null shows it as not overridden.
        /// </summary>
        public GMOverriddenProperty Property 
        {
            get { return m_property; }
            set
            {
                m_property = value;
                UpdateBinding();

                if (m_property != null)
                    Overridden();
                else
                    NotOverridden();
            }
        }

        private GMOverriddenProperty m_property;
        private GMObjectProperty m_inheritedProperty;

        private Label m_nameLabel;
        private Label m_typeLabel;

        private Button m_override;
        private Button m_revoke;

        private GUIBase m_contentPanel;
        private GUIBase m_inputgadget;
        private ComboBox m_comboType;
        private GUIBase m_inheritanceImage;

        private IVariableHelper m_inputHelper;
        /// <summary>
        /// Same no-type marker as in the owned row; it holds the inherited definition's type.
        /// </summary>
        private eObjectPropertyType m_currentVarType = (eObjectPropertyType)(-1);

        private GMOverriddenProperty m_parentOverride;

        public InheritedVariableTableRow()
        {
            HandleMouseEvents = false;
            OnLayoutCreated += Callback_LayoutCreated;
        }

        private void Callback_LayoutCreated()
        {
            // Detaching the handler keeps the wiring below from running twice.
            OnLayoutCreated.RemoveThis();

            m_comboType = FindGadget<ComboBox>("combo_type");
            m_contentPanel = FindGadget("content_panel");

            m_override = FindGadget<Button>("btn_override");
            m_revoke = FindGadget<Button>("btn_revoke_override");

            m_inheritanceImage = FindGadget("inherited_tooltip");
            m_nameLabel = FindGadget<Label>("label_name");
            m_typeLabel = FindGadget<Label>("label_type");

            if (m_comboType != null)
            {
                m_comboType.SelectionListBox.AddEnumList(typeof(eObjectPropertyType));
            }

            if (m_override != null)
                m_override.OnButtonClick += OverrideInheritedVariable;

            if (m_revoke != null)
                m_revoke.OnButtonClick += RevokeInheritedVariable;
        }

        private void InheritedPropertyChanged(object _sender, string _propertyname)
        {
            // Only type changes to the inherited definition rebuild the input gadget.
            if (_propertyname == "varType" || _propertyname == "GMObjectProperty.varType")
                UpdateInputGadget();
        }

        private void UpdateBinding()
        {
            // Binds to the most specific source available: this owner's override, then the
            // parent's override, then the inherited definition. For example, an instance with no
            // override of its own, under an object that does override the variable, binds to
            // ParentOverride. The type combo always stays bound to the inherited definition.
            BindModelObject((IChangeable)Property ?? (IChangeable)ParentOverride ?? InheritedProperty);
            if (m_comboType != null)
                m_comboType.BindModelObject(InheritedProperty);
        }

        public void UpdateInputGadget()
        {
            // Works like the owned row, but takes its type from the inherited definition. When an
            // override exists, it is handed to the helper so the input shows and edits the
            // override's value.
            if (m_currentVarType != InheritedProperty.varType)
            {
                if (m_inputgadget != null)
                {
                    m_inputgadget.RemoveFromParent();
                    m_inputgadget.Destroy();
                }

                m_currentVarType = InheritedProperty.varType;
                m_inputgadget = ObjectPropertyHelper.CreateInputByType(WinInterface, m_currentVarType, out m_inputHelper);
                m_contentPanel.AddChildGadget(m_inputgadget);
            }

            m_inputHelper.Setup(WinInterface, m_inputgadget, InheritedProperty);
            UpdateBinding();

            // Update values
            if (m_property == null)
            {
                m_inputHelper.Revoke();
                return;
            }

            m_inputHelper.Override(Property);
        }

        private void Overridden()
        {
            // Overriding turns on revoke and turns off override; NotOverridden below does the
            // reverse.
            m_revoke.RequestDisabled = false;
            m_override.RequestDisabled = true;

            // Visual feedback
            m_nameLabel.Deactivated = false;
            if (m_typeLabel != null)
                m_typeLabel.Deactivated = false;

            m_nameLabel.StyleName = "object_properties_label_overridden";
            if (m_typeLabel != null)
                m_typeLabel.StyleName = "object_properties_label_overridden";

            if (m_inheritanceImage != null)
                m_inheritanceImage.StyleName = "instance_variable_inherited_image_overridden";

            // Update values
            if (m_inputHelper != null)
                m_inputHelper.Override(Property);
        }

        private void NotOverridden()
        {
            m_revoke.RequestDisabled = true;
            m_override.RequestDisabled = false;

            // Visual feedback
            m_nameLabel.Deactivated = true;
            if (m_typeLabel != null)
                m_typeLabel.Deactivated = true;

            m_nameLabel.StyleName = "object_properties_label_not_overridden";
            if (m_typeLabel != null)
                m_typeLabel.StyleName = "object_properties_label_not_overridden";

            if (m_inheritanceImage != null)
                m_inheritanceImage.StyleName = "instance_variable_inherited_image";

            // Update values
            if (m_inputHelper != null)
                m_inputHelper.Revoke();
        }

        private void OverrideInheritedVariable()
        {
            // Does something only when there is no override yet. The shared ignore flag is raised
            // before the edit and lowered inside the action once an override has been made.
            if (Property == null)
            {
                ObjectVariablesWindow.IgnoreNextEventFromThisObject = true;
                Action action = () =>
                {
                    GMOverriddenProperty overriddenProperty;
                    // An object overrides through its adapter; an instance overrides through
                    // OverrideInstanceVariableProperty.
                    if (Object != null)
                        overriddenProperty = Object.adapter<GMObjectAdapter>().OverrideProperty(InheritedProperty, InheritedProperty.parent.resource as GMObject);
                    else
                        overriddenProperty = OverrideInstanceVariableProperty(Instance, InheritedProperty, InheritedProperty.parent.resource as GMObject);

                    if (overriddenProperty != null)
                    {
                        // A new override starts from the parent's override value if there is one,
                        // and from the inherited default otherwise.
                        if (ParentOverride != null)
                            overriddenProperty.value = ParentOverride.value;
                        else
                            overriddenProperty.value = InheritedProperty.value;

                        Property = overriddenProperty;
                        ObjectVariablesWindow.IgnoreNextEventFromThisObject = false;
                    }
                };

                // The undo action is recorded against whichever owner this row serves.
                if (Object != null)
                    UndoManager.DoUndoableAction("Override inherited variable", Object, action);
                else
                    UndoManager.DoUndoableAction("Override instance variable", Instance, action);
            }
        }

        /// <summary>
        /// Wraps the parent property in a new override, adds it to a copy of the instance's list
        /// (or to a new list), assigns that list back, and sets the override's parent to the
        /// instance id. It returns the override only if reading the list back gives the same count
        /// as the assigned list. For example, 2 existing overrides make 3 assigned, and 3 must be
        /// read back; otherwise it returns null.
        /// </summary>
        private static GMOverriddenProperty OverrideInstanceVariableProperty(GMRInstance _instance, GMObjectProperty _parentProperty, GMObject _object)
        {
            GMOverriddenProperty result = null;
            /* Create a clone of the parent property for local management */
            GMOverriddenProperty overridden = new GMOverriddenProperty(_parentProperty, _object);

            /* Put it into the instance's local property
             * listing and see if that worked. */
            ResourceList<GMOverriddenProperty> properties = (_instance.properties != null) ? new ResourceList<GMOverriddenProperty>(_instance.properties) : new ResourceList<GMOverriddenProperty>();
            properties.Add(overridden);
            int previousCount = properties.Count;
            _instance.properties = properties;
            overridden.parent = _instance.id;

            ResourceList<GMOverriddenProperty> listObjProps = _instance.properties;
            if (listObjProps != null)
            {
                if (listObjProps.Count == previousCount)
                    result = overridden;
            }

            return result;
        }

        private void RevokeInheritedVariable()
        {
            // Revoking without an override is a misuse; it asserts and returns.
            if (Property == null)
            {
                YYDebug.Assert(false, "This method has been called at the wrong time");
                return;
            }

            // Inside one undo action, removes the override from the object's overriddenProperties
            // or from the instance's properties. The list is assigned back and the override
            // deleted only when Remove found it.
            UndoManager.DoUndoableAction("Revoke variable override",
                                         (object)Object ?? Instance,
                                         () =>
                                         {
                                             ObjectVariablesWindow.IgnoreNextEventFromThisObject = true;
                                             if (Object != null)
                                             {
                                                 ResourceList<GMOverriddenProperty> overrides = Object.overriddenProperties;
                                                 if (overrides.Remove(Property))
                                                 {
                                                     Object.overriddenProperties = overrides;
                                                     Property.Delete();
                                                 }
                                             }
                                             else
                                             {
                                                 ResourceList<GMOverriddenProperty> overrides = Instance.properties;
                                                 if (overrides.Remove(Property))
                                                 {
                                                     Instance.properties = overrides;
                                                     Property.Delete();
                                                 }
                                             }
                                             // This runs even if nothing was removed, so the row
                                             // always returns to the not-overridden state.
                                             Property = null;
                                             ObjectVariablesWindow.IgnoreNextEventFromThisObject = false;
                                         });
        }

        public override void Destroy()
        {
            // Stops the inherited definition from calling back into a destroyed row.
            if (m_inheritedProperty != null)
                m_inheritedProperty.StopWatchingForChange(InheritedPropertyChanged);

            base.Destroy();
        }

        // Layout creation

        public static InheritedVariableTableRow CreateNew(string _layout, IWindowInterface _interface, GMObject _object, GMRInstance _instance, GMOverriddenProperty _property, GMObjectProperty _inheritedProperty, GMOverriddenProperty _parentOverride)
        {
            IList<IGadget> layout = _interface.CreateLayout(_layout);
            // Same checks as VariableTableRow.CreateNew: exactly one gadget, of this row type, or
            // null.
            if (layout == null || layout.Count != 1)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Failed to create layout ObjectEditor_PropertyTableRow");
                return null;
            }

            InheritedVariableTableRow newGadget = layout[0] as InheritedVariableTableRow;
            if (newGadget == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "No VariableTableRow in layout ObjectEditor_PropertyTableRow");
                return null;
            }

            newGadget.WinInterface = _interface;
            newGadget.Object = _object;
            newGadget.Instance = _instance;
            // InheritedProperty and ParentOverride are set before Property, so the bindings made
            // by the Property setter can fall back to them. UpdateInputGadget runs last, once
            // every source is known.
            newGadget.InheritedProperty = _inheritedProperty;
            newGadget.ParentOverride = _parentOverride;
            newGadget.Property = _property;
            newGadget.UpdateInputGadget();

            return newGadget;
        }
    } // class InheritedVariableTableRow
} // namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
