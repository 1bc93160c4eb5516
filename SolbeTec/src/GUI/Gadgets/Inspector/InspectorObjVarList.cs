/*
 * Shows the variables of one game object, one room instance or several instances in the inspector,
 * as a vertical stack of property panels below an add button and a table header. Binding or
 * retargeting the inspector runs SetObject, which picks object-editor, single-instance,
 * same-object multi-instance or mixed-object mode, moves the change watchers to the shown
 * resources and rebuilds the panels. Change events from those resources go through RequestUpdate,
 * which batches them into one UpdatePropertyGadgets call on the next window manager pre-process
 * pass. Panels whose property and kind still match are reused across rebuilds, and the leftovers
 * are destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.DnD.Arguments;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorObjVarList : StackPanel
	{
		private IWindowInterface m_wm;
		private Button			m_addButton;
		private GUIBase			m_tableHeader;
		private Label			m_defaultLabel;
		private Label			m_mixedObjLabel;

		/// <summary>
		/// When set, object change events are dropped so no rebuild is requested; instance change
		/// events are not affected.
		/// </summary>
		public bool				IgnoreObjectEvent		= false;


		/// <summary>
		/// True when the first inspected target is not an instance; it decides which panel kinds
		/// are built and whether the add button is kept.
		/// </summary>
		private bool							m_bObjectEditor;
		/// <summary>
		/// Property just created by the add button; the next rebuild focuses its panel and then
		/// clears this.
		/// </summary>
		private GMObjectProperty				m_focusProp;
		private GMObject						m_object;
		private GMRInstance						m_instance;
		private List<GMRInstance>				m_instanceList;

		/// <summary>
		/// Current panels in display order. During a rebuild, matched entries are taken out of this
		/// list for reuse, and the list is then replaced by the newly built one.
		/// </summary>
		private List<ObjPropPanelBase>			m_propPanels = new List<ObjPropPanelBase>();

		
		/// <summary>
		/// Returns -1 when the panel is not in the current list.
		/// </summary>
		internal int GetPanelIndex(ObjPropPanelBase _panel)
		{
			return m_propPanels.IndexOf(_panel);
		}

		public GMObject ObjectRes
		{
			get { return m_object; }
			private set
			{
				// Moves the change subscription from the old object to the new one, so exactly one
				// OnObjectChanged watcher sits on the shown object; assigning the same object does
				// nothing.
				if(value != m_object)
				{
					if(m_object != null)
					{
						m_object.StopWatchingForChange(OnObjectChanged);
					}
					m_object = value;
					if(m_object != null)
					{
						m_object.StartWatchingForChange(OnObjectChanged);
					}
				}
			}
		}

		public GMRInstance InstanceRes
		{
			get { return m_instance; }
			private set
			{
				if(value != m_instance)
				{
					if(m_instance != null)
					{
						m_instance.StopWatchingForChange(OnInstanceChanged);
					}
					m_instance = value;
					if(m_instance != null)
					{
						m_instance.StartWatchingForChange(OnInstanceChanged);
					}
				}
			}
		}

		private List<GMRInstance> InstanceList
		{
			get { return m_instanceList; }
			// Null means not in multi-instance mode. With no equality check, assigning the same
			// list unsubscribes and then resubscribes every member.
			set
			{
				if(m_instanceList != null)
				{
					foreach(GMRInstance inst in m_instanceList)
					{
						inst.StopWatchingForChange(OnInstanceChanged);
					}
				}

				m_instanceList = value;

				if(m_instanceList != null)
				{
					foreach(GMRInstance inst in m_instanceList)
					{
						inst.StartWatchingForChange(OnInstanceChanged);
					}
				}
			}
		}

		/// <summary>
		/// Only a list of several instances that all share one object is stored, so mixed-object
		/// selections report false here.
		/// </summary>
		private bool IsMultiInstance
		{
			get { return m_instanceList != null; }
		}

		[CSS("drop_target_colour",
			 "drag insertion highlight colour",
			 eCSSMode.Style)]
		public Colour DropTargetColour { get; set; } = new Colour(0x4000FF00u);

		internal ObjPropPanel DropTargetNode
		{
			get { return m_dropTargetNode; }
			set
			{
				// A different target requests a redraw, so PostClientRender moves or removes the
				// insertion bar.
				if(value != m_dropTargetNode)
				{
					m_dropTargetNode = value;
					RequireRender = true;
				}
			}
		}

		/// <summary>
		/// Chooses whether the insertion bar is drawn at the top or the bottom edge of
		/// DropTargetNode.
		/// </summary>
		internal bool DropLocationAbove
		{
			get; set;
		}
		private ObjPropPanel m_dropTargetNode = null;

		private bool m_bUpdate = false;

		InspectorObjVarOptionsWin m_optionsWin;

		/// <summary>
		/// Children are added in this order: the add button first (index -1 appends), then the
		/// header built from a named layout. The mixed-objects label is created here but only added
		/// when SetObject needs it.
		/// </summary>
		public InspectorObjVarList()
		{
			StyleName			= "ins_objvarlist";
			AllowInspectableBinding = true;

			StackOrder			= eStackOrder.TopToBottom;
			ResizeMode			= eStackPanelResizeMode.ResizeHeight;
			StackFlags			= eStackFlags.FullSizeInternalPanel;
			Left				= new GUIAlignmentInput(6f, eGUIAlignmentMode.Pixel);
			Right				= new GUIAlignmentInput(6f, eGUIAlignmentMode.Pixel);

			m_addButton			= new Button();
			m_addButton.StyleName = "ins_objprop_addbtn";
			AddChildGadget(m_addButton, -1);
			m_addButton.OnButtonClick.DoEveryTime(() =>
			{
				// The new property is not focused here; m_focusProp is picked up by the rebuild
				// that follows the object's change event.
				if(m_object != null)
				{
					GMObjectProperty prop = m_object.adapter<GMObjectAdapter>().AddNewProperty();
					m_focusProp = prop;
				}
			});

			List<IGadget> ids = LayoutManager.CreateLayout("Inspector_ObjVarTableHeader");
			m_tableHeader		= ids[0] as GUIBase;
			m_defaultLabel		= m_tableHeader.FindGadget<Label>("default_label");
			AddChildGadget(m_tableHeader, -1);

			m_mixedObjLabel = new Label();
			m_mixedObjLabel.LocalisationCaption = "Inspector_InstVarMixedObjects";
			m_mixedObjLabel.WordWrap = true;
			m_mixedObjLabel.MarginTop = new GUIAlignmentInput(10f, eGUIAlignmentMode.Pixel);

			OnPostClientRender.DoEveryTime(PostClientRender);
		}

		public override void Destroy()
		{
			// These go through the property setters, which unsubscribe the change handlers before
			// the gadget goes away.
			ObjectRes = null;
			InstanceRes = null;
			InstanceList = null;
			m_tableHeader?.Destroy();
			base.Destroy();
		}

		public override bool Deactivated {
			get
			{
				return base.Deactivated;
			}
			set
			{
				// Only a switch to deactivated has an effect: the add button is detached and each
				// existing panel is deactivated.
				if(value && !m_deactivated)
				{
					m_deactivated = value;
					m_addButton?.RemoveFromParent();
					foreach(ObjPropPanelBase panel in m_propPanels)
					{
						panel.Deactivated = true;
					}
				}
			}
		}

		/// <summary>
		/// Draws a bar insWidth tall, centred on the drop edge and clamped inside the content area.
		/// Example: with a DPI factor of 1, insWidth is 6, so a bottom edge at 100 gives dropY 97
		/// unless that falls outside top to bottom minus 6.
		/// </summary>
		private void PostClientRender(TimeSpan _deltatime, rect _contentArea)
		{
			if(DropTargetNode != null)
			{
				float insWidth = 6f * GUILayout.DPIPixelToScreenConversion;

				float dropY;
				if(DropLocationAbove)
				{
					dropY = DropTargetNode.RelativeContentRect.y;
				}
				else
				{
					dropY = DropTargetNode.RelativeContentRect.bottom;
				}
				dropY = MathHelper.Clamp(dropY - insWidth / 2, _contentArea.top, _contentArea.bottom - insWidth);

				Scene.DrawQuad(_contentArea.x, dropY, _contentArea.w, insWidth, DropTargetColour, null);
			}
		}

		/// <summary>
		/// Does nothing when no panel matches _prop or the panel has no expr_name input.
		/// </summary>
		private void FocusVariableEntry(GMObjectProperty _prop)
		{
			ObjPropPanelBase panel = m_propPanels.Find(_panel => _panel.BaseProperty == _prop);
			if(panel != null)
			{
				InspectorManager.ScrollToGadget(panel);

				DnDExpressionInput input = panel.FindGadget<DnDExpressionInput>("expr_name");
				if(input != null)
				{
					input.TextBox.SelectAll();
					m_wm.SetFocus(input.TextBox, true, false, false);
				}
			}
		}

		private void OnObjectChanged(object _sender, string _property)
		{
			if(IgnoreObjectEvent)
			{
				return;
			}
			if(_sender is GMObject)
			{
				// EndsWith matches property paths ending in these names. Only changes to the
				// variable list, the overrides or the parent object trigger a rebuild, since those
				// are what UpdatePropertyGadgets reads.
				if(	_property.EndsWith("properties") ||
					_property.EndsWith("overriddenProperties") ||
					_property.EndsWith("parentObjectId"))
				{
					RequestUpdate();
				}
			}
		}
		private void OnInstanceChanged(object _sender, string _property)
		{
			if(_sender is GMRInstance)
			{
				if(_property.EndsWith("properties"))
				{
					RequestUpdate();
				}
				// A new objectId places the instance in a different object hierarchy, so the whole
				// mode and panel set is worked out again.
				if(_property == "objectId")
				{
					SetObject();
				}
			}
		}

		public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
		{
			base.BindInspectable(_inspectable, _recurse);

			IProvideIDE wm = FindOwnerModule();

			// m_wm has to exist before SetObject, because the panels built there receive it.
			m_wm = new WindowInterface(IDE.WindowManager, wm);

			SetObject();
		}

		public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
		{
			// Multi-instance panels are destroyed outright before retargeting, so none of them can
			// be reused by the rebuild.
			if(IsMultiInstance)
			{
				RemovePropertyGadgets(true);
			}

			base.SetInspectableTargets(_objects, _recurse);

			SetObject();
		}

		public override void CoalesceInspectables(object[] _objects, bool _recurse = true)
		{
			// Children are not coalesced (recursion off); this list rebuilds its own panels
			// through SetObject.
			base.CoalesceInspectables(_objects, false);

			SetObject();
		}

		/// <summary>
		/// An instance as first target selects its object and removes the add button. Two or more
		/// instances clear the single instance and either keep the list, when every one shares that
		/// object, or flag a mixed selection. Otherwise it is the object editor, and several
		/// objects clear obj so nothing is shown. Example: three instances of one object give obj
		/// set, instance null and a multiInstances list of 3.
		/// </summary>
		private void SetObject()
		{
			object firstInvocationTarget = InspectableInvocationTargets?.FirstOrDefault();
			GMObject obj = firstInvocationTarget as GMObject;
			GMRInstance instance = firstInvocationTarget as GMRInstance;
			List<GMRInstance> multiInstances = null;

			bool bMultiInstance = false;
			bool bMixedObjMultiInstance = false;
			if(instance != null)
			{
				m_bObjectEditor = false;
				obj = instance.objectId;

				List<GMRInstance> instances = InspectableInvocationTargets
					.Select(_obj => _obj as GMRInstance)
					.Where(_inst => _inst != null)
					.ToList();
				if(instances.Count > 1)
				{
					instance = null;
					bMultiInstance = true;
					if(instances.All(_inst => _inst.objectId == obj))
					{
						multiInstances = instances;
					}
					else
					{
						bMixedObjMultiInstance = true;
					}
				}

				m_addButton?.Destroy();
				m_addButton = null;

				if(m_defaultLabel != null)
				{
					m_defaultLabel.LocalisationCaption = "InstanceEditor_PropValue";
				}
			}
			else
			{
				m_bObjectEditor = true;
				if(InspectableInvocationTargets.Count() > 1)
				{
					obj = null;
				}
			}

			// A rebuild is forced whenever several instances are or were shown, because the
			// selection can change while obj and a null instance stay the same.
			if((obj != ObjectRes || instance != InstanceRes) || bMultiInstance || IsMultiInstance)
			{
				ObjectRes = obj;
				InstanceRes = instance;
				InstanceList = multiInstances;

				if(m_bObjectEditor && m_addButton != null)
				{
					// Only the object editor keeps the add button; SetObject destroys it for
					// instances, so it may be gone when an instance was shown earlier.
					m_addButton.Deactivated = (ObjectRes == null);
				}

				ObjectRes?.adapter<GMObjectAdapter>()?.ValidateOverriddenProps();

				// Purging destroys every old panel, so nothing is reused across a change of
				// target.
				UpdatePropertyGadgets(true);

				// A mixed selection sets neither an instance nor a list, so the rebuild above
				// produced no panels; the header is swapped for the explanatory label.
				if(bMixedObjMultiInstance)
				{
					m_tableHeader.RemoveFromParent();
					AddChildGadget(m_mixedObjLabel);
				}
				else
				{
					m_mixedObjLabel.RemoveFromParent();
				}
			}

			// For a single instance with no variables, the nearest CollapsibleInspectorPanel
			// ancestor is disabled; in every other case it is enabled. Only the first such
			// ancestor is changed.
			bool bDisableSections = instance != null && !m_propPanels.Any();

			for(GUIBase parent = this.parent; parent != null; parent = parent?.parent)
			{
				if(parent is CollapsibleInspectorPanel)
				{
					parent.RequestDisabled = bDisableSections;
					return;
				}
			}
		}

		private void RequestUpdate()
		{
			// m_bUpdate folds several change events into one non-purging rebuild per pre-process
			// pass.
			if(!m_bUpdate)
			{
				m_bUpdate = true;
				WindowManager.OnPreProcess.DoOnce((TimeSpan t) =>
				{
					UpdatePropertyGadgets();
					m_bUpdate = false;
				});
			}
		}

		/// <summary>
		/// With _destroy false the panels are only detached and stay in m_propPanels, so
		/// UpdatePropertyGadgets can reuse them.
		/// </summary>
		private void RemovePropertyGadgets(bool _destroy)
		{
			foreach(ObjPropPanelBase panel in m_propPanels)
			{
				panel.RemoveFromParent();
				if(_destroy)
				{
					panel.Destroy();
				}
			}

			if(_destroy)
			{
				m_propPanels.Clear();
			}
		}

		/// <summary>
		/// Properties are gathered from the root ancestor down to the shown object, so inherited
		/// variables come first. Overrides from anywhere in the hierarchy are then attached, and a
		/// more derived object's override replaces an earlier one. Example: root A declares x and
		/// child B overrides it; showing B lists x as inherited, with B's override.
		/// </summary>
		private void UpdatePropertyGadgets(bool _purge = false)
		{
			RemovePropertyGadgets(_purge);

			List<ObjPropPanelBase> newPanels = new List<ObjPropPanelBase>();

			if(m_bObjectEditor && ObjectRes == null)
			{
				return;
			}
			if(!m_bObjectEditor && InstanceRes == null && InstanceList == null)
			{
				return;
			}

			List<GMObject> hierarchy = new List<GMObject>();
			// Walking parentObjectId and inserting at the front puts the root first.
			for(GMObject obj = ObjectRes; obj != null; obj = obj.parentObjectId)
			{
				hierarchy.Insert(0, obj);
			}

			List<PropInfo> props = new List<PropInfo>();
			Dictionary<GMObjectProperty, PropInfo> propLookup = new Dictionary<GMObjectProperty, PropInfo>();
			foreach(GMObject obj in hierarchy)
			{
				// Ancestor properties are marked inherited; only the shown object's own variables
				// get editable panels in the object editor.
				bool parent = obj != ObjectRes;
				foreach(GMObjectProperty prop in obj.properties)
				{
					PropInfo info = new PropInfo(prop, null, parent);
					props.Add(info);
					propLookup[prop] = info;
				}
			}

			foreach(GMObject obj in hierarchy)
			{
				ResourceList<GMOverriddenProperty> orProps = obj.overriddenProperties;
				if(orProps != null)
				{
					foreach(GMOverriddenProperty orProp in orProps)
					{
						PropInfo info;
						GMObjectProperty baseProp = orProp.propertyId;
						// Overrides whose base property is not declared in this hierarchy are
						// skipped.
						if(baseProp != null && propLookup.TryGetValue(baseProp, out info))
						{
							info.objectOverride = orProp;
						}
					}
				}
			}

			if(!m_bObjectEditor && !IsMultiInstance)
			{
				// Look for instance overrides
				foreach(PropInfo info in props)
				{
					// For a single instance every variable counts as inherited, and the lookup may
					// replace the object override as well as filling in the instance override.
					info.isInherited = true;
					GMObjectAdapter.FindInstancePropertyInfo(InstanceRes, info.baseProperty, out info.instanceOverride, ref info.objectOverride);
				}
			}

			foreach(PropInfo propInfo in props)
			{
				// Figure out what panel we need...
				ObjPropPanelBase panel = null;
				int findIndex = -1;
				// Reuse is matched on the inherited flag and property for single targets, and on
				// InstancePropPanel kind and property for multi-instance lists.
				if(!IsMultiInstance)
				{
					findIndex = m_propPanels.FindIndex(_panel => _panel.Inherited == propInfo.isInherited && _panel.BaseProperty == propInfo.baseProperty);
				}
				else
				{
					findIndex = m_propPanels.FindIndex(_panel => (_panel is InstancePropPanel) && _panel.BaseProperty == propInfo.baseProperty);
				}
				if(findIndex >= 0)
				{
					// Re-use old one
					panel = m_propPanels[findIndex];
					// Removing reused panels from the old list leaves only unmatched ones there,
					// and those are destroyed after the loop.
					m_propPanels.RemoveAt(findIndex);
				}
				else if(m_bObjectEditor)
				{
					if(!propInfo.isInherited)
					{
						// Show editable property for this object
						panel = new ObjPropPanel(propInfo.baseProperty, ObjectRes, m_wm, this);
					}
					else
					{
						// Show inherited property
						panel = new InheritedPropPanel(propInfo.baseProperty, ObjectRes, null, m_wm, this);
					}
				}
				else if(!IsMultiInstance)
				{
					// Show editable property for the instance
					panel = new InheritedPropPanel(propInfo.baseProperty, null, InstanceRes, m_wm, this);
				}
				else
				{
					panel = new InstancePropPanel(propInfo.baseProperty, InstanceList, m_wm, this);
				}

				if(panel != null)
				{
					if(!IsMultiInstance)
					{
						panel.Setup(propInfo.objectOverride, propInfo.instanceOverride);
					}
					else
					{
						InstancePropPanel instPropPanel = panel as InstancePropPanel;
						List<InstPropInfo> infos = new List<InstPropInfo>();
						foreach(GMRInstance inst in m_instanceList)
						{
							// Each instance gets its own override pair, starting from the shared
							// object override, which FindInstancePropertyInfo may refine for that
							// instance.
							GMOverriddenProperty iOver = null;
							GMOverriddenProperty oOver = propInfo.objectOverride;
							GMObjectAdapter.FindInstancePropertyInfo(inst, propInfo.baseProperty, out iOver, ref oOver);
							InstPropInfo instInfo = new InstPropInfo(instPropPanel, inst, iOver, oOver, propInfo.baseProperty);
							infos.Add(instInfo);
						}
						instPropPanel.Setup(infos);
					}

					AddChildGadget(panel);

					// New panels take on the deactivated state, since the Deactivated setter only
					// reached panels that existed at that time.
					if(Deactivated)
					{
						panel.Deactivated = true;
					}

					newPanels.Add(panel);
				}
			}

			// Destroy the rest
			foreach(ObjPropPanelBase panel in m_propPanels)
			{
				panel.Destroy();
			}

			m_propPanels = newPanels;

			// Focus waits until the panels exist, which is why the add button only records the
			// property.
			if(m_focusProp != null)
			{
				FocusVariableEntry(m_focusProp);
				m_focusProp = null;
			}

			if(!m_propPanels.Any())
			{
				m_tableHeader.RemoveFromParent();
			}
			else
			{
				// The header goes right after the add button when there is one, otherwise first,
				// so it stays above the panels.
				int insertIndex = m_addButton != null ? 1 : 0;
				AddChildGadget(m_tableHeader, insertIndex);
			}
		}

		internal void ShowOptionsWindow(ObjPropPanelBase _propPanel)
		{
			// At most one options window is kept; opening another destroys the previous one.
			if(m_optionsWin != null)
			{
				m_optionsWin.Destroy();
			}

			m_optionsWin = new InspectorObjVarOptionsWin(_propPanel.BaseProperty, m_wm);
			m_optionsWin.FocusParent = this;
			m_optionsWin.ActivateAtMouse();
			m_optionsWin.OnDestroyed.DoEveryTime(_g =>
			{
				// The check stops an old window's destruction from clearing the field once it
				// refers to a newer window.
				if(_g == m_optionsWin)
				{
					m_optionsWin = null;
				}
			});
		}

		/// <summary>
		/// Per-property record used during one rebuild: the declaring property, its override from
		/// the object hierarchy, the instance override and whether it counts as inherited.
		/// </summary>
		private class PropInfo
		{
			public GMObjectProperty			baseProperty;
			public GMOverriddenProperty		objectOverride;
			public GMOverriddenProperty		instanceOverride;
			public bool						isInherited;

			public PropInfo(GMObjectProperty _baseProp, GMOverriddenProperty _orProp, bool _inherited)
			{
				baseProperty = _baseProp;
				objectOverride = _orProp;
				isInherited = _inherited;
			}
		}
	}
}
