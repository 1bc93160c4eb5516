/*
 * Provides the room editor tool for effect layers: it binds to the active effect layer, listens
 * for its changes, and keeps a properties panel in step with it. The panel holds an effect-type
 * combo and the property gadgets for the chosen effect. Choosing in the combo applies an undoable
 * effect change and rebuilds the gadgets at once. Layer change events re-select the combo and
 * queue a rebuild for after input. m_ignoreTypeChange stops the combo handler and the change
 * listener from reacting to each other's updates.
 */
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Graphics;
using SolbeTec.Core.Input;
using SolbeTec.Core.Math;
using SolbeTec.Core.Utils;
using SolbeTec.Core.YYCE;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.CanvasElements;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor.Tools
{
	//-------------------------------------------------------------------------
	internal class RoomEditor_EffectLayer : IRoomEditorTool
	{
		//=====================================================================
		private RoomEditorModule Module;
		private IWindowInterface m_windowManager;
		private RoomEditor_Room RoomEditArea									=> Module?.RoomEditArea;

		private GMREffectLayer m_boundLayer;
		/// <summary>
		/// Changing the layer unsubscribes the old one before subscribing the new one, so at most
		/// one layer is watched. Assigning the same layer does nothing, and assigning null only
		/// unsubscribes.
		/// </summary>
		private GMREffectLayer BoundLayer
		{
			get => m_boundLayer;
			set
			{
				if (value != m_boundLayer)
				{
					if (m_boundLayer != null)
						m_boundLayer.StopWatchingForChange(LayerChanged_Event);

					m_boundLayer = value;

					if (m_boundLayer != null)
					{
						m_boundLayer.StartWatchingForChange(LayerChanged_Event);
						// If the panel has not been created yet this returns early, and the
						// LayerPropertiesPanel getter fills the panel on first access instead.
						SetupPropsPanel(m_boundLayer);
					}
				}
			}
		}

		public  bool													AutoActivate	=> true;

		#region Tool Buttons
		//---------------------------------------------------------------------
		public List<Button>												ButtonInstances
		{
			get;set;
		}

		/// <summary>
		/// Null means the tool adds no toolbar buttons.
		/// </summary>
		public List<ToolButton>											Buttons					=> null;
		//=====================================================================
		#endregion

		#region Layer Properties GUI
		//---------------------------------------------------------------------
		private ComboBox												m_typeCombo;
		/// <summary>
		/// Set while this class changes the combo selection or the effect type itself, so the
		/// selection handler and LayerChanged_Event skip their own echoes.
		/// </summary>
		private bool													m_ignoreTypeChange;
		private ScrollPanel												m_propsPanel;
		private StackPanel												m_propsStack;

		/// <summary>
		/// The panel is built lazily and, if a layer is already bound, filled straight away. If the
		/// layout fails, this returns null and a later access tries again. Destroying the panel
		/// clears the field, so the next access rebuilds it.
		/// </summary>
		public ScrollPanel												LayerPropertiesPanel
		{
			get
			{
				if (m_propsPanel == null)
				{
					CreatePropertiesPanel();

					if (BoundLayer != null)
						SetupPropsPanel(BoundLayer);
				}

				return m_propsPanel;
			}
		}

		public string													LayerType				=> nameof(GMREffectLayer);
		//=====================================================================
		#endregion

		#region Tool Info and Menu
		//---------------------------------------------------------------------
		public GUIBase													ToolInfoPanel			=> null;
		public ContextMenu												ToolMenu				=> null;
		public string													ToolMenuLocalisationCaption
		{
			get { return null; }
		}
		//=====================================================================
		#endregion

		//---------------------------------------------------------------------
		public void ActivateTool(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers)
		{
			BoundLayer = _mainLayer as GMREffectLayer;
		}

		//---------------------------------------------------------------------
		public GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent)
		{
			_requiresMouse = false;
			_clipToParent  = false;

			// The gadget needs no mouse input and is not clipped to its parent, whatever layer is
			// passed.
			return new RoomEditor_EffectLayerGadget(_parentRoom);
		}

		//---------------------------------------------------------------------
		private void CreatePropertiesPanel()
		{
			// Only a ScrollPanel as the first layout element is accepted. Otherwise no panel is
			// created and m_propsPanel stays null.
			var elements = m_windowManager.CreateLayout("RoomEditor_EffectLayerProperties");
			ScrollPanel scrlP = null;

			if (elements != null && elements.Count > 0)
				scrlP = elements[0] as ScrollPanel;

			if (scrlP == null)
				return;

			m_propsPanel = scrlP;
			m_propsStack = m_propsPanel.FindGadget<StackPanel>("props_stack");
			var typeLabel = m_propsPanel.FindGadget<Label>("type_label");
			var combo = m_propsPanel.FindGadget<ComboBox>("type_combo");

			if (combo != null)
			{
				var allEffects = RoomEffectsManager.GetFilterEffectDefs();

				var item = new Label
				           {
								StyleName   = "list_box_enum_label",
				           };
				// The "none" entry is added first so that index 0 always means no effect. The
				// lookups in SetupPropsPanel and LayerChanged_Event fall back to it.
				item.LocalisationCaption = "RoomEffect_EffectNone";
				combo.AddItem(item);

				var effectItems = new List<Label>();

				foreach (var effect in allEffects)
				{
					item = new Label
					{
						StyleName = "list_box_enum_label",
					};
					var localisationKey = effect.LocalisedEffectName;

					if (localisationKey != null)
						item.LocalisationCaption = localisationKey;
					else item.Caption = effect.displayname;

					// The Tag carries the EffectDef. The "none" entry has no Tag, so the selection
					// handler gets a null def for it.
					item.Tag = effect as object;
					effectItems.Add(item);
				}

				// Effect entries follow the "none" entry, ordered by their Caption values.
				foreach (var item2 in effectItems.OrderBy(_label => _label.Caption))
				{
					combo.AddItem(item2);
				}

				// For the "none" entry def is null, so CreateEffectProperties receives a null
				// name. The guard is raised before the undoable action, so the layer events it
				// fires neither re-select the combo nor queue a second rebuild.
				combo.OnSelectionChange += _g =>
				                           {
					                           if (m_ignoreTypeChange)
						                           return;

											var def = _g.Tag as RoomEffectsManager.EffectDef;
					                           m_ignoreTypeChange = true;

					                           UndoManager.DoUndoableAction("change layer effect type",
											                                BoundLayer,
											                                () =>
											                                {
												                                RoomEffectsManager.CreateEffectProperties(BoundLayer, def?.name); // null to reset to none
											                                });

					                           RefreshPropsGadgets();
					                           m_ignoreTypeChange = false;
				                           };

				m_typeCombo = combo;
			}

			m_propsPanel.OnDestroyed +=
				_destroy =>
				{
					m_propsPanel = null;
				};

			// With the feature off, the panel is still built but the type label and combo are
			// deactivated.
			if (!RoomEffectsManager.FeatureEnabled)
			{
				if (typeLabel != null)
					typeLabel.Deactivated = true;

				if (combo != null)
					combo.Deactivated = true;
			}
		}

		//---------------------------------------------------------------------
		private void SetupPropsPanel(GMREffectLayer _layer)
		{
			if (m_propsPanel == null)
				return;

			// Matches the layer's effectType against each entry's EffectDef name. An unknown type
			// selects the "none" entry.
			var typeIndex = m_typeCombo.SelectionListBox.Items.FindIndex(_g => _g.Tag is RoomEffectsManager.EffectDef && ((RoomEffectsManager.EffectDef)_g.Tag).name == _layer.effectType);

			if (typeIndex < 0)
				typeIndex = 0; // NONE item

			// The guard keeps this programmatic selection from starting an undoable type change.
			m_ignoreTypeChange = true;
			m_typeCombo.SelectionListBox.SelectListItem(typeIndex, true);

			RefreshPropsGadgets();
			m_ignoreTypeChange = false;
		}

		/// <summary>
		/// True while a deferred rebuild is queued, so repeated change events queue only one.
		/// </summary>
		private bool m_bRefreshProps;

		private void FlagRefreshPropsGadgets()
		{
			if (!m_bRefreshProps)
			{
				m_bRefreshProps = true;
				// The handler removes itself on its first run. Several change events before
				// post-input therefore lead to a single rebuild, which is skipped if the panel has
				// been destroyed by then.
				WindowManager.OnPostInput += () =>
											 {
												 WindowManager.OnPostInput.RemoveThis();

												 m_bRefreshProps = false;
												 if (m_propsPanel != null)
													 RefreshPropsGadgets();
											 };
			}
		}

		//---------------------------------------------------------------------
		private void RefreshPropsGadgets()
		{
			// New gadgets are requested first. Then the old children are detached and destroyed
			// from last to first until the stack is empty.
			var gadgets = RoomEffectsManager.CreatePropertyGadgets(BoundLayer, m_windowManager);

			while (m_propsStack.ChildGadgets.Any())
			{
				var child = m_propsStack.ChildGadgets.Last();
				child.RemoveFromParent();
				child.Destroy();
			}

			m_propsStack.DirtyLayout();
			m_propsPanel.DirtyLayout();

			if (gadgets != null)
			{
				foreach (var gadget in gadgets)
					m_propsStack.AddChildGadget(gadget);
			}
			else
			{
				// provide an empty gadget to fill the stack equally with a zero-input height
				var empty = new ScrollPanel();
				empty.Height = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Relative);
				m_propsStack.AddChildGadget(empty);
			}
		}

		//---------------------------------------------------------------------
		private void LayerChanged_Event(object _sender,
		                                string _prop)
		{
			if (m_propsPanel == null)
				return;

			// A change inside an effect property leaves the set of gadgets unchanged, so only the
			// room view is redrawn.
			if (_sender is GMEffectProp) // effect property changed
			{
				// force re-render to see changes
				if (RoomEditArea != null)
					RoomEditArea.RequireRender = true;

				return;
			}

			var efLayer = _sender as GMREffectLayer;

			if (efLayer == null)
				return;

			// Only these two properties can change which gadgets the panel shows, so other layer
			// properties are ignored.
			if (_prop == "effectType" || _prop == "inheritLayerSettings")
			{
				// A change coming from the combo handler is skipped, because that handler rebuilds
				// the gadgets itself.
				if (m_ignoreTypeChange)
					return;

				var typeIndex = m_typeCombo.SelectionListBox.Items.FindIndex(_g => _g.Tag is RoomEffectsManager.EffectDef && ((RoomEffectsManager.EffectDef)_g.Tag).name == efLayer.effectType);

				if (typeIndex < 0)
					typeIndex = 0; // NONE item

				m_ignoreTypeChange = true;
				m_typeCombo.SelectionListBox.SelectListItem(typeIndex, true);
				m_ignoreTypeChange = false;

				// The rebuild is deferred rather than run here, so a burst of layer events
				// collapses into one rebuild.
				FlagRefreshPropsGadgets();
			}
		}

		//---------------------------------------------------------------------
		public void DeactivateTool()
		{
			// Unbinding stops change notifications but leaves the panel's current gadgets in
			// place.
			BoundLayer = null;
		}

		//---------------------------------------------------------------------
		public void GetWindows(List<Window> _windows)
		{
		}

		//---------------------------------------------------------------------
		public void Initialise(RoomEditorModule _module)
		{
			Module         = _module;
			// This must run before LayerPropertiesPanel is read, since CreatePropertiesPanel uses
			// m_windowManager.
			m_windowManager = _module.IDEPackage.WindowManager;
		}

		//---------------------------------------------------------------------
		public void OnRoomEditorDisposed()
		{
		}

		//---------------------------------------------------------------------
		public void ResetWindows(bool _active)
		{
		}

		//---------------------------------------------------------------------
		public void RoomFocused(bool _active)
		{
		}

		//---------------------------------------------------------------------
		public void SaveRoomWindowLayout(int _moduleDesktop)
		{
		}

		//---------------------------------------------------------------------
		public void UpdateRoomName(string _name)
		{
		}
	}
}
