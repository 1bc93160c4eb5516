/*
 * Adds the context-menu actions of a sequence editing canvas, the track edits behind them, and a
 * few state properties. Right-clicking a selection builds a menu that is only shown when something
 * other than the backdrop is selected. Most of its actions wrap their track or keyframe changes in
 * OnBeforeModifySequence, one DoUndoableRecord block and OnAfterModifySequence. Grouping moves the
 * chosen tracks under a new group track and then calls ReParentTrack on each one, outside the undo
 * block. ReParentTrack rewrites the moved track's position and orientation keys so the content
 * stays where it was on screen. The render flags and the grid settings key are also kept here.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Pieces;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Sequences;
using SolbeTec.Dispatches;
using SolbeTec.GUI.Dispatches;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Utils;


namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    /// <summary>
    ///     Canvas for editing the layout of a sequence.
    ///
    ///     Includes methods for manipulating canvas items.
    /// </summary>
    public partial class SequenceCanvas : CanvasArea, ICanvasElement, ISmartGuideClient
    {
        /// <summary>
        ///     Set local positions and index of moved tracks to ensure they visually appear to stay still, when reparenting
        /// </summary>
        /// <param name="childTrack"></param>
        public void ReParentTrack(GMBaseTrack childTrack)
        {
            // Only resource and group tracks carry the position and orientation sub-tracks handled
            // below, so any other track type is left unchanged.
            if (childTrack is GMResourceTrack == false && childTrack is GMGroupTrack == false)
            {
                return;
            }

            // A track with no owner has no parent to measure against, so no keys are rewritten.
            if (childTrack.Owner == null)
            {
                return;
            }

            // Owner is the parent the track has now; it counts as a parent here only when it is a
            // resource or group track, otherwise it stays null and identity is used for it.
            GMBaseTrack newparent = childTrack.Owner as GMResourceTrack;
            newparent = newparent != null ? newparent : childTrack.Owner as GMGroupTrack;

            // prevParent is read from the adapter, so the old parent must be recorded there before
            // the move for this compensation to have anything to undo.
            IChangeable prevparentChangeable = childTrack.adapter<GMTrackAdapter>().prevParent;
            GMBaseTrack prevparent = prevparentChangeable as GMResourceTrack;
            prevparent = prevparent != null ? prevparent : prevparentChangeable as GMGroupTrack;

            // A parent with no canvas item, or no parent at all, falls back to the identity matrix
            // below, so that side adds no offset or rotation.
            CanvasItem ciNew = newparent != null ? FindCanvasItem(newparent) : null;
            CanvasItem ciPrev = prevparent != null ? FindCanvasItem(prevparent) : null;

            // Despite its name, this holds the matrix of the current owner (ciNew), and
            // newParentMatrix holds the previous parent's; the formula below depends on that
            // assignment.
            Matrix4 oldParentMatrix = Matrix4.Identity;
            if (ciNew != null)
            {
                oldParentMatrix = ciNew.ClientToChildMatrix;
            }
            Matrix4 newParentMatrix = Matrix4.Identity;
            if (ciPrev != null)
            {
                newParentMatrix = ciPrev.ClientToChildMatrix;
            }
            //Extract the rotation degrees from each matrix;
            float rotdegreesOld = ExtractRotDegrees(oldParentMatrix);
            float rotdegreesNew = ExtractRotDegrees(newParentMatrix);

            // finalTransform is the previous parent's matrix times the inverse of the current
            // parent's, and it is applied to every position key below.
            oldParentMatrix.Invert();
            Matrix4 finalTransform = newParentMatrix * oldParentMatrix;

            // Worked example: if the previous parent's matrix gives 30 degrees and the current one
            // 10, the difference is 20, and an orientation key of 45 becomes 65.
            float rotDegreeDiff = rotdegreesNew - rotdegreesOld;

            //loop through the modified track, transforming 
            try
            {
                // Iterates the sub-tracks of the moved track; only real-valued tracks named
                // Position or orientation are rewritten, and all other sub-tracks are skipped.
                foreach (GMBaseTrack t in childTrack.tracks)
                {
                    GMRealTrack childRealTrack = t as GMRealTrack;
                    if (childRealTrack != null)
                    {
                        if (t.builtinName == eBuiltinTrack.Position)
                        {
                            // Edits go into a clone made by CloneForUndoable and are then swapped
                            // in through the adapter, rather than editing the live store in place.
                            KeyframeStore<RealKeyframe> newstore =
                                childRealTrack.keyframes.CloneForUndoable(t) as KeyframeStore<RealKeyframe>;
                            // These are declared outside the loop, so a key missing its x or y
                            // channel is transformed with the value carried over from the previous
                            // key, or 0 on the first key.
                            float valuex = 0, valuey = 0;
                            foreach (Keyframe<RealKeyframe> keyframe in newstore.Keyframes)
                            {
                                RealKeyframe x = keyframe.GetValue(0);
                                RealKeyframe y = keyframe.GetValue(1);

                                if (x != null) valuex = x.RealValue;
                                if (y != null) valuey = y.RealValue;

                                CanvasItem.Transform(finalTransform, ref valuex, ref valuey);
                                if (x != null) x.RealValue = valuex;
                                if (y != null) y.RealValue = valuey;

                            }

                            // The cached values are cleared after the store is replaced so they
                            // are worked out again from the new keys.
                            childRealTrack.adapter<GMRealTrackAdapter>()
                                ?.setKeyframeStore(newstore);
                            childRealTrack.adapter<GMRealTrackAdapter>()
                                ?.clearCache();
                        }
                        else if (t.builtinName == eBuiltinTrack.orientation)
                        {
                            KeyframeStore<RealKeyframe> newstore =
                                childRealTrack.keyframes.CloneForUndoable(t) as KeyframeStore<RealKeyframe>;
                            foreach (Keyframe<RealKeyframe> keyframe in newstore.Keyframes)
                            {
                                // Only channel 0 of the orientation track is shifted; the
                                // difference is added to it as a flat number of degrees, with no
                                // wrapping to a fixed range.
                                float valuez = keyframe.GetValue(0).RealValue;
                                valuez += rotDegreeDiff;

                                keyframe.GetValue(0).RealValue = valuez;

                            }
                            childRealTrack.adapter<GMRealTrackAdapter>()?.setKeyframeStore(newstore);
                            childRealTrack.adapter<GMRealTrackAdapter>()?.clearCache();
                        }
                    }
                }
            }
            catch (NullReferenceException e)
            {
                // A null anywhere in the loop ends the rewrite at that point: any sub-tracks
                // already replaced keep their new keys, the rest keep their old ones, and the
                // error only goes to the console.
                System.Console.WriteLine("Error reparenting {0}, {1}", childTrack.ToString(), e.Message);
            }
        }

        /// <summary>
        /// Displays the canvas' context menu.
        /// </summary>
        private void ShowContextMenu(float childx, float childy)
        {
            // A plugin that shows its own menu takes the place of the canvas menu completely.
            if (EnableContextMenu == false) return;

            if (ShowPluginContextMenu()) return;

            ContextMenu canvasMenu = new ContextMenu();
            bool allowTranslate = false;
            bool allowRotate = false;
            bool allowScale = false;
            bool goodTrackTree = true;
            bool goodResources = true;

            // parentsOnly is the selection filtered by SequenceHelper.FilterOutChildren, keyed on
            // each item's track. Grouping and track removal use it, while recording and key
            // removal use the full selection.
            List<CanvasItem> selected = GetSelected().ToList();
            IList<CanvasItem> parentsOnly;
            if (selected.Count > 0 && selected.Contains(canvasBackdropImage) == false)
            {
                parentsOnly =
                    SequenceHelper.FilterOutChildren(selected, ci => ci.Track).ToArray();
                GMBaseTrack prevparent = null;
                GMBaseTrack prevprevparent = null;
                bool hasMultipleSharedParents = false;

                foreach (CanvasItem selection in selected)
                {
                    // Each allow flag is ORed across the selection, so a record entry is enabled
                    // if at least one selected item allows that transform.
                    allowTranslate |= selection.AllowTranslate;
                    allowRotate |= selection.AllowRotate;
                    allowScale |= selection.AllowScale;

                    // Once any selected item has no resource, or one from another project,
                    // goodResources stays false and the remaining items are not checked.
                    if (goodResources)
                    {
                        ResourceBase resource = selection.GetResourceId();
                        if (resource == null || resource.project != Sequence.project)
                        {
                            goodResources = false;
                        }
                    }

                    // create a group for all selected tracks if: they all belong to the sequence, 
                    // or they all belong to the same parent track, or they all belong to parent tracks which have the same parent containing them
                    if (goodTrackTree)
                    {
                        // The first item that matches becomes the anchor: its parent becomes
                        // prevparent and its own track becomes prevprevparent. Later items pass if
                        // they share that parent. Example: anchor at top level, with a null
                        // parent; a second item inside group G is not a child of the anchor, so
                        // goodTrackTree becomes false and grouping is disabled.
                        if (selection.Track.adapter<GMTrackAdapter>().parentTrack == prevparent || (hasMultipleSharedParents == false && selected.All(c => selection.Track.adapter<GMTrackAdapter>().isChildOf(c.Track)==false)))
                        {
                            hasMultipleSharedParents = true;
                            prevprevparent = selection.Track;
                            prevparent = selection.Track.adapter<GMTrackAdapter>().parentTrack;
                        }
                        else if(hasMultipleSharedParents &&
                                 selection.Track.adapter<GMTrackAdapter>().parentTrack != null &&
                                 !selection.Track.adapter<GMTrackAdapter>().isChildOf(prevprevparent))
                        { goodTrackTree = false; }
                    }
                }
            }
            else
            {
                //don't show right click when nothing or the backdrop is selected
                return;
            }

            {
                // The three record entries run on the full selection; each is disabled when no
                // selected item allows that transform.
                ContextMenu recordMenu = canvasMenu.AddLocalisedSubMenu("SequenceCanvas_Menu_Record");
                MenuEntry translate = recordMenu.AddLocalisedEntry("SequenceCanvas_Menu_RecordTranslation", () => RecordAllTranslations(selected));
                MenuEntry scale = recordMenu.AddLocalisedEntry("SequenceCanvas_Menu_RecordScale", () => RecordAllScales(selected));
                MenuEntry rotation = recordMenu.AddLocalisedEntry("SequenceCanvas_Menu_RecordRotation", () => RecordAllRotations(selected));
                translate.Active = allowTranslate;
                scale.Active = allowScale;
                rotation.Active = allowRotate;
            }
            
            canvasMenu.AddSeparator();

            // The group action is bound to parentsOnly; when the selection fails the track-tree
            // check, the entry is disabled and gets an explanatory tooltip.
            MenuEntry groupMenu = canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_GroupSelected", () => GroupSelected(parentsOnly));
            groupMenu.Active = goodTrackTree;
            if (!goodTrackTree)
            {
                groupMenu.ToolTipLocalisationCaption = "SequenceCanvas_Menu_CannotGroupSelected_Tooltip";
            }
            canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_Rename", null, "Rename", BeginRename);
            canvasMenu.AddSeparator();

            // Hit-testing uses the child-space coordinates passed in, so this lists every item
            // under the cursor and not just the selected ones.
            IList<CanvasItem> itemsUnderCursor = GetItemsUnderCursor(childx, childy);
            {
                List<CanvasItem> selectedItemsUnderCursor = itemsUnderCursor.Where(i => i.IsSelected).ToList();
                // The lambda reads element 0 of the selected-under-cursor list, and the entry is
                // disabled when that list is empty.
                MenuEntry findInDopeSheetMenu = canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_FindInDopeSheet",
                    () => FindInDopeSheet(selectedItemsUnderCursor[0]));
                if(selectedItemsUnderCursor.Count == 0)
                {
                    findInDopeSheetMenu.Active = false;
                }

                SubMenuEntry findInDopeSheetSubMenu = canvasMenu.AddLocalisedSubMenuEntry("SequenceCanvas_Menu_FindOtherInDopeSheet", null);
                // The "find other" submenu only lists items when more than one item is under the
                // cursor; items without a track get no entry.
                if (itemsUnderCursor.Count > 1)
                {
                    foreach (CanvasItem item in itemsUnderCursor)
                    {
                        CanvasItem ci = item;
                        if (item?.Track != null)
                        {
                            AddTrackEntry(findInDopeSheetSubMenu.SubMenu, item,
                                () => FindInDopeSheet(ci));
                        }
                    }
                }
                else
                {
                    findInDopeSheetSubMenu.Active = false;
                }
            }

            canvasMenu.AddSeparator();

            {
                SubMenuEntry selectSubMenu = canvasMenu.AddLocalisedSubMenuEntry("SequenceCanvas_Menu_Select", null);
                if (itemsUnderCursor.Count > 1)
                {
                    foreach (CanvasItem item in itemsUnderCursor)
                    {
                        CanvasItem ci = item;
                        if (ci?.Track != null)
                        {
                            // Unless the "Select Multiple" hotkey is held, the chosen item is
                            // passed to DeselectAll before it is selected, so that choice replaces
                            // the current selection.
                            AddTrackEntry(selectSubMenu.SubMenu, ci, () =>
                            {
                                if (!Hotkey.IsPressed("Select Multiple"))
                                {
                                    this.DeselectAll(ci);
                                }
                                SelectItem(ci);
                            });
                        }
                    }
                }
                else
                {
                    selectSubMenu.Active = false;
                }
            }

            canvasMenu.AddSeparator();

            // Remove deletes only the keyframes of the selected items; Remove Tracks deletes whole
            // tracks from parentsOnly.
            canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_Remove", () => RemoveKeys(selected));
            canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_RemoveTracks", () => RemoveTracks(parentsOnly));

            canvasMenu.AddSeparator();

            MenuEntry selectItemMenuEntry = null;
            // A single selected item with an asset-type entry gets an entry labelled with its
            // type's singular name; in every other case the generic Open Editor label is used.
            if (goodResources && selected.Count == 1)
            {
                IDEAssetData data = IDEAssetData.GetData(selected.First().GetResourceId().resourceType);
                if (data != null)
                {
                    string resourceTypeName = Language.GetString(data.singularName);
                    string tooltip = "Inspector_OpenAssetTypeEditor";
                    object[] tokens = { resourceTypeName };
                    selectItemMenuEntry = canvasMenu.AddEntry(Language.GetString(tooltip, tokens), OpenResourceEditors);
                }
            }

            if (selectItemMenuEntry == null)
            {
                selectItemMenuEntry =
                    canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_OpenEditor", OpenResourceEditors);
            }

            // Whichever label was chosen, the entry is enabled only when every selected item has a
            // resource from this project.
            selectItemMenuEntry.Active = goodResources;

            canvasMenu.AddLocalisedEntry("SequenceCanvas_Menu_OpenInspector", OpenResourceInspector);

            if (canvasMenu.EntryCount > 0)
            {
                canvasMenu.ActivateMenuAtMousePos(this, false);
            }
        }
        
        /// <summary>
        /// Reads the selection when clicked, not the list captured when the menu was built, and
        /// skips items without a resource or with one from another project.
        /// </summary>
        private void OpenResourceEditors()
        {
            foreach (CanvasItem c in GetSelected())
            {
                ResourceBase resource = c.GetResourceId();
                if (resource != null && resource.project == Sequence.project)
                {
                    ResourcesHelper.OpenResourceEditor(resource);
                }
            }
        }

        /// <summary>
        /// Only the first selected item with a non-null inspectable decides which resource the
        /// inspector opens. The rest of the selection is then passed on through InspectSelection.
        /// </summary>
        private void OpenResourceInspector()
        {
            IEnumerable<IInspectable> inspectables = SelectionsWithoutDestroyed.Select(_item => _item.InspectableObject).Where(_obj => _obj != null);
            if (inspectables.Any())
            {
                ResourceBase resource = inspectables.First().Resource;
                if (resource != null)
                {
                    InspectorManager.OpenInspector(resource);
                    InspectSelection();
                }
            }
        }

        private static void AddTrackEntry(ContextMenu _menu, CanvasItem _item, ButtonClick _action)
        {
            // The label falls back to "???" when the item or its track is missing; selected items
            // get a distinct label style so they stand out in the list.
            MenuEntry findInDopeSheetMenu = _menu.AddEntry(_item?.Track?.name ?? "???", _action);
            if (_item.IsSelected)
            {
                findInDopeSheetMenu.LabelGadget.StyleName = "selected_canvas_item_label";
            }
        }

        private void FindInDopeSheet(CanvasItem _canvasItem)
        {
            OnFindInDopeSheet.Throw(_canvasItem);
        }

        /// <summary>
        /// Call <see cref="OnRenameTrack"/>, allowing the owner of this to rename a specific track  
        /// </summary>
        private void BeginRename()
        {
            // Without listeners there is no one to do the rename, so nothing is raised.
            if (OnRenameTrack.HasNoListeners)
            {
                return;
            }

            // Only the first selected item is sent for renaming; the break ends the loop after one
            // raise.
            foreach (CanvasItem selection in GetSelected())
            {
                OnRenameTrack.Throw(selection);
                break;
            }
        }

        /// <summary>
        /// Creates a group track and rearranges items so they are no longer directly on the sequence or a nested track
        /// </summary>
        /// <param name="items"></param>
        private void GroupSelected(IList<CanvasItem> items)
        {
            // Expects at least one item, since items[0] decides where the new group is inserted.
            OnBeforeModifySequence.Throw();
            List<GMBaseTrack> childTracks = new List<GMBaseTrack>();
            DoUndoableRecord(true, () =>
            {
                // The first item's parent is where the group goes: another track if it has one,
                // otherwise the sequence itself, in which case seq is set.
                var parenttrack = items[0].Track.adapter<GMTrackAdapter>().parentTrack;
                var seq = parenttrack == null ? items[0].Track.adapter<GMTrackAdapter>().getParentSequence() : null;
                // The group takes the lowest current index among the items, so it appears where
                // the topmost grouped track was. Example: items at indices 4 and 2 put the group
                // at index 2.
                int index = items.Min(i => i.Track.adapter<GMTrackAdapter>().indexInParent()); //get the position of the first track, so we can insert our group 
                // If no group can be created, the block does nothing and childTracks stays empty,
                // so no reparenting happens afterwards.
                GMBaseTrack group = SequenceExtensionManager.CreateGroup();
                if (group != null)
                {
                    group.name = Language.GetString("SequenceTrackGroupName");
                    if (parenttrack != null)
                    {
                        parenttrack.adapter<GMTrackAdapter>().insertTrack(group, index);
                    }
                    else
                    {
                        seq.adapter<GMSequenceAdapter>().insertTrack(group, index);
                    }

                    // Without a dopesheet colour provider the group and its children are coloured
                    // red.
                    Colour newtrackcolour = DopesheetGetNextColour != null ? DopesheetGetNextColour() : Colour.Red;
                    group.adapter<GMTrackAdapter>().setTrackColour(newtrackcolour);
                    // The post-create hook runs only for top-level groups, because seq is null
                    // when the group goes under a parent track.
                    seq?.adapter<GMSequenceAdapter>().onPostTrackCreate(group.GetType(), group);
                    // Keying by index in the parent sorts the tracks into their current order.
                    // Items that share an index keep their selection order.
                    List<KeyValuePair<int, GMBaseTrack>> fromdict = new List<KeyValuePair<int, GMBaseTrack>>(items.Count);
                    foreach (CanvasItem item in items)
                    {
                        fromdict.Add(new KeyValuePair<int, GMBaseTrack>(item.Track.adapter<GMTrackAdapter>().indexInParent(), item.Track));
                    }
                    var fromarray = fromdict.OrderBy(k => k.Key).ToArray();

                    // The group is positioned at the midpoint of its future children before they
                    // are moved under it.
                    GroupTrackHelper.PositionGroupTrackToMidPoint(group as GMGroupTrack,
                        fromarray.Select(t => t.Value).ToList(), this);

                    //remove all the tracks first, so inserting them into position works
                    foreach (var kv in fromarray)
                    {
                        if (index == int.MaxValue) index = kv.Key;
                        // Each track is detached with removeFromParent(false) before addTracks, so
                        // no track is held by two parents at once.
                        kv.Value.adapter<GMTrackAdapter>().removeFromParent(false);
                    }

                    // Children are added in index order, so their stacking inside the group
                    // matches their previous order in the parent.
                    group.adapter<GMTrackAdapter>().addTracks(fromarray.Select(l => l.Value));
                    foreach (var kv in fromarray)
                    {
                        kv.Value.adapter<GMTrackAdapter>()?.setTrackColour(newtrackcolour);
                    }

                    // The sorted tracks are copied out of the undo lambda so they can be
                    // reparented once the record has closed.
                    childTracks = fromarray.Select(t => t.Value).ToList();
                }
            });

            foreach (var track in childTracks)
            {
                // ReParentTrack converts each child's keys from its previous parent's space into
                // the new group's, so the children keep their on-screen placement.
                ReParentTrack(track);
            }

            // The sequence is redisplayed at the current head position so the canvas shows the new
            // group before listeners are told the edit is done.
            this.DisplaySequence(Sequence.headPosition);
            OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Delete any selected tracks in the dopesheet
        /// </summary>
        /// <param name="selected"></param>
        public void RemoveTracks(IList<CanvasItem> selected)
        {
            OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                // Each track is removed from its parent track if it has one, otherwise from its
                // sequence; a track with neither is skipped because of the null-conditional call.
                foreach (CanvasItem selection in selected)
                {
                    var gmGroupTrack = selection.Track.adapter<GMTrackAdapter>().parentTrack;
                    if (gmGroupTrack != null)
                    {
                        gmGroupTrack.adapter<GMTrackAdapter>().removeTrack(selection.Track, true);
                    }
                    else
                    {
                        selection.Track.adapter<GMTrackAdapter>().getParentSequence()
                            ?.adapter<GMSequenceAdapter>().removeTrack(selection.Track,true);
                    }
                }
            });

            OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Removes keys, not tracks
        /// </summary>
        /// <param name="selected"></param>
        private void RemoveKeys(IList<CanvasItem> selected)
        {
            OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                foreach (CanvasItem selection in selected)
                {
                    // Items without a keyframe, such as whole-track selections, are skipped; only
                    // the keyframe at that key is removed from its track.
                    if (selection.Keyframe != null)
                    {
                        selection.Track.adapter<GMTrackAdapter>().removeKeyframe(selection.Keyframe.Key, true);
                    }
                }
            });

            OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Sets each track in selected to record movement.
        /// </summary>
        /// <param name="selected"></param>
        private void RecordAllTranslations(IList<CanvasItem> selected)
        {
            OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                // Every selected item is told to record, even those whose flag disallows
                // translation; the menu entry is only disabled when none allow it.
                foreach (CanvasItem selection in selected)
                {
                    selection.SaveDeltaPosition(true);
                }
            });
            OnAfterModifySequence.Throw();

        }

        /// <summary>
        /// Sets each track in selected to record scaling.
        /// </summary>
        /// <param name="selected"></param>
        private void RecordAllScales(IList<CanvasItem> selected)
        {
            OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                // As with translations, all items are recorded inside one undo record, so a single
                // undo reverts the whole batch.
                foreach (CanvasItem selection in selected)
                {
                    selection.SaveDeltaScale(true);
                }
            });
            OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Sets each track in selected to record rotation.
        /// </summary>
        /// <param name="selected"></param>
        private void RecordAllRotations(IList<CanvasItem> selected)
        {
            OnBeforeModifySequence.Throw();
            DoUndoableRecord(true, () =>
            {
                // Rotation recording runs on every selected item in one undo record, like the
                // translation and scale recording above.
                foreach (CanvasItem selection in selected)
                {
                    selection.SaveDeltaRotation(true);
                }
            });
            OnAfterModifySequence.Throw();
        }

        /// <summary>
        /// Causes the next render call to update internal stuff about the sequence 
        /// </summary>
        public bool RequireRenderItems
        {
            // This and RequireRenderEditor both read and write the same base RequireRender flag,
            // so setting either one to true marks the canvas for rendering.
            get => base.RequireRender;
            set
            {
                // Writing only on change avoids setting the base flag again when it already has
                // the value.
                if (base.RequireRender != value)
                {
                    base.RequireRender = value;
                }

                // Setting false clears the shared flag as well, which also clears what
                // RequireRenderEditor reports.
                if (value)
                {
                    RequireRenderEditor = true;
                }
            }
        }

        /// <summary>
        /// Causes the next render call to update the editor part of the view, split off from the main updates
        /// </summary>
        public bool RequireRenderEditor
        {
            get => base.RequireRender;
            set
            {
                if (base.RequireRender != value)
                {
                    base.RequireRender = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the default text track font.
        /// </summary>
        public GMFont DefaultTextTrackFont { get; set; }

        /// <summary>
        ///     Whether the current edit mode is for the debug UI.
        /// </summary>
        public static bool IsDebugMode { get; set; }

        /// <summary>
        ///     Gets the colour to use when an item has been selected by clicking in the case that the
        ///     canvas is being used as an inspector.
        /// </summary>
        public static Colour InspectorSelectColour { get; private set; }

        /// <summary>
        ///     Gets the texture which is used for the background.
        /// </summary>
        public TextureRef BackgroundTex => m_background;

        /// <summary>
        ///     Gets a reference to the "Toggle Transform Gizmos" button.
        /// </summary>
        public Button ToggleGizmosButton => m_btnToggleGizmos;

        /// <summary>
        ///     Gets the transform gizmo mode.
        /// </summary>
        public eTransformGizmo TransformGizmoMode => m_toggleTransformGizmosTool.CurrentGizmo;

        /// <summary>
        ///     Gets or sets whether the text tool is in use.
        /// </summary>
        public bool TextToolActive
        {
            // Reads false and ignores writes when the text tool button does not exist.
            get => m_btnToggleTextTool?.Pressed == true;
            set {
                if (m_btnToggleTextTool != null)
                {
                    m_btnToggleTextTool.Pressed = value;
                }
            }
        }

        /// <summary>
        ///     Gets a reference to this canvas' grid settings.
        /// </summary>
        public GridSettings GridSettings { get; private set; }

        /// <summary>
        ///     Sets the key for writing/reading the grid settings
        /// </summary>
        private string GridSettingsKey
        {
            // The getter returns the prefixed form, so reading the key and assigning it back would
            // add the prefix a second time.
            get => m_gridSettingsKey;
            set
            {
                // Null or empty keys are ignored, as is any key set before GridSettings exists.
                if (GridSettings != null && string.IsNullOrEmpty(value) == false)
                {
                    // Example: "Seq1" becomes "SequenceCanvas:Seq1"; setting "Seq1" again matches
                    // the stored key and does not reload the settings.
                    string newKey = "SequenceCanvas:" + value;
                    if (newKey != m_gridSettingsKey)
                    {
                        m_gridSettingsKey = newKey;

                        // when switching between sequence tabs, settings are loaded for the new sequence
                        GridSettingsCache.LoadSettings(m_gridSettingsKey, GridSettings);
                        // The zoom widget's grid button is synced with the loaded settings so its
                        // pressed state matches whether the grid is shown.
                        if (ZoomWidget?.GridToggleButton != null)
                        {
                            ZoomWidget.GridToggleButton.Pressed = GridSettings.DisplayGrid;
                        }
                    }
                }
            }
        }
    }
}
