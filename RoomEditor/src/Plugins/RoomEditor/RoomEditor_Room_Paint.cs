using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Application;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
		private void PasteLayerMappings(Dictionary<GMRLayer, List<GMRItem>> layermappings, Dictionary<string, CopyClipboardData> _clipboardData, int _insertIndex = -1)
		{
			GMRoom room = this.BoundRoom;

			// Copy over the layer mappings to a new project.
			//
			if (layermappings.Count > 0)
			{
				// Stop any active dragging behaviour
				EndAllMouseActions();

				// Set a paste operation going...
				//
				UndoManager.DoUndoableAction("Paste Room Item(s)",
					layermappings.Keys,
					new Action(delegate
				{
					// The current selection is cleared so that only the pasted items end up
					// selected.
					ClearSelectedItems(true);

					GMProject myproject = room.project;
					List<GMRItem> allitems = new List<GMRItem>();

					float minX = float.MaxValue;
					float minY = float.MaxValue;

					float minBoundsX = float.MaxValue;
					float minBoundsY = float.MaxValue;

					float maxBoundsX = float.MinValue;
					float maxBoundsY = float.MinValue;

					SourceControlAction creationCodeAction = null;
					Dictionary<GMRInstance, string> newcreationcode = new Dictionary<GMRInstance, string>();

					ProcessPasteItem ProcessItem = delegate(GMRItem _item, int _offX, int _offY, int _w, int _h)
					{
						// The offsets are the item's origin. Subtracting them gives the item's
						// top-left corner, and adding width and height gives its far edge.
						allitems.Add(_item);

						// Find X,Y lowest to maintain relative draw layering.
						minX = Math.Min(minX, _item.x);
						minY = Math.Min(minY, _item.y);

						// Find bounding box to test if clamping is neccesary
						minBoundsX = Math.Min(minBoundsX, _item.x - _offX);
						minBoundsY = Math.Min(minBoundsY, _item.y - _offY);

						maxBoundsX = Math.Max(maxBoundsX, _item.x - _offX + _w);
						maxBoundsY = Math.Max(maxBoundsY, _item.y - _offY + _h);

						// Select pasted items
						SelectItem(_item, false);

						// ms_pasteOffset is applied later on.
					};

					// Copied-into and copied-from-project:
					//
					foreach (KeyValuePair<GMRLayer, List<GMRItem>> mapping in layermappings)
					{
						// Setup target room first:
						//
						GMRInstanceLayer instancelayer = mapping.Key as GMRInstanceLayer;
						GMRAssetLayer assetlayer = mapping.Key as GMRAssetLayer;

						if (instancelayer != null)
						{
							List<GMRInstance> instances = new List<GMRInstance>(instancelayer.instances);

							// Create and copy across items:
							//
							foreach (GMRInstance ci in mapping.Value.OfType<GMRInstance>())
							{
								// The source item needs a project only while it is duplicated. The
								// finally block sets it back to null even if duplication throws. A
								// failed duplicate is logged and skipped, and nothing is added for
								// it.
								ci.project = myproject;
								GMRInstance copy = null;

								try
								{
									copy = ci.DuplicateSimple() as GMRInstance;
								}
								catch (Exception e)
								{
									Log.WriteLine(eLog.Developer, $"PasteLayerMappings Duplicate failed for {ci.GetType().Name} '{ci.name}' :\n{e}");
								}
								finally
								{
									ci.project = null;
								}

								if (copy != null)
								{
									copy.flexProperties = null; // Avoid broken references where the source room flex item might be copy from [that wont be valid]

									// Try and keep the old name if the name is free
									if (ResourcesHelper.ValidateInstanceNameIsUniqueForRoom(ci.name, room))
									{
										copy.name = ci.name;
									}
									else
									{
										copy.name = GMRoomHelper.CreateUniqueInstanceName(copy);
									}

									// Reassign the parent folder to the target instance layer, so that it is associated with a room
									copy.parent = instancelayer;

									// Setup target room afterwards:
									//
									// Change parent and set all loaded names, classtrees, etc.
									copy.PostDeserialise(myproject);

									// The insert index goes up after each insert so several pasted
									// items keep their clipboard order. It is shared across all
									// layers in the mapping. An index past the end of a layer's
									// list adds to the end instead.
									if (_insertIndex >= 0 && _insertIndex <= instances.Count)
									{
										instances.Insert(_insertIndex++, copy);
									}
									else
									{
										instances.Add(copy);
									}

									CopyClipboardData ccd;
									// Clipboard data is looked up by the source item's name, not
									// the copy's, because the copy may have been renamed to stay
									// unique.
									if (_clipboardData.TryGetValue(ci.name, out ccd))
									{
										string creationCode = ccd.CreationCode;
										string dndLayout = ccd.DndLayout;

										// The action is created for any matching clipboard entry,
										// even one with no creation code, and it is ended once all
										// layers are done.
										if (creationCodeAction == null)
										{
											creationCodeAction = new SourceControlAction("RoomEditor_Room:PasteSelection");
										}

										if (creationCode != null && creationCode != "")
										{
											newcreationcode.Add(copy, creationCode);

											string fullpath = copy.GetFullCreationCodePath();
											creationCodeAction.OnCompleted.DoOnce(new SourceControlActionComplete(delegate
											{
												Command.execute("ce_refresh_document", fullpath);
											}));

											creationCodeAction.SaveTextFile(fullpath, creationCode);
										}
									}

									GMSprite default_sprite = copy.objectId.spriteId;
									var c = default_sprite == null ? 0 : default_sprite.width;
									var d = default_sprite == null ? 0 : default_sprite.height;
									var f = default_sprite == null ? 0 : default_sprite.adapter<GMSpriteAdapter>().xorigin;
									var g = default_sprite == null ? 0 : default_sprite.adapter<GMSpriteAdapter>().yorigin;

									ProcessItem(copy, f, g, c, d);
								}
							}

							instancelayer.instances = instances.ToResourceList();
						}

						if (assetlayer != null)
						{
							List<GMRItem> assets = new List<GMRItem>(assetlayer.assets);

							// Create and copy across items:
							//
							foreach (GMRItem GMRItem in mapping.Value.Where((item) => !(item is GMRInstance)))
							{
								GMRItem.project = myproject;
								GMRItem copy = null;

								try
								{
									copy = GMRItem.DuplicateSimple() as GMRItem;
								}
								catch (Exception e)
								{
									Log.WriteLine(eLog.Developer, $"PasteLayerMappings Duplicate failed for {GMRItem.GetType().Name} '{GMRItem.name}' :\n{e}");
								}
								finally
								{
									GMRItem.project = null;
								}

								if (copy != null)
								{
									copy.flexProperties = null; // Avoid broken references where the source room flex item might be copy from [that wont be valid]

									// Try and keep the old name if the name is free
									if (ResourcesHelper.ValidateResourceNameIsUnique<GMRItem>(GMRItem.name, copy))
									{
										copy.name = GMRItem.name;
									}
									else
									{
										copy.name = GMRoomHelper.CreateUniqueAssetName(copy);
									}

									// Reassign the parent folder to the target instance layer, so that it is associated with a room
									copy.parent = assetlayer;

									// Setup target room afterwards:
									//
									// Change parent and set all loaded names, classtrees, etc.
									copy.PostDeserialise(myproject);

									if (_insertIndex >= 0 && _insertIndex <= assets.Count)
									{
										assets.Insert(_insertIndex++, copy);
									}
									else
									{
										assets.Add(copy);
									}

									GMRGraphic case50 = copy as GMRGraphic;
									if (case50 != null)
									{
										ProcessItem(case50, 0, 0, case50.w, case50.h);
									}
									else
									{
										GMRSpriteGraphic case5sg = copy as GMRSpriteGraphic;
										if (case5sg != null)
										{
											GMSprite spriteid = case5sg.spriteId;
											var c = spriteid == null ? 0 : spriteid.width;
											var d = spriteid == null ? 0 : spriteid.height;
											var f = spriteid == null ? 0 : spriteid.adapter<GMSpriteAdapter>().xorigin;
											var g = spriteid == null ? 0 : spriteid.adapter<GMSpriteAdapter>().yorigin;

											ProcessItem(case5sg, f, g, c, d);
										}
										else
										{
											GMRSequenceGraphic case5sg2 = copy as GMRSequenceGraphic;
											if (case5sg2 != null)
											{
												GMSequence spriteid = case5sg2.sequenceId;
												// The sequence area is measured on the source item,
												// since it has the same sequence as the copy.
												rect scaledArea = RoomSequenceHelper.GetSequenceArea(GMRItem as GMRSequenceGraphic);

												ProcessItem(case5sg2, spriteid.xorigin, spriteid.yorigin, (int)scaledArea.w, (int)scaledArea.h);
											}
											else
											{
												GMRParticleSystem case5sp = copy as GMRParticleSystem;
												if (case5sp != null)
												{
													GMParticleSystem spriteid = case5sp.particleSystemId;
													// Particle systems and text items have no measured
													// size here, so a fixed 64 by 64 area is used for
													// the view test.
													point pt = new point(64, 64);

													ProcessItem(case5sp, spriteid.xorigin, spriteid.yorigin, (int)pt.x, (int)pt.y);
												}
												else
												{
													if (copy is GMRTextItem)
													{
														point pt = new point(64, 64);
														ProcessItem(copy, 0, 0, (int)pt.x, (int)pt.y);
													}
													else
													{
														// Other asset types count as a single point at their
														// position.
														ProcessItem(copy, 0, 0, 0, 0);
													}
												}
											}
										}
									}
								}
							}

							assetlayer.assets = assets.ToResourceList();
						}
					}

					if (creationCodeAction != null)
					{
						// The room is hidden from the file watcher while the creation code files
						// are written, and shown again whenever the action completes, so the
						// paste's own writes are not picked up as outside changes.
						ProjectInfo.Current.Watcher.IgnoreResource(room);
						creationCodeAction.OnCompleted.DoEveryTime(new SourceControlActionComplete(delegate(string _completemessageid, object _completemessageinfo)
						{
							ProjectInfo.Current.Watcher.UnignoreResource(room);
							SelectionUpdatedCommand(null, false);
						}));
						creationCodeAction.End();
					}

					// Adjust the offset to whichever is bigger - to avoid neighbouring edges
					//
					point pasteOffset = null;
					// Paste offsets are kept per editor and survive between pastes, so each paste
					// lands one grid step further than the last instead of on top of it.
					if (!ms_pasteOffsets.TryGetValue(this, out pasteOffset))
					{
						pasteOffset = new point();
						ms_pasteOffsets.Add(this, pasteOffset);
					}

					// Undo restores the offset before the paste
					point undoRestoreOffset = pasteOffset.Clone();

					float xspacing = 16.0f;

					// Containers are already clipped, so we want the relateive edge
					float xmargin = (this.Layout.ClipOffsetX - InternalContainer.RelativeContentRect.x) + xspacing;
					float ymargin = (this.Layout.ClipOffsetY - InternalContainer.RelativeContentRect.y) + xspacing;

					// Containers are already clipped, so we want the relateive edge
					float xrange = (this.Layout.ClipOffsetX + this.Layout.ConvertRelativeValueToChildSpace(RelativeClipRect.w)) - xspacing - InternalContainer.RelativeContentRect.x;
					float yrange = (this.Layout.ClipOffsetY + this.Layout.ConvertRelativeValueToChildSpace(RelativeClipRect.h)) - xspacing - InternalContainer.RelativeContentRect.y;

					float testX = minX + pasteOffset.x;
					float testY = minY + pasteOffset.y;
					CalculateSnapPosition(ref testX, ref testY);

					// The bounds move by the same amount the snapped top-left point moved, so the
					// on-screen test checks where the items will really land.
					float testBoundsX = minBoundsX + (testX - minX);
					float testBoundsY = minBoundsY + (testY - minY);

					// Find out which margins are outside our editor window view
					// If the target x or y are outside our view, use the default margin
					// else use the bounds margin, so that nothing ends up on the border
					if (testBoundsX > xrange || testBoundsX + (maxBoundsX - minBoundsX) < xmargin)
					{
						testX = xmargin;
						if (SnapToGrid)
						{
							// Edge case. Flooring to the grid grabs pixels from the previous grid block.
							testX += GridSnapX - float.Epsilon;
						}
					}
					if (testBoundsY > yrange || testBoundsY + (maxBoundsY - minBoundsY) < ymargin)
					{
						testY = ymargin;
						if (SnapToGrid)
						{
							// Edge case. Flooring to the grid grabs pixels from the previous grid block.
							testY += GridSnapY - float.Epsilon;
						}
					}

					// Write the new paste position
					pasteOffset.x = testX - minX;
					pasteOffset.y = testY - minY;

					// Calculate the snap with the new paste offset
					CalculateSnapPosition(ref testX, ref testY);

					// Remove lowest X and Y position in the new items, so that the relative order in the room is kept
					testX -= minX;
					testY -= minY;

					foreach (GMRItem GMRItem in allitems)
					{
						GMRItem.x = GMRItem.x + testX;
						GMRItem.y = GMRItem.y + testY;
					}

					// After placing, the stored offset moves on by one grid cell in each axis.
					// With a 32x32 grid, three pastes of the same items sit 0, 32 and 64 pixels
					// along (before any clamping).
					pasteOffset.x += GridSnapX;
					pasteOffset.y += GridSnapY;

					// Redo needs to skip this extra padding
					point redoRestoreOffset = pasteOffset.Clone();

					SelectionUpdatedCommand(null, false);

					// On undo, deselect and invalidate selection
					UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(new Action(delegate
					{
						ClearSelectedItems(true);

						// Undo and redo put the shared offset back to its value before or after
						// this paste, so the next paste lands where it would have without the
						// undo.
						pasteOffset.x = undoRestoreOffset.x;
						pasteOffset.y = undoRestoreOffset.y;
					}));

					// On redo, reselect
					UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(new Action(delegate
					{
						ClearSelectedItems(true);

						SourceControlAction saveAction = null;
						foreach (GMRItem item in allitems)
						{
							SelectItem(item, false);
						}

						// On redo the creation code files already exist, so an action is only
						// opened and ended when there is code; nothing is written again.
						foreach (KeyValuePair<GMRInstance, string> cc in newcreationcode)
						{
							// Creation code is a file, which now exists, so we dont need to recreate it
							if (saveAction == null)
							{
								saveAction = new SourceControlAction("RoomEditor_Room:PasteSelection:Redo");
							}
						}

						if (saveAction != null)
						{
							saveAction.End();
						}

						SelectionUpdatedCommand(null, false);

						pasteOffset.x = redoRestoreOffset.x;
						pasteOffset.y = redoRestoreOffset.y;
					}));
				}));
			}
		}

		/// <summary>
		/// This wipes out the clipboard selection arrays. Its only called when the project closes, to ensure nothing is still held in the arrays when it shouldnt be.
		/// </summary>
		public static void ReleaseClipboardSelection()
		{
			lock (ms_copyLock)
			{
				foreach (KeyValuePair<IResourceContainer, List<ResourceBase>> layerInfo in ms_selectionClipboard)
				{
					foreach (ResourceBase res in layerInfo.Value)
					{
						// Items held on the clipboard are deleted while the lock is held, so no
						// copy can add to the lists while they are being cleared.
						res.Delete();
					}
				}

				// The copy id is changed so that it no longer matches any id taken before this
				// release.
				ms_copyId++;

				ms_copying.Clear();
				ms_selectionClipboard.Clear();
				ms_selectionClipboardDetails.Clear();
				// Paste offsets are cleared too, so the next paste after this starts with no
				// offset.
				ms_pasteOffsets.Clear();
			}
		}

		// Exists for the 'moveselected' tweak command, which needs to use the grid snap right now
		public void MoveSelection(float _x, float _y)
		{
			bool moveHor = _x != 0;
			bool moveVer = _y != 0;

			if (moveHor || moveVer)
			{
				var selection = m_selections.ConvertAll(x => x.Tag as GMRItem).Where(x => x != null).ToList();

				// skip this item if its in a frozen folder
				if (GetEditableItems(selection))
				{
					// Is it a single item? if it is, we move its x,y
					float boundsX = 0;
					float boundsY = 0;
					// A single item moves by its own position. A group moves by its bounding box
					// corner, so every item shifts by the same snapped amount and keeps its
					// spacing.
					if (selection.Count == 1)
					{
						var single = selection[0];
						boundsX = single.x;
						boundsY = single.y;
					}
					else
					{
						// Multiple selection bounds. We move the bounding box not the individual items

						// bounding boxes are calculated from the top left - which is mighty fine for us
						rect bounds = GetSelectedLocalBounds(false);
						// Bail if we have no size.
						if (bounds.w <= 0 || bounds.h <= 0) return;

						boundsX = bounds.x;
						boundsY = bounds.y;
					}

					// Stop any active dragging behaviour
					EndAllMouseActions();

					// Set a move operation going...
					//
					UndoManager.DoUndoableAction("Move Selection", selection,
						new Action(delegate
					{
						// If targeting grid sizes, and we are not excluding grid snap [with like CTRL key], we want to make sure a move
						// does take at least a snap block length. This behaviour is [really] just for KB tweaking
						if (SnapToGrid && !Hotkey.IsPressed("Paint With Resource Precise Item Placement"))
						{
							// When grid snap applies, only positive moves are stretched to at
							// least one grid cell. For example, a move of 1 with a 16 pixel grid
							// becomes 16.
							if (GridSnapX > 0 && _x > 0) { _x = Math.Max(_x, GridSnapX); }
							if (GridSnapY > 0 && _y > 0) { _y = Math.Max(_y, GridSnapY); }
						}

						// Snap to relative position
						float finalX = boundsX + _x;
						float finalY = boundsY + _y;
						CalculateSnapPosition(ref finalX, ref finalY);

						// Change X coords
						if (moveHor && (finalX != boundsX))
						{
							float dstX = finalX - boundsX;

							foreach (GMRItem item in selection)
							{
								item.x += dstX;
							}
						}

						// Change Y coords
						if (moveVer && (finalY != boundsY))
						{
							float dstY = finalY - boundsY;

							foreach (GMRItem item in selection)
							{
								item.y += dstY;
							}
						}
					})
					);
				}
			}
		}

		public void FlipSelection(bool _x, bool _y, bool _group, string _undoDescription)
		{
			// Only these item types can be flipped. Anything else in the selection is ignored.
			var selection = m_selections.ConvertAll(x => x.Tag as GMRItem).Where(x => x != null && (x is GMRInstance || x is GMRSpriteGraphic || x is GMRSequenceGraphic || x is GMRParticleSystem || x is GMRTextItem)).ToList();

			// skip this item if its in a frozen folder
			if (GetEditableItems(selection))
			{
				point origin = null;
				// Items are mirrored around a shared centre only when they flip as a group and
				// more than one item is selected. Otherwise each item flips in place.
				if (_group && selection.Count > 1)
				{
					rect bounds = GetSelectedLocalBounds(false);
					origin = bounds.Centre();
				}

				ImmediateOrInterruptUndoAction(_undoDescription, selection,
					new Action(delegate
				{
					foreach (GMRItem item in selection)
					{
						var instance = item as GMRInstance;
						var gmrGraphic = item as GMRSpriteGraphic;

						if (instance != null)
						{
							if (_x)
							{
								instance.flipX = !instance.flipX;

								// If this is part of a multi selection, instantly move each item to the 'other' side of the origin, as
								// when rendered, items flip around their origin.
								if (origin != null) instance.x = origin.x - (instance.x - origin.x);
							}

							if (_y)
							{
								instance.flipY = !instance.flipY;

								// If this is part of a multi selection, instantly move each item to the 'other' side of the origin, as
								// when rendered, items flip around their origin.
								if (origin != null) instance.y = origin.y - (instance.y - origin.y);
							}
						}
						else if (gmrGraphic != null)
						{
							if (_x)
							{
								gmrGraphic.flipX = !gmrGraphic.flipX;

								// If this is part of a multi selection, instantly move each item to the 'other' side of the origin, as
								// when rendered, items flip around their origin.
								if (origin != null) gmrGraphic.x = origin.x - (gmrGraphic.x - origin.x);
							}

							if (_y)
							{
								gmrGraphic.flipY = !gmrGraphic.flipY;

								// If this is part of a multi selection, instantly move each item to the 'other' side of the origin, as
								// when rendered, items flip around their origin.
								if (origin != null) gmrGraphic.y = origin.y - (gmrGraphic.y - origin.y);
							}
						}
						else
						{
							var sequence = item as GMRSequenceGraphic;

							// Special case for sequences, as they are considered flipped by its sequence, not the flip values on the
							// graphic instance.
							if (sequence != null && origin != null)
							{
								RoomEditor_SelectedItem selectedItem = m_selections.Find(_item => _item.RoomItem == sequence);

								if (selectedItem != null)
								{
									point centre = selectedItem.LocalAxisAlignedBounds.Centre();

									// Flip relative to centre
									if (_x)
									{
										// Sequences are not flagged as flipped. Only their
										// position moves, so their bounds centre ends up on the
										// other side of the origin. For example, with origin 100,
										// centre 80 and x 70, x becomes 110 and the centre becomes
										// 120.
										sequence.x = origin.x - (centre.x - origin.x) + (sequence.x - centre.x);
									}

									if (_y)
									{
										sequence.y = origin.y - (centre.y - origin.y) + (sequence.y - centre.y);
									}
								}
							}
							else
							{
								var particle = item as GMRParticleSystem;

								if (particle != null)
								{
									if (_x)
									{
										particle.flipX = !particle.flipX;

										// If this is part of a multi selection, instantly move each item to the 'other' side of the origin, as
										// when rendered, items flip around their origin.
										if (origin != null) particle.x = origin.x - (particle.x - origin.x);
									}

									if (_y)
									{
										particle.flipY = !particle.flipY;

										// If this is part of a multi selection, instantly move each item to the 'other' side of the origin, as
										// when rendered, items flip around their origin.
										if (origin != null) particle.y = origin.y - (particle.y - origin.y);
									}
								}
								else
								{
									// Reversing the scale is fine, as the reverse of a negative is a postive value
									// e.g. -(-(Negative Value))) = Negative Value
									var textItem = item as GMRTextItem;
									if (textItem != null)
									{
										if (_x)
										{
											// Text items are flipped by negating their scale.
											// Doing this twice brings back the original sign.
											textItem.scaleX = -textItem.scaleX;

											// When rendered, items flip around their origin.
											if (origin != null) textItem.x = origin.x - (textItem.x - origin.x);
										}

										if (_y)
										{
											textItem.scaleY = -textItem.scaleY;

											// When rendered, items flip around their origin.
											if (origin != null) textItem.y = origin.y - (textItem.y - origin.y);
										}
									}
								}
							}
						}
					}
				})
				);
			}
		}

		/// <summary>
		/// Determines if asset/instance items and their parents allow editing - specifically their positions and properties, so we dont accidentally
		/// edit a locked item
		/// </summary>
		protected bool GetEditableItems(List<GMRItem> _items, bool _failIfAnyAreUneditable = false)
		{
			// A null or empty list is refused with no warning shown.
			if (_items == null || _items.Count == 0) return false;

			// check parents first
			var errorFrozenParents = new List<string>();
			var errorFrozenItems = new List<string>();

			// collecting these so we can show it in a message
			foreach (GMRItem item in _items.ToArray())
			{
				bool isLegalToModify = true;

				var itemParent = item.parent as GMRLayer;
				// A frozen layer takes priority. An item on a frozen layer is reported under its
				// layer, and its own frozen flag is not listed.
				if (itemParent != null && itemParent.hierarchyFrozen)
				{
					isLegalToModify = false;

					if (!errorFrozenParents.Contains(itemParent.name))
					{
						errorFrozenParents.Add(itemParent.name);
					}
				}
				else if (item.frozen)
				{
					isLegalToModify = false;
					errorFrozenItems.Add(item.name);
				}

				if (!isLegalToModify)
				{
					_items.Remove(item);
				}
			}

			// no items could be modified?
			if (_items.Count == 0 || _failIfAnyAreUneditable)
			{
				int parentErrors = errorFrozenParents.Count;
				if (parentErrors > 0)
				{
					bool manyFrozen = parentErrors > 1;
					// The names are joined with commas into one dialog argument, for example "A,
					// B, C".
					string before = errorFrozenParents[0];

					if (manyFrozen)
					{
						foreach (string after in errorFrozenParents.Skip(1))
						{
							before += ", " + after;
						}
					}

					ValidationHelper.WarningDialog = MessageDialog.ShowWarning(
						"Validation_Error",
						manyFrozen ? "Validation_ItemOwnerLayersFrozen" : "Validation_ItemOwnerLayerFrozen",
						new string[] { before },
						true, "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm");

					return false;
				}
				else
				{
					int itemErrors = errorFrozenItems.Count;
					if (itemErrors > 0)
					{
						bool manyFrozen = itemErrors > 1;
						string before = errorFrozenItems[0];

						if (manyFrozen)
						{
							foreach (string after in errorFrozenItems.Skip(1))
							{
								before += ", " + after;
							}
						}

						ValidationHelper.WarningDialog = MessageDialog.ShowWarning(
							"Validation_Error",
							manyFrozen ? "Validation_ItemsFrozen" : "Validation_ItemFrozen",
							new string[] { before },
							true, "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm");

						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Finds the bounding box of items (in the room) on all item layers
		/// </summary>
		private rect GetRoomItemBounds()
		{
			var contents = new List<GUIBase>();
			InternalContainer.FindGadgets(typeof(SolbeTec.Plugins.CommonPluginFunctionality.RoomInterfaces.IRoomLayerContents),
				contents, true, true, true);

			// account for room size
			float[] result = new float[] { 0, 0, BoundRoom.roomSettings.Width, BoundRoom.roomSettings.Height };

			foreach (GUIBase item in contents)
			{
				// Contents whose parent is disabled are skipped. Contents with no parent still
				// count.
				if (item.parent?.Disabled != true)
				{
					rect rect = item.Layout.GetRelativeAreaRect((int)eGUIArea.Clip);
					// Zero-size areas are left out so they cannot stretch the bounds.
					if (rect.w > 0 && rect.h > 0)
					{
						result[1] = Math.Min(rect.top, result[1]);
						result[0] = Math.Min(rect.left, result[0]);
						result[3] = Math.Max(rect.bottom, result[3]);
						result[2] = Math.Max(rect.right, result[2]);
					}
				}
			}

			var res = new rect(result[0], result[1], result[2], result[3], false);
			res.Floor();

			return res;
		}

		/// <summary>
		/// Determines the area size and [relative(scrolled)] centre point that the room editor surface should have
		/// when fit to the current window and/or deemed area of interest
		/// </summary>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			rect area = GetRoomItemBounds();
			
			_width = area.w;
			_height = area.h;
			point centre = area.Centre();

			_centreX = centre.x;
			_centreY = centre.y;

			
			// The margin makes the area 1.5 margins bigger and moves the centre back by half a
			// margin. For example, a margin of 20 adds 30 to the width and height and moves the
			// centre by -10.
			if (CentreFitMargin != 0)
			{
				_width = _width + (CentreFitMargin * 1.5f);
				_height = _height + (CentreFitMargin * 1.5f);
				_centreX = _centreX - (CentreFitMargin * 0.5f);
				_centreY = _centreY - (CentreFitMargin * 0.5f);
			}
		}
    }
}
