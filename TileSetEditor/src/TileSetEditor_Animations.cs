/*
 * Mirrors a tileset's list of tile animations as a vertical list of UI entries, tracks a selected
 * animation index and a current frame index, and turns keyboard, mouse and frame-count changes
 * into edits of the tileset's tileAnimationFrames. Binding a tileset through TileSet subscribes to
 * its change notifications, and a tileAnimationFrames change reconciles the entries in
 * UpdateAnimations, so entry positions in m_animations are kept matched to positions in the
 * tileset's list. Selection goes through SelectAnimation and SelectFrame, which clamp indexes,
 * schedule scrolling and raise OnFrameSelected. Edits run inside undo actions and record the
 * selection before and after, so undo and redo also restore which animation and frame were
 * selected. A mouse drag opens one undo action on the first move that changes something and closes
 * it on the first move seen without the left button.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.TileSetEditor
{
    /// <summary>
    /// Entries in m_animations line up by index with m_tileset.tileAnimationFrames, plus at most
    /// one unassigned entry at the end that AddNewAnimation appends and PopulateUnassignedAnim
    /// turns into a real animation.
    /// </summary>
    public class TileSetEditor_Animations : StackPanel
    {
        #region Constants
        /// <summary>
        /// Marks "no animation selected"; SelectedAnim returns null for it like any other
        /// out-of-range index.
        /// </summary>
        private const int INVALID_ANIM_INDEX = -1;
        #endregion

        #region Utils
        /// <summary>
        /// Raised by ThrowFrameSelected with the selected model animation, frame index and stored
        /// tile value, or null, -1 and -1 when no valid assigned frame is selected.
        /// </summary>
        public WeakEventStruct<FrameSelectedCallback> OnFrameSelected = new WeakEventStruct<FrameSelectedCallback>();

        /// <summary>
        /// Looked up on every access from the parent window's owner, so it is null before the
        /// gadget is parented or when the owner is some other type; ModulePackage and Shortcuts
        /// read it through this.
        /// </summary>
        private TileSetEditorModule Module { get { return GetParentWindow()?.Owner as TileSetEditorModule; } }
        private ModulePackage ModulePackage { get { return Module?.IDEPackage; } }
        #endregion

        #region Properties
        /// <summary>
        /// Side length of the square each tile is fitted into; CalculateTileDisplayScale divides it
        /// by the tile size, and the constructor defaults it to 32 DPI pixels.
        /// </summary>
        [CSS("tile_display_size", "the width/height of the display entry")]
        public GUIMeasurement TileDisplayEntrySize { get; set; }

        /// <summary>
        /// Added to every frame slot in TotalFrameDisplayWidth and once more at the end of each
        /// frame strip; defaults to 5 DPI pixels.
        /// </summary>
        [CSS("tile_frame_spacing", "the amount of space between tiles horizontally")]
        public GUIMeasurement TileFrameBorder { get; set; }

        public int SelectedAnimationIndex
        {
            get { return m_selectedindex; }
            // Restyles only on a real change: SelectedAnim read before the assignment is the old
            // entry and read after it is the new one, so an out-of-range old or new index simply
            // skips that half.
            private set
            {
                if (value != m_selectedindex)
                {
                    if (SelectedAnim != null) { SelectedAnim.EntryPanel.StyleName = "inactive_anim_entry"; }

                    m_selectedindex = value;

                    if (SelectedAnim != null) { SelectedAnim.EntryPanel.StyleName = "active_anim_entry"; }
                }
            }
        }

        public TileAnimationInfo SelectedAnim
        {
            get
            {
                // Negative or too-large indexes give null instead of throwing, so callers test
                // SelectedAnim for null to know whether a live entry is selected.
                if (m_selectedindex < 0 || m_selectedindex >= m_animations.Count)
                {
                    return null;
                }

                return m_animations[m_selectedindex];
            }
        }

        /// <summary>
        /// Starts at -1 and is clamped only by SelectFrame when an animation is selected, so while
        /// nothing is selected it may still hold the last frame used.
        /// </summary>
        public int CurrentFrame { get { return m_currentFrame; } }

        /// <summary>
        /// Non-empty only while a mouse drag holds an open undo action; Animations_MouseMove sets
        /// it on the first change of a drag and resets it on release.
        /// </summary>
        private Guid m_dragUndoID = Guid.Empty;

        public GMTileSet TileSet
        {
            get { return m_tileset; }
            set
            {
                // A redraw is requested even when the same tileset is assigned again.
                RequireRender = true;
                if (m_tileset != value)
                {
                    // The old tileset is unsubscribed before the swap so its later changes no
                    // longer rebuild this list.
                    if (m_tileset != null) { m_tileset.StopWatchingForChange(Animations_OnTileSetChange); }
                    m_tileset = value;
                    if (m_tileset != null) { m_tileset.StartWatchingForChange(Animations_OnTileSetChange); }

                    // Reconciles the entries with the new tileset; with a null tileset the model
                    // count is 0, so every assigned entry is removed and only an unassigned one
                    // can remain.
                    UpdateAnimations();
                }
            }
        }
        #endregion

        #region Animation Playback Properties
        /// <summary>
        /// Recomputed on every window process tick by Animations_Process; it stays zero while no
        /// entry's play button is pressed.
        /// </summary>
        public TimeSpan PlayAnimation_ElapsedTime { get; protected set; }
        #endregion

        #region Shortcuts
#pragma warning disable IDE0051 // Remove unused private members
        /// <summary>
        /// A new list is built on each read and bound to the module found at that moment; the
        /// arrow-key lambdas pass a Key so one handler serves both directions.
        /// </summary>
        internal IEnumerable<GadgetShortcut> Shortcuts
        {
            get
            {
                TileSetEditorModule module = Module;
                List<GadgetShortcut> shortcuts = new List<GadgetShortcut>
                {
                    // Each entry here must line up with an entry in the keyshortcuts DATAFILE
                    new GadgetShortcut("Cancel", DeselectAnimation, this, module),
                    new GadgetShortcut("Insert", AddNewAnimation, this, module),
                    new GadgetShortcut("Delete", DeleteCurrentAnimation, this, module),
                    new GadgetShortcut("Backspace", DeleteCurrentAnimation, this, module),

                    new GadgetShortcut("Select Previous Tile Animation", () => Animations_ChangeFocusedAnim(Key.Up), this, module),
                    new GadgetShortcut("Select Next Tile Animation", () => Animations_ChangeFocusedAnim(Key.Down), this, module),
                    new GadgetShortcut("Select Previous Tile Animation Frame", () => Animations_ChangeFocusedFrame(Key.Left), this, module),
                    new GadgetShortcut("Select Next Tile Animation Frame", () => Animations_ChangeFocusedFrame(Key.Right), this, module),

                    new GadgetShortcut("Move Tile Animation Up", () => Animations_ShiftFocusedAnimation(Key.Up), this, module),
                    new GadgetShortcut("Move Tile Animation Down", () => Animations_ShiftFocusedAnimation(Key.Down), this, module),
                    new GadgetShortcut("Move Tile Animation Frame Left", () => Animations_ShiftFocusedFrame(Key.Left), this, module),
                    new GadgetShortcut("Move Tile Animation Frame Right", () => Animations_ShiftFocusedFrame(Key.Right), this, module)
                };

                return shortcuts;
            }
        }
#pragma warning restore IDE0051 // Remove unused private members
        #endregion
        
        #region Animations Initialisation
        /// <summary>
        /// m_selectedindex is already -1 from its initializer, so the setter call below sees no
        /// change and restyles nothing.
        /// </summary>
        public TileSetEditor_Animations()
        {
            m_animations = new List<TileAnimationInfo>();
            
            TileFrameBorder = GUIMeasurement.DpiPixels(5.0f);
            TileDisplayEntrySize = GUIMeasurement.DpiPixels(32.0f);

            SelectedAnimationIndex = INVALID_ANIM_INDEX;
            m_currentFrame = -1;
            
            // Named child gadgets only exist once the layout is built, so their lookup is deferred
            // to this callback.
            OnLayoutCreated.DoEveryTime(Animations_LayoutCreated);

            // The registration is kept so Destroy can detach the process handler from the window
            // manager.
            m_registration_Animations_Process = WindowManager.OnProcess.DoEveryTime(Animations_Process);
        }

        protected void Animations_LayoutCreated()
        {
            // m_animList is used without null checks elsewhere, while the scroll panel and add
            // button are hooked only if found.
            m_animList = FindGadget<StackPanel>("animation_list");
            m_animScrollPanel = FindGadget<ScrollPanel>("animation_scrollpanel");
            
            if (m_animScrollPanel != null)
            {
                m_animScrollPanel.OnMouseDown.DoEveryTime(Animations_MouseDown);
                m_animScrollPanel.OnMouseMove.DoEveryTime(Animations_MouseMove);
            }

            var addButton = FindGadget<Button>("add_anim_button");

            if (addButton != null)
            {
                addButton.OnButtonClick.DoEveryTime(AddNewAnimation);
            }
        }
        #endregion

        #region Destroy
        public override void Destroy()
        {
            // Listeners and the process hook are dropped before the base teardown, so no frame
            // events or elapsed-time updates reach a destroyed gadget.
            OnFrameSelected.ClearListeners();
            m_registration_Animations_Process?.Remove();
            
            base.Destroy();
        }
        #endregion

        #region Bind Model Object
        public override void BindModelObject(IChangeable _obj)
        {
            // Objects that are not a GMTileSet bind as a null tileset, which clears every assigned
            // entry.
            TileSet = _obj as GMTileSet;
            base.BindModelObject(_obj);
        }
        #endregion

        #region Unbind Model Object
        public override void UnbindModelObject()
        {
            TileSet = null;
            base.UnbindModelObject();
        }
        #endregion

        #region Add New Animation
        /// <summary>
        /// Only one unassigned entry is allowed: if the last entry is already unassigned it is just
        /// reselected. With three assigned entries, index is 2 and the new entry is appended and
        /// selected at 3; with an empty list index is -1, lastAnim is null and the new entry lands
        /// at 0.
        /// </summary>
        public void AddNewAnimation()
        {
            int index = m_animations.Count - 1;
            TileAnimationInfo lastAnim = index >= 0 ? m_animations[index] : null;
            
            if (lastAnim == null || lastAnim.Unassigned == false)
            {
                // Nothing is added unless the created layout's first element is a GUIBase to act
                // as the entry panel.
                var newAnim = ModulePackage.WindowManager.CreateLayout("TileSetEditor_AnimationEntry");
                if (newAnim != null && newAnim[0] is GUIBase)
                {
                    var newAnimation = new TileAnimationInfo(true, 0, newAnim[0] as GUIBase, this);
                    m_animations.Add(newAnimation);
                    m_animList.AddChildGadget(newAnimation.EntryPanel);
                    SelectAnimation(index + 1);
                }
            }
            else
            {
                SelectAnimation(index);
            }
        }
        #endregion

        #region Select Animation
        /// <summary>
        /// After the index is cleared SelectedAnim is null, so SelectFrame leaves m_currentFrame as
        /// it is but still raises OnFrameSelected with null, -1 and -1.
        /// </summary>
        public void DeselectAnimation()
        {
            SelectedAnimationIndex = -1;
            SelectFrame(-1);
            m_animList.RequireRender = true;
        }

        /// <summary>
        /// IndexOf gives -1 for an entry not in the list, and the int overload then clamps that to
        /// 0, the first entry.
        /// </summary>
        public void SelectAnimation(TileAnimationInfo _anim)
        {
            if (SelectedAnim != _anim)
            {
                SelectAnimation(m_animations.IndexOf(_anim));
            }
        }

        /// <summary>
        /// Maps a model animation to the entry at the same position, relying on the index
        /// alignment. A null animation or missing tileset deselects, except when the unassigned
        /// entry is selected, so a half-made animation keeps its selection.
        /// </summary>
        public void SelectAnimation(GMTileAnimation _anim)
        {
            if (_anim != null && m_tileset != null)
            {
                SelectAnimation(m_tileset.tileAnimationFrames.IndexOf(_anim));
                return;
            }

            if (SelectedAnim == null || SelectedAnim.Unassigned == false)
            {
                DeselectAnimation();
            }
        }

        /// <summary>
        /// Clamps into the entry range: with 4 entries, 5 becomes 3 and -1 becomes 0. With no
        /// entries the clamped value is not used and the selection is cleared. Scrolling and a
        /// redraw happen even when the index does not change.
        /// </summary>
        private void SelectAnimation(int _animPosition)
        {
            int count = m_animations.Count;
            int newIndex = MathHelper.Clamp(_animPosition, 0, count - 1);

            if (count == 0)
            {
                // Empty list
                SelectedAnimationIndex = -1;
                SelectFrame(-1);
            }
            else if (SelectedAnimationIndex != newIndex)
            {
                SelectedAnimationIndex = newIndex;
                // The frame position is kept across animations and re-clamped to the new
                // animation's length, so frame 5 becomes 2 when moving to a 3-frame animation.
                SelectFrame(m_currentFrame);
            }

            ScrollToSelection();
            m_animList.RequireRender = true;
        }
        #endregion

        #region Frame Selecting
        /// <summary>
        /// The frame count comes from the tileset animation at the selected index, or 1 when the
        /// entry has no model counterpart, so the unassigned entry always ends on frame 0; with 4
        /// frames a request for 7 gives 3. The event is raised even when nothing is selected.
        /// </summary>
        private void SelectFrame(int _frameIndex)
        {
            if (SelectedAnim != null)
            {
                var anims = m_tileset.tileAnimationFrames;
                int frameCount = SelectedAnimationIndex >= 0 && SelectedAnimationIndex < anims.Count ? anims[SelectedAnimationIndex].frames.Count : 1;
                m_currentFrame = MathHelper.Clamp(_frameIndex, 0, frameCount - 1);
            }

            m_animList.RequireRender = true;
            ThrowFrameSelected();
        }

        /// <summary>
        /// The frame panel layout is dirtied and the scroll is deferred to the next post-layout
        /// pass, so Animations_ScrollToSelection reads rects that include any new size.
        /// </summary>
        private void ScrollToSelection()
        {
            var anim = SelectedAnim;
            if (anim != null)
            {
                anim.AnimationFrames.FramePanel.DirtyLayout();
                WindowManager.OnPostLayout.DoOnce(Animations_ScrollToSelection);
            }
        }
        #endregion
        
        #region Delete Anim
        /// <summary>
        /// Does nothing when no entry is selected.
        /// </summary>
        public void DeleteCurrentAnimation()
        {
            var anim = SelectedAnim;
            if (anim != null)
            {
                DeleteAnimation(anim);
            }
        }

        /// <summary>
        /// The unassigned entry is removed at once without undo. A real animation is only removed
        /// from the tileset's list; its UI entry is left for Animations_OnTileSetChange, which
        /// reconciles entries when the tileset reports a tileAnimationFrames change.
        /// </summary>
        public void DeleteAnimation(TileAnimationInfo _animToRemove)
        {
            if (_animToRemove.Unassigned) // HAPPY PATH - deleting the blank New Animation, doesn't need to go through undo system
            {
                _animToRemove.EntryPanel.Destroy();
                m_animations.Remove(_animToRemove);
            }
            else // deleting a valid tile animation
            {
                // The position is taken from the entry list and checked inside the action against
                // the tileset list, as the two are matched by index.
                var removeIndex = m_animations.IndexOf(_animToRemove);
                var tilesetAnims = TileSet.tileAnimationFrames;

                UndoManager.DoUndoableAction("Delete Anim", m_tileset, () => {
                    if (removeIndex >= 0 && removeIndex < tilesetAnims.Count)
                    {
                        // record animation selction state before we do anything to the data in the undo stack
                        TileAnimation_UndoActionData undoState = CreateUndoActionData(SelectedAnimationIndex);

                        var resource = tilesetAnims[removeIndex];
                        tilesetAnims.RemoveAt(removeIndex);
                        // The edited list is written back through the property, as the other edits
                        // here do, rather than only being changed in place.
                        TileSet.tileAnimationFrames = tilesetAnims;
                        resource.Delete();
                            
                        // record animation selection state after the action is complete
                        TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);

                        // register undo and redo actions
                        if (UndoManager.CurrentAction != null)
                        {
                            // Hooked on the action that is open, so undoing re-selects the
                            // position recorded before the removal and redoing re-selects the one
                            // recorded after it.
                            UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                                RestoreState(undoState);
                            });
                            UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() => {
                                RestoreState(redoState);
                            });
                        }
                    }
                });
            }
        }
        #endregion
        #region New Anim Play

        /// <summary>
        /// Any pressed play button turns playback on. The start time resets only when the on/off
        /// state flips, so all pressed entries share one clock and pressing a second one does not
        /// restart it.
        /// </summary>
        public void UpdatePlayAnimation()
        {
            bool anyPlaying = false;
            foreach (var a in m_animations)
            {
                if (a.PlayAnimation != null && a.PlayAnimation.Pressed)
                {
                    anyPlaying = true;
                    break;
                }
            }

            if (anyPlaying != m_playanimation)
            {
                m_playanimation = anyPlaying;
                m_playanimation_starttime = DateTime.Now;
            }
        }
        #endregion
        #region Key events

        /// <summary>
        /// Up and Down move by one and any other key reselects the current index. With nothing
        /// selected (-1), Down asks for 0 and Up asks for -2, and both clamp to the first entry.
        /// </summary>
        public void Animations_ChangeFocusedAnim(Key _key)
        {
            int currentIndex = SelectedAnimationIndex;
            int direction = 0;

            if (_key == Key.Up)
            {
                direction = -1;
            }
            else if (_key == Key.Down)
            {
                direction = 1;
            }

            SelectAnimation(currentIndex + direction);
        }

        /// <summary>
        /// With no selection only the scroll request runs, and ScrollToSelection does nothing then.
        /// SelectFrame clamps at both ends, so Right on the last frame stays put.
        /// </summary>
        public void Animations_ChangeFocusedFrame(Key _key)
        {
            if (SelectedAnimationIndex >= 0)
            {
                int direction = 0;

                if (_key == Key.Left)
                {
                    direction = -1;
                }
                else if (_key == Key.Right)
                {
                    direction = 1;
                }

                SelectFrame(m_currentFrame + direction);
                m_animList.RequireRender = true;
            }

            ScrollToSelection();
        }

        /// <summary>
        /// The tick delta is not used; elapsed time is wall-clock time since playback started.
        /// </summary>
        protected void Animations_Process(TimeSpan _deltatime)
        {
            PlayAnimation_ElapsedTime = m_playanimation ? DateTime.Now - m_playanimation_starttime : new TimeSpan();
        }

        /// <summary>
        /// Moves the selected animation one place inside an undo action on the tileset. At either
        /// end the target is out of range (index 0 moved Up asks for -1), and
        /// Animations_ReorderAnimations then leaves the order unchanged.
        /// </summary>
        public void Animations_ShiftFocusedAnimation(Key _key)
        {
            if (SelectedAnimationIndex >= 0)
            {
                UndoManager.DoUndoableAction("Reorder Anims", m_tileset, () => {
                    // record animation selction state before we do anything to the data in the undo stack
                    TileAnimation_UndoActionData undoState = CreateUndoActionData(SelectedAnimationIndex);

                    // update the selected entry on screen
                    if (_key == Key.Up)
                    {
                        Animations_ReorderAnimations(SelectedAnimationIndex - 1);
                    }
                    else if (_key == Key.Down)
                    {
                        Animations_ReorderAnimations(SelectedAnimationIndex + 1);
                    }

                    // record animation selection state after the action is complete
                    TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);

                    // register undo and redo actions
                    if (UndoManager.CurrentAction != null)
                    {
                        UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                            RestoreState(undoState);
                        });
                        UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() => {
                            RestoreState(redoState);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// The selection must point at a real model animation, so the unassigned entry cannot have
        /// frames shifted; keys other than Left and Right do nothing.
        /// </summary>
        public void Animations_ShiftFocusedFrame(Key _key)
        {
            if (SelectedAnimationIndex >= 0 && SelectedAnimationIndex < m_tileset.tileAnimationFrames.Count)
            {
                int movementDirection = 0;

                if (_key == Key.Left)
                {
                    movementDirection = -1;
                }
                else if (_key == Key.Right)
                {
                    movementDirection = 1;
                }

                if (movementDirection != 0)
                {
                    // Use the animation as our undo-able resource, as we don't want the undo manager to register a change if the key event fails
                    UndoManager.DoUndoableAction("Reorder Frames", m_tileset.tileAnimationFrames[SelectedAnimationIndex], () => {
                        // record animation selction state before we do anything to the data in the undo stack
                        TileAnimation_UndoActionData undoState = CreateUndoActionData(SelectedAnimationIndex);

                        // Targets past either end are clamped by Animations_ReorderFrames, so
                        // moving the first frame Left keeps it in place.
                        Animations_ReorderFrames(m_currentFrame + movementDirection);

                        // record animation selection state after the action is complete
                        TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);

                        // register undo and redo actions
                        if (UndoManager.CurrentAction != null)
                        {
                            UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                                RestoreState(undoState);
                            });
                            UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() => {
                                RestoreState(redoState);
                            });
                        }
                    });
                }
            }
        }
        #endregion

        #region ScrollToShow
        /// <summary>
        /// Vertically the view moves only if the entry is outside it. With a 100 px page, an entry
        /// spanning 250 to 290 and a scroll value of 50, top 250 is not above the view, bottom is
        /// min(290 - 100, max) = 190, which is past 50, so the view scrolls to 190 and the entry's
        /// bottom meets the page bottom.
        /// </summary>
        private void Animations_ScrollToSelection()
        {
            // Scroll the anim panel to show the selected anim
            var anim = SelectedAnim;
            // Content height minus page height is the largest scroll value; zero or less means
            // everything fits and no vertical scroll is done.
            float vscrollMax = m_animList.RelativeContentRect.h - m_animScrollPanel.VerticalPageSize;

            // Don't scroll vertically if we don't have to
            if (vscrollMax > 0) // keep this check, stack_panel's can be zero
            {
                if (anim == null) {
                    m_animScrollPanel.Scroll(eGUIDirection.Vertical, 0);
                }
                else
                {
                    rect entryPanelRect = anim.EntryPanel.RelativeContentRect;

                    float top = Math.Max(entryPanelRect.y, 0);
                    float bottom = Math.Min(entryPanelRect.bottom - m_animScrollPanel.VerticalPageSize, vscrollMax);

                    if (top < m_animScrollPanel.VerticalScrollValue)
                    {
                        m_animScrollPanel.Scroll(eGUIDirection.Vertical, top);
                    }
                    else if (bottom > m_animScrollPanel.VerticalScrollValue)
                    {
                        m_animScrollPanel.Scroll(eGUIDirection.Vertical, bottom);
                    }
                }
            }
         
            if (anim != null)
            {
                ScrollPanel framePanel = anim.AnimationFrames.FramePanel;
                // Horizontally the same rule is applied to frame slots inside the selected entry's
                // own scroll panel.
                float hscrollMax = framePanel.TotalScrollAreaRect.w - framePanel.HorizontalPageSize;

                if (hscrollMax > 0)
                {
                    // Frame slot edges: with a 37 px slot, 5 px spacing and a 100 px page, frame 4
                    // has offset 148 and left = 185 + 5 - 100 = 90, so from a scroll value of 0
                    // the strip scrolls to 90 and shows the slot with its trailing spacing.
                    float offset = Math.Max(m_currentFrame * TotalFrameDisplayWidth, 0);
                    float left = Math.Min(((m_currentFrame + 1) * TotalFrameDisplayWidth) + TileFrameBorder.ToPixels(this) - framePanel.HorizontalPageSize, hscrollMax);

                    if (offset < framePanel.HorizontalScrollValue)
                    {
                        framePanel.Scroll(eGUIDirection.Horizontal, offset);
                    }
                    else if (left > framePanel.HorizontalScrollValue)
                    {
                        framePanel.Scroll(eGUIDirection.Horizontal, left);
                    }
                }
            }
        }

        /// <summary>
        /// One frame slot: the scaled tile width plus the spacing; a 16x16 tile in a 32 px entry
        /// with 5 px spacing gives 16 * 2 + 5 = 37 px. Mouse hit tests divide by this and scrolling
        /// multiplies by it.
        /// </summary>
        private float TotalFrameDisplayWidth
        {
            get { return (m_tileset.tileWidth * CalculateTileDisplayScale()) + TileFrameBorder.ToPixels(this); }
        }
        #endregion
        #region Tile Mouse Up
        /// <summary>
        /// The tile value is reduced to its tile index first. On the unassigned entry a click
        /// creates the animation, only when the frame-count selector is absent or disabled; on an
        /// assigned entry it fills the current frame.
        /// </summary>
        public void MouseUpTile(uint _tileValue)
        {
            var anim = SelectedAnim;
            if (anim != null)
            {
                uint newTileIndex = TileMap.GetTileIndex(_tileValue);

                if (anim.Unassigned) // HAPPY PATH - if we're trying to create a new animation, the click initializes the first frame
                {
                    if (anim.SelectFrameCount == null || anim.SelectFrameCount.RequestDisabled)
                    {
                        PopulateUnassignedAnim(newTileIndex);
                    }
                }
                else
                {
                    SetAnimationFrame(newTileIndex, anim);
                }
            }
        }

        /// <summary>
        /// Index 0 is rejected, as 0 is also the filler written into empty frames. The action
        /// assumes the unassigned entry is the last one.
        /// </summary>
        private void PopulateUnassignedAnim(uint _tileIndex)
        {
            if (_tileIndex == 0)
            {
                return;
            }

            // Create the new resource
            UndoManager.DoUndoableAction("Add Anim", m_tileset, () => {
                var tileSetAnims = m_tileset.tileAnimationFrames;

                var anim = m_animations[m_animations.Count - 1];
                anim.Unassigned = false;

                // record animation selction state before we do anything to the data in the undo stack
                TileAnimation_UndoActionData undoState = CreateUndoActionData(m_animations.Count - 1);

                int newAnimLength;
                // The frame count comes from the entry's combo box, with 2 when its text is not an
                // integer; a count of 4 and tile 7 give frames 7, 0, 0, 0.
                if (!int.TryParse(m_animations[m_animations.Count - 1].FramesComboBox.ValueToString(), out newAnimLength))
                {
                    newAnimLength = 2;
                }

                var frameList = new List<uint>(newAnimLength) { _tileIndex };
                for (int j = 1; j < newAnimLength; ++j)
                {
                    frameList.Add(0);
                }

                var newAnim = new GMTileAnimation
                {
                    frames = frameList,
                    parent = m_tileset
                };

                const string ANIMATION_PREFIX = "animation_";
                int prefixLength = ANIMATION_PREFIX.Length;

                // Picks one more than the highest existing "animation_N", starting at 1: names
                // animation_1, animation_3 and water give animation_4, while a bare prefix or a
                // non-numeric suffix is ignored.
                int idx = 1;
                // update the animation index so that brand new animations don't just overwrite animations that are already there
                foreach (var existingTileAnimation in tileSetAnims)
                {
                    string existingName = existingTileAnimation.name;
                    int existingNumber;

                    if (existingName.StartsWith(ANIMATION_PREFIX) && existingName.Length > prefixLength && Int32.TryParse(existingName.Substring(prefixLength), out existingNumber))
                    {
                        idx = Math.Max(idx, existingNumber + 1);
                    }
                }

                newAnim.name = ANIMATION_PREFIX + idx;

                tileSetAnims.Add(newAnim);
                m_tileset.tileAnimationFrames = tileSetAnims;

                // Frame 1 is selected so the next clicked tile fills the second frame; with a
                // one-frame animation the clamp in SelectFrame makes it 0.
                SelectAnimation((m_animations.Count - 1));
                SelectFrame(1);
                UpdateAnimationFramesWidth(anim, newAnimLength);
                
                // record animation selection state after the action is complete
                TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);

                // register undo and redo actions
                if (UndoManager.CurrentAction != null)
                {
                    UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                        RestoreState(undoState);
                    });
                    UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() => {
                        RestoreState(redoState);
                    });
                }
            }, null);

            m_animList.RequireRender = true;
        }

        /// <summary>
        /// The strip holds one slot per frame plus one trailing spacing: 4 frames of 37 px with 5
        /// px spacing give 153 px.
        /// </summary>
        private void UpdateAnimationFramesWidth(TileAnimationInfo _anim, int _length)
        {
            _anim.AnimationFrames.FramePanel.UpdateWidth((_length * TotalFrameDisplayWidth) + TileFrameBorder.ToPixels(this));
        }

        /// <summary>
        /// Writes the tile into the current frame and moves on to the next frame, clamped at the
        /// last, so successive clicks fill the animation left to right.
        /// </summary>
        private void SetAnimationFrame(uint _tileIndex, TileAnimationInfo _anim)
        {
            if (!_anim.Unassigned)
            {
                var anims = TileSet.tileAnimationFrames;

                int index = m_animations.IndexOf(_anim);
                if (index >= 0 && index < anims.Count)
                {
                    var frames = anims[index].frames;

                    // A current frame past the animation's end makes the click do nothing.
                    if (m_currentFrame < frames.Count)
                    {
                        // Use the animation as our resource, as if the action fails we don't want to register a change with the undo manager
                        UndoManager.DoUndoableAction("Change Anim Frame",anims[index], () => {
                            // record animation selction state before we do anything to the data in the undo stack
                            TileAnimation_UndoActionData undoState = CreateUndoActionData(SelectedAnimationIndex);

                            frames[m_currentFrame] = _tileIndex;
                            anims[index].frames = frames;

                            SelectFrame(m_currentFrame + 1);
                            ScrollToSelection();
                            
                            // record animation selection state after the action is complete
                            TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);

                            // register undo and redo actions
                            if (UndoManager.CurrentAction != null)
                            {
                                UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                                    RestoreState(undoState);
                                });
                                UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() => {
                                    RestoreState(redoState);
                                });
                            }
                        });

                        // The entry is redrawn after the action so the new tile shows.
                        _anim.AnimationFrames.RequireRender = true;
                    }
                }
            }
        }
        #endregion

        #region Populate Sprites Display
        /// <summary>
        /// Destroys every entry panel, the unassigned one included, and empties the list.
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
        /// Only notifications from the bound tileset are handled. A tileWidth change resizes every
        /// frame strip; a tileAnimationFrames change runs the full reconcile.
        /// </summary>
        private void Animations_OnTileSetChange(object _sender, string _property)
        {
            if (_sender == m_tileset)
            {
                if (_property == "tileWidth")
                {
                    int animCount = m_animations.Count;
                    var anims = m_tileset.tileAnimationFrames;

                    for (int i = 0; i < animCount; ++i)
                    {
                        var animation = m_animations[i];

                        if (animation.Unassigned)
                        {
                            int length;
                            // TryParse leaves length at 0 when the combo text is not an integer,
                            // so such a strip shrinks to just its trailing spacing.
                            Int32.TryParse(animation.FramesComboBox.ValueToString(), out length);
                            UpdateAnimationFramesWidth(animation, length);
                        }
                        else
                        {
                            // Assigned entries take their length from the model animation at the
                            // same index.
                            UpdateAnimationFramesWidth(animation, anims[i].frames.Count);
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
        /// Walks the model list by position, reusing an assigned entry at the same position and
        /// inserting a new one otherwise. With three model animations and entries A, B and an
        /// unassigned U, positions 0 and 1 reuse A and B, and at 2 U is unassigned, so a new entry
        /// is inserted there and U moves to the end.
        /// </summary>
        private void UpdateAnimations()
        {
            var animList = (m_tileset != null) ? m_tileset.tileAnimationFrames : null;

            int animationsCount = animList != null ? animList.Count : 0;
            int entryCount = m_animations.Count;

            // The selection is remembered by entry rather than by index, since inserts and
            // removals shift positions.
            var selection = SelectedAnim;

            for (int i = 0; i < animationsCount; ++i)
            {
                var animation = animList[i];
                int animationLength = animation.frames.Count;

                TileAnimationInfo entry = (i < entryCount && m_animations[i].Unassigned == false)? m_animations[i] : null;

                if (entry != null) // animation exists already, update the values
                {
                    entry.FramesComboBox.ValueFromString(animationLength.ToString());
                    UpdateAnimationFramesWidth(entry, animationLength);
                }
                else // animation doesn't exist, insert a new one at the correct place
                {
                    InsertExistingAnimation(i, animationLength);
                }
            }

            // remove entries that are no longer needed
            if (entryCount > animationsCount)
            {
                // Runs from the end so RemoveAt does not shift entries not yet checked; unassigned
                // entries are kept. With one model animation and entries A, B, C, it removes C
                // then B.
                for (int i = entryCount - 1; i >= animationsCount; --i)
                {
                    var entry = m_animations[i];
                    if (entry.Unassigned == false)
                    {
                        entry.EntryPanel.Destroy();
                        m_animations.RemoveAt(i);
                    }
                }
            }

            // make sure the selected animation is still correct
            if (m_animations.Contains(selection))
            {
                // The surviving entry is already styled as selected, so only the index is fixed,
                // without going through the setter.
                m_selectedindex = m_animations.IndexOf(selection);
            }
            else if (m_selectedindex >= 0)
            {
                // our selected animation has gone :(
                m_selectedindex = -1;
                // Clearing the index first makes the setter see a change and skip restyling the
                // destroyed entry; the last model animation is then selected.
                SelectAnimation(animationsCount - 1);
            }

            // Raised in every case, since frame data under the selection may have changed even
            // when the selection did not.
            ThrowFrameSelected();
        }

        /// <summary>
        /// Fits the tile inside the square display entry without distortion: a 32 px entry and a
        /// 16x8 tile give min(2, 4) = 2.
        /// </summary>
        public float CalculateTileDisplayScale()
        {
            float displayEntrySize = TileDisplayEntrySize.ToPixels(this);
            float widthratio = displayEntrySize / TileSet.tileWidth;
            float heightratio = displayEntrySize / TileSet.tileHeight;

            return Math.Min(widthratio, heightratio);
        }
        #endregion

        #region Insert New Animation
        /// <summary>
        /// Inserts at the same position in the entry list and in the list panel's children so the
        /// two stay in step, then sizes the strip for the given length.
        /// </summary>
        private void InsertExistingAnimation(int _listPosition, int _animLength)
        {
            var anims = ModulePackage.WindowManager.CreateLayout("TileSetEditor_AnimationEntry");
            if (anims != null && anims[0] is GUIBase)
            {
                var newAnimation = new TileAnimationInfo(false, _animLength, anims[0] as GUIBase, this);
                m_animations.Insert(_listPosition, newAnimation);
                m_animList.AddChildGadget(newAnimation.EntryPanel, _listPosition);
                UpdateAnimationFramesWidth(newAnimation, _animLength);
            }
        }
        #endregion

        #region Mouse
        /// <summary>
        /// Returns the first entry whose bottom is below the given y, which assumes entries are
        /// stacked top to bottom; -1 means the point is below every entry.
        /// </summary>
        private int GetListPosition(float _mousey)
        {
            for (int i = 0; i < m_animations.Count; ++i)
            {
                rect entryRect = m_animations[i].EntryPanel.RelativeContentRect;
                if (_mousey < entryRect.bottom)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Positions are converted into the scroll panel's child space; a click below every entry
        /// deselects.
        /// </summary>
        private void Animations_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            float childX, childY;
            m_animScrollPanel.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out childX, out childY);

            int newListPosition = GetListPosition(childY);
            if (newListPosition >= 0)
            {
                Animations_MouseDown(childX, childY, _buttons, newListPosition);
            }
            else
            {
                DeselectAnimation();
            }
        }

        /// <summary>
        /// The x is moved into the frame panel's space by subtracting each ancestor offset up to
        /// the scroll panel, then the panel's clip offset is added so it indexes the whole strip: x
        /// 80 with 37 px slots selects frame 2.
        /// </summary>
        private void Animations_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons, int _listPosition)
        {
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                if (_listPosition >= 0)
                {
                    ScrollPanel panel = m_animations[_listPosition].AnimationFrames.FramePanel;
                    var parent = panel as GUIBase;
                    while (parent != m_animScrollPanel && parent != null)
                    {
                        _mousex -= parent.RelativeContentRect.x;
                        parent = parent.parent;
                    }
                    bool isFramePanel = _mousex >= 0 && _mousex <= panel.RelativeContentRect.right;

                    _mousex += panel.Layout.ClipOffsetX;

                    SelectAnimation(_listPosition);

                    if (isFramePanel)
                    {
                        SelectFrame((int)Math.Floor(_mousex / TotalFrameDisplayWidth));
                    }

                    // Records whether the drag began over the frames, so later moves within the
                    // same animation reorder frames only in that case.
                    m_dragFrame = isFramePanel;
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
        /// A move with the left button held after a mouse down drags the selection. The first move
        /// that changes the animation or frame opens one undo action covering the tileset and all
        /// its animations. A later move without the left button counts as the release, which
        /// records the redo state and closes the action.
        /// </summary>
        private void Animations_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left) && m_mouseDown)
            {
                float childX, childY;
                m_animScrollPanel.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out childX, out childY);

                int newListPosition = GetListPosition(childY);
                // A move below every entry gives -1, which counts as a different animation, but
                // Animations_ReorderAnimations rejects negative positions.
                bool differentAnim = newListPosition != SelectedAnimationIndex; // the mouse has been moved over a new animation

                bool differentFrame = false;
                int newFrameIndex = m_currentFrame;
                if (!differentAnim && m_dragFrame)
                {
                    GUIBase panel = SelectedAnim.AnimationFrames.FramePanel;
                    childX += panel.Layout.ClipOffsetX;
                    while (panel != m_animScrollPanel && panel != null)
                    {
                        childX -= panel.RelativeContentRect.x;
                        panel = panel.parent;
                    }

                    newFrameIndex = (int)(Math.Floor(childX / TotalFrameDisplayWidth));
                    differentFrame = m_currentFrame != newFrameIndex;
                }

                if (m_dragUndoID == Guid.Empty && (differentAnim || differentFrame)) // track drag/rearrange changes under one undo step
                {
                    var resources = new List<ResourceBase>();
                    resources.Add(m_tileset);
                    resources.AddRange(m_tileset.tileAnimationFrames);
                    // The undo data is recorded after the action opens so the selection before the
                    // drag is restored on undo.
                    m_dragUndoID = UndoManager.StartUndoableAction("Reorder Animations", resources);

                    TileAnimation_UndoActionData undo = CreateUndoActionData(SelectedAnimationIndex);
                    if (UndoManager.CurrentAction != null)
                    {
                        UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                            RestoreState(undo);
                        });
                    }
                }

                if (differentAnim)
                {
                    Animations_ReorderAnimations(newListPosition);
                }
                else if (differentFrame)
                {
                    Animations_ReorderFrames(newFrameIndex);
                }
            }
            else
            {
                // mouse up
                m_mouseDown = false;
                
                // Only a drag that actually changed something has an action to close.
                if (m_dragUndoID != Guid.Empty)
                {
                    TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);
                    if (UndoManager.CurrentAction != null)
                    {
                        UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(()=> {
                            RestoreState(redoState);
                        });
                    }

                    UndoManager.EndUndoableAction(m_dragUndoID);
                    m_dragUndoID = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Moves the selected entry to the new position in both the tileset's list and the entry
        /// list, then selects it. Both indexes must be inside the model list, and the entry list is
        /// moved only when both also fit it. With A, B, C, D and B selected, position 3 gives A, C,
        /// D, B.
        /// </summary>
        private void Animations_ReorderAnimations(int _newPosition)
        {
            int index = SelectedAnimationIndex;
            if (index >= 0 && _newPosition >= 0)
            {
                var anims = m_tileset.tileAnimationFrames;
                int animCount = anims.Count;
                if (index < animCount && _newPosition < animCount)
                {
                    int listCount = m_animations.Count;
                    if (index < listCount && _newPosition < listCount)
                    {
                        var animInfo = m_animations[index];

                        m_animList.AddChildGadget(animInfo.EntryPanel, _newPosition);
                        m_animations.RemoveAt(index);
                        m_animations.Insert(_newPosition, animInfo);
                    }

                    var anim = anims[index];
                    anims.RemoveAt(index);
                    anims.Insert(_newPosition, anim);

                    m_tileset.tileAnimationFrames = anims;

                    SelectAnimation(_newPosition);
                }
            }
        }

        /// <summary>
        /// Moves the current frame to the clamped position and selects it: frames 5, 6, 7 with
        /// frame 0 moved to 2 become 6, 7, 5. The return value tells whether anything moved, though
        /// the callers here ignore it.
        /// </summary>
        private bool Animations_ReorderFrames(int _newPosition)
        {
            if (SelectedAnimationIndex >= 0 && m_currentFrame >= 0)
            {
                var anims = m_tileset.tileAnimationFrames;
                if (SelectedAnimationIndex < anims.Count)
                {
                    var anim = anims[SelectedAnimationIndex];
                    var frames = anim.frames;
                    int frameCount = frames.Count;

                    if (m_currentFrame < frameCount)
                    {
                        _newPosition = MathHelper.Clamp(_newPosition, 0, frameCount - 1);

                        var frame = frames[m_currentFrame];
                        frames.RemoveAt(m_currentFrame);
                        frames.Insert(_newPosition, frame);
                        anim.frames = frames;

                        SelectFrame(_newPosition);
                        ScrollToSelection();

                        return true;
                    }
                }
            }

            return false;
        }
        #endregion
        #region Update Animation Length
        /// <summary>
        /// For the unassigned entry only the strip width changes, and the frames are created later
        /// from the combo value. For a real animation the frames are padded with 0 or truncated
        /// inside an undo action.
        /// </summary>
        public void UpdateAnimationLength(int _newValue, TileAnimationInfo _anim)
        {
            int animationIndex = m_animations.IndexOf(_anim);
            if (animationIndex < 0) // it doesn't exist
            {
                return;
            }

            if (_anim.Unassigned)
            {
                UpdateAnimationFramesWidth(_anim, _newValue);
                SelectAnimation(animationIndex);
                SelectFrame(0);
            }
            else
            {
                var anims = m_tileset.tileAnimationFrames;

                if (animationIndex > anims.Count)
                {
                    return;
                }

                var anim = anims[animationIndex];
                var frames = anim.frames;
                int oldFrameCount = frames.Count;
                if (oldFrameCount != _newValue)
                {
                    // The animation is selected at frame 0 before the action so the recorded undo
                    // state refers to it.
                    if (SelectedAnimationIndex != animationIndex)
                    {
                        SelectAnimation(animationIndex);
                        SelectFrame(0);
                    }

                    // Use the animation as our resource, as if the action fails we don't want to register a change with the undo manager
                    UndoManager.DoUndoableAction("Change Anim Length", anim, () => {
                        // record animation selction state before we do anything to the data in the undo stack
                        TileAnimation_UndoActionData undoState = CreateUndoActionData(SelectedAnimationIndex);

                        // update the tile set here
                        UpdateAnimationFramesWidth(_anim, _newValue);
                        if (_newValue > oldFrameCount)
                        {
                            for (int i = oldFrameCount; i < _newValue; ++i)
                            {
                                frames.Add(0);
                            }
                        }
                        else
                        {
                            frames.RemoveRange(_newValue, oldFrameCount - _newValue);
                        }
                        anim.frames = frames;

                        // A current frame past the new end is clamped to the last frame. Otherwise
                        // it moves forward past filled frames to the first empty one: frames 3, 4
                        // grown to 4 become 3, 4, 0, 0 and frame 0 advances to 2.
                        if (m_currentFrame >= _newValue)
                        {
                            SelectFrame(_newValue - 1);
                        }
                        else
                        {
                            // m_currentFrame is changed directly here, so no OnFrameSelected event
                            // is raised for this step.
                            while (frames[m_currentFrame] > 0 && m_currentFrame < (_newValue - 1))
                            {
                                m_currentFrame++;
                            }
                        }
                        ScrollToSelection();


                        // record animation selection state after the action is complete
                        TileAnimation_UndoActionData redoState = CreateUndoActionData(SelectedAnimationIndex);

                        // register undo and redo actions
                        if (UndoManager.CurrentAction != null)
                        {
                            UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() => {
                                RestoreState(undoState);
                            });
                            UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() => {
                                RestoreState(redoState);
                            });
                        }
                    });
                }
            }
        }
        #endregion

        #region Undo/Redo Actions
        /// <summary>
        /// Holds the list position the caller passes and the current frame; PopulateUnassignedAnim
        /// passes the new entry's index rather than the selection.
        /// </summary>
        private TileAnimation_UndoActionData CreateUndoActionData(int _listPosition)
        {
            return new TileAnimation_UndoActionData { ListPosition = _listPosition, FrameIndex = m_currentFrame};
        }

        /// <summary>
        /// The saved position and frame are both clamped again on restore, so a state saved against
        /// a longer list or animation still lands in range.
        /// </summary>
        private void RestoreState(TileAnimation_UndoActionData _stateValues)
        {
            SelectAnimation(_stateValues.ListPosition);
            SelectFrame(_stateValues.FrameIndex);
        }
        #endregion

        protected void ThrowFrameSelected()
        {
            // Nothing is computed when no one listens.
            if (OnFrameSelected.HasListeners)
            {
                var animationFrames = m_tileset?.tileAnimationFrames;
                GMTileAnimation selectedAnimation = null;
                int selectedFrameIndex = -1;
                int selectedFrameResourceID = -1;

                // The unassigned entry and positions past the model list report no animation; the
                // frame is reported only when it lies inside that animation.
                if (animationFrames != null && SelectedAnim != null && SelectedAnim.Unassigned == false && SelectedAnimationIndex < animationFrames.Count)
                {
                    selectedAnimation = animationFrames[SelectedAnimationIndex];
                    if (m_currentFrame >= 0 && m_currentFrame < animationFrames[SelectedAnimationIndex].frames.Count)
                    {
                        selectedFrameIndex = m_currentFrame;
                        selectedFrameResourceID = (int)animationFrames[SelectedAnimationIndex].frames[m_currentFrame];
                    }
                }

                OnFrameSelected.Throw(selectedAnimation, selectedFrameIndex, selectedFrameResourceID);
            }
        }

        /// <summary>
        /// Returns the index of the animation containing the specified frames panel
        /// </summary>
        public int GetListIndex(TileSetEditor_AnimationFrames _display)
        {
            // FindIndex gives -1 when no entry owns the given frames panel.
            return m_animations.FindIndex(_x => _x.AnimationFrames == _display);
        }

        /// <summary>
        /// Returns the index of the animation containing the specified play animation frame
        /// </summary>
        public int GetListIndex(TileSetEditor_PlayAnimationFrame _display)
        {
            // FindIndex gives -1 when no entry owns the given play-animation frame.
            return m_animations.FindIndex(_x => _x.PlayAnimationFrame == _display);
        }

        #region Data
        #region Anims State
        /// <summary>
        /// True while any entry's play button is pressed; set only by UpdatePlayAnimation.
        /// </summary>
        private bool m_playanimation;
        /// <summary>
        /// Set when playback turns on or off; Animations_Process measures elapsed time from it.
        /// </summary>
        private DateTime m_playanimation_starttime;
        #endregion
        #region Mouse
        // Mouse state
        private bool m_dragFrame;
        /// <summary>
        /// Set by a left click on an entry and cleared by the first mouse move without the left
        /// button.
        /// </summary>
        private bool m_mouseDown;

        // UI Elements
        private ScrollPanel m_animScrollPanel;
        private StackPanel m_animList;
        #endregion
        #region Data
        /// <summary>
        /// Written through SelectedAnimationIndex, except in UpdateAnimations, which changes it
        /// directly to avoid restyling.
        /// </summary>
        int m_selectedindex = INVALID_ANIM_INDEX;
        /// <summary>
        /// Index-matched to the tileset's animations, with the unassigned entry, if any, at the
        /// end.
        /// </summary>
        private List<TileAnimationInfo> m_animations;
        #endregion
        #region Selection state
        private Int32 m_currentFrame;

        #endregion
        #region Model Objects
        // The tileset that the anim editor will be manipulating
        protected GMTileSet m_tileset;
        #endregion

        /// <summary>
        /// Removed in Destroy to detach Animations_Process from the window manager.
        /// </summary>
        private SystemWeakEventRegistration<ProcessEvent> m_registration_Animations_Process;
        #endregion
    }
}
