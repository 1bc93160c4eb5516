/*
 * Draws a sprite asset's current frame as an item on a sequence canvas, and exposes it to the
 * inspector with a frame preview. The graphic-track constructor takes the sprite from the current
 * asset keyframe, while the sprite-frames constructor takes it from the sequence's parent. During
 * each track evaluation, BeforeEvaluateTrack resets the per-pass flags, QueryUnhandledParameter
 * picks up image index and frame speed parameters, and PostEvaluateTrack fills in the bounding
 * box. UpdateHead swaps the sprite when the keyframe changes and calls UpdateSprite, which picks a
 * frame and resolves it to a texture or vector shape for RenderItem. ChangeSprite and Destroy
 * attach and detach the sprite-change and texture-load callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Utils;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions;

public class CanvasSprite : CanvasItem, STraitBoundingBox
{
    private IKeyframe m_keyframe;
    private AssetKeyframe m_value;
    /// <summary>
    /// Key position of the displayed keyframe: -1 when there is none, and 0 on sprite-frames
    /// tracks; UpdateSprite subtracts it from Head to get the time elapsed in the keyframe.
    /// </summary>
    private float m_key;

    private readonly GMBaseTrack m_track;
    protected GMSprite m_sprite { get; private set; }
    /// <summary>
    /// Set only by the sprite-frames constructor; when true, UpdateHead keeps the sprite fixed
    /// instead of following keyframes.
    /// </summary>
    private readonly bool m_spriteFrames;

    private TextureRef m_frame;
    private GMSpriteFrame m_frameView;
    private GMShape m_shape;

    /// <summary>
    /// When set, UpdateSprite copies the origin from the sprite's own sequence; UseCentreOrigin
    /// clears it to switch to centring.
    /// </summary>
    protected bool m_useOrigin;
    protected bool m_useImageIndex;
    /// <summary>
    /// While these are set, the bounding box width or height is left to a parameter instead of
    /// being taken from the sprite size; BeforeEvaluateTrack clears them on every pass.
    /// </summary>
    protected bool m_useWidthParameter;
    protected bool m_useHeightParameter;

    /// <summary>
    /// Setting true drops the sprite-sequence origin and centres on the sprite, e.g. a 64x32 sprite
    /// gets origin (32, 16); setting false does not restore m_useOrigin.
    /// </summary>
    public bool UseCentreOrigin
    {
        get => m_useCentreOrigin;
        set
        {
            m_useCentreOrigin = value;
            if (value)
            {
                m_useOrigin = false;
                SourceOriginX = m_sprite.width / 2;
                SourceOriginY = m_sprite.height / 2;

                RequestRebuildMatrices();
                UpdateBoundsBasedOnChildren();
            }
        }
    }

    [InspectableIgnore]
    public float BoundingBoxWidth { get; private set; }
    [InspectableIgnore]
    public float BoundingBoxHeight { get; private set; }
    [InspectableIgnore]
    public polygon OrientedBoundingBox { get; set; }

    /// <summary>
    /// Read-only canvases get no inspectable, so nothing can be edited; otherwise one instance is
    /// created lazily and reused.
    /// </summary>
    public override IInspectable InspectableObject
    {
        get
        {
            if (Canvas?.ReadOnly == true)
                return null;

            if (m_inspectableItem == null)
                m_inspectableItem = new CSpriteInspectable(this);

            return m_inspectableItem;
        }
    }

    /// <summary>
    /// Reads through the graphic-track adapter's default resource and writes through the
    /// resource-track adapter; writes are dropped while the item is Locked.
    /// </summary>
    protected GMSprite SpriteResourceId
    {
        get => m_track?.adapter<GMGraphicTrackAdapter>()?.getDefaultResource() as GMSprite;
        set
        {
            if (Locked)
                return;

            m_track?.adapter<GMResourceTrackAdapter>()?.ChangeResource(value);
        }
    }

    /// <summary>
    /// Head value of the "image_speed" parameter, component 0, defaulting to 1.
    /// </summary>
    protected float ImageSpeed
    {
        get => GetHeadParameterValueF("image_speed", 0, 1f);
        set => ApplyHeadParameterValue(value, "image_speed", 0, 1f);
    }
    protected float ImageIndex
    {
        get => GetHeadParameterValueF("image_index", 0);
        // Clamps to the sprite's frame range before writing, e.g. with 5 frames, 7 becomes 4 and
        // -2 becomes 0; with no sprite or frame list the only allowed value is 0.
        set
        {
            float i = (m_sprite?.frames != null) ? (m_sprite.frames.Count - 1) : 0;
            float f = Math.Min(value, i);
            f = Math.Max(f, 0);

            ApplyHeadParameterValue(f, "image_index", 0);
        }
    }

    private bool m_useCentreOrigin;

    /// <summary>
    /// Textures that have ReloadedImage hooked to their OnLoad; tracked so each is hooked once and
    /// can be unhooked later.
    /// </summary>
    private IList<TextureRef> m_textures = [];

    private float m_imageIndex;

    private float m_imageSpeed = 1f;
    /// <summary>
    /// Last explicit frame index shown; -1 makes the next explicit index redraw even if the number
    /// is unchanged.
    /// </summary>
    private int m_lastImageIndex = -1;

    /// <summary>
    /// Frame distance from the frame-speed parameter; a negative value means none, and UpdateSprite
    /// falls back to Head minus m_key.
    /// </summary>
    private float m_frameDistance = -1;

    /// <summary>
    /// For subclasses; sets none of this class's fields, so the subclass must supply the track,
    /// keyframe and sprite.
    /// </summary>
    protected CanvasSprite(SequenceCanvas _canvas, GMBaseTrack _track, IKeyframe _keyframe, GMSequence _sequence)
        : base(_canvas, _track, _keyframe, _sequence)
    {
    }

    /// <summary>
    /// Graphic track: the sprite comes from the keyframe's first entry, and the origin follows the
    /// sprite's sequence.
    /// </summary>
    public CanvasSprite(SequenceCanvas _canvas, GMGraphicTrack _track, Keyframe<AssetSpriteKeyframe> _keyframe, GMSequence _sequence)
        : base(_canvas, _track, _keyframe, _sequence)
    {
        m_track = _track;
        m_key = (_keyframe?.Key) ?? -1;
        m_keyframe = _keyframe;
        m_value = _keyframe?.First();

        m_useOrigin = true;

        ChangeSprite(m_value?.Id as GMSprite);
    }

    /// <summary>
    /// Sprite-frames track: the sprite is the sequence's parent, and its origin is used only when
    /// the canvas shows an embedded sequence.
    /// </summary>
    public CanvasSprite(SequenceCanvas _canvas, GMSpriteFramesTrack _track, Keyframe<SpriteFrameKeyframe> _keyframe, GMSequence _sequence)
        : base(_canvas, _track, _keyframe, _sequence)
    {
        m_track = _track;
        m_key = 0f;

        m_useOrigin = _canvas.EmbeddedSequence;
        m_keyframe = _keyframe;
        m_spriteFrames = true;

        ChangeSprite(m_sequence?.parent as GMSprite);
    }

    public override ResourceBase GetResourceId()
    {
        return m_sprite;
    }

    /// <summary>
    /// Keyframes are compared by reference; a different one re-reads the sprite, and UpdateSprite
    /// then runs on every head move so the frame follows time.
    /// </summary>
    public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
    {
        if (m_ignoreUpdate)
            return;

        base.UpdateHead(_headPosition, _keyframe);

        if (!m_spriteFrames)
        {
            if (_keyframe != m_keyframe)
            {
                m_key = _keyframe?.Key ?? -1;
                m_keyframe = _keyframe;
                    
                SetSpriteFromKeyframe();
            }
        }

        UpdateSprite();
    }

    /// <summary>
    /// Takes the keyframe's first entry as an asset; a missing entry or a non-sprite asset yields a
    /// null sprite and the missing-resource display.
    /// </summary>
    protected virtual void SetSpriteFromKeyframe()
    {
        m_value = m_keyframe?.First() as AssetKeyframe;
        ChangeSprite(m_value?.Id as GMSprite);
    }

    /// <summary>
    /// Each evaluation starts with automatic frame timing at speed 1, no frame distance and no size
    /// parameters; QueryUnhandledParameter sets these again only where tracks exist.
    /// </summary>
    protected override void BeforeEvaluateTrack()
    {
        base.BeforeEvaluateTrack();

        m_useImageIndex = false;
        m_imageSpeed = 1f;
        m_frameDistance = -1f;

        m_useWidthParameter = false;
        m_useHeightParameter = false;
    }

    /// <summary>
    /// Without width or height parameters, the bounding box is the sprite size, or 0 when there is
    /// no sprite.
    /// </summary>
    protected override void PostEvaluateTrack()
    {
        if (!m_useWidthParameter)
            BoundingBoxWidth = m_sprite?.width ?? 0;

        if (!m_useHeightParameter)
            BoundingBoxHeight = m_sprite?.height ?? 0;
    }

    /// <summary>
    /// Image index is used unless its track has a DisableModifier; its value is summed with
    /// FloatAdd through the sequence hierarchy, and the edit delta is applied on top. The sprite
    /// refreshes when the index is on now or was on before, so turning it off re-times the frame.
    /// Frame speed refreshes only when the computed distance actually changes.
    /// </summary>
    protected override void QueryUnhandledParameter(eBuiltinTrack _int, GMBaseTrack _parameter, float _head, float _length)
    {
        bool needsUpdateSprite = false;

        switch (_int)
        {
            case eBuiltinTrack.ImageIndex:
                {
                    bool oldUse = m_useImageIndex;
                    m_useImageIndex = !_parameter.adapter<GMTrackAdapter>().hasModifier<DisableModifier>();

                    if (m_useImageIndex)
                    {
                        // Search through the sequence hierarchy collecting
                        // information about inherited frame rates and animation lenghts to perform the right calculations.

                        m_imageIndex = SequenceHelper.GetInheritedParameter<float>(Canvas, Track, _parameter.name, 0, _head, _length, CommonJoinOps.FloatAdd, 0);

                        ApplyParameterDeltaChangeF(_parameter.name, 0, ref m_imageIndex);
                    }

                    needsUpdateSprite = m_useImageIndex || oldUse;
                }
                break;
            case eBuiltinTrack.FrameSpeed:
                {
                    float old = m_frameDistance;

                    if (m_keyframe != null)
                        m_frameDistance = SequenceHelper.GetAnimDistanceAtKey(Canvas, Track, m_key, _head, _length);

                    needsUpdateSprite = m_frameDistance != old;
                }
                break;
            default:
                break;
        }

        if (needsUpdateSprite)
            UpdateSprite();
    }

    protected override void RecordSequenceState(bool _autoCreateKeyframe)
    {
        SaveDeltas(_autoCreateKeyframe);
    }

    /// <summary>
    /// Texture hooks and the sprite watcher of the old sprite go first so their callbacks stop
    /// reaching this item. Gizmo rendering is turned on only when there is no sprite, to show the
    /// missing-resource marker.
    /// </summary>
    protected void ChangeSprite(GMSprite _newSprite)
    {
        RemoveTextureHooks();
        EnableGizmoRendering = false;

        if (m_sprite is not null)
            m_sprite.StopWatchingForChange(SpriteChanged);

        m_sprite = _newSprite ?? null;

        if (m_sprite is not null)
        {
            m_sprite.StartWatchingForChange(SpriteChanged);
            if (!m_useWidthParameter)
                BoundingBoxWidth = m_sprite.width;
            if (!m_useHeightParameter)
                BoundingBoxHeight = m_sprite.height;
        }
        else
        {
            EnableGizmoRendering = true;
            if (!m_useWidthParameter)
                BoundingBoxWidth = 0f;
            if (!m_useHeightParameter)
                BoundingBoxHeight = 0f;
        }

        // Forces the next explicit image index to reload its frame, even if its number matches the
        // one shown for the old sprite.
        m_lastImageIndex = -1;

        UserUpdated();
        Canvas.RequireRenderItems = true;
    }

    /// <summary>
    /// Picks the frame to show and resolves it to a texture for bitmaps or a shape for vector
    /// sprites. If neither origin mode is set, the origin is left unchanged.
    /// </summary>
    protected void UpdateSprite()
    {
        GMSpriteFrame frame = null;

        if (m_sprite is not null)
        {
            FixedScreenSize = null;

            if (m_useOrigin)
            {
                SourceOriginX = Canvas.IgnoreItemOriginX ? 0 : m_sprite.sequence.xorigin;
                SourceOriginY = Canvas.IgnoreItemOriginY ? 0 : m_sprite.sequence.yorigin;
            }
            else if (UseCentreOrigin)
            {
                SourceOriginX = m_sprite.width / 2;
                SourceOriginY = m_sprite.height / 2;
            }
               
            if (!m_useImageIndex)
            {
                // Go and find the right index, else look for the lastest one

                float seqSpeed = m_sequence.adapter<GMSequenceAdapter>().actualSpeed;
                float spriteSpeed = m_sprite.adapter<GMSpriteAdapter>().actualSpeed;

                // Rescales sequence time into sprite time: with the sprite at 30 and the sequence
                // at 60, the ratio is 0.5, so Head 20 and key 10 give step 10 and 5 sprite frames
                // before GetHead maps it onto the sprite's sequence. A sequence speed of 0 uses
                // ratio 1.
                float scaleFps = seqSpeed != 0 ? spriteSpeed / seqSpeed : 1f;
                float step = m_frameDistance >= 0 ? m_frameDistance : (Head - m_key);
                float frameSkipped = scaleFps * step;
                frameSkipped = SequencePlayback.GetHead(m_sprite.sequence, frameSkipped);

                frame = m_sprite.adapter<GMSpriteAdapter>().GetFrameAtHead(frameSkipped);
                m_lastImageIndex = -1;
            }
            else
            {
                // Truncates and clamps, e.g. 2.7 becomes 2, and 9 becomes 3 on a 4-frame sprite.
                // An unchanged index returns early, keeping the current texture and shape.
                int frameIndex = (int)m_imageIndex;
                if (frameIndex < 0 || frameIndex >= m_sprite.frames.Count)
                    frameIndex = Math.Clamp(frameIndex, 0, m_sprite.frames.Count - 1);

                if (frameIndex != m_lastImageIndex)
                {
                    frame = m_sprite.frames[frameIndex];
                    m_lastImageIndex = frameIndex;
                }
                else
                {
                    return;
                }
            }
        }
        else
        {
            SourceOriginX = SourceOriginY = 0;

            // With no sprite, the item takes the missing-sprite texture's size plus the hull
            // margin as a fixed screen size; frame stays null, so the texture and shape are
            // cleared below.
            TextureRef tex = Canvas.MissingSpriteTexture;
            if (tex != null)
            {
                float mult = Canvas?.ItemConvexHullMargin?.value ?? 0;
                FixedScreenSize = new ipoint(tex.width + mult, tex.height + mult);
            }
        }

        if (frame != null)
        {
            m_frameView = frame;

            if (m_sprite == null || m_sprite.type != eGMSpriteType.Vector)
                m_frame = GetFrame(frame);
            else
            {
                // For vector sprites, a bitmap composite is replaced by a vector one. It is loaded
                // from the renderer cache file, and the SWF data is parsed only when that load
                // fails.
                m_frame = null;
                var image = frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage();
                if (image != null && image is GMSpriteBitmap)
                {
                    {
                        frame.adapter<GMSpriteFrameAdapter>().CreateCompositeImage(eGMSpriteType.Vector);

                        string swfPath = frame.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0];
                        string cachePath = frame.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];
                        var resp = FileSystem.FileExists(swfPath).wait();
                        if (resp == FileError.OK && frame.compositeImage != null && frame.compositeImage is GMSpriteVector)
                        {
                            bool cacheLoadOK = frame.compositeImage.adapter<GMSpriteVectorAdapter>().LoadFromCache(cachePath, m_sprite.swfPrecision);
                            
                            if (!cacheLoadOK)
                            {
                                // If it doesn't exist in the cached format (or we failed to load it), then fall back to loading from the SWF.
                                byte[] swfContents = File.ReadAllBytes(swfPath);
                                frame.compositeImage.adapter<GMSpriteVectorAdapter>().Create(swfContents, m_sprite.swfPrecision, cachePath);
                            }
                        }
                    }
                }

                var shape = ((GMSpriteVector)frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage()).shape;
                // A null shape keeps the previously shown shape.
                if (shape != null)
                    m_shape = shape;
            }
        }
        else
        {
            m_frameView = null;
            m_frame = null;
            m_shape = null;
        }
    }

    /// <summary>
    /// Width or height changes refresh the bounding box and drop cached polygons. A frames change
    /// redraws only if the shown frame changed. Origin changes apply only when the item follows the
    /// sprite origin and the canvas does not ignore that axis.
    /// </summary>
    private void SpriteChanged(object _sender, string _propertyname)
    {
        if (_propertyname == "width" ||
            _propertyname == "height")
        {
            if (!m_useWidthParameter)
                BoundingBoxWidth = m_sprite.width;
            if (!m_useHeightParameter)
                BoundingBoxHeight = m_sprite.height;

            m_polygonCache?.Clear();
        }
        else if (_propertyname == "frames")
        {
            var oldframe = m_frameView;
            UpdateSprite();
            if (m_frameView != oldframe)
                Canvas.RequireRenderItems = true;
        }
        else if (_propertyname == "nineSlice")
        {
            Canvas.RequireRenderItems = true;
        }
        else
        {
            if (m_useOrigin)
            {
                if (_propertyname == "xorigin")
                {
                    if (!Canvas.IgnoreItemOriginX)
                    {
                        SourceOriginX = m_sprite.sequence.xorigin;
                        RequestRebuildMatrices();
                    }
                }
                else if (_propertyname == "yorigin")
                {
                    if (!Canvas.IgnoreItemOriginY)
                    {
                        SourceOriginY = m_sprite.sequence.yorigin;
                        RequestRebuildMatrices();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Without nine-slice this is the normal render; with it, the ghost scale replaces the item's
    /// final scale.
    /// </summary>
    protected override void RenderGhostedItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
    {
        if (!RenderNinesliced)
        {
            RenderItem(_deltatime, _canvasLayout, _contentarea);
            return;
        }

        if (Visible && m_frame != null)
        {
            var builder = Canvas.GetBuilder(m_frame);
            SolbeTec.Utils.NineSliceHelper.RenderTexture(m_sprite.nineSlice, m_frame, GhostScale, FinalBlendColor, builder);
        }
    }

    /// <summary>
    /// Needs nine-slice data and a canvas mode other than Disabled; then either the sprite enables
    /// nine-slice itself or the canvas mode is Always.
    /// </summary>
    bool RenderNinesliced => m_sprite?.nineSlice != null && Canvas.EnableNineSlice != SequenceCanvas.eNineSliceRenderMode.Disabled &&
        (m_sprite.nineSlice.enabled || Canvas.EnableNineSlice == SequenceCanvas.eNineSliceRenderMode.Always);

    /// <summary>
    /// Bitmap textures take priority; a vector shape is drawn only when there is no texture.
    /// Nine-slice scale is the final scale times the canvas root scale on each axis.
    /// </summary>
    protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
    {
        if (!Visible)
            return;

        if (m_frame != null)
        {
            if (RenderNinesliced)
            {
                var builder = Canvas.GetBuilder(m_frame);
                
                point scale = new(FinalScaleX * Canvas.RootScaleX, FinalScaleY * Canvas.RootScaleY);
                SolbeTec.Utils.NineSliceHelper.RenderTexture(m_sprite.nineSlice, m_frame, scale, FinalBlendColor, builder);
                return;
            }
            
            RenderTexture(_contentarea, m_frame);
        }
        else if (m_shape != null)
        {
            RenderVectorShape(_contentarea, m_shape);
        }
    }

    /// <summary>
    /// Draws the missing-resource texture centred on the content centre scaled by ClipScale, e.g.
    /// centre (100, 50), ClipScale 2 and a 32x32 texture give a rect at (184, 84).
    /// </summary>
    protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
    {
        if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled((int)eBuiltinCanvasGizmo.MissingResource))
            return;

        if (m_sprite == null)
        {
            var c = _contentarea.Centre();
            var r = new rect(c.x * _canvasLayout.ClipScale, c.y * _canvasLayout.ClipScale, Canvas.MissingResourceTexture.width, Canvas.MissingResourceTexture.height, true);
            r.x -= r.w * .5f;
            r.y -= r.h * .5f;
            Scene.DrawTexturedQuadRegion(Canvas.MissingResourceTexture, r, new rect(0, 0, Canvas.MissingResourceTexture.width, Canvas.MissingResourceTexture.height));
        }
    }

    /// <summary>
    /// Loads the frame's composite image file as a canvas texture and hooks its reload callback
    /// once per distinct texture.
    /// </summary>
    private TextureRef GetFrame(GMSpriteFrame _frame)
    {
        if (m_sprite == null)
            return null;

        string framePath = _frame.adapter<GMSpriteFrameAdapter>().GetCompositeImage().adapter<GMSpriteImageAdapter>().GetFilePath();

        TextureRef tex = Canvas.LoadTexture(framePath);

        if (!m_textures.Contains(tex))
        {
            tex.OnLoad.DoEveryTime(ReloadedImage);
            m_textures.Add(tex);
        }

        return tex;
    }

    /// <summary>
    /// Any reload of a tracked texture requests a canvas redraw so the new pixels show.
    /// </summary>
    void ReloadedImage(ImageRef _sender)
    {
        Canvas.RequireRenderItems = true;
    }

    /// <summary>
    /// Unhooks only textures with a loaded image, but empties the list in every case.
    /// </summary>
    private void RemoveTextureHooks()
    {
        if (m_textures == null || m_textures.Count == 0)
            return;

        foreach (var v in m_textures)
        {
            if (v.ActualTexture?.ImageRef != null)
                v.OnLoad.Remove(ReloadedImage);   // This prevents callbacks to destroyed Canvas items.
        }

        m_textures = [];
    }

    /// <summary>
    /// Unlike UseCentreOrigin, this writes the centre into the track's origin parameter at the
    /// current head, with half width in component 0 and half height in component 1.
    /// </summary>
    public void CenterOriginOnSprite()
    {
        Track.adapter<GMTrackAdapter>().setParameter("origin", Head, 0, m_sprite.width * .5f);
        Track.adapter<GMTrackAdapter>().setParameter("origin", Head, 1, m_sprite.height * .5f);
    }

    /// <summary>
    /// Runs after base teardown so no texture reload or sprite change reaches the destroyed item.
    /// </summary>
    public override void Destroy()
    {
        base.Destroy();

        RemoveTextureHooks();

        if (m_sprite != null)
            m_sprite.StopWatchingForChange(SpriteChanged);
    }

    /// <summary>
    /// Ties the sprite inspectable type to a preview gadget showing the selected frame.
    /// </summary>
    public class CanvasSpriteInspectorExt : CanvasItemInspectorExt
    {

        public override Type SupportedType => typeof(CSpriteInspectable);

        public override bool HasPreviewGadget => true;

        public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
        {
            var g = new SpritePreviewGadget();
            g.SetSource(_item);

            return g;
        }

    }

    private class SpritePreviewGadget : InspectorImagePreview
    {
        /// <summary>
        /// With no sprite or no frames the preview is blank; an out-of-range image index leaves the
        /// previous image in place.
        /// </summary>
        public override void SetSource(object _source)
        {
            var item = _source as CSpriteInspectable;
            GMSprite spr = item?.SpriteResourceId;
            
            if (spr == null || !spr.frames.Any())
            {
                m_image.ImagePath = null;
                return;
            }

            int idx = (int)item.ImageIndex;
            if (idx >= 0 && idx < spr.frames.Count)
            {
                // We've got a selected index, so use that for the preview
                string path = spr.frames[idx].adapter<GMSpriteFrameAdapter>().GetCompositePath();
                m_image.ImagePath = path;
                SetContentSize(spr.width, spr.height);
            }
        }
    }

    /// <summary>
    /// Adds the sprite asset picker on top of the shared sprite fields.
    /// </summary>
    private class CSpriteInspectable : CSpriteBaseInspectable
    {
        public CSpriteInspectable(CanvasItem _item) : base(_item)
        {
        }

        // Inspectors
        [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2)]
        public GMSprite SpriteResourceId
        {
            get => Item.SpriteResourceId;
            set => Item.SpriteResourceId = value;
        }
    }

    protected class CSpriteBaseInspectable : CItemInspectable
    {
        public new CanvasSprite Item => (CanvasSprite)m_item;

        public CSpriteBaseInspectable(CanvasItem _item) : base(_item)
        {
        }

        public override string GetTypeName(bool _plural)
        {
            return _plural ?
                "SeqSpriteTrack_Plural" :
                "SeqSpriteTrack_Singular";
        }

        [InspectorModifiesTrack("blend_multiply")]
        [Inspectable("Track_Color", Category = "Inspector_Category_Transform", Order = 80)]
        public Colour ColourMultiply
        {
            get => Item.ColourMultiply;
            set => Item.ColourMultiply = value;
        }

        /// <summary>
        /// Shown as a percentage: a speed of 1.0 reads as 100, and entering 50 stores 0.5.
        /// </summary>
        [InspectorModifiesTrack("image_speed")]
        [Inspectable("Track_ImageSpeed", Separator = true, Order = 120, Category = "Inspector_Category_Transform")]
        public float ImageSpeed
        {
            get => Item.ImageSpeed * 100f;
            set => Item.ImageSpeed = value / 100f;
        }

        [InspectorModifiesTrack("image_index")]
        [Inspectable("Track_ImageIndex", Order = 130, Category = "Inspector_Category_Transform")]
        public float ImageIndex
        {
            get => Item.ImageIndex;
            set => Item.ImageIndex = value;
        }
    }
}
