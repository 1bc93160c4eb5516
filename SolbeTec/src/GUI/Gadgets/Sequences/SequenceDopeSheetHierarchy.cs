/*
 * Presents a sequence's track tree as an editable hierarchy panel. It builds one row gadget per
 * track model, paints row backgrounds and drop highlights, judges whether dragged resources or
 * tracks may land on a row, and turns accepted resource drops into new resource tracks inside
 * undoable actions. A right-click builds a context menu of clipboard, grouping, rename and
 * extension commands, and helper methods fill parameter and tag menus that add parameter tracks or
 * modifiers to the selected tracks. Width reporting takes two steps: the hierarchy-changed handler
 * picks the widest visible item and raises a flag, and the post-layout handler later reports that
 * width through OnHierarchyMinWidthChanged. Other public methods find a track's row through
 * m_nodeMap and forward key-editor deltas, modified status and current values to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// Rows are found in two ways: m_nodeMap maps a track to its tree node, and
    /// GetHierarchyItemFromNode maps a node to its row gadget, which is cast to
    /// SequenceDopeSheetHierarchyItem.
    /// </summary>
    public class SequenceDopeSheetHierarchy : DopeSheetHierarchyPanel
    {
        /// <summary>
        /// Receives the minimum width the hierarchy needs: the widest visible item's minimum width
        /// plus that item's x position relative to the layout.
        /// </summary>
        public delegate void OnHierarchyMinWidthChangedDelegate(float _minWidth);

        readonly SequenceDopeSheet m_dopesheet;
        /// <summary>
        /// Cached from the dope sheet when the panel is built, then passed to modifier editors and
        /// to extension context menus.
        /// </summary>
        readonly IWindowInterface m_interface;
        /// <summary>
        /// Holds at most one "parameter added" success dialog: showing a new one closes the old one
        /// first, and the dialog's destroyed handler sets this back to null.
        /// </summary>
        MessageDialog m_paramDialog;

        /// <summary>
        /// Visible item with the largest computed minimum width; it is reset and chosen again on
        /// every hierarchy change.
        /// </summary>
        SequenceDopeSheetHierarchyItem m_maxWidthItem;
        /// <summary>
        /// Set by TrackPanel_OnHierarchyChanged and cleared only once TrackPanel_PostLayoutUpdated
        /// has reported a width.
        /// </summary>
        bool m_hierarchyChanged;

        [CSS("separator_colour", "separator colour of this widget", eCSSMode.Style)]
        public Colour SeparatorColour { get; set; }

        /// <summary>
        /// Fired from TrackPanel_PostLayoutUpdated, after layout has given m_maxWidthItem a screen
        /// position.
        /// </summary>
        public WeakEventStruct<OnHierarchyMinWidthChangedDelegate> OnHierarchyMinWidthChanged = new WeakEventStruct<OnHierarchyMinWidthChangedDelegate>();

        /// <summary>
        /// Hooks every handler in the constructor, so the panel reacts to mouse, change, render,
        /// drop and layout events for its whole life.
        /// </summary>
        public SequenceDopeSheetHierarchy(SequenceDopeSheet _dopesheet)
        {
            m_dopesheet = _dopesheet;
            m_interface = m_dopesheet.WindowInterface;

            OnMouseUp.DoEveryTime(MouseReleased);
            OnChanged.DoEveryTime(TrackPanel_OnHierarchyChanged);
            OnClientRender.DoEveryTime(TrackPanel_OnClientRender);

            OnReceiveDroppedGadget.DoEveryTime(OnDroppedGadget);
            OnPostLayoutUpdate.DoEveryTime(TrackPanel_PostLayoutUpdated);

            StyleName = "sequence_dope_sheet_hierarchy";

            // Decides whether a drag may enter the panel at all; per-row checks happen later in
            // TestTreeNodeDragGadget.
            OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _gadgets, float _mx, float _my) =>
            {
                if (ReadOnly)
                    return false;

                if (_gadgets == null)
                    return false;

                // The first gadget tagged with a resource or a dope sheet model decides the
                // result; gadgets carrying any other tag are skipped.
                foreach (GUIBase g in _gadgets)
                {
                    // GM Resources
                    if (g.Tag is ResourceBase resource)
                    {
                        // Only sensible resources can be added to the sequence...
                        if (!SequenceExtensionManager.IsTypeSupported(resource.GetType()))
                            return false;

                        // Check validity for the sequence as a whole
                        if (!m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(resource))
                            return false;

                        // A resource that passes both checks accepts the whole drag without
                        // looking at the remaining gadgets.
                        return true;
                    }

                    // Sequence resources
                    if (g.Tag is IDopeSheetModel)
                        return true;
                }

                // Reached when no gadget carried a resource or model, including an empty list.
                return false;
            });
        }

        /// <summary>
        /// Extends the base row test: if the base accepts, that is final; otherwise the first
        /// gadget that is not a curve passed over on a non-parameter row decides.
        /// </summary>
        protected override bool TestTreeNodeDragGadget(IDopeSheetModel _node, List<GUIBase> _gadgets, float _mx, float _my)
        {
            if (base.TestTreeNodeDragGadget(_node, _gadgets, _mx, _my))
                return true;

            foreach (GUIBase g in _gadgets)
            {
                // GM Resources
                if (g.Tag is ResourceBase resource)
                {
                    // An anim curve can only go onto a parameter track row; on any other row this
                    // gadget is skipped and the next one is tested.
                    if (resource is GMAnimCurve curve)
                    {
                        // Only keyframed params can support anim curves, and so can their subtracks
                        if (_node.Resource is not GMParameterTrack parameterTrack)
                            continue;

                        // Must be able to set this when dragging
                        return parameterTrack.adapter<GMParameterTrackAdapter>().supportsAnimCurve(curve, true);
                    }

                    // Only sensible resources can be added to the sequence...
                    if (!SequenceExtensionManager.IsTypeSupported(resource.GetType()))
                        return false;

                    // Check validity for the sequence as a whole
                    if (!m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(resource))
                        return false;

                    // A supported resource becomes a child track, so it is accepted only when the
                    // target row takes children.
                    return _node.AllowChildren;
                }

                // Any tag other than a resource or a track model rejects the drop on this row.
                if (g.Tag is not SequenceTrackModel trackNode)
                    return false;

                // Check source/dest validity, template is compatible etc
                GMBaseTrack sourceTrack = trackNode.Resource;
                GMBaseTrack destTrack = _node.Resource;

                // A dragged track model is moved onto the target, so the extension manager checks
                // the source and destination tracks as a pair.
                return SequenceExtensionManager.TrackTransferIsValid(sourceTrack, destTrack);
            }

            // Reached for an empty gadget list, or when every gadget was a curve passed over on a
            // non-parameter row.
            return false;
        }

        public TreeViewNode GetTreeViewNodeForTrack(GMBaseTrack _track)
        {
            // TryGetValue leaves node null when the track has no row, so callers must handle null.
            m_nodeMap.TryGetValue(_track, out TreeViewNode node);
            return node;
        }

        public SequenceDopeSheetHierarchyItem GetHierarchyItemForTrack(GMBaseTrack _track)
        {
            TreeViewNode node = GetTreeViewNodeForTrack(_track);
            if (node == null)
                return null;

            // The as cast yields null when the row gadget is not a SequenceDopeSheetHierarchyItem.
            return GetHierarchyItemFromNode(node) as SequenceDopeSheetHierarchyItem;
        }

        public override void ShowContextMenu(GUIBase _hierarchyItem)
        {
            // A fresh menu is built on each request, so its entries always reflect the current
            // selection.
            ContextMenu = new ContextMenu();
            CreateContextMenu(ContextMenu, _hierarchyItem);
            ContextMenu.ActivateMenuAtMousePos(this, false);
        }

        void MouseReleased(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (ReadOnly)
                return;

            // Reads the panel's system flags rather than the _buttons argument; passing null makes
            // the menu fall back to the selected tracks.
            if ((SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right)
               ShowContextMenu(null);
        }

        /// <summary>
        /// Creates the row gadget, adds it as a tree node, wires double-click renaming and
        /// registers the node-to-item pair that later lookups rely on.
        /// </summary>
        protected override TreeViewNode CreateTreeViewNode(IDopeSheetModel _node, TreeViewNode _parent, int _index)
        {
            // Child items (in this case only track items) are all SequenceDopeSheetHierarchyItem based
            SequenceDopeSheetHierarchyItem item = (SequenceDopeSheetHierarchyItem)CreateHierarchyItem(_node);

            // Hide key editor, if asked
            if (m_bHideKeyEditors)
                item.HideKeyEditor(true);

            // AddNode runs before the node's style and map entry are set, so the node exists when
            // those steps read it.
            TreeViewNode itemNode = AddNode(item, _parent, _index);
            itemNode.OnMouseLeftDoubleClick.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) => item.DisplayRenamePrompt());
            itemNode.StyleName = item.NodeStyle;

            m_nodeToHierarchyItemMap.Add(itemNode, item);

            // Parameter tracks get an icon showing whether they use a shared anim curve
            if ((_node as SequenceTrackModel)?.Track is GMParameterTrack parameterTrack)
            {
                // Every parameter track row gets the icon; it starts disabled and is enabled only
                // when the adapter reports an external anim curve.
                Image sharedCurveIcon = new Image();
                sharedCurveIcon.StyleName = "shared_curve_icon";
                itemNode.NodePanel.AddChildGadget(sharedCurveIcon, -1);
                item.m_sharedCurveIcon = sharedCurveIcon;
                sharedCurveIcon.RequestDisabled = true;
                if (parameterTrack.adapter<GMParameterTrackAdapter>().hasExternalAnimCurve())
                    sharedCurveIcon.RequestDisabled = false;
            }

            return itemNode;
        }

        /// <summary>
        /// Fills paramMenu in two parts: built-in parameters shared by all tracks, then each track
        /// type's own parameters, with each entry disabled when nothing would be added.
        /// </summary>
        public void AddParametersToContextMenu(ContextMenu paramMenu, GMBaseTrack[] tracks)
        {
            // Tracks and their direct children take part in the undo
            List<GMBaseTrack> undoTracks = new List<GMBaseTrack>();
            // Each chosen track and its direct children are recorded in the undo action, because
            // adding a parameter changes a track's child list.
            foreach (GMBaseTrack undoTrack in tracks)
            {
                undoTracks.Add(undoTrack);
                foreach (GMBaseTrack child in undoTrack.tracks)
                    undoTracks.Add(child);
            }

            // Fixed params
            foreach (SequenceParameter sp in SequenceExtensionManager.GetBuiltInParameters())
            {
                // exists stays true unless some parameter-allowing track lacks the parameter or
                // holds it only as a creation track; for example, track A has "x" and track B does
                // not, so exists becomes false and the entry is enabled.
                bool exists = true;
                foreach (GMBaseTrack t in tracks)
                {
                    if (!t.adapter<GMTrackAdapter>().allowParameters)
                        continue;
                    
                    var check = t.adapter<GMTrackAdapter>().getParameterByName(sp.ParameterName);
                    if (check == null || check.isCreationTrack)
                        exists = false;
                }
                
                // Already present on every relevant track, so the entry is shown greyed out with
                // no action.
                if (exists)
                    paramMenu.AddLocalisedEntry(sp.DisplayName).Active = false;
                else
                    paramMenu.AddLocalisedEntry(sp.DisplayName, () =>
                    {
                        // Records whether any track changed; when none did, the undo step is
                        // thrown away and no dialog appears.
                        bool any = false;

                        if (tracks.Length > 0)
                        {
                            UndoManager.DoUndoableAction("Add parameter", undoTracks, delegate
                            {
                                foreach (GMBaseTrack t in tracks)
                                {
                                    if (!t.adapter<GMTrackAdapter>().allowParameters)
                                        continue;
                        
                                    GMParameterTrack existing = t.adapter<GMTrackAdapter>().getParameterByName(sp.ParameterName);
                                    Type kf = existing != null ? SequenceExtensionManager.GetKeyframeType(existing) : sp.ValueType;
                                    // A missing parameter is added as a new track; an existing
                                    // creation track is promoted in place instead.
                                    if (existing == null)
                                    {
                                        SequenceExtensionManager.AddParameterTrack(t, sp, false);
                                        any = true;
                                    }
                                    else if (existing.isCreationTrack)
                                    {
                                        // Clearing isCreationTrack turns the placeholder into a
                                        // real track; the tracks change notification then lets
                                        // views rebuild before the track is selected.
                                        existing.isCreationTrack = false;
                                        m_dopesheet.Sequence.Throw_Change(nameof(GMSequence.tracks), null);
                                        
                                        m_dopesheet.SelectTrack(existing, false, true, false);
                                        any = true;
                                    }
                                    
                                    // Expands the owning track's row so the new or promoted
                                    // parameter is visible.
                                    ExpandTrackHierarchyItem(t, true);
                                }
                            });
                        }
                        else
                        {
                            // With no tracks given, a standalone track of the parameter's value
                            // type is made, parented to the sequence, and added in its own undo
                            // action.
                            if (SequenceExtensionManager.TryMakeTrack(sp.ValueType, out GMBaseTrack track))
                            {
                                track.parent = m_dopesheet.Sequence;
                                UndoManager.DoUndoableAction("Add parameter track", m_dopesheet.Sequence, delegate
                                {
                                    m_dopesheet.Sequence.adapter<GMSequenceAdapter>().addTrack(track);
                                    any = true;
                                });
                            }
                        }

                        // When nothing was added or promoted, UndoManager.DiscardLastAction is
                        // called and no success dialog is shown.
                        if (!any)
                        {
                            UndoManager.DiscardLastAction();
                            return;
                        }

                        // Cancels any earlier success dialog so that only one stays open.
                        m_paramDialog?.Close(eWindowCloseReason.Cancel);
                        m_paramDialog = MessageDialog.ShowSuccess("Dialog_Success", "SequenceMessage_AddedParameterMsg", new string[1] { sp.ParameterName }, true, "machine.Sequences.Parameter Added Dialog");
                        if (m_paramDialog != null)
                            m_paramDialog.OnDestroyed.DoEveryTime((GUIBase _obj) => { m_paramDialog = null; });
                    });

            }
            // Separates the built-in parameters from the per-type parameter section.
            paramMenu.AddSeparator();

            // A curve or event track
            HashSet<Type> handledParams = new HashSet<Type>();
            foreach (GMBaseTrack track in tracks)
            {
                if (!handledParams.Contains(track.GetType()))
                {
                    handledParams.Add(track.GetType());

                    // Types with no parameter list registered in the extension manager add
                    // nothing.
                    if (SequenceExtensionManager.TryGetParameters(track, out IList<SequenceParameter> parameters))
                    {
                        foreach (SequenceParameter p in parameters)
                        {
                            // Check if we even want this parameter...
                            if (!track.adapter<GMTrackAdapter>().AllowAddParameter(p))
                                continue;

                            // A parameter with a SeparatorName is a heading: a separator plus a
                            // disabled caption, with no action.
                            if (!string.IsNullOrEmpty(p.SeparatorName))
                            {
                                paramMenu.AddSeparator();
                                paramMenu.AddLocalisedEntry(p.SeparatorName).Active = false;
                            }
                            else
                            {
                                bool exists = true;
                                foreach (GMBaseTrack t in tracks)
                                {
                                    if (!t.adapter<GMTrackAdapter>().allowParameters)
                                        continue;

                                    GMParameterTrack paramLookup = t.adapter<GMTrackAdapter>().getParameterByName(p.ParameterName);

                                    // If it's not unique, we test to see if there's space for a subtrack
                                    if (p.IsNonUnique)
                                        exists = !SequenceExtensionManager.TrackCanFitParameter(t, p);

                                    // If it's unique, we test to see if it's a creation track, allowing it to be spawned and taking over.
                                    else if (paramLookup == null || paramLookup.isCreationTrack)
                                        exists = false;
                                }

                                if (exists)
                                    paramMenu.AddLocalisedEntry(p.DisplayName).Active = false;
                                else
                                    paramMenu.AddLocalisedEntry(p.DisplayName, () =>
                                    {
                                        bool any = false;
                                        // The undo action covers the chosen tracks and their
                                        // direct children collected earlier.
                                        UndoManager.DoUndoableAction("Add parameter track", undoTracks, delegate
                                        {
                                            foreach (GMBaseTrack t in tracks)
                                            {
                                                // Tracks whose extension declares no parameter with
                                                // p's built-in track type are skipped.
                                                ISequenceExtension ext = SequenceExtensionManager.GetExtensionForTrackType(t.GetType());

                                                bool support = false;
                                                if (ExtensionSupportsTrackType(ext, p.BuiltInTrackType))
                                                    support = true;
                                                if (!support)
                                                    continue;
                        
                                                if (t.adapter<GMTrackAdapter>().allowParameters)
                                                {
                                                    GMParameterTrack createdTrack = t.adapter<GMTrackAdapter>().getParameterByName(p.ParameterName);
                                                    // Because && binds tighter than ||, this reads as:
                                                    // no such parameter yet, or a non-unique parameter
                                                    // that still has room for a subtrack.
                                                    if (createdTrack == null || p.IsNonUnique && SequenceExtensionManager.TrackCanFitParameter(t, p))
                                                    {
                                                        SequenceExtensionManager.AddParameterTrack(t, p, false);
                                                        any = true;
                                                    }
                                                    else if (createdTrack.isCreationTrack)
                                                    {
                                                        // Promotes the creation track in place, the same as
                                                        // in the built-in section.
                                                        createdTrack.isCreationTrack = false;
                                                        m_dopesheet.Sequence.Throw_Change(nameof(GMSequence.tracks), null);
                                        
                                                        m_dopesheet.SelectTrack(createdTrack, false, true, false);
                                                        any = true;
                                                    }
                                                }
                                                ExpandTrackHierarchyItem(track, true);
                                            }
                                        });

                                        // When nothing changed, the undo action is discarded and
                                        // no dialog is shown.
                                        if (!any)
                                        {
                                            UndoManager.DiscardLastAction();
                                            return;
                                        }

                                        m_paramDialog?.Close(eWindowCloseReason.Cancel);
                                        m_paramDialog = MessageDialog.ShowSuccess("Dialog_Success", "SequenceMessage_AddedParameterMsg", new string[1] { p.ParameterName }, true, "machine.Sequences.Parameter Added Dialog");
                                        if (m_paramDialog != null)
                                            m_paramDialog.OnDestroyed.DoEveryTime((GUIBase _obj) => { m_paramDialog = null; });
                                    });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Offers every modifier that all selected tracks' extensions support; choosing one opens
        /// the modifier's editor, and the tracks change only when that editor calls back.
        /// </summary>
        void AddTagsToContextMenu(SubMenuEntry tagsMenu, ISequenceExtension[] extensions, GMBaseTrack[] tracks)
        {
            foreach (IModifierExtension modifierext in SequenceExtensionManager.GetModifiers())
            {

                IModifier modifier = modifierext.QueryModifierType();

                // See if all the tracks in the selection will accept this modifier

                bool all = true;
                foreach (ISequenceExtension ext in extensions)
                {
                    if (!ext.SupportsModifier(modifier))
                    {
                        all = false;
                        break;
                    }
                }

                if (all)
                {
                    MenuEntry item = tagsMenu.SubMenu.AddLocalisedEntry(modifier.LocalisedName, modifier.Icon, null, () =>
                    {
                        // The undoable change runs inside the completion callback, so cancelling
                        // the editor leaves the tracks unchanged.
                        modifierext.BeginEdit(m_interface, tracks, modifier, () =>
                        {
                            UndoManager.DoUndoableAction("Add tag to selection", tracks, delegate
                            {
                                foreach (GMBaseTrack t in tracks)
                                {
                                    // Each track gets its own deep clone, so the tracks never
                                    // share one modifier instance.
                                    IModifier clone = modifier.DeepClone();
                                    Type trackType = modifier.GetType();
                                    // addModifier is generic, so reflection closes it over the
                                    // modifier's runtime type and invokes it on the track's
                                    // adapter with the clone.
                                    typeof(GMTrackAdapter).GetMethod(nameof(GMTrackAdapter.addModifier)).MakeGenericMethod(trackType).Invoke(t.adapter<GMTrackAdapter>(), new object[] { clone });
                                }
                            });
                        });
                    });
                    item.ToolTipLocalisationCaption = modifier.LocalisedDescription;
                    // Listed but disabled when the extension rejects this particular
                    // multi-selection.
                    if (!modifierext.CanApplyToMultiselection(tracks))
                        item.Active = false;
                }
            }
        }

        /// <summary>
        /// Builds the menu from the current selection; _hierarchyItem is the clicked row, or null
        /// when the click was on empty space.
        /// </summary>
        void CreateContextMenu(ContextMenu _menu, GUIBase _hierarchyItem)
        {
            // A null selection becomes an empty array; each selected model is cast to
            // SequenceTrackModel, so the selection must hold only such models.
            GMBaseTrack[] selectedTracks = m_dopesheet.SelectedTracks?.Select(m => ((SequenceTrackModel)m).Track).ToArray() ?? [];
            // Parallel to selectedTracks: entry i is the extension for track i's type.
            ISequenceExtension[] extensions = selectedTracks.Select(t => SequenceExtensionManager.GetExtensionForTrackType(t.GetType())).ToArray();

            MenuEntry cutEntry = _menu.AddLocalisedEntry("ContextMenu_Cut", "", "Cut", () => SolbeTec.Plugins.Command.execute("sequence_editor_cut"));
            MenuEntry cpyEntry = _menu.AddLocalisedEntry("ContextMenu_Copy", "", "Copy", () => SolbeTec.Plugins.Command.execute("sequence_editor_copy"));
            MenuEntry pstEntry = _menu.AddLocalisedEntry("ContextMenu_Paste", "", "Paste", () => SolbeTec.Plugins.Command.execute("sequence_editor_paste"));
            MenuEntry dupEntry = _menu.AddLocalisedEntry("ContextMenu_DuplicateTrack", "", "SequenceEditor.Duplicate", () => SolbeTec.Plugins.Command.execute("sequence_editor_duplicate"));
            MenuEntry delEntry = _menu.AddLocalisedEntry("ContextMenu_DeleteTrack", "", "Delete", m_dopesheet.DeleteSelectedTracks);
            // With nothing selected, everything except Paste is disabled.
            if (selectedTracks.Length == 0)
            {
                cutEntry.Active = false;
                cpyEntry.Active = false;
                delEntry.Active = false;
                dupEntry.Active = false;
            }
            else
            {
                // One modifiable track is enough; for example, a selection of a locked track and
                // an editable one enables Delete, Cut, Copy and Paste.
                bool canEdit = selectedTracks.Any(i => i.adapter<GMTrackAdapter>().allowModify);
                delEntry.Active = canEdit;
                cutEntry.Active = canEdit;
                cpyEntry.Active = canEdit;
                pstEntry.Active = canEdit;
                // Duplicate needs at least one selected track that is not a parameter track.
                dupEntry.Active = selectedTracks.Any(i => !i.adapter<GMTrackAdapter>().isParameterTrack);
            }

            _menu.AddSeparator();

            MenuEntry groupEntry = _menu.AddLocalisedEntry("SequenceCanvas_Menu_GroupSelected", () => m_dopesheet.CreateNewGroupTrack());
            // Grouping is disabled as soon as any selected track is a parameter track.
            if (selectedTracks.Any(i => i.adapter<GMTrackAdapter>().isParameterTrack)) groupEntry.Active = false;

            _menu.AddSeparator();


            SequenceDopeSheetHierarchyItem seqHierarchyItem = _hierarchyItem as SequenceDopeSheetHierarchyItem;

            // The rename target is the clicked row's model, else the single selected track's
            // model, else none.
            SequenceTrackModel m_VisibleTrack = null;
            if (seqHierarchyItem != null)
                m_VisibleTrack = seqHierarchyItem.Model;
            else if(m_dopesheet.SelectedTracks?.Count == 1)
                m_VisibleTrack = (SequenceTrackModel)m_dopesheet.SelectedTracks.ElementAt(0);

            // Uses the clicked row's item, or from the empty area the selected track's item.
            MenuEntry renameMenu = _menu.AddLocalisedEntry("Seq_ContextMenu_Rename", "", "Rename", () => (seqHierarchyItem ?? m_VisibleTrack?.HierarchyGadget)?.DisplayRenamePrompt());
            // Rename is enabled only for a user-defined track whose adapter allows renaming; a
            // null resource also disables it.
            if (m_VisibleTrack == null || m_VisibleTrack.Resource?.adapter<GMTrackAdapter>().allowRename != true || m_VisibleTrack.Resource?.builtinName != eBuiltinTrack.UserDefined)
                renameMenu.Active = false;

            // Extension-specific entries appear only when exactly one track is selected and its
            // extension has a context menu.
            if(extensions.Length == 1 && extensions[0].HasContextMenu)
                extensions[0].OnTrackContextMenu(selectedTracks[0], _menu, m_interface);
        }

        /// <summary>
        /// Draws row backgrounds behind the content, starting from the content area shifted by the
        /// horizontal scroll, with the content rect's top as the y origin.
        /// </summary>
        void TrackPanel_OnClientRender(System.TimeSpan _deltaTime, rect _contentArea)
        {
            rect clipArea = new rect(_contentArea);
            clipArea.x += HorizontalScrollValue;
            DrawTreeNodes(Nodes, clipArea, (int)RelativeContentRect.top);
        }

        /// <summary>
        /// Handles a gadget dropped onto a row or onto empty space; only resource tags are acted on
        /// here.
        /// </summary>
        public void OnDroppedGadget(GUIBase gadget, TreeViewNode parent, int index)
        {
            GMSequence seq = (m_dopesheet?.BoundObject) as GMSequence;
            if (seq == null) return;

            // The new track defaults to the sequence's top-level list, and a missing list is
            // replaced by an empty one.
            ResourceList<GMBaseTrack> tracks = seq.tracks ?? new ResourceList<GMBaseTrack>();

            GUIBase n = GetHierarchyItemFromNode(parent);
            Colour createdTrackColour = null;

            SequenceTrackModel trackModel = null;

            // Dropping onto a row that is not a sequence item does nothing; a row with a track
            // redirects insertion into that track's children.
            if (n != null)
            {
                SequenceDopeSheetHierarchyItem item = n as SequenceDopeSheetHierarchyItem;
                if (item == null)
                    return;
                
                // User might wanna split this off too
                trackModel = item?.Model;
                if (trackModel != null && trackModel.Track != null)
                {
                    tracks = trackModel.Track.tracks;
                    // Children created under a parent row take a copy of the parent's colour.
                    createdTrackColour = new Colour(trackModel.Track.trackColour);
                }
                else
                    trackModel = null;
            }

            if (gadget.Tag is ResourceBase)
            {
                // Resource dragged onto tracks; see if they can add it as a child
                ResourceBase res = gadget.Tag as ResourceBase;

                // An anim curve dropped on a parameter track row is assigned over the row's key
                // span; for example, keys at 10 and 40 give start 10 and length 30.
                if (res is GMAnimCurve gmAnimCurve && trackModel != null && trackModel.Track is GMParameterTrack)
                {
                    m_dopesheet.AssignExternalAnimCurve(trackModel.Track, gmAnimCurve, trackModel.FirstKeyOnTrack, trackModel.LastKeyOnTrack - trackModel.FirstKeyOnTrack);
                    return;
                }
                
                // The new resource track is created at the sequence's playhead position.
                GMResourceTrack newTrack = seq.adapter<GMSequenceAdapter>().createResourceTrack(res, (int)seq.headPosition);

                if (newTrack != null)
                {
                    // Top-level tracks, which have no inherited colour, get the next randomised
                    // colour.
                    newTrack.adapter<GMTrackAdapter>().setTrackColour(createdTrackColour == null ? m_dopesheet.TrackColourRandomizer.NextColour() : createdTrackColour);

                    int helper_Index = index;
                    if (trackModel?.Track != null)
                    {
                        // Inside a parent, the tree index is converted to a position in the
                        // parent's track list.
                        helper_Index = trackModel.Track.adapter<GMTrackAdapter>().nodeToTrackIndex(index);
                    }

                    // An index from 0 to Count inclusive is used as given; anything else, such as
                    // -1, inserts at the front.
                    if (helper_Index >= 0 && helper_Index <= tracks.Count)
                        tracks.Insert(helper_Index, newTrack);
                    else
                        tracks.Insert(0, newTrack);

                    // Under a parent, the row is expanded and the edited list is assigned back to
                    // the parent inside the undo action.
                    if (trackModel != null)
                    {
                        parent?.Expand();

                        UndoManager.DoUndoableAction("Add resource track", seq, delegate
                        {
                            trackModel.Track.tracks = tracks;

                            // A group track child gets a position key at the playhead with value 0
                            // on channels 0 and 1.
                            if (trackModel.Track is GMGroupTrack)
                            {
                                newTrack.adapter<GMTrackAdapter>().setParameter("position", (int)seq.headPosition, 0, 0f);
                                newTrack.adapter<GMTrackAdapter>().setParameter("position", (int)seq.headPosition, 1, 0f);
                            }
                        });
                    }
                    else 
                        UndoManager.DoUndoableAction("Add resource track", seq, () => seq.tracks = tracks);

                    // Fired only when a resource track was actually created.
                    m_dopesheet.OnAssetTrackAdded.Throw(newTrack, res);
                }
            }
        }

        /// <summary>
        /// Paints each sequence row's fill and separator lines, recursing into expanded children,
        /// and overlays the drop target highlight.
        /// </summary>
        private void DrawTreeNodes(List<TreeViewNode> _nodes, rect _contentArea, int _parentY)
        {
            foreach (TreeViewNode node in _nodes)
            {
                GUIBase n = GetHierarchyItemFromNode(node);
                if (n != null)
                {
                    SequenceDopeSheetHierarchyItem hier = n as SequenceDopeSheetHierarchyItem;
                    if(hier != null)
                    {
                        // Node tops are relative to their parent, so the parent's y is added to
                        // get the position in the panel.
                        int y = (int)node.RelativeContentRect.top + _parentY;
                        int height = (int)node.RelativeContentRect.h;
                        // Selected rows use the item's selection colour; others use its background
                        // colour.
                        Scene.DrawQuad(_contentArea.x, y, _contentArea.w, height, (SelectedNodes.Contains(node) ? hier.SelectionColour : hier.BgColour));
                        Scene.DrawLine(_contentArea.x, y, _contentArea.x + _contentArea.w, y, 1f, hier.SeparatorColour);
                        Scene.DrawLine(_contentArea.x, y + height, _contentArea.x + _contentArea.w, y + height, 1f, hier.SeparatorColour);

                        if (node.Nodes.Count > 0 && node.Expanded)
                        {
                            // Children are drawn with this row's y as their parent offset.
                            DrawTreeNodes(node.Nodes, _contentArea, y);
                        }

                        if (node == DropTargetNode)
                        {
                            // The highlight height comes from the deepest row found by following
                            // first children of expanded nodes.
                            TreeViewNode deepestNode = node;
                            while (deepestNode.Nodes.Count > 0 && deepestNode.Expanded)
                            {
                                deepestNode = deepestNode.Nodes[0];
                                height = (int)deepestNode.RelativeContentRect.h;
                            }

                            rect r = DropTargetNode.NodePanel.AbsoluteContentRect;
                            // The drop location decides which gradient is drawn: lower half for
                            // below, upper half for above, full row for added as a child.
                            GetDropLocation(DropTargetNode, out bool added, out bool above, out bool below);
                            Scene.DrawQuad(_contentArea.x, y, _contentArea.w, height, DropTargetColour);

                            if (below)
                                Scene.DrawQuad(_contentArea.x, y + (height * 0.5f), _contentArea.w, height * 0.5f, new Colour[4] { Colour.NOALPHA_White, Colour.NOALPHA_White, InverseDropTarget, InverseDropTarget });
                            else if (above)
                                Scene.DrawQuad(_contentArea.x, y, _contentArea.w, height * 0.5f, new Colour[4] { InverseDropTarget, InverseDropTarget, Colour.NOALPHA_White, Colour.NOALPHA_White });
                            else if (added)
                                Scene.DrawQuad(_contentArea.x, y, _contentArea.w, height, new Colour[4] { InverseDropTarget, Colour.NOALPHA_White, Colour.NOALPHA_White, InverseDropTarget });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the hierarchy's minimum width once per hierarchy change, after layout has placed
        /// the widest item.
        /// </summary>
        public void TrackPanel_PostLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (!m_hierarchyChanged)
                return;

            // The flag stays set when no item or position exists yet, so a later layout pass tries
            // again.
            if (m_maxWidthItem == null || m_maxWidthItem.AbsoluteContentRect == null)
                return;
            
            m_hierarchyChanged = false;
            // Only the item's x relative to the layout is needed; it is added to the item's
            // minimum width.
            Layout.ConvertScreenPositionToRelative(m_maxWidthItem.AbsoluteContentRect.x, m_maxWidthItem.AbsoluteContentRect.y, out float x, out _);
            OnHierarchyMinWidthChanged.Throw(GUILayout.CalculateValue(m_maxWidthItem.MinWidth, 0f, 0f, 1f) + x);
        }

        /// <summary>
        /// Every entry in _visibleList is cast to SequenceTrackModel by the foreach, so a model of
        /// any other type throws.
        /// </summary>
        public void TrackPanel_OnHierarchyChanged(List<IDopeSheetModel> _visibleList)
        {
            m_maxWidthItem = null;

            List<SequenceDopeSheetHierarchyItem> visibleHierarchyItemList = new List<SequenceDopeSheetHierarchyItem>(_visibleList.Count);
            foreach (SequenceTrackModel sequenceTrackModel in _visibleList)
            {
                if (sequenceTrackModel.HierarchyGadget != null)
                {
                    // Each visible gadget is updated early through its parent before widths are
                    // compared.
                    if (sequenceTrackModel.HierarchyGadget.parent != null)
                        sequenceTrackModel.HierarchyGadget.parent.EarlyUpdateChildGadget(sequenceTrackModel.HierarchyGadget, true, true);
                    visibleHierarchyItemList.Add(sequenceTrackModel.HierarchyGadget);
                }
            }

            foreach (SequenceDopeSheetHierarchyItem item in visibleHierarchyItemList)
            {
                // The strict comparison keeps the first of several items that share the largest
                // width.
                if (m_maxWidthItem == null || GUILayout.CalculateValue(item.MinWidth, 0f, 0f, 1f) > GUILayout.CalculateValue(m_maxWidthItem.MinWidth, 0f, 0f, 1f))
                    m_maxWidthItem = item;
            }

            // Defers the width report to TrackPanel_PostLayoutUpdated.
            m_hierarchyChanged = true;
        }

        /// <summary>
        /// Sends an uncommitted key value for one channel to the track's row editor; tracks without
        /// a row are ignored.
        /// </summary>
        public void UpdateParameterDelta(GMParameterTrack _track, int _channel, object _value)
        {
            SequenceDopeSheetHierarchyItem item = GetHierarchyItemForTrack(_track);
            if (item == null)
                return;

            item.UpdateKeyEditorDelta(_channel, _value);
        }

        /// <summary>
        /// A track counts as modified when any direct child row has modified fields; a parameter
        /// track with no modified child uses its own row's fields.
        /// </summary>
        public void UpdateTrackModifiedStatus(GMBaseTrack _track)
        {
            bool hasModifiedChild = false;
            // Only tracks that allow children and have at least one child are scanned; the scan
            // stops at the first modified child.
            if (_track.adapter<GMTrackAdapter>().allowChildren && _track.tracks != null && _track.tracks.Count > 0)
            {
                foreach (GMBaseTrack childTrack in _track.tracks)
                {
                    SequenceDopeSheetHierarchyItem item = GetHierarchyItemForTrack(childTrack);
                    if (item != null && item.HasModifiedFields())
                    {
                        hasModifiedChild = true;
                        break;
                    }
                }
            }

            SequenceDopeSheetHierarchyItem selectedItem = GetHierarchyItemForTrack(_track);
            // The child scan still runs, but nothing is updated when the track itself has no row.
            if (selectedItem == null)
                return;

            if (!hasModifiedChild && _track.adapter<GMTrackAdapter>().isParameterTrack)
            {
                hasModifiedChild = selectedItem.HasModifiedFields();
            }

            selectedItem.UpdateModifiedStatus(hasModifiedChild);
        }

        /// <summary>
        /// Returns null when the track has no row; otherwise the row's key editor value for that
        /// channel.
        /// </summary>
        public object GetTrackChannelFieldEditorCurrentValue(GMBaseTrack _track, int _channel)
        {
            SequenceDopeSheetHierarchyItem item = GetHierarchyItemForTrack(_track);
            if (item == null)
                return null;

            return item.GetKeyEditorCurrentValue(_channel);
        }

        /// <summary>
        /// A null track resets the deltas of every row in m_nodeMap; otherwise only the given
        /// track's row is reset.
        /// </summary>
        public void ResetTrackDeltas(GMBaseTrack _track = null)
        {
            if (_track == null)
            {
                foreach (KeyValuePair<GMBaseTrack, TreeViewNode> keyValuePair in m_nodeMap)
                {
                    SequenceDopeSheetHierarchyItem item = GetHierarchyItemFromNode(keyValuePair.Value) as SequenceDopeSheetHierarchyItem;
                    if (item == null)
                        continue;

                    item.ResetTrackDeltas();
                }
            }
            else
            {
                SequenceDopeSheetHierarchyItem item = GetHierarchyItemForTrack(_track);
                if (item == null)
                    return;

                item.ResetTrackDeltas();
            }
        }

        public override void Destroy()
        {
            // The base panel is destroyed first, then any open success dialog.
            base.Destroy();
            m_paramDialog?.Destroy();
        }

        /// <summary>
        /// True when the extension declares at least one parameter with the given built-in track
        /// type; a null extension or parameter list gives false.
        /// </summary>
        bool ExtensionSupportsTrackType(ISequenceExtension ext, eBuiltinTrack type)
        {
            if (ext?.Parameters==null)
                return false;
            foreach(SequenceParameter s in ext.Parameters)
            {
                if(s.BuiltInTrackType == type)
                    return true;
            }
            return false;
        }
    }
}
