/*
 * Shows one frame of a sprite inside a pannable, zoomable area and passes mouse input and
 * rendering on to a list of add-ons. The constructor hooks the sprite's change event, builds the
 * context menu, subscribes to gadget events and selects the first frame. Later changes to the
 * frames, width or height go through SpriteOnChange, which reselects the frame through
 * SetCurrentFrame. SetCurrentFrame holds the single texture reference that the render handler
 * draws and then hands to each add-on. Add-ons get mouse positions in child space and read the
 * current index and zoom through delegates wired in AddAddon. Dispose unhooks the sprite and image
 * handlers and disposes every add-on.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.SceneLibrary;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

using SolbeTec.Plugins.CorePlugins.SpriteEditor.Addons;

using OpenTK;
using OpenTK.Input;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor.Gadgets
{
	internal sealed class SpritePreviewArea : PanArea
	{
		#region Fields ////////////////////////////////////////////////////////

		private readonly SpriteEditorModule m_module;
		private readonly Window m_window;

		private readonly GMSprite_Controller m_sprite;
		/// <summary>
		/// Index of the shown frame, clamped to 0..frameCount-1, or -1 when the sprite has no
		/// frames; add-ons read it through GetCurrentFrame.
		/// </summary>
		private int m_currentIndex;

		/// <summary>
		/// While true, SetCurrentFrame returns at once, so frame changes during a save leave the
		/// current texture and index as they are.
		/// </summary>
		internal bool ProjectSaving { get; set; }

		private bool m_disposed;
		/// <summary>
		/// Top-left point where the frame is drawn; nothing in this class moves it away from the
		/// origin.
		/// </summary>
		private readonly point m_frameLocation = new point(0f, 0f);
		/// <summary>
		/// Texture reference held by this area; SetCurrentFrame disposes it before taking a new
		/// one.
		/// </summary>
		private TextureRef m_currentFrame;

		/// <summary>
		/// Order matters: MouseDown stops at the first add-on that returns true.
		/// </summary>
		internal readonly IList<SpritePreviewAddon> Addons = new List<SpritePreviewAddon>();

		#endregion ////////////////////////////////////////////////////////////

		#region Constructor / Initialisation

		public SpritePreviewArea(SpriteEditorModule _module, Window _window, GMSprite_Controller _sprite)
		{
			StyleName = "spritepreview_style";
			Type = "sprite_preview_area";

			m_module = _module;
			m_window = _window;
			m_sprite = _sprite;
			m_sprite.OnChange += SpriteOnChange;

			// The context menu and event hooks are set up before the first frame is selected; the
			// forced "frames" change then hooks image reload handlers for each frame.
			CreateContextMenu();
			SubscribeToEvents();

			ViewFrame();
			SpriteOnChange(m_sprite, "frames");

			ProjectSaving = false;
		}

		#endregion

		#region Picture Area Pan and Zoom methodes

		/// <summary>
		/// Zooms so the whole sprite fills 95% of the client area on its tighter axis, centred on
		/// the sprite. PanAreaZoom gets the difference from the current ClipScale: a client of
		/// 400x300 and a sprite of 64x32 give ratios 5.9375 and 8.90625, so the zoom is 5.9375, and
		/// at ClipScale 1 the value passed is 4.9375.
		/// </summary>
		public void ScaleToFit()
		{
			if (m_sprite == null) { return; }
			irect _spriteRect = new irect(0, 0, m_sprite.width, m_sprite.height); //This is the rect of the size of whole sprite => the outside border of the picturearea
			float _ratioX = (ClientRenderRect.w * 0.95f) / _spriteRect.w; //Get the ratio x
			float _ratioY = (ClientRenderRect.h * 0.95f) / _spriteRect.h; //Get the ratio y
			float _zoom;
			if (_ratioX == 0 || _ratioY == 0)
				//divide with 0 is fatal, so
				_zoom = _ratioX + _ratioY; //only one is 0, so if we add them, we get without the 0 the one we want
			else
				_zoom = Math.Min(_ratioX, _ratioY); //chose the smallest, so the spritepreview fits in the pictureframe
			PanAreaZoom(PanDestination.TargetSpritePreview, _spriteRect.Centre().x, _spriteRect.Centre().y,
				_zoom - m_layout.ClipScale, false); //make it
		}

		/// <summary>
		/// Centres on the sprite and returns to 1:1 zoom by passing the difference between 1 and
		/// the current ClipScale.
		/// </summary>
		public void CenterPreview()
		{
			if (m_sprite == null) { return; }
			
			irect _spriteRect = new irect(0, 0, m_sprite.width, m_sprite.height);
			PanAreaZoom(PanDestination.TargetSpritePreview, _spriteRect.Centre().x, _spriteRect.Centre().y,
				1f - m_layout.ClipScale, false);
		}

		#endregion

		#region Sprite Change Event

		/// <summary>
		/// Reacts only to "frames", "width" and "height"; any other property name returns without
		/// doing anything.
		/// </summary>
		private void SpriteOnChange(object _sender, string _propertyname)
		{
			switch (_propertyname)
			{
				case "frames":
					// With no frames, SetCurrentFrame releases the held texture and sets the index
					// to -1.
					if (m_sprite.hasFrames == false) { SetCurrentFrame(m_currentIndex); return; }
					for (int i = 0; i < m_sprite.frames.Count; i++)
					{
						// Each frame's texture is fetched only to reach its image. The handler is
						// removed before it is added, so repeated "frames" events leave one
						// ReloadImage subscription per image. The fetched reference is disposed
						// right after.
						TextureRef lbox = m_sprite.frames[i].GetCompositeImage().GetTexture();
						if (lbox != null)
						{
							lbox.GetActualTexture().ImageRef.OnLoad -= ReloadImage;
							lbox.GetActualTexture().ImageRef.OnLoad += ReloadImage;
							lbox.Dispose();
						}
					}
					// A frame list change rewires reload handlers and reselects the frame. Only
					// width or height changes recentre.
					SetCurrentFrame(m_currentIndex);
					return;
				// A size change reselects the frame and recentres at zoom 1.
				case "width":
				case "height":
					break;
				default: return;
			}

			SetCurrentFrame(m_currentIndex);
			CenterPreview();
		}

		/// <summary>
		/// Runs when a frame image finishes loading and asks for a redraw, or unsubscribes itself
		/// if there is no sprite.
		/// </summary>
		private void ReloadImage(ImageRef _sender)
		{
			if (m_sprite == null)
			{
				_sender.OnLoad.RemoveThis();
				return;
			}

			RequireRender = true;
		}

		#endregion

		#region Addon managment

		/// <summary>
		/// An add-on already in the list is ignored, so its delegates are not wired twice. The zoom
		/// lambda reads Zoom when it is called, so add-ons see the current value.
		/// </summary>
		public void AddAddon(SpritePreviewAddon _addon)
		{
			if (Addons.Contains(_addon)) { return; }
			_addon.GetCurrentFrame += GetCurrentFrame;
			_addon.GetZoom += () => Zoom;
			Addons.Add(_addon);
		}

		private int GetCurrentFrame()
		{
			return m_currentIndex;
		}

		/// <summary>
		/// Only takes the add-on out of the list; the delegates attached in AddAddon stay on the
		/// add-on.
		/// </summary>
		public void RemoveAddon(SpritePreviewAddon _addon)
		{
			Addons.Remove(_addon);
		}

		public void ViewFrame(GMSpriteFrame_Controller _frame = null)
		{
			// A frame not in the sprite gives -1 from IndexOf, which SetCurrentFrame clamps to 0.
			var framenumber = (_frame != null) ? m_sprite.frames.IndexOf(_frame) : 0; //if no frame given, we take the first in the list
			SetCurrentFrame(framenumber);
		}

		#endregion

		#region Event Subscription

		private void SubscribeToEvents()
		{
			OnClientRender += OnClientRenderEvent;
			OnMouseDown += MouseDownEvent;
			OnMouseOver += MouseOverEvent;
			OnMouseUp += MouseUpEvent;
			OnOSDnd += OnOsDndEvent;
		}

		#endregion

		#region Event Hooks

		private void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, List<string> _filenames)
		{
			if (_type != eOSDndEventType.EnterDrop) { return; }
			// Imports only when every dropped file has a supported extension or ends in .swf or
			// .json, so one unsupported file rejects the whole group.
			if (_filenames != null && _filenames.All(_f => TelvoTia.HasSupportedExtension(_f) || _f.EndsWith(".swf") || _f.EndsWith(".json")))
			{
				m_module.ImportImageFiles(_filenames);
				return;
			}
			
			// Uses the group message for more than one file; otherwise, including a null list, it
			// uses the single-file message.
			var message = _filenames != null && _filenames.Count > 1 ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
			ConfirmDialog.ShowDialog("MessageDialog", null, message, "SpriteEditor_InvalidFileFormat_Title");
		}

		private void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Presses with both left and right held are ignored, as are buttons the base class
			// filters out.
			if (!ShouldListenToMouseEvents(_buttons) ||
				(_buttons.HasFlag(eMouseButtons.Left) && _buttons.HasFlag(eMouseButtons.Right))) { return; }
			// Positions are converted from gadget space into the layout's child space before any
			// add-on sees them.
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
			foreach (SpritePreviewAddon _addon in Addons)
				_addon.MouseUp(_mousex, _mousey, _buttons);
		}

		private void MouseOverEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Unlike up and down, hover reaches every add-on with no button filter.
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
			foreach (SpritePreviewAddon _addon in Addons)
				_addon.MouseOver(_mousex, _mousey, _buttons);
		}

		private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!ShouldListenToMouseEvents(_buttons) ||
				(_buttons.HasFlag(eMouseButtons.Left) && _buttons.HasFlag(eMouseButtons.Right))) { return; }
			Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
			foreach (SpritePreviewAddon _addon in Addons)
			{
				// An add-on that returns true takes the press, so later add-ons do not see it.
				if (_addon.MouseDown(_mousex, _mousey, _buttons)) break;
			}
		}

		#endregion

		#region Context Menu

		private void CreateContextMenu()
		{
			ContextMenu menu = new ContextMenu();

			menu.AddLocalisedEntry("SpriteEditor_EditImages", () => Command.execute(m_sprite.edit_command, m_sprite));

			menu.AttachToGadget(this);

			// The menu lives as long as the gadget; the handler removes itself and then destroys
			// the menu.
			OnDestroyed += _g =>
			{
				_g.OnDestroyed.RemoveThis();
				menu.Destroy();
			};
		}

		#endregion

		#region additional methodes

		private void SetCurrentFrame(int _index)
		{
			// The old texture is disposed first, so at most one frame texture is held, even when
			// the sprite has lost its frames.
			if (ProjectSaving) { return; }
			if (m_currentFrame != null) {
				m_currentFrame.Dispose();
				m_currentFrame = null;
			}
			if (!m_sprite.hasFrames) {
				m_currentIndex = -1;
				return;
			}

			// With 3 frames, an index of 5 becomes 2 and -1 becomes 0.
			m_currentIndex = MathHelper.Clamp(_index, 0, m_sprite.frameCount - 1);
			m_currentFrame = m_sprite.frames[m_currentIndex].GetCompositeImage().GetTexture();

			RequireRender = true;
		}

		#endregion ////////////////////////////////////////////////////////////
		#region Rendering /////////////////////////////////////////////////////

		private void OnClientRenderEvent(TimeSpan _deltatime, rect _contentarea)
		{
			if (m_currentFrame == null) { return; }
			// The content rectangle is replaced with the frame's own bounds, and this rectangle is
			// what add-ons receive.
			_contentarea.left = m_frameLocation.x;
			_contentarea.top = m_frameLocation.y;
			_contentarea.right = m_frameLocation.x + m_currentFrame.width;
			_contentarea.bottom = m_frameLocation.y + m_currentFrame.height;

			// The source region for Frame.FrameTexture scales with Zoom: a 64x32 frame at zoom 2
			// samples a 128x64 region. The frame is drawn after it, and the add-ons draw last, on
			// top.
			Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _contentarea,
				new rect(0, 0, _contentarea.w * Zoom, _contentarea.h * Zoom));
			RenderCurrentFrame();
			foreach (SpritePreviewAddon _addon in Addons)
			{
				_addon.OnRender(_deltatime, _contentarea, m_currentFrame);
			}
		}

		private void RenderCurrentFrame()
		{
			if (m_currentFrame == null) { return; }
			Scene.DrawTexturedQuad(m_currentFrame, m_frameLocation);
		}

		#endregion ////////////////////////////////////////////////////////////
		#region Scrollbars /////////////////////////////////////////////////////

		/// <summary>
		/// Gives the base class the sprite size and its centre as the area to fit; a 64x32 sprite
		/// gives a centre of 32,16.
		/// </summary>
		protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
		{
			_width = m_sprite.width;
			_height = m_sprite.height;

			_centreX = _width * 0.5f;
			_centreY = _height * 0.5f;
		}

		#endregion ////////////////////////////////////////////////////////////
		#region Disposal ///////////////////////////////////////////////////////

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~SpritePreviewArea()
		{
			Dispose(false);
		}

		private void Dispose(bool _alsoManaged)
		{
			// Only the managed path releases anything and sets the flag; the finalizer path
			// returns without changes.
			if (m_disposed) { return; }

			if (_alsoManaged)
			{
				m_sprite.OnChange -= SpriteOnChange;

				// Frame images are unhooked only while the sprite still has frames and is not
				// deleted.
				if (m_sprite.hasFrames && !m_sprite.deleted)
				{
					foreach (GMSpriteFrame_Controller _frame in m_sprite.frames)
					{
						TextureRef lbox = _frame.GetCompositeImage().GetTexture();
						if (lbox != null)
						{
							lbox.GetActualTexture().ImageRef.OnLoad -= ReloadImage;
							lbox.Dispose();
						}
					}
				}

				// Iterates over a copy because RemoveAddon changes Addons during the loop.
				foreach (SpritePreviewAddon _addon in Addons.ToList())
				{
					_addon.Dispose();
					RemoveAddon(_addon);
				}
				
				m_disposed = true;
			}
		}

		#endregion ////////////////////////////////////////////////////////////
	}
}
