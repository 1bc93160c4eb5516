/*
 * Displays one image source in a GUI gadget: a static image file, an animated strip cut into
 * frames, a plain colour texture, a vector shape or a font icon glyph, all stored as a list of
 * AnimationFrame entries. The setters for each source reset the other sources' state and rebuild
 * Frames through CreateFrame and SetFrame or CreateFramesFromStrip. After a change,
 * UpdateProcessEvent subscribes or unsubscribes a per-tick ProcessEvent that advances FrameIndex.
 * RenderImage, hooked to OnRender in Init, sizes the current frame by ImageFlags and emits
 * textured quads (clamped, tiled, flipped, padded or offset by Origin) or draws the vector shape.
 * With the Resize flag, frame sizes feed back into Width and Height through UpdateContentSize,
 * which AnimationFrame also calls when an image finishes loading.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Sequences.Render;
using IconTTF = Graphics.IconTTF;

namespace SolbeTec.GUI.Gadgets
{
    public class Image : GUIBase, IGadget, IInputGadget, IImageLoadCompletionListener
	{
		#region Public Properties

		/// <summary>
		/// Backing field for the value-changed event; OnValueChanged returns it by ref so listener
		/// changes act on this field itself.
		/// </summary>
		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new();
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
		/// <summary>
		/// Pixel offset added to the draw position; in tiled mode it shifts the tile grid instead
		/// of the whole image.
		/// </summary>
		public point Origin { get; set; }
		private GUIMeasurement[] m_imagePadding;
		private GUIMeasurement m_vectorIconSize;
		/// <summary>
		/// The integer part selects the frame in GetFrame and RenderImage, while ProcessEvent adds
		/// fractional steps each tick.
		/// </summary>
		public float FrameIndex { get; set; }		//this is float because texture count may not exactly divide into an integer framerate

		public const string HELP_ICON_STYLE = "help_icon";

		private float m_updateSpeed;
		/// <summary>
		/// Seconds per frame: ProcessEvent divides elapsed seconds by it, so 0.0333 gives about 30
		/// frames a second. Zero stops the animation, and the setter re-runs UpdateProcessEvent so
		/// the per-tick handler follows the change.
		/// </summary>
		[CSS("update_speed", "animation speed for animated images", eCSSMode.Style)]
		public float UpdateSpeed
		{
			get { return m_updateSpeed; }
			set
			{
				this.m_updateSpeed = value;
				UpdateProcessEvent();
			}
		}
		
		[CSS("scale_width", "scale image width", eCSSMode.Style)]
		public float ScaleX { get; set; }
		[CSS("scale_height", "scale image height", eCSSMode.Style)]
		public float ScaleY { get; set; }

		[CSS("vector_icon_size", "the size of the vector icon", eCSSMode.Style)]
		public GUIMeasurement VectorIconSize
        {
			get { return m_vectorIconSize; }
			set
            {
				// An unchanged size returns early, so the glyph frame is not rebuilt needlessly.
				if (this.m_vectorIconSize == value)
					return;

				this.m_vectorIconSize = value;

				// Update the font icon if there is one.
				if (this.m_fontIcon != null)
					UpdateFontIcon(true);
            }
        }

		[CSS("image_padding", "image padding left top right bottom", eCSSMode.Style)]
		public GUIMeasurement[] ImagePadding
		{
			get { return m_imagePadding; }
			// A single value is copied to all four sides, e.g. [4] becomes [4,4,4,4]. Otherwise
			// index i copies value[i], and with two or three values the remaining sides keep their
			// previous entries, or default entries when the array was just created. The existing
			// array is reused rather than replaced.
			set
			{
				if (value == null)
				{
					m_imagePadding = null;
					return;
				}
				if (m_imagePadding == null)
					m_imagePadding = new GUIMeasurement[4];
				int len = value.Length;
				for (int i = 0; i < 4; i++)
				{
					int vi = len == 1 ? 0 : i;
					if (vi < len) m_imagePadding[i] = value[vi];
				}
			}
		}

		[CSS("image_flags", "Image flags: determine image functionality, ie. stretch, centre, keep aspect ratio", eCSSMode.Style)]
		public eImageFlags ImageFlags { get; set; }

		[CSS("render_flags", "How the image should be rendered.", eCSSMode.Style)]
		public eTextureRenderFlags RenderFlags { get; set; }

		/// <summary>
		/// Interprets the string as either a texture font icon or a regular image path.
		/// </summary>
		public string FontImagePath
        {
			set
			{
				// Null or empty clears both the icon and the image.
				if (string.IsNullOrEmpty(value))
				{
					FontIcon = null;
					ImagePath = null;
					return;
				}

				// A null result means the string is not an icon description, so it falls back to
				// the image path setter.
				var iconTTF = IconTTF.FromString(value);
				if (iconTTF != null)
					FontIcon = iconTTF;
				else
					ImagePath = value; // Try as image anyway in case it's a path.

				return;
			}
		}

		[CSS("image", "a single frame static image filepath", eCSSMode.Style)]
		public string ImagePath
		{
			// Reports the filename of the first frame's loaded texture rather than m_imagepath, so
			// it stays empty until a frame with a real texture exists.
			get
			{
				Graphics.TextureRef texture = (Frames?.Count > 0) ? Frames[0]?.Texture : null;
				if (texture?.GetActualTexture() == null) return "";
				return texture.GetActualTexture().ImageRef.filename;
			}

			set
			{
				// The path is resolved and macro-expanded before comparing with m_imagepath, so
				// setting the same path again does no work and raises no event.
				string expanded = MacroExpansion.Expand(GUIStyle.ResolveGUIPath(value));

				if (expanded == m_imagepath) return;

				// A non-empty path makes this a static image: the icon, strip and colour sources
				// are dropped and a single frame 0 is loaded.
				if (!string.IsNullOrEmpty(expanded))
				{
					FontIcon = null;
					m_animatedImage = null;
					m_imageColour = null;
					ClearFrames();
					FrameIndex = 0;

					SetFrame(expanded, 0);
				}
				else if (!AnimatedImageInfo.Valid(m_animatedImage) && m_imageColour == null)
					ClearFrames();	// only clear if we aren't showing an animated image or colour frame

				// Runs after the frame list changes so the animation handler matches the new frame
				// count; listeners receive the expanded path.
				UpdateProcessEvent();
				if (OnValueChanged.HasListeners)
					OnValueChanged.Throw(expanded);

				RequireRender = true;
				m_imagepath = expanded;
			}
		}

		/// <summary>
		/// Gets the texture of the first image frame, or null if none exist
		/// </summary>
		public Graphics.Texture ImageTexture => (Frames != null && Frames.Count > 0) ? Frames[0].Texture?.ActualTexture : null;

		/// <summary>
		/// Sets the path as a static image, marks the image as a multi-frame strip and resets the
		/// region. Once the image is loaded (immediately, or once through OnLoad), valid
		/// AnimatedImageInfo replaces the single frame with strip frames on the same texture.
		/// Otherwise UpdateRegion sizes the frame to the whole image.
		/// </summary>
		public string GifImagePath
		{
			get { return ImagePath; }
			set
			{
				if (value == ImagePath) return;
				ImagePath = value;

				// No frame exists when the path was empty or matched, so there is nothing to
				// convert.
				AnimationFrame frame = (Frames.Count > 0) ? Frames[0] : null;
				if (frame == null) return;
				frame.ImageRef.MultiFrameStrip = true;
				frame.Region = new irect();

				if (frame.ImageRef.IsLoaded)
					imageReady(frame.ImageRef);
				else
					frame.ImageRef.OnLoad.DoOnce(imageReady);


				void imageReady(ImageRef _image)
				{
					// The load can complete after the gadget is destroyed, when Frames is null.
					if (Destroyed)
						return;

					AnimatedImageInfo info = _image.AnimatedImageInfo;
					if (AnimatedImageInfo.Valid(info))
					{
						// Frames is read again because it may have changed between the request and
						// the load.
						frame = (Frames.Count > 0) ? Frames[0] : null;
						TextureRef texture = frame?.Texture;
						if (texture?.GetActualTexture() != null)
						{
							// List Clear rather than ClearFrames, so the old frame's Dispose,
							// which would dispose this texture, is not called while the new frames
							// reuse it.
							Frames.Clear();
							CreateFramesFromStrip(texture, info.totalImages, info.imagesPerRow, info.frameSize, new ipoint(0, 0), new ipoint(0, 0));
							FrameIndex = 0;
							UpdateProcessEvent();
						}
					}
					else
						frame.UpdateRegion();
				}
			}
		}

		/// <summary>
		/// Last expanded path passed to the ImagePath setter; used only to skip repeated sets and
		/// cleared by SetVectorImage.
		/// </summary>
		private string m_imagepath;


		[CSS("animated_image", "an animated image strip filepath", eCSSMode.Style)]
		public AnimatedImageInfo AnimatedImagePath
		{
			get { return m_animatedImage; }
			set
			{
				// Acts only when the old or new value is valid, so assigning an invalid value when
				// no strip is set is ignored. An invalid value replacing a valid one clears the
				// frames and leaves none.
				var valid = AnimatedImageInfo.Valid(value);
				if (AnimatedImageInfo.Valid(m_animatedImage) || valid)
				{
					m_animatedImage = value;
					ClearFrames();
					FrameIndex = 0;

					if (valid)
						CreateFramesFromStrip(
							GUIStyle.ResolveGUIPath(value.filepath), value.totalImages, value.imagesPerRow, value.frameSize);
					UpdateProcessEvent();
				}
			}
		}

		private AnimatedImageInfo m_animatedImage;

		
		[CSS("image_colour", "a plain coloured texture", eCSSMode.Style)]
		public Colour ImageColour
		{
			get { return m_imageColour; }
			// A null colour or one whose Value is zero counts as none. A valid colour adds the
			// Stretch flag and makes frame 0 a 32x32 texture filled with that colour, so it fills
			// the content area. Nothing happens when no colour was set and the new one is invalid.
			set
			{
				bool valid = (value != null && value.Value != 0);
				if (m_imageColour != null || valid)
				{
					ClearFrames();
					if (valid)
						m_imageColour = value;
					else
						m_imageColour = null;
					m_animatedImage = null;
					if (m_imageColour != null)
					{
						ImageFlags |= eImageFlags.Stretch;
						SetColourFrame(32, 32, value, 0);
						FrameIndex = 0;
					}
					UpdateProcessEvent();
				}
			}
		}
		private Colour m_imageColour;

		[CSS("background_color", "the background color of the image", eCSSMode.Style)]
		public Colour BackgroundColor { get; set; }

		[CSS("texture_flags", "texture filter setting", eCSSMode.Style)]
		public global::Core.CoreOS.Graphics.RendererTextureFlags TextureFlags { get; set; } = global::Core.CoreOS.Graphics.RendererTextureFlags.Linear | global::Core.CoreOS.Graphics.RendererTextureFlags.Linear;

		[CSS("font_icon", "the font icon to display", eCSSMode.Style)]
		public IconTTF FontIcon
		{
			get { return m_fontIcon; }
			// Reference equality stops repeated work. The layout handler is removed first so it is
			// never registered twice.
			set
			{
				if (m_fontIcon == value)
					return;

				m_fontIcon = value;

				OnLayoutUpdate.Remove(ImageGadgetLayoutUpdate);

				if (m_fontIcon != null)
				{
					ImagePath = null; // Clear any image as the icon takes precedence.

					// Forces the first glyph build even when the computed size equals the icon's
					// current FontSize.
					m_needsFirstFontUpdate = true;

					// With no content height yet, the glyph is built on a later layout update.
					if (RelativeContentRect.h != 0)
						UpdateFontIcon(true);

					if (CanUpdateFontIcon())
						OnLayoutUpdate.DoEveryTime(ImageGadgetLayoutUpdate);
				}
				else
				{
					// Removing the icon leaves no frames behind.
					ClearFrames();
				}
			}
		}

		private IconTTF m_fontIcon;
		private float m_lastIconScale;

		#endregion

		#region Inherited Properties

		/// <summary>
		/// Ordered animation frames with frame 0 used for static sources. Destroy sets it to null;
		/// ClearFrames, GetFrame, ReloadCurrentFrame and UpdateProcessEvent check for that.
		/// </summary>
		private List<AnimationFrame> Frames { get; set; }

		#endregion

		#region Constructors

		public Image(): base("image")
		{
			Init();
		}

		/// <summary>
		/// UpdateSpeed is assigned before Frames exists, which UpdateProcessEvent tolerates by
		/// treating a null list as no frames. The default Resize flag makes the gadget take its
		/// size from its image.
		/// </summary>
		private void Init()
		{

			FrameIndex = 0;
			UpdateSpeed = 0.033333335f;
			ScaleX = 1.0f;
			ScaleY = 1.0f;
			Frames = new List<AnimationFrame>();
			ImageFlags = (eImageFlags.Resize);
			RenderFlags = 0;
			StyleName = "image";

			OnRender.DoEveryTime(RenderImage);
		}

		#endregion

		#region Inherited Methods

		/// <summary>
		/// Frames is set to null before UpdateProcessEvent, so the per-tick animation handler is
		/// unsubscribed before base.Destroy runs.
		/// </summary>
		public override void Destroy()
		{
			ClearFrames();
			Frames = null;
			Origin = null;

			UpdateProcessEvent();
			base.Destroy();
		}

		#endregion

        #region IGadget Methods

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout(this, _node, _instance, true);
		}

		/// <summary>
		/// Only one of animated_image, image_colour and image gets a real value, with the others
		/// written empty, so reloading picks the same source. The image path is stored without the
		/// default GUI path prefix.
		/// </summary>
		public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			XmlElement element = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			var animated_image = AnimatedImageInfo.Valid(AnimatedImagePath);
			var has_colour = ImageColour != null;

			element.SetAttribute("image_flags", ImageFlags.ToString());
			element.SetAttribute("render_flags", RenderFlags.ToString());
			element.SetAttribute("texture_flags", TextureFlags.ToString());
			element.SetAttribute("animated_image", animated_image ? AnimatedImagePath.ToString() : "");
			element.SetAttribute("image_colour", has_colour ? ImageColour.ToString() : "");
			element.SetAttribute("image", (!animated_image && !has_colour) ? GUIStyle.StripDefaultGUIPath(ImagePath) : "");
			element.SetAttribute("font_icon", FontIcon?.ToString() ?? "");
			element.SetAttribute("vector_icon_size", VectorIconSize?.ToString() ?? "");

			LayoutManager.SaveContents(this, element, _parentDocument, null);
			return element;
		}

		#endregion

		#region IInputGadget Methods

		public bool IsLengthyInputOperation => false;

		public bool BlockShiftShortcuts => false;

		/// <summary>
		/// The input value is the image path; ValueFromString goes through the ImagePath setter and
		/// so raises OnValueChanged.
		/// </summary>
		public virtual string ValueToString()
		{
			return ImagePath;
		}

		public virtual void ValueFromString(string _value)
		{
			ImagePath = _value;
		}

		#endregion

		/// <summary>
		/// Each frame is disposed, releasing its texture and load handler, before the list is
		/// emptied. Callers run UpdateProcessEvent themselves.
		/// </summary>
		protected void ClearFrames()
		{
			if (Frames != null)
			{
				foreach (AnimationFrame frame in Frames)
					frame.Dispose();
				Frames.Clear();
			}
		}

		/// <summary>
		/// Acts only with the Resize flag. The requested size is first capped by MaxWidth and
		/// MaxHeight. Without KeepAspectRatio, Width and Height become exactly that size. With it,
		/// the current Width and Height are kept unless a ready frame exists and Stretch, or a
		/// needed Downscale, applies. In that case the frame is fitted to the layout area.
		/// </summary>
		private void UpdateContentSize(float _w, float _h)
		{
			if ((ImageFlags & eImageFlags.Resize) == 0)
				return;

			if (MaxWidth != null)
			{
				if (_w > MaxWidth.ToPixels(this))
					_w = MaxWidth.ToPixels(this);
			}
			if (MaxHeight != null)
			{
				if (_h > MaxHeight.ToPixels(this))
					_h = MaxHeight.ToPixels(this);
			}

			float? w = Width?.ToPixels(this);
			float? h = Height?.ToPixels(this);
			if ((ImageFlags & eImageFlags.KeepAspectRatio) != 0)
			{
				// Area the frame is fitted into when keeping the aspect ratio; the requested _w
				// and _h are not used in this branch.
				rect rect = m_layout.GetRelativeAreaRect(1);
				AnimationFrame frame = GetFrame((int)FrameIndex);
				if (frame != null)
				{
					float fw = frame.Region.w * ScaleX;
					float fh = frame.Region.h * ScaleY;
					float sw = frame.Region.w;
					float sh = frame.Region.h;

					if ((ImageFlags & eImageFlags.Stretch) != 0
						|| ((ImageFlags & eImageFlags.Downscale) != 0 && (fw > rect.w || fh > rect.h)))
					{

						if ((ImageFlags & eImageFlags.KeepAspectRatio) != 0)
						{
							float scaledW = rect.w;
							float scaledH = rect.h;

							// If fixed width is set, don't resize height using keep aspect
							if (Width == GUIMeasurement.OneHundredPercent)
								scaledH = fh;

							// Make sure we don't scale up
							if ((ImageFlags & eImageFlags.Downscale) != 0)
							{
								if (scaledW > fw)
									scaledW = fw;
								if (scaledH > fh)
									scaledH = fh;
							}

							// Example: frame 200x100 in a 100x100 area gives widthScale 0.5 and
							// heightScale 1, so the smaller 0.5 yields 100x50.
							float widthScale = scaledW / fw;
							float heightScale = scaledH / fh;

							float scale;
							// Vertical-only stretching fits the height and lets the width follow
							// the ratio.
							if ((ImageFlags & eImageFlags.OnlyStretchVertically) != 0)
								scale = heightScale;
							else
								scale = Math.Min(widthScale, heightScale);

							fw *= scale;
							fh *= scale;
						}
						else
						{
							if ((ImageFlags & eImageFlags.OnlyStretchVertically) == 0)
								fw = rect.w;
							fh = rect.h;
						}

						w = fw;
						h = fh;
					}
				}
			}
			else
			{
				w = _w;
				h = _h;
			}

			// Replaces any previous measurement, such as a percentage, with pixel values, or
			// clears it when no size was found.
			Width = w == null ? null : new GUIMeasurement((float)w, eGUIMeasurementMode.Pixel);
			Height = h == null ? null : new GUIMeasurement((float)h, eGUIMeasurementMode.Pixel);

		}

		/// <summary>
		/// Returns the existing frame at the index, or appends empty frames until it exists. For
		/// example, index 2 on an empty list adds three frames and returns the last. The count may
		/// pass one, so the animation handler is re-evaluated.
		/// </summary>
		private AnimationFrame CreateFrame(int _index)
		{
			AnimationFrame frame = null;
			if (_index < Frames.Count)
				frame = Frames[_index];
			else
			{
				while (_index >= Frames.Count)
				{
					frame = new AnimationFrame(this);
					Frames.Add(frame);
				}
			}

			UpdateProcessEvent();
			return frame;
		}

		protected void SetFrame(string _path, int _index, irect _region = null)
		{
			// NOTE - We don't allow make dummy here, since you can choose thumbnails in performance settings which default to images that don't exist
			ImageRef image = ImageManager.Load(_path);

			// Frames filled from a path go through the ImageRef overload.
			SetFrame(image, _index, _region);
		}

		/// <summary>
		/// The frame's image is replaced only when the image or region differs, with a null region
		/// compared as an empty irect. This lets the font icon path call this every render without
		/// recreating the texture. Without an explicit region, UpdateRegion sizes the frame to the
		/// image once it has loaded. With one, the content size follows the region at once.
		/// </summary>
		public void SetFrame(ImageRef _image, int _index, irect _region = null)
		{
			AnimationFrame frame = CreateFrame(_index);

			irect region = _region ?? new irect();
			if (frame.ImageRef != _image || !frame.Region.Equals(region))
			{
				if (frame.ImageRef != null)
					frame.Clear();

				frame.Region = region;
				frame.ImageRef = _image;
			}

			if (_region == null)
				frame.UpdateRegion();
			else
				UpdateContentSize(_region.w, _region.h);
		}

		public void SetFrame(GMShape shape, int _index, irect _region = null)
		{
			// Unlike the image overload, this always resets the frame, with no equality check.
			AnimationFrame frame = CreateFrame(_index);

			if (frame.ImageRef != null)
				frame.Clear();

			frame.Region = _region ?? new irect();
			frame.VectorShape = shape;

			if (_region == null)
				frame.UpdateRegion();
			else
				UpdateContentSize(_region.w, _region.h);
		}

		/// <summary>
		/// Mirrors the ImagePath setter for a vector shape but raises no OnValueChanged.
		/// m_imagepath is cleared so a later ImagePath set is not skipped as a repeat.
		/// </summary>
		public void SetVectorImage(GMShape shape)
		{
			if (shape != null)
			{
				FontIcon = null;
				m_animatedImage = null;
				m_imageColour = null;
				ClearFrames();
				FrameIndex = 0;

				SetFrame(shape, 0);

			}
			else if (!AnimatedImageInfo.Valid(m_animatedImage) && m_imageColour == null)
				ClearFrames();	// only clear if we aren't showing an animated image or colour frame

			UpdateProcessEvent();
			RequireRender = true;
			m_imagepath = null;
		}

		public void SetColourFrame(int _w, int _h, Colour _frameColour, int _index)
		{
			// Builds an empty texture of the given size with the gadget's TextureFlags, sets the
			// region to cover all of it and fills that region with the colour.
			AnimationFrame frame = CreateFrame(_index);
			
			ImageRef img = new ImageRef(_w, _h);
			
			frame.Texture = TextureManager.CreateEmpty(img, TextureFlags);
			frame.Region = new irect(0, 0, _w, _h);

			frame.Texture.GetActualTexture().ClearRegion(frame.Region, _frameColour);
		}

		public void CreateFramesFromStrip(string _path, int _totalImages, int _imagesPerRow, ipoint _frameSize)
		{
			// Loads the image and texture, then cuts frames with no offset or spacing.
			ImageRef image = ImageManager.Load(_path);
			TextureRef texture = TextureManager.Create(image, TextureFlags);
			CreateFramesFromStrip(texture, _totalImages, _imagesPerRow, _frameSize, new ipoint(0, 0), new ipoint(0, 0));
		}

		public void CreateFramesFromStrip(TextureRef _texture, int _totalImages, int _imagesPerRow, ipoint _frameSize, ipoint _offset, ipoint _separation)
		{
			// The gadget is sized to a single frame before the frames are created.
			UpdateContentSize(_frameSize.x, _frameSize.y);

			int x;
			int y = _offset.y;
			// Walks rows left to right and top to bottom, adding frames that share one texture
			// with their own regions. It stops once _totalImages frames exist, even mid-row. For
			// example, 5 images, 3 per row and 32x32 give x,y of 0,0 32,0 64,0 0,32 32,32.
			for (int i = 0; i < _totalImages;)
			{
				x = _offset.x;
				for (int j = 0; j < _imagesPerRow; j++)
				{
					if (i >= _totalImages)
						return;

					AnimationFrame frame = new AnimationFrame(this);
					frame.Region = new irect(x, y, _frameSize.x, _frameSize.y);
					frame.Texture = _texture;

					Frames.Add(frame);

					i++;

					x += _frameSize.x + _separation.x;
				}

				y += _frameSize.y + _separation.y;
			}

			UpdateProcessEvent();
		}

		public void ReloadCurrentFrame()
		{
			if (Frames == null || Frames.Count == 0)
				return;

			// Reloads only the first frame's image, whatever FrameIndex is.
			Frames[0].ImageRef?.Reload();
		}

		private AnimationFrame GetFrame(int _frameIndex)
		{
			// Returns null for an out-of-range index, a texture frame with no loaded texture or a
			// zero-sized one, or a null region after Clear. Vector frames skip the texture test.
			// Callers treat null as nothing to draw or size.
			if (_frameIndex < 0 || Frames == null || _frameIndex >= Frames.Count)
				return null;

			if (Frames[_frameIndex].VectorShape == null)
			{
				TextureRef texture = Frames[_frameIndex].Texture;
				if (texture?.GetActualTexture() == null || texture.width == 0 || texture.height == 0)
					return null;
			}

			if (Frames[_frameIndex].Region == null)	// return null if frame is still being set
				return null;

			return Frames[_frameIndex];
		}

		public TextureRef GetFrameTexture(int _frameIndex)
		{
			AnimationFrame frame = GetFrame(_frameIndex);
			if (frame == null)
				return null;
			return frame.Texture;
		}

		private void UpdateProcessEvent()
        {
			// The animation handler is needed only with at least two frames and a nonzero speed.
			// m_hasProcessEvent records the current state so the handler is subscribed once and
			// removed only if subscribed.
			bool hasFrames = Frames != null && Frames.Count > 1 && UpdateSpeed != 0f;
            if (hasFrames != m_hasProcessEvent)
            {
				if (hasFrames)
					m_registration_ProcessEvent = WindowManager.OnProcess.DoEveryTime(ProcessEvent);
				else
					m_registration_ProcessEvent?.Remove();

                m_hasProcessEvent = hasFrames;
            }
		}

		private bool m_hasProcessEvent;
		private SystemWeakEventRegistration<ProcessEvent> m_registration_ProcessEvent;

		#region Rendering

		private void ImageGadgetLayoutUpdate(bool updated, rect contentarea, rect cliparea)
        {
			// Layout passes that changed nothing are ignored; otherwise the glyph is rebuilt if
			// forced or if its pixel size changed.
			if (!updated)
				return;

			if (FontIcon != null)
				UpdateFontIcon(m_needsFirstFontUpdate);
		}


		private bool m_needsFirstFontUpdate = true;

		private bool CanUpdateFontIcon()
		{
			// Tiled icons are not supported. Without VectorIconSize the glyph size comes from
			// content height, while Resize would set content size from the glyph.
			if ((ImageFlags & (eImageFlags.TileVertically | eImageFlags.TileHorizontally)) != 0)
				return false;

			if (VectorIconSize == null && (ImageFlags & eImageFlags.Resize) != 0)
				return false;

			return true;
		}

		private void UpdateFontIcon(bool _force)
		{
			if (!CanUpdateFontIcon())
			{
				Core.Utils.YYDebug.BreakDebugger("Image gadget has Resize flag but represents a font icon");
				return;
			}


			// Example: VectorIconSize 32px at conversion 1 gives 32*0.75+0.5 = 24.5, truncated to
			// 24. Without it, a content height of 20 at conversion 1.5 gives 30.5, so 30.
			int size;
			if (VectorIconSize != null)
				size = (int)(VectorIconSize.ToPixels(this) * ScreenToDPIPixelConversion * 0.75f + 0.5f);
			else
				size = (int)(RelativeContentRect.h * ScreenToDPIPixelConversion + 0.5f);

			if (!_force && FontIcon.FontSize == size) 
				return;

			FontIcon.FontSize = size;
			CachedGlyph glyph = m_fontIcon.GetGlyph();
			// With no cached glyph, m_needsFirstFontUpdate stays true so the next layout update
			// forces another try.
			if (glyph != null)
			{
				GlyphTextureSlot slot = glyph.slot;
				irect rect = new irect(slot.loc.x, slot.loc.y, glyph.width, glyph.height);

				// Frame 0 points at the glyph's rectangle on its texture page, sizing the gadget
				// to the glyph when Resize allows.
				SetFrame(slot.TexturePage.GetActualTexture().ImageRef, 0, rect);

				m_needsFirstFontUpdate = false;
				m_lastIconScale = m_layout.AbsoluteScale;
				RequireRender = true;
			}
		}

        private void RenderImage(TimeSpan _deltatime, rect _contentArea)
        {
			Colour contentColour = ContentColour;

			// The background is drawn first so the image lands on top of it.
			if (this.BackgroundColor != null)
				Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, this.BackgroundColor);

			// If the image gadget is representing a font icon, then look up and update the frame.
			if (m_fontIcon != null)
			{
				// The glyph is looked up every render and frame 0 is re-pointed at its slot.
				// SetFrame keeps the texture when the image and rect are unchanged.
				CachedGlyph glyph = m_fontIcon.GetGlyph();
				if (glyph == null)
					return; // Nothing to render.

				GlyphTextureSlot slot = glyph.slot;
				irect rect = new irect(slot.loc.x, slot.loc.y, glyph.width, glyph.height);

				SetFrame(slot.TexturePage.GetActualTexture().ImageRef, 0, rect);

				// A content colour whose value is uint.MaxValue is replaced by the default font
				// icon colour.
				if (contentColour.Value == uint.MaxValue)
					contentColour = StyleManager.DefaultFontIconColour;
			}

			AnimationFrame frame = GetFrame((int)FrameIndex);

			//draw image frame
			if (frame == null)    //remember placement
				return;

			// w and h are the drawn size, scaled by ScaleX and ScaleY. sw and sh are the source
			// size in texels, used for texture coordinates.
			float w = frame.Region.w * ScaleX;
			float h = frame.Region.h * ScaleY;
			float sw = frame.Region.w;
			float sh = frame.Region.h;

			if ((ImageFlags & eImageFlags.Stretch) != 0
				|| ((ImageFlags & eImageFlags.Downscale) != 0 && (w > _contentArea.w || h > _contentArea.h)))
			{
				if ((ImageFlags & eImageFlags.KeepAspectRatio) != 0)
				{
					// Example: frame 64x32 in a 100x100 area gives widthScale 1.5625 and
					// heightScale 3.125. The smaller one is used, so it is drawn at 100x50.
					float widthScale = _contentArea.w / w;
					float heightScale = _contentArea.h / h;

					float scale;
					if ((ImageFlags & eImageFlags.OnlyStretchVertically) != 0)
						scale = heightScale;
					else
						scale = Math.Min(widthScale, heightScale);

					w *= scale;
					h *= scale;
				}
				else
				{
					if ((ImageFlags & eImageFlags.OnlyStretchVertically) == 0)
						w = _contentArea.w;
					h = _contentArea.h;
				}
			}

			bool centre = ImageFlags.HasFlag(eImageFlags.Centre);
			bool tileHori = ImageFlags.HasFlag(eImageFlags.TileHorizontally);
			bool tileVert = ImageFlags.HasFlag(eImageFlags.TileVertically);

			float left = 0;
			float top = 0;
			float right = 0;
			float bottom = 0;

			int wrepeats = 0;
			int hrepeats = 0;
			float renderOffsetX = 0;
			float renderOffsetY = 0;

			if (!tileHori && !tileVert)
			{
				// Padding is applied after right and bottom are set, so it insets the drawn edges
				// and squeezes the image without changing its texture coordinates.
				left = centre ? (_contentArea.x + (_contentArea.w - w) * 0.5f) : _contentArea.x;
				top = centre ? (_contentArea.y + (_contentArea.h - h) * 0.5f) : _contentArea.y;
				if (Origin != null)
				{
					left += (Origin.x);
					top += (Origin.y);
				}
				
				right = left + w;
				bottom = top + h;
				
				if (ImagePadding != null && ImagePadding.Length == 4)
                {
					left += ImagePadding[0]?.ToPixels(this) ?? 0;
					top +=  ImagePadding[1]?.ToPixels(this) ?? 0;
					right -=ImagePadding[2]?.ToPixels(this) ?? 0;
					bottom -=ImagePadding[3]?.ToPixels(this) ?? 0;
                }
			}
			else // work out the number of tiles required and any shift
			{
				// Only tiled axes repeat, using ceiling(area/tile): a 100 px wide area with 30 px
				// tiles needs 4. A zero size gives 1.
				wrepeats =	tileHori ?	(w != 0) ? (int)Math.Ceiling(_contentArea.w / w) : 1 : 1;
				hrepeats =	tileVert ?	(h != 0) ? (int)Math.Ceiling(_contentArea.h / h) : 1 : 1;
				renderOffsetX = _contentArea.x;
				renderOffsetY = _contentArea.y;
				if (Origin != null)
				{
					// Move render left to make room for the origin.
					if (tileHori && w != 0 && Origin.x != 0)
					{
						wrepeats++;
						renderOffsetX = Origin.x < 0 ?
							_contentArea.x + (Origin.x % w)
							: _contentArea.x - (w - (Origin.x % w));
					}
					else
						renderOffsetX += (Origin.x);

					// Move render up to make room for the origin.
					if (tileVert && h != 0 && Origin.y != 0)
					{
						hrepeats++;
						renderOffsetY = Origin.y < 0 ?
							_contentArea.y + (Origin.y % h)
							: _contentArea.y - (h - (Origin.y % h));
					}
					else
						renderOffsetY += (Origin.y);
				}
			}

			if (frame.Texture != null)
			{
				float tw = frame.Texture.width;
				float th = frame.Texture.height;
				// Texture coordinate change per drawn pixel: sw 64, w 128 and tw 256 give 1/512.
				// Clamping uses it to trim coordinates for cropped pixels, and a zero size gives 0
				// instead of dividing by zero.
				float px2u = w != 0 ? (sw / (w * tw)) : 0;
				float py2v = h != 0 ? (sh / (h * th)) : 0;

				// Dividing by the full texture size maps the frame's region, e.g. one cell of a
				// strip or a glyph on a page, to a sub-rectangle of the texture.
				float u1 = (frame.Region.x) / tw;
				float v1 = (frame.Region.y) / th;
				float u2 = (frame.Region.x + sw) / tw;
				float v2 = (frame.Region.y + sh) / th;

				//there is no option for clipping, so clamp, or draw normally
				if (RenderFlags != eTextureRenderFlags.None)
				{
					// Flips swap texture coordinates rather than vertex positions.
					if (RenderFlags.HasFlag(eTextureRenderFlags.FlipHorizontal))
					{
						float tmp = u1;
						u1 = u2;
						u2 = tmp;
					}

					if (RenderFlags.HasFlag(eTextureRenderFlags.FlipVertical))
					{
						float tmp = v1;
						v1 = v2;
						v2 = tmp;
					}
				}

				// All tiles go into this one builder with the frame's texture; 6 matches the
				// vertex count of one quad.
				PrimitiveBuilder<VertexFormatXYCUV> builder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, 6, "ImageGadget").SetTexture1(frame.Texture);

				if (!(tileHori || tileVert))
				{
					// Clamp crops the quad to the content area; tiles always take the clamped path
					// so edge tiles are cut.
					if (ImageFlags.HasFlag(eImageFlags.Clamp))
						RenderClampedImage(builder, _contentArea, px2u, py2v, left, top, w, h, u1, v1, u2, v2, contentColour);
					else
						RenderImage(builder, left, top, right, bottom, u1, v1, u2, v2, contentColour);
				}
				else
				{
					for (int wrep = 0; wrep < wrepeats; wrep++)
					{
						for (int hrep = 0; hrep < hrepeats; hrep++)
						{
							left = renderOffsetX + (w * wrep);
							top = renderOffsetY + (h * hrep);

							RenderClampedImage(builder, _contentArea, px2u, py2v, left, top, w, h, u1, v1, u2, v2, contentColour);
						}
					}
				}

				builder.End(_close: false);
			}
			// If we have a vector shape, render it out uniformly.
			else if (frame.VectorShape != null)
            {
				if (!(tileHori || tileVert))
				{
					// The shape is fitted into the left, top, w and h box through a uniform view
					// matrix and tinted with the content colour.
					ColorTransform colourTransform = new ColorTransform(contentColour);
					ShapeRenderer.DrawShape(frame.VectorShape, frame.VectorShape.adapter<GMShapeAdapter>().GetUniformViewMatrix(left, top, w, h), colourTransform);
				}
				else
				{
					for (int wrep = 0; wrep < wrepeats; wrep++)
					{
						for (int hrep = 0; hrep < hrepeats; hrep++)
						{
							left = renderOffsetX + (w * wrep);
							top = renderOffsetY + (h * hrep);

							ColorTransform colourTransform = new ColorTransform(contentColour);
							ShapeRenderer.DrawShape(frame.VectorShape, frame.VectorShape.adapter<GMShapeAdapter>().GetUniformViewMatrix(left, top, w, h), colourTransform);
						}
					}
				}
			}
		}

		/// <summary>
		/// One frame: a texture or vector shape plus the region of the texture it shows. It owns
		/// its texture, disposing it when replaced, and listens to its image's OnLoad so the region
		/// and the parent's size follow asynchronous loads.
		/// </summary>
		internal class AnimationFrame
		{
			internal Graphics.TextureRef Texture
			{
				get { return m_texture; }
				set
				{
					// On change, the old image's load handler is removed and the old texture
					// disposed before the new texture's image is subscribed.
					if (value != m_texture)
					{
						RemoveLoadHandler();
						m_texture?.Dispose();
						m_texture = value;
						if (this.ImageRef != null)
							this.ImageRef.OnLoad.DoEveryTime(OnImageLoaded);
					}
				}
			}

			internal irect Region
			{
				get
				{
					return m_region;
				}
				set
				{
					// An explicit region turns off region tracking, so a later load callback does
					// not overwrite it.
					m_region = value;
					m_updateRegion = false;
				}
			}

			internal ImageRef ImageRef
			{
				// Derived from the texture, so it is null whenever no texture exists.
				get { return Texture?.GetActualTexture()?.ImageRef; }
				set
				{
					if (value != ImageRef)
					{
						RemoveLoadHandler();
						m_texture?.Dispose();
						m_texture = null;

						if (value != null)
						{
							// A new texture is created with the parent's current TextureFlags and
							// its image's loads are followed.
							m_texture = TextureManager.Create(value, m_parent.TextureFlags);
							value.OnLoad.DoEveryTime(OnImageLoaded);
						}
					}
				}
			}

			internal GMShape VectorShape { get; set; }

			private Image m_parent;
			private bool m_updateRegion;

			private irect m_region = new irect();
			private TextureRef m_texture;

			internal AnimationFrame(Image _parent) { this.m_parent = _parent; }

			internal void Clear()
			{
				RemoveLoadHandler();
				// After Clear the region is null, which GetFrame treats as a frame not yet ready.
				if (this.Texture != null)
					this.Texture.Dispose();
				VectorShape = null;
				Texture = null;
				Region = null;
			}

			internal void Dispose()
			{
				Clear();
				// With no parent, any later load callback returns early.
				m_parent = null;
			}

			internal void UpdateRegion()
			{
				// Marks the region as following the image size.
				m_updateRegion = true;
				ImageRef img = ImageRef;
				if (img == null)
                {
					if (VectorShape != null)
                    {
						// Update to the size of the shape.
						int w	= (int)Math.Ceiling(VectorShape.maxX - VectorShape.minX);
						int h	= (int)Math.Ceiling(VectorShape.maxY - VectorShape.minY);
						Region = new irect(0, 0, w, h);
						m_parent.UpdateContentSize(w, h);
						m_parent.RequireRender = true;
						return;
					}					
					
					Region = new irect();
					return;
				}

				// An image that is not loaded yet is handled by the OnLoad handler subscribed when
				// the texture was set.
				if (img.IsLoaded)
					OnImageLoaded(img);
			}

			private void OnImageLoaded(ImageRef _img)
			{
				if (m_parent == null) return;
				if (m_updateRegion)
				{
					// m_region is written directly so m_updateRegion stays set for later reloads.
					m_region = new irect(0, 0, _img.width, _img.height);
					m_parent.UpdateContentSize(_img.width, _img.height);
				}

				m_parent.RequireRender = true;
			}

			private void RemoveLoadHandler()
			{
				// Only removes the handler when the image has listeners.
				if (ImageRef != null)
				{
					if (ImageRef.OnLoad.HasListeners)
						ImageRef.OnLoad.Remove(OnImageLoaded);
				}
			}
		}

		#region Animation

		private void ProcessEvent(TimeSpan _deltaTime)
		{
			if (Frames.Count <= 1)
				return;

			int frameCount = this.Frames.Count;
			// Example: a 0.05 s tick at speed 0.0333 adds 1.5 frames. Going past the frame count
			// wraps by modulo, so 5.7 with 5 frames becomes 0.7.
			float addFrame = (float)(_deltaTime.TotalSeconds / this.UpdateSpeed);
			if (addFrame != 0)
				RequireRender = true;

			FrameIndex += addFrame;
			if (FrameIndex > frameCount)
				FrameIndex %= frameCount;
		}

		public void ImageLoadCompletionHandler(AsyncImageLoadCompletions asyncLoadCompletions)
		{
			// A re-render is requested only when the current frame's image is among the completed
			// loads.
			if (asyncLoadCompletions.ContainsImageRefCompletion(GetFrame((int)FrameIndex)?.ImageRef))
				RequireRender = true;
		}

		protected void RenderClampedImage(PrimitiveBuilder<VertexFormatXYCUV> _builder, rect _contentArea, float _pixToTexW, float _pixToTexH, float _left, float _top, float _w, float _h, float _u0, float _v0, float _u1, float _v1, Colour _col)
		{
			bool zeroDim = _w == 0 && _h == 0;

			// Tiles whose top-left lies beyond the content area's right or bottom are skipped.
			// Zero-sized quads bypass both tests.
			if ((_left <= _contentArea.right && _top <= _contentArea.bottom) || zeroDim) //Quick rejection test for tiled images
			{
				float right		= Math.Min(_contentArea.right, _left + _w);
				float bottom	= Math.Min(_contentArea.bottom, _top + _h);

				if ((right >= _contentArea.left && bottom >= _contentArea.top) || zeroDim)
				{
					//move tex coords to reflect clipping
					_u1 -= (_w - (right - _left)) * _pixToTexW;
					_v1 -= (_h - (bottom - _top)) * _pixToTexH;

					if (_left < _contentArea.left)
					{
						// _left is below the edge here, so subtracting the negative gap moves u0
						// forward by the hidden pixels.
						_u0 -= (_left - _contentArea.left) * _pixToTexW;
						_left = _contentArea.left;
					}

					if (_top < _contentArea.top)
					{
						_v0 -= (_top - _contentArea.top) * _pixToTexH;
						_top = _contentArea.top;
					}
					
					RenderImage(_builder, _left, _top, right, bottom, _u0, _v0, _u1, _v1, _col);
				}
			}
		}

		protected void RenderImage(PrimitiveBuilder<VertexFormatXYCUV> _builder, float _left, float _top, float _right, float _bottom, float _u0, float _v0, float _u1, float _v1, Colour _col)
		{
			//apply pixel align to re-create best results from glTranslate(f, f, 0)
			_left = (float)Math.Floor(_left);
			// Every corner is floored, so the quad spans whole pixels.
			_top = (float)Math.Floor(_top);
			_right = (float)Math.Floor(_right);
			_bottom = (float)Math.Floor(_bottom);

			// top right
			_builder.AddXYCUV(_left, _top, _col, _u0, _v0);
			// The quad is two triangles sharing the bottom-right and top-left corners, as a
			// TriList requires.
			_builder.AddXYCUV(_right, _top, _col, _u1, _v0);
			_builder.AddXYCUV(_right, _bottom, _col, _u1, _v1);

			// bottom left
			_builder.AddXYCUV(_right, _bottom, _col, _u1, _v1);
			_builder.AddXYCUV(_left, _bottom, _col, _u0, _v1);
			_builder.AddXYCUV(_left, _top, _col, _u0, _v0);
		}

		#endregion

		#endregion
	}
}
