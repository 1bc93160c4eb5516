/*
 * Edits a property that refers to a single resource, showing its icon, its name, an edit button
 * and, for sprites and objects, the pixel size. Binding sets the resource picker's type name from
 * the property's target type and disables the size label for other types. Picking a resource
 * stores it, updates the display and raises the value-changed event with a null argument. Applying
 * writes the stored resource, or a non-null new value, to the bound property. When several targets
 * are coalesced, the state decides whether the picker is usable and whether it shows the resource
 * name or a placeholder caption.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Resources;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	internal class InspectorAssetRef : Grid, IInspectorInputGadget
	{
		private Image m_icon;
		private ResourceButton m_resourceButton;
		private ResourceBase m_res;
		private Button m_editButton;
		private Label m_sizeLabel;

		public InspectorAssetRef()
		{
			AllowInspectableBinding = true;

			StyleName = @"inspector_asset_ref";
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		private void ThisLayoutCreated()
		{
			m_icon = this.FindGadget<Image>("resource_icon");
			m_resourceButton = this.FindGadget<ResourceButton>(@"resource_button");
			m_sizeLabel = this.FindGadget<Label>(@"size_label");
			m_editButton = this.FindGadget<Button>(@"edit_button");
			
			if (m_resourceButton != null)
			{
				m_resourceButton.HasDefault = false;
				m_resourceButton.SelectResourceDelegate = OnResourceSelected;
			}
			
			if (m_editButton != null)
			{
				m_editButton.OnButtonClick.DoEveryTime(() => 
				{
					if (m_res != null)
					{
						ResourcesHelper.OpenResourceEditor(m_res);
					}
				});
			}
		}

		private void OnResourceSelected(ResourceBase _res)
		{
			m_res = _res;
			
			SetImageAndLabel(_res);

			// The event carries null; ApplyToBoundInspectable then falls back to m_res, which was
			// just set.
			OnValueChanged.Throw(new object[] { null });
		}

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			System.Type targetType = _inspectable.GetTargetType();
			m_resourceButton.ResourceTypeName = targetType.Name;
			
			// Only sprite and object properties keep the size label enabled.
			if (targetType != typeof(GMSprite) && targetType != typeof(GMObject))
			{
				m_sizeLabel.RequestDisabled = true;
			}

			base.BindInspectable(_inspectable, _recurse);
		}

        protected override void SetFromInspectableProperty(object _value)
        {
	        ResourceBase res = _value as ResourceBase;
	        m_res = res;
			
	        SetImageAndLabel(res);
        }

        private void SetImageAndLabel(ResourceBase res, bool _defaultImage = false, string _caption = null)
        {
	        // A null resource clears the icon and size, blocks editing, and shows the caption or
	        // an empty label.
	        if (res != null)
	        {
		        if (!_defaultImage)
		        {
			        m_icon.FontImagePath = ResourcesHelper.GetResourceIcon(res);
			        // A disabled size label keeps its previous caption.
			        if (!m_sizeLabel.Disabled)
			        {
				        GMSprite spr = res as GMSprite;
				        GMObject obj = res as GMObject;
						
				        string fmt = @"";
				        // Objects show the size of their sprite: a sprite 32 wide and 16 high
				        // gives "32x16", and an object without a sprite gives an empty caption.
				        if (obj != null)
				        {
					        spr = obj.spriteId;
				        }
				        
				        if (spr != null)
				        {
					        fmt = $"{spr.width}x{spr.height}";
				        }

				        m_sizeLabel.Caption = fmt;
			        }

			        m_editButton.Deactivated = false;
		        }
		        else
		        {
			        // With _defaultImage, the generic icon for the resource's type is shown, the
			        // size is cleared and editing is blocked, so a placeholder never shows a
			        // specific asset's image.
			        var ideDat = IDEAssetData.GetData(res.GetType().Name);
			        if (ideDat != null)
			        {
				        m_icon.FontImagePath = ideDat.fontIcon ?? ideDat.iconPath;
			        }
			        m_sizeLabel.Caption = string.Empty;
			        m_editButton.Deactivated = true;
		        }

		        // A caption overrides the resource name, as with "???" in the error state.
		        if (_caption == null)
		        {
			        m_resourceButton.Label = res.name;
		        }
		        else
		        {
			        m_resourceButton.Label = _caption;
		        }
	        }
	        else
	        {
		        m_icon.FontImagePath = null;
		        m_sizeLabel.Caption = string.Empty;
		        m_editButton.Deactivated = true;
		        m_resourceButton.Label = _caption ?? string.Empty;
	        }
        }
		
		protected override object ApplyToBoundInspectable(object _newvalue = null)
		{
			// Null means applying the current selection; a non-null value replaces m_res first.
			if (_newvalue != null)
			{
				ResourceBase val = _newvalue as ResourceBase;
				m_res = val;
			}
			return base.ApplyToBoundInspectableTyped(m_res);
		}

		protected override bool InspectableDiffersFromCurrent(object _value)
		{
			// Only a reference comparison against the last shown resource.
			return m_res != _value
				;
		}

		public bool IsLengthyInputOperation => false;
		public bool BlockShiftShortcuts => false;

		public string ValueToString() => null;
		public void ValueFromString(string _value)
		{
		}
		
		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
		
		public bool HookOnValueChanged => true;

		public eInspectorCoalesceState CurrentState { get; protected set; }

		public void ChangeInspectorState(eInspectorCoalesceState _state)
		{
			CurrentState = _state;

			var rb = m_resourceButton;
			var prevres = m_res;
			
			// Error and Disallowed deactivate the picker. Error shows "???", Differing and
			// Disallowed show "-", and Identical restores the normal display. Every case keeps
			// m_res unchanged.
			switch(_state)
			{
				case eInspectorCoalesceState.Error:
				{
					rb.Deactivated = true;
					rb.ToolTipLocalisationCaption = @"InspectorGadget_Coalescing_Error_Tooltip";
					SetImageAndLabel(prevres, true, "???");
				}
				break;
				case eInspectorCoalesceState.Identical:
				{
					rb.Deactivated = false;
					rb.ToolTipLocalisationCaption = null;
					SetImageAndLabel(prevres);
				}
				break;
				case eInspectorCoalesceState.Differing:
				{
					rb.Deactivated = false;
					rb.ToolTipLocalisationCaption = @"InspectorGadget_Coalescing_Differ_Tooltip";
					SetImageAndLabel(prevres, true, "-");
				}
				break;
				case eInspectorCoalesceState.Disallowed:
				{
					rb.Deactivated = true;
					rb.ToolTipLocalisationCaption = @"InspectorGadget_Coalescing_Disallowed_Tooltip";
					SetImageAndLabel(prevres, true, "-");
				}
				break;
			}
		}
	}
}
