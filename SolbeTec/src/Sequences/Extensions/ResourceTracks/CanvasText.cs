/*
 * Draws a text track's item on the sequence canvas and exposes its settings to the inspector.
 * Font, text, wrap and alignment are read from the track's first keyframe in UpdateHead. Spacing,
 * frame size and SDF effect values arrive per evaluation through QueryUnhandledParameter. Either
 * path can set m_bUpdateText, which PostEvaluateTrack consumes by re-running layout in UpdateFont.
 * Edits to the watched font resource set m_bRecreateFontTTF, at once for non-SDF fonts or after a
 * 500 ms countdown in ProcessTick for SDF fonts, and RenderItem then rebuilds the glyph font and
 * layout before drawing the cached lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences.Helpers;
using SolbeTec.Sequences.Render;
using SolbeTec.Utils;
using static SolbeTec.Sequences.Helpers.TextFormatHelper;
using Graphics = SolbeTec.Graphics;
using Traits = SolbeTec.GUI.Gadgets.Sequences.Traits;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;


namespace SolbeTec.Sequences.Extensions.ResourceTracks;

/// <summary>
/// BoundingBoxWidth and BoundingBoxHeight, which implement the bounding box trait, are only
/// recomputed inside UpdateFont.
/// </summary>
public class CanvasText : CanvasFrameItem, Traits.STraitBoundingBox
{
	
	/// <summary>
	/// Inspector adapter whose properties read and write through the owning CanvasText's protected
	/// accessors, so inspector edits take the same keyframe and parameter path as canvas edits.
	/// Order values run in blocks: 200s for text properties, 300s for the frame, 400 and up for the
	/// SDF categories.
	/// </summary>
	protected class CTextInspectable: CItemInspectable
	{

		/// <summary>
		/// Precondition: the item passed to the constructor must be a CanvasText, otherwise this
		/// cast throws InvalidCastException on first use.
		/// </summary>
		public CanvasText Item => (CanvasText)m_item;
		
		public CTextInspectable(CanvasItem _item) : base(_item)
		{
		}

		public override string GetTypeName(bool _plural)
		{
			return _plural ? "SeqTextTrack_Plural" : "SeqTextTrack_Singular";
		}


		/// <summary>
		/// The setter goes through CanvasText.FontResourceId, which does nothing while the item is
		/// Locked.
		/// </summary>
		[InspectableAssetRef(typeof(GMFont), "Inspector_AssetRefFW", CustomLayout = "Inspector_AssetRefInspect",
			Category = "Inspector_Category_Properties", HasDefault = false, Order = 200)]
		public GMFont FontResourceId
		{
			get => Item.FontResourceId;
			set => Item.FontResourceId = value;
		}
		

		[Inspectable("Track_Text", CustomLayout = "Inspector_MultiString",
			Category = "Inspector_Category_Properties", Order = 210)]
		public string TrackText
		{
			get => Item.TrackText;
			set => Item.TrackText = value;
		}


		[Inspectable("Track_Color", Category = "Inspector_Category_Properties", Order = 220)]
		[InspectorModifiesTrack("blend_multiply")]
		public Colour ColourMultiply
		{
			get => Item.ColourMultiply;
			set => Item.ColourMultiply = value;
		}


		/// <summary>
		/// The int packs two alignments: the low byte is horizontal and the next byte vertical, so
		/// 0x0201 gives HAlign 1 and VAlign 2.
		/// </summary>
		[Inspectable("Inspector_Alignment", CustomLayout = "Inspector_TextAlignPanel",
			Category = "Inspector_Category_Properties", Separator = true, Order = 230)]
		public int Alignment
		{
			get => Item.TextAlign;
			set => Item.TextAlign = value;
		}
		

		[Inspectable("CanvasText_CharSpacing", Category = "Inspector_Category_Properties", Order=240)]
		[InspectorModifiesTrack("characterSpacing")]
		public float CharacterSpacing
		{
			get => Item.CharSpacing;
			set => Item.CharSpacing = value;
		}


		[Inspectable("CanvasText_LineSpacing", Category = "Inspector_Category_Properties", Order=250)]
		[InspectorModifiesTrack("lineSpacing")]
		public float LineSpacing
		{
			get => Item.LineSpacing;
			set => Item.LineSpacing = value;
		}


		[Inspectable("CanvasText_ParaSpacing", Category = "Inspector_Category_Properties", Order=260)]
		[InspectorModifiesTrack("paragraphSpacing")]
		public float ParagraphSpacing
		{
			get => Item.ParagraphSpacing;
			set => Item.ParagraphSpacing = value;
		}

		/// <summary>
		/// FrameW and FrameH share the "frameSize" parameter as components 0 and 1; LowerBound 1
		/// matches the 1f clamp applied in QueryUnhandledParameter.
		/// </summary>
		[InspectableLowerBound(LocalisedName = "CanvasItem_Frame", FieldName = "Inspector_Field_Width",
			Category = "Inspector_Category_Properties", LowerBound = 1, Separator = true, Order = 300)]
		[InspectorModifiesTrack("frameSize")]
		public float FrameW
		{
			get => Item.FrameW;
			set => Item.FrameW = value;
		}

		[InspectableLowerBound(LocalisedName = "CanvasItem_Frame", FieldName = "Inspector_Field_Height",
			Category = "Inspector_Category_Properties", LowerBound = 1, Order = 310)]
		[InspectorModifiesTrack("frameSize")]
		public float FrameH
		{
			get => Item.FrameH;
			set => Item.FrameH = value;
		}

		/// <summary>
		/// Switching wrap on seeds the frame size from the current bounding box when the track has
		/// no frameSize parameter yet.
		/// </summary>
		[Inspectable("CanvasItem_Wrap", Category = "Inspector_Category_Properties", Order = 320)]
		public bool Wrap
		{
			get => Item.WrapText;
			set => Item.WrapText = value;
		}
		
		
		// dummy member used to display 'No SDF' info panel if the font does not use SDF
		[Inspectable("", Category = "Category_SDFEffects_NoSDF", CustomLayout = "Inspector_NoSDFPanel", Order=400)]
		public bool _noSDFProp
		{
			get;
			set;
		}

		/// <summary>
		/// Thickness is the only effect slider that allows negative values, from -32 to 32; the
		/// others run 0 to 64.
		/// </summary>
		[InspectableRange(LocalisedName = "Track_TextEffect_Thickness",
			Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_TextHeading",
			Slider = true, DataType = eInspectorRangeType.Float, MinRange = -32f, MaxRange = 32f,
			StepIncrement = 0.2f, Order=410)]
		[InspectorModifiesTrack("texteffect_thickness")]
		public float Thickness
		{
			get => Item.Thickness;
			set => Item.Thickness = value;
		}

		[Inspectable("Track_TextEffect_CoreColour", Category = "Category_SDFEffects", Order=420)]
		[InspectorModifiesTrack("texteffect_coreColour")]
		public Colour CoreColour
		{
			get => Item.CoreColour;
			set => Item.CoreColour = value;
		}


		/// <summary>
		/// GlowEnd has a lower Order than GlowStart, so it is listed first under the glow heading.
		/// </summary>
		[InspectableRange(LocalisedName = "Track_TextEffect_GlowEnd",
			Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_GlowHeading",
			Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.1f, MinRange = 0f,
			MaxRange = 64f, Order=440)]
		[InspectorModifiesTrack("texteffect_glowEnd")]
		public float GlowEnd
		{
			get => Item.GlowEnd;
			set => Item.GlowEnd = value;
		}

		[InspectableRange(LocalisedName = "Track_TextEffect_GlowStart",
			Category = "Category_SDFEffects", Slider = true, DataType = eInspectorRangeType.Float,
			StepIncrement = 0.2f, MinRange = 0f, MaxRange = 64f, Order=450)]
		[InspectorModifiesTrack("texteffect_glowStart")]
		public float GlowStart 
		{
			get => Item.GlowStart;
			set => Item.GlowStart = value;
		}

		[Inspectable("Track_TextEffect_GlowColour", Category = "Category_SDFEffects", Order=460)]
		[InspectorModifiesTrack("texteffect_glowColour")]
		public Colour GlowColour
		{
			get => Item.GlowColour;
			set => Item.GlowColour = value;
		}

		[InspectableRange(LocalisedName = "Track_TextEffect_OutlineDistance",
			Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_Outline",
			Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.2f, MinRange = 0f,
			MaxRange = 64f, Order=480)]
		[InspectorModifiesTrack("texteffect_outlineDist")]
		public float OutlineDistance
		{
			get => Item.OutlineDist;
			set => Item.OutlineDist = value;
		}

		[Inspectable("Track_TextEffect_OutlineColour", Category = "Category_SDFEffects", Order=490)]
		[InspectorModifiesTrack("texteffect_outlineColour")]
		public Colour OutlineColour
		{
			get => Item.OutlineColour;
			set => Item.OutlineColour = value;
		}

		[InspectableRange(LocalisedName = "Track_TextEffect_ShadowSoftness",
			Category = "Category_SDFEffects", SeparatorLabel = "CanvasText_Shadow",
			Slider = true, DataType = eInspectorRangeType.Float, StepIncrement = 0.5f,
			MinRange = 0f, MaxRange = 64f, Order=510)]
		[InspectorModifiesTrack("textEffect_shadowSoftness")]
		public float ShadowSoftness
		{
			get => Item.ShadowSoftness;
			set => Item.ShadowSoftness = value;
		}

		/// <summary>
		/// X and Y offsets write components 0 and 1 of the same textEffect_shadowOffset parameter.
		/// </summary>
		[Inspectable("Track_TextEffect_ShadowOffset", FieldName = "Inspector_Field_X", Category = "Category_SDFEffects", Order=520)]
		[InspectorModifiesTrack("textEffect_shadowOffset")]
		public float ShadowOffsetX
		{
			get => Item.ShadowOffsetX;
			set => Item.ShadowOffsetX = value;
		}

		[Inspectable("Track_TextEffect_ShadowOffset", FieldName = "Inspector_Field_Y", Category = "Category_SDFEffects", Order=530)]
		[InspectorModifiesTrack("textEffect_shadowOffset")]
		public float ShadowOffsetY
		{
			get => Item.ShadowOffsetY;
			set => Item.ShadowOffsetY = value;
		}

		[Inspectable("Track_TextEffect_ShadowColour", Category = "Category_SDFEffects", Order=540)]
		[InspectorModifiesTrack("textEffect_shadowColour")]
		public Colour ShadowColour
		{
			get => Item.ShadowColour;
			set => Item.ShadowColour = value;
		}
	}


	/// <summary>
	/// Chooses between the SDF effect category and the no-SDF info panel for the current selection.
	/// </summary>
	public class CanvasTextInspectorExt : CanvasItemInspectorExt
	{
		public override Type SupportedType => typeof(CTextInspectable);

		public override bool ShowOpenEditor => false;

		public override void Update(IInspectorModule _module, IList<object> _targets)
		{
			// True if at least one target's font uses SDF; targets of another type or with no font
			// count as non-SDF, and an empty list gives false, which shows the no-SDF panel.
			var isSDF = _targets.Any(_o => (_o as CTextInspectable)?.FontResourceId?.usesSDF == true);
			_module.HideCategory("Category_SDFEffects", !isSDF);
			_module.HideCategory("Category_SDFEffects_NoSDF", isSDF);
		}
	}


	/// <summary>
	/// Info panel holding a button that opens the font editor for the inspected text item.
	/// </summary>
	public class InspectorTextNoSDFPanel : StackPanel, IInspectorRootGadget
	{
		public InspectorTextNoSDFPanel()
		{
			AllowInspectableBinding = true;
			StackOrder = GUI.Gadgets.eStackOrder.TopToBottom;
			ResizeMode = eStackPanelResizeMode.ResizeAll;
			// The button lookup waits until the layout exists, since the gadget cannot be found
			// before that.
			OnLayoutCreated.DoOnce(ThisLayoutCreated);
		}

		private void ThisLayoutCreated()
		{
			// A layout without a "btn_edit_font" gadget leaves the panel with no click handler.
			mEditFontBtn = this.FindGadget<Button>("btn_edit_font");
			if (mEditFontBtn != null)
			{
				mEditFontBtn.OnButtonClick.DoEveryTime(OpenFontEditor);
			}
		}

		private void OpenFontEditor()
		{
			// With several targets selected, only the first one's font is opened; nothing happens
			// if that target is not a CTextInspectable or has no font.
			if (InspectableInvocationTargets?.FirstOrDefault() is CTextInspectable _item)
			{
				GMFont fontId = _item.FontResourceId;
				if (fontId != null)
				{
					ResourcesHelper.OpenResourceEditor(fontId);
				}
			}
		}

		private Button mEditFontBtn;
		
		public bool IsExpanded { get; set; } = true;
		/// <summary>
		/// The panel has no name label, so no gadget counts as its name and the name and tooltip
		/// setters below ignore what they are given.
		/// </summary>
		public bool IsNameGadget(GUIBase _gadget)
		{
			return false;
		}

		public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
		{
		}
		
		public void SetNameAndTooltip(string _name, string _tooltip)
		{
		}
	}


	public polygon OrientedBoundingBox { get; set; } = null;
	/// <summary>
	/// Set only in UpdateFont: 32 when there is no font, the frame size when wrapping, otherwise
	/// the measured text size.
	/// </summary>
	public float BoundingBoxWidth { get; private set; }
	public float BoundingBoxHeight { get; private set; }
	
	/// <summary>
	/// In milliseconds, matching ProcessTick, which subtracts TimeSpan.TotalMilliseconds.
	/// </summary>
	private static int m_SDFFontUpdateDelayMS = 500;
	
	/// <summary>
	/// OnDoubleClick passes this name so the inspector opens on the text property.
	/// </summary>
	public const string TrackTextPropertyName = nameof(TrackText);
    /// <summary>
    /// m_keyframe is the keyframe last handed to UpdateHead and m_value its first entry; the
    /// property accessors prefer m_value and fall back to the track's first keyframe.
    /// </summary>
    protected Keyframe<AssetTextKeyframe> m_keyframe;
    protected AssetTextKeyframe m_value;
    protected readonly GMTextTrack m_track;

	/// <summary>
	/// Dirty flag for layout, set by UpdateHead, QueryUnhandledParameter and the FrameW and FrameH
	/// setters, and cleared in PostEvaluateTrack once UpdateFont has run.
	/// </summary>
	private bool m_bUpdateText = false;
	/// <summary>
	/// mWrap, mAlignment and m_trackText mirror the track's first keyframe, and the spacing fields
	/// mirror the evaluated parameters at the head.
	/// </summary>
	private bool mWrap;
	private int mAlignment;
	private float mCharSpacing;
	private float mLineSpacing;
	private float mParaSpacing;
	private string m_trackText;
	private float m_fontHeight;
	private bool mEnableEffects;

	/// <summary>
	/// Low byte of the packed alignment; VAlign takes bits 8 to 15, so 0x0102 gives HAlign 2 and
	/// VAlign 1.
	/// </summary>
	private eTextAlignment HAlign => (eTextAlignment) (mAlignment & 0xff);
	private eTextAlignment VAlign => (eTextAlignment) ((mAlignment >> 8) & 0xff);
	
	/// <summary>
	/// Scaling a wrapped item resizes its frame, because the frame is what the text wraps to.
	/// </summary>
	public override bool ScaleResizesFrame => mWrap;
	
	private GMFont m_fontRes = null;
	private GMFont FontRes
	{
		get => m_fontRes;
		// Moves the change subscription from the old font to the new one and builds m_fontTTF for
		// it. Assigning the same instance does nothing; assigning null only unsubscribes and
		// leaves m_fontTTF as it was, though RenderItem draws nothing while FontRes is null.
		set
		{
			if (value != m_fontRes)
			{
				if (m_fontRes != null)
				{
					m_fontRes.StopWatchingForChange(Font_Changed);
				}
				m_fontRes = value;
				if (m_fontRes != null)
				{
					m_fontRes.StartWatchingForChange(Font_Changed);
					SetFontTTF();
				}
			}
		}
	}
	
	/// <summary>
	/// Set by RequestFontUpdate or ProcessTick, consumed by RenderItem, and cleared by SetFontTTF.
	/// </summary>
	private bool m_bRecreateFontTTF = false;
	private Graphics.FontTTF m_fontTTF = null;
	/// <summary>
	/// Reset to defaults in BeforeEvaluateTrack when effects are on, then filled by
	/// QueryUnhandledParameter; RenderItem passes it to DrawTextSDF only while mEnableEffects is
	/// set.
	/// </summary>
	private Graphics.FontTTFforDPI.SDFEffectParams m_effectParams = new Graphics.FontTTFforDPI.SDFEffectParams();
    /// <summary>
    /// Measured layout size written by CalculateFormattedText; RenderItem uses it to decide on
    /// clipping, and UpdateFont uses it for the unwrapped bounding box.
    /// </summary>
    private point m_textSize = new point();
    private double m_fontUpdateTimer = 0.0;
	/// <summary>
	/// Stays null until UpdateFont has run with a font, and RenderItem draws nothing while it is
	/// null.
	/// </summary>
	private List<LineData> m_lineData = null;

	public CanvasText(SequenceCanvas _canvas, GMTextTrack _track, Keyframe<AssetTextKeyframe> _keyframe, GMSequence _sequence) : base(_canvas, _track, _keyframe, _sequence)
    {
	    // m_trackText is still null here, so the SetFontTTF call made by the FontRes setter
	    // requests no characters; layout waits until UpdateHead sets m_bUpdateText.
	    m_track = _track;
        m_keyframe = _keyframe;
        m_value = m_keyframe?.First();
        var fontRes = m_value?.Font;
        FontRes = fontRes;
    }

    public override void Destroy()
    {
	    // Unregisters a pending SDF countdown so ProcessTick cannot fire against a destroyed item,
	    // and clearing FontRes stops watching the font resource.
	    WindowManager.OnProcess.Remove(ProcessTick);
        FontRes = null;

	    base.Destroy();
    }

	public override void OnDoubleClick()
	{
		if (IsSelected && Track != null)
		{
			InspectorManager.OpenInspector(Track, true, TrackTextPropertyName);
		}
	}

	public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
    {
	    // While m_ignoreUpdate is set the whole update is skipped, base class included.
	    if (m_ignoreUpdate) return;

	    base.UpdateHead(_headPosition, _keyframe);

	    if (_keyframe != m_keyframe)
	    {
	        m_keyframe = _keyframe as Keyframe<AssetTextKeyframe>;
		    m_value = m_keyframe?.First();
	    }

	    // Font, wrap, text and alignment always come from the track's first keyframe, not from the
	    // keyframe at the head; with no keyframes they fall back to null, false, null and 0.
	    var first = GetFirstKeyFrame();
	    GMFont fontResId = null;
	    bool wrap = false;
	    string text = null;
	    int alignment = 0;
	    if (first != null)
	    {
		    fontResId = first.Font;
		    wrap = first.Wrap;
		    text = first.Text;
		    alignment = first.Alignment;
	    }

	    // Must be computed before the assignments below, otherwise every comparison would be
	    // equal; the text comparison is by string value.
	    bool bFontChanged = fontResId != FontRes || wrap != mWrap || text != m_trackText ||
	                        alignment != mAlignment;
	    
	    // A different font triggers SetFontTTF through the FontRes setter before layout is redone.
	    FontRes = fontResId;
	    m_trackText = text;
	    mWrap = wrap;
	    mAlignment = alignment;
	    // OR-ing keeps a change flagged by an earlier call until PostEvaluateTrack consumes it.
	    m_bUpdateText |= bFontChanged;
	    mEnableEffects = FontRes?.usesSDF == true;
    }

	protected override void BeforeEvaluateTrack()
	{
		if (mEnableEffects)
		{
			// Any effect value that QueryUnhandledParameter does not write during this evaluation
			// then falls back to its default instead of keeping the previous frame's value.
			m_effectParams.SetDefaults();
		}
	}
	
	protected override void PostEvaluateTrack()
	{
		base.PostEvaluateTrack();
		// Runs after the parameters are gathered, so layout uses this evaluation's spacing and
		// frame size.
		if (m_bUpdateText)
		{
			UpdateFont();
			m_bUpdateText = false;
		}
	}

    protected override void QueryUnhandledParameter(eBuiltinTrack _int,
	    GMBaseTrack _parameter, float _head, float _length)
    {
        // Spacing changes, and frame size changes while wrapping, mark the layout dirty. Effect
        // values are only stored, because they affect drawing but not line layout.
        var anyChanges = false;
        var adapter = Track.adapter<GMTrackAdapter>();
        switch (_int)
        {
            case eBuiltinTrack.FrameSize:
            {
                float x = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                float y = adapter.getParameter<float>(_parameter.name, 1, _head, _length);
                // The raw track value is compared before the delta and the clamp are applied. For
                // example, a track width of 0.4 with a zero delta is stored as 1.
                if (mWrap && (x != mFrameW || y != mFrameH)) anyChanges = true;
                // FrameSize adds the pending DeltaFrameW and DeltaFrameH itself, while the other
                // cases go through ApplyParameterDeltaChangeF or ApplyParameterDeltaChangeC.
                x += DeltaFrameW;
                y += DeltaFrameH;
                mFrameW = Math.Max(x, 1f);
                mFrameH = Math.Max(y, 1f);
                break;
            }
            case eBuiltinTrack.CharacterSpacing:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                if (val != mCharSpacing) anyChanges = true;
                mCharSpacing = val;
                break;
            }
            case eBuiltinTrack.LineSpacing:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                if (val != mLineSpacing) anyChanges = true;
                mLineSpacing = val;
                break;
            }
            case eBuiltinTrack.ParagraphSpacing:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                if (val != mParaSpacing) anyChanges = true;
                mParaSpacing = val;
                break;
            }
            case eBuiltinTrack.TextEffectThickness:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                m_effectParams.thickness = val;
                break;
            }
            case eBuiltinTrack.TextEffectCoreColour:
            {
                // The fallback colour matches the CoreColour getter: white for core and glow,
                // black for outline and shadow.
                var val = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.White);
                ApplyParameterDeltaChangeC(_parameter.name, 0, ref val);
                m_effectParams.coreColour = val;
                break;
            }
            case eBuiltinTrack.TextEffectGlowStart:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                m_effectParams.glowStart = val;
                break;
            }
            case eBuiltinTrack.TextEffectGlowEnd:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                m_effectParams.glowEnd = val;
                break;
            }
            case eBuiltinTrack.TextEffectGlowColour:
            {
                var val = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.White);
                ApplyParameterDeltaChangeC(_parameter.name, 0, ref val);
                m_effectParams.glowColour = val;
                break;
            }
            case eBuiltinTrack.TextEffectOutlineDist:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                m_effectParams.outlineDistance = val;
                break;
            }
            case eBuiltinTrack.TextEffectOutlineColour:
            {
                var val = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.Black);
                ApplyParameterDeltaChangeC(_parameter.name, 0, ref val);
                m_effectParams.outlineColour = val;
                break;
            }
            case eBuiltinTrack.TextEffectShadowSoftness:
            {
                float val = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref val);
                m_effectParams.dropShadowSoftness = val;
                break;
            }
            case eBuiltinTrack.TextEffectShadowOffset:
            {
                // Both offset components come from one parameter, with x at index 0 and y at index
                // 1.
                float x = adapter.getParameter<float>(_parameter.name, 0, _head, _length);
                float y = adapter.getParameter<float>(_parameter.name, 1, _head, _length);
                ApplyParameterDeltaChangeF(_parameter.name, 0, ref x);
                ApplyParameterDeltaChangeF(_parameter.name, 1, ref y);
                m_effectParams.dropShadowOffsetX = x;
                m_effectParams.dropShadowOffsetY = y;
                break;
            }
            case eBuiltinTrack.TextEffectShadowColour:
            {
                var val = adapter.getParameter<Colour>(_parameter.name, 0, _head, _length, Colour.Black);
                ApplyParameterDeltaChangeC(_parameter.name, 0, ref val);
                m_effectParams.dropShadowColour = val;
                break;
            }
        }

        // OR-ing keeps any earlier pending layout request.
        m_bUpdateText |= anyChanges;
    }

    public override ResourceBase GetResourceId()
    {
        return FontRes;
    }

    protected override void RecordSequenceState(bool _autoCreateKeyframe)
    {
	    SaveDeltas(_autoCreateKeyframe);
    }
    
    protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
    {
        if (!Visible) return;

	    // Nothing is drawn without a keyframe value, or when the content area is 1 pixel or less
	    // in either dimension.
	    if (m_value == null) return;
	    if (_contentarea.w <= 1 || _contentarea.h <= 1) return;
	    // A rebuilt font changes the glyph metrics, so layout is recomputed straight after it.
	    if (m_bRecreateFontTTF)
	    {
		    SetFontTTF();
		    UpdateFont(); // m_fontTTF can be null if there was an error
	    }
	    if (FontRes == null || m_fontTTF == null || m_lineData == null) return;
	    // Clipping is needed only for wrapped text whose measured size exceeds the content area by
	    // more than 2 pixels; for a 200-wide area, a width of 201.5 draws unclipped and 203 is
	    // clipped.
	    bool clipRegion = mWrap && (m_textSize.x > _contentarea.w + 2 || m_textSize.y > _contentarea.h + 2);
	    if (clipRegion)
	    {
		    // Writes the content rectangle into the stencil so glyphs outside it are masked; the
		    // PopStencil below must balance this push.
		    ClippingMask.PushStencil();
		    Graphics.Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, Colour.White);
		    ClippingMask.DoIncrAgainstStencil();
	    }

	    Colour finalCol = FinalBlendColor;
	    
	    foreach (var line in m_lineData)
	    {
		    // Skips lines whose bottom (y plus font height) is at or above 0, or whose top is at
		    // or below the content area's bottom.
		    if (line.y + m_fontHeight <= 0 || line.y >= _contentarea.bottom)
		    {
			    continue;
		    }
		    if (!FontRes.usesSDF)
		    {
			    m_fontTTF.DrawTextLtoR(line.text, line.x, line.y, m_fontHeight, finalCol,
				    mCharSpacing, line.wordSpacing, _contentarea);
		    }
		    else
		    {
			    // mEnableEffects follows usesSDF as of the last UpdateHead, and passing null draws
			    // SDF glyphs without effects.
			    Graphics.FontTTFforDPI.SDFEffectParams effectParam = mEnableEffects ? m_effectParams : null;
			    m_fontTTF.DrawTextSDF(line.text, line.x, line.y, m_fontHeight, finalCol,
				    mCharSpacing, line.wordSpacing, _contentarea, effectParam);
		    }
	    }

	    if (clipRegion)
	    {
		    ClippingMask.PopStencil();
	    }
    }

    protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
    {

    }

    /// <summary>
    /// Each font change is logged, but only the five properties below request a rebuild of the
    /// glyph font.
    /// </summary>
    private void Font_Changed(object _sender, string _property)
    {
	    if (!(_sender is GMFont)) return;
	    Console.WriteLine("Font {0} changed: '{1}'", ((GMFont) _sender).name, _property);
	    if (_property == "fontName" || _property == "styleName" || _property == "size"
	        || _property == "sdfSpread" || _property == "usesSDF")
	    {
		    RequestFontUpdate();
	    }
    }

    private void RequestFontUpdate()
    {
	    // SDF font changes are debounced: each request resets the countdown to 500 ms, and
	    // removing ProcessTick before adding it keeps exactly one registration. usesSDF is read
	    // after the change, so a font just switched to SDF takes the delayed path.
	    if (FontRes?.usesSDF == true)
	    {
		    m_fontUpdateTimer = m_SDFFontUpdateDelayMS;
		    WindowManager.OnProcess.Remove(ProcessTick);
		    WindowManager.OnProcess.DoEveryTime(ProcessTick);
	    }
	    else
	    {
		    // Non-SDF fonts are flagged for rebuild immediately and the canvas is asked to redraw.
		    m_bRecreateFontTTF = true;
		    Canvas.RequireRenderItems = true; 
	    }
    }

    private void ProcessTick(TimeSpan _delta)
    {
	    // With 16 ms ticks the countdown reaches -12 on the 32nd tick and fires then; the negated
	    // test also fires on NaN.
	    m_fontUpdateTimer -= _delta.TotalMilliseconds;
	    if (!(m_fontUpdateTimer > 0.0))
	    {
		    m_bRecreateFontTTF = true;
		    Canvas.RequireRenderItems = true;
		    WindowManager.OnProcess.Remove(ProcessTick);
	    }
    }

    private void SetFontTTF()
    {
	    // Precondition: FontRes is non-null, as it is dereferenced without a check. The flag is
	    // cleared first so the rebuild counts as done even if GetFont returns null.
	    m_bRecreateFontTTF = false;

	    // Combines style bits; for example, bold without italic gives only Bold.
	    Graphics.eFontStyleFlags styles =
		    ((FontRes.bold ? Graphics.eFontStyleFlags.Bold : (Graphics.eFontStyleFlags) 0) |
		     (FontRes.italic ? Graphics.eFontStyleFlags.Italic : (Graphics.eFontStyleFlags) 0));
	    
	    var faceOp = new Graphics.FaceOpDescriptor();
	    FontHelper.SetFaceDescriptorFromFont(faceOp, FontRes);

	    Graphics.eRenderMode renderMode;
	    if (FontRes.usesSDF)
	    {
		    renderMode = Graphics.eRenderMode.SDF;
		    // The spread is set on FontManager itself, not per font, so it is updated only when it
		    // differs from this font's spread.
		    if (Graphics.FontManager.GetSDFSpread() != FontRes.sdfSpread)
		    {
			    Graphics.FontManager.SetSDFSpread((uint) FontRes.sdfSpread);
		    }
	    }
	    else
	    {
		    renderMode = FontRes.AntiAlias == eAntiAliasMode.Mono
			    ? Graphics.eRenderMode.Mono
			    : Graphics.eRenderMode.Normal;
	    }

	    m_fontTTF = Graphics.FontManager.GetFont(FontRes.fontName, FontRes.styleName, FontRes.size,
		    styles, renderMode, faceOp,
		    (uint) FontRes.sdfSpread);
	    
	    if (!string.IsNullOrEmpty(m_trackText))
	    {
		    // Requests glyphs for every UTF-16 unit of the text, so a surrogate pair is requested
		    // as two codes.
		    var charCodes = m_trackText.ToCharArray().Select(_c => (uint) _c).ToArray();
		    m_fontTTF?.RequestCharacters(charCodes);
	    }
    }

    private void UpdateFont()
    {
	    // Cached polygons depend on the layout, so they are dropped and a redraw requested even
	    // when no font is available.
	    m_polygonCache?.Clear();
	    Canvas.RequireRenderItems = true;
	    
	    // Without a font the box falls back to 32 by 32, and m_lineData keeps its previous value.
	    if (m_fontRes == null || m_fontTTF == null)
	    {
		    BoundingBoxWidth = BoundingBoxHeight = 32f;
		    return;
	    }

	    if (mWrap)
	    {
		    BoundingBoxWidth = mFrameW;
		    BoundingBoxHeight = mFrameH;
	    }
	    
	    var frameSize = new point(mFrameW, mFrameH);

	    m_lineData = TextFormatHelper.CalculateFormattedText(
		    m_trackText, m_fontTTF.FontForCurrentDPI(), mWrap, false, mCharSpacing, mLineSpacing, mParaSpacing,
		    HAlign, VAlign, frameSize, out m_textSize, FontRes.ranges);
	    
	    

	    if (!mWrap)
	    {
		    BoundingBoxWidth = m_textSize.x;
		    BoundingBoxHeight = m_textSize.y;

		    // Empty text keeps a clickable box of at least 32 in each dimension, so a measured
		    // height of 10 becomes 32.
		    if (string.IsNullOrEmpty(m_trackText))
		    {
			    BoundingBoxWidth = Math.Max(BoundingBoxWidth, 32f);
			    BoundingBoxHeight = Math.Max(BoundingBoxHeight, 32f);
		    }
	    }
	    
	    // Read after layout so RenderItem's visibility test and the draw calls use this font's
	    // height.
	    m_fontHeight = m_fontTTF.FontHeight;
    }

    public override IInspectable InspectableObject
    {
	    get
	    {
		    // Created on first access and reused afterwards.
		    if (m_inspectableItem == null)
		    {
			    m_inspectableItem = new CTextInspectable(this);
		    }
		    return m_inspectableItem;
	    }
    }

    private AssetTextKeyframe GetFirstKeyFrame()
    {
        // Returns the first entry of the track's first keyframe, or null when there is no track,
        // no keyframe, or the entry is not an AssetTextKeyframe.
        var keyframes = m_track?.keyframes?.GetKeyframes();
        if (keyframes is { Count: > 0 })
        {
            return keyframes[0].First() as AssetTextKeyframe;
        }

        return null;
    }

    // Inspector Options ------------------------------------------

    protected GMFont FontResourceId
    {
	    get => m_track?.adapter<GMTextTrackAdapter>()?.getDefaultResource() as GMFont;
	    // Ignored while Locked; otherwise the track's resource is changed and also recorded as the
	    // canvas's DefaultTextTrackFont.
	    set
	    {
		    if (Locked)
		    {
			    return;
		    }
		    m_track?.adapter<GMResourceTrackAdapter>()?.ChangeResource(value);
		    if (Canvas != null)
		    {
			    Canvas.DefaultTextTrackFont = value;
		    }
	    }
    }

    protected string TrackText
    {
        // Prefers the keyframe at the head, falls back to the track's first keyframe, and returns
        // an empty string when neither exists.
        get => (m_value ?? GetFirstKeyFrame())?.Text ?? string.Empty;
        set
        {
            // With no keyframe, or text identical to the current text, the assignment is dropped.
            var akf = m_value ?? GetFirstKeyFrame();
            if (akf != null && akf.Text != value)
            {
                akf.Text = value;
                m_track.keyframes = m_track.keyframes; // for undo/redo
            }
        }
    }

    protected bool WrapText
    {
	    get
	    {
		    var akf = m_value ?? GetFirstKeyFrame();
		    return akf?.Wrap ?? false;
	    }
	    set
	    {
		    var akf = m_value ?? GetFirstKeyFrame();
		    if (akf != null && akf.Wrap != value)
		    {
			    akf.Wrap = value;
			    // Only switching wrap on seeds the frame size; switching it off leaves any
			    // frameSize parameter in place.
			    if (value)
			    {
				    InitFrameSizeParam();
			    }
			    m_track.keyframes = m_track.keyframes; // for undo/redo
		    }
	    }
    }

    private void InitFrameSizeParam()
    {
	    // Seeds the frame only when the track has no frameSize parameter, capping each side at
	    // 500, so an 820 by 40 box gives a 500 by 40 frame.
	    bool hasWrapSize = m_track?.adapter<GMTrackAdapter>()?.getParameterByName("frameSize") != null;
	    if (!hasWrapSize)
	    {
		    FrameW = Math.Min( BoundingBoxWidth, 500f );
		    FrameH = Math.Min( BoundingBoxHeight, 500f );
	    }
    }

    protected int TextAlign
    {
	    // Returns the packed horizontal and vertical alignment, or 0 when no keyframe exists.
	    get => (m_value ?? GetFirstKeyFrame())?.Alignment ?? 0;
	    set
	    {
		    var akf = m_value ?? GetFirstKeyFrame();
		    if (akf != null && akf.Alignment != value)
		    {
			    akf.Alignment = value;
			    m_track.keyframes = m_track.keyframes; // for undo/redo
		    }
	    }
    }

    protected float FrameW
    {
	    get => mFrameW;
	    set
	    {
		    // Compared before ApplyParameterValue stores the new width, because the test needs the
		    // old mFrameW; FrameH follows the same order.
		    m_bUpdateText |= value != mFrameW;
		    ApplyParameterValue(value, ref mFrameW, ref DeltaFrameW, ref DirtyFrame, "frameSize");
	    }
    }
    protected float FrameH
    {
	    get => mFrameH;
	    set
	    {
		    m_bUpdateText |= value != mFrameH;
		    ApplyParameterValue(value, ref mFrameH, ref DeltaFrameH, ref DirtyFrame, "frameSize");
	    }
    }

    protected float CharSpacing
    {
	    // Reads the value at the head, defaulting to 0; these parameter names match those in the
	    // InspectorModifiesTrack attributes on CTextInspectable.
	    get => GetHeadParameterValueF("characterSpacing", 0, 0);
	    set => ApplyHeadParameterValue(value, "characterSpacing", 0);
    }
    
    protected float LineSpacing
    {
	    get => GetHeadParameterValueF("lineSpacing", 0, 0);
	    set => ApplyHeadParameterValue(value, "lineSpacing", 0);
    }

    protected float ParagraphSpacing
    {
	    get => GetHeadParameterValueF("paragraphSpacing", 0, 0);
	    set => ApplyHeadParameterValue(value, "paragraphSpacing", 0);
    }

    protected float Thickness
    {
	    get => GetHeadParameterValueF("texteffect_thickness", 0, 0);
	    set => ApplyHeadParameterValue(value, "texteffect_thickness", 0);
    }

    protected Colour CoreColour
    {
	    get => GetHeadParameterValueC("texteffect_coreColour", 0, Colour.White);
	    set => ApplyHeadParameterValue(value, "texteffect_coreColour", 0);
    }

    protected float GlowStart
    {
	    get => GetHeadParameterValueF("texteffect_glowStart", 0, 0);
	    set => ApplyHeadParameterValue(value, "texteffect_glowStart", 0);
    }

    protected float GlowEnd
    {
	    get => GetHeadParameterValueF("texteffect_glowEnd", 0, 0);
	    set => ApplyHeadParameterValue(value, "texteffect_glowEnd", 0);
    }

    protected Colour GlowColour
    {
	    get => GetHeadParameterValueC("texteffect_glowColour", 0, Colour.White);
	    set => ApplyHeadParameterValue(value, "texteffect_glowColour", 0);
    }

    protected float OutlineDist
    {
	    get => GetHeadParameterValueF("texteffect_outlineDist", 0, 0);
	    set => ApplyHeadParameterValue(value, "texteffect_outlineDist", 0);
    }

    protected Colour OutlineColour
    {
	    get => GetHeadParameterValueC("texteffect_outlineColour", 0, Colour.Black);
	    // The outline and shadow colour setters pass Colour.Black, the same value their getters
	    // use as default; the core and glow setters pass none.
	    set => ApplyHeadParameterValue(value, "texteffect_outlineColour", 0, Colour.Black);
    }

    protected float ShadowSoftness
    {
	    get => GetHeadParameterValueF("textEffect_shadowSoftness", 0, 0);
	    set => ApplyHeadParameterValue(value, "textEffect_shadowSoftness", 0);
    }

    protected float ShadowOffsetX
    {
	    get => GetHeadParameterValueF("textEffect_shadowOffset", 0, 0);
	    set => ApplyHeadParameterValue(value, "textEffect_shadowOffset", 0);
    }

    protected float ShadowOffsetY
    {
	    // Component 1 of the shared offset parameter, paired with component 0 for X.
	    get => GetHeadParameterValueF("textEffect_shadowOffset", 1, 0);
	    set => ApplyHeadParameterValue(value, "textEffect_shadowOffset", 1);
    }

    protected Colour ShadowColour
    {
	    get => GetHeadParameterValueC("textEffect_shadowColour", 0, Colour.Black);
	    set => ApplyHeadParameterValue(value, "textEffect_shadowColour", 0, Colour.Black);
    }
}
