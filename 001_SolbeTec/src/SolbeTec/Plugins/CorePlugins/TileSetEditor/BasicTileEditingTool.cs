/*
 * Provides an abstract base for tile-editing tools, plus a helper that wires one tile-animation
 * entry panel to its owner. The base keeps registered tools and brushes in lists and by-type
 * dictionaries, builds toolbar buttons whose callbacks route back into ActivateTileTool and
 * ActivateTileBrush, and tracks the current tool and brush. Switching notifies the outgoing item,
 * then the incoming one, then raises the matching event; tool switches also resync toggle-button
 * pressed states. Subclasses supply the brush selection, the autotile set and SelectBrush.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using System.Drawing;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Plugins.CorePlugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
    public abstract class BasicTileEditingTool : ITileEditingTool
    {
        #region ITileEditingTool Interface
        
        public abstract ModulePackage IDEPackage { get; }

        public abstract GMAutoTileSet CurrentAutoTileSet { get; protected set; }
        public abstract TileBrush MaskSelection { get; set; }
        public abstract TileBrush BrushSelection { get; }
        public abstract int TotalTileSetTiles { get; }

        public abstract void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null);
        protected abstract void UpdateBrush();
        
        // tool creation and management
        protected List<IRoomEditorTileBrush> m_brushes = new List<IRoomEditorTileBrush>();
        protected List<IRoomEditorTileTool> m_tools = new List<IRoomEditorTileTool>();
        protected Dictionary<Type, IRoomEditorTileBrush> m_brushesByType = new Dictionary<Type, IRoomEditorTileBrush>();
        protected Dictionary<Type, IRoomEditorTileTool> m_toolsByType = new Dictionary<Type, IRoomEditorTileTool>();
        /// <summary>
        /// Builds a fresh list on every read: one button per tool, then brush buttons only when
        /// more than one brush exists. A single brush gets no button.
        /// </summary>
        public List<ToolButton> Buttons
        {
            get
            {
                List<ToolButton> buttons = new List<ToolButton>();

                foreach (IRoomEditorTileTool tool in m_tools)
                    buttons.Add(new ToolButton { ToolType = tool.ToolType, Style = tool.ButtonStyle, LayoutID = tool.ButtonLayoutID, Callback = (_activate) => ActivateTileTool(tool), Toggle = !tool.OneShot });

                if (m_brushes.Count > 1)
                    foreach (IRoomEditorTileBrush brush in m_brushes)
                        buttons.Add(new ToolButton { ToolType = "Brush", Style = brush.ButtonStyle, Callback = (_activate) => ActivateTileBrush(brush), Toggle = false });

                return buttons;
            }
        }
        
        public List<Button> ButtonInstances { get; set; }

        public IRoomEditorTileTool SelectedTileTool { get; protected set; }
        public IRoomEditorTileBrush SelectedTileBrush { get; protected set; }   

        public bool ShowSelectionOnTileSet { get; set; }

        public virtual int BrushSize { get { return 1; } set { } }

        /// <summary>
        /// Builds a new TileBrush from BrushSelection and resizes that one, leaving BrushSelection
        /// itself as selected. The result is null while nothing is selected.
        /// </summary>
        public TileBrush ResizedBrushSelection
        {
            get
            {
                if (BrushSelection != null)
                {
                    TileBrush resizedBrush = new TileBrush(BrushSelection);
                    resizedBrush.ResizeBrush(BrushSize);
                    return resizedBrush;
                }

                return null;
            }
        }

        public TileMap MaskSelectionTileMap { get; set; }

        public virtual bool MacroEditingModeActive { get { return true; } set { } }

        public WeakEvent<ToolSelected> OnToolKeyboardShortcutActivated { get; set; }
        public WeakEvent<ToolSelected> OnToolOneShotActivated { get; set; }
        public WeakEvent<ToolSelected> OnToolSelected { get; set; }
        public WeakEvent<BrushSelected> OnBrushSelected { get; set; }
        public WeakEvent<MaskSelected> OnMaskSelected { get; set; }
        public WeakEvent<BrushSelectionUpdated> OnBrushSelectionUpdated { get; set; }

        /// <summary>
        /// Wraps one tile in a 1x1 brush; for tile 5, cell [0,0] becomes 5. The brush is passed
        /// with _resetSize false.
        /// </summary>
        public void SelectSingleTileBrush(uint _tile, bool _changetool = true, bool _alwaysdefault = false)
        {
            TileBrush singleTileBrush = new TileBrush(1, 1);
            singleTileBrush[0, 0] = _tile;

            SelectBrush(singleTileBrush, false);
            ShowSelectionOnTileSet = true;

            if (_changetool)
            {
                IRoomEditorTileTool selectedtool = SelectedTileTool;
                // Falls back to the defaults when forced, when no tool is active, or when the
                // active tool ignores the selected brush; otherwise the current tool stays.
                if (_alwaysdefault || selectedtool == null || !selectedtool.UsesSelectedBrush)
                    SelectToolDefaults();
            }
        }

        public void SelectAutoTileSet(GMAutoTileSet _autotile)
        {
            // A null set is stored as well, but then no brush or tool change follows.
            CurrentAutoTileSet = _autotile;

            if (_autotile != null)
            {
                // The set's first tile becomes the brush. Tool defaults are skipped here because
                // the autotile tool is chosen just below.
                SelectSingleTileBrush(_autotile.tiles[0], false, false);

                if (SelectedTileTool as RoomEditorAutoTileTool == null)
                    ActivateTileTool(typeof(RoomEditorAutoTileTool));
            }
        }

        /// <summary>
        /// Indexes the first entry of m_tools and m_brushes, so both must hold at least one item
        /// before this runs.
        /// </summary>
        public void SelectToolDefaults(bool _forceFirstTool = false)
        {
            // A default brush tool stays active unless _forceFirstTool is set. The brush is reset
            // to the first one in every case.
            if (SelectedTileTool == null || _forceFirstTool || !SelectedTileTool.IsDefaultBrushTool)
                ActivateTileTool(m_tools[0]);

            ActivateTileBrush(m_brushes[0]);
        }

        public void ActivateTileTool(Type _tooltype)
        {
            // The dictionary indexer throws KeyNotFoundException when no tool was registered under
            // this type.
            ActivateTileTool(m_toolsByType[_tooltype]);
        }

        public void ActivateTileBrush(Type _tooltype)
        {
            ActivateTileBrush(m_brushesByType[_tooltype]);
        }
        
        /// <summary>
        /// Reselecting the current tool changes nothing, but the buttons are still resynced.
        /// </summary>
        public virtual void ActivateTileTool(IRoomEditorTileTool _tool)
        {
            if (SelectedTileTool != _tool)
            {
                // A one-shot tool is only told it was selected and announced through its own
                // event. SelectedTileTool keeps the previous tool, so the active tool is unchanged
                // after the one-shot action.
                if (_tool.OneShot)
                {
                    _tool.ToolSelected(this);
                    if (OnToolOneShotActivated != null)
                        OnToolOneShotActivated.Throw(_tool);
                }
                else
                {
                    // The old tool is deselected before the field changes, and the new tool is
                    // selected afterwards, so neither sees the other as current.
                    if (SelectedTileTool != null)
                        SelectedTileTool.ToolDeselected();

                    SelectedTileTool = _tool;

                    if (SelectedTileTool != null)
                        SelectedTileTool.ToolSelected(this);

                    // The events are settable properties and may be unset, hence the null checks
                    // before raising.
                    if (OnToolSelected != null)
                        OnToolSelected.Throw(SelectedTileTool);
                }
            }

            UpdateToolButtons();
        }
        
        /// <summary>
        /// Unlike tool switching, this does not touch the buttons, since brush buttons are built
        /// with Toggle false.
        /// </summary>
        public virtual void ActivateTileBrush(IRoomEditorTileBrush _brush)
        {
            if (this.SelectedTileBrush != _brush)
            {
                if (this.SelectedTileBrush != null)
                    this.SelectedTileBrush.BrushDeselected();

                this.SelectedTileBrush = _brush;

                if (this.SelectedTileBrush != null)
                    this.SelectedTileBrush.BrushSelected(BrushSelection);

                if (OnBrushSelected != null)
                    OnBrushSelected.Throw(SelectedTileBrush);
            }
        }
        
        public void UpdateToolButtons()
        {
            if (ButtonInstances != null)
            {
                // Only toggle buttons with a layout ID are touched. Each is pressed exactly when
                // its layout name equals the selected tool's ButtonLayoutID, and all are released
                // when no tool is selected.
                foreach (Button button in ButtonInstances)
                    if (button.LayoutID != null && button.Flags.HasFlag(eButtonFlags.Toggle))
                        button.Pressed = SelectedTileTool != null && button.LayoutID.Name == SelectedTileTool.ButtonLayoutID;
            }
        }
        
        protected void ClearSelection()
        {
            this.MaskSelection = null;
        }
        #endregion
    }

    /// <summary>
    /// Holds the gadgets of one animation entry panel and forwards its user actions to the owning
    /// TileSetEditor_Animations.
    /// </summary>
    public class TileAnimationInfo
    {
        public bool Unassigned { get; set; }
        public GUIBase EntryPanel { get; private set; }
        public ComboBox FramesComboBox { get; private set; }
        public TileSetEditor_AnimationFrames AnimationFrames { get; private set; }
        public TileSetEditor_PlayAnimationFrame PlayAnimationFrame { get; private set; }
        public Button PlayAnimation { get; private set; }
        public Label SelectFrameCount { get; private set; }

        /// <summary>
        /// Each gadget is looked up by name; any that is not found stays null and its wiring is
        /// skipped.
        /// </summary>
        public TileAnimationInfo(bool _unassigned, int _frames, GUIBase _layout, TileSetEditor_Animations _owner)
        {
            Unassigned = _unassigned;
            EntryPanel = _layout;

            //Set options in drop down menus
            SelectFrameCount = EntryPanel.FindGadget<Label>("select_frame_count");

            // With a nonzero frame count the label is disabled at once; with zero it stays until a
            // count is chosen.
            if (SelectFrameCount != null && _frames != 0)
                SelectFrameCount.RequestDisabled = true;

            FramesComboBox = EntryPanel.FindGadget<ComboBox>("frame_selection");

            if (FramesComboBox != null)
            {
                // Seeds the combo box with the starting frame count as text.
                FramesComboBox.ValueFromString(_frames.ToString());
                FramesComboBox.OnValueChanged +=
                    delegate(string _value)
                    {
                        int val = 0;
                        // Values that do not parse as integers are ignored, so the owner sees only
                        // numeric lengths.
                        if (int.TryParse(_value, out val))
                        {
                            if (SelectFrameCount != null)
                                SelectFrameCount.RequestDisabled = true;

                            _owner.UpdateAnimationLength(val, this);
                        }
                    };
            }

            AnimationFrames = EntryPanel.FindGadget<TileSetEditor_AnimationFrames>("animation_tile_display");

            if (AnimationFrames != null)
            {
                AnimationFrames.Animations = _owner;
                AnimationFrames.AnimationInfo = this;

                // Takes the frame panel's second scroll bar, when the panel exists. Gaining focus
                // there selects this animation in the owner; losing focus does nothing.
                ScrollBar horzScrollBar = AnimationFrames.FramePanel != null ? AnimationFrames.FramePanel.ScrollBars[1] : null;
                if (horzScrollBar != null)
                    horzScrollBar.OnFocus +=
                        delegate(bool _focus)
                        {
                            if (_focus)
                                _owner.SelectAnimation(this);
                        };
            }

            PlayAnimationFrame = EntryPanel.FindGadget<TileSetEditor_PlayAnimationFrame>("play_anim_frame");

            if (PlayAnimationFrame != null)
                PlayAnimationFrame.Animations = _owner;

            Button deleteAnim = _layout.FindGadget<Button>("delete_anim");

            if (deleteAnim != null)
                deleteAnim.OnButtonClick += 
                    delegate 
                    {
                        _owner.DeleteAnimation(this);
                    };

            PlayAnimation = _layout.FindGadget<Button>("play_anim");

            if (PlayAnimation != null)
            {
                PlayAnimation.Pressed = false;
                // On every press or release, playback is set first, then this animation is
                // selected, and then the owner refreshes playback.
                PlayAnimation.OnButtonStateChange +=
                    delegate(bool _pressed)
                    {
                        PlayAnimationFrame.PlayAnimation = _pressed;
                        _owner.SelectAnimation(this);
                        _owner.UpdatePlayAnimation();
                    };
            }
                
            // The panel is bound to the owner's tile set once all handlers are attached.
            _layout.BindModelObject(_owner.TileSet);
        }
    }

    class TileAnimation_UndoActionData
    {
        public int ListPosition;
        public int FrameIndex;
    }
}
