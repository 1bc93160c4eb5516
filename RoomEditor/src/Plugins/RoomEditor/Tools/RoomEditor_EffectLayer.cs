/*
 * Implements the room editor tool for effect layers. It draws nothing, has no shortcuts or
 * windows, and gives the canvas only an empty gadget, so its one real output is a properties
 * panel. That panel is built lazily from a layout and holds a combo of single-layer filter effects
 * under a "none" entry, above a stack of per-effect property gadgets that is rebuilt when the
 * effect type changes. ActivateTool binds a layer through the BoundLayer setter, which moves the
 * change subscription and syncs the combo. The m_ignoreTypeChange flag stops combo selection and
 * layer change events from triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    /// <summary>
    /// Internal class for an effect layer.
    /// </summary>
    class RoomEditor_EffectLayer : IRoomEditor_Tool
    {
        public void Render(TimeSpan _delta, rect _contentArea)
        {
        }

        #region Global declarations and constructor
        //GENERAL

        RoomEditorModule Module;
        /// <summary>
        /// Assigned in Initialise, which must run before the properties panel is first requested,
        /// because CreatePropertiesPanel and RefreshPropsGadgets both use it.
        /// </summary>
        IWindowInterface m_windowManager;

        /// <summary>
        /// Null until Initialise has stored the module.
        /// </summary>
        RoomEditor_Room RoomEditArea
        {
            get { return Module?.RoomEditArea; }
        }

        public bool AutoActivate { get { return true; } }

        public List<Button> ButtonInstances { get; set; }

        public List<ToolButton> Buttons
        {
            get { return null; }
        }

        public ScrollPanel LayerPropertiesPanel
        {
            // The panel is built on first read and rebuilt after it has been destroyed. If the
            // layout yields no ScrollPanel, the field stays null and the next read tries again.
            // The BoundLayer setter's own sync does nothing while there is no panel, so a layer
            // bound earlier is synced here instead.
            get
            {
                if (m_propsPanel == null)
                {
                    CreatePropertiesPanel();
                    if (BoundLayer != null)
                    {
                        SetupPropsPanel(BoundLayer);
                    }
                }
                return m_propsPanel;
            }
        }

        public string LayerType
        {
            get { return "GMREffectLayer"; }
        }

        public GUIBase ToolInfoPanel
        {
            get { return null; }
        }

        public ContextMenu ToolMenu
        {
            get { return null; }
        }

        public string ToolMenuLocalisationCaption { get { return null; } }

        public OrderedShortcutCollection Shortcuts
        {
            get { return OrderedShortcutCollection.Empty; }
        }

        public string ToolCursor
        {
            get { return null; }
        }

        public void GetToolStatusInfo(float mouseX, float mouseY, out string localisecaption, out string[] localisearguments)
        {
            localisecaption = null;
            localisearguments = null;
        }


        public void ActivateTool(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers, RoomEditor_Room _parentRoom)
        {
            // The cast yields null for any layer that is not an effect layer, and that unbinds the
            // previously bound layer.
            BoundLayer = _mainLayer as GMREffectLayer;
        }

        public GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent)
        {
            _requiresMouse = false;
            _clipToParent = false;
            // An empty gadget that needs no mouse input and no clipping.
            return new GUIBase {};
        }

        ComboBox m_typeCombo = null;
        /// <summary>
        /// Set while this class itself changes the combo selection or the layer's effect, so that
        /// the resulting events are not handled a second time.
        /// </summary>
        bool m_ignoreTypeChange = false;

        ScrollPanel m_propsPanel = null;
        StackPanel m_propsStack = null;

        /// <summary>
        /// Returns early, leaving m_propsPanel null, when the layout is missing or its first gadget
        /// is not a ScrollPanel.
        /// </summary>
        void CreatePropertiesPanel()
        {
            var gadgets = m_windowManager.CreateLayout("RoomEditor_EffectLayerProperties");
            ScrollPanel scrollPanel = null;
            if (gadgets != null && gadgets.Count > 0)
            {
                scrollPanel = gadgets[0] as ScrollPanel;
            }
            if (scrollPanel == null)
            {
                return;
            }

            m_propsPanel = scrollPanel;
            m_propsStack = m_propsPanel.FindGadget<StackPanel>("props_stack");

            var typeLabel = m_propsPanel.FindGadget<Label>("type_label");
            var typeCombo = m_propsPanel.FindGadget<ComboBox>("type_combo");
            if (typeCombo != null)
            {
                var defs = RoomEffectsManager.GetFilterEffectDefs(RoomEffectsManager.eEffectLayerType.SingleLayer);
                // The "none" entry has no Tag, so selecting it passes a null effect name to
                // CreateEffectProperties. It is added before the sorted effects, which keeps it at
                // index 0, the fallback index used when no effect matches.
                var noneLabel = new Label { StyleName = "list_box_enum_label", LocalisationCaption = "RoomEffect_EffectNone" };
                typeCombo.AddItem(noneLabel);

                var labels = new List<Label>();
                foreach (var def in defs)
                {
                    var label = new Label { StyleName = "list_box_enum_label" };
                    if (def.LocalisedEffectName != null)
                    {
                        label.LocalisationCaption = def.LocalisedEffectName;
                    }
                    else
                    {
                        label.Caption = def.displayname;
                    }
                    label.Tag = def;
                    labels.Add(label);
                }
                // Only the effect entries are sorted by Caption; "none" stays in front.
                foreach (var label in labels.OrderBy((Label _label) => { return _label.Caption; }))
                {
                    typeCombo.AddItem(label);
                }

                typeCombo.OnSelectionChange.DoEveryTime((GUIBase _g) =>
                {
                    if (m_ignoreTypeChange)
                        return;

                    RoomEffectsManager.EffectDef def = _g.Tag as RoomEffectsManager.EffectDef;
                    // The flag is raised before the undoable action so that the layer's effectType
                    // change event is ignored. The gadgets are then rebuilt right away instead of
                    // through the deferred refresh.
                    m_ignoreTypeChange = true;
                    UndoManager.DoUndoableAction("change layer effect type", BoundLayer, () => { RoomEffectsManager.CreateEffectProperties((IEffectLayer)BoundLayer, def?.name); });
                    RefreshPropsGadgets();
                    m_ignoreTypeChange = false;
                });
                m_typeCombo = typeCombo;
            }

            // Clearing the field makes the next read of LayerPropertiesPanel build a fresh panel.
            m_propsPanel.OnDestroyed.DoEveryTime((GUIBase _destroy) =>
            {
                m_propsPanel = null;
            });

            if (!RoomEffectsManager.FeatureEnabled)
            {
                if (typeLabel != null)
                {
                    typeLabel.Deactivated = true;
                }
                if (typeCombo != null)
                {
                    typeCombo.Deactivated = true;
                }
            }
        }

        void SetupPropsPanel(GMREffectLayer _layer)
        {
            if (m_propsPanel == null)
            {
                return;
            }

            // Finds the combo entry whose EffectDef name equals the layer's effectType. For
            // example, an unknown or empty effectType matches no entry and falls back to index 0,
            // "none".
            int index = m_typeCombo.SelectionListBox.Items.FindIndex((GUIBase _l) => { return _l.Tag is RoomEffectsManager.EffectDef efDef && efDef.name == _layer.effectType; });
            if(index < 0)
            {
                // none is the first item
                index = 0;
            }
            // Without the guard, this programmatic selection would run the selection handler and
            // record an undoable effect change.
            m_ignoreTypeChange = true;
            m_typeCombo.SelectionListBox.SelectListItem(index, _single: true);
            RefreshPropsGadgets();
            m_ignoreTypeChange = false;
        }

        bool m_bRefreshProps = false;
        void FlagRefreshPropsGadgets()
        {
            if (!m_bRefreshProps)
            {
                m_bRefreshProps = true;
                WindowManager.OnPostInput.DoOnce(() =>
                {
                    m_bRefreshProps = false;
                    if (m_propsPanel != null)
                        RefreshPropsGadgets();
                });
            }
        }

        void RefreshPropsGadgets()
        {
            List<GUIBase> gadgets = RoomEffectsManager.CreateLayerPropertyGadgets((IEffectLayer)BoundLayer, m_windowManager);
            // Removes and destroys the existing property gadgets one at a time from the last,
            // until the stack is empty.
            while(m_propsStack.ChildGadgets.Any())
            {
                var g = m_propsStack.ChildGadgets.Last();
                g.RemoveFromParent();
                g.Destroy();
            }
            m_propsStack.DirtyLayout();
            m_propsPanel.DirtyLayout();

            if (gadgets != null)
            {
                foreach(var g in gadgets)
                {
                    m_propsStack.AddChildGadget(g);
                }
            }
            else
            {
                // When the layer has no property gadgets, a zero-height scroll panel is placed in
                // the stack as its only child.
                ScrollPanel scroll = new ScrollPanel { Height = GUIMeasurement.NativePixels(0) };
                m_propsStack.AddChildGadget(scroll);
            }
            m_typeCombo.Deactivated = !RoomEffectsManager.FeatureEnabled;
            
        }

        GMREffectLayer m_boundLayer = null;
        GMREffectLayer BoundLayer
        {
            get
            {
                return m_boundLayer;
            }
            set
            {
                // Assigning the current layer again does nothing, so a layer is never subscribed
                // twice.
                if (value != m_boundLayer)
                {
                    if (m_boundLayer != null)
                    {
                        // The old layer is unsubscribed first, so events from a layer that is no
                        // longer bound are not handled.
                        m_boundLayer.StopWatchingForChange(LayerChanged_Event);
                    }

                    m_boundLayer = value;

                    if (m_boundLayer != null)
                    {
                        m_boundLayer.StartWatchingForChange(LayerChanged_Event);
                        SetupPropsPanel(m_boundLayer);
                    }
                }
            }
        }

        void LayerChanged_Event(object _sender, string _property)
        {
            if(m_propsPanel==null)
            {
                return;
            }

            // A change to a single effect property only updates the matching input gadget, leaving
            // the others in place.
            if(_sender is GMEffectProp efProp)
            {
                if(RoomEditArea!=null)
                {
                    // The room view must redraw to show the new effect value.
                    RoomEditArea.RequireRender = true;
                }
                // Finds the gadget tagged with the changed property and, if it takes input, loads
                // the property's value string into it.
                m_propsStack.TraverseGadgets(gg =>
                {
                    if(gg.Tag== efProp)
                    {
                        if(gg is IInputGadget input)
                        {
                            input.ValueFromString(efProp.value);
                        }
                        return false;

                    }
                    return true;
                }, true);
                return;
            }

            var efLayer = _sender as GMREffectLayer;
            if (efLayer == null)
                return;

            if (_property == "effectType" || _property == "inheritLayerSettings")
            {
                // The change came from this class's own combo handler, which has already rebuilt
                // the gadgets.
                if(m_ignoreTypeChange)
                {
                    return;
                }
                // Same lookup as in SetupPropsPanel, with "none" used when no effect name matches.
                int index = m_typeCombo.SelectionListBox.Items.FindIndex((GUIBase _l) => { return _l.Tag is RoomEffectsManager.EffectDef efDef && efDef.name == efLayer.effectType; });
                if(index < 0)
                {
                    // none is the first item
                    index = 0;
                }
                m_ignoreTypeChange = true;
                m_typeCombo.SelectionListBox.SelectListItem(index, _single: true);
                m_ignoreTypeChange = false;
                // The rebuild is deferred until after input, so several layer changes in one pass
                // cause one rebuild.
                FlagRefreshPropsGadgets();
            }
        }

        public void DeactivateTool()
        {
            // Going through the setter removes the change subscription from the layer.
            BoundLayer = null;
        }

        public void GetWindows(List<Window> _windows)
        {
        }

        public void Initialise(RoomEditorModule _module)
        {
            Module = _module;
            m_windowManager = _module.IDEPackage.WindowManager;            
        }

        public void OnRoomEditorDisposed()
        {
            Shortcuts?.Dispose();
        }

        public void ResetWindows(bool _active)
        {
        }

        public void RoomFocused(bool _active)
        {
        }

        public void SaveRoomWindowLayout(int _moduleDesktop)
        {
        }

        public void UpdateRoomName(string _name)
        {
        }
        #endregion
    }
}
