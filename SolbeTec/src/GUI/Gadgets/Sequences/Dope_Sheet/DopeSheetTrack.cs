/*
 * Draws one track row of a dope sheet and hosts the key gadgets that sit on it, keeping both in
 * step with an IDopeSheetModel. Model property changes and the owning panel's OnUpdated event push
 * hidden, locked and colour state into the track, which restyles itself and lays its keys out
 * again. UpdateKeys wires each key once and turns its keyframe position into pixels from
 * KeyframeWidth and KeyframeOffset. While a key is dragged or resized, it calls back into
 * TryClampKeyMove and TryClampKeyResize, which fit the new value around neighbouring keys.
 * RenderTrack and PostRenderTrack draw the background span, the child-parameter indicators and the
 * shadow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GUI;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet {
    /// <summary>
    /// Implements IImageLoadAutoRender so that finished loads of its border, indicator or shadow
    /// images can trigger a redraw through ImageLoadCompletionRenderFilter.
    /// </summary>
    public class DopeSheetTrack : GUIBase, IImageLoadAutoRender {
        private DopeSheetTrackPanel m_owner;
        /// <summary>
        /// Keys shown on this track. The clamp methods treat list neighbours as positional
        /// neighbours, and Key_PropertyChanged re-sorts the list by Key to keep that true.
        /// </summary>
        private IList<DopeSheetKey> m_keys;
        /// <summary>
        /// Stays null until KeyframeWidth is assigned; UpdateKey treats a null width as 0 pixels
        /// per keyframe.
        /// </summary>
        private GUIAlignmentInput m_keyframeWidth = null;
        /// <summary>
        /// Offset in keyframe units, added to every key position before it is multiplied by the
        /// keyframe width.
        /// </summary>
        private float m_keyframeOffset = 0;
        private float m_length = 0;
        private bool m_mouseOver = false;

        /// <summary>
        /// Tracks whether the attached context menu is open; ContextMenu_ActiveChange sets it.
        /// </summary>
        private bool m_contextMenuActive = false;

        /// <summary>
        /// Backs ReadOnly, which is pushed into every key and gates the context menu. It is
        /// separate from m_isReadOnly, which backs IsReadOnly.
        /// </summary>
        private bool m_readOnly = false;

        [CSS("border_texture", "the border texture", eCSSMode.Style)]
        public string BorderTexture 
        {
            get => m_frameBorderPath;
            set 
            {
                if(value == m_frameBorderPath) {
                    return;
                }
                m_frameBorderPath = value; 
                // An empty path drops the frame and asks for a render only if a frame was actually
                // being drawn before.
                if(string.IsNullOrWhiteSpace(value)) {
                    if(m_frameBorder != null) {
                        RequireRender = true;
                    }
                    m_frameBorder = null;
                    return;
                }

                // The existing GUIFrame is reused, so changing the path only renames its texture
                // and refreshes its sizes.
                if(m_frameBorder == null) {
                    m_frameBorder = new GUIFrame();
                }
                m_frameBorder.FrameName = value;
                m_frameBorder.Sizes = FrameSizes;

                // An already loaded texture can be drawn at once; otherwise the redraw is deferred
                // to a single load callback.
                if(m_frameBorder.FrameTexture.IsLoaded) {
                    RequireRender = true;
                    return;
                }

                m_frameBorder.FrameTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((_) =>
                {
                    RequireRender = true;
                });
            }
        }

        /// <summary>
        /// Optional child gadget styled by OverlayStyle. It ignores the mouse, and RenderTrack
        /// draws it over the flat background colour.
        /// </summary>
        private GUIBase m_overlayWidget = null;
        private string m_overlayWidgetStyle = null;

        [CSS("overlay_style", "the overlay texture", eCSSMode.Style)]
        public string OverlayStyle {
            get => m_overlayWidgetStyle;
            set
            {
                if(m_overlayWidgetStyle == value) {
                    return;
                }

                m_overlayWidgetStyle = value;

                // The old overlay is detached and destroyed before any replacement is made, so at
                // most one overlay child exists at a time.
                if(m_overlayWidget != null) {
                    m_overlayWidget.RemoveFromParent();
                    m_overlayWidget.Destroy();
                    m_overlayWidget = null;
                }

                if(string.IsNullOrEmpty(m_overlayWidgetStyle)) {
                    return;
                }
                m_overlayWidget = new GUIBase();
                m_overlayWidget.StyleName = m_overlayWidgetStyle;
                m_overlayWidget.HandleMouseEvents = false;
                AddChildGadget(m_overlayWidget);
            }
        }

        private GUIFrame m_frameBorder;
        /// <summary>
        /// Alphas applied to the colours derived from TrackColor. TrackColor copies them into new
        /// colours, and the alpha setters patch the existing colour objects in place.
        /// </summary>
        private int m_bgAlpha;
        private int m_borderAlpha;

        [CSS("background_alpha", "background colour alpha modifier", eCSSMode.Style)]
        public int BackgroundAlpha {
            get { return m_bgAlpha; }
            set {
                if(m_bgAlpha == value) {
                    return;
                }
                m_bgAlpha = value;
                // m_bgColour stays null until TrackColor has been set once, hence the check.
                if(m_bgColour != null) {
                    m_bgColour.alpha = m_bgAlpha;
                }
                
                // TrackColor assigns ContentColour the same object as m_bgColour, so this usually
                // updates one shared colour.
                if(ContentColour != null) {
                    ContentColour.alpha = m_bgAlpha;
                }
            }
        }

        [CSS("border_alpha", "border colour alpha modifier", eCSSMode.Style)]
        public int BorderAlpha {
            get { return m_borderAlpha; }
            set {
                if(m_borderAlpha == value) {
                    return;
                }
                m_borderAlpha = value;
                if(m_borderColour != null) {
                    m_borderColour.alpha = m_borderAlpha;
                }
            }
        }

        private string m_frameBorderPath;
        private Colour m_trackColour;
        private Colour m_trackBgColor;

        /// <summary>
        /// Has no change check and asks for no render. When non-null, RenderTrack fills the whole
        /// content area with it, under everything else.
        /// </summary>
        [CSS("track_bg_color", "Track bacground colour", eCSSMode.Style)]
        public Colour TrackBgColor { 
            get => m_trackBgColor;
            set
            {
                m_trackBgColor = value;
            }
        }

        /// <summary>
        /// Style names chosen by UpdateTrackStyles. Their setters only store the name, so a new
        /// name shows after the next state change calls UpdateTrackStyles.
        /// </summary>
        protected string m_selectedStyle = null;
        protected string m_normalStyle = null;
        protected string m_hiddenStyle = null;
        protected string m_lockedStyle = null;
        private Colour m_bgColour;
        private Colour m_borderColour;

        private string m_textureParamImagePath = null;
        private string m_textureShadowPath = null;
        private TextureRef m_textureParamImage = null;
        private TextureRef m_textureShadow = null;

        /// <summary>
        /// Read from the track adapter in the constructor; with Disabled, RenderTrack skips the
        /// framed key span.
        /// </summary>
        private eTrackBackgroundResize m_bgResize = eTrackBackgroundResize.Keys;

        private Label m_trackLabel = null;
        private Image m_trackIcon = null;
        /// <summary>
        /// ScrollPanel that holds the optional label and icon. UpdateTrackWidgets sizes it to end
        /// at the track's last key.
        /// </summary>
        private ScrollPanel m_trackLabelContainer;

        private string m_trackLabelStyle = null;
        private string m_trackIconStyle = null;

        private bool m_isHidden;
        private bool m_isReadOnly;
        private bool m_isLocked;

        private bool m_isSelected;

        public readonly IDopeSheetModel Model;

        /// <summary>
        /// Re-renders when the frame border, the parameter indicator or the shadow image has just
        /// finished loading.
        /// </summary>
        public bool ImageLoadCompletionRenderFilter(AsyncImageLoadCompletions recentCompletions)
        {
            return recentCompletions.ContainsFileCompletion(m_frameBorderPath)
                || recentCompletions.ContainsFileCompletion(m_textureParamImagePath)
                || recentCompletions.ContainsFileCompletion(m_textureShadowPath);
        }

        [CSS("parameter_indicator_image", "Child parameter key indicator image", eCSSMode.Style)]
        public string ParameterImage
        {
            get => m_textureParamImagePath;
            set
            {
                if (value == m_textureParamImagePath) return;
                m_textureParamImagePath = value;

                // A non-empty path is resolved through the GUI style paths and loaded into
                // m_textureParamImage; an empty one disposes and clears it, which turns the
                // indicators off.
                if (!String.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_textureParamImage);
                else
                {
                    if (m_textureParamImage != null)
                        m_textureParamImage.Dispose();
                    m_textureParamImage = null;
                }
            }
        }

        /// <summary>
        /// PostRenderTrack tints the indicators with Model.TrackColour rather than this value.
        /// </summary>
        [CSS("parameter_indicator_colour", "Child parameter key indicator colour", eCSSMode.Style)]
        public Colour ParameterColour
        {
            get;
            set;
        }

        [CSS("style_selected", "Style for this key when it is selected/highlighted", eCSSMode.Style)]
        public string SelectedStyle
        {
            get => m_selectedStyle;
            set
            {
                // Only stores the style; unlike IsHidden or IsLocked, it does not call
                // UpdateTrackStyles.
                if (m_selectedStyle == value) return;
                m_selectedStyle = value;
            }
        }

        [CSS("style_hidden", "Style for this key when it is deselected", eCSSMode.Style)]
        public string HiddenStyle
        {
            get => m_hiddenStyle;
            set
            {
                if (m_hiddenStyle == value) return;
                m_hiddenStyle = value;
            }
        }

        [CSS("style_locked", "Style for this key when it is deselected", eCSSMode.Style)]
        public string LockedStyle
        {
            get => m_lockedStyle;
            set
            {
                if (m_lockedStyle == value) return;
                m_lockedStyle = value;
            }
        }

        [CSS("style_normal", "Style for this key when it is deselected", eCSSMode.Style)]
        public string NormalStyle
        {
            get => m_normalStyle;
            set
            {
                if (m_normalStyle == value) return;
                m_normalStyle = value;
            }
        }

        [CSS("label_style", "If set, this track's name will be rendered in a label with this stylename", eCSSMode.Style)]
        public string LabelStyle 
        {
            get => m_trackLabelStyle;
            set
            {
                if(m_trackLabelStyle == value) {
                    return;
                }

                m_trackLabelStyle = value;
                // An empty style removes the label, and it is created afresh if a style is set
                // again.
                if(string.IsNullOrEmpty(m_trackLabelStyle)) {
                    m_trackLabel?.RemoveFromParent();
                    m_trackLabel = null;
                    return;
                }

                // The label is created lazily and its caption is fixed here. Only user-defined
                // tracks get later renames, through OnTrackPropertyChanged.
                if(m_trackLabel == null) {
                    m_trackLabel = new Label();
                    // Built-in tracks get a localisation key from TrackNames. If that yields
                    // nothing, the raw resource name is used as a plain caption.
                    string trackLoc = Model.Resource.builtinName != eBuiltinTrack.UserDefined ? TrackNames.GetLocalisedTrackName(Model.Resource.builtinName) : null;
                    if(!String.IsNullOrEmpty(trackLoc)) {
                        m_trackLabel.LocalisationCaption = trackLoc;
                    } else {
                        m_trackLabel.Caption = Model.Resource.name;
                    }
                    
                    m_trackLabel.HandleMouseEvents = false;
                    // The label goes into the label container, which the constructor creates, so
                    // this setter relies on the constructor having run.
                    m_trackLabelContainer.AddChildGadget(m_trackLabel);
                }
                m_trackLabel.StyleName = m_trackLabelStyle;
            }
        }

        /// <summary>
        /// Resolved to pixels in UpdateTrackWidgets and added to the label's left position along
        /// with the keyframe offset.
        /// </summary>
        [CSS("label_offset_x", "Track label base X offset", eCSSMode.Style)]
        public GUIAlignmentInput LabelOfsetX { get; set; }

        [CSS("icon_style", "If set, this track's icon will be rendered in a label with this stylename", eCSSMode.Style)]
        public string IconStyle {
            get => m_trackIconStyle;
            set
            {
                if(m_trackIconStyle == value) {
                    return;
                }

                m_trackIconStyle = value;
                // Mirrors LabelStyle: an empty style removes the icon, and a non-empty one lazily
                // creates an Image inside the label container.
                if(string.IsNullOrEmpty(m_trackIconStyle)) {
                    m_trackIcon?.RemoveFromParent();
                    m_trackIcon = null;
                    return;
                }

                if(m_trackIcon == null) {
                    m_trackIcon = new Image();
                    m_trackIcon.HandleMouseEvents = false;
                    m_trackLabelContainer.AddChildGadget(m_trackIcon);
                }
                m_trackIcon.StyleName = m_trackIconStyle;
            }
        }

        /// <summary>
        /// Resolved to pixels in UpdateTrackWidgets and added to the icon's left position.
        /// </summary>
        [CSS("icon_offset_x", "Track icon base X offset", eCSSMode.Style)]
        public GUIAlignmentInput IconOffsetX { get; set; }

        [CSS("shadow_image", "Track shadow image", eCSSMode.Style)]
        public string ShadowImage
        {
            get => m_textureShadowPath;
            set
            {
                if (value == m_textureShadowPath) return;
                m_textureShadowPath = value;

                // Same load and dispose pattern as ParameterImage; PostRenderTrack draws the
                // shadow only while this texture exists.
                if (!String.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_textureShadow);
                else
                {
                    if (m_textureShadow != null)
                        m_textureShadow.Dispose();
                    m_textureShadow = null;
                }
            }
        }

        public bool IsHidden
        {
            get => m_isHidden;
            set
            {
                // Model.IsHidden changes reach this through OnTrackModelPropertyChanged; the check
                // avoids restyling when nothing changed.
                if (m_isHidden == value) return;
                m_isHidden = value;
                UpdateTrackStyles();
            }
        }

        public bool IsLocked
        {
            get => m_isLocked;
            set
            {
                if (m_isLocked == value) return;
                m_isLocked = value;
                UpdateTrackStyles();
            }
        }

        /// <summary>
        /// Stores the flag only; key read-only state comes from ReadOnly, not from this.
        /// </summary>
        public bool IsReadOnly
        {
            get => m_isReadOnly;
            set
            {
                if (m_isReadOnly == value) return;
                m_isReadOnly = value;
            }
        }

        public bool IsSelected { 
            get => m_isSelected;
            set { 
                // Selection changes both the track style and the keys, because UpdateKeys
                // reapplies layout and read-only state to every key.
                if(m_isSelected == value) {
                    return;
                }
                m_isSelected = value;
                UpdateTrackStyles();
                UpdateKeys();
            }
        }

        /// <summary>
        /// When true, dragging uses TryMoveNoClamp, which can swap the dragged key with neighbours
        /// instead of fitting it into a gap.
        /// </summary>
        public bool AllowMoveToExistingKey { get; set; }

        /// <summary>
        /// Used by TryClampKeyResize: when a key's length changes in place, later keys shift by the
        /// change.
        /// </summary>
        public bool PushAdjacentKeys { get; set; }

        /// <summary>
        /// When false, moves and leftward resizes are held at keyframe 0.
        /// </summary>
        public bool AllowNegativeKey { get; set; } = true;

        /// <summary>
        /// Keys already wired to this track's handlers; UpdateKey checks it so each key is wired
        /// only once.
        /// </summary>
        private IList<DopeSheetKey> m_addedKeys = new List<DopeSheetKey>();
        private float m_mouseOverKey = -1;
        private IList<DopeSheetKey> m_selectedKeys = new List<DopeSheetKey>();

        /// <summary>
        /// The label container must exist before LabelStyle or IconStyle are set, because both
        /// setters add their gadgets into it.
        /// </summary>
        public DopeSheetTrack(DopeSheetTrackPanel _owner, IDopeSheetModel _model) : base("dope_sheet_track") {
            m_owner = _owner;
            Model = _model;
            Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage);

            m_trackLabelContainer = new ScrollPanel();
            m_trackLabelContainer.StyleName = "dope_sheet_track_label_container";
            m_trackLabelContainer.HandleMouseEvents = false;
            AddChildGadget(m_trackLabelContainer);

            // This subscription and the two model subscriptions below are all removed again in
            // Destroy.
            _owner.OnUpdated.DoEveryTime(TrackPanelUpdated);

            OnMouseDown.DoEveryTime(Track_MouseDown);
            OnMouseUp.DoEveryTime(Track_MouseUp);
            OnMouseMove.DoEveryTime(Track_MouseMove);

            // Builds the background and border colours from the model's colour and lays out any
            // keys.
            TrackColor = Model.TrackColour;
            // The background mode is read once here; later changes to the adapter are not picked
            // up by this track.
            m_bgResize = Model.Resource.adapter<GMTrackAdapter>().backgroundMode;
            Model.PropertyChanged.DoEveryTime(OnTrackModelPropertyChanged);
            Model.Resource.StartWatchingForChange(OnTrackPropertyChanged, nameof(Model.Resource.name));
        }

        private void OnTrackPropertyChanged(object _sender, string _property)
        {
            // Reacts only to renames of this track's own resource.
            if(_sender != Model.Resource)
                return;
            if(_property != nameof(Model.Resource.name)) 
                return;
            
            // Built-in tracks keep their localised caption, so only user-defined tracks follow the
            // resource name.
            if(m_trackLabel != null && Model.Resource.builtinName == eBuiltinTrack.UserDefined) {
                m_trackLabel.Caption = Model.Resource.name;
            }
        }

        private void OnTrackModelPropertyChanged(object _sender, PropertyChangedEventArgs _e) 
        {
            // Model events can still arrive while the track is being torn down; a destroyed track
            // ignores them.
            if(Destroyed) {
                return;
            }

            switch(_e.PropertyName) {
                case nameof(Model.IsHidden): {
                    IsHidden = Model.IsHidden;
                    break;
                }
                case nameof(Model.IsLocked): {
                    IsLocked = Model.IsLocked;
                    break;
                }

                case nameof(Model.TrackColour): {
                    TrackColor = Model.TrackColour;
                    break;
                }
            }
        }

        /// <summary>
        /// Swaps the attached context menu, moving the active-state handler with it. A menu with no
        /// entries is not attached at all.
        /// </summary>
        private void SetContextMenu(ContextMenu _menu) {
            if(ContextMenu == _menu) {
                return;
            }

            if(ContextMenu != null) {
                ContextMenu.OnActiveStateChange.Remove(ContextMenu_ActiveChange);
                ContextMenu.DetachFromGadget(this);
            }

            if(_menu != null && _menu.EntryCount > 0) {
                _menu.AttachToGadget(this);
                _menu.OnActiveStateChange.DoEveryTime(ContextMenu_ActiveChange);
            }
            
        }

        private void LoadTextureFromPath(string _path, ref TextureRef _textureRef)
        {
            // Paths are resolved through GUIStyle before the shared TextureRef is updated in place
            // through the ref parameter.
            TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(_path), ref _textureRef);
        }

        /// <summary>
        /// Draws the flat background, the overlay, then the framed span covering the keys. Example:
        /// width 10, offset 1, first key 2, last key 8 gives firstKey 20 and bgarea_x 30. bgarea_w
        /// is 80 - 30 + 10 = 60, so the span runs from pixel 30 to 90.
        /// </summary>
        public void RenderTrack(TimeSpan _deltaTime, rect _contentarea, PrimitiveBuilder<VertexFormatXYC> _builder) {
            // Creation tracks draw nothing.
            if(Model.IsCreationTrack) {
                return;
            }

            float keyFrameWidth = KeyframeWidth.value;

            float firstKey = Model.FirstKeyOnTrack * keyFrameWidth;
            float lastKey = Model.LastKeyOnTrack * keyFrameWidth;

            float bgarea_x = firstKey + KeyframeOffset * keyFrameWidth;
            float bgarea_w = lastKey - bgarea_x + KeyframeOffset * keyFrameWidth;

            if (TrackBgColor != null) {
                // Drawn one pixel short of the full height, and the framed span starts one pixel
                // lower, so the rows differ by a line.
                Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h - 1, TrackBgColor, null);
            }

            if(m_overlayWidget != null) {
                m_overlayWidget.RenderContent(_deltaTime, _contentarea);
            }

            // With eTrackBackgroundResize.Disabled, only the flat colour and the overlay are drawn,
            // with no framed span.
            if(m_bgResize != eTrackBackgroundResize.Disabled) {
                // Frame is the base gadget's frame, tinted with the background colour that carries
                // the background alpha.
                Frame.RenderFrame(bgarea_x, _contentarea.y + 1, bgarea_w, _contentarea.h - 1, m_bgColour);

                if(m_frameBorder != null) {
                    m_frameBorder.RenderFrame(bgarea_x, _contentarea.y + 1, bgarea_w, _contentarea.h - 1, m_borderColour);
                }
            }
        }

        /// <summary>
        /// Draws a marker at each key of each child parameter track, then the shadow strip across
        /// the top.
        /// </summary>
        public void PostRenderTrack(TimeSpan _deltaTime, rect _contentarea, PrimitiveBuilder<VertexFormatXYC> _builder) {
            if (m_textureParamImage != null && Model.HasChildren)
            {
                point ofs = new point(0, _contentarea.y);
                // The width is resolved through GUILayout here, whereas RenderTrack reads
                // KeyframeWidth.value directly.
                float keyFrameWidth = GUILayout.CalculateValue(KeyframeWidth, 0, 0, 1);
                Colour clr = Model.TrackColour;

                foreach(IDopeSheetModel child in Model.Children) {
                    GMBaseTrack childrenResource = child.Resource;
                    // Creation children and non-parameter children are skipped, so only parameter
                    // tracks produce markers.
                    if(childrenResource.isCreationTrack) {
                        continue;
                    }
                    var childTrack = childrenResource.adapter<GMTrackAdapter>();
                    if (!childTrack.isParameterTrack) {
                        continue;
                    }
                    
                    IReadOnlyList<IKeyframe> paramKeys = childTrack.getKeyframes();
                    if (paramKeys != null)
                    {
                        foreach (IKeyframe eachKey in paramKeys)
                        {
                            if (eachKey.IsCreationKey)
                                continue;

                            float yOffset = -1;

                            // Example: key 4, offset 1, width 10 gives 50. With an 8-pixel image,
                            // 4 - (-1) = 5 is subtracted, so the marker starts at 45.
                            ofs.x = ((float)eachKey.Key + KeyframeOffset) * keyFrameWidth;
                            ofs.x -= (m_textureParamImage.width) * 0.5f - yOffset;
                            Scene.DrawTexturedQuad(m_textureParamImage, ofs, clr, true);
                        }
                    }
                }
            }

            if (Model.HasShadow && m_textureShadow != null)
            {
                // The shadow spans the full content width at the top, at the texture's own height,
                // untinted.
                rect dstRect = new rect(_contentarea);
                dstRect.h = m_textureShadow.height;
                Scene.DrawTexturedQuadRegion(m_textureShadow, dstRect,
                    new rect(0, 0, m_textureShadow.width, m_textureShadow.height, false), Colour.White);
            }
        }

        /// <summary>
        /// Unsubscribes from the resource, the owner and the model, so none of them call back into
        /// a destroyed track, then unwires every key.
        /// </summary>
        public override void Destroy() {
            Model.Resource.StopWatchingForChange(OnTrackPropertyChanged, nameof(Model.Resource.name));
            m_owner.OnUpdated.Remove(TrackPanelUpdated);
            Model.PropertyChanged.Remove(OnTrackModelPropertyChanged);
            base.Destroy();
            RemoveKeys();
        }

        public void RemoveKeys() {
            if(m_addedKeys != null) {
                // The counter never advances. Each RemoveKey call takes the first key out of
                // m_addedKeys, so Count shrinks until the loop ends.
                for(int i = 0; i < m_addedKeys.Count;) {
                    RemoveKey(m_addedKeys[0]);
                }
            }
            // A fresh list, so keys passed in later are all wired again by UpdateKey.
            m_addedKeys = new List<DopeSheetKey>();
        }

        /// <summary>
        /// Keys are set two pixels shorter than the track, but the next UpdateKeys call sets them
        /// back to the full track height.
        /// </summary>
        public void UpdateKeyHeight() {
            foreach(DopeSheetKey key in m_keys) {
                key.Height = new GUIAlignmentInput(Height.value - 2f, eGUIAlignmentMode.Pixel);
            }
        }

        /// <summary>
        /// Runs on every owner update, refreshing the colour, the model's track bounds, then the
        /// label and icon positions that depend on those bounds.
        /// </summary>
        private void TrackPanelUpdated() {
            if(Destroyed) {
                return;
            }
            TrackColor = Model.TrackColour;
            Model.UpdateTrackBounds();
            UpdateTrackWidgets();
        }

        /// <summary>
        /// Example: width 10, offset 1, first key 2, last key 8, IconOffsetX 4. The container
        /// becomes 10 + 80 = 90 pixels wide and the icon sits at 4 + 10 + 20 = 34.
        /// </summary>
        private void UpdateTrackWidgets() {
            var keyFrameWidth = GUILayout.CalculateValue(KeyframeWidth, 0, 0, 1);

            float offset = KeyframeOffset * keyFrameWidth;
            if (m_trackLabelContainer != null)
            {
                m_trackLabelContainer.Width = new GUIAlignmentInput(offset + Model.LastKeyOnTrack * keyFrameWidth, eGUIAlignmentMode.Pixel);
            }

            if(m_trackIcon != null) {
                float iconOffset = GUILayout.CalculateValue(IconOffsetX, 0, 0, 1) + offset;
                m_trackIcon.Left = new GUIAlignmentInput(iconOffset + Model.FirstKeyOnTrack * keyFrameWidth, eGUIAlignmentMode.Pixel);
            }

            if(m_trackLabel != null) {
                float labelOffset = GUILayout.CalculateValue(LabelOfsetX, 0, 0, 1) + offset;
                m_trackLabel.Left = new GUIAlignmentInput(labelOffset + Model.FirstKeyOnTrack * keyFrameWidth, eGUIAlignmentMode.Pixel);
            }
        }

        /// <summary>
        /// Later checks overwrite earlier ones, so the order is selected, then hidden, then locked,
        /// then normal. For example, a track that is both hidden and locked gets HiddenStyle.
        /// </summary>
        private void UpdateTrackStyles() {
            StyleName = NormalStyle;
            if(IsLocked) {
                StyleName = LockedStyle;
            }
            if(IsHidden) {
                StyleName = HiddenStyle;
            }

            if(IsSelected) {
                StyleName = SelectedStyle;
            }
            RequireRender = true;
        }

        private void ContextMenu_ActiveChange(bool _state) {
            m_contextMenuActive = _state;
            // Once the menu closes it is detached, so the next right click attaches the model's
            // current menu again.
            if(!_state) {
                SetContextMenu(null);
            }
        }

        /// <summary>
        /// Highlighting only asks for a redraw; the drawn look comes from the current style.
        /// </summary>
        private void HighlightTrack() {
            RequireRender = true;
        }

        private void StopHighlightTrack() {
            RequireRender = true;
        }

        /// <summary>
        /// Besides the event handlers, the key's TryMove and TryClampResize delegates point at this
        /// track's clamp methods, so drags are constrained by the track's key list.
        /// </summary>
        private void AddKey(DopeSheetKey _key) {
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

        /// <summary>
        /// Undoes the wiring done in AddKey and drops the key from this gadget's children.
        /// </summary>
        private void RemoveKey(DopeSheetKey _key) {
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

        private void Key_BeginMove() {
        }

        /// <summary>
        /// A finished move relays out all keys, then has the owner recompute scroll width and
        /// notify its listeners, since the track's extent may have changed.
        /// </summary>
        private void Key_MoveDone(DopeSheetKey _key, float _newkey, bool _snapped) {
            UpdateKeys();
            m_owner.UpdateScrollWidth();
            m_owner.RaiseUpdated();
        }

        /// <summary>
        /// A resize only needs the scroll width refreshed; the key's own Length change already
        /// triggers relayout through Key_PropertyChanged.
        /// </summary>
        private void Key_ResizeDone(DopeSheetKey _key, float _newlength, bool _snapped) {
            m_owner.UpdateScrollWidth();
        }

        /// <summary>
        /// Each key is paired with the next one in list order, and the last with null, so that
        /// UpdateKey can tell whether it touches its neighbour. The label and icon are repositioned
        /// even when there are no keys.
        /// </summary>
        public void UpdateKeys() {
            if(m_keys != null) {
                for(int i = 0; i < m_keys.Count; i++) {
                    DopeSheetKey nextKey = i < m_keys.Count - 1 ? m_keys[i + 1] : null;
                    UpdateKey(m_keys[i], nextKey);
                }
                RequireRender = true;
            }
            UpdateTrackWidgets();
        }

        /// <summary>
        /// Converts keyframe units to pixels. Example: width 10, Key 3, Length 2, offset 1,
        /// paddingLeft 2, paddingRight 1, minWidth 5 gives Left 30 + 10 + 2 = 42. Width is max(20,
        /// 5) + 1 - 2 = 19, and 21 when the key touches its next neighbour.
        /// </summary>
        private void UpdateKey(DopeSheetKey _key, DopeSheetKey _nextKey) {
            if(!m_addedKeys.Contains(_key)) {
                AddKey(_key);
            }

            float triggerKeyframeWidth = KeyframeWidth != null ? KeyframeWidth.value : 0;
            float keyWidth = triggerKeyframeWidth * _key.Length;

            float paddingLeft = GUILayout.CalculateValue(_key.PaddingLeft, 0, 0, 1);
            float paddingRight = GUILayout.CalculateValue(_key.PaddingRight, 0, 0, 1);
            float minWidth = GUILayout.CalculateValue(_key.MinWidth, 0, 0, 1);

            _key.IsReadOnly = ReadOnly;
            _key.KeyWidth = triggerKeyframeWidth;
            _key.KeyframeOffset = KeyframeOffset;
            // A stretch key always counts as touching its successor; otherwise the key must end
            // exactly where the next one starts.
            _key.TouchesNextNeighbor = _nextKey != null && (_key.Stretch || _key.Key + _key.Length == _nextKey.Key);
            _key.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
            _key.Left = new GUIAlignmentInput(triggerKeyframeWidth * _key.Key + triggerKeyframeWidth * KeyframeOffset + paddingLeft, eGUIAlignmentMode.Pixel);
            _key.Width = new GUIAlignmentInput(Math.Max(keyWidth, minWidth) + paddingRight - paddingLeft, eGUIAlignmentMode.Pixel);
            if(_key.TouchesNextNeighbor) {
                // Adding paddingLeft back closes the gap, so a touching key reaches its
                // neighbour's left edge.
                _key.Width = _key.Width.WithValue(_key.Width.value + paddingLeft);
            }
            _key.Height = new GUIAlignmentInput(Height.value, eGUIAlignmentMode.Pixel);
            if(_key.InheritTrackColour) {
                _key.KeyColour = Model.TrackColour;
            }

            // Runs on every relayout during a drag or resize, keeping the mouse in view by
            // scrolling the panel.
            if(_key.IsResizing || _key.IsMoving) {
                if(m_owner != null && m_owner.DopeSheetPanel != null) {
                    m_owner.DopeSheetPanel.ScrollMouseIntoView();
                }
            }
        }

        private void KeyClickedDown(DopeSheetKey _key, eMouseButtons _buttons, float _mouseX, float _mouseY) {
            // A left or right press on an unselected key selects it; since IsSelected is false
            // here, true is passed. A press on a selected key is left for mouse up.
            if (
                (!_key.IsSelected) &&
                (_buttons.HasFlag(eMouseButtons.Left) || _buttons.HasFlag(eMouseButtons.Right))
                )
            {
                m_owner.SelectKey(_key, !_key.IsSelected, _mouseX, _mouseY, _buttons);
            }
            else if (_buttons.HasFlag(eMouseButtons.Middle))
            {
                // A middle press starts the owner's selection handling with window-space mouse
                // coordinates rather than the key-local ones.
                m_owner.SelectionOnMouseDown(WindowManager.MouseX, WindowManager.MouseY, _buttons);
            }
        }

        private void KeyClickedUp(DopeSheetKey _key, eMouseButtons _buttons, float _mouseX, float _mouseY) {
            // Releasing the left button on a selected key deselects it, but not after a move, a
            // resize or a press that just changed its selection.
            if (_key.IsSelected
                && !_key.IsMoving
                && !_key.IsResizing
                && !_key.SelectionChanged
                && _key.SysFlags.HasFlag(eSystemFlags.Mouse_Left))
            {
                m_owner.SelectKey(_key, !_key.IsSelected, _mouseX, _mouseY, _buttons);
            }
            else if (_key.SysFlags.HasFlag(eSystemFlags.Mouse_Middle))
            {
                m_owner.SelectionOnMouseUp(WindowManager.MouseX, WindowManager.MouseY, _buttons);
            }
        }

        private void KeyMouseMove(float _mousex, float _mousey, eMouseButtons _buttons) {
            if (_buttons.HasFlag(eMouseButtons.Middle))
            {
                m_owner.SelectionOnMouseMove(WindowManager.MouseX, WindowManager.MouseY, _buttons);
            }
        }

        /// <summary>
        /// Moves a key past its neighbours by swapping with them. It walks from the key toward the
        /// target, and a neighbour within the boundary whose midpoint the mouse has crossed is
        /// shifted by the dragged key's length. Example: A at 2 (length 1), self at 4 (length 1),
        /// target 2, mouse 2.2: A moves to 3 and 2 is returned.
        /// </summary>
        private float TryMoveNoClamp(DopeSheetKey _self, float _key, float _mouseOverKey) {
            bool movingLeft = _key < _self.Key;

            if(!AllowNegativeKey && _key < 0) {
                _key = 0;
            }

            float unselectedLength = _self.Length;
            float selectedLength = _self.Length;
            
            bool collided = false;
            float retkey = _self.Key;
            // The boundary starts one keyframe beyond the key's current edge in the direction of
            // travel.
            float boundary = movingLeft ? _self.Key - 1 : _self.Key + 1;
            int index = m_keys.IndexOf(_self);

            // With no neighbour on the side of travel there is nothing to collide with, so the
            // target is returned as is.
            if(index <= 0 && movingLeft) {
                return _key;
            }

            if(index >= m_keys.Count - 1 && !movingLeft) {
                return _key;
            }

            if(movingLeft) {
                index--;
            } else {
                index++;
            }
            while(true) {
                DopeSheetKey e = m_keys[index];
                float prevLength = e.Length;
                if(movingLeft) {
                    if(e.Key + prevLength >= boundary) {
                        // The mouse has not reached the neighbour's midpoint: without an earlier
                        // swap the key stops flush against it, otherwise it takes the last free
                        // slot.
                        if(!(_mouseOverKey <= e.Key + prevLength * 0.5f)) {
                            if(!collided) {
                                return e.Key + prevLength;
                            }
                            return retkey;
                        } else {
                            e.Key += unselectedLength;
                            boundary = e.Key - selectedLength;
                            index--;
                            collided = true;
                        }
                    }
                } else {
                    if(boundary + selectedLength >= e.Key) {
                        if(!(_mouseOverKey >= e.Key + prevLength * 0.5f)) {
                            if(!collided) {
                                return e.Key - selectedLength;
                            }
                            return retkey;
                        } else {
                            e.Key -= unselectedLength;
                            boundary = e.Key + prevLength;
                            index++;
                            collided = true;
                        }
                    }
                }
                retkey = boundary;

                // Every neighbour on that side has been swapped past.
                if(index == -1 || index == m_keys.Count) {
                    break;
                }

                if(movingLeft) {
                    // The boundary steps 0.9 keyframes at a time and keeps walking while it has
                    // not passed the target.
                    boundary -= 0.9f;
                } else {
                    boundary += 0.9f;
                }
                if(movingLeft && boundary >= _key) {
                    continue;
                }
                if(!movingLeft && boundary <= _key) {
                    continue;
                }
                break;
            }
            // If nothing was swapped and the walk went beyond the target, the target itself is
            // free and is returned.
            if (!collided)
            {
                if (movingLeft && retkey < _key)
                {
                    return _key;
                }
                else if (!movingLeft && retkey > _key)
                {
                    return _key;
                }
            }
            return retkey;
        }

        /// <summary>
        /// Fits a dragged key into a free gap among unselected neighbours. It returns the target if
        /// nothing overlaps, otherwise the nearest gap on the mouse's side. If no gap fits, the key
        /// keeps its current position.
        /// </summary>
        private float TryClampKeyMove(DopeSheetKey _self, float _key, float _mouseOverKey) {
            
            if(AllowMoveToExistingKey) {
                return TryMoveNoClamp(_self, _key, _mouseOverKey);
            }
            
            IList<KeyFit> fitLeft = new List<KeyFit>();

            // True when the target is greater than the current key. Keys more than one index
            // before the dragged key are then skipped; otherwise keys more than one index after it
            // are skipped.
            bool movingLeft = _key > _self.Key;

            int selfIndex = m_keys.IndexOf(_self);
            bool overlapping = false;

            for(int i = 0; i < m_keys.Count; i++) {
                DopeSheetKey e = m_keys[i];
                if(e == _self || e.IsSelected) {
                    continue;
                }
                if(movingLeft && i < selfIndex - 1) {
                    continue;
                }

                if(!movingLeft && i > selfIndex + 1) {
                    continue;
                }

                // Stretch keys are treated as zero length, for both the neighbour and the dragged
                // key.
                float eLen = e.Key + e.Length;

                if(e.Stretch) {
                    eLen = e.Key;
                }

                float selfLen = _key + _self.Length;

                if(_self.Stretch) {
                    selfLen = _key;
                }
                 
                // The interval ends are inclusive, so a key that would exactly abut a neighbour
                // still counts as overlapping. Example: a neighbour at 5 with length 2 and a
                // target of 7 overlaps.
                if(!overlapping && ((_key >= e.Key && _key <= eLen) || (selfLen >= e.Key && selfLen <= eLen) || (e.Key >= _key && e.Key <= selfLen) || (eLen >= _key && eLen <= selfLen))) {
                    overlapping = true;
                }

                // A fit is recorded only after the skip checks, in the same pass that can set
                // overlapping, so fitLeft holds at least one entry whenever overlapping is true.
                KeyFit curKeyFit = new KeyFit(e);
                fitLeft.Add(curKeyFit);

                float eCenter = e.Key + e.Length * 0.5f;

                // Left means the key may go just before this neighbour: the mouse is at or before
                // the neighbour's centre, and the neighbour is above keyframe 0.
                curKeyFit.Left = e.Key > 0 ? _mouseOverKey <= eCenter : false;
                curKeyFit.LeftDistance = e.Key - _mouseOverKey;

                DopeSheetKey nextKey = i < m_keys.Count - 1 ? m_keys[i + 1] : null;
                if(nextKey == _self) {
                    nextKey = null;
                }

                if(_mouseOverKey > eCenter) {
                    if(nextKey == null) {
                        curKeyFit.Right = true;
                    } else {
                        // Right means the key may go just after this neighbour: the mouse is past
                        // its centre and the gap to the following key is larger than the dragged
                        // key's length.
                        curKeyFit.Right = nextKey.Key - eLen > (_self.Stretch ? 1 : _self.Length);
                    }
                } else {
                    curKeyFit.Right = false;
                }
                curKeyFit.RightDistance = _mouseOverKey - eLen;
            }

            if(!overlapping) {
                return _key;
            }

            // Example: the first candidate is at 5 and the dragged length is 2, giving 3. This is
            // refused when negative keys are off and the candidate starts before 2.
            if(fitLeft[0].Left && (AllowNegativeKey || fitLeft[0].Element.Key >= (_self.Stretch ? 1 : _self.Length))) {
                return fitLeft[0].Element.Key - (_self.Stretch ? 1 : _self.Length);
            }

            // Find total shortest distance and determine if we're closer to key to the left or to the right
            System.Func<float> minimal = null;
            float minmal_dist = float.MaxValue;
            for(int e = 1; e < fitLeft.Count; e++) {
                KeyFit prev = fitLeft[e - 1];
                KeyFit next = fitLeft[e];

                if(!prev.Right || !next.Left) {
                    continue;
                }

                bool rightShortest = prev.RightDistance < next.LeftDistance;
                
                if(rightShortest && prev.RightDistance > minmal_dist) {
                    continue;
                }

                if(!rightShortest && next.LeftDistance > minmal_dist) {
                    continue;
                }

                minmal_dist = rightShortest ? prev.RightDistance : next.LeftDistance;
                minimal = () => {
                    DopeSheetKey left = prev.Element;
                    DopeSheetKey right = next.Element;
                    // The result is held between the end of the left key (or its start + 1 if
                    // stretched) and the start of the right key minus the dragged length.
                    return MathHelper.Clamp(_key, left.Stretch ? left.Key + 1 : left.Key + left.Length, right.Key - (_self.Stretch ? 1 : _self.Length));
                };
            }

            if(minimal != null) {
                return minimal();
            }

            // Otherwise the key may go after the last candidate, with no upper limit beyond
            // int.MaxValue.
            if(fitLeft[fitLeft.Count - 1].Right) {
                DopeSheetKey key = fitLeft[fitLeft.Count - 1].Element;
                return MathHelper.Clamp(_key, key.Stretch ? key.Key + 1 : key.Key + key.Length, int.MaxValue);
            }
            return _self.Key;
        }

        /// <summary>
        /// Returns true only when it changed the key or length written to the out parameters. When
        /// push mode shifts other keys instead, it returns false so the requested resize goes
        /// through unchanged.
        /// </summary>
        private bool TryClampKeyResize(DopeSheetKey _self, float _newkey, float _newlength, out float _clampedKey, out float _clampedLength, bool _pushAdjacent) {
            _clampedKey = _newkey;
            _clampedLength = _newlength;

            // Push mode applies only when the start stays put and the length changes. Example: a
            // length change from 2 to 5 shifts every other key at or after this key's start by +3,
            // then snaps it with SequenceUtils.SnapToKey at 0.5.
            if(PushAdjacentKeys && _pushAdjacent && _newkey == _self.Key && _newlength != _self.Length) {
                foreach(DopeSheetKey key in m_keys) {
                    if(key == _self) {
                        continue;
                    }
                    if(key.Key >= _self.Key) {
                        bool snapped = false;
                        float newKey = key.Key + _newlength - (_self.Stretch ? 1 : _self.Length);
                        newKey = SequenceUtils.SnapToKey(newKey, 0.5f, ref snapped);
                        key.Key = newKey;
                    }
                }
                return false;
            }

            int index = m_keys.IndexOf(_self);

            // The start is being dragged left. Clamping keeps the right end fixed: key 2 with
            // length 3 dragged to -1 becomes key 0, length 5, when negative keys are off.
            if(_self.Key > _newkey) {
                if(index <= 0) {
                    if(!AllowNegativeKey) {
                        _clampedKey = Math.Max(0, _clampedKey);
                        _clampedLength = _self.Length + (_self.Key - _clampedKey);
                        return true;
                    }
                    return false;
                }

                DopeSheetKey prev = m_keys[index - 1];
                // Overlapping the previous key moves the start to that key's end (or its start + 1
                // if stretched) and adjusts the length so the end stays put.
                if(prev.Key + prev.Length >= _newkey) {
                    _clampedKey = prev.Key + (prev.Stretch ? 1 : prev.Length);
                    _clampedLength = _self.Length + (_self.Key - _clampedKey);
                    return true;
                }
            } else {
                if(_self.Length < _newlength) {
                    if(index == m_keys.Count - 1) {
                        return false;
                    }

                    DopeSheetKey next = m_keys[index + 1];
                    // Growing to the right stops at the next key's start. Example: self at 2, next
                    // at 6, requested length 7 becomes 4.
                    if(next.Key <= _newkey + _newlength) {
                        _clampedLength = next.Key - _self.Key;
                        return true;
                    }
                }
            }
            return false;
        }

        private void Key_PropertyChanged(object _sender, PropertyChangedEventArgs _e) {
            DopeSheetKey key = (DopeSheetKey)_sender;
            // These properties can change the key order, so the list is re-sorted into a new list,
            // every key is relaid out, and the owner is told.
            if(_e.PropertyName == "Key" || _e.PropertyName == "Length" || _e.PropertyName == "Stretch") {
                m_keys = m_keys.OrderBy((_k) => _k.Key).ToList();
                UpdateKeys();
                m_owner.RaiseUpdated();
            } else {
                // Other property changes relay out only this key. Passing null as the next key
                // makes TouchesNextNeighbor false until the next full UpdateKeys.
                UpdateKey(key, null);
            }
        }

        private void Track_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons) {
            // Track-level presses go to the dope sheet panel's selection handling, using window
            // mouse coordinates.
            m_owner.DopeSheetPanel.SelectionOnMouseDown(WindowManager.MouseX, WindowManager.MouseY, _buttons);
        }

        private void Track_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons) {
            if(!ReadOnly)
            {
                // A right release lazily attaches the model's context menu and opens it at the
                // mouse position.
                if((SysFlags & eSystemFlags.Mouse_Right) != 0)
                {
                    if (ContextMenu == null)
                        SetContextMenu(Model.ContextMenu);

                    // SetContextMenu attaches nothing when the model's menu is null or empty, so
                    // the property can still be null here.
                    if (ContextMenu != null)
                        ContextMenu?.ActivateMenuAtMousePos(this, false);
                }
                // A left click on empty track space, when not part of a drag, clears the key
                // selection.
                if(!m_owner.DopeSheetPanel.IsDragging && (SysFlags & eSystemFlags.Mouse_Left) != 0)
                {
                    m_owner.DeselectAllKeys();
                }
            }
            // Left and middle releases always end the panel's selection gesture, even on read-only
            // tracks.
            if((SysFlags & eSystemFlags.Mouse_Left) != 0 || (SysFlags & eSystemFlags.Mouse_Middle) != 0)
            {
                m_owner.DopeSheetPanel.SelectionOnMouseUp(WindowManager.MouseX, WindowManager.MouseY, _buttons, true);
            }
        }

        private void Track_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons) {
            m_owner.DopeSheetPanel.SelectionOnMouseMove(WindowManager.MouseX, WindowManager.MouseY, _buttons);
        }

        /// <summary>
        /// Selection goes through the owner per key rather than setting key flags directly.
        /// </summary>
        private void SelectKeys(bool _selected) {
            foreach(DopeSheetKey key in Keys) {
                if(_selected) {
                    m_owner.SelectKey(key);
                } else {
                    m_owner.DeselectKey(key);
                }
            }
        }

        /// <summary>
        /// One neighbour considered by TryClampKeyMove. Left and Right say whether the dragged key
        /// may sit just before or just after it, and the distances measure how far the mouse is
        /// from those edges.
        /// </summary>
        private class KeyFit
        {
            public float LeftDistance;
            public float RightDistance;
            public bool Left;
            public bool Right;
            public DopeSheetKey Element;

            public KeyFit(DopeSheetKey _element)
            {
                Element = _element;
            }
        }

        /// <summary>
        /// Setting this unwires every previous key and lays out the new list in the order given.
        /// Sorting happens only later, when a key's Key, Length or Stretch changes.
        /// </summary>
        public IList<DopeSheetKey> Keys { 
            get => m_keys;
            set { 
                RemoveKeys();
                m_keys = value;
                UpdateKeys();
                m_owner.RaiseUpdated();
            }
        }

        /// <summary>
        /// Stored, then keys are relaid out and the model recomputes its track bounds.
        /// </summary>
        public float Length { 
            get => m_length;
            set { 
                m_length = value;
                UpdateKeys();
                Model?.UpdateTrackBounds();
            }
        }

        /// <summary>
        /// Each change relays out every key, because all pixel positions scale with this width.
        /// </summary>
        public GUIAlignmentInput KeyframeWidth {
            get => m_keyframeWidth;
            set {
                m_keyframeWidth = value;
                UpdateKeys();
            }
        }

        /// <summary>
        /// Each change relays out every key, because the offset shifts every key's left position.
        /// </summary>
        public float KeyframeOffset {
            get => m_keyframeOffset;
            set {
                m_keyframeOffset = value;
                UpdateKeys();
            }
        }

        /// <summary>
        /// Pushed into every key on the next UpdateKey, and also checked by Track_MouseUp before
        /// the context menu opens or the selection is cleared.
        /// </summary>
        public bool ReadOnly {
            get => m_readOnly;
            set {
                m_readOnly = value;
                UpdateKeys();
                UpdateTrackStyles();
            }
        }

        /// <summary>
        /// Builds new background and border colours from the track colour plus the stored alphas.
        /// ContentColour shares the background instance, and the keys are relaid out so that keys
        /// inheriting the track colour pick it up.
        /// </summary>
        public Colour TrackColor {
            get => m_trackColour;
            set {

                if(m_trackColour == value) {
                    return;
                }

                m_trackColour = value;
                
                m_bgColour = new Colour(m_trackColour.red, m_trackColour.green, m_trackColour.blue, m_bgAlpha);
                m_borderColour = new Colour(m_trackColour.red, m_trackColour.green, m_trackColour.blue, m_borderAlpha);

                ContentColour = m_bgColour;
                UpdateKeys();
            }
        }
    }
}
