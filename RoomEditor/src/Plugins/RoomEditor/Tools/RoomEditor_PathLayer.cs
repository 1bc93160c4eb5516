/*
 * Room editor tool for path layers, drawing and editing each layer's path with a spline editor
 * gadget laid over the room. CreateLayerGadget makes one editor per layer, keeps it in m_editors,
 * and hooks the room's mouse, key, zoom and render events so they reach that editor with converted
 * coordinates. ActivateTool records the layer in m_boundLayer, and GetSplineEditor finds the
 * editor whose PathLayer is that layer. The static ms_activetool lets the shortcuts and the shared
 * properties panel act on whichever instance was activated last. Every forwarded event, apart from
 * zoom and Shift Path, passes AllowEventForwarding, which also raises the frozen-layer warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.SplineEd;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Plugins.CommonPluginFunctionality;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    class RoomEditor_PathLayer : IRoomEditor_Tool
    {
        /// <summary>
        /// Shared by all instances; rebuilt on every LayerPropertiesPanel read and reset to null
        /// when that panel is destroyed.
        /// </summary>
        private static ScrollPanel ms_propertiesPanel = null;
        private static ColourSelectButton ms_colour   = null;
        /// <summary>
        /// Set by ActivateTool and not cleared by DeactivateTool. After deactivation its
        /// m_boundLayer is null, so AllowEventForwarding rejects its events.
        /// </summary>
        private static RoomEditor_PathLayer ms_activetool = null;

        public OrderedShortcutCollection Shortcuts { get; private set; }

        /// <summary>
        /// Grows by one for each CreateLayerGadget call; looked up by layer reference in
        /// GetSplineEditor.
        /// </summary>
        private readonly List<PathSplineEditor> m_editors = new List<PathSplineEditor>();

        /// <summary>
        /// Shortcuts are bound by name. Delete and Backspace share one action. The local actions
        /// read ms_activetool, not this, so any instance's shortcuts edit the active tool's editor.
        /// They pass true so a frozen layer shows the warning. Shift Path calls ShiftPathCallback
        /// directly and skips AllowEventForwarding.
        /// </summary>
        public OrderedShortcutCollection CreateShortcuts()
        {
            OrderedShortcutCollection ncol = new OrderedShortcutCollection(OrderedShortcutCollection.AlwaysExecutePredicate,
                                                                          ("Reverse Path",
                                                                           ReverseAction),
                                                                          ("Mirror Path",
                                                                           MirrorAction),
                                                                          ("Flip Path",
                                                                           FlipAction),
                                                                           ("Delete",
                                                                           DeleteAction),
                                                                           ("Backspace",
                                                                           DeleteAction),
                                                                           ("Shift Path", 
                                                                           () => ShiftPathCallback(true)));

            void DeleteAction()
            {
                PathSplineEditor editor = ms_activetool?.GetSplineEditor();
                if (!AllowEventForwarding(editor, ms_activetool, true))
                    return;

                editor.DeleteSelected();
            }

            void FlipAction()
            {
                PathSplineEditor editor = ms_activetool?.GetSplineEditor();
                if (!AllowEventForwarding(editor, ms_activetool, true))
                    return;

                editor.Flip();
            }

            void MirrorAction()
            {
                PathSplineEditor editor = ms_activetool?.GetSplineEditor();
                if (!AllowEventForwarding(editor, ms_activetool, true))
                    return;

                editor.Mirror();
            }

            void ReverseAction()
            {
                PathSplineEditor editor = ms_activetool?.GetSplineEditor();
                if (!AllowEventForwarding(editor, ms_activetool, true))
                    return;

                editor.Reverse();
            }

            return ncol;
        }

        public RoomEditorModule Module { get; set; }
        private GMRPathLayer m_boundLayer = null;

        private IWindowInterface m_windowManager;

        public RoomEditor_PathLayer()
        {
        }

        /// <summary>
        /// Must run before LayerPropertiesPanel is read, since that uses m_windowManager set here.
        /// </summary>
        public void Initialise(RoomEditorModule _module)
        {
            Module = _module;
            Shortcuts = CreateShortcuts();
            m_windowManager = _module.IDEPackage.WindowManager;
        }

        public void Render(TimeSpan _delta, rect _contentArea)
        {
        }

        public void ResetWindows(bool _active) { }
        public void GetWindows(List<Window> _windows) { }

        public void RoomFocused(bool _active) { }

        public void UpdateRoomName(string _name)
        {
        }

        public void SaveRoomWindowLayout(int _moduleDesktop)
        {
        }

        public void OnRoomEditorDisposed()
        {
            // Null-conditional because Initialise may not have run.
            Shortcuts?.Dispose();
        }

        /// <summary>
        /// A new list is built on each read. The Hotkey name matches the "Shift Path" shortcut
        /// created above.
        /// </summary>
        public List<ToolButton> Buttons
        {
            get
            {
                return new List<ToolButton>()
                {
                   new ToolButton(){ Style="button_shift_path", Callback=ShiftPathCallback, Toggle = false, Hotkey = "Shift Path" },
                };
            }
        }

        public List<Button> ButtonInstances { get; set; }

        public string LayerType
        {
            get { return "GMRPathLayer"; }
        }

        public bool AutoActivate
        {
            get { return true; }
        }

        public string ToolMenuLocalisationCaption { get { return ""; } }

        public ContextMenu ToolMenu { get { return null; } }

        public string ToolCursor { get { return null; } }

        public void GetToolStatusInfo(float mouseX, float mouseY, out string localisecaption, out string[] localisearguments)
        {
            localisecaption = null;
            localisearguments = null;
        }

        /// <summary>
        /// The editor starts at zero size and is resized by PathSplineEditor_UpdateBounds whenever
        /// its path updates. Input comes from room event handlers registered below rather than from
        /// the editor's own hit testing, and the handlers are removed when the editor is destroyed.
        /// </summary>
        public GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent)
        {
            _requiresMouse = false;
            _clipToParent = false;

            PathSplineEditor editor = new PathSplineEditor(true);
            editor.LineColour = new Colour(((GMRPathLayer)_layer).colour);
            editor.ShowRulers = false;
            editor.ShowGrid = false;

            m_editors.Add(editor);

            editor.Left = GUIMeasurement.NativePixels(0);
            editor.Top = GUIMeasurement.NativePixels(0);
            editor.Width = GUIMeasurement.NativePixels(0);
            editor.Height = GUIMeasurement.NativePixels(0);
            editor.AllowZooming = false;
            editor.AllowHorizontalScrolling = false;
            editor.AllowVerticalScrolling = false;
            editor.OnWillAcceptDragGadget.DoEveryTime(PathSplineEditor_WillAcceptGadget);
            editor.OnGadgetDropped.DoEveryTime(PathSplineEditor_GadgetDropped);

            editor.ToggleGrid(false);
            editor.ShowRulers = false;
            editor.SnapToGrid = false;

            editor.RequireRender = true;

            // Captured by the mousemove and postrender closures; stays null until the first
            // forwarded mouse move, and until then nothing is drawn.
            point mousePos = null;

            // Clears the editor's own post-render listeners; the drag delta is drawn from the
            // room's post-render handler below.
            editor.OnPostRender.ClearListeners();

            editor.OnPathUpdated.DoEveryTime((_a, _b) => PathSplineEditor_UpdateBounds(editor));

            RenderCallback postrender = (_delta, _content) =>
            {
                if (!AllowEventForwarding(editor, this, false))
                    return;

                if (mousePos == null)
                    return;

                editor.RenderDragDelta(mousePos.x, mousePos.y);
            };

            MouseCallback mousedown = (_x, _y, _b) =>
            {
                // Only a left or middle press asks for the frozen-layer warning. A right press on
                // a frozen layer is refused silently.
                bool flag = (_b & (eMouseButtons.Left | eMouseButtons.Middle)) != 0;
                if (!AllowEventForwarding(editor, this, flag))
                    return;

                // Two conversions: room-relative position into the room's child space, then into
                // the internal container's origin. The editor receives those coordinates.
                _parentRoom.Layout.ConvertRelativePositionToChildSpace(_x, _y, out float mx, out float my);

                _parentRoom.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mx, my, out mx, out my);

                editor.OnMouseDown.Throw(mx, my, _b);
            };

            MouseCallback mouseup = (_x, _y, _b) =>
            {
                if (!AllowEventForwarding(editor, this, false))
                    return;

                _parentRoom.Layout.ConvertRelativePositionToChildSpace(_x, _y, out float mx, out float my);

                _parentRoom.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mx, my, out mx, out my);

                editor.OnMouseUp.Throw(mx, my, _b);
            };

            MouseCallback mousemove = (_x, _y, _b) =>
                {
                    if (!AllowEventForwarding(editor, this, false))
                        return;

                    // Recorded before the clip-rect check, so postrender still has a position
                    // while the editor is not laid out.
                    mousePos = new point(_x, _y);


                    // Either clip rect is null until layout has placed the editor; the move is not
                    // forwarded then.
                    if (editor.Layout.AbsoluteContainingClipRect == null || editor.Layout.AbsoluteClipRect == null)
                        return;

                    _parentRoom.Layout.ConvertRelativePositionToChildSpace(_x, _y, out float mx, out float my);

                    _parentRoom.InternalContainer.Layout.ConvertRelativePositionToGadgetOrigin(mx, my, out mx, out my);

                    editor.OnMouseOver.Throw(mx, my, _b);
                };

            // Not gated by AllowEventForwarding: every layer's editor resizes its anchors on zoom,
            // but only an active one asks to re-render.
            ZoomCallback zoom = (_zoom) =>
            {
                if (editor.OnZoom.HasListeners)
                    editor.OnZoom.Throw(_zoom);

                if (editor.RequestDisabled)
                    return;

                editor.RecalibrateAnchorSize();
                editor.RequireRender = editor.Active;
            };

            KeyDownCallback keys = (_key, _scanCode, _modifiers, _repeat) =>
            {
                // Returns the editor's handled flag, or false when the key is not forwarded.
                return AllowEventForwarding(editor, this, false) ? (bool)editor.OnKeyDown.Throw(_key, _scanCode, _modifiers, _repeat) : false;
            };

            _parentRoom.OnPostRender.DoEveryTime(postrender);
            _parentRoom.OnMouseDown.DoEveryTime(mousedown);
            _parentRoom.OnMouseUp.DoEveryTime(mouseup);
            _parentRoom.OnMouseMove.DoEveryTime(mousemove);
            _parentRoom.OnZoom.DoEveryTime(zoom);
            _parentRoom.OnRoomKeyDown.DoEveryTime(keys);

            // PathLayer_RoomGridChanged updates the bound layer's editor, which may not be the one
            // just created. The immediate call copies the current grid settings.
            RoomEditor_Grid grid = _parentRoom.RoomGrid;
            if (grid != null)
            {
                grid.OnGridChanged.DoEveryTime(PathLayer_RoomGridChanged);
                PathLayer_RoomGridChanged(grid);
            }

            // Removes the same delegate instances that were added, so the room stops forwarding to
            // this editor. The editor itself stays in m_editors.
            editor.OnDestroyed.DoEveryTime(_sender =>
            {
                _parentRoom.OnPostRender.Remove(postrender);
                _parentRoom.OnMouseDown.Remove(mousedown);
                _parentRoom.OnMouseUp.Remove(mouseup);
                _parentRoom.OnMouseMove.Remove(mousemove);
                _parentRoom.OnZoom.Remove(zoom);
                _parentRoom.OnRoomKeyDown.Remove(keys);

                if (grid != null)
                {
                    grid.OnGridChanged.Remove(PathLayer_RoomGridChanged);
                }
            });

            return editor;
        }

        public void ActivateTool(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers, RoomEditor_Room _parentRoom)
        {
            // Runs first, while m_boundLayer still holds the previous layer, so the previous
            // editor is deselected and deactivated.
            DeactivateTool();

            ms_activetool = this;
            m_boundLayer = (GMRPathLayer)_mainLayer;

            PathSplineEditor editor = GetSplineEditor();
            // With no matching editor, ms_activetool and m_boundLayer stay set, but the editor is
            // not activated and the grid is not applied.
            if (editor == null)
                return;

            editor.LineColour = new Colour(m_boundLayer.colour);
            editor.Active = true;

            if (Module.RoomEditArea != null && Module.RoomEditArea.RoomGrid != null)
                PathLayer_RoomGridChanged(Module.RoomEditArea.RoomGrid);
        }

        /// <summary>
        /// Does nothing when no editor matches m_boundLayer; m_boundLayer is then left unchanged.
        /// </summary>
        public void DeactivateTool()
        {
            PathSplineEditor editor = GetSplineEditor();
            if (editor == null)
                return;

            editor.DeselectSelected();
            editor.Active = false;
            editor.RequireRender = true;

            // Restores the colour stored on the layer. A colour picked in the panel only changed
            // the editor, so it is discarded here.
            editor.LineColour = new Colour(m_boundLayer.colour);

            m_boundLayer = null;
        }

        /// <summary>
        /// Each read builds a fresh layout and overwrites the shared panel and colour picker.
        /// </summary>
        public ScrollPanel LayerPropertiesPanel
        {
            get
            {
                SetPropertiesPanel(m_windowManager);
                return ms_propertiesPanel;
            }
        }

        public GUIBase ToolInfoPanel { get; private set; }

        private void SetPropertiesPanel(IWindowInterface _windowManager)
        {
            ms_propertiesPanel = _windowManager.CreateLayout("PathEditor_RoomPlugin_Properties")[0] as ScrollPanel;

            ms_propertiesPanel.OnDestroyed.DoEveryTime((_destroy) =>
            {
                // Identity check: destroying an older panel after a newer one was built must not
                // null out the newer one.
                if (_destroy != ms_propertiesPanel)
                    return;
                ms_propertiesPanel = null;
                ms_colour = null;
            });

            Button findPath = ms_propertiesPanel.FindGadget<Button>("button_select_path");
            if (findPath != null)
            {
                findPath.OnButtonClick.DoEveryTime(() =>
                {
                    if (ms_activetool != null)
                    {
                        // Lists GMPath resources. With AddNone, choosing none makes _item as
                        // GMPath null, so ChangePath clears the layer's path.
                        ResourceListViewParams param = new ResourceListViewParams(ms_activetool.Module, new Type[] { typeof(GMPath) })
                        {
                            FocusParent = findPath,
                            AddNone = true,
                            AddNew = true
                        };

                        ResourcesHelper.ShowResourceAssetExplorer(param, _item =>
                        {
                            GMPath path = _item as GMPath;

                            ms_activetool.ChangePath(path);
                        });
                    }
                });
            }

            ms_colour = ms_propertiesPanel.FindGadget<ColourSelectButton>("colour_picker");
            if (ms_colour != null)
            {
                ms_colour.SpawnDialogInParent = false;

                // Changes only the active editor's line colour, not the layer's stored colour.
                ms_colour.OnValueChanged.DoEveryTime(_a =>
                {
                    if (ms_activetool != null)
                    {
                        PathSplineEditor editor = ms_activetool.GetSplineEditor();
                        if (editor != null)
                            editor.LineColour = ms_colour.SelectedColour;
                    }
                });
            }
        }

        private PathSplineEditor GetSplineEditor()
        {
            // Reference match on the layer; null when no layer is bound or no editor was created
            // for it.
            return m_editors.FirstOrDefault(_n => _n.PathLayer == m_boundLayer);
        }

        private void ChangePath(GMPath _path)
        {
            // A no-op when no layer is bound; a null path is assigned as is.
            if (m_boundLayer != null)
                m_boundLayer.pathId = _path;
        }

        private void ShiftPathCallback(bool _state)
        {
            PathSplineEditor editor = GetSplineEditor();

            if (editor == null)
                return;

            // The toggle state is not read; the editor performs the shift using the window
            // manager.
            editor.ShiftPath(m_windowManager);
        }

        protected bool PathSplineEditor_WillAcceptGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // Accepts the drag when at least one dragged gadget carries a GMPath in its Tag.
            return _dragGadgets.Select(x => x.Tag as GMPath).Any(x => x != null);
        }

        protected void PathSplineEditor_GadgetDropped(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // The first GMPath tag wins. Dragging [sprite, pathA, pathB] assigns pathA.
            GUIBase path_gadget = _dragGadgets.FirstOrDefault(x => x.Tag is GMPath);

            GMPath path = path_gadget?.Tag as GMPath;

            if (path != null && m_boundLayer != null)
                ChangePath(path);
        }

        protected void PathSplineEditor_UpdateBounds(PathSplineEditor _editor)
        {
            if (_editor == null)
                return;

            // An empty curve makes the editor fill its parent (100% by 100%) at the origin.
            if (_editor.Curve.Count <= 0)
            {
                _editor.Left = GUIMeasurement.NativePixels(0);
                _editor.Top = GUIMeasurement.NativePixels(0);
                _editor.Width = GUIMeasurement.Percentage(100f);
                _editor.Height = GUIMeasurement.Percentage(100f);
                return;
            }

            // Otherwise the editor is sized in pixels to the curve's area. An area with left 10,
            // top 20, w 100 and h 50 puts it at (10, 20), 100 by 50 pixels.
            rect r = _editor.Curve.Area();

            _editor.Left = new GUIMeasurement(r.left, eGUIMeasurementMode.Pixel);
            _editor.Top = new GUIMeasurement(r.top, eGUIMeasurementMode.Pixel);
            _editor.Width = new GUIMeasurement(r.w, eGUIMeasurementMode.Pixel);
            _editor.Height = new GUIMeasurement(r.h, eGUIMeasurementMode.Pixel);
        }

        protected void PathLayer_RoomGridChanged(RoomEditor_Grid _grid)
        {
            // Applies the grid to the bound layer's editor only; with nothing bound, no editor
            // changes.
            PathSplineEditor editor = GetSplineEditor();
            if (editor != null)
            {
                editor.GridX = _grid.XSpacing;
                editor.GridY = _grid.YSpacing;
                editor.SnapToGrid = _grid.SnapToGrid;
            }
        }

        /// <summary>
        /// Checks run in order: missing tool or editor, any-layer-select mode, then editor state
        /// and binding, then the frozen flag. Only the frozen case can show a warning, and only
        /// when _lockedWarning is true.
        /// </summary>
        private static bool AllowEventForwarding(PathSplineEditor _editor, RoomEditor_PathLayer _pathLayer, bool _lockedWarning)
        {
            if (_pathLayer == null || _editor == null)
                return false;
            if (_pathLayer.Module.AllowAnyLayerSelect)
                return false;

            // Only the editor whose layer is the tool's bound layer receives events. The room
            // handlers of every other layer's editor return early.
            if (_editor.RequestDisabled || _editor.Path == null || _pathLayer.m_boundLayer != _editor.PathLayer || _pathLayer.m_boundLayer == null)
                return false;

            if (_pathLayer.m_boundLayer.hierarchyFrozen)
            {
                if (_lockedWarning)
                    ValidationHelper.WarningDialog = MessageDialog.ShowWarning("Validation_Error", "Validation_LayerFrozen",
                                                 new string[] { _pathLayer.m_boundLayer.name }, true,
                                                 "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm");

                return false;
            }

            return true;
        }
    }
}
