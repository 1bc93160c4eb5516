/*
 * Represents one draggable, resizable key on a dope sheet track. It holds the key's start (Key)
 * and Length in key units, draws itself with optional frames, textures and a selection highlight,
 * and turns mouse input into moves and resizes. A left mouse-down records the starting key and
 * length. It then subscribes Key_Resize to mouse-move when the pointer is within the resize margin
 * of an edge, and Key_Drag otherwise. Mouse-up unsubscribes both and raises OnResized or OnMoved
 * only if key or length changed. Pointer x maps to key units as x / KeyWidth - KeyframeOffset, and
 * UpdateKeyStyles re-picks the style whenever selection, state, width or length changes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public class DopeSheetKey : GUIBase,
                                IImageLoadCompletionListener
    {
        /// <summary>
        /// Holds the outcome of a drag attempt: whether it succeeded, the key it landed on, whether
        /// snapping took effect, and the drag anchor key.
        /// </summary>
        public class DopeSheetKeyDragResult
        {
            public bool Success;
            public float TargetKey;
            public bool KeySnapped;
            public float DragKey;

            /// <summary>
            /// Starts as a failed, unsnapped result with both keys at zero.
            /// </summary>
            public DopeSheetKeyDragResult()
            {
                Success = false;
                TargetKey = 0;
                KeySnapped = false;
                DragKey = 0;
            }
        }

        /// <summary>
        /// The owning dope sheet, set once in the constructor. It supplies the sheet length for
        /// stretched keys, and SelectedKeys and TryMoveKeys during drags and resizes.
        /// </summary>
        private readonly DopeSheet m_dopesheet;

        /// <summary>
        /// The track model this key belongs to. The stretched Length getter and Select dereference
        /// it with the null-forgiving operator, so it must be assigned before either runs.
        /// </summary>
        internal IDopeSheetModel? OwnerTrack
        { get; set; }

        /// <summary>
        /// Optional hook called on each drag step with this key, the snapped target key and the
        /// pointer's key position. Its return value replaces the target, and returning the current
        /// Key drops that step.
        /// </summary>
        internal DopeSheetTryMove? TryMove
        { get; set; }

        /// <summary>
        /// Optional clamp for a proposed key and length that returns true when it produced
        /// newKey/newLength. Key_Resize calls it in a probing pass (last argument true) and then in
        /// an applying pass (false).
        /// </summary>
        internal DopeSheetTryResize? TryClampResize
        { get; set; }

        public bool InheritTrackColour
        { get; set; }

        /// <summary>
        /// Identifier passed to the constructor; it is independent of Key and Length.
        /// </summary>
        public Guid Id
        {
            get; set;
        }
        /// <summary>
        /// Start position in key units. Assigning the current value does nothing; a new value
        /// raises PropertyChanged with the name Key.
        /// </summary>
        public float Key
        {
            get => m_key;
            set
            {
                if (m_key == value)
                    return;

                m_key = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Settable only inside this class. Key_Resize sets it on each resized key to the edge
        /// being dragged: the start, or start plus length for the end edge.
        /// </summary>
        public float DragKey
        {
            get => m_dragKey;
            private set => m_dragKey = value;
        }
        /// <summary>
        /// For a stretched key the getter computes the length with DopeSheet.GetLengthOfStretched
        /// from Key, the sheet length and the track keyframes, ignoring m_length. The stored value
        /// is only returned again once Stretch is cleared.
        /// </summary>
        public float Length
        {
            get 
            {
                if(Stretch)
                    return DopeSheet.GetLengthOfStretched(Key, m_dopesheet.Length, OwnerTrack!.Keyframes);

                return m_length;
            }
            // A new length raises PropertyChanged, then OnLengthUpdated re-evaluates
            // interaction-disable and bounds visibility, then styles are recomputed, since the
            // pixel width KeyWidth * Length may have crossed a threshold.
            set
            {
                if (m_length == value)
                    return;

                m_length = value;
                OnPropertyChanged();
                OnLengthUpdated();
                UpdateKeyStyles();
            }
        }

        /// <summary>
        /// Style names for each key state, set from CSS. Changing one does not restyle by itself;
        /// it takes effect on the next UpdateKeyStyles call.
        /// </summary>
        private string? m_normalStyle;
        [CSS("style_normal", "Style for this key when it is deselected")]
        public string? NormalStyle
        {
            get => m_normalStyle;
            set
            {
                if (m_normalStyle == value)
                    return;

                m_normalStyle = value;
            }
        }

        private string? m_selectedStyle;
        [CSS("style_selected", "Style for this key when it is selected/highlighted")]
        public string? SelectedStyle
        {
            get => m_selectedStyle;
            set
            {
                if (m_selectedStyle == value)
                    return;

                m_selectedStyle = value;
            }
        }

        private string? m_disabledStyle;
        [CSS("style_disabled", "Style for this key when it is disabled")]
        public string? DisabledStyle
        {
            get => m_disabledStyle;
            set
            {
                if (m_disabledStyle == value)
                    return;

                m_disabledStyle = value;
            }
        }

        private string? m_hiddenStyle;
        [CSS("style_hidden", "Style for this key when it is hidden")]
        public string? HiddenStyle
        {
            get => m_hiddenStyle;
            set
            {
                if (m_hiddenStyle == value)
                    return;

                m_hiddenStyle = value;
            }
        }

        private string? m_lockedStyle;
        [CSS("style_locked", "Style for this key when it is hidden")]
        public string? LockedStyle
        {
            get => m_lockedStyle;
            set
            {
                if (m_lockedStyle == value)
                    return;

                m_lockedStyle = value;
            }
        }

        /// <summary>
        /// Applied last in UpdateKeyStyles, overriding every state style when the key's pixel width
        /// is at or below MinKeyWidth.
        /// </summary>
        private string? m_minWidthStyle;
        [CSS("style_min_width", "Style applied to this key when its minimum width is reached")]
        public string? MinWidthStyle
        {
            get => m_minWidthStyle;
            set
            {
                if (m_minWidthStyle == value)
                    return;

                m_minWidthStyle = value;
            }
        }


        /// <summary>
        /// The desired height of the key. Will be respected if the container is able to work with it.
        /// </summary>
        [CSS("desired_height", "The desired height of the key")]
        public GUIMeasurement DesiredHeight
        {
            get; set;
        }
        
        /// Whether or not this key can be moved
        [CSS("can_move", "Whether or not this key can be moved")]
        public bool CanMove
        {
            // Checked only at mouse-down; when false, Key_Drag is never subscribed for the press.
            get; set;
        }

        /// Whether or not this key can be resized 
        [CSS("can_resize", "Whether or not this key can be resized")]
        public bool CanResize
        {
            // Checked at mouse-down together with KeyLocked and KeyInteractionDisabled. When
            // false, edge hits are ignored and the press can arm a move instead.
            get; set;
        }

        /// <summary>
        /// Pointer position in key units used as the anchor for pointer travel. Key_Drag advances
        /// it on each accepted step, and Key_Resize measures from the value set at mouse-down.
        /// </summary>
        protected float m_dragKey;
        /// <summary>
        /// Key and Length captured at left mouse-down; mouse-up compares against them to decide
        /// whether OnMoved or OnResized fire.
        /// </summary>
        private float m_startKey;
        private float m_startLength;

        private float m_key;
        private float m_length;
        private float m_keyWidth;
        private bool m_stretch;
        private bool m_keydisabled;
        private bool m_keyHidden;
        private bool m_keyLocked;
        /// <summary>
        /// Edge being hovered or dragged, set on hover and mouse-down, and reset to 0 at mouse-up
        /// after a resize.
        /// </summary>
        protected eResizeFlags m_resizeFlags;
        private string m_textureSnapPath;
        private string m_textureResizeSnapPath;
        private string m_borderImgLeftPath;
        private string m_borderImgRightPath;
        private TextureRef? m_textureSnap;
        private TextureRef? m_textureResizeSnap;
        private TextureRef? m_borderImgLeft;
        private TextureRef? m_borderImgRight;
        private GUIMeasurement? m_borderOffsetLeft;
        private GUIMeasurement? m_borderOffsetRight;
        private GUIMeasurement? m_paddingLeft;
        private GUIMeasurement? m_paddingRight;
        private bool m_isReadOnly;
        /// <summary>
        /// Updated by SnapToKey during drags and passed along with OnResized and OnMoved at
        /// mouse-up.
        /// </summary>
        protected bool m_snapped;


        /// <summary>
        /// The resize cursor
        /// </summary>
        [CSS("resize_cursor", "The horizontal resize cursor")]
        public string? ResizeCursor
        {
            // Cursor name pushed through IDE.PushCursor while the pointer is over a resize edge.
            get;set;
        }

        /// <summary>
        /// The resize texture margin
        /// </summary>
        [CSS("resize_texture_margin", "The edge margin of the horizontal resize texture")]
        public int ResizeTextureMargin
        {
            get;set;
        }

        /// <summary>
        /// The snap texture
        /// </summary>
        [CSS("snap_indicator", "The snap indicator texture")]
        public string? SnapIndicator
        {
            get => m_textureSnapPath;
            // A non-empty path loads or replaces the texture through LoadTextureFromPath, while
            // null or empty disposes any loaded texture. The resize snap indicator, border images
            // and background image follow the same pattern.
            set
            {
                if (value == m_textureSnapPath)
                    return;

                m_textureSnapPath = value;
                if (!string.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_textureSnap);
                else
                {
                    m_textureSnap?.Dispose();
                    m_textureSnap = null;
                }
            }
        }

        /// <summary>
        /// The snap indicator margin
        /// </summary>
        [CSS("snap_indicator_margin", "The margin of the snap indicator to the key's edge")]
        public GUIMeasurement SnapIndicatorMargin
        {
            get;set;
        }

        /// <summary>
        /// The snap indicator colour
        /// </summary>
        [CSS("snap_indicator_color", "The color of the snap indicator")]
        public SolbeTec.Core.Utils.Colour SnapIndicatorColor { get; set; }

        /// <summary>
        /// The resize snap texture
        /// </summary>
        [CSS("resize_snap_indicator", "The resize snap indicator texture")]
        public string? ResizeSnapIndicator
        {
            get => m_textureResizeSnapPath;
            set
            {
                if (value == m_textureResizeSnapPath)
                    return;

                m_textureResizeSnapPath = value;
                if (!string.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_textureResizeSnap);
                else
                {
                    m_textureResizeSnap?.Dispose();
                    m_textureResizeSnap = null;
                }
            }
        }

        /// <summary>
        /// The resize snap indicator margin
        /// </summary>
        [CSS("resize_snap_indicator_margin", "The margin of the resize snap indicator to the key's edge")]
        public GUIMeasurement ResizeSnapIndicatorMargin
        {
            get;set;
        }

        /// <summary>
        /// The resize snap indicator colour
        /// </summary>
        [CSS("resize_snap_indicator_color", "The color of the resize snap indicator")]
        public SolbeTec.Core.Utils.Colour ResizeSnapIndicatorColor { get; set; }

        /// <summary>
        /// The minimum width of the key (measured in pixels)
        /// </summary>
        [CSS("min_key_width", "Minimum key visual width")]
        public GUIMeasurement MinKeyWidth
        {
            // Converted to screen pixels with the DPI factor and compared with KeyWidth * Length.
            // The result picks MinWidthStyle and decides whether the key bounds are shown.
            get; set;
        }

        [CSS("disable_width", "The width at which the key is disabled from user interactions. Use this to restrict interactions past a certain key size.")]
        public GUIMeasurement KeyDisableWidth
        {
            // When set, OnLengthUpdated enables KeyInteractionDisabled whenever KeyWidth * Length
            // is below it. For example, 2 px per unit times length 3 is 6 px, which is under an 8
            // px width, so interaction is disabled.
            get; set;
        }
        
        /// The resize margin
        [CSS("resize_margin", "the resize margin")]
        public GUIMeasurement ResizeMargin
        {
            // Width of the grab zone at each end of the key, DPI-scaled in GetResizeFlags; a
            // margin that evaluates to 0 turns edge detection off. The constructor sets 6 DPI
            // pixels.
            get;set;
        }

        /// The "resize with shortcut" flag
        [CSS("resize_require_shortcut", "If set to true, the user will require to hold down a certain shortcut")]
        public bool ResizeRequiresShortcut 
        {
            // When true, GetResizeFlags reports no edge unless the hotkey named by
            // c_resizeKeyHotkey is held.
            get;set;
        }

        /// <summary>
        /// m_bgColour and m_borderColour are the key colour's RGB with the background and border
        /// alphas; the KeyColour setter rebuilds both.
        /// </summary>
        private SolbeTec.Core.Utils.Colour m_keyColour;
        private SolbeTec.Core.Utils.Colour m_bgColour;
        private SolbeTec.Core.Utils.Colour m_borderColour;
        private string m_frameBorderPath;
        private string m_frameSelectedPath;
        private GUIFrame? m_frameBorder;
        private GUIFrame? m_frameSelected;
        private int m_bgAlpha;
        private int m_borderAlpha;
        private bool m_showKeyBounds;
        /// <summary>
        /// Child button created by PropertiesButtonStyle; its disabled state follows KeyLocked.
        /// </summary>
        private Button? m_propertiesButton;

        /// <summary>
        /// The colour of this key
        /// </summary>
        [CSS("key_colour", "key colour")]
        public SolbeTec.Core.Utils.Colour? KeyColour
        {
            get => m_keyColour;
            set
            {
                if (m_keyColour == value)
                    return;

                m_keyColour = value;
                // Both derived colours take their alpha from the current BackgroundAlpha and
                // BorderAlpha, and the background one becomes the content colour.
                m_bgColour = new SolbeTec.Core.Utils.Colour(m_keyColour.red, m_keyColour.green, m_keyColour.blue, m_bgAlpha);
                m_borderColour = new SolbeTec.Core.Utils.Colour(m_keyColour.red, m_keyColour.green, m_keyColour.blue, m_borderAlpha);
                ContentColour = m_bgColour;
            }
        }

        /// <summary>
        /// The border texture
        /// </summary>
        [CSS("border_texture", "the border texture")]
        public string? BorderTexture
        {
            get => m_frameBorderPath;
            // A blank path drops the frame and requests a redraw only if a frame existed.
            // Otherwise the frame is created once and reused, with its name, sizes and stretch UV
            // mode updated.
            set
            {
                if (value == m_frameBorderPath)
                    return;

                m_frameBorderPath = value;
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (m_frameBorder is not null)
                        RequireRender = true;

                    m_frameBorder = null;
                    return;
                }

                m_frameBorder ??= new GUIFrame();
                m_frameBorder.FrameName = value;
                m_frameBorder.Sizes = FrameSizes;
                m_frameBorder.FrameFlags = eGUIFrame.uvmode_stretch;
                // When the frame texture is not loaded yet, the redraw request is attached once to
                // the image's OnLoad, so it fires when the image arrives instead of now.
                if(!m_frameBorder.FrameTexture.IsLoaded)
                {
                    m_frameBorder.FrameTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((_img) =>
                    {
                        RequireRender = true;
                    });
                    return;
                }
                RequireRender = true;
            }
        }

        /// <summary>
        /// The "selected" border texture
        /// </summary>
        [CSS("selected_texture", "the texture drawn when this key is selected")]
        public string? SelectedTexture
        {
            get => m_frameSelectedPath;
            // Same pattern as BorderTexture; this frame is drawn in white over the key only while
            // IsSelected.
            set
            {
                if (value == m_frameSelectedPath)
                    return;

                m_frameSelectedPath = value;
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (m_frameSelected is not null)
                        RequireRender = true;

                    m_frameSelected = null;
                    return;
                }

                m_frameSelected ??= new GUIFrame();
                m_frameSelected.FrameName = value;
                m_frameSelected.Sizes = FrameSizes;
                m_frameSelected.FrameFlags = eGUIFrame.uvmode_stretch;
                if (!m_frameSelected.FrameTexture.IsLoaded)
                {
                    m_frameSelected.FrameTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((_img) =>
                    {
                        RequireRender = true;
                    });
                    return;
                }
                RequireRender = true;
            }
        }

        /// <summary>
        /// The alpha modifier applied to the background color of the key
        /// </summary>
        [CSS("background_alpha", "background colour alpha modifier")]
        public int BackgroundAlpha
        {
            get => m_bgAlpha;
            // Patches the alpha of the existing background colour and of ContentColour in place,
            // so the key colour need not be set again.
            set
            {
                if (m_bgAlpha == value)
                    return;

                m_bgAlpha = value;
                if(m_bgColour != null )
                    m_bgColour.alpha = m_bgAlpha;
                if(ContentColour != null)
                    ContentColour.alpha = m_bgAlpha;
            }
        }

        /// <summary>
        /// The alpha modifier applied to the border colour of a track key
        /// </summary>
        [CSS("border_alpha", "border colour alpha modifier")]
        public int BorderAlpha
        {
            get => m_borderAlpha;
            // Patches the existing border colour in place; the next KeyColour change rebuilds it
            // with this alpha.
            set
            {
                if (m_borderAlpha == value)
                    return;

                m_borderAlpha = value;
                if (m_borderColour is not null)
                    m_borderColour.alpha = m_borderAlpha;
            }
        }

        /// <summary>
        /// The border image left texture
        /// </summary>
        [CSS("border_image_left", "Left image on the border")]
        public string? BorderImageLeft
        {
            get => m_borderImgLeftPath;
            // Whether the left image exists also gates m_showKeyBounds in OnLengthUpdated: without
            // it the bounds flag stays false.
            set
            {
                if (value == m_borderImgLeftPath)
                    return;

                m_borderImgLeftPath = value;
                if (!string.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_borderImgLeft);
                else
                {
                    m_borderImgLeft?.Dispose();
                    m_borderImgLeft = null;
                }
            }
        }
        
        /// <summary>
        /// The border image right texture
        /// </summary>
        [CSS("border_image_right", "Right image on the border")]
        public string? BorderImageRight
        {
            get => m_borderImgRightPath;
            // Drawn only while m_showKeyBounds is true, which needs a left image and a pixel width
            // above MinKeyWidth.
            set
            {
                if (value == m_borderImgRightPath)
                    return;

                m_borderImgRightPath = value;
                if (!string.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_borderImgRight);
                else
                {
                    m_borderImgRight?.Dispose();
                    m_borderImgRight = null;
                }
            }
        }

        private string? m_backgroundImagePath;
        private TextureRef? m_backgroundImage;

        [CSS("background_image", "background image")]
        public string? BackgroundImage
        {
            get => m_backgroundImagePath;
            // Drawn over the content area each frame, after the content and before the border.
            set
            {
                if (value ==  m_backgroundImagePath)
                    return;

                m_backgroundImagePath = value;
                if (!string.IsNullOrEmpty(value))
                    LoadTextureFromPath(value, ref m_backgroundImage);
                else
                {
                    m_backgroundImage?.Dispose();
                    m_backgroundImage = null;
                }
            }
        }

        /// <summary>
        /// The border offset of the left side
        /// </summary>
        [CSS("border_offset_left", "Border offset left")]
        public GUIMeasurement? BorderOffsetLeft
        {
            get => m_borderOffsetLeft;
            // Resolved to screen pixels in RenderKey and added to the left edge x where the left
            // border image is drawn.
            set
            {
                if (m_borderOffsetLeft == value)
                    return;

                m_borderOffsetLeft = value;
            }
        }

        /// <summary>
        /// The border offset of the right side
        /// </summary>
        [CSS("border_offset_right", "Border offset right")]
        public GUIMeasurement? BorderOffsetRight
        {
            get => m_borderOffsetRight;
            // Resolved to screen pixels in RenderKey and added to the right edge x where the right
            // border image is drawn.
            set 
            {
                if (m_borderOffsetRight == value)
                    return;

                m_borderOffsetRight = value;
            }
        }

        /// <summary>
        /// The padding left of this key
        /// </summary>
        [CSS("padding_left", "Key padding left")]
        public GUIMeasurement? PaddingLeft
        {
            get => m_paddingLeft;
            set
            {
                if (m_paddingLeft == value)
                    return;

                m_paddingLeft = value;
            }
        }
        
        /// <summary>
        /// The padding right of this key
        /// </summary>
        [CSS("padding_right", "Key padding right")]
        public GUIMeasurement? PaddingRight
        {
            get => m_paddingRight;
            set
            {
                if (m_paddingRight == value)
                    return;

                m_paddingRight = value;
            }
        }

        /// <summary>
        /// The style of the properties button
        /// </summary>
        private string? m_propertiesButtonStyle;
        [CSS("properties_button_style", "Style of the properties button for this key. If null, no properties button will be shown.")]
        public string? PropertiesButtonStyle
        {
            get => m_propertiesButtonStyle;
            set
            {
                if (m_propertiesButtonStyle == value)
                    return;

                m_propertiesButtonStyle = value;

                // Any existing button is unhooked from its click handler and removed before the
                // replacement is built, so each change leaves one button from this setter.
                if(m_propertiesButton != null)
                {
                    m_propertiesButton.OnButtonClick.Remove(OnPropertiesButtonClicked);
                    m_propertiesButton?.RemoveFromParent();
                    m_propertiesButton = null;
                }

                m_propertiesButton = new();
                m_propertiesButton.OnButtonClick.DoEveryTime(OnPropertiesButtonClicked);
                m_propertiesButton.StyleName = m_propertiesButtonStyle;
                // The new button starts disabled if the key is already locked; KeyLocked keeps it
                // in step afterwards.
                m_propertiesButton.RequestDisabled = KeyLocked;

                AddChildGadget(m_propertiesButton);
            }
        }

        /// <summary>
        /// Whether or not we should show the key bounds.
        /// </summary>
        public bool ShowKeyBounds
        {
            // Recomputed only in OnLengthUpdated, so it reflects the latest Length or KeyWidth
            // change.
            get => m_showKeyBounds;
        }

        /// The offset to the keyframe, other keys of the same track need this offset as well
        private float m_keyOffset;
        /// <summary>
        /// Subtracted after converting pointer x to key units in every drag and resize step. For
        /// example, x = 250 px with KeyWidth 10 and offset 5 gives key 20.
        /// </summary>
        public float KeyframeOffset
        {
            get => m_keyOffset;
            set => m_keyOffset = value;
        }

        /// <summary>
        /// Whether or not is currently being moved
        /// </summary>
        public bool IsMoving
        { get; protected set; }

        /// <summary>
        /// Whether or not this key is currently being resized
        /// </summary>
        public bool IsResizing
        {
            // Publicly settable because Key_Resize flags every selected key as resizing while
            // updating it, then restores its previous value.
            get; set;
        }

        /// <summary>
        /// "Whether or not this key is currently selected"
        /// </summary>
        public bool IsSelected
        { get; private set; }

        /// Whether or not the key has been selected
        public bool SelectionChanged
        {
            // Set at mouse-down to whether IsSelected differs from its value before OnKeyMouseDown
            // listeners ran, and cleared at mouse-up. It is true only if a listener changed the
            // selection during the press.
            get;
            private set;
        }

        /// <summary>
        /// Raises PropertyChanged, then restyles; CopyToKeyframe writes it out as Disabled.
        /// </summary>
        public bool KeyDisabled
        {
            get => m_keydisabled;
            set
            {
                if(m_keydisabled == value)
                    return;

                m_keydisabled = value;
                OnPropertyChanged();
                UpdateKeyStyles();
            }
        }

        public bool KeyHidden
        {
            get => m_keyHidden;
            set
            {
                if(m_keyHidden == value)
                    return;

                m_keyHidden = value;
                UpdateKeyStyles();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Locked keys start no move or resize and get no hover resize cursor; the properties
        /// button is disabled to match.
        /// </summary>
        public bool KeyLocked
        {
            get => m_keyLocked;
            set
            {
                if(m_keyLocked == value)
                    return;

                m_keyLocked = value;

                if (m_propertiesButton != null )
                    m_propertiesButton.RequestDisabled = m_keyLocked;

                UpdateKeyStyles();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by OnLengthUpdated from KeyDisableWidth. When true, RenderKey draws only a flat
        /// quad, and resize and hover cursor handling are skipped.
        /// </summary>
        public bool KeyInteractionDisabled
        { get; set; }

        /// <summary>
        /// Read-only keys ignore left presses for gestures, return early from Key_Drag and get no
        /// hover resize cursor.
        /// </summary>
        public bool IsReadOnly
        {
            get { return m_isReadOnly; }
            set
            {
                if (value == m_isReadOnly)
                    return;
                m_isReadOnly = value;
                UpdateKeyStyles();
            }
        }
        
        /// <summary>
        /// Pixels per key unit, and the divisor in every pointer-to-key conversion; a zero value
        /// would make those conversions infinite.
        /// </summary>
        public float KeyWidth
        {
            get => m_keyWidth;
            set
            {
                if (m_keyWidth == value)
                    return;
                m_keyWidth = value;
                OnLengthUpdated();
                UpdateKeyStyles();
            }
        }

        public bool Stretch
        {
            get => m_stretch;
            // Length is read before the flag changes. When stretching is switched off, the
            // previously computed stretched length becomes the stored length, and switching it on
            // leaves m_length as it was.
            set
            {
                if (m_stretch == value)
                    return;

                float len = Length;
                m_stretch = value;
                if (!value)
                {
                    // We want the key length to be preserved, so set it explicitly to the stretched length gotten previously
                    // when stretching is disabled.
                    Length = len;
                }
                OnPropertyChanged();
            }
        }

        public bool TouchesNextNeighbor
        {
            get;
            set;
        }

        /// <summary>
        /// Event for when the track key begins moving
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnBeginMove = new();

        /// <summary>
        /// Event for when the track key begins resizing
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnBeginResize = new();

        /// <summary>
        /// Event for when the track key moves
        /// </summary>
        public WeakEventStruct<DopeSheetKeyMoved> OnMoved = new();

        /// <summary>
        /// Event for when the track key resizes
        /// </summary>
        public WeakEventStruct<DopeSheetKeyResized> OnResized = new();

        /// Event for when key has been clicked
        public WeakEventStruct<DopeSheetKeyClicked> OnKeyMouseDown = new();

        /// Event for when the mouse is released over the key
        public WeakEventStruct<DopeSheetKeyClicked> OnKeyMouseUp = new();

        /// <summary>
        /// Raised through OnPropertyChanged for Key, Length, KeyDisabled, KeyHidden, KeyLocked and
        /// Stretch.
        /// </summary>
        public WeakEventStruct<PropertyChangedEventHandler> PropertyChanged = new();

        /// <summary>
        /// m_dopesheet is assigned before Length and Stretch are touched. Key and Length are set
        /// while Stretch is still false, so they store the plain values, and Stretch is applied
        /// last.
        /// </summary>
        public DopeSheetKey(Guid _id, float _key, bool _stretch, float _length, DopeSheet _dopesheet)
        {
            InheritTrackColour = false;
            DesiredHeight = GUIMeasurement.DpiPixels(21);
            m_dopesheet = _dopesheet;

            Id = _id;
            Key = _key;
            Length = _length;
            Stretch = _stretch;
            ResizeMargin = GUIMeasurement.DpiPixels(6);
            ResizeTextureMargin = 2;
            SnapIndicator = "DopeSheet/snap_indicator.png";
            ResizeSnapIndicator = "DopeSheet/resize_indicator.png";
            SnapIndicatorMargin = ResizeSnapIndicatorMargin = GUIMeasurement.DpiPixels(2);
            SnapIndicatorColor = ResizeSnapIndicatorColor = SolbeTec.Core.Utils.Colour.LightGray;

            m_normalStyle = "dope_sheet_key";
            StyleName = m_normalStyle;

            if (OwnerTrack != null && InheritTrackColour)
                KeyColour = OwnerTrack.TrackColour;

            // Mouse and render handlers stay subscribed for the key's lifetime; Key_Drag and
            // Key_Resize are added to OnMouseMove only during a press.
            OnMouseDown.DoEveryTime(Key_MouseDown);
            OnMouseOver.DoEveryTime(Key_MouseOver);
            OnMouseUp.DoEveryTime(Key_MouseUp);
            OnLeave.DoEveryTime(Key_MouseLeave);

            OnRender.DoEveryTime(RenderKey);
        }

        /// <summary>
        /// Writes the effective Length, so a stretched key writes its computed stretched length
        /// along with Stretch = true.
        /// </summary>
        public void CopyToKeyframe(IKeyframe _key)
        {
            _key.Key = Key;
            _key.Stretch = Stretch;
            _key.Length = Length;
            _key.Disabled = KeyDisabled;
        }

        /// <summary>
        /// With interaction enabled, layers are drawn in order: content, background image, border
        /// frame, left and right border images, then the selection frame. A key with interaction
        /// disabled is a plain quad, white when selected and in the key colour otherwise.
        /// </summary>
        private void RenderKey(TimeSpan _deltatime, rect _contentarea)
        {
            if (KeyInteractionDisabled != true)
            {
                RenderContent(_deltatime, _contentarea);

                // Background
                if (m_backgroundImage is not null)
                    Scene.DrawTexturedQuadRegion(m_backgroundImage, _contentarea, _contentarea);

                // Border
                m_frameBorder?.RenderFrame(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, m_borderColour, DPIPixelToScreenConversion);

                float DPI = DPIPixelToScreenConversion;

                // Left Border Image
                if (m_borderImgLeft is not null)
                {
                    // The left image is placed at the left edge shifted by the resolved offset, at
                    // the top of the content area, tinted with the key colour.
                    float leftOffset = GUILayout.CalculateValue(DPI, BorderOffsetLeft, 0, 0, 1);
                    Scene.DrawTexturedQuad(m_borderImgLeft, new point(_contentarea.left + leftOffset, _contentarea.y), KeyColour, true);
                }

                // Right Border Image
                if (m_borderImgRight is not null && m_showKeyBounds == true)
                {
                    float rightOffset = GUILayout.CalculateValue(DPI, BorderOffsetRight, 0, 0, 1);
                    Scene.DrawTexturedQuad(m_borderImgRight, new point(_contentarea.right + rightOffset, _contentarea.y), KeyColour, true);
                }

                // Selected
                if (m_frameSelected is not null && IsSelected == true)
                {
                    m_frameSelected.RenderFrame(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, SolbeTec.Core.Utils.Colour.White, DPIPixelToScreenConversion);
                }
            }
            else
            {
                // Width and height are scaled by the DPI factor here, while the frames above take
                // that factor as a separate argument.
                Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w * DPIPixelToScreenConversion, _contentarea.h * DPIPixelToScreenConversion, IsSelected ? SolbeTec.Core.Utils.Colour.White : KeyColour);
            }
        }

        /// <summary>
        /// Selects the key
        /// </summary>
        public void Select(bool _selected)
        {
            // Styles are updated before the owning track is notified, and OwnerTrack must already
            // be set since it is dereferenced without a check.
            IsSelected = _selected;
            UpdateKeyStyles();
            OwnerTrack!.OnKeySelected(this, _selected);
        }

        /// <summary>
        /// Updates the key styles
        /// </summary>
        private void UpdateKeyStyles()
        {
            // The state checks run in the order selected, disabled, locked, hidden, so when
            // several apply the last matching one wins. For example, a selected hidden key gets
            // HiddenStyle, and NormalStyle is used only if none matched.
            bool styleSet = false;

            if (IsSelected  && !string.IsNullOrEmpty(SelectedStyle))
            {
                StyleName = SelectedStyle;
                styleSet = true;
            }
            if (KeyDisabled && !string.IsNullOrEmpty(DisabledStyle))
            {
                StyleName = DisabledStyle;
                styleSet = true;
            }
            if (KeyLocked && !string.IsNullOrEmpty(LockedStyle))
            {
                StyleName = LockedStyle;
                styleSet = true;
            }
            if (KeyHidden && !string.IsNullOrEmpty(HiddenStyle))
            {
                StyleName = HiddenStyle;
                styleSet = true;
            }
            if (!styleSet && !string.IsNullOrEmpty(NormalStyle))
            {
                StyleName = NormalStyle;
                styleSet = true;
            }

            // MinWidthStyle overrides all above stylings.

            float minWidth = GUILayout.CalculateValue(DPIPixelToScreenConversion, MinKeyWidth, 0, 0, 1);

            // MinKeyWidth is DPI-converted before the comparison. For example, KeyWidth 4 times
            // Length 2 gives 8 px, which is at or below a 10 px minimum, so MinWidthStyle applies.
            if (KeyWidth * Length <= minWidth && !string.IsNullOrEmpty(MinWidthStyle))
            {
                StyleName = MinWidthStyle;
            }

            // A redraw is requested even when the resulting style name is unchanged.
            RequireRender = true;
        }
    

        /// <summary>
        /// Is called when the the key is pressed
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <param name="_buttons"></param>
        private void Key_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Selection is captured before OnKeyMouseDown listeners run so SelectionChanged can
            // report whether they changed it.
            bool bWasSelected = IsSelected;
            OnKeyMouseDown.Throw(this, _buttons, _mousex, _mousey);
            // Only a left press on an editable key starts a gesture; the start key and length are
            // recorded for the change test at mouse-up.
            if (0 != (_buttons & eMouseButtons.Left) && !IsReadOnly)
            {
                m_startKey = Key;
                m_startLength = Length;
                if (CanResize && !KeyLocked && !KeyInteractionDisabled)
                {
                    // An edge hit subscribes Key_Resize and stores the pointer's key position as
                    // the anchor. Because IsResizing is then true, the move branch below is
                    // skipped.
                    m_resizeFlags = GetResizeFlags(_mousex, _mousey);
                    if (m_resizeFlags != 0)
                    {
                        OnMouseMove.DoEveryTime(Key_Resize);
                        IsResizing = true;
                        m_dragKey = _mousex / KeyWidth - KeyframeOffset;

                        if (OnBeginResize.HasListeners)
                            OnBeginResize.Throw();
                    }
                }

                // Otherwise a drag is armed: Key_Drag is subscribed, but IsMoving stays false
                // until the pointer passes the threshold in Key_Drag.
                if (!IsResizing && CanMove && !IsMoving && !KeyLocked)
                {
                    OnMouseMove.DoEveryTime(Key_Drag);
                    m_dragKey = _mousex / KeyWidth - KeyframeOffset;
                }
            }

            SelectionChanged = IsSelected != bWasSelected;
        }

        protected virtual void Key_MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // While no gesture runs, hovering recomputes the edge under the pointer so the resize
            // cursor appears or disappears; during a gesture the flags from mouse-down are kept.
            if (!IsMoving && !IsResizing && !KeyLocked && !KeyInteractionDisabled && !IsReadOnly)
            {
                m_resizeFlags = GetResizeFlags(_mousex, _mousey);
                SetCursorByResizeFlags(m_resizeFlags);
            }
        }

        public void MoveKey(float _delta)
        {
            // Key is shifted while IsMoving reads true and the previous flag is restored
            // afterwards, so anything reading IsMoving while the Key change propagates sees true.
            bool isMoving = IsMoving;
            IsMoving = true;
            Key += _delta;
            IsMoving = isMoving;
        }
        protected virtual void Key_Drag(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (IsReadOnly)
                return;

            // Pointer x in key units, measured against the anchor from mouse-down or the last
            // accepted step.
            float keyPos = _mousex / KeyWidth - KeyframeOffset;
            float diff = keyPos - m_dragKey;

            // Until the pointer has moved more than 0.1 key units the press counts as a click.
            // Crossing it sets IsMoving, resets the anchor to the current position and raises
            // OnBeginMove, without moving the key on that event.
            if (!IsMoving)
            {
                if (MathF.Abs(diff) > 0.1f)
                {
                    IsMoving = true;
                    m_dragKey = keyPos;

                    if (OnBeginMove.HasListeners)
                        OnBeginMove.Throw();
                }
                return;
            }

            // The target is the current key plus pointer travel since the anchor, passed through
            // SnapToKey with 0.5, which also updates m_snapped. For example, Key 10, anchor 12.0
            // and pointer 13.3 give 11.3 before snapping.
            float targetKey = SequenceUtils.SnapToKey(Key + (keyPos - m_dragKey), 0.5f, ref m_snapped);

            if (Key == targetKey)
                return;

            // Try to move this key.

            if(TryMove != null)
            {
                // If TryMove returns the current key the step is dropped and the anchor kept, so
                // the pointer's travel carries into the next event.
                targetKey = TryMove(this, targetKey, keyPos);
                if (Key == targetKey)
                    return;
            }

            // The anchor shifts by the delta the key actually takes, keeping the pointer-to-key
            // offset. Key 10 moving to target 11 turns an anchor of 12.0 into 13.0.
            keyPos = targetKey + (m_dragKey - Key);
            float delta = targetKey - Key;

            // All selected keys move together by delta through the dope sheet, with this key
            // passed in the second list; the anchor only advances if the sheet accepted the move.
            if (m_dopesheet.TryMoveKeys(delta, m_dopesheet.SelectedKeys.ToList(), new List<DopeSheetKey> { this }))
            {
                m_dragKey = keyPos;
            }
        }

        protected virtual void Key_Resize(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!IsResizing)
                return;

            // Here keyPos is the pointer's travel in key units since the mouse-down anchor, not an
            // absolute position.
            float keyPos = _mousex / KeyWidth - KeyframeOffset - m_dragKey;

            bool bDraggingStart = false;
            if (m_resizeFlags.HasFlag(eResizeFlags.ResizeStart))
                bDraggingStart = true;

            float keyDelta = 0;
            float lengthDelta = 0;

            // Drag direction changes based on which edge you're trying to resize
            if (bDraggingStart)
            {
                // Dragging the start edge shifts the key and shrinks the length by the same
                // amount, keeping the end fixed; dragging the end edge changes only the length.
                keyDelta = keyPos;
                lengthDelta = -keyPos;
            }
            else if (m_resizeFlags.HasFlag(eResizeFlags.ResizeEnd))
            {
                lengthDelta = keyPos;
            }

            float key = Key + keyDelta;
            float length = Length + lengthDelta;

            // Length is floored at 1 key unit, and if the result matches the current length within
            // 0.0001 the event is ignored.
            if (length < 1)
            {
                length = 1;
            }
            if (Math.Abs(Length - length) < 0.0001f)
                return;

            float newKey, newLength;

            // For parameter tracks, we want to drag based on the target only. 
            // (They have a value type that needs to know about key times to function correctly.)
            List<DopeSheetKey> selectedKeys;
            if(OwnerTrack?.Resource is GMParameterTrack)
            {
                selectedKeys = m_dopesheet.SelectedKeys.Where(_k => _k.OwnerTrack?.Resource is GMParameterTrack).ToList();
            }
            else
            {
                selectedKeys = m_dopesheet.SelectedKeys.Where(_k => _k.OwnerTrack?.Resource is not GMParameterTrack).ToList();
            }

            // ------------------------------------------------------------------------
            // Test constraint against trying to be too small
            foreach (var selectedKey in selectedKeys)
            {
                if(selectedKey.Stretch)
                {
                    // Resizing needs a stored length, so a stretched selected key has stretching
                    // switched off, which freezes its current stretched length.
                    selectedKey.Stretch = false;
                }
                key = selectedKey.Key + keyDelta;
                length = selectedKey.Length + lengthDelta;
                if(length < 1)
                {
                    // If a key would drop below length 1, keyPos becomes the travel that brings it
                    // to exactly 1. For a key of length 3 that is -2 for the end edge and +2 for
                    // the start edge.
                    length = 1;
                    if (m_resizeFlags.HasFlag(eResizeFlags.ResizeEnd))
                    {
                        keyPos = length - selectedKey.Length;
                    }
                    else if (m_resizeFlags.HasFlag(eResizeFlags.ResizeStart))
                    {
                        keyPos = selectedKey.Length - length;
                    }

                    // The step ends when the remaining travel is under 0.0001 key units.
                    if(Math.Abs(keyPos) < Math.Abs(-0.0001f))
                    {
                        return;
                    }
                }

                // Probing call to the key's clamp hook. An unchanged length, a negative key or a
                // non-positive length from the clamp aborts the step; otherwise keyPos is narrowed
                // to the travel the clamp allows on the dragged edge.
                if(selectedKey.TryClampResize is not null && selectedKey.TryClampResize(selectedKey, key, length, out newKey, out newLength, true))
                {
                    if (selectedKey.Length == newLength || newKey < 0 || newLength <= 0)
                        return;

                    if (m_resizeFlags.HasFlag(eResizeFlags.ResizeEnd))
                    {
                        if (newLength != length)
                            keyPos = newLength - selectedKey.Length;
                    }
                    else if (m_resizeFlags.HasFlag(eResizeFlags.ResizeStart))
                    {
                        if (newKey != key)
                            keyPos = newKey - selectedKey.Key;
                    }
                }
            }
            // ------------------------------------------------------------------------

            // The new offset calculation is done again in case of a hitting a boundary that now counts as smaller min size.
            // The consequence is that the position needs to be modified rather than the delta
            if (m_resizeFlags.HasFlag(eResizeFlags.ResizeStart))
            {
                // The deltas are rebuilt from the possibly narrowed keyPos so every selected key
                // receives the same travel.
                keyDelta = keyPos;
                lengthDelta = -keyPos;
            }
            else if (m_resizeFlags.HasFlag(eResizeFlags.ResizeEnd))
            {
                keyDelta = 0;
                lengthDelta = keyPos;
            }

            // One snapped flag is shared by every key and both SnapToKey calls.
            bool snapped = false;
            foreach (var selectedKey in selectedKeys)
            {
                key = selectedKey.Key + keyDelta;
                length = selectedKey.Length + lengthDelta;

                bool wasResizing = selectedKey.IsResizing;
                // Each key is flagged as resizing while its clamp hook and setters run, then its
                // previous flag is restored.
                selectedKey.IsResizing = true;
                
                if (selectedKey.TryClampResize is not null && selectedKey.TryClampResize(selectedKey, key, length, out newKey, out newLength, false))
                {
                    key = newKey;
                    length = newLength;
                }

                // Key and length are snapped separately, and DragKey is then set to the dragged
                // edge.
                selectedKey.Key = SequenceUtils.SnapToKey(key, 0.5f, ref snapped);
                selectedKey.Length = SequenceUtils.SnapToKey(length, 0.5f, ref snapped);
                selectedKey.DragKey = selectedKey.Key;
                if (m_resizeFlags.HasFlag(eResizeFlags.ResizeEnd))
                    selectedKey.DragKey += selectedKey.Length;
                selectedKey.IsResizing = wasResizing;
            }
        }

        /// <summary>
        /// Mouse up protocol for key
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <param name="_buttons"></param>
        private void Key_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The cursor is reset and OnKeyMouseUp raised before the gesture state is cleared, so
            // those handlers still see IsMoving and IsResizing.
            SetCursorByResizeFlags(eResizeFlags.ResizeNone);
            OnKeyMouseUp.Throw(this, _buttons, _mousex, _mousey);

            if(IsResizing)
            {
                OnMouseMove.Remove(Key_Resize);
                IsResizing = false;
                m_resizeFlags = 0;
                // OnResized fires only if key or length differ from the mouse-down values,
                // carrying the final length and the last snap state.
                if (m_startKey != Key || m_startLength != Length)
                    OnResized.Throw(this, Length, m_snapped);
            }
            // A press that never crossed the drag threshold leaves IsMoving false, so no OnMoved
            // is raised.
            if (IsMoving)
            {
                IsMoving = false;
                if (m_startKey != Key || m_startLength != Length)
                    OnMoved.Throw(this, Key, m_snapped);
            }
        
            // Key_Drag is removed on every release, since a press may arm it without ever moving.
            OnMouseMove.Remove(Key_Drag);
            SelectionChanged = false;
        }

        /// <summary>
        /// Works out which edge of the key, if any, the mouse is over for resizing
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <returns></returns>
        protected eResizeFlags GetResizeFlags(float _mousex, float _mousey)
        {
            // No flags, if you require to hold shortcuts
            if(ResizeRequiresShortcut && !Hotkey.IsPressed(c_resizeKeyHotkey))
            {
                return eResizeFlags.ResizeNone;
            }

            // These are the right and bottom edges in pixels, Left + Width and Top + Height,
            // despite the names.
            float keyWidth = Left.ToPixels(this) + Width.ToPixels(this);
            float keyHeight = Top.ToPixels(this) + Height.ToPixels(this);

            float resizeMargin = GUILayout.CalculateValue(DPIPixelToScreenConversion, ResizeMargin, 0, 0, 1);

            eResizeFlags resizeFlags = eResizeFlags.ResizeNone;
            // Edges count only within the key's vertical extent. A pointer within resizeMargin of
            // the left edge marks the start, and within it of the right edge marks the end.
            if (resizeMargin != 0 && _mousey >= Top.ToPixels(this) && _mousey <= keyHeight)
            {
                if (_mousex >= Left.ToPixels(this) && _mousex <= Left.ToPixels(this) + resizeMargin)
                    resizeFlags |= eResizeFlags.ResizeStart;

                if(_mousex >= keyWidth - resizeMargin && _mousex <= keyWidth)
                    resizeFlags |= eResizeFlags.ResizeEnd;

                // If they are both set, then we want to pick the closer one
                if(resizeFlags.HasFlag(eResizeFlags.ResizeStart) && resizeFlags.HasFlag(eResizeFlags.ResizeEnd))
                {
                    // When the key is narrower than two margins both zones overlap and the nearer
                    // edge wins. With left 0, right 10 and the pointer at 3, the distance to the
                    // right edge (7) exceeds the distance to the left (3), so the start edge is
                    // chosen.
                    float leftDiff = keyWidth - _mousex;
                    float rightDiff = _mousex - Left.ToPixels(this);

                    if(leftDiff > rightDiff)
                        resizeFlags= eResizeFlags.ResizeStart;
                    else
                        resizeFlags= eResizeFlags.ResizeEnd;
                }
            }

            return resizeFlags;
        }

        /// <summary>
        /// Name of the hotkey GetResizeFlags checks when ResizeRequiresShortcut is set.
        /// </summary>
        const string c_resizeKeyHotkey = "Resize Key";

        /// <summary>
        /// Sets the cursor based on the resize flags
        /// </summary>
        /// <param name="_flags"></param>
        protected void SetCursorByResizeFlags(eResizeFlags _flags)
        {
            // Only a single start or end flag maps to the resize cursor; any other value clears
            // it. At most one cursor is pushed at a time, tracked by m_cursorId, so repeated hover
            // calls do not stack cursors.
            string? cursor = null;

            switch (_flags)
            {
                case eResizeFlags.ResizeStart:
                case eResizeFlags.ResizeEnd:
                    cursor = ResizeCursor;
                    break;
            }

            if (m_cursorId == -1 && cursor is not null)
            {
                m_cursorId = IDE.PushCursor(ResizeCursor!);
                RequireRender = true;
            }
            else if (m_cursorId != -1 && cursor is null)
            {
                IDE.RemoveCursor(m_cursorId);
                m_cursorId = -1;
                RequireRender = true;
            }
        }

        /// <summary>
        /// -1 means this key currently has no cursor pushed.
        /// </summary>
        private int m_cursorId = -1;

        private void Key_MouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // During a gesture the resize cursor stays even after the pointer leaves the key;
            // mouse-up clears it.
            if (!IsMoving && !IsResizing)
            {
                SetCursorByResizeFlags(eResizeFlags.ResizeNone);
            }
        }

        private void LoadTextureFromPath(string _path, ref TextureRef _textureRef)
        {
            // The path is resolved against the GUI style paths, and the field is passed by
            // reference so UpdateTextureRef can set it.
            TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(_path), ref _textureRef);
        }

        private void OnLengthUpdated()
        {
            // Called after Length or KeyWidth change; both checks below use the pixel width
            // KeyWidth * Length.
            if(KeyDisableWidth is not null)
            {
                float lengthOfKeyInPixels = GUILayout.CalculateValue(DPIPixelToScreenConversion, KeyDisableWidth, 0, 0, 1);

                if (KeyWidth * Length < lengthOfKeyInPixels)
                    KeyInteractionDisabled = true;
                else
                    KeyInteractionDisabled = false;
            }

            if(m_borderImgLeft is null)
            {
                m_showKeyBounds = false;
                return;
            }

            float totalLength = KeyWidth * Length;
            // Calculate the minimum key width in pixels
            float minKeyWidth = GUILayout.CalculateValue(DPIPixelToScreenConversion, MinKeyWidth, 0, 0, 1);

            // Bounds show only above the DPI-converted minimum. For example, 5 px per unit times
            // length 4 gives 20 px, which is shown when MinKeyWidth resolves below 20.
            if (totalLength > minKeyWidth)
            {
                m_showKeyBounds = true;
            }
            else
                m_showKeyBounds = false;
        }

        private void OnPropertiesButtonClicked()
        {

        }

        public override void Destroy()
        {
            // After the base teardown, any resize cursor this key pushed is released and the snap
            // indicator texture is disposed.
            base.Destroy();

            SetCursorByResizeFlags(eResizeFlags.ResizeNone);
            if (m_textureSnap is not null)
            {
                m_textureSnap.Dispose();
                m_textureSnap = null;
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string? _propertyName = null)
        {
            // CallerMemberName fills in the calling property's name, so setters call this without
            // arguments; the event args are created only when listeners exist.
            if (PropertyChanged.HasListeners)
                PropertyChanged.Throw(this, new PropertyChangedEventArgs(_propertyName));
        }
    } 
}
