/*
 * Shows one track of a dope sheet. The track is a row gadget that owns, lays out and wires up its
 * DopeSheetKey child gadgets. It draws the track background, border, overlay, child-parameter
 * markers and shadow, and it decides where keys may land when they are dragged or resized. Most
 * changes to the keys, scale, offset, colour and state run through UpdateKeys, which turns each
 * key's frame position and length into a pixel Left and Width and then places the label and icon.
 * The owning DopeSheetTrackPanel gets selection, scroll-width and RaiseUpdated calls, and its
 * OnUpdated event refreshes this track in turn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	public class DopeSheetTrack : GUIBase, IImageLoadCompletionListener
	{
		/// <summary>
		/// The owning panel. It receives RaiseUpdated, UpdateScrollWidth and all selection calls,
		/// and its OnUpdated event drives TrackPanelUpdated.
		/// </summary>
		DopeSheetTrackPanel m_owner;
		/// <summary>
		/// The key list supplied through Keys. Key_PropertyChanged replaces it with a new list
		/// sorted by Key, and the move and resize clamps depend on that order because they treat
		/// list neighbours as timeline neighbours.
		/// </summary>
		IList<DopeSheetKey> m_keys;
		/// <summary>
		/// The keys already attached as child gadgets with handlers hooked. UpdateKey checks this
		/// list so that each key is wired only once.
		/// </summary>
		IList<DopeSheetKey> m_addedKeys = new List<DopeSheetKey>();
		IList<DopeSheetKey> m_selectedKeys = new List<DopeSheetKey>();
		GUIMeasurement m_keyframeWidth;
		/// <summary>
		/// An offset in frames, added to every key position before it is scaled by the keyframe
		/// width.
		/// </summary>
		float m_keyframeOffset;
		float m_length;
		string m_frameBorderPath;
		GUIFrame m_frameBorder;
		bool m_mouseOver = false;
		bool m_contextMenuActive = false;
		bool m_readOnly = false;
		float m_mouseOverKey = -1f;

		Colour m_trackColour;
		Colour m_trackBgColor;
		GUIBase m_overlayWidget;
		string m_overlayWidgetStyle;
		Colour m_bgColour;
		int m_bgAlpha;
		Colour m_borderColour;
		int m_borderAlpha;
		/// <summary>
		/// Read once from the resource adapter in the constructor. NONE stops RenderTrack from
		/// drawing the background and border frames.
		/// </summary>
		eTrackBackgroundResize m_bgResize;
		/// <summary>
		/// These four style names are applied by UpdateTrackStyles according to the track's state.
		/// </summary>
		protected string m_selectedStyle;
		protected string m_normalStyle;
		protected string m_hiddenStyle;
		protected string m_lockedStyle;
		string m_textureParamImagePath;
		string m_textureShadowPath;
		TextureRef m_textureParamImage;
		TextureRef m_textureShadow;
		Label m_trackLabel;
		Image m_trackIcon;
		/// <summary>
		/// A non-interactive container for the label and icon. UpdateTrackWidgets sets its width to
		/// reach the end of the last key.
		/// </summary>
		ScrollPanel m_trackLabelContainer;
		string m_trackLabelStyle;
		string m_trackIconStyle;
		bool m_isHidden;
		bool m_isSelected;
		bool m_isReadOnly;
		bool m_isLocked;

		/// <summary>
		/// A null or whitespace path drops the frame, and asks for a render only if a frame existed
		/// before. Any other path creates the GUIFrame once and then reuses it, applying the
		/// style's FrameSizes. A render is requested at once if the texture is already loaded, and
		/// otherwise once, on its first load.
		/// </summary>
		[CSS("border_texture", "the border texture")] public string BorderTexture
		{
			get => m_frameBorderPath;
			set
			{
				if (value == m_frameBorderPath) return;
				m_frameBorderPath = value;
				if (String.IsNullOrWhiteSpace(value))
				{
					if (m_frameBorder != null)
						RequireRender = true;
					m_frameBorder = null;
					return;
				}
				if (m_frameBorder == null)
				{
					m_frameBorder = new GUIFrame();
				}
				m_frameBorder.FrameName = value;
				m_frameBorder.Sizes = FrameSizes;
				if (m_frameBorder.FrameTexture.IsLoaded)
					RequireRender = true;
				else
				{
					m_frameBorder.FrameTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((_img) =>
					{
						RequireRender = true;
					});
				}
			}
		}

		/// <summary>
		/// Every change destroys the current overlay gadget. A non-empty style then creates a new
		/// child with that style that ignores the mouse, so clicks still reach the track.
		/// RenderTrack draws it explicitly.
		/// </summary>
		[CSS("overlay_style", "the overlay texture")] public string OverlayStyle
		{
			get => m_overlayWidgetStyle;
			set
			{
				if (m_overlayWidgetStyle == value)
					return;
				m_overlayWidgetStyle = value;
				if (m_overlayWidget != null)
				{
					m_overlayWidget.RemoveFromParent();
					m_overlayWidget.Destroy();
					m_overlayWidget = null;
				}

				if (String.IsNullOrEmpty(m_overlayWidgetStyle))
					return;
				
				m_overlayWidget = new GUIBase();
				m_overlayWidget.StyleName = m_overlayWidgetStyle;
				m_overlayWidget.HandleMouseEvents = false;
				AddChildGadget(m_overlayWidget);
			}
		}
		
		/// <summary>
		/// Writes the alpha into the existing background colour and ContentColour in place.
		/// TrackColor rebuilds the background colour from m_bgAlpha, so an alpha set before the
		/// colour still takes effect.
		/// </summary>
		[CSS("background_alpha", "background colour alpha modifier")] public int BackgroundAlpha
		{
			get => m_bgAlpha;
			set
			{
				if (m_bgAlpha == value)
					return;
				m_bgAlpha = value;
				if (m_bgColour != null)
					m_bgColour.alpha = m_bgAlpha;
				if (ContentColour != null)
					ContentColour.alpha = m_bgAlpha;
			}
		}
		
		/// <summary>
		/// Updated in place here and reapplied whenever TrackColor rebuilds the border colour.
		/// </summary>
		[CSS("border_alpha", "border colour alpha modifier")] public int BorderAlpha
		{
			get => m_borderAlpha;
			set
			{
				if (m_borderAlpha == value)
					return;
				m_borderAlpha = value;
				if (m_borderColour != null)
					m_borderColour.alpha = m_borderAlpha;
			}
		}

		[CSS("track_bg_color", "Track bacground colour")] public Colour TrackBgColor
		{
			get => m_trackBgColor;
			set
			{
				m_trackBgColor = value;
			}
		}

		public IList<DopeSheetKey> Keys
		{
			get => m_keys;
			// Replacing the list first detaches every previously attached key, then attaches and
			// lays out the new ones and notifies the owner. A null list is accepted, and
			// UpdateKeys then only places the label and icon.
			set { RemoveKeys(); m_keys = value; UpdateKeys(); m_owner.RaiseUpdated();
			}
		}

		/// <summary>
		/// Selection changes both the track style and the key layout.
		/// </summary>
		public bool IsSelected
		{
			get => m_isSelected;
			set
			{
				if (m_isSelected == value)
					return;
				m_isSelected = value;
				UpdateTrackStyles();
				UpdateKeys();
			}
		}

		public float Length
		{
			get => m_length;
			set
			{
				m_length = value;
				UpdateKeys();
				if (Model != null)
					Model.UpdateTrackBounds(float.MaxValue, 0);
			}
		}

		/// <summary>
		/// Changing the scale or the frame offset re-lays out every key and the label widgets.
		/// </summary>
		public GUIMeasurement KeyframeWidth { get => m_keyframeWidth; set { m_keyframeWidth = value; UpdateKeys(); } }
		public float KeyframeOffset { get => m_keyframeOffset; set { m_keyframeOffset = value; UpdateKeys(); } }

		/// <summary>
		/// Pushed to every key in UpdateKey. Track_MouseUp reads it to suppress the context menu
		/// and the deselect-all. Unlike the state flags below, it re-lays out even when the value
		/// is unchanged.
		/// </summary>
		public bool ReadOnly
		{
			get => m_readOnly; set
			{
				m_readOnly = value;
				UpdateKeys();
				UpdateTrackStyles();
			}
		}

		/// <summary>
		/// Builds the background and border colours from the RGB of the new colour and the current
		/// alpha modifiers. The background colour also becomes ContentColour, and keys with
		/// InheritTrackColour take the colour during UpdateKeys.
		/// </summary>
		public Colour TrackColor
		{
			get => m_trackColour;
			set
			{
				if (m_trackColour == value)
					return;
				m_trackColour = value;
				m_bgColour = new Colour(m_trackColour.red, m_trackColour.green, m_trackColour.blue, m_bgAlpha);
				m_borderColour = new Colour(m_trackColour.red, m_trackColour.green, m_trackColour.blue, m_borderAlpha);
				ContentColour = m_bgColour;
				UpdateKeys();
			}
		}

		/// <summary>
		/// A non-empty path loads or updates the texture reference, and an empty path disposes it.
		/// PostRenderTrack draws parameter markers only while this texture exists.
		/// </summary>
		[CSS("parameter_indicator_image", "Child parameter key indicator image")] public string ParameterImage
		{
			get => m_textureParamImagePath;
			set
			{
				if (value == m_textureParamImagePath)
					return;
				m_textureParamImagePath = value;
				if (!String.IsNullOrEmpty(value))
					LoadTextureFromPath(value, ref m_textureParamImage);
				else
				{
					m_textureParamImage?.Dispose();
					m_textureParamImage = null;
				}
			}
		}

		[CSS("parameter_indicator_colour", "Child parameter key indicator colour")] public Colour ParameterColour { get; set;}
		
		/// <summary>
		/// The style setters only store the name. It takes effect the next time UpdateTrackStyles
		/// runs, which happens on a change of IsSelected, IsHidden, IsLocked or ReadOnly.
		/// </summary>
		[CSS("style_selected", "Style for this key when it is selected/highlighted")] public string SelectedStyle
		{
			get => m_selectedStyle;
			set
			{
				if (m_selectedStyle == value)
					return;
				m_selectedStyle = value;
			}
		}
		
		[CSS("style_hidden", "Style for this key when it is deselected")] public string HiddenStyle
		{
			get => m_hiddenStyle;
			set
			{
				if (m_hiddenStyle == value)
					return;
				m_hiddenStyle = value;
			}
		}

		[CSS("style_locked", "Style for this key when it is deselected")] public string LockedStyle
		{
			get => m_lockedStyle;
			set
			{
				if (m_lockedStyle == value)
					return;
				m_lockedStyle = value;
			}
		}

		[CSS("style_normal", "Style for this key when it is deselected")] public string NormalStyle
		{
			get => m_normalStyle;
			set
			{
				if (m_normalStyle == value)
					return;
				m_normalStyle = value;
			}
		}

		/// <summary>
		/// An empty style removes the label. Otherwise the label is created once inside the label
		/// container, then styled. Its text is the localised builtin track name when the resource
		/// is a builtin track that has one, and the resource name otherwise. This relies on Model
		/// and the container, which the constructor sets.
		/// </summary>
		[CSS("label_style", "If set, this track's name will be rendered in a label with this stylename")]
		public string LabelStyle
		{
			get => m_trackLabelStyle;
			set
			{
				if(m_trackLabelStyle == value)
					return;
				m_trackLabelStyle = value;
				if (String.IsNullOrEmpty(m_trackLabelStyle))
				{
					m_trackLabel?.RemoveFromParent();
					m_trackLabel = null;
					return;
				}
				
				if (m_trackLabel == null)
				{
					m_trackLabel = new Label();
					string localised = Model.Resource.builtinName != eBuiltinTrack.NONE
						? TrackNames.GetLocalisedTrackName(Model.Resource.builtinName)
						: null;
					if (!String.IsNullOrEmpty(localised))
						m_trackLabel.LocalisationCaption = localised;
					else
						m_trackLabel.Caption = Model.Resource.name;
					m_trackLabel.HandleMouseEvents = false;
					m_trackLabelContainer.AddChildGadget(m_trackLabel);
				}

				m_trackLabel.StyleName = m_trackLabelStyle;
			}
		}

		/// <summary>
		/// Added to the frame offset and the first key's position when UpdateTrackWidgets places
		/// the label.
		/// </summary>
		[CSS("label_offset_x", "Track label base X offset")] public GUIMeasurement LabelOfsetX { get; set; }

		/// <summary>
		/// Follows the same create-once, remove-on-empty rule as LabelStyle, using an Image placed
		/// by IconOffsetX.
		/// </summary>
		[CSS("icon_style", "If set, this track's icon will be rendered in a label with this stylename")]
		public string IconStyle
		{
			get => m_trackIconStyle;
			set
			{
				if (m_trackIconStyle == value)
					return;
				m_trackIconStyle = value;
				if (String.IsNullOrEmpty(m_trackIconStyle))
				{
					m_trackIcon?.RemoveFromParent();
					m_trackIcon = null;
					return;
				}

				if (m_trackIcon == null)
				{
					m_trackIcon = new Image();
					m_trackIcon.HandleMouseEvents = false;
					m_trackLabelContainer.AddChildGadget(m_trackIcon);
				}

				m_trackIcon.StyleName = m_trackIconStyle;
			}
		}

		[CSS("icon_offset_x", "Track icon base X offset")] public GUIMeasurement IconOffsetX { get; set; }

		/// <summary>
		/// Loaded and disposed like ParameterImage. While Model.HasShadow is set, it is drawn
		/// across the full content width at the texture's own height.
		/// </summary>
		[CSS("shadow_image", "Track shadow image")] public string ShadowImage
		{
			get => m_textureShadowPath;
			set
			{
				if (value == m_textureShadowPath)
					return;
				m_textureShadowPath = value;
				if (!String.IsNullOrEmpty(value))
					LoadTextureFromPath(value, ref m_textureShadow);
				else
				{
					m_textureShadow?.Dispose();
					m_textureShadow = null;
				}
			}
		}
		
		/// <summary>
		/// Hidden and locked are mirrored from the model by OnTrackModelPropertyChanged, and each
		/// change restyles the track.
		/// </summary>
		public bool IsHidden
		{
			get => m_isHidden;
			set
			{
				if (m_isHidden == value)
					return;
				m_isHidden = value;
				UpdateTrackStyles();
			}
		}
		public bool IsLocked
		{
			get => m_isLocked;
			set
			{
				if (m_isLocked == value)
					return;
				m_isLocked = value;
				UpdateTrackStyles();
			}
		}
		public bool IsReadOnly
		{
			get => m_isReadOnly;
			set
			{
				if (m_isReadOnly == value)
					return;
				m_isReadOnly = value;
			}
		}
		/// <summary>
		/// Checked by all three key-placement rules; when false, a key start is floored at frame 0.
		/// </summary>
		public bool AllowNegativeKey { get; set; } = true;
		/// <summary>
		/// When set, TryClampKeyMove hands over to TryMoveNoClamp, which pushes neighbours aside
		/// instead of refusing an overlap.
		/// </summary>
		public bool AllowMoveToExistingKey { get; set; } = false;
		/// <summary>
		/// Together with the resize's own flag, a pure length change shifts every later key rather
		/// than being capped.
		/// </summary>
		public bool PushAdjacentKeys { get; set; } = false;

		public readonly IDopeSheetModel Model;

		/// <summary>
		/// The track spans the parent's full width from its left edge. The constructor subscribes
		/// to owner updates, its own mouse events, model property changes and resource renames, and
		/// Destroy removes these. Setting TrackColor here builds the background and border colours
		/// before the first render.
		/// </summary>
		public DopeSheetTrack(DopeSheetTrackPanel _owner, IDopeSheetModel _model)
			: base("dope_sheet_track")
		{
			m_owner = _owner;
			Model = _model;

			Left = GUIMeasurement.NativePixels(0f);
			Width = GUIMeasurement.Percentage(100f);
			
			m_trackLabelContainer = new ScrollPanel();
			m_trackLabelContainer.StyleName = "dope_sheet_track_label_container";
			m_trackLabelContainer.HandleMouseEvents = false;
			AddChildGadget(m_trackLabelContainer);
			
			_owner.OnUpdated.DoEveryTime(TrackPanelUpdated);
			OnMouseDown.DoEveryTime(Track_MouseDown);
			OnMouseUp.DoEveryTime(Track_MouseUp);
			OnMouseMove.DoEveryTime(Track_MouseMove);

			TrackColor = Model.TrackColour;
			m_bgResize = Model.Resource.adapter<GMTrackAdapter>().backgroundMode;

			Model.PropertyChanged.DoEveryTime(OnTrackModelPropertyChanged);
			
			Model.Resource.StartWatchingForChange(OnTrackPropertyChanged, nameof(Model.Resource.name));
		}

		/// <summary>
		/// Keeps a user-named track's label in step with renames. Builtin tracks keep their
		/// localised caption.
		/// </summary>
		void OnTrackPropertyChanged(object _sender, string _property)
		{
			if (_sender == Model.Resource && _property == nameof(Model.Resource.name) && m_trackLabel != null && Model.Resource.builtinName == eBuiltinTrack.NONE)
				m_trackLabel.Caption = Model.Resource.name;
		}
		/// <summary>
		/// Ignores notifications that arrive after Destroy. Otherwise it copies the hidden, locked
		/// or colour value from the model through the setters, so styles and colours refresh.
		/// </summary>
		void OnTrackModelPropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			if (Destroyed)
				return;

			if (_e.PropertyName == nameof(Model.IsHidden))
				IsHidden = Model.IsHidden;
			else if (_e.PropertyName == nameof(Model.IsLocked))
				IsLocked = Model.IsLocked;
			else if (_e.PropertyName == nameof(Model.TrackColour))
				TrackColor = Model.TrackColour;
		}

		/// <summary>
		/// Unhooks the old menu before attaching the new one. A null menu, or one with no entries,
		/// is not attached. ContextMenu_ActiveChange calls this with null when a menu closes, so
		/// Track_MouseUp fetches the model's menu again on each right-click.
		/// </summary>
		void SetContextMenu(ContextMenu _menu)
		{
			if (ContextMenu == _menu)
				return;

			if (ContextMenu != null)
			{
				ContextMenu.OnActiveStateChange.Remove(ContextMenu_ActiveChange);
				ContextMenu.DetachFromGadget(this);
			}

			if (_menu != null && _menu.EntryCount > 0)
			{
				_menu.AttachToGadget(this, true);
				_menu.OnActiveStateChange.DoEveryTime(ContextMenu_ActiveChange);
			}
		}
		
		/// <summary>
		/// Resolves the path against the GUI resources and updates the reference in place, so an
		/// existing TextureRef can be reused or replaced.
		/// </summary>
		void LoadTextureFromPath(string _path, ref TextureRef _textureRef)
		{
			TextureRef.UpdateTextureRef(ResolveGUIPath(_path), ref _textureRef);
		}
		
		/// <summary>
		/// Creation tracks draw nothing. The frame covers the span from the first to the last key,
		/// shifted by the frame offset. For example, with a width of 10 px, keys 2 to 8 and an
		/// offset of 0.5, x = 20 + 5 = 25 and w = 80 - 25 + 5 = 60, so the frame spans 25 to 85.
		/// </summary>
		public void RenderTrack(TimeSpan _deltaTime, rect _contentarea, PrimitiveBuilder<VertexFormatXYC> _builder)
		{
			if (Model.IsCreationTrack)
				return;
			
			float keyframewidth = KeyframeWidth.ToPixels(this);
			float start = Model.FirstKeyOnTrack * keyframewidth;
			float finish = Model.LastKeyOnTrack * keyframewidth;
			float finishVisible = Math.Min(_contentarea.w, finish);
			
			float x = start + KeyframeOffset * keyframewidth;
			float w = finish - x + KeyframeOffset * keyframewidth;

			if (TrackBgColor != null)
			{
				// The background quad is one pixel shorter than the content area.
				Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h - 1, TrackBgColor);
			}
			
			if (m_overlayWidget != null)
			{
				m_overlayWidget.RenderContent(_deltaTime, _contentarea);
			}

			if (m_bgResize != eTrackBackgroundResize.NONE)
			{
				float scale = DPIPixelToScreenConversion;
				// The frames start one pixel below the top of the area and use the DPI scale for
				// their slices.
				Frame.RenderFrame(x, _contentarea.y + 1, w, _contentarea.h - 1, m_bgColour, scale);
				if (m_frameBorder != null)
					m_frameBorder.RenderFrame(x, _contentarea.y + 1, w, _contentarea.h - 1, m_borderColour, scale);
			}
		}

		public void PostRenderTrack(TimeSpan _deltaTime, rect _contentarea, PrimitiveBuilder<VertexFormatXYC> _builder)
		{
			// this actually renders the parameter key markers, that were supposed to be drawn together with this track, really
			if (m_textureParamImage != null && Model.HasChildren)
			{
				// Each marker sits at the top of the area, centred on its key. px comes from
				// GUILayout with the DPI scale. For example, key 4, offset 0.5, px 10 and an image
				// 8 wide give x = 45 - 4 - 1 = 40.
				point pos = new point(0, _contentarea.y);
				float px = GUILayout.CalculateValue( DPIPixelToScreenConversion, KeyframeWidth, 0, 0, 1);
				Colour colour = Model.TrackColour;
				float imgWidth = m_textureParamImage.width;
				const float ofsetFudge = -1f;

				// Only child tracks that are parameter tracks and not creation tracks contribute
				// markers, and creation keys inside them are skipped.
				foreach (IDopeSheetModel model in Model.Children)
				{
					GMBaseTrack track = model.Resource;
					if (track.isCreationTrack)
						continue;

					GMTrackAdapter trackAdapter = track.adapter<GMTrackAdapter>();
					if (!trackAdapter.isParameterTrack)
						continue;

					IReadOnlyList<IKeyframe> keys = trackAdapter.getKeyframes();
					if (keys == null)
						continue;
					foreach (IKeyframe key in keys)
					{
						if (key.IsCreationKey)
							continue;
						pos.x =  (key.Key + KeyframeOffset) * px - imgWidth / 2 + ofsetFudge;
						Scene.DrawTexturedQuad(m_textureParamImage, pos, colour, true);
					}
				}
			}
			if (Model.HasShadow && m_textureShadow != null)
			{
				rect shadowarea = new rect(_contentarea);
				shadowarea.h = m_textureShadow.height;
				
				Scene.DrawTexturedQuadRegion(m_textureShadow, shadowarea,
				                             new rect(0, 0, m_textureShadow.width, m_textureShadow.height, false),
				                             Colour.White);
			}
		}

		/// <summary>
		/// The loop never advances i. Each RemoveKey takes element 0 out of m_addedKeys, so the
		/// loop runs until the list is empty, and a fresh list is then assigned.
		/// </summary>
		public void RemoveKeys()
		{
			if (m_addedKeys != null)
			{
				for (int i = 0; i < m_addedKeys.Count;)
					RemoveKey(m_addedKeys[0]);
			}
			m_addedKeys = new List<DopeSheetKey>();
		}

		/// <summary>
		/// Sets every key to the track height minus 2 native pixels, so m_keys must be non-null.
		/// UpdateKey sets the full height, so the next UpdateKeys replaces this.
		/// </summary>
		public void UpdateKeyHeight()
		{
			foreach (DopeSheetKey key in m_keys)
				key.Height = new GUIMeasurement(Height.ToPixels(this) - 2f, eGUIMeasurementMode.NativePixels);
		}

		/// <summary>
		/// Runs on every owner OnUpdated, including those this track raises after key moves and
		/// list changes. It refreshes colour, model bounds and label placement, but not the key
		/// layout.
		/// </summary>
		void TrackPanelUpdated()
		{
			if (Destroyed)
				return;
			TrackColor = Model.TrackColour;
			Model.UpdateTrackBounds(float.MaxValue, 0);
			UpdateTrackWidgets();
		}

		/// <summary>
		/// The container reaches from 0 to the end of the last key. The icon and label start at the
		/// first key plus their own offsets. For example, with a width of 10, offset 1, first key 3
		/// and IconOffsetX 4, left = 4 + 10 + 30 = 44.
		/// </summary>
		void UpdateTrackWidgets()
		{
			float scale = DPIPixelToScreenConversion;
			float keyframeWidth = GUILayout.CalculateValue(scale, KeyframeWidth, 0f, 0f, 1f);
			float ofset = KeyframeOffset * keyframeWidth;
			if (m_trackLabelContainer != null)
				m_trackLabelContainer.Width = new GUIMeasurement(ofset + Model.LastKeyOnTrack * keyframeWidth, eGUIMeasurementMode.NativePixels);
			
			if (m_trackIcon != null)
			{
				float left = GUILayout.CalculateValue(scale, IconOffsetX, 0f, 0f, 1f) + ofset;
				m_trackIcon.Left = new GUIMeasurement(left + Model.FirstKeyOnTrack * keyframeWidth, eGUIMeasurementMode.NativePixels);
			}
			
			if (m_trackLabel != null)
			{
				float left = GUILayout.CalculateValue(scale, LabelOfsetX, 0f, 0f, 1f) + ofset;
				m_trackLabel.Left = new GUIMeasurement(left + Model.FirstKeyOnTrack * keyframeWidth, eGUIMeasurementMode.NativePixels);
			}
		}

		void UpdateTrackStyles()
		{
			// Later assignments win, so selected beats hidden, hidden beats locked, and locked
			// beats normal. A track that is both hidden and locked gets HiddenStyle.
			StyleName = NormalStyle;
			if (IsLocked)
				StyleName = LockedStyle;
			if (IsHidden)
				StyleName = HiddenStyle;
			if (IsSelected)
				StyleName = SelectedStyle;
			RequireRender = true;
		}

		void ContextMenu_ActiveChange(bool _state)
		{
			m_contextMenuActive = _state;
			if (!_state)
				SetContextMenu(null);
		}

		void HighlightTrack()
		{
			RequireRender = true;
		}

		void StopHighlightTrack()
		{
			RequireRender = true;
		}

		/// <summary>
		/// Attaches the key as a child and hooks its mouse, property, move and resize callbacks.
		/// The TryMove and TryClampResize delegates let the key ask this track where it may go.
		/// RemoveKey undoes this wiring.
		/// </summary>
		void AddKey(DopeSheetKey _key)
		{
			m_addedKeys.Add(_key);
			AddChildGadget(_key);
			_key.IsReadOnly = ReadOnly;
			
			_key.PropertyChanged.DoEveryTime(Key_PropertyChanged);

			_key.OnKeyMouseDown.DoEveryTime(KeyClickedDown);
			_key.OnKeyMouseUp.DoEveryTime(KeyClickedUp);
			_key.OnMouseMove.DoEveryTime(KeyMouseMove);

			_key.TryMove = TryClampKeyMove;
			_key.TryClampResize = TryClampKeyResize;

			_key.OnBeginMove.DoEveryTime(Key_BeginMove);
			_key.OnMoved.DoEveryTime(Key_MoveDone);

			_key.OnResized.DoEveryTime(Key_ResizeDone);
		}

		void RemoveKey(DopeSheetKey _key)
		{
			m_addedKeys.Remove(_key);
			RemoveGadget(_key);
			_key.PropertyChanged.Remove(Key_PropertyChanged);

			_key.OnKeyMouseDown.Remove(KeyClickedDown);
			_key.OnKeyMouseUp.Remove(KeyClickedUp);
			_key.OnMouseMove.Remove(KeyMouseMove);

			_key.TryMove = null;
			_key.TryClampResize = null;

			_key.OnBeginMove.Remove(Key_BeginMove);
			_key.OnMoved.Remove(Key_MoveDone);
		}

		void Key_BeginMove()
		{
		}

		/// <summary>
		/// After a move the whole track is re-laid out, because neighbours may have been pushed.
		/// The scroll width is updated and the owner is notified.
		/// </summary>
		void Key_MoveDone(DopeSheetKey _key, float _newkey, bool _snapped)
		{
			UpdateKeys();
			m_owner.UpdateScrollWidth();
			m_owner.RaiseUpdated();
		}

		/// <summary>
		/// A finished resize only updates the panel's scroll width.
		/// </summary>
		void Key_ResizeDone(DopeSheetKey _key, float _newlength, bool _snapped)
		{
			m_owner.UpdateScrollWidth();
		}

		/// <summary>
		/// Each key is given its successor in list order so that UpdateKey can tell whether the two
		/// touch. Any key not yet wired is attached along the way.
		/// </summary>
		public void UpdateKeys()
		{
			if(m_keys != null)
			{
				for (int i = 0; i < m_keys.Count; i++)
				{
					DopeSheetKey nextKey = i < m_keys.Count - 1 ? m_keys[i + 1] : null;
					UpdateKey(m_keys[i], nextKey);
				}
				RequireRender = true;
			}
			UpdateTrackWidgets();
		}

		/// <summary>
		/// Converts the key's frame values to native pixels and attaches the key first if needed. A
		/// null KeyframeWidth gives every key a zero scale.
		/// </summary>
		void UpdateKey(DopeSheetKey _key, DopeSheetKey _nextKey)
		{
			if(!m_addedKeys.Contains(_key)) 
				AddKey(_key);
			float scale = DPIPixelToScreenConversion;
			float keyframeWidth = KeyframeWidth != null ? KeyframeWidth.ToPixels(this) : 0;
			float keyWidth = keyframeWidth * _key.Length;
			float paddingLeft = GUILayout.CalculateValue(scale, _key.PaddingLeft, 0f, 0f, 1f);
			float paddingRight = GUILayout.CalculateValue(scale, _key.PaddingRight, 0f, 0f, 1f);
			float minWidth = GUILayout.CalculateValue(scale, _key.MinWidth, 0f, 0f, 1f);
			
			_key.IsReadOnly = ReadOnly;
			_key.KeyWidth = keyframeWidth;
			_key.KeyframeOffset = KeyframeOffset;
			// A key touches its successor when it stretches or when it ends exactly at the next
			// key's frame; this uses exact float equality. The last key never touches.
			_key.TouchesNextNeighbor = _nextKey != null && (_key.Stretch || _key.Key + _key.Length == _nextKey.Key);
			_key.Top = GUIMeasurement.NativePixels(0);
			// For example, with a width of 10, Key 2, Length 3, offset 0.5, PaddingLeft 1 and
			// PaddingRight 2, Left = 20 + 5 + 1 = 26 and the width is 30 + 2 - 1 = 31. A touching
			// key adds PaddingLeft back, giving a width of 32.
			_key.Left = new GUIMeasurement(keyframeWidth * _key.Key + keyframeWidth * KeyframeOffset + paddingLeft, eGUIMeasurementMode.NativePixels);
			float keyW = Math.Max(keyWidth, minWidth) + paddingRight - paddingLeft;
			if (_key.TouchesNextNeighbor)
				keyW += paddingLeft;
			_key.Width = GUIMeasurement.NativePixels(keyW);
			_key.Height = new GUIMeasurement(Height.ToPixels(this), eGUIMeasurementMode.NativePixels);

			if (_key.InheritTrackColour) // don't rely on databinding to make this happen.
				_key.KeyColour = Model.TrackColour;

			// While the key is being dragged or resized, the panel scrolls so that the mouse stays
			// in view.
			bool isResizing = _key.IsResizing;
			if (isResizing || _key.IsMoving)
			{
				if (m_owner != null && m_owner.DopeSheetPanel != null)
					m_owner.DopeSheetPanel.ScrollMouseIntoView();
			}
		}
		
		/// <summary>
		/// A left or right press on an unselected key selects it through the owner and ends there.
		/// A left press on an already selected key does nothing here; toggling happens on release.
		/// Middle presses start the owner's selection handling at window mouse coordinates.
		/// </summary>
		void KeyClickedDown(DopeSheetKey _key, eMouseButtons _buttons, float _mouseX, float _mouseY)
		{
			if (!_key.IsSelected && (_buttons.HasFlag(eMouseButtons.Left) || _buttons.HasFlag(eMouseButtons.Right)))
			{
				m_owner.SelectKey(_key, !_key.IsSelected, _mouseX, _mouseY, _buttons);
				return;
			}
			
			if (_buttons.HasFlag(eMouseButtons.Middle))
				m_owner.SelectionOnMouseDown(WindowManager.MouseX, WindowManager.MouseY, _buttons);
		}
		
		void KeyClickedUp(DopeSheetKey _key, eMouseButtons _buttons, float _mouseX, float _mouseY)
		{
			// A plain left click on a selected key deselects it. The key must not have moved, been
			// resized or changed selection during the press.
			if (_key.IsSelected && !_key.IsMoving && !_key.IsResizing && !_key.SelectionChanged && _key.SysFlags.HasFlag(eSystemFlags.L_FIRED))
			{
				m_owner.SelectKey(_key, !_key.IsSelected, _mouseX, _mouseY, _buttons);
				return;
			}

			if (_key.SysFlags.HasFlag(eSystemFlags.M_FIRED))
				m_owner.SelectionOnMouseUp(WindowManager.MouseX, WindowManager.MouseY, _buttons);
		}

		void KeyMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Only middle-button drags over a key are forwarded to the owner's selection handling.
			if (_buttons.HasFlag(eMouseButtons.Middle))
				m_owner.SelectionOnMouseMove(WindowManager.MouseX, WindowManager.MouseY, _buttons); 
		}
		
		
		// no clamp test function
		float TryMoveNoClamp(DopeSheetKey _self, float _key, float _mouseOverKey)
		{
			// The overlap-allowing move rule. It walks outward from the dragged key through its
			// list neighbours, in steps of 0.9 frames towards the target. Each neighbour it
			// reaches is pushed aside by the dragged key's length, unless the mouse is on that
			// neighbour's far half, in which case the dragged key stops against it. It changes
			// neighbour keys directly.
			bool clampLeft = _key < _self.Key;
			if (!AllowNegativeKey && _key < 0)
				_key = 0;
			
			float length = _self.Length;
			float cachedLength = _self.Length;
			bool finished = false;
			float result = _self.Key;
			float limitTest = clampLeft ? _self.Key - 1 : _self.Key + 1;
			
			int i = m_keys.IndexOf(_self);
			
			// if this key is the last key or the first key, shortcut:
			if (i <= 0 & clampLeft)
				return _key;
			if (i >= (m_keys.Count - 1) && !clampLeft)
				return _key;

			// if not shortcutting, go for the first key to test
			if (clampLeft)
				i--;
			else
				i += 1;

			while (true)
			{
				DopeSheetKey toTest = m_keys[i];
				float keyLength = toTest.Length;

				// Example: A at 0 with length 2, and the dragged key at 5 with length 1, moving
				// left to 1. The scan reaches 1.3, where A's end of 2 is in range. With the mouse
				// at 1.5, past A's midpoint of 1, the result is 2. With the mouse at 0.5, A is
				// pushed to 1 and the result is 0.
				if (clampLeft)
				{
					if (toTest.Key + keyLength >= limitTest)
					{
						if (_mouseOverKey > (toTest.Key + keyLength * 0.5f))
						{
							if (finished)
								return result;
							else
								return toTest.Key + keyLength;
						}
						toTest.Key += length;
						limitTest = toTest.Key - cachedLength;
						i -= 1;
						finished = true;
					}						
				}
				else
				{
					if (limitTest + cachedLength >= toTest.Key)
					{
						if (_mouseOverKey < (toTest.Key + keyLength * 0.5f))
						{
							if (finished)
								return result;
							else
								return toTest.Key - cachedLength;
						}
						toTest.Key -= length;
						limitTest = toTest.Key + keyLength;
						i += 1;
						finished = true;
					}						
				}
				// After a push, result is the slot directly before or after the pushed neighbour.
				// Otherwise it is the scan position reached so far.
				result = limitTest;
				if (i == -1 || i == m_keys.Count)
					break;

				if (clampLeft)
					limitTest -= 0.9f;
				else
					limitTest += 0.9f;
				if (clampLeft && limitTest >= _key)
					continue;
				if (!clampLeft && limitTest <= _key)
					continue;
				break;
			}

			// With nothing pushed, the 0.9-frame scan can overshoot the target, so a result beyond
			// it falls back to the target.
			if (!finished)
			{
				if (clampLeft && result < _key)
					return _key;
				if (!clampLeft && result > _key)
					return _key;
			}

			return result;
		}
		
		/// <summary>
		/// Per-neighbour record for TryClampKeyMove. Left and Right say whether the dragged key can
		/// go before or after that neighbour, given which half the mouse is over. The distances are
		/// measured in frames from the mouse to the neighbour's start and end.
		/// </summary>
		class KeyFit
		{
			public float LeftDistance, RightDistance;
			public bool Left, Right;
			public DopeSheetKey Element;

			public KeyFit(DopeSheetKey _element)
			{
				Element = _element;
			}
		}
		
		float TryClampKeyMove(DopeSheetKey _self, float _key, float _mouseOverKey)
		{
			// The default move rule forbids overlap with unselected keys. Selected keys are
			// skipped because they move with the dragged key.
			if (AllowMoveToExistingKey)
				return TryMoveNoClamp(_self, _key, _mouseOverKey);
			
			IList<KeyFit> fits = new List<KeyFit>();
			bool rightmove = _key > _self.Key;
			int id = m_keys.IndexOf(_self);

			bool clamps = false;
			for (int i = 0; i < m_keys.Count; i++)
			{
				DopeSheetKey toTest = m_keys[i];
				if (toTest == _self || toTest.IsSelected)
					continue;
				
				// Only keys from one before the dragged key onward are candidates for a right
				// move, and only keys up to one after it for a left move.
				if (rightmove && i < id - 1)
					continue;
				if (!rightmove && i > id + 1)
					continue;

				float se = toTest.Key + toTest.Length;
				float ss = toTest.Key;
				// A stretching key occupies only its start frame. Spans are closed, so touching
				// ends count as a clash: a neighbour spanning 3 to 5 clashes with a target
				// starting at 5.
				if (toTest.Stretch)
					se = toTest.Key;

				bool mestretch = _self.Stretch;
				float me = _key + _self.Length;
				float ms = _key;

				if (mestretch)
					me = _key;
				
				if (!clamps)
					clamps = ms >= ss && ms <= se || me >= ss && me <= se || ss >= ms && ss <= me || se >= ms && se <= me;
				
				// fit = fits on left or right
				KeyFit fit = new KeyFit(toTest);
				fits.Add(fit);
				
				float meDelta = toTest.Key + toTest.Length * 0.5f;
				// Left needs the mouse on the neighbour's first half and a neighbour start above
				// 0. Right needs the mouse on the second half, plus either no next key or a gap to
				// it wider than the dragged length (1 for a stretch key).
				fit.Left = toTest.Key > 0 && _mouseOverKey <= meDelta;
				fit.LeftDistance = toTest.Key - _mouseOverKey;

				DopeSheetKey next = i < m_keys.Count - 1 ? m_keys[i + 1] : null;
				if (next == _self)
					next = null;
				
				if (_mouseOverKey > meDelta)
				{
					if (next == null)
						fit.Right = true;
					else 
						fit.Right =  next.Key - se > (_self.Stretch ? 1 : _self.Length);
				}
				else
					fit.Right = false;
				fit.RightDistance = _mouseOverKey - se;
			}

			if (!clamps)
				return _key;

			// Fallback order: first, directly before the first candidate when allowed. For
			// example, a candidate at 4 and a dragged length of 2 give 2. Next, the gap between
			// adjacent candidates whose edge is nearest the mouse. Next, after the last candidate.
			// Otherwise the key stays put.
			if (fits[0].Left && (AllowNegativeKey || fits[0].Element.Key >= (_self.Stretch ? 1 : _self.Length)))
				return fits[0].Element.Key - (_self.Stretch ? 1 : _self.Length);

			Func<float> calcResult = null;
			float closestDist = Single.MaxValue;
			for (int i = 1; i < fits.Count; i++)
			{
				KeyFit prev = fits[i - 1];
				KeyFit next = fits[i];
				if (prev.Right && next.Left)
				{
					if (prev.RightDistance < next.LeftDistance)
					{
						if (prev.RightDistance <= closestDist)
						{
							closestDist = prev.RightDistance;
							calcResult = () =>
							{
								DopeSheetKey p = prev.Element;
								DopeSheetKey n = next.Element;
								// Limits the target to the gap. For example, a previous key
								// spanning 0 to 3 and a next key at 8, with a dragged length of 2,
								// bound the target to 3 to 6.
								return _key.Clamp(p.Key + (p.Stretch ? 1 : p.Length), n.Key - (_self.Stretch ? 1 : _self.Length));
							};
						}
					}
					else if (next.LeftDistance <= closestDist)
					{
						closestDist = next.LeftDistance;
						calcResult = () =>
						{
							DopeSheetKey p = prev.Element;
							DopeSheetKey n = next.Element;
							return _key.Clamp(p.Key + (p.Stretch ? 1 : p.Length), n.Key - (_self.Stretch ? 1 : _self.Length));
						};
					}						
				}
			}

			if (calcResult != null)
				return calcResult();
			
			// otherwise, if we locat to the right
			if (fits[fits.Count - 1].Right)
			{
				DopeSheetKey last = fits[fits.Count - 1].Element;
				// A stretching last key reserves one frame after its start; any other key reserves
				// its full length.
				float min = (last.Stretch ? 1 + last.Key : last.Key + last.Length);
				return _key.Clamp(min , Int32.MaxValue);
			}

			return _self.Key;
		}

		/// <summary>
		/// Returns true when it adjusted the proposed span, with the adjusted values in the out
		/// parameters. False means the proposal stands, because the outs equal the inputs.
		/// </summary>
		bool TryClampKeyResize(DopeSheetKey _self, float _newkey, float _newlength, out float _clampedKey, out float _clampedLength, bool _pushAdjacent)
		{
			_clampedKey = _newkey;
			_clampedLength = _newlength;

			if (PushAdjacentKeys && _pushAdjacent)
			{
				// For a pure length change, every other key starting at or after this key's start
				// is shifted by the growth and snapped with 0.5. For example, growing from 2 to 5
				// moves a key at 6 to 9 before snapping.
				if (_newkey == _self.Key && _newlength != _self.Length)
				{
					foreach (DopeSheetKey key in m_keys)
					{
						if (key != _self && key.Key >= _self.Key)
						{
							bool snapped = false;
							float next = key.Key + _newlength - (_self.Stretch ? 1 : _self.Length);
							next = SequenceUtils.SnapToKey(next, 0.5f, ref snapped);
							key.Key = next;
						}
					}
					return false;
				}
			}
			
			int i = m_keys.IndexOf(_self);

			// lock the right
			if (_self.Key > _newkey)
			{
				// When growing leftwards, the start stops at the previous key's end and the length
				// grows so that the right end stays fixed. For example, self at 5 with length 2,
				// previous spanning 1 to 4, and a new start of 3 give start 4 and length 3.
				if (i > 0)
				{
					DopeSheetKey before = m_keys[i - 1];
					if (before.Key + before.Length >= _newkey)
					{
						_clampedKey = before.Key + (before.Stretch ? 1 : before.Length);
						_clampedLength = _self.Length + (_self.Key - _clampedKey);
						return true;
					}
				}
				else
				{
					if (!AllowNegativeKey)
					{
						// For the first key, with negatives disallowed, the start is floored at 0
						// and the length grows by the same amount. For example, key 2 with length
						// 3 and a new start of -1 give start 0 and length 5.
						_clampedKey = Math.Max(0, _clampedKey);
						_clampedLength = _self.Length + (_self.Key - _clampedKey);
						return true;
					}
				}
			}
			else
			{
				if (_self.Length < _newlength)
				{
					// When growing rightwards, the last key is unrestricted. Otherwise the length
					// is capped so that the key ends at the next key's start, measured from the
					// current start.
					if (i == m_keys.Count - 1)
						return false;
					DopeSheetKey after = m_keys[i + 1];
					if (after.Key <= _newkey + _newlength)
					{
						_clampedLength = after.Key - _self.Key;
						return true;
					}
				}
			}

			return false;
		}

		void Key_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			DopeSheetKey key = (DopeSheetKey)_sender;
			if (_e.PropertyName == nameof(key.Key) || _e.PropertyName == nameof(key.Length) ||
			    _e.PropertyName == nameof(key.Stretch))
			{
				// A change of position, length or stretch re-sorts into a new list. OrderBy is
				// stable, so keys with equal Key keep their order. Any other property re-lays out
				// only this key, with no successor, so TouchesNextNeighbor stays false until the
				// next full update.
				m_keys = m_keys.OrderBy(_k => _k.Key).ToList();
				UpdateKeys();
				m_owner.RaiseUpdated();
			}
			else
			{
				UpdateKey(key, null);
			}
		}

		void Track_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Presses on the empty track area go straight to the dope sheet panel, using window
			// mouse coordinates.
			m_owner.DopeSheetPanel.SelectionOnMouseDown(WindowManager.MouseX, WindowManager.MouseY, _buttons); 
		}
		
		/// <summary>
		/// On an editable track, a right release attaches the model's context menu and opens it at
		/// the mouse. A left release outside a panel drag deselects all keys. Left or middle
		/// releases always finish the panel's selection, read-only or not.
		/// </summary>
		void Track_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!ReadOnly)
			{
				if ((SysFlags & eSystemFlags.R_FIRED) != 0)
				{
					if (ContextMenu == null)
						SetContextMenu(Model.ContextMenu);
					if (ContextMenu != null)
					{
						
						ContextMenu?.ActivateMenuAtMousePos(this);
					}
				}
				
				if (!m_owner.DopeSheetPanel.IsDragging && (SysFlags & eSystemFlags.L_FIRED) != 0)
				{
					// deselect all
					m_owner.DeselectAllKeys();
				}
				
			}

			if ((SysFlags & eSystemFlags.L_FIRED) != 0 || (SysFlags & eSystemFlags.M_FIRED) != 0)
				m_owner.DopeSheetPanel.SelectionOnMouseUp(WindowManager.MouseX, WindowManager.MouseY, _buttons, true);
		}
		
		void Track_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_owner.DopeSheetPanel.SelectionOnMouseMove(WindowManager.MouseX, WindowManager.MouseY, _buttons); 
		}
		
		/// <summary>
		/// Each key is selected or deselected through the owner, not by setting the key's own
		/// state.
		/// </summary>
		void SelectKeys(bool _selected)
		{
			foreach (DopeSheetKey key in Keys)
			{
				if (_selected)
					m_owner.SelectKey(key);
				else
					m_owner.DeselectKey(key);
			}
		}

		/// <summary>
		/// Removes the three subscriptions made in the constructor before the base teardown, then
		/// detaches every key.
		/// </summary>
		public override void Destroy()
		{
			Model.Resource.StopWatchingForChange(OnTrackPropertyChanged, nameof(Model.Resource.name));
			m_owner.OnUpdated.Remove(TrackPanelUpdated);
			Model.PropertyChanged.Remove(OnTrackModelPropertyChanged);
			base.Destroy();

			RemoveKeys();
		}
	}
}
