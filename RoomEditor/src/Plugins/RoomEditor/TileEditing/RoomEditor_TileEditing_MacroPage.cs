/*
 * Tile editing page that adds a macro canvas and the animation and auto tile libraries to the
 * shared tile display. The canvas is a RoomEditor_BrushBuilderArea holding its own tile layer, and
 * it uses the page's editing tool. InitGadgetCallbacks must run after the layout exists: it
 * creates the macro layer, then wires the grid controls and the library selection events. Choosing
 * an animation or auto tile set pushes a brush or set into the editing tool. Change watchers on
 * the chosen item keep that brush current when its frames or tiles are edited. The
 * m_animationselected flag tells UpdateBrush whether a brush change came from the animation
 * library.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    class RoomEditor_TileEditing_MacroPage : RoomEditor_TileEditing_Page
    {
        #region Members
        
        /// <summary>
        /// Created in InitGadgetCallbacks; it is the layer the pan area sizes its fit rectangle
        /// from.
        /// </summary>
        private Tools.RoomEditor_TileLayer m_macroTileLayer = null;
        private RoomEditor_BrushBuilderArea m_macroPanArea = null;
        
        private RoomEditor_TileEditing_AnimationLibrary m_animations = null;
        private RoomEditor_TileEditing_AutoTileLibrary m_autotiles = null;
        
        /// <summary>
        /// Raised only for the duration of a brush selection caused by an animation, so UpdateBrush
        /// keeps the animation library's selection.
        /// </summary>
        private bool m_animationselected = false;
        
        #endregion
        
        #region Properties

        /// <summary>
        /// Only valid after InitGadgetCallbacks has created the macro layer.
        /// </summary>
        public TileMap UndoContext
        {
            get { return m_macroTileLayer.UndoContext; }
        }
        
        GMTileAnimation m_selectedAnim = null;
        /// <summary>
        /// Setter only. Changing the value moves the change watcher from the old animation to the
        /// new one, so edits are reported for the current selection only.
        /// </summary>
        protected GMTileAnimation SelectedAnimation
        {
            set
            {
                if (m_selectedAnim != value)
                {
                    if (m_selectedAnim != null)
                        m_selectedAnim.StopWatchingForChange(OnSelectedAnimationChanged);
                    
                    m_selectedAnim = value;
                    
                    if (m_selectedAnim != null)
                        m_selectedAnim.StartWatchingForChange(OnSelectedAnimationChanged);
                }
            }
        }

        /// <summary>
        /// When the watched animation's frames change and at least one remains, the first frame is
        /// reselected as a single tile brush. The flag keeps UpdateBrush from clearing the library
        /// selection during the call.
        /// </summary>
        void OnSelectedAnimationChanged(object _sender, string _property)
        {
            if (_property == "frames" && m_selectedAnim != null && m_selectedAnim.frames.Count > 0)
            {
                m_animationselected = true;
                m_editingTool.SelectSingleTileBrush(m_selectedAnim.frames[0], false, false);
                m_animationselected = false;
            }
        }

        GMAutoTileSet m_selectedAutoTileSet = null;
        /// <summary>
        /// Setter only. It moves the change watcher from the old auto tile set to the new one, the
        /// same way as SelectedAnimation.
        /// </summary>
        protected GMAutoTileSet SelectedAutoTileSet
        {
            set
            {
                if (m_selectedAutoTileSet != value)
                {
                    if (m_selectedAutoTileSet != null)
                        m_selectedAutoTileSet.StopWatchingForChange(OnSelectedAutoTilesChanged);
                    
                    m_selectedAutoTileSet = value;
                    
                    if (m_selectedAutoTileSet != null)
                        m_selectedAutoTileSet.StartWatchingForChange(OnSelectedAutoTilesChanged);
                }
            }
        }

        /// <summary>
        /// When the watched set's tiles change and any remain, its first tile becomes a single tile
        /// brush.
        /// </summary>
        void OnSelectedAutoTilesChanged(object _sender, string _property)
        {
            if (_property == "tiles" && m_selectedAutoTileSet != null && m_selectedAutoTileSet.tiles.Count > 0)
            {
                m_editingTool.SelectSingleTileBrush(m_selectedAutoTileSet.tiles[0], false, false);
            }
        }
        
        /// <summary>
        /// The macro layer receives the tool when it is created. This override forwards later tool
        /// changes to it as well.
        /// </summary>
        public override IRoomEditor_TileEditingTool EditingTool
        {
            set
            {
                base.EditingTool = value;
                
                if (m_macroTileLayer != null)
                    m_macroTileLayer.EditingTool = value;
            }
        }
        
        #endregion
        
        #region GUI
        
        /// <summary>
        /// Base setup runs first so the tile display and indices label are found. The macro layer
        /// is attached only if the pan area named room_editor_macro_page exists.
        /// </summary>
        public override void InitGadgetCallbacks()
        {
            base.InitGadgetCallbacks();
            
            m_macroPanArea = FindGadget<RoomEditor_BrushBuilderArea>("room_editor_macro_page");
            
            m_macroTileLayer = new Tools.RoomEditor_TileLayer(m_editingTool, false);
            if (m_macroPanArea != null && m_macroTileLayer != null)
            {
                m_macroTileLayer.ParentContainer = m_macroPanArea;
                m_macroTileLayer.MinGridSpacing = MinGridSpacing;
                
                m_macroPanArea.AddChildGadget(m_macroTileLayer);
                
                m_macroPanArea.OnRender.DoEveryTime(MacroPage_RenderBackground);
                
                // Lets the pan area compute its fit rectangle from this layer's tile set.
                m_macroPanArea.TileLayer = m_macroTileLayer;
                
                m_macroTileLayer.ShowTileGrid = true;
                
                ZoomWidget zoomWid = m_macroPanArea.ZoomWidget;
                if (zoomWid != null)
                {
                    Button gridToggle = zoomWid.GridToggleButton;
                    if (gridToggle != null)
                    {
                        // Brings the toggle into line with the grid, which has just been made
                        // visible, before listening to it.
                        gridToggle.Pressed = m_macroTileLayer.ShowTileGrid;
                        gridToggle.OnButtonStateChange.DoEveryTime(_pressed => 
                        { 
                            if (m_macroTileLayer != null)
                                m_macroTileLayer.ShowTileGrid = _pressed;
                        });
                    }
                    
                    zoomWid.OnGridSettingsOpened.DoEveryTime(MacroPage_OnGridWidgetSettingsOpened);
                }
            }
            
            m_animations = FindGadget<RoomEditor_TileEditing_AnimationLibrary>("animation_library");
            m_autotiles = FindGadget<RoomEditor_TileEditing_AutoTileLibrary>("autotile_library");
            
            if (m_animations != null)
            {
                m_animations.OnSelectedNodesChanged.DoEveryTime(
                    (List<TreeViewNode> _nodes) =>
                    {
                        if (m_editingTool != null)
                        {
                            // Only the first selected node counts; no nodes, or a Tag that is not
                            // an animation, clear the selection. A non-empty animation puts frame
                            // 0 in the tool as the brush.
                            SelectedAnimation = _nodes != null && _nodes.Count > 0 ? _nodes[0].Tag as GMTileAnimation : null;
                            if (m_selectedAnim != null && m_selectedAnim.frames.Count > 0)
                            {
                                m_animationselected = true;
                                m_editingTool.SelectSingleTileBrush(m_selectedAnim.frames[0], true, true);
                                m_animationselected = false;
                            }
                        }
                    }
                );
            }
            
            if (m_autotiles != null)
            {
                m_autotiles.OnSelectedNodesChanged.DoEveryTime(
                    (List<TreeViewNode> _nodes) =>
                    {
                        if (m_editingTool != null)
                        {
                            // A selected set is passed to the tool. Clearing the selection leaves
                            // the tool's current set unchanged.
                            SelectedAutoTileSet = _nodes != null && _nodes.Count > 0 ? _nodes[0].Tag as GMAutoTileSet : null;
                            if (m_selectedAutoTileSet != null)
                            {
                                m_editingTool.SelectAutoTileSet(m_selectedAutoTileSet);
                            }
                        }
                    }
                );
                
                // Keeps the auto tile library in step with the active tool. The auto tile tool
                // highlights its current set, or else the first set of the macro layer's tile set.
                // Any other tool passes null, which clears the selection.
                m_editingTool.OnToolSelected.DoEveryTime((_tool) =>
                {
                    if (m_editingTool != null)
                    {
                        GMAutoTileSet autoTileSet = null;
                        
                        if (_tool is RoomEditor_AutoTileTool)
                        {
                            autoTileSet = m_editingTool.CurrentAutoTileSet;
                            if (m_editingTool.CurrentAutoTileSet == null)
                            {
                                autoTileSet = m_macroTileLayer.TileSet != null && m_macroTileLayer.TileSet.autoTileSets.Count > 0 ?
                                              m_macroTileLayer.TileSet.autoTileSets[0] : null;
                            }
                        }
                     
                        m_autotiles.SelectNode(autoTileSet);
                    }
                });
            }
        }
        
        /// <summary>
        /// Only acts while the editing tool is a Tools.RoomEditor_TileEditing. It accepts a tile
        /// set or a tile layer, and a null tile set leaves the macro layer's previous tile set in
        /// place.
        /// </summary>
        public override void BindModelObject(IChangeable _obj)
        {
            base.BindModelObject(_obj);
            
            if (EditingTool is Tools.RoomEditor_TileEditing)
            {
                GMTileSet tileSet = null;
                
                GMTileSet set = _obj as GMTileSet;
                if (set != null)
                    tileSet = set;
                else
                {
                    GMRTileLayer tileLayer = _obj as GMRTileLayer;
                    if (tileLayer != null)
                        tileSet = tileLayer.tilesetId;
                }
                
                if (tileSet != null)
                {
                    m_macroTileLayer.TileSet = tileSet;
                }
            }
        }
        
        /// <summary>
        /// Shows the brush in the tile display and its indices in the label. A brush not coming
        /// from an animation clears the animation library's selection.
        /// </summary>
        public void UpdateBrush(TileBrush _brush)
        {
            m_tileDisplay.SelectedTileBrush = _brush;
            UpdateBrushTileIndices(_brush);
            
            // Check if this was part of a normal generated brush set, or an animation
            if (!m_animationselected && m_animations != null)
            {
                m_animations.ClearSelectedNodes();
            }
        }
        
        /// <summary>
        /// Draws the pan area's frame texture over the render area tinted with ContentColour. It is
        /// skipped when that colour's packed value is zero or the frame is not valid.
        /// </summary>
        protected void MacroPage_RenderBackground(TimeSpan _delta, rect _renderArea)
        {
            if (m_macroPanArea.ContentColour.Value != 0u
                && m_macroPanArea.Frame.Valid)
            {
                // Render frame
                Scene.DrawTexturedQuadRegion(m_macroPanArea.Frame.FrameTexture, _renderArea, _renderArea, m_macroPanArea.ContentColour);
            }
        }
        
        /// <summary>
        /// Opening grid settings turns the grid on by clicking the toggle, so the toggle's own
        /// handler updates ShowTileGrid. It then seeds the alpha slider from the current grid
        /// colour and hooks the slider and the palette.
        /// </summary>
        private void MacroPage_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
        {
            ZoomWidget zoomWid = m_macroPanArea.ZoomWidget;
            if (zoomWid != null)
            {
                Button gridToggle = zoomWid.GridToggleButton;
                if (gridToggle != null)
                {
                    if (!gridToggle.Pressed)
                        gridToggle.ClickButton(false);
                }
            }
            
            _gridSet.AlphaSlider.SliderValue = m_macroTileLayer.TileGridColour.alpha;
            _gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(MacroPage_UpdateGridAlpha);
            _gridSet.ColourPalette.OnColourChange += MacroPage_UpdateGridColour;
        }
        
        /// <summary>
        /// The slider value is truncated to an int alpha, so 127.9 becomes 127.
        /// </summary>
        protected void MacroPage_UpdateGridAlpha(float _val)
        {
            if (m_macroTileLayer != null)
                m_macroTileLayer.TileGridColour.alpha = (int)_val;
            
            RequireRender = true;
        }

        /// <summary>
        /// Takes red, green and blue from the picked colour but keeps the grid's current alpha,
        /// which only the slider changes.
        /// </summary>
        protected void MacroPage_UpdateGridColour(Core.Utils.Colour _colour)
        {
            if (m_macroTileLayer != null)
                m_macroTileLayer.TileGridColour = new Core.Utils.Colour(_colour.red, _colour.green, _colour.blue, m_macroTileLayer.TileGridColour.alpha);
            
            RequireRender = true;
        }
        
        #endregion
    }
}
