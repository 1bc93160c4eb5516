/*
 * Shows a sequence's tracks as a draggable tree of hierarchy items and renders each row's
 * background, separators and drop highlight. The constructor wires the mouse, change, render, drop
 * and layout events, and adds a drag-acceptance test based on the sequence extension manager and
 * the sequence adapter. Dropping a resource creates a resource track inside an undoable action,
 * and dropping an anim curve on a parameter track assigns the curve to that track. The context
 * menus act on the dope sheet's current selection, and the parameter and tag menus add parameter
 * tracks or modifiers to the selected tracks. Minimum-width tracking takes two steps: a hierarchy
 * change picks the widest item and sets a flag, and the next post-layout pass measures that item
 * and raises OnHierarchyMinWidthChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Plugins;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using YYProject.XLGUI;
using SolbeTec.Sequences;
using LocAlice;
using System.Security.Policy;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	// simple management of tree being draggable:
	public class SequenceDopeSheetHierarchy : DopeSheetHierarchyPanel
	{
		/// <summary>
		/// The owning dope sheet supplies the sequence, the track selection, the commands and the
		/// track colour randomizer, and the constructor caches its window interface from it.
		/// </summary>
		private SequenceDopeSheet m_dopesheet;
		/// <summary>
		/// Passed to extension context-menu hooks and modifier editors so they can open their own
		/// UI.
		/// </summary>
		private IWindowInterface m_interface;

		[CSS("separator_colour", "separator colour of this widget")]
		public Colour SeparatorColour { get; set; }

		/// <summary>
		/// Raised from TrackPanel_PostLayoutUpdated with the widest item's minimum width in screen
		/// units plus that item's layout-relative x offset.
		/// </summary>
		public WeakEventStruct<OnHierarchyMinWidthChangedDelegate> OnHierarchyMinWidthChanged = new WeakEventStruct<OnHierarchyMinWidthChangedDelegate>();

		/// <summary>
		/// The current "parameter added" dialog. Any previous one is closed before a new one is
		/// shown, and this field is cleared when the dialog is destroyed.
		/// </summary>
		private MessageDialog m_paramDialog = null;

		/// <summary>
		/// Set by TrackPanel_OnHierarchyChanged and read by TrackPanel_PostLayoutUpdated, which
		/// clears m_hierarchyChanged only once this item has an absolute content rect.
		/// </summary>
		private SequenceDopeSheetHierarchyItem m_maxWidthItem = null;
		private bool m_hierarchyChanged = false;

		public delegate void OnHierarchyMinWidthChangedDelegate(float _minWidth);

		public SequenceDopeSheetHierarchy(SequenceDopeSheet _dopesheet) : base()
		{
			m_dopesheet = _dopesheet;
			m_interface = m_dopesheet.WindowInterface;

			// MouseReleased only reacts to a secondary click, and it then opens the selection
			// context menu.
			OnMouseUp.DoEveryTime(MouseReleased);
			OnChanged.DoEveryTime(this.TrackPanel_OnHierarchyChanged);
			OnClientRender.DoEveryTime(this.TrackPanel_OnClientRender);
			OnReceiveDroppedGadget.DoEveryTime(this.OnDroppedGadget);
			OnPostLayoutUpdate.DoEveryTime(TrackPanel_PostLayoutUpdated);
			StyleName = "sequence_dope_sheet_hierarchy";

			// Only the first gadget whose Tag is a resource or a dope sheet model decides the
			// result, and gadgets with other tags are skipped. For example, with [untagged,
			// supported resource, unsupported resource] the result is true. A read-only panel, a
			// null list or a list with no qualifying tag returns false.
			OnWillAcceptDragGadget.DoEveryTime(delegate(List<GUIBase> _gadgets, float _mx, float _my) {
				if (ReadOnly) return false;

				if (_gadgets == null) return false;

				foreach (GUIBase o in _gadgets)
				{
					ResourceBase r = o.Tag as ResourceBase;
					if (r == null)
					{
						if (o.Tag is IDopeSheetModel)
						{
							return true;
						}

						continue;
					}

					if (!SequenceExtensionManager.IsTypeSupported(r.GetType()))
						return false;

					if (!m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(r))
						return false;

					return true;
				}

				return false;
			});
		}

		/// <summary>
		///		Checks if a {@link Gadget} can be dragged onto a {@link TreeViewNode}
		/// </summary>
		/// <param name="_node">The {@link TreeViewNode} a {@link Gadget} might be dragged onto</param>
		/// <param name="_gadgets">The {@link Gadget Gadgets} to test</param>
		/// <param name="_mx">The X coordinate of the mouse</param>
		/// <param name="_my">The Y coordinate of the mouse</param>
		/// <returns>Whether or not any of the {@link Gadget Gadgets} being tested can be dragged onto the {@link TreeViewNode}</returns>
		protected override bool TestTreeNodeDragGadget(IDopeSheetModel _node, List<GUIBase> _gadgets, float _mx, float _my)
		{
			// A positive answer from the base class wins without any further checks.
			if (base.TestTreeNodeDragGadget(_node, _gadgets, _mx, _my)) return true;

			// The first gadget carrying a resource or any non-resource tag decides the result. The
			// one exception is an anim curve over a node that is not a parameter track: it is
			// skipped, so a later gadget can still decide.
			foreach (GUIBase o in _gadgets)
			{
				ResourceBase r = o.Tag as ResourceBase;
				if (r != null)
				{
					if (r is GMAnimCurve)
					{
						if (!(_node.Resource is GMParameterTrack parameter))
							continue;

						// An anim curve is only accepted when the target parameter track's adapter
						// reports that it supports that curve.
						return parameter.adapter<GMParameterTrackAdapter>().supportsAnimCurve(r as GMAnimCurve, true);
					}

					if (!SequenceExtensionManager.IsTypeSupported(r.GetType()))
						return false;
					if (!m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(r))
						return false;

					// This is so that we don't (yet?) allow resources to be dragged onto parameter tracks, but can be onto hierarchy scope
					return _node.AllowChildren;
				}
				else
				{
					// A non-resource gadget must carry a SequenceTrackModel, and anything else
					// rejects the whole drag at once.
					SequenceTrackModel tvn = o.Tag as SequenceTrackModel;
					if (tvn == null)
						return false;

					GMBaseTrack dragNode = tvn.Resource;
					GMBaseTrack overNode = _node.Resource;
		
					// Whether the dragged track may be moved under the hovered track is left
					// entirely to the extension manager.
					return SequenceExtensionManager.TrackTransferIsValid(dragNode, overNode);
				}
			}
			return false;
		}

		/// <summary>
		///		Gets the {@link TreeViewNode} for a {@link GMBaseTrack}
		/// </summary>
		/// <param name="_track">The {@link GMBaseTrack} to find</param>
		public TreeViewNode GetTreeViewNodeForTrack(GMBaseTrack _track)
		{
			// TryGetValue leaves node null when the track has no entry, so callers must handle
			// null.
			m_nodeMap.TryGetValue(_track, out TreeViewNode node);

            return node;
		}

		/// <summary>
		///		Gets the {@link SequenceDopeSheetHierarchyItem} for a {@link GMBaseTrack}
		/// </summary>
		/// <param name="_track">The {@link GMBaseTrack} to find</param>
		/// <returns>The matching {@link SequenceDopeSheetHierarchyItem} for the {@link GMBaseTrack}, <br /><c>null</c> if no matching {@link SequenceDopeSheetHierarchyItem} could be found</returns>
		public SequenceDopeSheetHierarchyItem GetHierarchyItemForTrack(GMBaseTrack _track)
		{
			TreeViewNode node = GetTreeViewNodeForTrack(_track);

            if (node == null)
                return null;

            // The as-cast returns null when the node's item is some other kind of gadget.
            return GetHierarchyItemFromNode(node) as SequenceDopeSheetHierarchyItem;
		}

		public override void ShowContextMenu(GUIBase _hierarchyItem)
		{
			// A fresh menu is built on every request, which replaces the previous ContextMenu.
			ContextMenu = new ContextMenu();
			CreateContextMenu(ContextMenu, _hierarchyItem);
			ContextMenu.ActivateMenuAtMousePos(this);
		}

		private void MouseReleased(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (ReadOnly) 
				return;

			// A null item means the menu is built only from the dope sheet's current selection,
			// with no clicked row.
			if ((SysFlags & eSystemFlags.CLICKED_SECONDARY) == eSystemFlags.CLICKED_SECONDARY) {
				ShowContextMenu(null);
			}
		}

		protected override TreeViewNode CreateTreeViewNode(IDopeSheetModel _node, TreeViewNode _parent, int _index)
		{
			// This cast throws if CreateHierarchyItem returns anything other than a
			// SequenceDopeSheetHierarchyItem.
			SequenceDopeSheetHierarchyItem hierarchyItem = (SequenceDopeSheetHierarchyItem)CreateHierarchyItem(_node);

			if (m_bHideKeyEditors)
				hierarchyItem.HideKeyEditor(true);

			TreeViewNode widget = AddNode(hierarchyItem, _parent, _index);
			// Double-clicking a node opens the rename prompt of its own item, which the lambda
			// captures.
			widget.OnMouseLeftDoubleClick.DoEveryTime((_mx, _my, _buttons) => { hierarchyItem.DisplayRenamePrompt(); });

			widget.StyleName = hierarchyItem.NodeStyle;

			// Records the widget-to-item pair so later lookups from a node can find its hierarchy
			// item.
			m_nodeToHierarchyItemMap.Add(widget, hierarchyItem);

			// If the track is an animated track, then show the shared indicator (blank icon to stop names from bouncing around excessively)
			if((_node as SequenceTrackModel)?.Track is GMParameterTrack parameterTrack)
			{
				// Every parameter track gets this icon so that names line up. The icon starts
				// disabled and is enabled only when the track already uses an external anim curve.
				Image sharedTrackIcon = new Image();

				sharedTrackIcon.StyleName = "shared_curve_icon";
				widget.NodePanel.AddChildGadget(sharedTrackIcon);

				hierarchyItem.m_sharedCurveIcon = sharedTrackIcon;
				sharedTrackIcon.RequestDisabled = true;

				if(parameterTrack.adapter<GMParameterTrackAdapter>().hasExternalAnimCurve())
					sharedTrackIcon.RequestDisabled = false;
			}

			return widget;
		}

		private void CreateContextMenu(ContextMenu _menu, GUIBase _hierarchyItem)
		{
			// Each selected model is cast to SequenceTrackModel, and the cast throws for any other
			// model type. A null selection gives an empty array.
			GMBaseTrack[] tracks = m_dopesheet.SelectedTracks?.Select(m => ((SequenceTrackModel)m).Track).ToArray() ?? new GMBaseTrack[] { };

			// Holds one extension per selected track, in the same order, so its length always
			// equals tracks.Length.
			var extensions = tracks.Select(t => SequenceExtensionManager.GetExtensionForTrackType(t.GetType())).ToArray();


			MenuEntry cutMenu = _menu.AddLocalisedEntry("ContextMenu_Cut", "", "Cut", delegate() {Command.execute("sequence_editor_cut"); });
			MenuEntry copyMenu = _menu.AddLocalisedEntry("ContextMenu_Copy", "", "Copy", delegate() { Command.execute("sequence_editor_copy"); });
			MenuEntry pasteMenu = _menu.AddLocalisedEntry("ContextMenu_Paste", "", "Paste", delegate () { Command.execute("sequence_editor_paste"); });
			MenuEntry duplicateMenu = _menu.AddLocalisedEntry("ContextMenu_DuplicateTrack", "", "SequenceEditor.Duplicate", delegate () { Command.execute("sequence_editor_duplicate"); });
			MenuEntry deleteMenu = _menu.AddLocalisedEntry("ContextMenu_DeleteTrack", "", "Delete", m_dopesheet.DeleteSelectedTracks);

			// With nothing selected, Paste stays enabled while the other four entries are
			// disabled.
			if (tracks.Length == 0)
			{
				cutMenu.Active = false;
				copyMenu.Active = false;
				deleteMenu.Active = false;
				duplicateMenu.Active = false;
			}
			else
			{
				// A single modifiable track is enough to enable all four entries. For example,
				// selecting one locked track and one editable track leaves Cut, Copy, Paste and
				// Delete active.
				bool allowModify = tracks.Any(i => i.adapter<GMTrackAdapter>().allowModify);
				deleteMenu.Active = allowModify;
				cutMenu.Active = allowModify;
				copyMenu.Active = allowModify;
				pasteMenu.Active = allowModify;

				// We can't duplicate parameter tracks because there exist *no* builtin param tracks _with multiple parameters_!
				duplicateMenu.Active = tracks.Any(i => !i.adapter<GMTrackAdapter>().isParameterTrack);
			}
			
			_menu.AddSeparator();

			// Grouping is disabled as soon as any selected track is a parameter track.
			MenuEntry createTrackMenu = _menu.AddLocalisedEntry("SequenceCanvas_Menu_GroupSelected", () => m_dopesheet.CreateNewGroupTrack());

			if (tracks.Any(i => i.adapter<GMTrackAdapter>().isParameterTrack))
			{
				createTrackMenu.Active = false;
			}

			_menu.AddSeparator();

			var seqHierarchyItem = (SequenceDopeSheetHierarchyItem)_hierarchyItem;

			// The model is taken from the clicked item first and from a single selected track
			// second. With no clicked item and zero or several selected tracks, it stays null.
			var model = (SequenceTrackModel)null;
			if (seqHierarchyItem != null)
			{
				model = seqHierarchyItem.Model;
			}
			else if (m_dopesheet.SelectedTracks?.Count == 1)
			{
				model = (SequenceTrackModel)m_dopesheet.SelectedTracks.ElementAt(0);
			}

			// The target is resolved when the entry is clicked: the clicked item if there is one,
			// otherwise the model's hierarchy gadget.
			MenuEntry renameTrackMenu = _menu.AddLocalisedEntry("Seq_ContextMenu_Rename", "", "Rename", delegate () { (seqHierarchyItem ?? model?.HierarchyGadget)?.DisplayRenamePrompt(); });

			// Because && binds tighter than ||, the entry is disabled when the model's track
			// disallows renaming or when its builtin name is not Undefined. With no model, the
			// null-conditional yields null, which is not Undefined, so Rename is disabled then as
			// well.
			if(model != null && model.Resource?.adapter<GMTrackAdapter>().allowRename == false ||
				model?.Resource?.builtinName != eBuiltinTrack.Undefined)
			{
				renameTrackMenu.Active = false; // disable
			}

			// Extension-specific 'special bits':
			if (extensions.Length == 1 && extensions[0].HasContextMenu)
			{
				extensions[0].OnTrackContextMenu(tracks[0], _menu, m_interface);
			}
		}

		private void TrackPanel_OnClientRender(TimeSpan _deltaTime, rect _contentArea)
		{
			// Shifting the copied area by the horizontal scroll keeps the row backgrounds aligned
			// with the scrolled content. Root rows are offset by the panel's relative content top.
			rect scrolledArea = new rect(_contentArea);
			scrolledArea.x += HorizontalScrollValue;

			DrawTreeNodes(Nodes, scrolledArea, (int)RelativeContentRect.top);
		}

		public void OnDroppedGadget(GUIBase gadget, TreeViewNode parent, int index)
		{
			// Dropping is ignored unless the dope sheet is bound to a GMSequence. New tracks go
			// into the sequence's root list by default, or into a new empty list if that list is
			// null.
			var sequence = m_dopesheet?.BoundObject as GMSequence;
			if (sequence == null)
				return;

			ResourceList<GMBaseTrack> tracks = sequence.tracks ?? new ResourceList<GMBaseTrack>();

			// If the drop lands on a row whose model has a track, the new track becomes that
			// track's child and takes a copy of its colour. Otherwise trackModel is reset to null
			// and the drop falls back to root level.
			GUIBase hierarchyItem = GetHierarchyItemFromNode(parent);
			Colour trackColour = null;

			SequenceTrackModel trackModel = null;

			if (hierarchyItem != null)
			{
				SequenceDopeSheetHierarchyItem seqItem = (SequenceDopeSheetHierarchyItem)hierarchyItem;
				if (seqItem == null)
					return;

				trackModel = seqItem?.Model;
				if (trackModel != null && trackModel.Track != null)
				{
					tracks = trackModel.Track.tracks;
					trackColour = new Colour(trackModel.Track.trackColour);
				}
				else
				{
					trackModel = null;
				}
			}

			if (gadget.Tag is ResourceBase)
			{
				// If we've got an anim curve, create a Parameter track and assign it. *Or*, assign to any already existing parameter track
				ResourceBase r = gadget.Tag as ResourceBase;
				// An anim curve dropped on a parameter track is assigned to it instead of creating
				// a track. The span runs from the first key to the last, so keys at 10 and 40 give
				// a start of 10 and a length of 30.
				if (r is GMAnimCurve animCurve && trackModel != null && trackModel.Track is GMParameterTrack)
				{
					m_dopesheet.AssignExternalAnimCurve(trackModel.Track, animCurve, trackModel.FirstKeyOnTrack, trackModel.LastKeyOnTrack - trackModel.FirstKeyOnTrack);
					return;
				}

				// The head position is truncated to an int before it is used as the new track's
				// start.
				GMResourceTrack assetTrack = sequence.adapter<GMSequenceAdapter>().createResourceTrack(r, (int) sequence.headPosition);
				if (assetTrack != null)
				{
					// A child track inherits its parent's colour, and a root track draws the next
					// colour from the randomizer.
					assetTrack.adapter<GMTrackAdapter>().setTrackColour(trackColour == null ? m_dopesheet.TrackColourRandomizer.NextColour() : trackColour);

					// Under a parent track, the tree index is converted to a track-list index by
					// the parent's adapter. If the result is negative or past the end, the track
					// is inserted at the front; for example, index 5 in a list of 3 goes to index
					// 0.
					int insertIndex = index;
					if(trackModel?.Track != null)
						insertIndex = trackModel.Track.adapter<GMTrackAdapter>().nodeToTrackIndex(index);

					if (insertIndex >= 0 && insertIndex <= tracks.Count)
					{
						tracks.Insert(insertIndex, assetTrack);
					}
					else
					{
						tracks.Insert(0, assetTrack);
					}

					if (trackModel != null)
					{
						// Expands the parent so the new child is visible right away.
						parent?.Expand();

						// The list has already been changed by this point. The undoable action
						// assigns it back to the owning track or to the sequence.
						UndoManager.DoUndoableAction("Add resource track", sequence, delegate () {
							trackModel.Track.tracks = tracks;

							// Inside a group track, the new track gets a "position" parameter on
							// channels 0 and 1 at the head position, with a value of 0.
							if (trackModel.Track is GMGroupTrack)
							{
                                assetTrack.adapter<GMTrackAdapter>().setParameter("position", (int) sequence.headPosition, 0, 0f);
								assetTrack.adapter<GMTrackAdapter>().setParameter("position", (int) sequence.headPosition, 1, 0f);
							}
						});
					}
					else
					{
						UndoManager.DoUndoableAction("Add resource track", sequence, delegate () {
							sequence.tracks = tracks;
						});
					}

					// Listeners are notified only after the track has been inserted and the undo
					// action recorded.
					m_dopesheet.OnAssetTrackAdded.Throw(assetTrack, r);
				}
			}
		}

		/// <summary>
		/// Draws rows recursively. Each node's relative top is added to its parent's y, and
		/// children are drawn only for expanded nodes that have children.
		/// </summary>
		private void DrawTreeNodes(List<TreeViewNode> _nodes, rect _contentArea, int _parentY)
		{
			foreach (TreeViewNode node in _nodes)
			{
				GUIBase item = GetHierarchyItemFromNode(node);
				if (item == null)
					continue;

				SequenceDopeSheetHierarchyItem hierarchyItem = (SequenceDopeSheetHierarchyItem)item;
				if (hierarchyItem == null)
					continue;

				var nodeTop = (int)node.RelativeContentRect.top + _parentY;
				var nodeH = (int)node.RelativeContentRect.h;

				// Selected rows use the item's selection colour, and all others use its background
				// colour.
				Scene.DrawQuad(_contentArea.x, nodeTop, _contentArea.w, nodeH, SelectedNodes.Contains(node) ? hierarchyItem.SelectionColour : hierarchyItem.BgColour);

				Scene.DrawLine(_contentArea.x, nodeTop, _contentArea.x + _contentArea.w, nodeTop, 1, hierarchyItem.SeparatorColour);
				Scene.DrawLine(_contentArea.x, nodeTop + nodeH, _contentArea.x + _contentArea.w, nodeTop + nodeH, 1, hierarchyItem.SeparatorColour);

				if (node.Nodes.Count != 0 && node.Expanded)
				{
					DrawTreeNodes(node.Nodes, _contentArea, nodeTop);
				}

				// Drop chevrons for dragging
				if (node == DropTargetNode)
				{
					// Find the bottom-most child of the current hierarchy
					TreeViewNode bottomMostNode = node;
					// Follows the first child of each expanded node downward, and the last height
					// found sets the drop highlight's height.
					while (bottomMostNode.Nodes.Count > 0 && bottomMostNode.Expanded)
					{
						bottomMostNode = bottomMostNode.Nodes[0];
						nodeH = (int)bottomMostNode.RelativeContentRect.h;
					}

					rect rct = DropTargetNode.NodePanel.AbsoluteContentRect;
					// Fills the target row, then adds a half-height gradient for a drop below
					// (lower half) or above (upper half), or a full-height one for a drop onto the
					// node.
					GetDropLocation(DropTargetNode, out bool dropOver, out bool dropAbove, out bool dropBelow);
					Scene.DrawQuad(_contentArea.x, nodeTop, _contentArea.w, nodeH, DropTargetColour);
					if (dropBelow)
					{
						Scene.DrawQuad(_contentArea.x, nodeTop + nodeH * .5f, _contentArea.w, nodeH*.5f, new Colour[] { Colour.NOALPHA_White, Colour.NOALPHA_White, InverseDropTarget, InverseDropTarget});
					}
					else if (dropAbove)
					{
						Scene.DrawQuad(_contentArea.x, nodeTop, _contentArea.w, nodeH * .5f, new Colour[] { InverseDropTarget, InverseDropTarget, Colour.NOALPHA_White, Colour.NOALPHA_White });
					}
					else if (dropOver)
					{
						Scene.DrawQuad(_contentArea.x, nodeTop, _contentArea.w, nodeH, new Colour[] { InverseDropTarget, Colour.NOALPHA_White, Colour.NOALPHA_White, InverseDropTarget });
					}
				}
			}
		}

		private bool ExtensionSupportsTrackType(ISequenceExtension ext, eBuiltinTrack type)
		{
			// Returns true as soon as one extension parameter has the requested builtin track
			// type. A null extension or a null parameter list gives false.
			if (ext?.Parameters != null)
			{
				foreach (var p in ext.Parameters)
				{
					if (p.BuiltInTrackType == type)
						return true;
				}
			}

			return false;
		}


		public void AddParametersToContextMenu(ContextMenu paramMenu, GMBaseTrack[] tracks)
		{
			// Snapshot the undo list BEFORE we start making changes, so that redo actions line up sensibly!
			List<GMBaseTrack> undoTracks = new List<GMBaseTrack>();
			// Holds each selected track plus its direct children only, and both parameter actions
			// record this list.
			foreach(var l0 in tracks)
			{ 
				undoTracks.Add(l0);
				foreach (var l1 in l0.tracks)
				{
					undoTracks.Add(l1);
				}
			}

			// Built-in parameters
			foreach (var p in SequenceExtensionManager.GetBuiltInParameters())
			{
				// Copying the loop variable gives the click delegate its own value to capture.
				var d = p;
				// The entry stays enabled if at least one track that allows parameters either
				// lacks this parameter or has it only as a creation track.
				bool noParameters = true;
				foreach(GMBaseTrack asset in tracks)
				{
					if (asset.adapter<GMTrackAdapter>().allowParameters)
					{
						GMParameterTrack parameter = asset.adapter<GMTrackAdapter>().getParameterByName(p.ParameterName);
						if (parameter == null || parameter.isCreationTrack)
						{
							noParameters = false;
						}
					}
				}
				if (noParameters)
				{
					paramMenu.AddLocalisedEntry(p.DisplayName, null).Active = false;
				}
				else
				{
					paramMenu.AddLocalisedEntry(p.DisplayName, delegate ()
					{
						bool any = false;
						// With tracks selected, missing parameter tracks are added and creation
						// tracks are promoted by clearing the flag, raising a "tracks" change and
						// selecting the track. With no tracks, a standalone track of the
						// parameter's value type is added to the sequence instead.
						if (tracks.Length != 0)
						{
							UndoManager.DoUndoableAction("Add parameter", undoTracks, delegate ()
							{
								foreach (GMBaseTrack asset in tracks)
								{
									if (asset.adapter<GMTrackAdapter>().allowParameters)
									{
										GMParameterTrack parameter = asset.adapter<GMTrackAdapter>().getParameterByName(p.ParameterName);
										var keyType = SequenceExtensionManager.GetKeyframeType(parameter);
										if (parameter == null)
										{
											SequenceExtensionManager.AddParameterTrack(asset, d);
											any = true;
										}
										else
										{
                                            if (parameter.isCreationTrack)
                                            {
                                                parameter.isCreationTrack = false;
                                                m_dopesheet.Sequence.Throw_Change("tracks");
                                                m_dopesheet.SelectTrack(parameter, false, true, false);
                                                any = true;
                                            }
                                        }

										ExpandTrackHierarchyItem(asset, true);
									}
								}
							});
						}
						else
						{
							GMBaseTrack newTrack;
							if (SequenceExtensionManager.TryMakeTrack(d.ValueType, out newTrack))
							{
								newTrack.parent = (ResourceBase)m_dopesheet.Sequence;
								UndoManager.DoUndoableAction("Add parameter track", m_dopesheet.Sequence, delegate ()
								{
									m_dopesheet.Sequence.adapter<GMSequenceAdapter>().addTrack(newTrack);
									any = true;
								});
							}
						}
						// If nothing reported a change, the last undo action is discarded so no
						// empty step is left behind.
						if (!any)
						{
							UndoManager.DiscardLastAction();
						}
						else
						{
							// Any earlier success dialog is closed first, so only one is tracked
							// at a time.
							m_paramDialog?.Close(eWindowCloseReason.CUSTOM);
							m_paramDialog = MessageDialog.ShowSuccess("Dialog_Success", "SequenceMessage_AddedParameterMsg",
								new string[] { d.ParameterName }, true, "machine.Sequences.Parameter Added Dialog");
							if (m_paramDialog != null)
							{
								m_paramDialog.OnDestroyed.DoEveryTime(delegate (GUIBase a)
								{
									m_paramDialog = null;
								});
							}
						}
					});
				}
			}

			paramMenu.AddSeparator();

			// Extension parameters
			HashSet<Type> seenTracks = new HashSet<Type>();
			foreach (var track in tracks)
			{
				if (seenTracks.Contains(track.GetType()))
					continue;

				seenTracks.Add(track.GetType());
				if (SequenceExtensionManager.TryGetParameters(track, out IList<SequenceParameter> p))
				{
					foreach (var param in p)
					{
						var pm = param;

						if (track.adapter<GMTrackAdapter>().AllowAddParameter(pm))
						{
							// Parameters with a separator name become a separator followed by a
							// disabled heading, not a usable entry.
							if (!string.IsNullOrEmpty(pm.SeparatorName))
							{
								paramMenu.AddSeparator();
								paramMenu.AddLocalisedEntry(pm.SeparatorName, null).Active = false;
							}
							else
							{
								bool noParameters = true;
								foreach (GMBaseTrack asset in tracks)
								{
									if (asset.adapter<GMTrackAdapter>().allowParameters)
									{
										GMParameterTrack parameter = asset.adapter<GMTrackAdapter>().getParameterByName(pm.ParameterName);
										// A non-unique parameter can be added again, so its
										// availability depends on whether the track has room for
										// it, not on whether it already exists.
										if (pm.IsNonUnique)
										{
											noParameters = !SequenceExtensionManager.TrackCanFitParameter(asset, pm);
										}
										else
										if (parameter == null || parameter.isCreationTrack)
										{
											noParameters = false;
										}
									}
								}
								if (noParameters)
								{
									paramMenu.AddLocalisedEntry(pm.DisplayName, null).Active = false;
								}
								else
								{
									paramMenu.AddLocalisedEntry(pm.DisplayName, delegate ()
									{
										bool any = false;
										UndoManager.DoUndoableAction("Add parameter track", undoTracks, delegate ()
										{
											foreach (GMBaseTrack asset in tracks)
											{
												var ext = SequenceExtensionManager.GetExtensionForTrackType(asset.GetType());
												bool valid = false;
												// Tracks whose extension does not list the
												// parameter's builtin type are left unchanged, but
												// their hierarchy row is still expanded.
												if (ExtensionSupportsTrackType(ext, pm.BuiltInTrackType))
												{
													valid = true;
												}
												if (asset.adapter<GMTrackAdapter>().allowParameters)
												{
													GMParameterTrack parameter = asset.adapter<GMTrackAdapter>().getParameterByName(pm.ParameterName);
													if (valid)
													{
														// A parameter track is added when it is missing, or
														// when the parameter is non-unique and still fits.
														// An existing creation track is promoted instead.
														if (parameter == null || (pm.IsNonUnique && SequenceExtensionManager.TrackCanFitParameter(asset, pm)))
														{
															SequenceExtensionManager.AddParameterTrack(asset, pm);
															any = true;
														}
														else if (parameter.isCreationTrack)
														{
															parameter.isCreationTrack = false;
															m_dopesheet.Sequence.Throw_Change("tracks");
															m_dopesheet.SelectTrack(parameter, false, true, false);
															any = true;
														}
													}

													ExpandTrackHierarchyItem(track, true);
												}
											}
										});
										if (!any)
										{
											UndoManager.DiscardLastAction();
										}
										else
										{
											m_paramDialog?.Close(eWindowCloseReason.CUSTOM);
											m_paramDialog = MessageDialog.ShowSuccess("Dialog_Success", "SequenceMessage_AddedParameterMsg",
												new string[] { pm.ParameterName }, true, "machine.Sequences.Parameter Added Dialog");
											if (m_paramDialog != null)
											{
												m_paramDialog.OnDestroyed.DoEveryTime(delegate (GUIBase a)
												{
													m_paramDialog = null;
												});
											}
										}
									});
								}
							}
						}
					}
				}
			}
		}

		private void AddTagsToContextMenu(SubMenuEntry tagsMenu, ISequenceExtension[] extensions, GMBaseTrack[] tracks)
		{
			// A modifier is offered only if every extension supports it, so an empty extensions
			// array offers them all. Clicking the entry starts the modifier's editor, and the tags
			// are added in an undoable action once editing completes.
			foreach(IModifierExtension modifierext in SequenceExtensionManager.GetModifiers())
			{
				IModifier modifier = modifierext.QueryModifierType();

				bool valid = true;
				foreach(var e in extensions)
				{
					if (!e.SupportsModifier(modifier))
					{
						valid = false;
						break;
					}
				}

				if (valid)
				{
					MenuEntry menu = tagsMenu.SubMenu.AddLocalisedEntry(modifier.LocalisedName, modifier.Icon, null, delegate() {
						modifierext.BeginEdit(m_interface, tracks, modifier, delegate () {
							UndoManager.DoUndoableAction("Add tag to selection", tracks, delegate () {
								foreach (GMBaseTrack asset in tracks) {
									// Need to make an individual deep copy per-track
									IModifier copy = modifier.DeepClone();
									System.Type dataType = modifier.GetType();
									// The generic addModifier is closed over the modifier's
									// runtime type through reflection, because the clone is only
									// known statically as IModifier.
									typeof(GMTrackAdapter).GetMethod("addModifier").MakeGenericMethod(dataType).Invoke(asset.adapter<GMTrackAdapter>(), new object[] { copy });
								}
							});
						});
					});

					menu.ToolTipLocalisationCaption = modifier.LocalisedDescription;
					// The entry stays listed but is disabled when the modifier cannot apply to the
					// whole selection.
					if (!modifierext.CanApplyToMultiselection(tracks)) menu.Active = false;
				}
			}
		}

		public void TrackPanel_PostLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
		{
			// Nothing is measured until a hierarchy change has been flagged.
			if (!m_hierarchyChanged)
			{
				return;
			}

			// Handle removals
			if(m_maxWidthItem == null || m_maxWidthItem.AbsoluteContentRect == null)
			{
				// The flag stays set, so the measurement is retried on the next layout pass.
				return;
			}

			m_hierarchyChanged = false;

			// The event value is the item's x offset inside the layout plus its minimum width in
			// screen units. For example, an offset of 40 and a width of 120 give 160.
			Layout.ConvertScreenPositionToRelative(m_maxWidthItem.AbsoluteContentRect.x, m_maxWidthItem.AbsoluteContentRect.y, out float tx, out float ty);
			OnHierarchyMinWidthChanged.Throw(GUILayout.CalculateValue(DPIPixelToScreenConversion, m_maxWidthItem.MinWidth, 0, 0, 1) + tx);
		}

		/// <summary>
		/// This picks the widest item and marks the hierarchy as changed; the width is measured after the next layout.
		/// </summary>
		public void TrackPanel_OnHierarchyChanged(List<IDopeSheetModel> _visibleList)
		{
			// Every visible model is cast to SequenceTrackModel by the foreach, which throws for
			// any other type. Each gadget is updated early so its MinWidth is current before the
			// comparison.
			m_maxWidthItem = null;
			List<SequenceDopeSheetHierarchyItem> hierarchyItems = new List<SequenceDopeSheetHierarchyItem>(_visibleList.Count);
			foreach (SequenceTrackModel track in _visibleList)
			{
				if(track.HierarchyGadget != null)
				{
					if(track.HierarchyGadget.parent != null)
					{
						track.HierarchyGadget.parent.EarlyUpdateChildGadget(track.HierarchyGadget);
					}
					hierarchyItems.Add(track.HierarchyGadget);	
				}
			}

			foreach (SequenceDopeSheetHierarchyItem item in hierarchyItems)
			{
				// Because the comparison is strictly greater, the first of several equally wide
				// items is kept.
				if (m_maxWidthItem == null || GUILayout.CalculateValue(DPIPixelToScreenConversion, item.MinWidth, 0, 0, 1) > GUILayout.CalculateValue(DPIPixelToScreenConversion, m_maxWidthItem.MinWidth, 0, 0, 1))
					m_maxWidthItem = item;
			}

			m_hierarchyChanged = true;
		}

		public void UpdateParameterDelta(GMParameterTrack _track, int _channel, object _value)
		{
			// Tracks without a hierarchy item are ignored.
			SequenceDopeSheetHierarchyItem trackItem = GetHierarchyItemForTrack(_track);

			if (trackItem == null)
				return;

			trackItem.UpdateKeyEditorDelta(_channel, _value);
		}

		public void UpdateTrackModifiedStatus(GMBaseTrack _track)
		{
			bool modified = false;

			// A track that allows children counts as modified if any direct child's item has
			// modified fields.
			if (_track.adapter<GMTrackAdapter>().allowChildren && _track.tracks != null && _track.tracks.Count != 0)
			{
				foreach (var t in _track.tracks)
				{
					SequenceDopeSheetHierarchyItem trackItem = GetHierarchyItemForTrack(t);

					if (trackItem != null && trackItem.HasModifiedFields())
					{
						modified = true;
						break;
					}
				}
			}

			SequenceDopeSheetHierarchyItem widget = GetHierarchyItemForTrack(_track);

			if (widget == null)
				return;

			// A parameter track with no modified children falls back to its own item's fields.
			if (!modified && _track.adapter<GMTrackAdapter>().isParameterTrack)
			{
				modified = widget.HasModifiedFields();
			}

			widget.UpdateModifiedStatus(modified);		
		}

		public object GetTrackChannelFieldEditorCurrentValue(GMBaseTrack _track, int _channel)
		{
			SequenceDopeSheetHierarchyItem trackItem = GetHierarchyItemForTrack(_track);

			if (trackItem == null)
				return null;

			return trackItem.GetKeyEditorCurrentValue(_channel);
		}

		public void ResetTrackDeltas(GMBaseTrack _track = null)
		{
			// A null track resets the deltas of every item found through the node map, and
			// otherwise only that track's item is reset.
			if(_track == null)
			{
				foreach(var node2item in m_nodeMap)
                {
					if ((GetHierarchyItemFromNode(node2item.Value) is SequenceDopeSheetHierarchyItem waat))
						waat.ResetTrackDeltas();
                }
			}
			else
            {
				SequenceDopeSheetHierarchyItem trackItem = GetHierarchyItemForTrack(_track);

				if (trackItem == null)
					return;

				trackItem.ResetTrackDeltas();
			}
		}
		
		public override void Destroy()
		{
			base.Destroy();
			// Also destroys any parameter-added dialog that is still open.
			m_paramDialog?.Destroy();
		}
	}
}
