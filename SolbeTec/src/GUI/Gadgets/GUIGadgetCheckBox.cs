/*
 * Builds a checkbox as a stack panel holding an Icon gadget, which contains a TickIcon child, plus
 * an optional Label. Checked, Inactive, hover count and the base CheckBoxStyle all feed
 * UpdateStyle, which gives the Icon and TickIcon style names made of the base name plus a suffix.
 * Changing Checked through its property raises OnUpdated and OnValueChanged, while SetChecked
 * changes it silently. GadgetToggleCheckBox builds on this by finding gadgets by ID near its
 * parent and setting their Deactivated flag from the checked state each time it updates.
 */
using System;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using System.Collections.Generic;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets
{
	/// <summary>
	/// Implements the inspector input interfaces, so an inspector can drive it through
	/// ValueToString, ValueFromString, OnValueChanged and ChangeInspectorState.
	/// </summary>
	public class CheckBox : StackPanel, IInspectorInputGadget, IInputGadget
	{
		// EVENTS
		public WeakEventStruct<CheckBoxUpdatedCallback> OnUpdated					= new WeakEventStruct<CheckBoxUpdatedCallback>();
		// MEMEBERS
		public bool				m_canSelectWithKeyboard   = true;

		private bool            m_acceptInputHover        = false;
		/// <summary>
		/// Set once the box has been toggled by a held left button inside its clip rect, so a drag
		/// toggles it once per pass; cleared when the pointer is outside.
		/// </summary>
		private bool            m_enterLeaveToggle        = false;
		private string          m_checkboxstyle           = null;
		private GUIMeasurement  m_fixedLabelWidth         = null;
		private Grid            m_grid                    = null;
		/// <summary>
		/// A count of enter events minus leave events, so several hooked gadgets can share one
		/// hover state; the box is highlighted while this is above zero.
		/// </summary>
		private int             m_highlighted             = 0;
		/// <summary>
		/// Null when the checkbox has no caption.
		/// </summary>
		internal Label          m_label                   = null;
		private bool            m_checked                 = false;
		private bool            m_inactive                = false;

		// CONSTRUCTOR
		public CheckBox()
			:
			base("checkboxCollection", "stack_panel")
		{
			InitCheckBox("", "checkbox");
		}

		public CheckBox(string _label)
			:
			base("checkboxCollection", "stack_panel")
		{
			InitCheckBox(_label, "checkbox");
		}

		public CheckBox(string _label, string _style)
			:
			base()
		{
			InitCheckBox(_label, _style);
		}

		/// <summary>
		/// Lets another gadget act as an extra hit area. Release and focus-accept are ignored while
		/// Deactivated, but enter and leave are always counted so the hover count stays balanced.
		/// </summary>
		public void HookMouseEvents(GUIBase _gadget)
		{
			_gadget.OnMouseUp.DoEveryTime((_mousex, _mousey, _buttons) => { if(Deactivated == false) MouseUpEvent(_mousex, _mousey, _buttons); });
			_gadget.OnEnter.DoEveryTime(MouseEnterEvent);
			_gadget.OnLeave.DoEveryTime(MouseLeaveEvent);
			_gadget.OnFocusAccept.DoEveryTime(() => { if(Deactivated == false) AcceptFlow(); });
		}

		private void InitCheckBox(string _label, string _style)
		{
			AcceptsFlow = true;

			// Icon and TickIcon must exist before CheckBoxStyle is assigned below, because its
			// setter runs UpdateStyle, which reads both StyleName values.
			TickIcon = new GUIBase("checkbox_tick");
			TickIcon.OnRender.DoEveryTime(TickIcon.RenderContent);
			TickIcon.HandleMouseEvents = false;

			Icon = new GUIBase("checkbox");
			Icon.OnRender.DoEveryTime(IconRenderContent);
			Icon.HandleMouseEvents = false;
			Icon.AddChildGadget(TickIcon);

			AddGadget(Icon);
			if (!String.IsNullOrEmpty(_label))
			{
				m_label = new Label(_label);
				AddGadget(m_label);
			}

			// The label, if any, is created before this point, so the setter can give it the
			// matching label style.
			CheckBoxStyle = _style;

			OnMouseUp.DoEveryTime(MouseUpEvent);
			OnEnter.DoEveryTime(MouseEnterEvent);
			OnLeave.DoEveryTime(MouseLeaveEvent);
			OnFocusAccept.DoEveryTime(AcceptFlow);

		}

		private void IconRenderContent(TimeSpan _deltatime, rect _contentArea)
		{
			// A fully transparent overlay means normal rendering. Otherwise the frame is tinted
			// with the overlay's RGB at the icon's own alpha, or, with no valid frame, a solid
			// overlay quad is drawn.
			if (OverlayColour.alpha == 0)
			{
				Icon.RenderContent(_deltatime, _contentArea);
			}
			else
			{
				if (Icon.ContentColour.alpha != 0 && Icon.Frame.Valid)
				{
					Icon.Frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, new Colour(OverlayColour.red, OverlayColour.green, OverlayColour.blue, Icon.ContentColour.alpha), Icon.DPIPixelToScreenConversion);
				}
				else
				{
					Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, OverlayColour);
				}
			}
		}

        //------------- Destruction

        public override void Destroy()
        {					  
			// Both event lists are emptied before base teardown, so no listener is reached during
			// or after destruction.
			OnUpdated.ClearListeners();
			OnValueChanged.ClearListeners();

			base.Destroy();
		}

		//------------- STYLING -------------

		[CSSFlags(eCSSFlags.StyleName)]
		[CSS("base_style", "base name used for checkbox components", eCSSMode.Style)]
		public string CheckBoxStyle
		{
			get
			{
				return m_checkboxstyle;
			}
			// Derived names follow the base. For example, "checkbox" gives a stack style of
			// "checkbox_stack" and a label style of "checkbox_label".
			set
			{
				m_checkboxstyle = value;
				if (m_label != null)
				{
					m_label.StyleName = LabelStyle;
				}

				StyleName = m_checkboxstyle + "_stack";
				UpdateStyle();
			}
		}

		[CSSFlags(eCSSFlags.StyleName)]
		public string HighlightedStyle
		{
			get
			{
				return CheckBoxStyle + "_highlighted";
			}
		}

		[CSSFlags(eCSSFlags.StyleName)]
		public string TickStyle
		{
			get
			{
				// An Inactive box shows the "_semi_tick" style in place of the full tick when
				// checked.
				return Inactive ? CheckBoxStyle + "_semi_tick" : CheckBoxStyle + "_tick";
			}
		}

		[CSSFlags(eCSSFlags.StyleName)]
		public string UntickStyle
		{
			get
			{
				return CheckBoxStyle + "_untick";
			}
		}

		[CSSFlags(eCSSFlags.StyleName)]
		public string LabelStyle
		{
			get
			{
				return CheckBoxStyle + "_label";
			}
		}

		[CSS("label_width", "fixed label width", eCSSMode.Style)]
		public GUIMeasurement FixedLabelWidth
		{
			get
			{
				return m_fixedLabelWidth;
			}
			// This applies only to an existing label; the Label and LocalisedLabel setters repeat
			// the same settings for a label they create later.
			set
			{
				m_fixedLabelWidth = value;
				if (m_label != null)
				{
					m_label.AutoSize = false;
					m_label.MarginLeft = null;
					m_label.Width = m_fixedLabelWidth;
				}
			}
		}

		[CSS("grid_align", "use internal grid for left aligned label and right aligned checkbox", eCSSMode.Style)]
		public bool UseGrid
		{
			get
			{
				return (m_grid != null);
			}
			// Only a change from false to true builds anything: one auto-height row, with a
			// remainder column for the label and a 20 DPI px column for the Icon.
			set
			{
				if (value != this.UseGrid)
				{
					if (value == true)
					{
						m_grid = new Grid();
						m_grid.GridRowLayout = new GridLayout[]
						{
							new GridLayout( 1.0f, eGridLayoutMode.Auto )
						};
						m_grid.GridColumnLayout = new GridLayout[]
						{
							new GridLayout( 1.0f, eGridLayoutMode.RemainderProportion ),
							new GridLayout( 20.0f, eGridLayoutMode.DpiPixel )
						};
						m_grid.GridResizeMode = eGridResizeMode.ResizeGridHeight;

						// The stack panel switches to height-only resizing when the grid layout is
						// enabled.
						this.ResizeMode = eStackPanelResizeMode.ResizeHeight;

						if (m_label != null)
						{
							m_grid.AddChildGadget(m_label, 0, 0, 1, 1);
							m_label.Left = GUIMeasurement.NativePixels(0);
						}
						if (Icon != null)
						{
							m_grid.AddChildGadget(Icon, 0, 1, 1, 1);
						}

						AddChildGadget(m_grid);
					}
				}
			}
		}

		//------------- Things

		public GUIBase Icon { get; set; }

		[CSSFlags(eCSSFlags.StyleNameRecurse)]
		public GUIBase TickIcon { get; set; }

		/// <summary>
		/// ReadOnly forces a reading of 0, so a read-only box never takes the highlighted style.
		/// </summary>
		private int Highlighted
		{
			get
			{
				return ReadOnly ? 0 : m_highlighted;
			}
			set
			{
				// A render is requested only when the count crosses zero in either direction, but
				// UpdateStyle runs on every change.
				if (m_highlighted == 0 && value > 0)
					RequireRender = true;

				if (m_highlighted > 0 && value == 0)
					RequireRender = true;

				m_highlighted = value;
				UpdateStyle();
			}
		}

		[CSS("name", "name displayed in collection", eCSSMode.Style)]
		public string Label
		{
			get
			{
				return m_label == null ? "" : m_label.Caption;
			}
			set
			{
				// A non-empty caption creates the label on demand, with its style, fixed width and
				// placement in the grid or the stack.
				bool bAccept = !string.IsNullOrEmpty(value);
				if (bAccept && m_label == null)
				{
					m_label = new Label(value);
					m_label.StyleName = LabelStyle;

					if (this.m_fixedLabelWidth != null)
					{
						m_label.AutoSize = false;
						m_label.MarginLeft = null;
						m_label.Width = m_fixedLabelWidth;
					}

					if (UseGrid)
					{
						m_label.Left = GUIMeasurement.NativePixels(0);
						m_grid.AddChildGadget(m_label, 0, 0, 1, 1);
					}
					else
					{
						AddGadget(m_label);
					}
				}

				if (m_label != null)
				{
					if (bAccept)
					{
						m_label.Caption = value;
					}
					else
					{
						// An empty caption removes the label only when it has no localisation
						// caption, so clearing the plain caption keeps a localised label.
						if (string.IsNullOrEmpty(m_label.LocalisationCaption))
						{
							m_label.Destroy();
							m_label = null;
						}
					}
				}
			}
		}

		public Label LabelGadget
		{
			get
			{
				return m_label;
			}
		}

		[CSS("localise_name", "The localisation entry that holds the string for the label caption", eCSSMode.Style)]
		public string LocalisedLabel
		{
			get
			{
				return m_label == null ? "" : m_label.LocalisationCaption;
			}
			set
			{
				bool bAccept = !string.IsNullOrEmpty(value);
				if (bAccept && m_label == null)
				{
					m_label = new Label(value);
					m_label.StyleName = LabelStyle;

					if (this.m_fixedLabelWidth != null)
					{
						m_label.AutoSize = false;
						m_label.MarginLeft = null;
						m_label.Width = m_fixedLabelWidth;
					}

					if (UseGrid)
					{
						m_label.Left = GUIMeasurement.NativePixels(0);
						m_grid.AddChildGadget(m_label, 0, 0, 1, 1);
					}
					else
					{
						AddGadget(m_label);
					}
				}

				if (m_label != null)
				{
					if (bAccept)
					{
						m_label.LocalisationCaption = value;
					}
					else
					{
						// This branch destroys the label only when it currently holds a
						// localisation caption.
						if (!string.IsNullOrEmpty(m_label.LocalisationCaption))
						{
							m_label.Destroy();
							m_label = null;
						}
					}
				}
			}
		}

		[CSS("checked", "whether this check box is checked", eCSSMode.Style)]
		public bool Checked
		{
			get
			{
				return m_checked;
			}
			// Assigning the current value does nothing. A real change raises OnUpdated with the
			// bool, then OnValueChanged with "True" or "False", and then restyles.
			set
			{
				if (m_checked != value)
				{
					m_checked = value;
					if (OnUpdated.HasListeners)
					{
						OnUpdated.Throw(m_checked);
					}
					if (OnValueChanged.HasListeners)
					{
						OnValueChanged.Throw(ValueToString());
					}
					UpdateStyle();
				}
			}
		}

		public bool Inactive
		{
			get
			{
				return m_inactive;
			}
			set
			{
				if (m_inactive != value)
				{
					m_inactive = value;
					UpdateStyle();
				}
			}
		}

		[CSS("accept_input_hover","whether this check box accepts input when the mouse is just hovering over it", eCSSMode.Style)]
		public bool AcceptInputOnHover
		{
			get { return m_acceptInputHover; }
			set { m_acceptInputHover = value; }
		}

		/// <summary>
		/// Changes the state and the styles without raising OnUpdated or OnValueChanged.
		/// </summary>
		public void SetChecked(bool _bChecked)
		{
			if (m_checked != _bChecked)
			{
				m_checked = _bChecked;
				UpdateStyle();
			}
		}

		[CSS("read_only", "whether this check box is allowed to be checked/unchecked by the user", eCSSMode.Style)]
		public bool ReadOnly { get; set; }

		public bool BlockShiftShortcuts { get { return false; } }

		[CSS("overlay_colour", "colour to render over base frame", eCSSMode.Style)]
		public Colour OverlayColour { get; set; } = Colour.NOALPHA_Black;

		public bool IsLengthyInputOperation { get { return false; } }

		public string ValueToString()
		{
			return Checked.ToString();
		}

		/// <summary>
		/// Only "1" or a case-insensitive "true" checks the box. For example, "TRUE" checks it,
		/// while "0" or "yes" unchecks it.
		/// </summary>
		public void ValueFromString(string _value)
		{
			this.Checked = (_value == "1" || _value.ToLower() == "true");
		}

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

		/// <summary>
		/// Returned by ref so that subscribing or clearing through this property acts on the stored
		/// field itself.
		/// </summary>
		public ref WeakEventStruct<InputValueChanged> OnValueChanged
		{
			get
			{
				return ref m_backing_OnValueChanged;
			}
		}

		public bool HookOnValueChanged { get { return true; } }

		public eInspectorCoalesceState CurrentState { get; protected set; }

		/// <summary>
		/// The tooltip and overlay are reset first, so states outside the three listed cases end
		/// with no overlay. The listed states then apply an overlay style by name.
		/// </summary>
		public void ChangeInspectorState(eInspectorCoalesceState _state)
		{
			this.CurrentState = _state;
			this.RequireRender = true;
			this.ToolTipLocalisationCaption = null;

			this.OverlayColour = Colour.NOALPHA_Black;

			switch (_state)
			{
			case eInspectorCoalesceState.Error:
				StyleManager.Set(this, "checkbox_inspector_error_overlay");
				break;
			case eInspectorCoalesceState.Differing:
				StyleManager.Set(this, "checkbox_inspector_differing_overlay");
				break;
			case eInspectorCoalesceState.Disallowed:
				StyleManager.Set(this, "checkbox_inspector_disallowed_overlay");
				break;
			default:
				break;
			}			   
			
			this.RequireRender = true;
		}

		//------------- LOGIC -------------
		
		void OnPostInput_AcceptHoverInput()
		{
			// Runs only while visible, handling mouse events and holding the left button, and only
			// while the MouseIn flag is not set.
			if (IsFlowVisible == false)
				return;

			if (HandleMouseEvents == false)
				return;

			if (((int)WindowManager.MouseButtons & (int)eMouseButtons.Left) == 0)
				return;

			if (((int)this.SysFlags & (int)eSystemFlags.MouseIn) != 0)
				return;

			float locx, locy;
			this.Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out locx, out locy);
			// The clip test uses the mouse position converted into this gadget's relative
			// coordinates.
			if(RelativeClipRect.Contains(locx, locy))
			{
				if(m_enterLeaveToggle == false)
				{
					Checked= !Checked;
					m_enterLeaveToggle = true;
				}
			}
			else
			{
				m_enterLeaveToggle = false;
			}
		}

		/// <summary>
		/// Focus-accept toggles through the Checked property, so the update events fire.
		/// </summary>
		void AcceptFlow()
		{
			Checked = !Checked;
		}

		/// <summary>
		/// These go through the Highlighted property, so every enter or leave re-runs UpdateStyle.
		/// </summary>
		public void MouseEnterEvent(float _x, float _y, eMouseButtons _buttons)
		{
			++Highlighted;
		}
		public void MouseLeaveEvent(float _x, float _y, eMouseButtons _buttons)
		{
			--Highlighted;
		}

		/// <summary>
		/// ReadOnly stops toggling by mouse release here.
		/// </summary>
		public void MouseUpEvent(float _x, float _y, eMouseButtons _buttons)
		{
			if(!ReadOnly)
				Checked = !Checked;
		}

		/// <summary>
		/// Picks the styles from the current state. For example, with base "checkbox", hovered and
		/// checked but not inactive, Icon becomes "checkbox_highlighted" and TickIcon becomes
		/// "checkbox_tick"; a render is requested only for a name that changes.
		/// </summary>
		void UpdateStyle()
		{
			string newstylename = Highlighted > 0 ? HighlightedStyle : CheckBoxStyle;
			string newticksize = Checked ? TickStyle : UntickStyle;
			if (!Icon.StyleName.Equals(newstylename))
			{
				Icon.StyleName = newstylename;
				RequireRender = true;
			}
			if (!TickIcon.StyleName.Equals(newticksize))
			{
				TickIcon.StyleName = newticksize;
				RequireRender = true;
			}
		}

		//------------- Serialization -------------

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			// Bools are written with ToString, which gives "True" or "False"; ValueFromString
			// accepts these on read because it lower-cases.
			XmlElement gadgetNode = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			gadgetNode.SetAttribute("base_style", CheckBoxStyle);
			gadgetNode.SetAttribute("localise_name", LocalisedLabel);
			gadgetNode.SetAttribute("name", this.Label);
			gadgetNode.SetAttribute("checked", Checked.ToString());
			gadgetNode.SetAttribute("read_only", ReadOnly.ToString());

			// The label and the Icon, when present, are handed to SaveStackPanel in the specials
			// list.
			List<GUIBase> specials = new List<GUIBase>();
			if (m_label != null)
			{
				specials.Add(m_label);
			}
			if (Icon != null)
			{
				specials.Add(Icon);
			}
			SaveStackPanel(gadgetNode, _parentDocument, specials);

			return gadgetNode;
		}
	}

	/// <summary>
	/// With ReverseToggle off, checking the box activates its linked gadgets and unchecking it
	/// deactivates them; with ReverseToggle on, the effect is inverted.
	/// </summary>
	public class GadgetToggleCheckBox : CheckBox
	{
		/// <summary>
		/// The IDs as configured; m_toggleGadgets holds the gadgets resolved from them and serves
		/// as a cache.
		/// </summary>
		string[]				m_toggleGadgetIDs;
		List<GUIBase>			m_toggleGadgets;

		public GadgetToggleCheckBox()
			:
			base()
		{
			CheckBoxStyle = "toggle_gadget_checkbox";
			// Re-resolving on parent change is needed because the lookup searches from the parent
			// window.
			OnSetParent.DoEveryTime(GadgetToggle_OnSetParent);
			OnUpdated.DoEveryTime(GadgetToggle_OnUpdated);
		}

		public override void BindModelObject(IChangeable _obj)
		{
			base.BindModelObject(_obj);
			UpdateToggleGadgets();
		}

		[CSS("toggle_gadgets", "The gadget layout id linked to toggling this checkbox", eCSSMode.Style)]
		public string[] ToggleGadgets
		{
			get
			{
				return m_toggleGadgetIDs;
			}
			// Clearing the cache forces the new IDs to be looked up again.
			set
			{
				m_toggleGadgets = null;
				m_toggleGadgetIDs = value;
				UpdateToggleGadgets();
			}
		}

		void GadgetToggle_OnSetParent(GUIBase _parent)
		{
			UpdateToggleGadgets();
		}

		void GadgetToggle_OnUpdated(bool _value)
		{
			UpdateToggleGadgets();
		}

		void UpdateToggleGadgets()
		{
			if (ToggleGadgets != null && parent != null)
			{
				// IDs that are not found leave the cache shorter than the ID list, so the search
				// repeats on later updates until every ID resolves.
				if (m_toggleGadgets == null || m_toggleGadgets.Count != ToggleGadgets.Length)
				{
					// The search starts at the enclosing window when there is one, and otherwise
					// at the direct parent.
					GUIBase searchFolder = GetParentWindow() ?? parent;
					if (searchFolder != null)
					{
						m_toggleGadgets = new List<GUIBase>();
						foreach (string toggleGadget in ToggleGadgets)
						{
							GUIBase getGadget = searchFolder.FindGadget(toggleGadget, true);
							if (getGadget != null)
							{
								m_toggleGadgets.Add(getGadget);
							}
						}
					}
				}
			}

			// For example, an unchecked box with ReverseToggle false gives true, so every linked
			// gadget is deactivated.
			bool bToggleState = (ReverseToggle == false ? !this.Checked : this.Checked);
			if (m_toggleGadgets != null)
			{
				foreach (GUIBase gadget in m_toggleGadgets)
				{
					gadget.Deactivated = bToggleState;
				}
			}
		}

		[CSS("reverse_toggle", "deactivate gadgets when checked", eCSSMode.Style)]
		public bool ReverseToggle { get; set; }

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			XmlElement gadgetNode = base.Save(_parentNode, _parentDocument);

			// IDs are written as a bracketed, quoted list, for example "['a', 'b']"; with no IDs,
			// an empty string is written.
			string toggleString = "";
			if (ToggleGadgets != null && ToggleGadgets.Length > 0)
			{
				toggleString += "[";

				bool first = true;
				foreach (string toggleGadget in ToggleGadgets)
				{
					if (!first)
						toggleString += ", ";

					toggleString += "'" + toggleGadget + "'";
					first = false;
				}

				toggleString += "]";
			}
			gadgetNode.SetAttribute("toggle_gadgets", toggleString);
			return gadgetNode;
		}
	}
}
