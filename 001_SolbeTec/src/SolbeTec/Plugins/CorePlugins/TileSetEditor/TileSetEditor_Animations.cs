/*
 * Keeps a display list of tile animation entries in step with the animation list of a bound
 * tileset, and lets the user select, add, delete, resize and reorder animations and their frames
 * through the mouse and keys. The local list m_animations mirrors the tileset's
 * tileAnimationFrames by index, except that an unassigned entry may sit at the end until a tile is
 * clicked to turn it into a real animation. Selection is held in the selected index and
 * m_currentFrame: SelectAnimation and SelectFrame update both, request a redraw, and SelectFrame
 * raises OnFrameSelected. Model edits run inside undoable actions that capture the selection
 * before and after, so undo and redo also restore it. Changes reported by the tileset rebuild the
 * display list through UpdateAnimations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
    /// <summary>
    /// Panel listing one TileAnimationInfo entry per animation; each entry supplies an entry panel,
    /// a frame strip, a frame-count combo box and a play toggle used below.
    /// </summary>
    public class TileSetEditor_Animations : StackPanel
    {
        /// <summary>
        /// Marks no selected animation or frame, and is also sent as the frame and tile value in
        /// OnFrameSelected when nothing valid is selected.
        /// </summary>
        private const int INVALID_ANIM_INDEX = -1;

        
        // =====================================================================
        // === DRAG SELECTION ==================================================

        private bool m_dragFrame = false;
        /// <summary>
        /// Set by a left press on an entry and cleared by the first mouse move without the left
        /// button; drag reordering only happens while it is set. m_dragFrame records whether that
        /// press landed on the frame strip, which lets later moves reorder frames as well as
        /// animations.
        /// </summary>
        private bool m_mouseDown = false;
        /// <summary>
        /// Id of the undoable action opened by the first reorder of a drag; Guid.Empty while no
        /// drag action is open, and set back to it when the drag ends.
        /// </summary>
        private Guid m_dragUndoID = Guid.Empty;


        // =====================================================================
        // === ZOOM STUFF ======================================================

        [CSS("tile_display_size", "the width/height of the display entry", eCSSMode.Independent)]
        public GUIAlignmentInput TileDisplayEntrySize { get; set; }

        /// <summary>
        /// Gap added after each frame in a strip; it is added once more at the end of the strip
        /// when its width is computed.
        /// </summary>
        [CSS("tile_frame_spacing", "the amount of space between tiles horizontally", eCSSMode.Independent)]
        public GUIAlignmentInput TileFrameBorder { get; set; }

        /// <summary>
        /// Pixels one frame takes horizontally: the scaled tile width plus the gap. E.g. 16x16
        /// tiles, display size 32 and gap 5 give scale 2, so 16*2+5 = 37. Needs a bound tileset.
        /// </summary>
        private float TotalFrameDisplayWidth
        {
            get { return (m_tileset.tileWidth * CalculateTileDisplayScale()) + TileFrameBorder.value; }
        }


        // =====================================================================
        // === ANIMATIONS ======================================================

        private ScrollPanel m_animScrollPanel;
        private StackPanel m_animList;

        /// <summary>
        /// One entry per animation, in the same order as the tileset's tileAnimationFrames, with at
        /// most one unassigned entry created by AddNewAnimation at the end. The selection index
        /// indexes this list and is also used as the model index.
        /// </summary>
        private List<TileAnimationInfo> m_animations;

        // playanimation stuff
        private bool m_playanimation = false;
        /// <summary>
        /// Moment the play state last switched; Animations_Process measures elapsed play time from
        /// it.
        /// </summary>
        private DateTime m_playanimation_starttime;

        /// <summary>
        /// Time since playback started, refreshed on every WindowManager process tick; zero while
        /// no play toggle is pressed.
        /// </summary>
        public TimeSpan PlayAnimation_ElapsedTime { get; protected set; }

        /// <summary>
        /// Raised by ThrowFrameSelected with three values: the selected GMTileAnimation, the frame
        /// index and the tile value at that frame.
        /// </summary>
        public WeakEvent<FrameSelectedCallback> OnFrameSelected;

        /// <summary>
        /// Package of the editor module that owns the parent window, used to create entry layouts;
        /// null when the panel is not in a window owned by a TileSetEditorModule.
        /// </summary>
        private ModulePackage Module
        {
            get
            {
                Window window = GetParentWindow();
                TileSetEditorModule module = (window != null ? window.Owner : null) as TileSetEditorModule;

                return module == null ? null : module.IDEPackage;
            }
        }

        /// <summary>
        /// Setting a different index moves the active style from the old entry to the new one;
        /// setting the same index does nothing. The setter leaves the frame selection alone, so
        /// callers follow it with SelectFrame.
        /// </summary>
        public int SelectedAnimationIndex
        {
            get { return m_selectedindex; }
            private set
            {
                if (value != m_selectedindex)
                {
                    TileAnimationInfo previousInfo = SelectedAnim;
                    if (previousInfo != null)
                    {
                        previousInfo.EntryPanel.StyleName = "inactive_anim_entry";
                    }

                    m_selectedindex = value;
                    TileAnimationInfo newInfo = SelectedAnim;
                    if (newInfo != null)
                    {
                        newInfo.EntryPanel.StyleName = "active_anim_entry";
                    }
                }
            }
        }
        /// <summary>
        /// Backing field; UpdateAnimations writes it directly to follow an entry that moved, which
        /// skips the restyling done by the setter.
        /// </summary>
        private int m_selectedindex = INVALID_ANIM_INDEX;

        // The animation state information of the currently selected animation, if any
        public TileAnimationInfo SelectedAnim
        {
            get
            {
                // Any out-of-range index, including -1, yields null.
                return m_selectedindex < 0 || m_selectedindex >= m_animations.Count
                    ? null
                    : m_animations[m_selectedindex];
            }
        }

        /// <summary>
        /// Selected frame of the selected animation, or -1; SelectFrame clamps it into the
        /// animation's frame range.
        /// </summary>
        private int m_currentFrame = INVALID_ANIM_INDEX;
        public int CurrentFrame
        {
            get { return m_currentFrame; }
        }

        // The tileset that the UI uses to draw information. This should be 
        // set at the same time as the current model object.
        protected GMTileSet m_tileset = null;

        // The tileset being displayed in the UI.
        public GMTileSet TileSet
        {
            get { return m_tileset; }
            set
            {
                // Display is dirty - update me!
                RequireRender = true;

                // If this is different from the tileset currently being used in the editor
                if (m_tileset != value)
                {
                    // Tell the old tileset to ignore any future event notifications
                    if (m_tileset != null)
                    {
                        // Stops listening to the old tileset so its changes no longer rebuild this
                        // list.
                        m_tileset.StopWatchingForChange(Animations_OnTileSetChange);
                    }

                    m_tileset = value;

                    // Set the new tileset to notify the animations of any change to its contents.
                    if (m_tileset != null)
                    {
                        m_tileset.StartWatchingForChange(Animations_OnTileSetChange);
                    }

                    // Update animation display with the newly selected animations
                    UpdateAnimations();
                }
            }
        }
        

        // =====================================================================
        // === CONSTRUCT/DESTRUCT ==============================================

        public TileSetEditor_Animations()
            : base()
        {
            // Load animations
            m_animations = new List<TileAnimationInfo>();

            // Populate the CSS identifiers
            TileFrameBorder = new GUIAlignmentInput(5f, eGUIAlignmentMode.AbsoluteUnits);
            TileDisplayEntrySize = new GUIAlignmentInput(32f, eGUIAlignmentMode.AbsoluteUnits, true);

            // Set default states (also fires events causing unset states to properly trigger for external classes)
            // (OnFrameSelected contains some null parameters as a result of these lines)
            SelectedAnimationIndex = INVALID_ANIM_INDEX;
            // Set directly because SelectFrame dereferences m_animList, which stays null until the
            // layout is created.
            m_currentFrame = INVALID_ANIM_INDEX;

            // Add events
            OnLayoutCreated += Animations_LayoutCreated;
            // Subscribes to the global process tick so playback time advances; Destroy removes
            // this handler.
            WindowManager.OnProcess += Animations_Process;
        }

        /// <summary>
        /// Caches child gadgets and adds events.
        /// </summary>
        protected void Animations_LayoutCreated()
        {
            // Child gadgets are looked up by name in the loaded layout. Later methods use
            // m_animList without a null check, so selection and list changes need the layout to
            // contain an animation_list StackPanel.
            m_animList = FindGadget<StackPanel>("animation_list");
            m_animScrollPanel = FindGadget<ScrollPanel>("animation_scrollpanel");
            if (m_animScrollPanel != null)
            {
                // Handlers are combined with + and assigned back, keeping any handlers already
                // attached to the scroll panel.
                m_animScrollPanel.OnMouseDown = m_animScrollPanel.OnMouseDown + Animations_MouseDown;
                m_animScrollPanel.OnMouseMove = m_animScrollPanel.OnMouseMove + Animations_MouseMove;
            }

            Button addAnimButton = FindGadget<Button>("add_anim_button");
            if (addAnimButton != null)
            {
                addAnimButton.OnButtonClick += AddNewAnimation;
            }
        }

        /// <summary>
        /// Drops frame-selected listeners and the process-tick subscription before base teardown;
        /// the tileset change watch is released when UnbindModelObject sets TileSet to null.
        /// </summary>
        public override void Destroy()
        {
            // Ignore events from the ui
            OnFrameSelected = null;
            WindowManager.OnProcess -= Animations_Process;

            base.Destroy();
        }


        // =====================================================================
        // === PUBLIC FUNCTIONS ================================================

        public override void BindModelObject(IChangeable _obj)
        {
            // Any object that is not a GMTileSet becomes null, which removes all assigned entries
            // through the TileSet setter and UpdateAnimations.
            TileSet = _obj as GMTileSet;

            base.BindModelObject(_obj);
        }

        public override void UnbindModelObject()
        {
            this.TileSet = null;

            base.UnbindModelObject();
        }

        /// <summary>
        /// If the final animation in the display list is not unassigned then a new unassigned animation will be added.
        /// Otherwise the unassigned animation at the end of the list will be re-selected.
        /// </summary>
        public void AddNewAnimation()
        {
            // finalAnimIndex is -1 for an empty list, so a new entry then lands at index 0. Only
            // one unassigned entry is created at a time: pressing add while the last entry is
            // still unassigned just reselects it.
            int finalAnimIndex = m_animations.Count - 1;
            TileAnimationInfo prevInfo = finalAnimIndex >= 0 ? m_animations[finalAnimIndex] : null;
            // (if the previous final animation isn't unassigned, make a new one)
            if (prevInfo == null || !prevInfo.Unassigned)
            {
                // Create the layout
                List<IGadget> layout = Module.WindowManager.CreateLayout("TileSetEditor_AnimationEntry");
                // The first gadget of the created layout becomes the entry panel; if creation
                // fails, nothing is added or selected.
                if (layout != null && (layout[0] is GUIBase))
                {
                    // Set up info, include it in the list of animations
                    TileAnimationInfo newAnim = new TileAnimationInfo(true, 0, (GUIBase)layout[0], this);
                    m_animations.Add(newAnim);
                    m_animList.AddChildGadget(newAnim.EntryPanel);

                    SelectAnimation(finalAnimIndex + 1);
                }
            }
            else
            {
                // Select the previous animation instead (make a new one once they populate the existing animation...)
                SelectAnimation(finalAnimIndex);
            }
        }

        /// <summary>
        /// With no selected animation, SelectFrame keeps m_currentFrame unchanged but still raises
        /// OnFrameSelected, which then reports a null animation.
        /// </summary>
        public void DeselectAnimation()
        {
            SelectedAnimationIndex = INVALID_ANIM_INDEX;
            SelectFrame(INVALID_ANIM_INDEX);

            m_animList.RequireRender = true;
        }

        /// <summary>
        /// An entry that is not in the list gives index -1, which SelectAnimation(int) clamps to
        /// the first entry.
        /// </summary>
        public void SelectAnimation(TileAnimationInfo _anim)
        {
            if (SelectedAnim != _anim)
            {
                SelectAnimation(m_animations.IndexOf(_anim));
            }
        }

        /// <summary>
        /// Model animations map to entries through their index in tileAnimationFrames, relying on
        /// both lists sharing order. A null animation or missing tileset deselects, unless the
        /// unassigned entry is selected, so a pending new animation keeps its selection.
        /// </summary>
        public void SelectAnimation(GMTileAnimation _anim)
        {
            if (_anim != null && m_tileset != null)
            {
                SelectAnimation(m_tileset.tileAnimationFrames.IndexOf(_anim));
            }
            else if (SelectedAnim == null || !SelectedAnim.Unassigned)
            {
                DeselectAnimation();
            }
        }

        /// <summary>
        /// The index is clamped into the list, so -1 selects the first entry and Count selects the
        /// last. Reselecting the current entry keeps its frame but still scrolls and redraws.
        /// </summary>
        private void SelectAnimation(int _animPosition)
        {
            int n = m_animations.Count;
            int pos = MathHelper.Clamp(_animPosition, 0, n - 1);

            // No anims - reset shit
            if (n == 0)
            {
                this.SelectedAnimationIndex = INVALID_ANIM_INDEX;
                this.SelectFrame(INVALID_ANIM_INDEX);
            }
            // This is a different animation to the one previously selected
            else if (this.SelectedAnimationIndex != pos)
            {
                this.SelectedAnimationIndex = pos;

                // If there was an existing frame selected for the previous animation, select 
                // this frame for the new animation as well
                this.SelectFrame(m_currentFrame);
            }

            ScrollToSelection();
            m_animList.RequireRender = true;
        }

        /// <summary>
        /// Clamps the frame to the selected model animation, e.g. -1 becomes 0 and 7 in a 4-frame
        /// animation becomes 3. The trailing unassigned entry has no model animation at its index,
        /// so maxFrames is 1 and the frame becomes 0. With no selection, m_currentFrame is kept.
        /// OnFrameSelected is raised on every call.
        /// </summary>
        private void SelectFrame(int _frameIndex)
        {
            if (this.SelectedAnim != null)
            {
                ResourceList<GMTileAnimation> anims = m_tileset.tileAnimationFrames;

                int maxFrames = SelectedAnimationIndex >= 0 && SelectedAnimationIndex < anims.Count
                    ? anims[SelectedAnimationIndex].frames.Count
                    : 1;

                m_currentFrame = MathHelper.Clamp(_frameIndex, 0, maxFrames - 1);
            }

            m_animList.RequireRender = true;
            ThrowFrameSelected();
        }

        /// <summary>
        /// Scrolling waits for the next layout pass so positions reflect the new selection; the
        /// handler removes itself after running once.
        /// </summary>
        private void ScrollToSelection()
        {
            TileAnimationInfo anim = this.SelectedAnim;
            if (anim != null)
            {
                // Update layout info (for current scroll operations)
                anim.AnimationFrames.FramePanel.DirtyLayout();

                // Scroll the selection into view
                WindowManager.OnPostLayout += Animations_ScrollToSelection;
            }
        }

        public void DeleteCurrentAnimation()
        {
            TileAnimationInfo anim = SelectedAnim;
            if (anim != null)
            {
                DeleteAnimation(anim);
            }
        }

        /// <summary>
        /// Unassigned entries exist only in this list, so they are destroyed and removed directly
        /// with no undo. Assigned ones are removed from the tileset's list inside an undoable
        /// action; their display entry is left for UpdateAnimations, which runs when the tileset
        /// reports a tileAnimationFrames change.
        /// </summary>
        public void DeleteAnimation(TileAnimationInfo _animToRemove)
        {
            if (_animToRemove.Unassigned)
            {
                _animToRemove.EntryPanel.Destroy();
                m_animations.Remove(_animToRemove);
            }
            else
            {
                int index = m_animations.IndexOf(_animToRemove);
                ResourceList<GMTileAnimation> anims = this.TileSet.tileAnimationFrames;
                UndoManager.DoUndoableAction("Delete Anim", m_tileset, () =>
                {
                    // The captured index is bounds-checked against the model list inside the
                    // action body before anything is removed.
                    if (index >= 0 && index < anims.Count)
                    {
                        // Selection is captured before and after the change; the undo and redo
                        // handlers reselect those positions once the undo manager has restored the
                        // model.
                        TileAnimation_UndoActionData undoState = CreateUndoActionData(this.SelectedAnimationIndex);

                        GMTileAnimation anim = anims[index];
                        anims.RemoveAt(index);
                        this.TileSet.tileAnimationFrames = anims;
                        anim.Delete();

                        TileAnimation_UndoActionData redoState = CreateUndoActionData(this.SelectedAnimationIndex);

                        // Undo/Redo
                        if (UndoManager.CurrentAction != null)
                        {
                            UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undoState); };
                            UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redoState); };
                        }
                    }
                });
            }
        }


        /// <summary>
        /// Playback is on while any entry's play toggle is pressed. The start time resets only when
        /// that on/off state flips, so pressing a second toggle while one is already pressed does
        /// not restart the clock.
        /// </summary>
        public void UpdatePlayAnimation()
        {
            bool animplaying = false;
            foreach (TileAnimationInfo anim in m_animations)
            {
                if (anim.PlayAnimation != null &&
                    anim.PlayAnimation.Pressed)
                {
                    animplaying = true;
                    break;
                }
            }

            if (animplaying != m_playanimation)
            {
                m_playanimation = animplaying;
                m_playanimation_starttime = DateTime.Now;
            }
        }

        /// <summary>
        /// Up and Down move the selection one entry and other keys reselect the current one.
        /// SelectAnimation clamps, so moving past either end stays there, and with no selection
        /// (-1) both Up and Down land on entry 0.
        /// </summary>
        public void Animations_ChangeFocusedAnim(Key _key)
        {
            int index = SelectedAnimationIndex;
            int offset = 0;

            if (_key == Key.Up) { offset = -1; }
            else if (_key == Key.Down) { offset = 1; }

            SelectAnimation(index + offset);
        }

        /// <summary>
        /// Left and Right step the frame, and SelectFrame's clamping stops at the first and last
        /// frame. With no selection, ScrollToSelection does nothing.
        /// </summary>
        public void Animations_ChangeFocusedFrame(Key _key)
        {
            if (SelectedAnimationIndex >= 0)
            {
                int offset = 0;

                if (_key == Key.Left) { offset = -1; }
                else if (_key == Key.Right) { offset = 1; }

                SelectFrame(m_currentFrame + offset);
                m_animList.RequireRender = true;
            }

            ScrollToSelection();
        }

        protected void Animations_Process(TimeSpan _deltatime)
        {
            PlayAnimation_ElapsedTime = (m_playanimation ? (DateTime.Now - m_playanimation_starttime) : new TimeSpan());
        }

        /// <summary>
        /// Up or Down swaps the selected animation with its neighbour in both the display list and
        /// the model, inside an undo action on the tileset. Moving up from 0 gives -1 and moving
        /// down from the last gives Count, both ignored by Animations_ReorderAnimations.
        /// </summary>
        public void Animations_ShiftFocusedAnimation(Key _key)
        {
            if (this.SelectedAnimationIndex >= 0)
            {
                UndoManager.DoUndoableAction("Reorder Anims", m_tileset, () =>
                    {
                        TileAnimation_UndoActionData undoState = CreateUndoActionData(this.SelectedAnimationIndex);

                        if (_key == Key.Up) { Animations_ReorderAnimations(this.SelectedAnimationIndex - 1); }
                        else if (_key == Key.Down) { Animations_ReorderAnimations(this.SelectedAnimationIndex + 1); }

                        TileAnimation_UndoActionData redoState = CreateUndoActionData(this.SelectedAnimationIndex);

                        // Undo/Redo
                        if (UndoManager.CurrentAction != null)
                        {
                            UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undoState); };
                            UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redoState); };
                        }
                    });
            }
        }


        /// <summary>
        /// Moves the selected frame one slot left or right within its animation, with the animation
        /// itself as the undo target. The target is clamped by Animations_ReorderFrames, so pushing
        /// past an end leaves the frame where it is.
        /// </summary>
        public void Animations_ShiftFocusedFrame(Key _key)
        {
            if (this.SelectedAnimationIndex >= 0 && this.SelectedAnimationIndex < m_tileset.tileAnimationFrames.Count)
            {
                int movementDirection = 0;

                if (_key == Key.Left) { movementDirection = -1; }
                else if (_key == Key.Right) { movementDirection = 1; }

                if (movementDirection != 0)
                {
                    UndoManager.DoUndoableAction("Reorder Frames", m_tileset.tileAnimationFrames[this.SelectedAnimationIndex], () =>
                        {
                            TileAnimation_UndoActionData undoState = CreateUndoActionData(this.SelectedAnimationIndex);

                            Animations_ReorderFrames(this.CurrentFrame + movementDirection);

                            TileAnimation_UndoActionData redoState = CreateUndoActionData(this.SelectedAnimationIndex);

                            // Undo/Redo
                            if (UndoManager.CurrentAction != null)
                            {
                                UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undoState); };
                                UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redoState); };
                            }
                        });
                }
            }
        }


        // =====================================================================
        // === CALLBACKS =======================================================

        /// <summary>
        /// Scrolls the animation container and the selected animation's frame panel horizontally to allow the 
        /// selected animation and key frame to be seen.
        /// </summary>
        private void Animations_ScrollToSelection()
        {
            // Runs once: removes itself from the post-layout event that ScrollToSelection added it
            // to.
            WindowManager.OnPostLayout.RemoveThis();

            TileAnimationInfo anim = SelectedAnim;

            // Vertical scroll range: list content height minus visible height; when that is not
            // positive, the whole list fits and nothing scrolls.
            float totalheight = m_animList.RelativeContentRect.h - m_animScrollPanel.VerticalPageSize;

            if (totalheight > 0)
            {
                if (anim == null)
                {
                    m_animScrollPanel.Scroll(eGUIDirection.Vertical, 0);
                }
                else
                {
                    // Scroll to the top of the item if it is too high
                    rect r = anim.EntryPanel.RelativeContentRect;
                    // miny is the entry's top; maxy is the scroll value that puts the entry's
                    // bottom at the bottom of the view, capped to the range. E.g. an entry from
                    // 200 to 240 with page 100 gives maxy 140, so from scroll 50 the list scrolls
                    // to 140.
                    float miny = Math.Max(r.y, 0);
                    float maxy = Math.Min(r.bottom - m_animScrollPanel.VerticalPageSize, totalheight);

                    if (miny < m_animScrollPanel.VerticalScrollValue)
                    {
                        m_animScrollPanel.Scroll(eGUIDirection.Vertical, miny);
                    }
                    else if (maxy > m_animScrollPanel.VerticalScrollValue)
                    {
                        m_animScrollPanel.Scroll(eGUIDirection.Vertical, maxy);
                    }
                }
            }

            if (anim != null)
            {
                ScrollPanel panel = anim.AnimationFrames.FramePanel;

                float totalwidth = panel.TotalScrollAreaRect.w - panel.HorizontalPageSize;
                if (totalwidth > 0)
                {
                    // Same rule horizontally for the selected frame, which spans k*w to (k+1)*w
                    // plus the trailing gap. E.g. w 37, gap 5, frame 3 and page 100 give minx 111
                    // and maxx 148+5-100 = 53, so from scroll 0 the strip scrolls to 53.
                    float minx = Math.Max(m_currentFrame * TotalFrameDisplayWidth, 0);
                    float maxx = Math.Min((m_currentFrame + 1) * TotalFrameDisplayWidth + TileFrameBorder.value - panel.HorizontalPageSize, totalwidth);

                    // Scroll to keep the selected section in view
                    if (minx < panel.HorizontalScrollValue)
                    {
                        panel.Scroll(eGUIDirection.Horizontal, minx);
                    }
                    else if (maxx > panel.HorizontalScrollValue)
                    {
                        panel.Scroll(eGUIDirection.Horizontal, maxx);
                    }
                }
            }
        }


        /// <summary>
        /// A tile click either turns the unassigned entry into a real animation starting with that
        /// tile, or writes the tile into the selected frame. The tile value is first reduced to a
        /// tile index with TileMap.GetTileIndex.
        /// </summary>
        public void MouseUpTile(uint _tileValue)
        {
            TileAnimationInfo anim = SelectedAnim;
            if (anim != null)
            {
                uint tileindex = TileMap.GetTileIndex(_tileValue);
                if (anim.Unassigned)
                {
                    // For an unassigned entry this only happens when SelectFrameCount is null or
                    // has RequestDisabled set.
                    if (anim.SelectFrameCount == null || anim.SelectFrameCount.RequestDisabled)
                    {
                        PopulateUnassignedAnim(tileindex);
                    }
                }
                else
                {
                    SetAnimationFrame(tileindex, anim);
                }
            }
        }


        /// <summary>
        /// Tile index 0 is rejected, so a new animation never starts with it. The rest runs as one
        /// undo action on the tileset and takes the last entry to be the unassigned one.
        /// </summary>
        private void PopulateUnassignedAnim(uint _tileIndex)
        {
            if (_tileIndex == 0) { return; } // No blank anims pls

            UndoManager.DoUndoableAction("Add Anim", m_tileset, () =>
            {
                int anim_pos = m_animations.Count - 1;

                // Turn this animation info into an actual animation
                TileAnimationInfo info = m_animations[anim_pos];
                info.Unassigned = false;

                // Set up undo state
                TileAnimation_UndoActionData undoState = CreateUndoActionData(anim_pos);

                int framecount;
                // Length comes from the entry's frames combo box, or 2 if it does not parse. E.g.
                // value 4 with tile 12 gives frames 12, 0, 0, 0.
                if (!int.TryParse(m_animations[anim_pos].FramesComboBox.ValueToString(), out framecount))
                {
                    framecount = 2;
                }

                List<uint> framelist = new List<uint>(framecount);
                framelist.Add(_tileIndex);
                for (int i = 1; i < framecount; ++i)
                {
                    framelist.Add(0);
                }
                GMTileAnimation item = new GMTileAnimation()
                {
                    frames = framelist,
                    parent = this.TileSet.id,
                };

                // make the name unique
                string namestub = "animation_";
                int stublen = namestub.Length;
                // Picks one more than the highest numeric suffix after animation_ in use:
                // animation_3 and animation_7 give 8. Names without a numeric suffix are skipped,
                // and with none found the number is 1.
                int animnumber = 1;
                ResourceList<GMTileAnimation> tarray = m_tileset.tileAnimationFrames;
                foreach (GMTileAnimation existing in tarray)
                {
                    int number;
                    string name = existing.name;
                    if (name.StartsWith(namestub) && name.Length > stublen && int.TryParse(name.Substring(stublen), out number))
                    {
                        animnumber = Math.Max(animnumber, number + 1);
                    }
                }

                item.name = namestub + animnumber;

                tarray.Add(item);
                // Appending to the model lines the new animation up with the last display entry,
                // which it now backs.
                m_tileset.tileAnimationFrames = tarray;

                // Moves to frame 1, the first empty slot after the clicked tile; for a one-frame
                // animation SelectFrame clamps this to 0.
                SelectAnimation(anim_pos);
                SelectFrame(1);

                // Make sure the resized frame panel is up to date with the new size
                UpdateAnimationFramesWidth(info, framecount);


                // Set up redo state
                TileAnimation_UndoActionData redoState = CreateUndoActionData(this.SelectedAnimationIndex);

                // Undo/Redo
                if (UndoManager.CurrentAction != null)
                {
                    UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undoState); };
                    UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redoState); };
                }
            });
            
            m_animList.RequireRender = true;
        }

        /// <summary>
        /// Strip width is frame count times the per-frame width plus one extra gap, e.g. 4 frames
        /// at 37 with gap 5 give 153.
        /// </summary>
        private void UpdateAnimationFramesWidth(TileAnimationInfo _anim, int _length)
        {
            _anim.AnimationFrames.FramePanel.UpdateWidth(_length * TotalFrameDisplayWidth + TileFrameBorder.value);
        }

        /// <summary>
        /// Sets the currently selected animation frame to the selected tile, if any.
        /// Also increments the current selected frame.
        /// </summary>
        private void SetAnimationFrame(uint _tileIndex, TileAnimationInfo _anim)
        {
            if (!_anim.Unassigned)
            {
                // Cache tileset tile list
                ResourceList<GMTileAnimation> anims = this.TileSet.tileAnimationFrames;

                // Get this item's position in the global list of current animations
                int index = m_animations.IndexOf(_anim);

                if (index >= 0 && index < anims.Count)
                {
                    List<uint> frames = anims[index].frames;
                    // Make sure the frame being set isn't outside the range
                    if (m_currentFrame < frames.Count)
                    {
                        UndoManager.DoUndoableAction("Change Anim Frame", anims[index], () =>
                        {
                            TileAnimation_UndoActionData undoState = CreateUndoActionData(this.SelectedAnimationIndex);

                            // Writes the tile into the current frame, then advances one frame
                            // (clamped at the last) so repeated clicks fill successive frames.
                            frames[m_currentFrame] = _tileIndex;
                            anims[index].frames = frames;

                            SelectFrame(m_currentFrame + 1);
                            ScrollToSelection();

                            TileAnimation_UndoActionData redoState = CreateUndoActionData(this.SelectedAnimationIndex);

                            // Undo/Redo
                            if (UndoManager.CurrentAction != null)
                            {
                                UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undoState); };
                                UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redoState); };
                            }
                        });
                        
                        _anim.AnimationFrames.RequireRender = true;
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every entry panel, including an unassigned one, and empties the list; the
        /// selected index is not reset, so SelectedAnim returns null because the index is out of
        /// range.
        /// </summary>
        public void Animations_ClearAnimList()
        {
            for (int i = 0; i < m_animations.Count; ++i)
            {
                m_animations[i].EntryPanel.Destroy();
            }
            m_animations.Clear();
        }

        /// <summary>
        /// Only a tile width change, which resizes every frame strip, and an animation list change,
        /// which rebuilds the display list, are handled; other properties and senders are ignored.
        /// </summary>
        private void Animations_OnTileSetChange(object _sender, string _property)
        {
            // Ensure the sender is the tileset - this may have been fired by something else accidently.
            if (_sender == m_tileset)
            {
                if (_property == "tileWidth")
                {
                    int count = m_animations.Count;
                    ResourceList<GMTileAnimation> anims = m_tileset.tileAnimationFrames;

                    for (int i = 0; i < count; ++i)
                    {
                        TileAnimationInfo info = m_animations[i];
                        // Unassigned entries take their length from the combo box; assigned ones
                        // from the model animation at the same index.
                        if (info.Unassigned)
                        {
                            int len;
                            int.TryParse(info.FramesComboBox.ValueToString(), out len);
                            UpdateAnimationFramesWidth(info, len);
                        }
                        else
                        {
                            UpdateAnimationFramesWidth(info, anims[i].frames.Count);
                        }
                    }
                }
                else if (_property == "tileAnimationFrames")
                {
                    UpdateAnimations();
                }
            }
        }

        /// <summary>
        /// Populates the animation display list based on the selected tileset.
        /// </summary>
        private void UpdateAnimations()
        {
            // Get the length of the array of animations stored in the tileset model.
            ResourceList<GMTileAnimation> anims = this.TileSet != null ? this.TileSet.tileAnimationFrames : null;
            // With no tileset the model count is 0, which removes every assigned entry below.
            int animcount = anims != null ? anims.Count : 0;

            // Get the number of animation items in the display list.
            int itemcount = m_animations.Count;

            TileAnimationInfo curSelection = this.SelectedAnim;

            // Update the display list to match the range of data stored in the tileset model.
            for (int i = 0; i < animcount; ++i)
            {
                int animlen = anims[i].frames.Count;

                // An existing valid animation
                TileAnimationInfo info = i < itemcount && !m_animations[i].Unassigned ? m_animations[i] : null;
                if (info != null)
                {
                    info.FramesComboBox.ValueFromString(animlen.ToString());
                    UpdateAnimationFramesWidth(info, animlen);
                }
                else
                {
                    InsertExistingAnimation(i, animlen);
                }
            }

            // If the tileset model has contracted, make sure the extra items are removed from the display
            if (itemcount > animcount)
            {
                // Walks backwards so RemoveAt does not shift indices not yet visited; unassigned
                // entries beyond the range are kept.
                for (int i = itemcount - 1; i >= animcount; --i)
                {
                    TileAnimationInfo info = m_animations[i];
                    if (!info.Unassigned)
                    {
                        info.EntryPanel.Destroy();
                        m_animations.RemoveAt(i);
                    }
                }
            }

            // Update the selection indices to match the new list items, if necessary
            if (m_animations.Contains(curSelection))
            {
                // The selected entry may now sit at a new index; writing the field directly keeps
                // the styling, which belongs to the same entry.
                m_selectedindex = m_animations.IndexOf(curSelection);
            }
            else if (m_selectedindex >= 0)
            {
                // The selected entry was removed: clear the index, then select the last model
                // animation. SelectAnimation clamps this, so with an empty model and a leftover
                // unassigned entry it selects that entry, and with an empty list it deselects.
                m_selectedindex = INVALID_ANIM_INDEX;
                this.SelectAnimation(animcount - 1);
            }

            // Resync the states of the animation sets with this property change.
            ThrowFrameSelected();
        }

        /// <summary>
        /// Uniform scale that fits a tile inside the square display size, e.g. size 32 with 16x8
        /// tiles gives min(2, 4) = 2. Needs a bound tileset.
        /// </summary>
        public float CalculateTileDisplayScale()
        {
            float size = TileDisplayEntrySize.value;
            float xscale = size / TileSet.tileWidth;
            float yscale = size / TileSet.tileHeight;
            return Math.Min(xscale, yscale);
        }

        /// <summary>
        /// Inserts an animation into the display list at an existing position.
        /// </summary>
        /// <param name="_listPosition">The display list position to insert the new animation at.</param>
        /// <param name="_animLength">The length of the animation, in frames.</param>
        private void InsertExistingAnimation(int _listPosition, int _animLength)
        {
            // Creates an assigned entry of the given length and inserts it at the same position in
            // both the list and the list gadget, keeping display order aligned with model order.
            List<IGadget> datalayout = Module.WindowManager.CreateLayout("TileSetEditor_AnimationEntry");
            if (datalayout != null && (datalayout[0] is GUIBase))
            {
                // Set up info, add it to the list
                TileAnimationInfo info = new TileAnimationInfo(false, _animLength, (GUIBase)datalayout[0], this);
                m_animations.Insert(_listPosition, info);
                m_animList.AddChildGadget(info.EntryPanel, _listPosition);
                UpdateAnimationFramesWidth(info, _animLength);
            }
        }

        /// <summary>
        /// Returns the first entry whose bottom lies below the y position in list content
        /// coordinates. Positions above the first entry also map to 0, and anything below the last
        /// entry gives -1.
        /// </summary>
        private int GetListPosition(float _mousey)
        {
            int i = 0;
            for (; i < m_animations.Count; ++i)
            {
                rect bd = m_animations[i].EntryPanel.RelativeContentRect;
                if (_mousey < bd.bottom)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Converts the click into list content coordinates; a click below the last entry
        /// deselects.
        /// </summary>
        private void Animations_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            float dragx, dragy;
            m_animScrollPanel.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out dragx, out dragy);

            int listPos = GetListPosition(dragy);
            if (listPos >= 0)
                Animations_MouseDown(dragx, dragy, _buttons, listPos);
            else
                DeselectAnimation();
        }

        /// <summary>
        /// A left press selects the entry and, when x falls on its frame strip, the frame under it,
        /// and arms dragging. A right press deselects.
        /// </summary>
        private void Animations_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons, int _listPosition)
        {
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                if (_listPosition >= 0)
                {
                    ScrollPanel framepanel = m_animations[_listPosition].AnimationFrames.FramePanel;
                    GUIBase i;

                    // Scroll to mouse position from the top, ignoring any scrolling that may occur within m_animList
                    for (i = framepanel; i != m_animScrollPanel && i != null; i = i.parent)
                    {
                        _mousex -= i.RelativeContentRect.x;
                    }

                    // After the loop x is relative to the frame panel; adding the panel's clip
                    // offset then accounts for the strip's own horizontal scroll.
                    bool mouseOverFramePanel = _mousex >= 0 && _mousex <= framepanel.RelativeContentRect.right;
                    _mousex += framepanel.Layout.ClipOffsetX;

                    SelectAnimation(_listPosition);

                    if (mouseOverFramePanel)
                    {
                        // Frame under the cursor, e.g. x 80 with 37-pixel frames gives floor(2.16)
                        // = 2; SelectFrame clamps indices past the last frame.
                        SelectFrame((int)Math.Floor(_mousex / TotalFrameDisplayWidth));
                    }

                    m_dragFrame = mouseOverFramePanel;
                    m_mouseDown = true;
                }
            }
            else if (_buttons.HasFlag(eMouseButtons.Right))
            {
                DeselectAnimation();
            }

            m_animList.RequireRender = true;
        }


        /// <summary>
        /// While the left button stays down after a press, moving onto another entry moves the
        /// selected animation there, and moving along the strip moves the selected frame. The first
        /// such move opens one undo action over the tileset and all its animations and records the
        /// selection; the first move without the left button records the selection again and closes
        /// it, so a whole drag undoes as one step.
        /// </summary>
        private void Animations_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left) && m_mouseDown)
            {
                float dragx, dragy;
                m_animScrollPanel.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out dragx, out dragy);

                int listPos = GetListPosition(dragy);

                // listPos is -1 below the last entry, which counts as a swap here but is ignored
                // by Animations_ReorderAnimations.
                bool swapAnim = listPos != SelectedAnimationIndex;
                bool swapFrame = false;

                int frameIndex = m_currentFrame;
                if (!swapAnim && m_dragFrame)
                {
                    GUIBase framePanel = SelectedAnim.AnimationFrames.FramePanel;
                    dragx += framePanel.Layout.ClipOffsetX;

                    GUIBase i;

                    // Scroll to drag position from the top, ignoring any scrolling that may occur within m_animList
                    for (i = framePanel; i != m_animScrollPanel && i != null; i = i.parent)
                    {
                        dragx -= i.RelativeContentRect.x;
                    }

                    // Same conversion as on mouse down: clip offset added and ancestor offsets
                    // subtracted, then divided by the per-frame width.
                    frameIndex = (int)Math.Floor(dragx / TotalFrameDisplayWidth);

                    swapFrame = m_currentFrame != frameIndex;
                }

                if (m_dragUndoID == Guid.Empty && (swapAnim || swapFrame))
                {
                    List<ResourceBase> resources = new List<ResourceBase>() { m_tileset };
                    resources.AddRange(m_tileset.tileAnimationFrames);

                    m_dragUndoID = UndoManager.StartUndoableAction("Reorder Animations", resources);

                    TileAnimation_UndoActionData undo = CreateUndoActionData(this.SelectedAnimationIndex);
                    if (UndoManager.CurrentAction != null)
                    {
                        UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undo); };
                    }
                }

                if (swapAnim)
                {
                    Animations_ReorderAnimations(listPos);
                }

                if (swapFrame)
                {
                    Animations_ReorderFrames(frameIndex);
                }
            }
            else
            {
                m_mouseDown = false;

                if (m_dragUndoID != Guid.Empty)
                {
                    TileAnimation_UndoActionData redo = CreateUndoActionData(this.SelectedAnimationIndex);
                    if (UndoManager.CurrentAction != null)
                    {
                        UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redo); };
                    }

                    UndoManager.EndUndoableAction(m_dragUndoID);
                    m_dragUndoID = Guid.Empty;
                }
            }
        }


        /// <summary>
        /// Moves the selected animation to _newPosition in the model and, when both positions fit,
        /// in the display list and its gadget; out-of-range targets are ignored. E.g. A, B, C with
        /// B selected and target 2 give A, C, B with index 2 selected.
        /// </summary>
        private void Animations_ReorderAnimations(int _newPosition)
        {
            int oldPosition = this.SelectedAnimationIndex;

            if (oldPosition >= 0 && _newPosition >= 0)
            {
                ResourceList<GMTileAnimation> tList = m_tileset.tileAnimationFrames;
                int tCount = tList.Count;
                if (oldPosition < tCount && _newPosition < tCount)
                {
                    int aCount = m_animations.Count;
                    if (oldPosition < aCount && _newPosition < aCount)
                    {
                        TileAnimationInfo info = m_animations[oldPosition];
                        m_animList.AddChildGadget(info.EntryPanel, _newPosition);
                        m_animations.RemoveAt(oldPosition);
                        m_animations.Insert(_newPosition, info);
                    }

                    GMTileAnimation anim = tList[oldPosition];
                    tList.RemoveAt(oldPosition);
                    tList.Insert(_newPosition, anim);

                    m_tileset.tileAnimationFrames = tList;
                    this.SelectAnimation(_newPosition);
                }
            }
        }


        /// <summary>
        /// Moves the selected frame's tile to _newPosition, clamped to the frame range, shifting
        /// the frames in between. E.g. frames 5, 6, 7, 8 with frame 0 moved to 2 give 6, 7, 5, 8.
        /// Returns false only when there is no valid selected animation and frame.
        /// </summary>
        private bool Animations_ReorderFrames(int _newPosition)
        {
            if (SelectedAnimationIndex >= 0 && m_currentFrame >= 0)
            {
                ResourceList<GMTileAnimation> anims = m_tileset.tileAnimationFrames;
                if (SelectedAnimationIndex < anims.Count)
                {
                    GMTileAnimation item = anims[SelectedAnimationIndex];
                    int c = item.frames.Count;
                    if (m_currentFrame < c)
                    {
                        _newPosition = MathHelper.Clamp(_newPosition, 0, c - 1);
                        List<uint> frames = item.frames;
                        uint moved = frames[m_currentFrame];

                        frames.RemoveAt(m_currentFrame);
                        frames.Insert(_newPosition, moved);
                        item.frames = frames;

                        SelectFrame(_newPosition);
                        ScrollToSelection();
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Changes the length of an animation.
        /// </summary>
        /// <param name="_newValue">The new animation length, in frames.</param>
        /// <param name="_anim">The animation to modify.</param>
        public void UpdateAnimationLength(int _newValue, TileAnimationInfo _anim)
        {
            int listPosition = m_animations.IndexOf(_anim);
            if (listPosition < 0) { return; }

            // Unassigned animations are only kept around for length 
            // specification - they cannot be saved in realtime.
            if (_anim.Unassigned)
            {
                this.UpdateAnimationFramesWidth(_anim, _newValue);
                SelectAnimation(listPosition);
                SelectFrame(0);
            }
            // Otherwise, ensure a valid animation and modify it
            else
            {
                ResourceList<GMTileAnimation> animArray = m_tileset.tileAnimationFrames;

                // Check for a valid animation
                if (listPosition > animArray.Count) { return; }
                GMTileAnimation anim = animArray[listPosition];

                List<uint> frames = anim.frames;
                int oldFrameCount = frames.Count;
                if (oldFrameCount != _newValue)
                {
                    if (this.SelectedAnimationIndex != listPosition)
                    {
                        SelectAnimation(listPosition);
                        SelectFrame(0);
                    }

                    UndoManager.DoUndoableAction("Change Anim Length", anim, () =>
                    {
                        TileAnimation_UndoActionData undoState = CreateUndoActionData(this.SelectedAnimationIndex);

                        // Modify the size of the associated animation frame panel so that it will display using the 
                        // new framecount

                        UpdateAnimationFramesWidth(_anim, _newValue);

                        // update the frames
                        if (_newValue > oldFrameCount)
                        {
                            for (int i = oldFrameCount; i < _newValue; ++i)
                            {
                                frames.Add((uint)0);
                            }
                        }
                        else
                        {
                            frames.RemoveRange(_newValue, oldFrameCount - _newValue);
                        }

                        anim.frames = frames;

                        // If the current frame was inside the old range, readjust it to stay within the new range
                        if (m_currentFrame >= _newValue)
                        {
                            SelectFrame(_newValue - 1);
                        }
                        else
                        {
                            while (frames[this.m_currentFrame] > 0 && this.m_currentFrame < _newValue - 1) /* enter empty slot at minimum */
                            {
                                ++this.m_currentFrame;
                            }
                        }
                        ScrollToSelection();

                        TileAnimation_UndoActionData redoState = CreateUndoActionData(this.SelectedAnimationIndex);

                        // Undo/Redo
                        if (UndoManager.CurrentAction != null)
                        {
                            UndoManager.CurrentAction.OnUndoActionComplete += () => { RestoreState(undoState); };
                            UndoManager.CurrentAction.OnRedoActionComplete += () => { RestoreState(redoState); };
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Snapshot of the selection only: the animation position and the current frame.
        /// </summary>
        private TileAnimation_UndoActionData CreateUndoActionData(int _listPosition)
        {
            return new TileAnimation_UndoActionData()
            {
                ListPosition = _listPosition,
                FrameIndex = m_currentFrame
            };
        }

        /// <summary>
        /// Reselects the stored animation, then the frame; both calls clamp stale values into
        /// range.
        /// </summary>
        private void RestoreState(TileAnimation_UndoActionData _stateValues)
        {
            SelectAnimation(_stateValues.ListPosition);
            SelectFrame(_stateValues.FrameIndex);
        }

        /// <summary>
        /// Reports only assigned animations with a model entry: an unassigned or missing selection
        /// reports null, -1, -1, and a frame outside the animation reports the animation with -1,
        /// -1. The tile value is cast from uint to int.
        /// </summary>
        protected void ThrowFrameSelected()
        {
            if (OnFrameSelected != null)
            {
                // Copy over the value for safety
                ResourceList<GMTileAnimation> anims = m_tileset != null ? m_tileset.tileAnimationFrames : null;
                GMTileAnimation anim = null;
                int index = INVALID_ANIM_INDEX;
                int tileIndex = INVALID_ANIM_INDEX;

                if (anims != null && SelectedAnim != null && !SelectedAnim.Unassigned && SelectedAnimationIndex < anims.Count)
                {
                    anim = anims[SelectedAnimationIndex];
                    if (m_currentFrame >= 0 && m_currentFrame < anims[SelectedAnimationIndex].frames.Count)
                    {
                        index = m_currentFrame;
                        tileIndex = (int)anims[SelectedAnimationIndex].frames[m_currentFrame];
                    }
                }

                OnFrameSelected.Throw(new object[] { anim, index, tileIndex });
            }
        }


        /// <summary>
        /// Maps a child frame strip or play display back to the index of the entry that owns it, or
        /// -1 if none does.
        /// </summary>
        public int GetListIndex(TileSetEditor_AnimationFrames _display)
        {
            return m_animations.FindIndex(_x => _x.AnimationFrames == _display);
        }
        public int GetListIndex(TileSetEditor_PlayAnimationFrame _display)
        {
            return m_animations.FindIndex(_x => _x.PlayAnimationFrame == _display);
        }
    }
}
