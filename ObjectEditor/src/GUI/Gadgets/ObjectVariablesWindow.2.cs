/*
 * Table-row gadgets for editing an object's variables. VariableTableRow handles a variable defined
 * on the object itself, and InheritedVariableTableRow handles one inherited from a parent object
 * that can be overridden on the object or on a room instance. Each row is built by its static
 * CreateNew, which creates the layout, checks that it yields exactly one row of the right type,
 * assigns the interface and model, and then builds the type-specific input gadget. Rows subscribe
 * to change notifications on their model property and swap the input gadget inside the content
 * panel when varType changes. Edits that add or remove model data run through UndoManager.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using SolbeTec.GUI.Gadgets.Extensions;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
	/// <summary>
	/// Row for a variable owned by Object. Gadget fields are filled in only once the layout has
	/// been created, so m_options, m_labelButton and the others stay null until then, or for good
	/// if the layout lacks them.
	/// </summary>
	public class VariableTableRow : TableRow
	{
		public IWindowInterface WinInterface { get; set; }
		public GMObject Object { get; set; }

		private GUIBase				m_contentPanel;
		private GUIBase				m_inputgadget;
		private IOptionsHelper		m_optionsHelper;
		private Button				m_options;
		private Window				m_optionsWindow;

		/// <summary>
		/// -1 means "nothing built yet". UpdateInputGadget compares it with varType to decide
		/// whether to rebuild the input gadget, and m_optionsType is reset to -1 whenever the
		/// options window goes away.
		/// </summary>
		private eObjectPropertyType	m_currentVarType	= (eObjectPropertyType)(-1);
		private eObjectPropertyType	m_optionsType		= (eObjectPropertyType)(-1);

		private GMObjectProperty	m_property;
		private IVariableHelper		m_inputHelper;
		private Button m_labelButton;

		public GMObjectProperty Property
		{
			get => m_property;
			// Moves the change subscription from the old property to the new one, so only the
			// current property drives PropertyChanged. The options button is deactivated when the
			// new type has no options layout, and re-activated when the property becomes null.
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

					if (m_options != null)
						m_options.Deactivated = !HasOptionsLayout(m_property.varType);
				}
				else if (m_options != null)
					m_options.Deactivated = false;

				UpdateLabelButtonTooltip();
			}
		}

		public VariableTableRow()
		{
			HandleMouseEvents = false;

			// DoOnce defers the gadget lookups until the layout has finished building, because
			// FindGadget finds nothing before that.
			OnLayoutCreated.DoOnce(Callback_LayoutCreated);
		}

		private void Callback_LayoutCreated()
		{
			m_options = FindGadget<Button>("btn_options");
			var btn_remove = FindGadget<Button>("btn_remove");
			var comboType = FindGadget<ComboBox>("combo_type");
			m_contentPanel = FindGadget("content_panel");
			DnDExpressionInput expr_name = FindGadget<DnDExpressionInput>("expr_name");
			m_labelButton = FindGadget<Button>("label_button");

			if (expr_name != null)
				expr_name.TextBox.OnTextUpdated.DoEveryTime(EnsureUniqueAndValidName);

			if (comboType != null)
			{
				// The tooltip keys line up index by index with the enum names. For example, a
				// member named List gets the key "Help_eObjectPropertyType_List".
				string[] names = Enum.GetNames(typeof(eObjectPropertyType));
				string[] tooltips = new string[names.Length];
				for (int d = 0; d < tooltips.Length; ++d)
					tooltips[d] = "Help_eObjectPropertyType_" + names[d];
				comboType.AddEnumListWithHelp(typeof(eObjectPropertyType), tooltips);
			}

			if (btn_remove != null)
				btn_remove.OnButtonClick.DoEveryTime(RemoveThisProperty);

			if (m_options != null)
				m_options.OnButtonClick.DoEveryTime(OpenOptions);

			if (m_labelButton != null)
				m_labelButton.OnButtonClick.DoEveryTime(() =>
				{
					ObjectPropertyHelper.ShowVariableLabelEditor(m_property);
				});
		}

		private void UpdateLabelButtonTooltip()
		{
			ObjectVariablesWindow.UpdateLabelTooltip(m_labelButton, m_property);
		}

		/// <summary>
		/// Runs on every text update. Empty text becomes "variable_name"; anything else is passed
		/// through MakeValidVariableName. The adapter then makes the name unique, given this
		/// property. Writing varName raises a "varName" change, which PropertyChanged uses to
		/// retitle the options window.
		/// </summary>
		private void EnsureUniqueAndValidName(string _name)
		{
			string validName = string.IsNullOrEmpty(_name) ? "variable_name" : CoreValidation.MakeValidVariableName(_name);
			m_property.varName = Object.adapter<GMObjectAdapter>().GetUniquePropertyName(validName, m_property);
		}

		/// <summary>
		/// Each case accepts both the plain member name and the "GMObjectProperty."-prefixed form.
		/// </summary>
		private void PropertyChanged(object _sender, string _propertyname)
		{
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

					// The open options window was built for the old type. If the new type has its
					// own layout, the window is destroyed and reopened. OpenOptions builds a new
					// window only after the OnDestroyed handler has cleared m_optionsWindow;
					// otherwise it just refocuses the existing window.
					if (m_optionsWindow != null && m_optionsType != Property.varType)
					{
						if (HasOptionsLayout(Property.varType))
						{
							m_optionsWindow.Destroy();
							OpenOptions();
						}
						else
							m_optionsWindow.Close();
					}
					break;

				case "listItems":
				case "GMObjectProperty.listItems":
					// The helper is refreshed only when the open window's type matches the list
					// that changed: List for listItems, Resource for filters.
					if (m_optionsType == eObjectPropertyType.List && m_optionsHelper != null)
						m_optionsHelper.Update();
					break;

				case "filters":
				case "GMObjectProperty.filters":
					if (m_optionsType == eObjectPropertyType.Resource && m_optionsHelper != null)
						m_optionsHelper.Update();
					break;

				case "varFriendlyName":
				case "varDescription":

					UpdateLabelButtonTooltip();
					break;
			}
		}

		/// <summary>
		/// The gadget is recreated only when the type differs from the one it was built for. Setup
		/// and binding run on every call, so a row of the same type still picks up a new Property.
		/// Property must be non-null and content_panel must exist.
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
				m_contentPanel.AddChildGadget(m_inputgadget);
			}

			m_inputHelper.Setup(WinInterface, m_inputgadget, Property);
			m_inputgadget.BindModelObject(Property);

			if (m_property == null)
				m_inputHelper.Revoke();
			else
				m_inputHelper.Override(null);
		}

		/// <summary>
		/// A second click only focuses and pans to the window that is already open. If the layout
		/// cannot be created, the method returns with m_optionsType unchanged.
		/// </summary>
		private void OpenOptions()
		{
			if (m_optionsWindow != null)
			{
				WinInterface.SetFocus(m_optionsWindow);
				WinInterface.PanToGadget(m_optionsWindow);
				return;
			}

			m_optionsHelper = null;
			m_optionsWindow = CreateOptionsByType(WinInterface, Property.varType);

			if (m_optionsWindow == null)
				return;

			m_optionsType = Property.varType;
			m_optionsWindow.WindowTitleBar.LocalisationArguments = new string[] { Property.varName };

			// Chains the options window to this row in the window interface before focusing it.
			WinInterface.AddChainLink(this, m_optionsWindow);
			WinInterface.SetFocus(m_optionsWindow);
			WinInterface.PanToGadget(m_optionsWindow);

			// Clears all options state however the window goes away, so the next OpenOptions
			// builds a fresh window.
			m_optionsWindow.OnDestroyed.DoEveryTime(a =>
			{
				m_optionsType = (eObjectPropertyType)(-1);
				m_optionsWindow = null;
				m_optionsHelper = null;
			});

			m_optionsWindow.BindModelObject(Property);

			// Only List and Resource get a helper that reacts to later listItems or filters
			// changes. Other types rely on the window's model binding alone.
			if (m_optionsType == eObjectPropertyType.List)
				m_optionsHelper = new ListOptions();
			else if (m_optionsType == eObjectPropertyType.Resource)
				m_optionsHelper = new ResourceOptions();

			if (m_optionsHelper != null)
				m_optionsHelper.Setup(WinInterface, m_optionsWindow, Property);
		}

		/// <summary>
		/// The undo snapshot covers Object and Object.references. The property is deleted, and the
		/// list written back, only when it was actually found in Object.properties.
		/// </summary>
		private void RemoveThisProperty()
		{
			if (m_property == null)
				return;

			List<object> undoref = new List<object>()
			{
				Object, Object.references
			};

			UndoManager.DoUndoableAction("Remove variable", undoref, () =>
			{
				var list = Object.properties;
				if (list.Remove(m_property))
				{
					m_property.Delete();
					Object.properties = list;
				}
			});
		}

		/// <summary>
		/// Unsubscribes first so the model no longer calls into a destroyed row.
		/// </summary>
		public override void Destroy()
		{
			if (m_property != null)
				m_property.StopWatchingForChange(PropertyChanged);

			base.Destroy();
		}

		/// <summary>
		/// The layout must produce exactly one gadget, and it must be a VariableTableRow. Otherwise
		/// the method breaks into the debugger, logs a critical error and returns null.
		/// WinInterface and Property are assigned before UpdateInputGadget because it reads both.
		/// </summary>
		public static VariableTableRow CreateNew(string _layout, IWindowInterface _interface, GMObject _object, GMObjectProperty _property)
		{
			var list = _interface.CreateLayout(_layout);

			if (list == null || list.Count != 1)
			{
				YYDebug.BreakDebugger();
				Log.WriteLine(eLog.Critical, "Failed to create layout ObjectEditor_PropertyTableRow");
				return null;
			}

			if (!(list[0] is VariableTableRow result))
			{
				YYDebug.BreakDebugger();
				Log.WriteLine(eLog.Critical, "No VariableTableRow in layout ObjectEditor_PropertyTableRow");
				return null;
			}

			result.WinInterface = _interface;
			result.Object = _object;
			result.Property = _property;
			result.UpdateInputGadget();

			return result;
		}

		/// <summary>
		/// For example, type List checks for a layout with the ID "ObjEd_PropertyOptions_List".
		/// Only types with a registered layout enable the options button.
		/// </summary>
		private static bool HasOptionsLayout(eObjectPropertyType _type)
		{
			string layout = "ObjEd_PropertyOptions_" + _type.ToString();
			return LayoutManager.RetrieveLayoutID(layout) != null;
		}

		/// <summary>
		/// Returns null if creation throws, including an empty result list, or if the first gadget
		/// is not a Window. Exceptions are printed and not rethrown.
		/// </summary>
		private static Window CreateOptionsByType(IWindowInterface _interface, eObjectPropertyType _type)
		{
			string layout = "ObjEd_PropertyOptions_" + _type.ToString();

			try
			{
				return _interface.CreateLayout(layout)[0] as Window;
			}
			catch (Exception _e)
			{
				YYDebug.PrintException(string.Format("Failed to create layout for object property type '{0}'", _type), _e);
			}

			return null;
		}

	}

	/// <summary>
	/// Row for an inherited variable. m_inheritedProperty holds the parent's definition. Property
	/// is the local override, or null when the variable is not overridden. ParentOverride is an
	/// override supplied by the caller that is used as a fallback for binding and as the starting
	/// value for a new override.
	/// </summary>
	public class InheritedVariableTableRow : TableRow
	{
		public IWindowInterface WinInterface { get; set; }
		public GMObject Object { get; set; }
		public GMRInstance Instance { get; set; }

		private Label				m_nameLabel;
		private Label				m_typeLabel;
		private Button				m_override;
		private Button				m_revoke;
		private GUIBase				m_contentPanel;
		private GUIBase				m_inputgadget;
		private ComboBox			m_comboType;
		private GUIBase				m_inheritanceImage;

		private eObjectPropertyType	m_currentVarType	= (eObjectPropertyType)(-1);

		private GMOverriddenProperty m_property;
		private GMObjectProperty m_inheritedProperty;

		private IVariableHelper m_inputHelper;
		private GMOverriddenProperty m_parentOverride;
		private Button m_labelButton;

		private string VariableNameCaption
		{
			get
			{
				// Shows the friendly name only when it is non-empty and the display-name
				// preference is on; the preference defaults to false.
				if (!string.IsNullOrEmpty(m_inheritedProperty.varFriendlyName) && PreferencesManager.Get<bool>("cloud.Inspector.ObjvarDisplayName", false))
					return m_inheritedProperty.varFriendlyName;
				return m_inheritedProperty.varName;
			}
		}

		public GMObjectProperty InheritedProperty
		{
			get => m_inheritedProperty;
			// The inheritance image tooltip receives the name of the object that defines the
			// variable, so value.parent must be a GMObject.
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
						GMObject obj = value.parent as GMObject;
						m_inheritanceImage.ToolTipLocalisationArguments = new string[] { obj.name };
					}

					if (m_nameLabel != null)
						m_nameLabel.Caption = VariableNameCaption;
				}

				UpdateLabelTooltip();
			}
		}

		public GMOverriddenProperty ParentOverride
		{
			get => m_parentOverride;
			set
			{
				if (m_parentOverride == value)
					return;
				
				m_parentOverride = value;
				UpdateBinding();
			}
		}

		private void UpdateBinding()
		{
			// Binding priority is the local override, then ParentOverride, then the inherited
			// definition. The IChangeable cast lets the ?? chain mix the two property types. The
			// type combo is always bound to the inherited definition.
			BindModelObject((IChangeable)Property ?? ParentOverride ?? m_inheritedProperty);

			if (m_comboType != null)
				m_comboType.BindModelObject(InheritedProperty);
		}

		public GMOverriddenProperty Property
		{
			get => m_property;
			// There is no equality check, so every assignment rebinds and restyles. Overridden and
			// NotOverridden use m_revoke, m_override and m_nameLabel without null checks, so the
			// layout must provide those gadgets.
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

		public InheritedVariableTableRow()
		{
			HandleMouseEvents = false;

			OnLayoutCreated.DoOnce(Callback_LayoutCreated);
		}

		private void Callback_LayoutCreated()
		{
			m_comboType = FindGadget<ComboBox>("combo_type");
			m_contentPanel = FindGadget("content_panel");
			m_override = FindGadget<Button>("btn_override");
			m_revoke = FindGadget<Button>("btn_revoke_override");
			m_inheritanceImage = FindGadget("inherited_tooltip");
			m_nameLabel = FindGadget<Label>("label_name");
			m_typeLabel = FindGadget<Label>("label_type");

			if (m_comboType != null)
				m_comboType.SelectionListBox.AddEnumList(typeof(eObjectPropertyType));

			if (m_override != null)
				m_override.OnButtonClick.DoEveryTime(OverrideInheritedVariable);

			if (m_revoke != null)
				m_revoke.OnButtonClick.DoEveryTime(RevokeInheritedVariable);
		}

		private void UpdateLabelTooltip()
		{
			ObjectVariablesWindow.UpdateLabelTooltip(m_nameLabel, m_inheritedProperty);
		}

		private void InheritedPropertyChanged(object _sender, string _propertyname)
		{
			switch (_propertyname)
			{
				case "varType":
					UpdateInputGadget();
					break;

				case "varName":
				case "varFriendlyName":
				case "varDescription":

					if (m_nameLabel != null)
						m_nameLabel.Caption = VariableNameCaption;

					UpdateLabelTooltip();
					break;
			}
		}

		/// <summary>
		/// Uses the same rebuild-on-type-change pattern, with the inherited definition as the
		/// source. After that, the helper is told whether an override exists: Override(Property) or
		/// Revoke().
		/// </summary>
		public void UpdateInputGadget()
		{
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

			if (m_property == null)
				m_inputHelper.Revoke();
			else
				m_inputHelper.Override(Property);
		}
		
		/// <summary>
		/// Enables revoke, disables override, and applies the overridden styles to the labels and
		/// the inheritance image.
		/// </summary>
		private void Overridden()
		{
			m_revoke.RequestDisabled = false;
			m_override.RequestDisabled = true;
			m_nameLabel.Deactivated = false;
			if (m_typeLabel != null)
				m_typeLabel.Deactivated = false;
			m_nameLabel.StyleName = "object_properties_label_overridden";
			if (m_typeLabel != null)
				m_typeLabel.StyleName = "object_properties_label_overridden";
			if (m_inheritanceImage != null)
				m_inheritanceImage.StyleName = "instance_variable_inherited_image_overridden";

			if (m_inputHelper != null)
				m_inputHelper.Override(Property);
		}

		private void NotOverridden()
		{
			m_revoke.RequestDisabled = true;
			m_override.RequestDisabled = false;
			m_nameLabel.Deactivated = true;
			if (m_typeLabel != null)
				m_typeLabel.Deactivated = true;
			m_nameLabel.StyleName = "object_properties_label_not_overridden";
			if (m_typeLabel != null)
				m_typeLabel.StyleName = "object_properties_label_not_overridden";
			if (m_inheritanceImage != null)
				m_inheritanceImage.StyleName = "instance_variable_inherited_image";

			if (m_inputHelper != null)
				m_inputHelper.Revoke();
		}

		/// <summary>
		/// Acts only when there is no override yet. With an Object, the adapter creates the
		/// override on the object; otherwise it is created on Instance. The new override copies
		/// value and resource from ParentOverride when there is one, else from the inherited
		/// default. For example, a parent default of 5 and a ParentOverride of 7 give a new
		/// override starting at 7. The ignore flag is set before the undoable action and cleared
		/// only when an override was produced.
		/// </summary>
		private void OverrideInheritedVariable()
		{
			if (Property == null)
			{
				ObjectVariablesWindow.IgnoreNextEventFromThisObject = true;

				Action action = () =>
				{
					GMOverriddenProperty prop;

					if (Object != null)
						prop = Object.adapter<GMObjectAdapter>().OverrideProperty(InheritedProperty, InheritedProperty.parent as GMObject);
					else
						prop = GMObjectAdapter.OverrideInstanceVariableProperty(Instance, InheritedProperty, InheritedProperty.parent as GMObject);

					if (prop != null)
					{
						if (ParentOverride != null)
						{
							prop.value = ParentOverride.value;
							prop.resource = ParentOverride.resource;
						}
						else
						{
							prop.value = InheritedProperty.value;
							prop.resource = InheritedProperty.resource;
						}

						Property = prop;
						ObjectVariablesWindow.IgnoreNextEventFromThisObject = false;
					}
				};

				if (Object != null)
					UndoManager.DoUndoableAction("Override inherited variable", Object, action);
				else
					UndoManager.DoUndoableAction("Override instance variable", Instance, action);
			}
		}

		/// <summary>
		/// Must be called only while overridden. The override is removed from
		/// Object.overriddenProperties when there is an Object, else from Instance.properties, and
		/// it is deleted only if it was found. Setting Property to null then switches the row to
		/// the not-overridden state.
		/// </summary>
		private void RevokeInheritedVariable()
		{
			if (Property == null)
			{
				YYDebug.Assert(false, "This method has been called at the wrong time");
				return;
			}

			UndoManager.DoUndoableAction("Revoke variable override", Object ?? (object)Instance, () =>
			{
				ObjectVariablesWindow.IgnoreNextEventFromThisObject = true;

				if (Object != null)
				{
					var list = Object.overriddenProperties;

					if (list.Remove(Property))
					{
						Object.overriddenProperties = list;
						Property.Delete();
					}
				}
				else
				{
					var list = Instance.properties;

					if (list.Remove(Property))
					{
						Instance.properties = list;
						Property.Delete();
					}
				}

				Property = null;
				ObjectVariablesWindow.IgnoreNextEventFromThisObject = false;
			});
		}

		public override void Destroy()
		{
			if (m_inheritedProperty != null)
				m_inheritedProperty.StopWatchingForChange(InheritedPropertyChanged);

			base.Destroy();
		}

		/// <summary>
		/// InheritedProperty is assigned before ParentOverride and Property because UpdateBinding
		/// falls back to it and the name caption reads it. UpdateInputGadget runs last because it
		/// needs WinInterface, InheritedProperty and Property to be in place.
		/// </summary>
		public static InheritedVariableTableRow CreateNew(string _layout, IWindowInterface _interface, GMObject _object, GMRInstance _instance, GMOverriddenProperty _property, GMObjectProperty _inheritedProperty, GMOverriddenProperty _parentOverride)
		{
			var list = _interface.CreateLayout(_layout);

			if (list == null || list.Count != 1)
			{
				YYDebug.BreakDebugger();
				Log.WriteLine(eLog.Critical, "Failed to create layout ObjectEditor_PropertyTableRow");
				return null;
			}

			if (!(list[0] is InheritedVariableTableRow result))
			{
				YYDebug.BreakDebugger();
				Log.WriteLine(eLog.Critical, "No VariableTableRow in layout ObjectEditor_PropertyTableRow");
				return null;
			}

			result.WinInterface = _interface;
			result.Object = _object;
			result.Instance = _instance;
			result.InheritedProperty = _inheritedProperty;
			result.ParentOverride = _parentOverride;
			result.Property = _property;

			result.UpdateInputGadget();

			return result;
		}

	}

}
