/*
 * Shows a room layer's asset items (texture graphics, particle systems, text items, sprites and
 * sequences) as editor gadgets by filling in the image-list hooks of its base class. CreateGadget
 * for a placed item picks a representation by the item's type. For every type except texture
 * graphics it attaches an Update delegate that copies position, size, scale and playback from the
 * item, then runs it once with a head reset. CreateGadget for a dragged resource builds a sprite
 * or sequence preview whose UpdateDragged places it at the mouse. Canvases for sequences register
 * in RoomSequenceHelper.AllSequences and remove themselves when destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoomEditor;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
	// A container that holds all of the graphics.
	internal class RoomEditor_Graphics : RoomEditor_ImageList<GMRItem, ResourceBase>
	{
		public RoomEditor_Graphics(RoomEditor_Room _parentRoom) : base("room_editor_graphics", _parentRoom) { }

		/// <summary>
		/// Allows the event only when no room tool is active; a null ParentRoom or RoomTools also
		/// makes the expression null and so returns true. The coordinates and buttons are ignored.
		/// </summary>
		public override bool AllowRoomMouseEvent(float _mx, float _my, eMouseButtons _buttons, bool _anyLayerSelectActive)
		{
			return ParentRoom?.RoomTools?.ActiveTool == null;
		}

		#region ImageList Overrides
		/// <summary>
		/// Dragged resources are never texture based; among placed items, only GMRGraphic is drawn
		/// from TextureRegion and Colour instead of a gadget.
		/// </summary>
		protected override bool IsTextureBased(ResourceBase _source) { return false; }
		protected override bool IsTextureBased(GMRItem _item) { return _item is GMRGraphic; }

		protected override ImageInfo CreateGadget(GMRItem _item)
		{
			ImageInfo info = null;

			var texBasedGraphic = _item as GMRGraphic;
			var particleSystem = _item as GMRParticleSystem;
			var textItem = _item as GMRTextItem;
			if (texBasedGraphic != null)
			{
				var newInfo = new ImageInfo();
				newInfo.Controller = _item;

				// Static textures don't need to be relative to the item
				newInfo.Area = new[]
				{
					new point(_item.x                , _item.y                ),
					new point(_item.x + texBasedGraphic.w, _item.y                ),
					new point(_item.x + texBasedGraphic.w, _item.y + texBasedGraphic.h),
					new point(_item.x                , _item.y + texBasedGraphic.h),
				};
				// This branch sets no Update delegate, so the trailing Update?.Invoke skips it and
				// the area, region and colour stay as computed here. Example area: an item at
				// (10,20) with w=32 and h=16 gets corners (10,20), (42,20), (42,36), (10,36).
				newInfo.TextureRegion = new rect(texBasedGraphic.u0, texBasedGraphic.v0, texBasedGraphic.u1, texBasedGraphic.v1);
				newInfo.Colour = new Colour(texBasedGraphic.colour);

				info = newInfo;
			}
			#region GMRParticleSystem
			else if (particleSystem != null)
			{
				// create particle system gui item
				var particle = new ParticleSystemContainer(particleSystem, ParentRoom);

				// A 16x16 starting size; Update then sets position and derives Area from the
				// gadget through CalculateItemArea.
				particle.Width = new GUIMeasurement(16.0f);
				particle.Height = new GUIMeasurement(16.0f);
				var newInfo = new ImageInfo
				{
					Controller = _item,
					Gadget = particle
				};
				particle.ImageInfo = newInfo;

				newInfo.Update = (_this, _playing, _resetHead) =>
				{
					var psGItem = (GMRParticleSystem)_this.Controller;
					GUIBase gadget = _this.Gadget;
					var pscont = gadget as ParticleSystemContainer;
					if (pscont != null)
					{
						pscont.ParticleSystem = psGItem.particleSystemId;
					}
					// Gadget offsets are relative to the content rect: an item at x=100 with
					// RelativeContentRect.x=40 gets Left=60 pixels.
					gadget.Left = new GUIMeasurement(psGItem.x - RelativeContentRect.x, eGUIMeasurementMode.Pixel);
					gadget.Top = new GUIMeasurement(psGItem.y - RelativeContentRect.y, eGUIMeasurementMode.Pixel);

					_this.Area = CalculateItemArea(gadget, _this.Controller);
				};

				info = newInfo;
			}
			#endregion GMRParticleSystem

			#region GMRTextItem
			else if (textItem != null)
			{
				TextItemGadget txtitem = new TextItemGadget(textItem);
				txtitem.Width = new GUIMeasurement(16.0f);
				txtitem.Height = new GUIMeasurement(16.0f);
				var newInfo = new ImageInfo
				{
					Controller = _item,
					Gadget = txtitem
				};
				txtitem.ImageInfo = newInfo;
				newInfo.Update = (_this, _playing, _resetHead) =>
				{
					var txtGItem = (GMRTextItem)_this.Controller;
					GUIStyle gadget = (GUIStyle)_this.Gadget;
					var txtItem = gadget as TextItemGadget;
					gadget.Left = new GUIMeasurement(txtGItem.x - RelativeContentRect.x, eGUIMeasurementMode.Pixel);
					gadget.Top = new GUIMeasurement(txtGItem.y - RelativeContentRect.y, eGUIMeasurementMode.Pixel);

					// Text items take Area from the gadget's oriented bounding box instead of
					// CalculateItemArea.
					_this.Area = txtItem.GetItemOBB(null);
				};

				info = newInfo;
			}
			#endregion GMRTextItem

			#region GMRSequence and GMRSprite
			else
			{
				// Any other item reaches this branch; the Update delegate treats it as a
				// GMRSpriteGraphic and otherwise casts it to GMRSequenceGraphic.
				var seqCanvas = new SequenceCanvas();
				seqCanvas.BindPropertyName = "tracks";
				seqCanvas.GUIFlags |= eGUIFlags.None;
				seqCanvas.CacheInView = false;
				var newInfo = new ImageInfo()
				{
					Controller = _item,
					Gadget = seqCanvas
				};
				if (_item is GMRSequenceGraphic)
				{
					// Registering here and removing on OnDestroyed keeps AllSequences limited to
					// canvases that still exist.
					RoomSequenceHelper.AllSequences.Add(newInfo);
					seqCanvas.OnDestroyed.DoEveryTime(_this => RoomSequenceHelper.AllSequences.Remove(newInfo));
				}

				newInfo.Update = (_this, _playing, _resetHead) =>
				{
					// Keeps the item's head position so it can be applied when _resetHead is set.
					float dummySeqHead = 0.0f;

					GMSequence seq;
					var seqSprite = _this.Controller as GMRSpriteGraphic;
					if (seqSprite != null)
					{
						var spr = seqSprite.spriteId;
						// With no sprite assigned, the update stops here and leaves the gadget,
						// size and Area as they were.
						if (spr == null) return;

						seq = spr.sequence;

						_this.Source = spr;
						_this.PlaybackSpeed = seq.playbackSpeed * seqSprite.animationSpeed;
						_this.PlaybackType = seq.playbackSpeedType;
						// A negative head wraps into the sequence: with length 30, a head of -5 or
						// -35 gives -5 % 30 = -5, so the offset is 25. With length 0 the negative
						// value is kept.
						if (seqSprite.headPosition < 0 && seq.length > 0)
						{
							_this.m_headOffset = seq.length + (seqSprite.headPosition % seq.length);
						}
						else
						{
							_this.m_headOffset = seqSprite.headPosition;
						}

						seqCanvas.RootScaleX = seqSprite.scaleX;
						seqCanvas.RootScaleY = seqSprite.scaleY;
						seqCanvas.RootRotation = seqSprite.rotation;
						seqCanvas.RootColor = new Colour(seqSprite.colour);

						if (seqCanvas.BoundObject != seq)
						{
							seqCanvas.BindModelObject(seq);
						}

						var size = new point(spr.width, spr.height);
						dummySeqHead = seqSprite.headPosition;

						// Absolute scale keeps the size positive for mirrored items: width 32 at
						// scaleX -2 gives 64.
						var seqWidth = size.x * Math.Abs(seqCanvas.RootScaleX);
						var seqHeight = size.y * Math.Abs(seqCanvas.RootScaleY);
						// The size is reassigned only when it changed.
						if (seqWidth != seqCanvas.Width?.value) seqCanvas.Width = new GUIMeasurement(seqWidth);
						if (seqHeight != seqCanvas.Height?.value) seqCanvas.Height = new GUIMeasurement(seqHeight);
					}
					else
					{
						var seqItem = (GMRSequenceGraphic)_this.Controller;
						seq = seqItem.sequenceId;
						_this.PlaybackSpeed = seq.playbackSpeed * seqItem.animationSpeed;
						_this.PlaybackType = seq.playbackSpeedType;
						if (seqItem.headPosition < 0 && seq.length > 0)
						{
							_this.m_headOffset = seq.length + (seqItem.headPosition % seq.length);
						}
						else
						{
							_this.m_headOffset = seqItem.headPosition;
						}

						seqCanvas.RootScaleX = seqItem.scaleX;
						seqCanvas.RootScaleY = seqItem.scaleY;
						seqCanvas.RootOriginX = seq.xorigin;
						seqCanvas.RootOriginY = seq.yorigin;
						seqCanvas.RootRotation = seqItem.rotation;
						seqCanvas.RootColor = new Colour(seqItem.colour);

						// In the sequence branch, Source is set only when the bound sequence
						// changes.
						if (seqCanvas.BoundObject != seq)
						{
							seqCanvas.BindModelObject(seq);
							_this.Source = seq;
						}

						dummySeqHead = seqItem.headPosition;

						// Volume is the room volume times the editor master volume, or 0 when
						// there are no editor settings.
						if (ParentRoom != null)
							seqCanvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings?.MasterVolume ?? 0.0f);

						// The size comes from the canvas's global bounds, recomputed after the
						// origin and scale are set.
						seqCanvas.UpdateGlobalBounds();

						seqCanvas.Width = new GUIMeasurement(seqCanvas.GlobalBounds?.w ?? 0);
						seqCanvas.Height = new GUIMeasurement(seqCanvas.GlobalBounds?.h ?? 0);
					}
					// Subtracting the scaled root origin makes the item's x,y mark the sequence
					// origin rather than the canvas's top-left corner.
					seqCanvas.Left = new GUIMeasurement(_this.Controller.x - RelativeContentRect.x - seqCanvas.RootScaledOriginX, eGUIMeasurementMode.Pixel);
					seqCanvas.Top = new GUIMeasurement(_this.Controller.y - RelativeContentRect.y - seqCanvas.RootScaledOriginY, eGUIMeasurementMode.Pixel);

					_this.Area = CalculateItemArea(seqCanvas, _this.Controller);

					if (ParentRoom != null)
						seqCanvas.SequenceIsPlayingObserver = ParentRoom.OwnerModule.SequenceIsPlayingObserver;
					seqCanvas.IsSequencePlaying = _playing;

					// A reset moves the head to the item's stored head position and rewinds the
					// canvas.
					if (_resetHead)
					{
						_this.SequenceHead = dummySeqHead;
						seqCanvas.Rewind();
					}
				};

				info = newInfo;
			}
			#endregion GMRSequence and GMRSprite

			// Running the update once (not playing, head reset) puts the new gadget in step with
			// its item before it is returned.
			info.Update?.Invoke(info, false, true);
			return info;
		}

		/// <summary>
		/// Only GMSequence and GMSprite get a preview; any other resource returns null.
		/// </summary>
		protected override ImageInfo CreateGadget(ResourceBase _controller, float _mouseX, float _mouseY)
		{
			// Sequences and sprites follow the same representation in the ImageInfo

			ImageInfo info = null;
			if (_controller is GMSequence || _controller is GMSprite)
			{
				var seqCanvas = new SequenceCanvas();
				seqCanvas.BindPropertyName = "tracks";
				seqCanvas.GUIFlags |= eGUIFlags.None;
				seqCanvas.CacheInView = false;
				info = new ImageInfo()
				{
					Source = _controller,
					Gadget = seqCanvas
				};
				{
					if (_controller is GMSequence)
					{
						RoomSequenceHelper.AllSequences.Add(info);
						seqCanvas.OnDestroyed.DoEveryTime(_this => RoomSequenceHelper.AllSequences.Remove(info));
						var seq = (GMSequence)_controller;
						info.PlaybackSpeed = seq.playbackSpeed;
						// Sequences always play in frames per second here; sprites take their
						// sequence's speed type.
						info.PlaybackType = eAnimSpeedType.FramesPerSecond;
					}
					else
					{
						var spr = (GMSprite)_controller;
						info.PlaybackSpeed = spr.sequence.playbackSpeed;
						info.PlaybackType = spr.sequence.playbackSpeedType;
					}

					// Called with the current mouse position during a drag. Sprites use their
					// unscaled width and height; sequences measure their bounds from the origin.
					info.UpdateDragged = (_this, _playing, _x, _y) =>
					{
						GMSequence seq;
						var spr = _this.Source as GMSprite;

						if (spr != null)
						{
							seq = spr.sequence;

							seqCanvas.Width = new GUIMeasurement(spr.width);
							seqCanvas.Height = new GUIMeasurement(spr.height);
						}
						else
						{
							seq = (GMSequence)_this.Source;
							seqCanvas.RootOriginX = seq.xorigin;
							seqCanvas.RootOriginY = seq.yorigin;

							seqCanvas.UpdateGlobalBounds();

							seqCanvas.Width = new GUIMeasurement(seqCanvas.GlobalBounds?.w ?? 0);
							seqCanvas.Height = new GUIMeasurement(seqCanvas.GlobalBounds?.h ?? 0);
						}

						if (seqCanvas.BoundObject != seq) seqCanvas.BindModelObject(seq);

						seqCanvas.Left = new GUIMeasurement(_x - RelativeContentRect.x - seqCanvas.RootScaledOriginX, eGUIMeasurementMode.Pixel);
						seqCanvas.Top = new GUIMeasurement(_y - RelativeContentRect.y - seqCanvas.RootScaledOriginY, eGUIMeasurementMode.Pixel);

						_this.Area = CalculateDraggedItemArea(seqCanvas, _this.Source, _x, _y);

						if (ParentRoom != null)
							seqCanvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings == null ? 1.0f : RoomEditorModule.RoomEditorSettings.MasterVolume);
						// EarlyUpdateGadget runs before the playing flag is set.
						EarlyUpdateGadget(seqCanvas);
						seqCanvas.IsSequencePlaying = _playing;
					};
				}
			}

			if (info != null)
			{
				// Places the preview at the starting mouse position at once, with playback off.
				info.UpdateDragged(info, false, _mouseX, _mouseY);
			}

			return info;
		}

		/// <summary>
		/// Returns a one-element list only for a GMRGraphic whose sprite yields a non-empty texture
		/// name; every other case gets an empty list, never null.
		/// </summary>
		protected override List<string> GetTextureFileNames(GMRItem _image)
		{
			List<string> retVal = null;
			var texBasedGraphic = _image as GMRGraphic;
			if (texBasedGraphic != null)
			{
				// Only frame 0 of the sprite supplies the texture.
				var retTex = GetTextureFileName(texBasedGraphic.spriteId, 0);
				if (!string.IsNullOrEmpty(retTex))
				{
					retVal = new List<string> {
						retTex
					};
				}
			}
			return retVal ?? new List<string>();
		}

		protected override List<string> GetTextureFileNames(ResourceBase _controller)
		{
			// Sequences and sprites don't have use textures.
			return new List<string>();
		}

		/// <summary>
		/// Only texture graphics get backing info; their area comes from CalculateItemArea without
		/// a gadget. Other items return null.
		/// </summary>
		protected override ImageInfo CreateImageInfo(GMRItem _image)
		{
			var texBasedGraphic = _image as GMRGraphic;
			var area = CalculateItemArea(null, _image);
			if (texBasedGraphic != null)
			{
				return new ImageInfo
				{
					Controller = _image,
					Area = area,
					TextureRegion = new rect(texBasedGraphic.u0, texBasedGraphic.v0, texBasedGraphic.u1, texBasedGraphic.v1),
					Colour = new Colour(texBasedGraphic.colour)
				};
			}

			return null;
		}

		protected override ImageInfo CreateImageInfo(ResourceBase _controller, float _mouseX, float _mouseY)
		{
			// Sequences and sprites don't have editor backing info!
			return null;
		}

		/// <summary>
		/// Returns null unless there is a parent room with a bound room, a resource, and a bound
		/// object that is a GMRLayer; RoomHelper then creates the instance at the mouse position.
		/// </summary>
		protected override GMRItem CreateItemController(ResourceBase _controller, float _mouseX, float _mouseY)
		{
			var room = ParentRoom;
			var layer = BoundObject as GMRLayer;
			if (room == null || room.BoundRoom == null || _controller == null || layer == null) return null;

			return RoomHelper.CreateInstanceForAsset(_controller, layer, _mouseX, _mouseY);
		}

		/// <summary>
		/// Snapping for dropped resources follows the sprite snapping rules.
		/// </summary>
		protected override void CalculateControllerSnap(List<ResourceBase> _controllers, ref int _width, ref int _height, ref int _offX, ref int _offY)
		{
			CalculateSpriteSnap(_controllers, ref _width, ref _height, ref _offX, ref _offY);
		}

		/// <summary>
		/// An item matches only at the floored drop point: a drop at (10.7, 4.2) matches an item at
		/// (10,4). The first type cast that succeeds decides which asset reference is compared with
		/// _source.
		/// </summary>
		protected override bool IsMatch(GMRItem _item, ResourceBase _source, float _x, float _y)
		{
			if (_item != null && _item.x == Math.Floor(_x) && _item.y == Math.Floor(_y))
			{
				var spr = _item as GMRSpriteGraphic;
				if (spr != null)
				{
					return spr.spriteId == _source;
				}
				var seq = _item as GMRSequenceGraphic;
				if (seq != null)
				{
					return seq.sequenceId == _source;
				}
				var gph = _item as GMRGraphic;
				if (gph != null)
				{
					return gph.spriteId == _source;
				}
				var psystem = _item as GMRParticleSystem;
				if (psystem != null)
				{
					return psystem.particleSystemId == _source;
				}
				var txt = _item as GMRTextItem;
				if (txt != null)
				{
					return txt.fontId == _source;
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts the drag if any dragged gadget's Tag is a resource the asset layer accepts; a
		/// Tag that is not a resource passes a null type.
		/// </summary>
		protected override bool ImageList_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			return _dragGadgets.Any(x => GMRAssetLayer.LayerAcceptsType((x.Tag as ResourceBase)?.GetType()));
		}
		#endregion ImageList Overrides

		/// <summary>
		/// Filters lazily, keeping only controllers whose runtime type the asset layer accepts.
		/// </summary>
		public override IEnumerable<ResourceBase> FilterControllers(List<ResourceBase> _controllers)
		{
			return _controllers.Where(_c => GMRAssetLayer.LayerAcceptsType(_c.GetType()));
		}
	}
}
