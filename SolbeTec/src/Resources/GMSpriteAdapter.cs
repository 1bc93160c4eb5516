/*
 * Keeps a sprite resource's editor-side state consistent. It wraps the sprite held in Resource and
 * its animation sequence, and exposes origin, playback and nine-slice values as properties that
 * raise change notifications. SpriteChanged reacts to the sprite's own change notifications by
 * rescaling nine-slice guides, reapplying origins, refitting the collision mask and resyncing the
 * "frames" keyframe track to the frame list. The import paths (strips, bitmap files, SWF, Spine
 * json plus atlas, SVG) rebuild layers and frames, copy source data beside the project and leave
 * preview rendering to GeneratePreview. The flattened layer list cached by UpdateLayerInfo is what
 * the frame-adding methods use to give each new frame one image per layer, so it has to be current
 * before frames are added. Save writes dirty bitmap images, in parallel for large batches, and
 * then deletes the image files queued by RemoveLayer.
 */
using Core.CoreOS;
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Utils;
using FileSystem = SolbeTec.FileAPI.FileSystem;
using Uno = Core.CoreOS.System;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Every member reads the wrapped resource as a GMSprite through Resource, so the adapter
    /// assumes it was built for a sprite; the constructor alone tolerates a non-sprite by skipping
    /// its setup.
    /// </summary>
    public class GMSpriteAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Receives the new value of GeneratingPreview each time that flag flips.
        /// </summary>
        public delegate void GeneratingCallback(bool _isGenerating);

        /// <summary>
        /// UpdateLayerInfo consults this flag only when its _checkLoaded argument is true; while it
        /// is false that call does nothing.
        /// </summary>
        bool m_loaded = true;
        /// <summary>
        /// Re-entrancy guard for SyncSequenceToFrames: writing the track's keyframes or the
        /// sequence length can raise change events that lead back into the sync, and those nested
        /// calls return at once.
        /// </summary>
        private bool m_syncing = false;

        /// <summary>
        /// Listeners get the GeneratingPreview value from the deferred callback in that property's
        /// setter, not at the moment the flag changes.
        /// </summary>
        public WeakEventStruct<GeneratingCallback> OnPreviewGeneratingChange = new WeakEventStruct<GeneratingCallback>();

        /// <summary>
        /// The sequence this adapter is watching. It is kept so that when the sprite's "sequence"
        /// property is replaced, the old sequence can stop being watched before the new one is
        /// hooked up.
        /// </summary>
        private GMSequence m_sequenceId;
        /// <summary>
        /// m_width and m_height hold the last seen sprite size. UpdateNineSlice needs the previous
        /// size to rescale the guides proportionally, so they are updated only after that call in
        /// SpriteChanged, and are reset by PostDeserialise and Finalise.
        /// </summary>
        private int m_width;
        private int m_height;

        /* STATE_VARIABLES */
        private bool mGeneratingSWF;
        /// <summary>
        /// Set while the first frame's composite preview is being produced by GeneratePreview. Each
        /// real change recomputes GeneratingPreview from both this flag and RegeneratingSVG.
        /// </summary>
        private bool GeneratingSWF
        {
            get => mGeneratingSWF;

            set
            {
                if (value != mGeneratingSWF)
                {
                    mGeneratingSWF = value;
                    // The public flag is the OR of the two jobs: if the SWF preview finishes while
                    // an SVG regeneration is still running, GeneratingPreview stays true.
                    GeneratingPreview = mRegeneratingSVG || mGeneratingSWF;
                }
            }
        }

        private bool mRegeneratingSVG;
        /// <summary>
        /// Set by Regenerate while an asynchronous SVG regeneration runs, and cleared by its
        /// completion callback or by CancelSVGRegen.
        /// </summary>
        private bool RegeneratingSVG
        {
            get => mRegeneratingSVG;

            set
            {
                if (value != mRegeneratingSVG)
                {
                    mRegeneratingSVG = value;
                    GeneratingPreview = mRegeneratingSVG || mGeneratingSWF;
                }
            }
        }

        /// <summary>
        /// Shared by every sprite adapter. It counts the preview jobs in progress across all
        /// sprites, so one progress bar covers them all and it finishes only when the last one
        /// ends.
        /// </summary>
        private static int ms_previewGenCount;

        private bool mGeneratingPreview;
        /// <summary>
        /// Raised when either preview job starts or stops. Repeated writes of the same value do
        /// nothing, so each real transition is counted exactly once in ms_previewGenCount.
        /// </summary>
        public bool GeneratingPreview
        {
            get => mGeneratingPreview;
            private set
            {
                if (value != mGeneratingPreview)
                {
                    mGeneratingPreview = value;

                    // The notification, progress-bar update and counter change are deferred to the
                    // window manager's next post-input pass. This lets the flag be written from
                    // the background task in GeneratePreview without touching the UI there.
                    WindowManager.OnPostInput.DoOnce(() =>
                    {
                        // The listener receives GeneratingPreview as it stands when the deferred
                        // callback runs, while the counter logic below uses the value captured at
                        // the time of the change.
                        OnPreviewGeneratingChange.Throw(GeneratingPreview);

                        if (value)
                        {
                            // Going from 0 to 1 active preview starts the shared "SpritePreview"
                            // progress bar; further concurrent jobs only raise the count.
                            if (++ms_previewGenCount == 1)
                                IDE.WindowManager.UpdateProgressBar("SpritePreview", 0.0f);
                        }
                        else
                        {
                            // When the last active preview job across all sprites ends, the bar is
                            // completed and a project save is requested, so that the generated
                            // previews get written.
                            if (--ms_previewGenCount == 0)
                            {
                                IDE.WindowManager.CompleteProgressBar("SpritePreview", false);

                                FileIO.RequestProjectSave();
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Records the starting size as the baseline for nine-slice rescaling and subscribes
        /// SpriteChanged to the sprite. If a sequence already exists, it also subscribes
        /// OnSequenceChanged to it and remembers it in m_sequenceId.
        /// </summary>
        public GMSpriteAdapter(ResourceBase _res) : base(_res)
        {
            GMSprite sprite = Resource as GMSprite;
            if (sprite != null)
            {
                m_width = sprite.width;
                m_height = sprite.height;
                sprite.StartWatchingForChange(SpriteChanged);
                if (sprite.sequence != null)
                {
                    m_sequenceId = sprite.sequence;
                    sprite.sequence.StartWatchingForChange(OnSequenceChanged);
                }
            }
        }

        /// <summary>
        /// The origin, lock, speed, speed type and length properties all follow one pattern: the
        /// getter falls back to a fixed default when the sprite has no sequence, and the setter
        /// writes the sequence and raises the property's name only when a sequence exists,
        /// otherwise ignoring the value.
        /// </summary>
        public int xorigin
        {
            get => (Resource as GMSprite).sequence?.xorigin ?? 0;
            set { GMSprite sprite = Resource as GMSprite; if (sprite.sequence != null) { sprite.sequence.xorigin = value; Throw_Change("xorigin", sprite, true); } }
        }

        public int yorigin
        {
            get => (Resource as GMSprite).sequence?.yorigin ?? 0;
            set { GMSprite sprite = Resource as GMSprite; if (sprite.sequence != null) { sprite.sequence.yorigin = value; Throw_Change("yorigin", sprite, true); } }
        }

        public bool lockOrigin
        {
            get => (Resource as GMSprite).sequence?.lockOrigin ?? false;
            set { GMSprite sprite = Resource as GMSprite; if (sprite.sequence != null) { sprite.sequence.lockOrigin = value; Throw_Change("lockOrigin", sprite, true); } }
        }

        /// <summary>
        /// With no sequence the reported speed is 1.0, while sequenceLength reports 0.0 and the
        /// speed type reports FramesPerGameFrame.
        /// </summary>
        public float sequenceSpeed
        {
            get => (Resource as GMSprite).sequence?.playbackSpeed ?? 1.0f;
            set { GMSprite sprite = Resource as GMSprite; if (sprite.sequence != null) { sprite.sequence.playbackSpeed = value; Throw_Change("sequenceSpeed", sprite, true); } }
        }

        public eAnimSpeedType sequencePlaybackSpeedType
        {
            get => (Resource as GMSprite).sequence?.playbackSpeedType ?? eAnimSpeedType.FramesPerGameFrame;
            set { GMSprite sprite = Resource as GMSprite; if (sprite.sequence != null) { sprite.sequence.playbackSpeedType = value; Throw_Change("sequencePlaybackSpeedType", sprite, true); } }
        }

        public float sequenceLength
        {
            get => (Resource as GMSprite).sequence?.length ?? 0.0f;
            set { GMSprite sprite = Resource as GMSprite; if (sprite.sequence != null) { sprite.sequence.length = value; Throw_Change("sequenceLength", sprite, true); } }
        }

        /// <summary>
        /// Read-only. It is taken from the sequence's GMSequenceAdapter and is 0 when there is no
        /// sequence or no adapter.
        /// </summary>
        public float actualSpeed
        {
            get => (Resource as GMSprite).sequence?.adapter<GMSequenceAdapter>()?.actualSpeed ?? 0.0f;
        }

        /// <summary>
        /// The sprite's leaf layers in display order, with folder layers left out. UpdateLayerInfo
        /// rebuilds it by assigning a new list rather than editing this one, and AddImages writes
        /// imported pixels into its first entry.
        /// </summary>
        private List<GMImageLayer> m_flattenedLayers = new List<GMImageLayer>();
        /// <summary>
        /// The number of leaf layers in the cached flattened list, or 0 when no list is cached.
        /// </summary>
        public int flatLayerCount { get => m_flattenedLayers?.Count ?? 0; }

        /// <summary>
        /// The precision scale runs the opposite way to its names: SWF_MAX_PRECISION (0.05) is the
        /// smallest value and maps to quality 100, and SWF_MIN_PRECISION (5.0) is the largest and
        /// maps to quality 1. The default precision of 0.5 maps to quality 50.
        /// </summary>
        private const float SWF_DEFAULT_PRECISION = 0.5f;
        private const float SWF_MAX_PRECISION = 0.05f;
        private const float SWF_MIN_PRECISION = 5.0f;
        private const float SWF_MIN_QUALITY = 1;
        private const float SWF_MAX_QUALITY = 100;
        private const float SWF_DEFAULT_QUALITY = 50;

        /// <summary>
        /// Maps a precision value onto the 1–100 quality scale using two linear pieces joined at
        /// precision 0.5 / quality 50. Smaller precision values give higher quality.
        /// </summary>
        public static float GetSWFQualityValueFromPrecision(float _precision)
        {
            // Clamps into [0.05, 5.0]; the constant names are swapped relative to their values,
            // but the argument order still gives the numeric minimum and maximum.
            _precision = MathHelper.Clamp(_precision, SWF_MAX_PRECISION, SWF_MIN_PRECISION);

            float quality = SWF_DEFAULT_QUALITY;
            if (_precision < SWF_DEFAULT_PRECISION)
            {
                // Fine-precision piece. For example, 0.275 gives fraction (0.275−0.5)/(0.05−0.5) =
                // 0.5, so quality = 50·0.5 + 50 = 75; 0.05 gives fraction 1 and quality 100.
                float fraction = (_precision - SWF_DEFAULT_PRECISION) / (SWF_MAX_PRECISION - SWF_DEFAULT_PRECISION);
                quality = (SWF_MAX_QUALITY - SWF_DEFAULT_QUALITY) * fraction + SWF_DEFAULT_QUALITY;
            }
            else
            {
                // Coarse-precision piece. For example, 2.75 gives fraction (2.75−0.5)/(5.0−0.5) =
                // 0.5, so quality = 49·(−0.5) + 50 = 25.5; 5.0 gives quality 1, and 0.5 gives
                // exactly 50.
                float fraction = (_precision - SWF_DEFAULT_PRECISION) / (SWF_MIN_PRECISION - SWF_DEFAULT_PRECISION);
                quality = (SWF_DEFAULT_QUALITY - SWF_MIN_QUALITY) * -fraction + SWF_DEFAULT_QUALITY;
            }

            return quality;
        }

        /// <summary>
        /// Inverse of GetSWFQualityValueFromPrecision over the same two pieces. For example,
        /// quality 75 maps back to 0.275 and quality 1 maps back to 5.0.
        /// </summary>
        public static float GetSWFPrecisionValueFromQuality(float _quality)
        {
            if (_quality < SWF_MIN_QUALITY)
                _quality = SWF_MIN_QUALITY;
            if (_quality > SWF_MAX_QUALITY)
                _quality = SWF_MAX_QUALITY;

            // Quality 50 or lower takes the coarse branch. For example, 25.5 gives fraction
            // (25.5−50)/(1−50) = 0.5 and precision 4.5·0.5 + 0.5 = 2.75, matching the forward
            // mapping.
            float precision = SWF_DEFAULT_PRECISION;
            if (_quality > SWF_DEFAULT_QUALITY)
            {
                float fraction = (_quality - SWF_DEFAULT_QUALITY) / (SWF_MAX_QUALITY - SWF_DEFAULT_QUALITY);
                precision = (SWF_MAX_PRECISION - SWF_DEFAULT_PRECISION) * fraction + SWF_DEFAULT_PRECISION;
            }
            else
            {
                float fraction = (_quality - SWF_DEFAULT_QUALITY) / (SWF_MIN_QUALITY - SWF_DEFAULT_QUALITY);
                precision = (SWF_MIN_PRECISION - SWF_DEFAULT_PRECISION) * fraction + SWF_DEFAULT_PRECISION;
            }

            return precision;
        }

        /// <summary>
        /// Builds a fresh nine-slice block styled from the user's sprite-editor preferences. Each
        /// colour preference that is missing leaves that slot at the GMNineSliceData default, while
        /// the highlight style is always copied from the preferences.
        /// </summary>
        public GMNineSliceData CreateDefaultNineslice()
        {
            var ns = new GMNineSliceData();

            Colour leftGuideColour =
                PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.LeftGuideColour");
            Colour rightGuideColour =
                PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.RightGuideColour");
            Colour topGuideColour =
                PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.TopGuideColour");
            Colour bottomGuideColour =
                PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.BottomGuideColour");

            // The guideColour slots used here are 0 left, 1 top, 2 right and 3 bottom, which is
            // the order the getters below reach by casting eSlice to int.
            if (leftGuideColour != null)
                ns.guideColour[0] = leftGuideColour.Value;
            if (rightGuideColour != null)
                ns.guideColour[2] = rightGuideColour.Value;
            if (topGuideColour != null)
                ns.guideColour[1] = topGuideColour.Value;
            if (bottomGuideColour != null)
                ns.guideColour[3] = bottomGuideColour.Value;

            Colour highlightColour =
                PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.HighlightColour");
            GMNineSliceData.eHighlightStyle highlightStyle
                = PreferencesManager.Get<GMNineSliceData.eHighlightStyle>(
                    "cloud.Sprite Editor.Nineslice.HighlightStyle");

            if (highlightColour != null)
                ns.highlightColour = highlightColour.Value;
            ns.highlightStyle = highlightStyle;

            return (ns);
        }

        /// <summary>
        /// Changes one slice's tile mode as an undoable action. The action is recorded only when
        /// the slice index is within the tileMode array and the mode actually differs.
        /// </summary>
        public void SetNinesliceTileMode(GMNineSliceData.eSlice _slice, GMNineSliceData.eTileMode _tilemode)
        {
            GMSprite sprite = Resource as GMSprite;
            GMNineSliceData ns = sprite?.nineSlice;
            if (ns != null)
            {
                int ix = (int)_slice;
                // Casting the enum to int and bounds-checking it guards against slice values that
                // have no entry in tileMode.
                if ((ix >= 0) && (ix < ns.tileMode.Length) && (ns.tileMode[ix] != _tilemode))
                {
                    // The object array lists the adapter, sprite and nine-slice block the undo
                    // system is given for this action; the mutation runs inside the lambda so that
                    // undo and redo replay it.
                    UndoManager.DoUndoableAction("nineslice tilemode modified", new object[] { this, sprite, ns }, () =>
                    {
                        ns.tileMode[ix] = _tilemode;
                        ns.tileMode = ns.tileMode; // <== force change event even if the same.

                    }, null);
                }
            }
        }

        /// <summary>
        /// Shared setter behind the four guide properties. CallerMemberName fills _property with
        /// the calling property's name (for example "ninesliceLeft"), which is the name raised by
        /// Throw_Change. Each guide is clamped to the sprite's size, and if it then overlaps the
        /// opposite guide, that guide is pulled back through its own property.
        /// </summary>
        private void SetNinesliceGuideValue(GMNineSliceData.eSlice _slice, int value, [System.Runtime.CompilerServices.CallerMemberName] string _property = null)
        {
            GMSprite sprite = Resource as GMSprite;
            GMNineSliceData ns = sprite?.nineSlice;
            if (ns == null)
                return;

            bool bChanged = false;

            int width = sprite.width;
            int height = sprite.height;

            switch (_slice)
            {
                case GMNineSliceData.eSlice.Left:
                    // Horizontal guides are clamped to [0, width] and vertical ones to [0,
                    // height], so a negative value becomes 0 and an oversized one becomes the full
                    // size.
                    value = MathHelper.Clamp(value, 0, width);
                    if (value != ns.left)
                    {
                        ns.left = value;
                        Throw_Change(_property);

                        // Left and right guides are distances measured in from their own edges, so
                        // they overlap when left + right > width. For example, width 32, new left
                        // 20 and right 16 give an overlap of 4, so right drops to 12. That nested
                        // call then finds 12 + 20 − 32 = 0 and stops.
                        int right = value - width + ns.right;
                        if (right > 0)
                            ninesliceRight -= right;

                        bChanged = true;
                    }
                    break;

                case GMNineSliceData.eSlice.Top:
                    value = MathHelper.Clamp(value, 0, height);
                    if (value != ns.top)
                    {
                        ns.top = value;
                        Throw_Change(_property);

                        int bottom = value - height + ns.bottom;
                        if (bottom > 0)
                            ninesliceBottom -= bottom;

                        bChanged = true;
                    }
                    break;

                case GMNineSliceData.eSlice.Right:
                    value = MathHelper.Clamp(value, 0, width);
                    if (value != ns.right)
                    {
                        ns.right = value;
                        Throw_Change(_property);

                        int left = value - width + ns.left;
                        if (left > 0)
                            ninesliceLeft -= left;

                        bChanged = true;
                    }
                    break;

                case GMNineSliceData.eSlice.Bottom:
                    value = MathHelper.Clamp(value, 0, height);
                    if (value != ns.bottom)
                    {
                        ns.bottom = value;
                        Throw_Change(_property);

                        int top = value - height + ns.top;
                        if (top > 0)
                            ninesliceTop -= top;

                        bChanged = true;
                    }
                    break;
                default:
                    break;
            }

            // The resource-level change fires once per call, after any adjustment of the opposite
            // guide, and only when this guide really changed.
            if (bChanged)
                sprite.nineSlice = sprite.nineSlice; // Triggers resource change event.
        }

        /// <summary>
        /// Reports false when the sprite has no nine-slice block; in that case the setter does
        /// nothing, because it never creates one.
        /// </summary>
        public bool ninesliceEnabled
        {
            get => (Resource as GMSprite).nineSlice?.enabled ?? false;
            set
            {
                GMNineSliceData ns = (Resource as GMSprite).nineSlice;
                if ((ns != null) && (ns.enabled != value))
                {
                    ns.enabled = value;
                    Throw_Change("ninesliceEnabled");
                }
            }
        }
        /// <summary>
        /// Each guide getter reports 0 without a nine-slice block. Each setter goes through
        /// SetNinesliceGuideValue, which clamps the value and may move the opposite guide.
        /// </summary>
        public int ninesliceTop
        {
            get => (Resource as GMSprite).nineSlice?.top ?? 0;
            set => SetNinesliceGuideValue(GMNineSliceData.eSlice.Top, value);
        }
        public int ninesliceLeft
        {
            get => (Resource as GMSprite).nineSlice?.left ?? 0;
            set => SetNinesliceGuideValue(GMNineSliceData.eSlice.Left, value);
        }
        public int ninesliceRight
        {
            get => (Resource as GMSprite).nineSlice?.right ?? 0;
            set => SetNinesliceGuideValue(GMNineSliceData.eSlice.Right, value);
        }
        public int ninesliceBottom
        {
            get => (Resource as GMSprite).nineSlice?.bottom ?? 0;
            set => SetNinesliceGuideValue(GMNineSliceData.eSlice.Bottom, value);
        }

        /// <summary>
        /// Reads the preference colour for one edge and returns 0 when the slice isn't one of the
        /// four edges or the preference is unset.
        /// </summary>
        private uint GetDefaultGuideColour(GMNineSliceData.eSlice _slice)
        {
            uint colour = 0;
            string pref = null;
            switch (_slice)
            {
                case GMNineSliceData.eSlice.Left:
                    pref = "cloud.Sprite Editor.Nineslice.LeftGuideColour";
                    break;
                case GMNineSliceData.eSlice.Right:
                    pref = "cloud.Sprite Editor.Nineslice.RightGuideColour";
                    break;
                case GMNineSliceData.eSlice.Top:
                    pref = "cloud.Sprite Editor.Nineslice.TopGuideColour";
                    break;
                case GMNineSliceData.eSlice.Bottom:
                    pref = "cloud.Sprite Editor.Nineslice.BottomGuideColour";
                    break;
            }
            if(pref != null)
            {
                Colour guideColour = PreferencesManager.Get<Colour>(pref);
                if (guideColour != null)
                    colour = guideColour.Value;
            }
            return colour;
        }

        /// <summary>
        /// With no nine-slice block, the colour shown is the preference default rather than 0, so
        /// the editor can display sensible guide colours before nine-slicing is set up.
        /// </summary>
        private uint GetNinesliceGuideColour(GMNineSliceData.eSlice _slice)
        {
            GMNineSliceData ns = (Resource as GMSprite).nineSlice;
            if (ns != null)
                return ns.guideColour[(int)_slice];
            else
                return GetDefaultGuideColour(_slice);
        }

        /// <summary>
        /// Returns true only when a stored colour really changed, which lets the property setters
        /// raise their own name just for real edits. Without a nine-slice block nothing is stored
        /// and false is returned.
        /// </summary>
        private bool SetNinesliceGuideColour(GMNineSliceData.eSlice _slice, uint value)
        {
            GMNineSliceData ns = (Resource as GMSprite).nineSlice;
            if (ns != null)
            {
                if (value != ns.guideColour[(int)_slice])
                {
                    ns.guideColour[(int)_slice] = value;
                    ns.guideColour = ns.guideColour; // <== force change event even if the same.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each guide colour property reads through GetNinesliceGuideColour and, on a real change,
        /// raises its own name.
        /// </summary>
        public uint ninesliceColourLeft
        {
            get => GetNinesliceGuideColour(GMNineSliceData.eSlice.Left);
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Left, value))
                {
                    Throw_Change("ninesliceColourLeft");
                }
            }
        }
        public uint ninesliceColourTop
        {
            get => GetNinesliceGuideColour(GMNineSliceData.eSlice.Top);
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Top, value))
                {
                    Throw_Change("ninesliceColourTop");
                }
            }
        }
        public uint ninesliceColourRight
        {
            get => GetNinesliceGuideColour(GMNineSliceData.eSlice.Right);
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Right, value))
                {
                    Throw_Change("ninesliceColourRight");
                }
            }
        }
        public uint ninesliceColourBottom
        {
            get => GetNinesliceGuideColour(GMNineSliceData.eSlice.Bottom);
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Bottom, value))
                {
                    Throw_Change("ninesliceColourBottom");
                }
            }
        }
        public uint ninesliceHighlightColour
        {
            get => (Resource as GMSprite).nineSlice?.highlightColour ?? 0;
            set
            {
                GMNineSliceData ns = (Resource as GMSprite).nineSlice;
                if ((ns != null) && (ns.highlightColour != value))
                {
                    ns.highlightColour = value;
                    Throw_Change("ninesliceHighlightColour");
                }
            }
        }
        /// <summary>
        /// Without a nine-slice block, the style reports Inverted, and setting it has no effect.
        /// </summary>
        public GMNineSliceData.eHighlightStyle ninesliceHighlightStyle
        {
            get => (Resource as GMSprite).nineSlice?.highlightStyle
                ?? GMNineSliceData.eHighlightStyle.Inverted;
            set
            {
                GMNineSliceData ns = (Resource as GMSprite).nineSlice;
                if ((ns != null) && (ns.highlightStyle != value))
                {
                    ns.highlightStyle = value;
                    Throw_Change("ninesliceHighlightStyle");
                }
            }
        }

        /// <summary>
        /// Replaces the sprite's sequence with a new looping one, one unit long, named after the
        /// sprite, with a single root track named "frames". getFramesTrack and the head and frame
        /// lookups find that track by this name.
        /// </summary>
        public void CreateSequence()
        {
            GMSprite sprite = Resource as GMSprite;

            sprite.sequence = new GMSequence();
            sprite.sequence.SetName(sprite.name);
            sprite.sequence.parent = Resource;
            sprite.sequence.project = sprite.project;
            sprite.sequence.length = 1.0f;
            sprite.sequence.playback = eSequencePlayback.Loop;
            sprite.sequence.spriteId = sprite;

            GMSpriteFramesTrack _frames_track = new GMSpriteFramesTrack();


            // The track's parent is the new sequence, while the sequence's parent is the sprite,
            // which ties the track into that resource tree.
            _frames_track.parent = (ResourceBase)sprite.sequence;
            _frames_track.name = "frames";
            sprite.sequence.tracks = new ResourceList<GMBaseTrack>() { _frames_track };

            ResourceSettings settings = PreferencesManager.Get<ResourceSettings>();
            // Speed settings go through this adapter's properties, which write only when a
            // sequence exists, so they must come after the sequence is assigned above.
            sequencePlaybackSpeedType = settings.Sprite_DefaultSpriteAnimMode;
            sequenceSpeed = settings.Sprite_DefaultSpriteAnimSpeed;

            sprite.origin = settings.DefaultSpriteOrigin;
        }

        /// <summary>
        /// Brings the "frames" track's keyframes into line with sprite.frames. It drops keyframes
        /// whose frame is gone, appends keyframes for new frames and swaps misplaced ones so that
        /// keyframe order follows frame order. The store is cloned only on the first needed edit,
        /// so an unchanged track is never rewritten.
        /// </summary>
        public void SyncSequenceToFrames()
        {
            GMSprite sprite = Resource as GMSprite;
            if (sprite.sequence == null)
                return;

            if (m_syncing)
                return;

            m_syncing = true;

            ResourceList<GMSpriteFrame> frames = sprite.frames;

            GMSpriteFramesTrack _frames_track = getFramesTrack();
            KeyframeStore<SpriteFrameKeyframe> store = _frames_track.keyframes;
            bool cloned = false;

            // Copy-on-first-write: the first edit replaces store with CloneForUndoable's result,
            // and every later edit in this call goes to that same store.
            Action cloneStoreForUndoable = () =>
            {
                store = (KeyframeStore<SpriteFrameKeyframe>)_frames_track.keyframes.CloneForUndoable(_frames_track);
                cloned = true;
            };

            // With no frames the track gets an empty store. The sequence length is zeroed only
            // when it follows the frame count and the user hasn't set it.
            if (frames == null || frames.Count == 0)
            {
                store = new KeyframeStore<SpriteFrameKeyframe>();
                _frames_track.keyframes = store;
                if (sprite.frameCountIsLength && !sprite.userSetLength)
                {
                    sprite.sequence.length = 0.0f;
                }

                m_syncing = false;
                return;
            }

            // The foreach walks the list that store held when the loop began; removals go through
            // store, which is the clone after the first removal, and the lookup is by id so it
            // finds the matching entry in whichever store is current.
            if (store.Keyframes != null)
            {
                foreach (var kf in store.Keyframes)
                {
                    // A keyframe is stale when none of the current frames is the frame its first
                    // value refers to.
                    if (frames.All(f => f != kf.GetValue(0).Id))
                    {
                        // remove the keyframe.
                        if (!cloned)
                            cloneStoreForUndoable();

                        Keyframe<SpriteFrameKeyframe> toRemove = store.Keyframes.Find(_kf => (_kf.id == kf.id));
                        store.Remove(toRemove.Key, true);
                    }
                }
            }

            int _iframe = 0;
            // _iframe is the position the current frame should occupy in the keyframe list.
            foreach (var _frameId in frames)
            {
                // Existing keyframes are looked up through the track adapter, which searches the
                // track as installed and not the pending clone; the index into store is then found
                // by keyframe id.
                Keyframe<SpriteFrameKeyframe> kf = _frames_track.adapter<GMSpriteFramesTrackAdapter>().findFrameById(_frameId);
                if (kf == null)
                {
                    // Add a keyframe at the end.
                    if (!cloned)
                        cloneStoreForUndoable();

                    float _keytime = 0;
                    // A new keyframe starts where the keyframe at the previous position ends. For
                    // example, if that keyframe has key 2 and length 1, the new one goes at 3; for
                    // the first frame, or when no such entry exists, it goes at 0.
                    if (_iframe - 1 != -1 && (_iframe - 1 < store.Keyframes.Count))
                    {
                        Keyframe<SpriteFrameKeyframe> previous_kf = store.Keyframes[_iframe - 1];
                        _keytime = previous_kf.Key + previous_kf.Length;
                    }

                    store.Add(_keytime, 0, new SpriteFrameKeyframe(_frameId));
                }
                else
                {
                    // index is where this frame's keyframe currently sits in store, or −1 when it
                    // isn't there.
                    int index = store.Keyframes.FindIndex(_kf => (_kf.id == kf.id));

                    // look for a keyframe with this frame at the _index'th position.
                    if (index != -1 && index != _iframe)
                    {
                        if (!cloned)
                            cloneStoreForUndoable();

                        // When store has no entry at position _iframe there is nothing to swap
                        // with, so this frame is passed over.
                        if (store.Keyframes.Count <= _iframe)
                            continue;

                        // do a 'swap' keyframes
                        float prevkey = store.Keyframes[index].Key;
                        // Both the keys and the list slots are exchanged. For example, with frames
                        // [B, A] and keyframes [A@0, B@1], at _iframe 0 B gets key 0 and A gets
                        // key 1, and the list becomes [B@0, A@1].
                        store.Keyframes[index].Key = store.Keyframes[_iframe].Key;
                        store.Keyframes[_iframe].Key = prevkey;
                        Keyframe<SpriteFrameKeyframe> kh = store.Keyframes[index];
                        store.Keyframes[index] = store.Keyframes[_iframe];
                        store.Keyframes[_iframe] = kh;

                    }
                }
                ++_iframe;
            }

            // The track is written, and the length updated, only when something was edited;
            // otherwise the original store stays in place untouched.
            if (cloned)
            {
                _frames_track.keyframes = store;

                UpdateSequenceLengthByFrames(store);
            }

            m_syncing = false;
        }

        /// <summary>
        /// When the length follows the frame count and the user hasn't set it, the length becomes
        /// the end of the last keyframe. For example, a last keyframe at key 3 with length 1 gives
        /// a length of 4. An empty store leaves the length as it is.
        /// </summary>
        public void UpdateSequenceLengthByFrames(KeyframeStore<SpriteFrameKeyframe> store)
        {
            GMSprite sprite = Resource as GMSprite;
            if (sprite.frameCountIsLength && !sprite.userSetLength && store.Keyframes.Count > 0)
            {
                var kf = store.Keyframes[store.Keyframes.Count - 1];

                sprite.sequence.length = kf.Key + kf.Length;
            }
        }

        /// <summary>
        /// Called when the sprite is deleted. It detaches the save-time mask handler that
        /// PauseAutomaticMask registered.
        /// </summary>
        public void DeletedSprite(object _sender)
        {
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
        }

        /// <summary>
        /// Called when the project closes. It removes both handlers that PauseAutomaticMask
        /// registered, including itself.
        /// </summary>
        public void ProjectClosed()
        {
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
            IDE.OnProjectClosed.Remove(ProjectClosed);
        }

        /// <summary>
        /// Rebuilds the flattened leaf-layer cache and gives every frame an image for each layer it
        /// lacks. _createImages is passed on to AddLayerImage.
        /// </summary>
        public void UpdateLayerInfo(bool _checkLoaded = true, bool _createImages = true)
        {
            if (_checkLoaded && !m_loaded)
                return;

            GMSprite sprite = Resource as GMSprite;

            // The cache is replaced before the frames are checked, so the frame-adding methods see
            // the new layer set even when the sprite has no frame list.
            m_flattenedLayers = GetFlatLayerList(false);

            if (m_flattenedLayers != null && m_flattenedLayers.Any())
            {
                // add a layer image for any frame which is missing one for this layer
                if (sprite.frames == null)
                    return;
                // The check is per layer and per frame. For example, 3 layers and 4 frames where
                // one frame lacks layer 2 lead to exactly one AddLayerImage call.
                foreach (GMImageLayer layer in m_flattenedLayers)
                {
                    foreach (GMSpriteFrame gmspriteframe in sprite.frames)
                    {
                        if (gmspriteframe.images != null)
                        {
                            if (gmspriteframe.images.Any(_i => _i.LayerId == layer))
                                continue;
                        }
                        gmspriteframe.adapter<GMSpriteFrameAdapter>().AddLayerImage(layer, _createImages);
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the layer tree depth-first. Each top-level entry appears in order, a folder
        /// (when _includeFolders is set) precedes its contents, and the contents come from the
        /// folder adapter's recursive walk. A sprite with no layers gives an empty list, not null.
        /// </summary>
        public List<GMImageLayer> GetFlatLayerListModel(bool _includeFolders)
        {
            GMSprite sprite = Resource as GMSprite;

            List<GMImageLayer> layerList = new List<GMImageLayer>();

            if (sprite.layers == null || !sprite.layers.Any())
                return layerList;

            foreach (GMImageLayer layer in sprite.layers)
            {
                GMImageFolderLayer folderLayer = layer as GMImageFolderLayer;
                if (folderLayer != null)
                {
                    if (_includeFolders)
                        layerList.Add(folderLayer);

                    List<GMImageLayer> subLayers = folderLayer.adapter<GMImageFolderLayerAdapter>().GetLayersRecursive(_includeFolders);
                    if (subLayers != null)
                        layerList.AddRange(subLayers);
                }
                else
                {
                    layerList.Add(layer);
                }
            }

            return layerList;
        }

        /// <summary>
        /// Recomputes bbox_left/top/right/bottom unless the mode is Manual. The right and bottom
        /// values are inclusive pixel coordinates, which is why full-image bounds end at size − 1.
        /// </summary>
        public void FixBoundingBox()
        {
            GMSprite sprite = Resource as GMSprite;

            if (sprite.frames == null)
                return;

            if (sprite.bboxMode == eBboxMode.Manual)
                return; // Manual bounding box can't be fixed.

            // The full-image case, also used when there are no frames: a 32×16 sprite gets (0, 0)
            // to (31, 15).
            if ((sprite.bboxMode == eBboxMode.FullImage) || (sprite.frames.Count == 0))
            {
                sprite.EventsSuppressed = true;
                sprite.bbox_left = 0;
                sprite.bbox_top = 0;
                sprite.bbox_bottom = sprite.height - 1;
                sprite.bbox_right = sprite.width - 1;
                sprite.EventsSuppressed = false;
                return;
            }

            // Vector sprites take the union of the vertex bounds of every frame whose composite is
            // a GMSpriteVector. The first such frame seeds the box and each later one widens it.
            if (sprite.type == eGMSpriteType.Vector)
            {
                sprite.EventsSuppressed = true;

                float l = 0;
                float t = 0;
                float r = 0;
                float b = 0;
                bool initialise = true;

                foreach (GMSpriteFrame frame in sprite.frames)
                {
                    GMSpriteImage img = frame.compositeImage;
                    if (img is GMSpriteVector)
                    {
                        float curL, curT, curR, curB;
                        (img as GMSpriteVector).adapter<GMSpriteVectorAdapter>().GetVertexBounds(out curL, out curT, out curR, out curB);

                        if (initialise)
                        {
                            l = curL;
                            t = curT;
                            r = curR;
                            b = curB;
                            initialise = false;
                        }
                        else
                        {
                            if (l > curL)
                                l = curL;
                            if (t > curT)
                                t = curT;
                            if (r < curR)
                                r = curR;
                            if (b < curB)
                                b = curB;
                        }
                    }
                }

                // Left and top are truncated to int, and right and bottom are rounded up and then
                // reduced by one to make them inclusive. For example, a right edge of 31.2 gives
                // ceil 32 − 1 = 31, and an exact 32.0 also gives 31.
                sprite.bbox_left = (int)l;
                sprite.bbox_top = (int)t;
                sprite.bbox_bottom = (int)Math.Ceiling((double)b) - 1;
                sprite.bbox_right = (int)Math.Ceiling((double)r) - 1;

                sprite.EventsSuppressed = false;
                return;
            }

            // Calculate bounding box.
            List<GMSpriteImage> imagesToUnload = new List<GMSpriteImage>(sprite.frames.Count);
            // Bitmap path: each frame's composite contributes an opaque-pixel rectangle, which is
            // cached on its image adapter together with the tolerance it was computed at.
            List<irect> rects = new List<irect>(sprite.frames.Count);
            // The sprite's collision tolerance is passed to GetTextureBounds and stored with each
            // cached rectangle, so a later tolerance change forces recomputation.
            uint tolerance = sprite.collisionTolerance;

            foreach (GMSpriteFrame frame in sprite.frames)
            {
                GMSpriteImage img = frame.compositeImage;
                GMSpriteImageAdapter ai = img.adapter<GMSpriteImageAdapter>();

                irect rct = null;
                //Has to be recalculated if the texture if it isn't cached or the collisionTolerance has changed
                if (ai.maskData == null || ai.maskDataTolerance != tolerance)
                {
                    // A frame whose composite has no texture contributes nothing and is skipped.
                    TextureRef tex = ai.GetTexture();

                    if (tex == null)
                        continue;

                    // Textures that weren't loaded are loaded just for this scan and listed so
                    // they can be unloaded at the end, leaving the memory state as it was.
                    if (!tex.IsLoaded)
                    {
                        img.adapter<GMSpriteBitmapAdapter>().Reload();
                        imagesToUnload.Add(img);
                    }
                    // The computed rectangle is cached, so later calls at the same tolerance skip
                    // the pixel scan.
                    rct = ai.maskData = TextureHelper.GetTextureBounds(tolerance, tex);
                    ai.maskDataTolerance = (int)tolerance;
                }
                else
                {
                    rct = ai.maskData;
                }

                if (rct != null)
                    rects.Add(rct);
            }

            sprite.EventsSuppressed = true;
            if (rects.Count > 0)
            {
                // The merged rectangle covers every frame's rectangle. If no frame produced one,
                // the full image is used as in the FullImage case.
                irect rct = irect.MergeRects(rects);
                sprite.bbox_left = rct.left;
                sprite.bbox_top = rct.top;
                sprite.bbox_bottom = rct.bottom;
                sprite.bbox_right = rct.right;
            }
            else
            {
                sprite.bbox_left = 0;
                sprite.bbox_top = 0;
                sprite.bbox_bottom = sprite.height - 1;
                sprite.bbox_right = sprite.width - 1;
            }
            sprite.EventsSuppressed = false;


            // Textures that were loaded only for this scan are released again.
            foreach (GMSpriteImage image in imagesToUnload)
            {
                image.adapter<GMSpriteBitmapAdapter>().Unload();
            }
        }

        /// <summary>
        /// The public entry point. While the mask is paused (bulk frame edits) it does nothing, and
        /// ResumeAutomaticMask or RecompositeFrames calls it once afterwards.
        /// </summary>
        public void AutoFixMask()
        {
            if (m_autoMaskPaused)
                return;
            AutoFixMask_Internal();
        }

        /// <summary>
        /// Set by PauseAutomaticMask and by RecompositeFrames while they work, so the frame changes
        /// they cause don't refit the mask for every frame.
        /// </summary>
        private bool m_autoMaskPaused;

        // Does the work of AutoFixMask().
        public void AutoFixMask_Internal()
        {
            // Also registered as a project-saving handler, so it ignores the pause flag and fits
            // the mask on save; Manual mode is skipped here as well as in FixBoundingBox.
            if ((Resource as GMSprite).bboxMode == eBboxMode.Manual)
                return;
            FixBoundingBox();
        }

        /// <summary>
        /// Rescales the guides along the dimension that changed, keeping each guide's share of the
        /// old size and rounding to the nearest pixel. The guides are written through their
        /// properties, so clamping and overlap correction still apply.
        /// </summary>
        void UpdateNineSlice(string _property, int _prevWidth, int _prevHeight)
        {
            GMSprite sprite = Resource as GMSprite;
            GMNineSliceData ns = sprite.nineSlice;
            if (ns != null)
            {
                // For example, left 8 and right 4 on an old width of 32, resized to 64, become
                // round(0.25·64) = 16 and round(0.125·64) = 8.
                if ((_property == "width") && (sprite.width != _prevWidth))
                {
                    float frLeft = ((float)ns.left / (float)_prevWidth);
                    float frRight = ((float)ns.right / (float)_prevWidth);

                    // Done this way to match YYC/VM
                    ninesliceLeft = (int)Math.Round(frLeft * (float)sprite.width);
                    ninesliceRight = (int)Math.Round(frRight * (float)sprite.width);
                }
                else if ((_property == "height") && (sprite.height != _prevHeight))
                {
                    float frTop = ((float)ns.top / (float)_prevHeight);
                    float frBottom = ((float)ns.bottom / (float)_prevHeight);

                    // Done this way to match YYC/VM
                    ninesliceTop = (int)Math.Round(frTop * (float)sprite.height);
                    ninesliceBottom = (int)Math.Round(frBottom * (float)sprite.height);
                }
            }

        }

        /// <summary>
        /// Central reaction to the sprite's change events and to those of its frames track. Each
        /// property name triggers the follow-up work that keeps derived state consistent. Nothing
        /// runs while the project is loading; PostDeserialise and Finalise set the baseline state
        /// afterwards.
        /// </summary>
        public void SpriteChanged(object _sender, string _property)
        {
            GMSprite sprite = Resource as GMSprite;
            if (ProjectInfo.IsLoading)
                return;

            // A change to the frames track's keyframes only affects the sequence length; other
            // track changes are ignored.
            if (_sender is GMSpriteFramesTrack)
            {
                if (_property == "keyframes")
                {
                    var framesTrack = (GMSpriteFramesTrack)_sender;
                    UpdateSequenceLengthByFrames(framesTrack.keyframes);
                }
            }
            else
            {
                switch (_property)
                {
                    // Alpha and edge-filter settings affect the composited pixels, so every frame
                    // is recomposited, which also refits the mask.
                    case "preMultiplyAlpha":
                    case "edgeFiltering":
                        RecompositeFrames();
                        break;
                    // The precision value feeds both the SWF preview rendering and the vector
                    // texture build, so each type regenerates from its source.
                    case "swfPrecision":
                        if (sprite.type == eGMSpriteType.SWF)
                        {
                            GeneratePreview(true);
                        }
                        else if (sprite.type == eGMSpriteType.Vector)
                        {
                            Regenerate();
                        }
                        break;
                    case "width":
                    case "height":
                    case "origin":
                        // The guides are rescaled from the previous size before the baseline is
                        // updated, because UpdateNineSlice needs the old width and height.
                        if (_property == "width" || _property == "height")
                        {
                            UpdateNineSlice(_property, m_width, m_height);
                            m_width = sprite.width;
                            m_height = sprite.height;
                        }
                        // A preset origin (anything but Custom) is reapplied against the new size.
                        // The lock is cleared around the call because SetSpriteOrigin does nothing
                        // while it is set, and it is then restored to its earlier value.
                        if (sprite.origin != eOrigin.Custom)
                        {
                            bool lockChanged = lockOrigin;
                            lockOrigin = false;
                            SetSpriteOrigin(sprite.origin);
                            lockOrigin = lockChanged;
                        }
                        // A size change can move the mask bounds, while moving the origin cannot.
                        if (_property != "origin")
                            AutoFixMask();
                        break;
                    case "xorigin":
                    case "yorigin":
                        UpdateSpriteOrigin();
                        break;
                    // The mask is refit first, and then the keyframe track is brought into line
                    // with the new frame list.
                    case "frames":
                        AutoFixMask();
                        SyncSequenceToFrames();
                        break;
                    case "collisionKind":
                    case "layers":
                    case "bboxMode":
                    case "collisionTolerance":
                    case "type":
                        // A layer change refreshes the flattened layer cache and fills in missing
                        // layer images before the mask is refit.
                        if (_property == "layers")
                            UpdateLayerInfo();
                        AutoFixMask();
                        break;
                    // Moves the change subscription from the previously watched sequence to the
                    // new one, so events from a replaced sequence stop arriving.
                    case "sequence":
                        GMSequence oldSeq = m_sequenceId;
                        if (oldSeq != null)
                        {
                            oldSeq.StopWatchingForChange(OnSequenceChanged);
                        }

                        m_sequenceId = sprite.sequence;
                        if (sprite.sequence != null)
                        {
                            sprite.sequence.StartWatchingForChange(OnSequenceChanged);
                        }
                        break;
                    // The sequence carries the sprite's name, so renaming the sprite renames it
                    // too.
                    case "name":
                        if (sprite.sequence != null)
                        {
                            sprite.sequence.SetName(sprite.name);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Re-raises sequence changes as adapter property changes. length is renamed to
        /// sequenceLength, the origin fields and lockOrigin keep their names, and anything else is
        /// prefixed with "sequence.".
        /// </summary>
        private void OnSequenceChanged(object _sender, string _property)
        {
            // Events whose sender is a GMSprite are not forwarded from here.
            if (_sender is GMSprite)
                return;
            if (_property == "xorigin")
                Throw_Change("xorigin");
            else if (_property == "yorigin")
                Throw_Change("yorigin");
            else if (_property == "lockOrigin")
                Throw_Change("lockOrigin");
            else if (_property == "length")
                Throw_Change("sequenceLength");
            else
                Throw_Change("sequence." + _property);
        }

        /// <summary>
        /// Returns the sequence's root "frames" track, or null when the sprite has no sequence or
        /// its sequence has no adapter.
        /// </summary>
        public GMSpriteFramesTrack getFramesTrack()
        {
            GMSpriteFramesTrack _frames_track = (GMSpriteFramesTrack)((Resource as GMSprite).sequence)?.adapter<GMSequenceAdapter>()?.getRootTrackByName("frames");
            return _frames_track;
        }

        /// <summary>
        /// A .svg file with _importAsVector is imported as a vector sprite through ImportImageFiles
        /// (the strip's cells are not cut from a vector); any other file is loaded and cut into frames.
        /// </summary>
        public bool ImportImageStrip(string _filename, StripImportParams _params, bool _importAsVector)
        {
            if (_importAsVector && RalvoVel.GetExtension(_filename).ToLower() == ".svg")
                return ImportImageFiles(new List<string> { _filename }, null, true);
            // Returns false when the file couldn't be loaded as an image; otherwise the result of
            // the strip import.
            TelvoTia image = TelvoTia.FromFilename(_filename);
            return image != null && ImportImageStrip(image, _params);
        }

        /// <summary>
        /// Adds .svg files to a vector sprite, warning when files were given but none is an svg. A
        /// sprite with no frames yet takes them as its vector frames; frames already there stay.
        /// </summary>
        public void AddVectorImages(IReadOnlyList<string> _images)
        {
            GMSprite sprite = Resource as GMSprite;
            if (sprite.type != eGMSpriteType.Vector)
                return;
            // The extension is compared in lower case, so ".SVG" passes as well.
            var filteredImages = _images.Where(_fname => RalvoVel.GetExtension(_fname).ToLower() == ".svg").ToList();
            if (filteredImages.Count == 0)
            {
                if (_images.Any())
                    MessageDialog.ShowWarning("SpriteEditor_ImportImagesTitle", "SVGSpriteFileTypeImportWarning");
                return;
            }
            if (sprite.frames == null || sprite.frames.Count == 0)
                ImportImageFiles(filteredImages, null, true);
            else
                Log.WriteLine(eLog.Default, "AddVectorImages: vector frames are only taken by a sprite with no frames");
        }

        /// <summary>
        /// Replaces the sprite's content with the cells cut from one strip image: the old image
        /// files go, a single default layer is created, the size is taken from the cells and they
        /// become the frames. An empty cut returns false before anything is changed.
        /// </summary>
        public bool ImportImageStrip(TelvoTia _image, StripImportParams _params)
        {
            IReadOnlyList<TelvoTia> images = TelvoTia.GetStripFrames(_image, _params);

            if (images.Count == 0)
                return false;

            GMSprite self = (GMSprite)Resource;
            GMProject project = self.project;
            // The project watcher ignores this sprite while its files are rewritten and is
            // released again after the bounding box is fitted.
            project.Watcher.IgnoreResource(self);

            CleanUpImageFiles();

            // Layers are rebuilt before frames so that AddImages has a first flattened layer to
            // write pixels into.
            self.layers = null;
            AddLayer();


            self.frames = new ResourceList<GMSpriteFrame>();
            // Width and height are set before AddImages because it resizes each image to the
            // sprite's size and allocates blank buffers of width × height.
            TelvoTia.GetDimensions(images, out int width, out int height);
            self.width = width;
            self.height = height;


            AddImages(images);
            FixBoundingBox();


            project.Watcher.UnignoreResource(self);

            FileIO.RequestProjectSave();
            return true;
        }

        /// <summary>
        /// Deletes the composite image files, the per-layer images folder, and the first frame's
        /// renderer and renderer-data files. Paths are resolved against the folder that holds the
        /// project file.
        /// </summary>
        private void CleanUpImageFiles()
        {
            GMSprite sprite = Resource as GMSprite;
            GMProject project = sprite.project;

            IEnumerable<string> paths = sprite.GetCompositePaths();
            foreach (string path in paths)
            {
                FileIO.DeleteFile(FileIO.PathCombine(FileIO.FolderName(project.pathToYYP), path));
            }

            FileIO.DeleteFolder(FileIO.PathCombine(FileIO.FolderName(project.pathToYYP), sprite.GetDirectory(), @"layers"));

            if (sprite.frames != null && sprite.frames.Any())
            {
                GMSpriteFrameAdapter f0_adapter = sprite.frames[0].adapter<GMSpriteFrameAdapter>();

                // The renderer files are looked up through frame 0's adapter, and only index 0 of
                // each returned path list is deleted.
                var svgImgPath = f0_adapter.GetAssociatedFilePath(eSpriteAssociatedFile.Renderer)[0];
                FileIO.DeleteFile(svgImgPath);

                var export = f0_adapter.GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];
                FileIO.DeleteFile(export);
            }
        }

        /// <summary>
        /// Replaces the sprite's content with imported files; the sprite type is chosen from the
        /// first file name. _yyImages can supply already-decoded images keyed by expanded file
        /// name. Returns false when nothing could be imported, and the follow-up work runs when the
        /// source-control action completes.
        /// </summary>
        public bool ImportImageFiles(IReadOnlyList<string> _filenames,
            Dictionary<string, TelvoTia> _yyImages = null,
            bool _importAsVectors = false)
        {
            if (!_filenames.Any())
                return false;

            GMSprite self = Resource as GMSprite;
            GMProject project = self.project;

            // File writes for SWF, Spine and vector imports go through this action, and the
            // follow-up work is attached to its completion.
            SourceControlAction action = new SourceControlAction("Sprite editor import files");

            // Store existing type.
            eGMSpriteType currentType = self.type;
            // Only the first file decides the type. For example, a list starting with "hero.json"
            // is treated as Spine whatever follows.
            string firstFilename = _filenames[0].ToLower();

            // .svg becomes a vector sprite only when vector import was asked for and the "svg"
            // feature is enabled. Otherwise it falls through to the bitmap extension check.
            if (_importAsVectors && firstFilename.EndsWith(".svg") && IDE.IsFeatureEnabled("svg"))
            {
                self.type = eGMSpriteType.Vector;
            }
            else if (TelvoTia.HasSupportedExtension(firstFilename))
            {
                self.type = eGMSpriteType.Bitmap;
            }
            else if (firstFilename.EndsWith(".swf"))
            {
                self.type = eGMSpriteType.SWF;
            }
            else if (firstFilename.EndsWith(".json"))
            {
                self.type = eGMSpriteType.Spine;
            }
            else
            {
                // An unrecognised first file returns before anything about the sprite has been
                // changed.
                return (false);
            }

            project.Watcher.IgnoreResource(self);

            CleanUpImageFiles();

            // As in the strip import, every type starts from a single fresh layer.
            self.layers = null;
            AddLayer();

            switch (self.type)
            {
                case eGMSpriteType.Bitmap:
                    {
                        int tw = 0, th = 0;
                        string fn = "";
                        List<TelvoTia> imagesToAdd = new List<TelvoTia>();

                        bool isValid = true;
                        // Each name is macro-expanded first, and that expanded name is used both
                        // as the key into _yyImages and as the path to load.
                        foreach (string filename in _filenames.Select(MacroExpansion.Expand))
                        {
                            TelvoTia image = null;
                            if (_yyImages != null)
                            {
                                _yyImages.TryGetValue(filename, out image);
                            }
                            if (image == null)
                            {
                                image = TelvoTia.FromFilename(filename);
                            }

                            if (image != null)
                            {
                                int stripSize;
                                // The strip frame count is derived from the file name and the
                                // image width. When the width doesn't divide, the user is told and
                                // the file is imported as a single frame.
                                FrameCountResult frameCountResult = TelvoTiaUtils.GetStripFrameCount(filename, image.Width, out stripSize);
                                int frameCount = stripSize;
                                if (frameCountResult == FrameCountResult.InvalidImageSize)
                                {
                                    ConfirmDialog.ShowDialog("ErrorDialog",
                                            (ConfirmDialog.eResult _dialogResult) => { },
                                            "CannotImportStripImageError_Message",
                                            "CannotImportStripImageError_Title",
                                            null, true, -1,
                                            new[] { image.Width.ToString(), image.Height.ToString(), stripSize.ToString() },
                                            false, null);
                                    frameCount = 1;
                                }
                                // tw, th and isValid accumulate over all files: oversized cells
                                // are dropped, and the size of the last oversized cell is kept for
                                // the error shown after layout.
                                IReadOnlyList<TelvoTia> addedImages = CreateStripImage(image, frameCount, ref tw, ref th, ref isValid);
                                imagesToAdd.AddRange(addedImages);

                                if (!isValid)
                                {
                                    fn = filename;
                                }
                            }
                            else
                            {
                                // Any unreadable file aborts the whole import, and the watcher is
                                // released before returning.
                                MessageDialog.ShowWarning("TelvoTia_UnknownFileFormat", "TelvoTia_UnknownFileFormat_Detail", new[] { filename });
                                project.Watcher.UnignoreResource(self);
                                return false;
                            }
                        }

                        if (!isValid)
                        {
                            WindowManager.OnPostLayout.DoOnce(() => TextureHelper.ShowMaxTextureSizeExceededError(tw, th, fn));
                        }

                        // When every cell was dropped as too large, the import fails and the
                        // frames and size stay unchanged.
                        if (!imagesToAdd.Any())
                        {
                            project.Watcher.UnignoreResource(self);
                            return (false);
                        }

                        self.frames = new ResourceList<GMSpriteFrame>();
                        // The sprite's size is taken from all collected cells before AddImages,
                        // which resizes any cell that differs from it.
                        TelvoTia.GetDimensions(imagesToAdd, out int width, out int height);
                        self.width = width;
                        self.height = height;

                        AddImages(imagesToAdd);
                        break;
                    }
                case eGMSpriteType.SWF:
                    {
                        // An SWF sprite has one frame. The source file is copied byte for byte to
                        // that frame's SWF path, and the preview is rendered later from it.
                        self.frames = new ResourceList<GMSpriteFrame>();
                        string dst_filename = AddFrame().adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0];
                        if (FileSystem.FileExists((_filenames.First())).wait() == FileError.OK)
                        {
                            byte[] buffer = File.ReadAllBytes(_filenames.First());
                            action.SaveBinaryFile(dst_filename, buffer);
                        }
                        break;
                    }
                case eGMSpriteType.Spine:
                    {
                        // Re-importing over an existing Spine sprite first deletes the old json,
                        // atlas and texture pages, which may have other names than the new ones.
                        if (currentType == eGMSpriteType.Spine)
                        {
                            if (self.frames != null && self.frames.Any())
                            {
                                GMSpriteFrameAdapter f0_adapter = self.frames[0].adapter<GMSpriteFrameAdapter>();

                                action.DeleteFile(f0_adapter.GetAssociatedFilePath(eSpriteAssociatedFile.Json)[0]);
                                action.DeleteFile(f0_adapter.GetAssociatedFilePath(eSpriteAssociatedFile.SpineAtlas)[0]);
                                foreach (string imag in f0_adapter.GetAssociatedFilePath(eSpriteAssociatedFile.Atlas))
                                    action.DeleteFile(imag);
                            }
                        }

                        self.frames = new ResourceList<GMSpriteFrame>();

                        // Filled below with the texture page names copied from the atlas.
                        spineAtlasTextures = new List<string>();

                        ResourceBase f0 = AddFrame();
                        string dst_json_filename = f0.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Json)[0];
                        string dst_atlas_filename = f0.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.SpineAtlas)[0];


                        if (FileSystem.FileExists((_filenames.First())).wait() == FileError.OK)
                        {
                            string buffer = string.Empty;
                            FileSystem.ReadText(_filenames.First(),
                                (_data, _userData) => buffer = (string)_data,
                                (_error, _message, _userData) => { }).wait();

                            action.SaveTextFile(dst_json_filename, buffer);

                            // The atlas is expected next to the json with the same base name. For
                            // example, "anim/hero.json" looks for "anim/hero.atlas".
                            string atlasFilePath =
                            RalvoVel.Combine(RalvoVel.GetDirectoryName(_filenames.First()),
                                RalvoVel.GetFileNameWithoutExtension(_filenames.First())) + ".atlas";

                            string atlas_text = string.Empty;
                            FileSystem.ReadText(atlasFilePath,
                                (_data, _userData) => atlas_text = (string)_data,
                                (_error, _message, _userData) => { }).wait();

                            // A missing or empty atlas fails the import after reporting to both
                            // the console and a dialog.
                            if (string.IsNullOrEmpty(atlas_text))
                            {
                                StudioConsole.WriteLine(string.Format(Language.GetString("SPINE_ATLAS_NOT_FOUND", atlasFilePath)));
                                MessageDialog.ShowWarning("Dialog_Error", "SPINE_ATLAS_NOT_FOUND", new string[1] { atlasFilePath });
                                project.Watcher.UnignoreResource(self);
                                return false;
                            }

                            // Line endings are normalised to LF, both for the saved copy and so
                            // that blank lines split cleanly.
                            atlas_text = atlas_text.Replace("\r\n", "\n");

                            string[] atlasTextLines = atlas_text.Split('\n');

                            action.SaveTextFile(dst_atlas_filename, string.Join("\n", atlasTextLines));

                            // In the atlas text, the first non-empty line of the file and the
                            // first non-empty line after each blank line name a texture page. For
                            // example, "a.png\nsize: 64,64\n\nb.png" yields pages a.png and b.png.
                            bool next = true;
                            foreach (string part in atlasTextLines)
                            {
                                if (part != string.Empty)
                                {
                                    if (next)
                                    {
                                        // first entry after opening atlas file should be the texture file
                                        string srcAtlasFolder = RalvoVel.GetDirectoryName(_filenames.First());
                                        string dstAtlasFolder = RalvoVel.GetDirectoryName(dst_json_filename);
                                        string imageFilePath = RalvoVel.Combine(srcAtlasFolder, part);
                                        string dstImageFilePath = RalvoVel.Combine(dstAtlasFolder, part);
                                        // A page is copied only when both its source and
                                        // destination resolve inside their atlas folders and the
                                        // source exists. A name such as "../x.png" that leaves the
                                        // folder fails the import.
                                        if (IsPathInsideFolder(srcAtlasFolder, imageFilePath) &&
                                            IsPathInsideFolder(dstAtlasFolder, dstImageFilePath) &&
                                            FileSystem.FileExists(imageFilePath).wait() ==
                                            FileError.OK)
                                        {
                                            byte[] imagebuffer = null;
                                            FileSystem.ReadBinary(imageFilePath,
                                                (_data, _userData) => imagebuffer = (byte[])_data,
                                                null).wait();

                                            action.SaveBinaryFile(dstImageFilePath,
                                                imagebuffer);

                                            spineAtlasTextures.Add(part);
                                        }
                                        else
                                        {
                                            StudioConsole.WriteLine(string.Format(Language.GetString("SPINE_TEXTURE_NOT_FOUND", imageFilePath)));
                                            MessageDialog.ShowWarning("Dialog_Error", "SPINE_TEXTURE_NOT_FOUND", new string[1] { imageFilePath });
                                            project.Watcher.UnignoreResource(self);
                                            return false;
                                        }
                                        next = false;
                                    }
                                }
                                else
                                {
                                    // A blank line marks the start of the next page block.
                                    next = true;
                                }
                            }
                        }
                        else
                        {
                            StudioConsole.WriteLine(string.Format(Language.GetString("SPINE_JSON_NOT_FOUND", _filenames.First())));
                            MessageDialog.ShowWarning("Dialog_Error", "SPINE_JSON_NOT_FOUND", new string[1] { _filenames.First() });
                            project.Watcher.UnignoreResource(self);
                            return false;
                        }
                        break;
                    }
                case eGMSpriteType.Vector:
                    {
                        self.frames = new ResourceList<GMSpriteFrame>();
                        // A vector sprite has one frame. The SVG bytes are copied to its renderer
                        // path and then parsed to size the sprite.
                        GMSpriteFrame f0 = AddFrame();

                        string dst_filename = f0.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Renderer)[0];
                        string dsttexture_filename = f0.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];

                        if (FileSystem.FileExists(_filenames.First()).wait() == FileError.OK)
                        {
                            byte[] buffer = File.ReadAllBytes(_filenames.First());
                            action.SaveBinaryFile(dst_filename, buffer);

                            // Update width / height etc
                            if (f0.compositeImage != null && f0.compositeImage is GMSpriteVector)
                            {
                                // Builds the vector composite from the SVG bytes at the sprite's
                                // precision and writes the renderer data to the texture path; the
                                // sprite is resized only when this succeeds.
                                if (f0.compositeImage.adapter<GMSpriteVectorAdapter>().Create(buffer, self.swfPrecision,
                                    dsttexture_filename, true))
                                {
                                    GMSpriteVector compositeSprite = f0.compositeImage as GMSpriteVector;

                                    // Update the sprite with the size of the SVG shape
                                    if (compositeSprite.shape != null)
                                    {
                                        // The size is the shape's extent truncated to int. For
                                        // example, minX 0.5 and maxX 64.9 give width 64.
                                        self.width = (int)(compositeSprite.shape.maxX - compositeSprite.shape.minX);
                                        self.height = (int)(compositeSprite.shape.maxY - compositeSprite.shape.minY);

                                        // Next, warn if any SVG elements were not supported
                                        if (compositeSprite.shape.adapter<GMShapeAdapter>().HasSVGFile())
                                        {
                                            // Unsupported SVG elements produce a short dialog; the
                                            // verbose message goes only to the console.
                                            if (compositeSprite.shape.adapter<GMShapeAdapter>().m_SVGFile.UnsupportedSVGElementsMessage != null)
                                            {
                                                var messageString = compositeSprite.shape.adapter<GMShapeAdapter>().m_SVGFile.UnsupportedSVGElementsMessage;
                                                MessageDialog.ShowWarning("Dialog_Warning", "SpriteEditor_UnsupportedSVGElements", new string[] { messageString });
                                            }

                                            if (compositeSprite.shape.adapter<GMShapeAdapter>().m_SVGFile.VerboseUnsupportedSVGElementsMessage != null)
                                            {
                                                var messageDisplayString = compositeSprite.shape.adapter<GMShapeAdapter>().m_SVGFile.VerboseUnsupportedSVGElementsMessage;
                                                StudioConsole.WriteLine(string.Format(Language.GetString("SpriteEditor_UnsupportedSVGElementsVerbose", _filenames.First(), messageDisplayString)));
                                            }
                                        }
                                    }
                                }
                            }
                        }


                        break;
                    }
            }

            // Runs when the source-control action completes. Preview-based types wait two
            // post-layout passes before fitting the vector bounds and forcing a preview, while
            // bitmaps fit their mask at once and release the watcher.
            action.OnCompleted.DoEveryTime((_desc, _userdata) =>
            {
                if (self.type == eGMSpriteType.SWF || self.type == eGMSpriteType.Spine ||
                    self.type == eGMSpriteType.Vector)
                {
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            if (self.type == eGMSpriteType.Vector)
                            {
                                FixBoundingBox();
                            }

                            GeneratePreview(true);
                        });
                    });
                }
                else
                {
                    FixBoundingBox();
                    project.Watcher.UnignoreResource(self);
                }
            });

            action.End();
            return (true);
        }

        /// <summary>
        /// Resolves both paths to full form and checks that _path lies under _folder, ignoring
        /// case. An empty folder means the current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string _folder, string _path)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(_folder) ? "." : _folder);
            // The trailing separator stops a sibling with a shared prefix from matching. For
            // example, folder "/a/b" must not accept "/a/bc/x".
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(_path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cuts an image into frameCount cells, or keeps it whole for a count of 1, and returns
        /// only the cells whose size is supported. For an unsupported cell it records the cell's
        /// size in w and h and clears isValid, leaving those refs unchanged otherwise.
        /// </summary>
        private IReadOnlyList<TelvoTia> CreateStripImage(TelvoTia image,
            int frameCount, ref int w, ref int h, ref bool isValid)
        {
            List<TelvoTia> addedImages = new List<TelvoTia>();
            IReadOnlyList<TelvoTia> splitImages;
            if (frameCount == 1)
            {
                splitImages = new List<TelvoTia> { image };
            }
            else
            {
                splitImages = TelvoTiaUtils.SplitStripImage(image, frameCount);
            }

            foreach (TelvoTia splitImage in splitImages)
            {
                if (!TelvoTia.IsImageSizeSupported(splitImage))
                {
                    w = splitImage.Width;
                    h = splitImage.Height;
                    isValid = false;
                }
                else
                {
                    addedImages.Add(splitImage);
                }
            }

            return addedImages;
        }

        /// <summary>
        /// After duplication, bitmap frames are recomposited. For preview-based types, the first
        /// frame's composite texture is loaded if needed and then reloaded, so it picks up the
        /// copied files.
        /// </summary>
        public override void PostDuplicate(ResourceBase _from)
        {
            GMSprite self = Resource as GMSprite;

            if (self.type == eGMSpriteType.Bitmap)
                RecompositeFrames();
            else if (self.type == eGMSpriteType.Spine || self.type == eGMSpriteType.SWF || self.type == eGMSpriteType.Vector)
            {
                GMSpriteBitmap composite = (GMSpriteBitmap)self.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositeImage();
                ImageRef tex = composite.adapter<GMSpriteBitmapAdapter>().ImageRef;
                if (tex == null)
                {
                    composite.adapter<GMSpriteBitmapAdapter>().Reload();
                    tex = composite.adapter<GMSpriteBitmapAdapter>().ImageRef;
                }
                tex.Reload();
            }
        }

        /// <summary>
        /// Turns images into new frames at the end of the sprite, writing pixels into the first
        /// flattened layer and recompositing each frame. Images the platform can't hold are
        /// dropped, and vector sprites are refused.
        /// </summary>
        public void AddImages(IReadOnlyList<TelvoTia> _images)
        {
            GMSprite self = Resource as GMSprite;

            if (self.type == eGMSpriteType.Vector)
            {
                Log.WriteLine(eLog.Default, "Calling AddImages(IEnumerable<TelvoTia>) on a vector sprite");
                return;
            }

            //Filter out images which have a width/height larger than what the platform
            //can support.
            List<TelvoTia> supportedImages = _images.Where(TelvoTia.IsImageSizeSupported).ToList();
            if (supportedImages.Count == 0)
                return;

            // The mask is paused for the whole batch; ResumeAutomaticMask at the end refits it
            // once.
            PauseAutomaticMask();

            if (self.layers == null || !self.layers.Any())
            {
                AddLayer();
            }

            // One frame per animation frame. For example, a 3-frame image followed by a 1-frame
            // image gives 4 frames: indices 0–2 for the first and 3 for the second.
            IList<GMSpriteFrame> frames = AddFrames(supportedImages.Sum(_img => _img.FrameCount), true);
            int _frameNum = 0;
            foreach (TelvoTia image in supportedImages)
            {
                TelvoTia resized_image = image;

                ResourceBase frame = frames[_frameNum++];
                // Frame 0 of each image is resized as a whole image when its size differs from the
                // sprite's.
                if (image.Width != self.width || image.Height != self.height)
                {
                    // if image size does not match, resize it.
                    resized_image = image.GetResizedImage(self.width, self.height);
                }

                // set pixels
                uint[] pixels = resized_image.GetPixelsUint(0);

                ((GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(m_flattenedLayers[0])).adapter<GMSpriteBitmapAdapter>().Update(
                    resized_image.Width, resized_image.Height, pixels);
                // Each frame is recomposited right after its layer pixels are written, so its
                // composite reflects the new layer content.
                frame.adapter<GMSpriteFrameAdapter>().Recomposite();

                // An image that carries a playback speed sets the sprite to frames per second at
                // that rate; with several such images, the last one processed wins.
                if (image.PlaybackSpeed > 0)
                {
                    sequenceSpeed = image.PlaybackSpeed;
                    sequencePlaybackSpeedType = eAnimSpeedType.FramesPerSecond;
                }

                if (image.FrameCount > 1)
                {

                    // Later animation frames are read as raw bytes, resized with the same source
                    // and target sizes, and converted to packed pixels at the sprite's size.
                    for (int i = 1; i < image.FrameCount; i++)
                    {
                        ResourceBase frame2 = frames[_frameNum++];

                        byte[] pixels2 = image.GetPixelsByte(i);
                        if (image.Width != self.width || image.Height != self.height)
                        {
                            // if image size does not match, resize it.
                            pixels2 = TelvoTiaUtils.ResizeImage(self.width, self.height, image.Width, image.Height,
                                pixels2);
                        }

                        uint[] pixels3 = TelvoTiaUtils.ByteToUintArray(self.width, self.height, pixels2);

                        ((GMSpriteBitmap)frame2.adapter<GMSpriteFrameAdapter>().GetLayerImage(m_flattenedLayers[0])).adapter<GMSpriteBitmapAdapter>().Update(self.width, self.height, pixels3);
                        frame2.adapter<GMSpriteFrameAdapter>().Recomposite();
                    }
                }
            }

            ResumeAutomaticMask();
        }

        /// <summary>
        /// Loads the files through TelvoTia.GetImages and imports them as above.
        /// </summary>
        public void AddImages(IReadOnlyList<string> _images)
        {
            AddImages(TelvoTia.GetImages(_images));
        }

        /// <summary>
        /// Import-time variant of AddFrame. The layer images are created non-blank, no blank
        /// composite pixels are written and the layer cache is not refreshed. The frame list is
        /// reassigned at the end to raise one change.
        /// </summary>
        public GMSpriteFrame ImportProcess_AddFrame()
        {
            GMSprite sprite = Resource as GMSprite;

            ResourceList<GMSpriteFrame> frames = sprite.frames ?? new ResourceList<GMSpriteFrame>();
            GMSpriteFrame newFrame = new GMSpriteFrame();
            GMSpriteFrameAdapter frameAdapter = newFrame.adapter<GMSpriteFrameAdapter>();
            newFrame.parent = sprite;


            frameAdapter.CreateCompositeImage(sprite.type);

            frames.Add(newFrame);

            // add a layer image for this frame in all layers.
            if (m_flattenedLayers != null)
            {
                foreach (var layer in m_flattenedLayers)
                {
                    frameAdapter.AddLayerImage(layer, false);
                }
            }

            sprite.frames = frames;

            return (newFrame);
        }

        /// <summary>
        /// Import-time variant of AddLayer: it adds an unnamed layer and gives each existing frame
        /// a non-blank image for it.
        /// </summary>
        public GMImageLayer ImportProcess_AddLayer()
        {
            GMSprite sprite = Resource as GMSprite;

            ResourceList<GMImageLayer> layers = sprite.layers ?? new ResourceList<GMImageLayer>();
            GMImageLayer newLayer = new GMImageLayer();
            newLayer.parent = sprite;

            layers.Add(newLayer);

            // add a layer image for this layer each frame.
            if (sprite.frames != null)
            {
                foreach (var frame in sprite.frames)
                {
                    frame.adapter<GMSpriteFrameAdapter>().AddLayerImage(newLayer, false);
                }
            }

            sprite.layers = layers;

            return (newLayer);
        }

        /// <summary>
        /// Suspends mask refitting and registers a save-time refit, a project-close cleanup and a
        /// deletion cleanup. Each handler is removed before it is added again, so repeated pauses
        /// don't register duplicates.
        /// </summary>
        public void PauseAutomaticMask()
        {
            GMSprite sprite = Resource as GMSprite;
            m_autoMaskPaused = true;
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
            IDE.OnProjectClosed.Remove(ProjectClosed);
            IDE.OnProjectSaving.DoEveryTime(AutoFixMask_Internal);
            IDE.OnProjectClosed.DoEveryTime(ProjectClosed);
            sprite.OnDeleted += DeletedSprite;
        }

        /// <summary>
        /// Undoes PauseAutomaticMask's registrations, clears the flag and refits the mask once.
        /// </summary>
        public void ResumeAutomaticMask()
        {
            GMSprite sprite = Resource as GMSprite;
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
            sprite.OnDeleted -= DeletedSprite;
            IDE.OnProjectClosed.Remove(ProjectClosed);
            m_autoMaskPaused = false;
            AutoFixMask();
        }

        /// <summary>
        /// Recomposites every frame (unless _recomposite is false) and applies the edge filter when
        /// it is enabled. The mask is held paused meanwhile, and refit once at the end only if it
        /// wasn't already paused by the caller.
        /// </summary>
        public void RecompositeFrames(bool _recomposite = true)
        {
            GMSprite sprite = Resource as GMSprite;

            if (sprite.frames == null || sprite.frames.Count == 0)
                return;

            bool wasPaused = m_autoMaskPaused;

            m_autoMaskPaused = true;
            foreach (var frame in sprite.frames)
            {
                if (_recomposite)
                    frame.adapter<GMSpriteFrameAdapter>().Recomposite();
                if (sprite.edgeFiltering)
                {
                    frame.adapter<GMSpriteFrameAdapter>().ApplyEdgeFilter();
                }
            }

            if (!wasPaused)
            {
                m_autoMaskPaused = false;
                AutoFixMask();
            }
        }

        /// <summary>
        /// Reloads images that are already in the image manager from disk, rebuilds vector textures
        /// from the SVG, then recomposites and regenerates previews for non-bitmap types.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            GMSprite sprite = Resource as GMSprite;

            var allFiles = sprite.GetAllFilePaths();
            foreach (var rel_path in allFiles)
            {
                ImageRef imageRef = ImageManager.Find(MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(sprite.project.pathToYYP), rel_path)));
                if (imageRef != null) // we only want to reload images that have already been loaded
                    imageRef.Reload();
            }

            // Generate new bounding box for vectors.
            if (sprite.type == eGMSpriteType.Vector && sprite.frames != null && sprite.frames.Count > 0)
            {
                GMProject project = sprite.project;
                GMSpriteFrame frame = sprite.frames[0];
                string svgFile = frame.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Renderer)[0];
                string texFile = frame.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];
                // The texture file is deleted and rebuilt from the SVG while the watcher ignores
                // the sprite; the sprite is resized from the new shape when the build succeeds.
                project.Watcher.IgnoreResource(sprite);
                FileIO.DeleteFile(texFile);
                if (FileSystem.FileExists(svgFile).wait() == FileError.OK)
                {
                    byte[] buffer = File.ReadAllBytes(svgFile);
                    if (frame.compositeImage != null && frame.compositeImage is GMSpriteVector)
                    {
                        if (frame.compositeImage.adapter<GMSpriteVectorAdapter>().Create(buffer, sprite.swfPrecision, texFile, true))
                        {
                            GMSpriteVector compositeSprite = frame.compositeImage as GMSpriteVector;

                            if (compositeSprite.shape != null)
                            {
                                sprite.width = (int)(compositeSprite.shape.maxX - compositeSprite.shape.minX);
                                sprite.height = (int)(compositeSprite.shape.maxY - compositeSprite.shape.minY);
                            }
                        }
                    }
                }
                project.Watcher.UnignoreResource(sprite);

            }

            RecompositeFrames();

            // Bitmap sprites have no generated preview, so only the other types regenerate one
            // here.
            if (sprite.type != eGMSpriteType.Bitmap)
                GeneratePreview(true);
        }

        /// <summary>
        /// Returns the frame whose keyframe GetThisOrNull reports at _head, or null when there is
        /// none. The sprite must have a sequence.
        /// </summary>
        public GMSpriteFrame GetFrameAtHead(float _head)
        {
            GMSprite sprite = Resource as GMSprite;
            KeyframeStore<SpriteFrameKeyframe> store = ((GMSpriteFramesTrack)((sprite.sequence).adapter<GMSequenceAdapter>().getRootTrackByName("frames"))).keyframes;
            Keyframe<SpriteFrameKeyframe> kf = store.GetThisOrNull(_head);
            if (kf == null)
                return null;
            return sprite.frames.FirstOrDefault(f => f == kf.GetValue(0).Id);
        }

        /// <summary>
        /// Returns the key of the given frame's keyframe, or −1 for an index outside the frame list
        /// or a frame without a keyframe.
        /// </summary>
        public float GetHeadAtFrameIndex(int _frameIndex)
        {
            GMSprite sprite = Resource as GMSprite;
            if (_frameIndex < 0 || _frameIndex >= sprite.frames.Count)
                return -1.0f;
            GMSpriteFrame _frameId = sprite.frames[_frameIndex];
            Keyframe<SpriteFrameKeyframe> kf = ((GMSpriteFramesTrack)((sprite.sequence).adapter<GMSequenceAdapter>().getRootTrackByName("frames"))).keyframes.Keyframes.FirstOrDefault(_kf => _frameId == _kf.GetValue(0).Id);
            if (kf == null)
                return -1.0f;
            return kf.Key;
        }

        /// <summary>
        /// Like GetFrameAtHead but returns the frame's index, or −1 when no keyframe matches or its
        /// frame isn't in the list.
        /// </summary>
        public int GetFrameIndexAtHead(float _head)
        {
            GMSprite sprite = Resource as GMSprite;
            KeyframeStore<SpriteFrameKeyframe> store = ((GMSpriteFramesTrack)((sprite.sequence).adapter<GMSequenceAdapter>().getRootTrackByName("frames"))).keyframes;
            Keyframe<SpriteFrameKeyframe> kf = store.GetThisOrNull(_head);
            if (kf == null)
                return -1;
            return sprite.frames.FindIndex(f => f == kf.GetValue(0).Id);
        }

        public List<GMImageLayer> GetFlatLayerList(bool _includeFolders)
        {
            return GetFlatLayerListModel(_includeFolders);
        }

        public List<GMImageLayer> GetFlatLayerList()
        {
            return GetFlatLayerListModel(false);
        }

        /// <summary>
        /// Image files orphaned by RemoveLayer wait here until Save deletes them. Save drops any
        /// path it writes again from this set, so a reused path isn't deleted.
        /// </summary>
        private HashSet<string> _cachedImageFilePathsToRemove = new HashSet<string>();
        /// <summary>
        /// Removes a layer, or a folder with everything under it, from wherever it sits in the
        /// tree, and strips the matching images from every frame. Nothing changes when the layer
        /// isn't found.
        /// </summary>
        public void RemoveLayer(GMImageLayer _layer)
        {
            GMSprite sprite = Resource as GMSprite;
            if (sprite == null)
                return;

            ResourceBase list = null;
            if (sprite.layers.Contains(_layer))
            {
                list = sprite;
            }
            else
            {
                // Nested folders are searched through the flattened list including folders, and
                // the first folder that directly contains the layer is the one edited.
                foreach (GMImageFolderLayer layerFolder in GetFlatLayerList(true)
                    .Select(_l => _l as GMImageFolderLayer).Where(_f => _f != null).ToList())
                {
                    if (layerFolder.layers.Contains(_layer))
                    {
                        list = layerFolder;
                        break;
                    }
                }
            }
            if (list == null)
                return;

            List<GMImageLayer> removedLayers = new List<GMImageLayer>();
            // Only leaf layers own frame images, so the folder's contents are collected down to
            // their leaves.
            CollectSubLayers(_layer, removedLayers);
            foreach (GMSpriteFrame currentFrame in sprite.frames)
            {
                List<GMSpriteImage> img_to_remove = currentFrame.images
                    .Where(_img => (removedLayers.Contains(_img.LayerId))).ToList();
                // Sprite frame is dirty because of removed image, so we need to re-save the sprite and
                // will need to delete the layer images on disk.
                foreach (GMSpriteImage img in img_to_remove)
                {
                    // Files are queued for deletion rather than deleted, so the removal stays
                    // reversible until the next save.
                    string filePath = img.adapter<GMSpriteImageAdapter>().GetFilePath();
                    if (FileIO.CheckFileExists(filePath))
                    {
                        _cachedImageFilePathsToRemove.Add(filePath);
                    }
                }
                // Each frame gets a new images list without the removed layers, and assigning it
                // raises the frame's change.
                ResourceList<GMSpriteImage> newImages = currentFrame.images.Except(img_to_remove).ToResourceList();
                currentFrame.images = newImages;
            }

            // The owning list is reassigned to itself after the removal, which raises its change
            // event.
            GMImageFolderLayer toFrom = list as GMImageFolderLayer;
            if (toFrom != null)
            {
                toFrom.layers.Remove(_layer);
                toFrom.layers = toFrom.layers;
            }
            else
            {
                sprite.layers.Remove(_layer);
                sprite.layers = sprite.layers;
            }
        }


        /// <summary>
        /// Depth-first: folders are walked through and never added, while each leaf is appended.
        /// For example, a folder holding A and a subfolder holding B yields [A, B].
        /// </summary>
        private void CollectSubLayers(GMImageLayer _layer, List<GMImageLayer> _layerList)
        {
            GMImageFolderLayer layer = _layer as GMImageFolderLayer;
            if (layer != null)
                foreach (var moreLayer in layer.layers)
                    CollectSubLayers(moreLayer, _layerList);
            if (layer == null)
                _layerList.Add(_layer);
        }

        /// <summary>
        /// Appends a layer named "default" at the top level and gives every existing frame a blank
        /// image for it. Assigning the list back raises the layers change.
        /// </summary>
        public GMImageLayer AddLayer()
        {
            GMSprite sprite = Resource as GMSprite;
            ResourceList<GMImageLayer> layers = sprite.layers ?? new ResourceList<GMImageLayer>();
            GMImageLayer newLayer = new GMImageLayer();
            newLayer.displayName = "default";
            newLayer.parent = sprite;

            layers.Add(newLayer);

            // add a layer image for this new layer to all existing frames.
            if (sprite.frames != null)
            {
                foreach (var frame in sprite.frames)
                {
                    frame.adapter<GMSpriteFrameAdapter>().AddLayerImage(newLayer, true);
                }
            }

            sprite.layers = layers;
            return (newLayer);
        }

        /// <summary>
        /// Inserts at _index, where −1 means append. The other AddLayer overloads follow the same
        /// pattern but leave the display name unset.
        /// </summary>
        public GMImageLayer AddLayer(int _index)
        {
            GMSprite sprite = Resource as GMSprite;
            ResourceList<GMImageLayer> layers = sprite.layers ?? new ResourceList<GMImageLayer>();
            GMImageLayer newLayer = new GMImageLayer();
            newLayer.parent = sprite;

            // insert layer image in the position of the current selected layer
            if (_index == -1)
            {
                _index = layers.Count;
            }
            layers.Insert(_index, newLayer);


            // add a layer image for this new layer to all existing frames.
            if (sprite.frames != null)
            {
                foreach (var frame in sprite.frames)
                {
                    frame.adapter<GMSpriteFrameAdapter>().AddLayerImage(newLayer, true);
                }
            }

            sprite.layers = layers;
            return (newLayer);
        }

        /// <summary>
        /// Appends inside a folder, or at the top level when _parent is null. Each existing frame
        /// still gets a blank image for the new layer.
        /// </summary>
        public GMImageLayer AddLayer(GMImageFolderLayer _parent)
        {
            if (_parent == null)
                return (AddLayer());

            GMSprite sprite = Resource as GMSprite;
            ResourceList<GMImageLayer> layers = _parent.layers ?? new ResourceList<GMImageLayer>();
            GMImageLayer newLayer = new GMImageLayer();
            newLayer.parent = sprite;


            layers.Add(newLayer);

            // add a layer image for this new layer to all existing frames.
            if (sprite.frames != null)
            {
                foreach (var frame in sprite.frames)
                {
                    frame.adapter<GMSpriteFrameAdapter>().AddLayerImage(newLayer, true);
                }
            }

            _parent.layers = layers;
            return (newLayer);
        }

        /// <summary>
        /// Inserts inside a folder at _index (−1 appends), falling back to the top-level insert
        /// when _parent is null.
        /// </summary>
        public GMImageLayer AddLayer(GMImageFolderLayer _parent, int _index)
        {
            if (_parent == null)
                return (AddLayer(_index));

            GMSprite sprite = Resource as GMSprite;
            ResourceList<GMImageLayer> layers = _parent.layers ?? new ResourceList<GMImageLayer>();
            GMImageLayer newLayer = new GMImageLayer();
            newLayer.parent = sprite;

            // insert layer image in the position of the current selected layer
            if (_index == -1)
            {
                _index = layers.Count;
            }
            layers.Insert(_index, newLayer);


            // add a layer image for this new layer to all existing frames.
            if (sprite.frames != null)
            {
                foreach (var frame in sprite.frames)
                {
                    frame.adapter<GMSpriteFrameAdapter>().AddLayerImage(newLayer, true);
                }
            }

            _parent.layers = layers;
            return (newLayer);
        }

        /// <summary>
        /// Folder layers hold no frame images, so the folder-adding overloads only edit the layer
        /// list.
        /// </summary>
        public GMImageFolderLayer AddLayerFolder()
        {
            GMSprite sprite = (GMSprite)Resource;
            ResourceList<GMImageLayer> layers = sprite.layers ?? new ResourceList<GMImageLayer>();
            GMImageFolderLayer newFolder = new GMImageFolderLayer() { parent = sprite };

            layers.Add(newFolder);

            sprite.layers = layers;
            return (newFolder);
        }

        public GMImageFolderLayer AddLayerFolder(int _index)
        {
            GMSprite sprite = (GMSprite)Resource;
            ResourceList<GMImageLayer> layers = sprite.layers ?? new ResourceList<GMImageLayer>();
            GMImageFolderLayer newFolder = new GMImageFolderLayer();
            newFolder.parent = sprite;

            // insert layer image in the position of the current selected layer
            if (_index == -1)
            {
                _index = layers.Count;
            }
            layers.Insert(_index, newFolder);

            sprite.layers = layers;
            return (newFolder);
        }

        public GMImageFolderLayer AddLayerFolder(GMImageFolderLayer _parent)
        {
            if (_parent == null)
                return (AddLayerFolder());

            GMSprite sprite = Resource as GMSprite;
            ResourceList<GMImageLayer> layers = _parent.layers ?? new ResourceList<GMImageLayer>();
            GMImageFolderLayer newLayer = new GMImageFolderLayer();
            newLayer.parent = sprite;

            layers.Add(newLayer);

            _parent.layers = layers;
            return (newLayer);
        }

        public GMImageFolderLayer AddLayerFolder(GMImageFolderLayer _parent, int _index)
        {
            if (_parent == null)
                return (AddLayerFolder(_index));

            GMSprite sprite = Resource as GMSprite;
            ResourceList<GMImageLayer> layers = _parent.layers ?? new ResourceList<GMImageLayer>();
            GMImageFolderLayer newLayer = new GMImageFolderLayer();
            newLayer.parent = sprite;

            // insert layer image in the position of the current selected layer
            if (_index == -1)
            {
                _index = layers.Count;
            }
            layers.Insert(_index, newLayer);

            _parent.layers = layers;
            return (newLayer);
        }

        /// <summary>
        /// Appends one frame with a composite of the sprite's type. Non-vector composites are
        /// filled with width × height zeroed pixels, so the new frame starts fully transparent.
        /// </summary>
        public GMSpriteFrame AddFrame()
        {
            GMSprite sprite = Resource as GMSprite;

            ResourceList<GMSpriteFrame> frames = sprite.frames ?? new ResourceList<GMSpriteFrame>();
            GMSpriteFrame newFrame = new GMSpriteFrame();
            newFrame.parent = sprite;

            newFrame.adapter<GMSpriteFrameAdapter>().CreateCompositeImage(sprite.type);

            frames.Add(newFrame);

            if (sprite.type != eGMSpriteType.Vector)
                newFrame.adapter<GMSpriteFrameAdapter>().UpdateComposite(sprite.width, sprite.height, new uint[sprite.width * sprite.height]);

            // Refreshes the layer cache and gives the frames in sprite.frames their missing layer
            // images, before the list is reassigned to raise the frames change.
            UpdateLayerInfo();

            sprite.frames = frames;

            return (newFrame);
        }

        /// <summary>
        /// Appends _count frames in one batch and raises a single frames change at the end. A count
        /// of zero or less returns null, not an empty list.
        /// </summary>
        public IList<GMSpriteFrame> AddFrames(int _count, bool _blank)
        {
            if (_count <= 0)
                return (null);

            GMSprite sprite = Resource as GMSprite;

            ResourceList<GMSpriteFrame> frames = sprite.frames ?? new ResourceList<GMSpriteFrame>();

            List<GMSpriteFrame> newFrameList = new List<GMSpriteFrame>(_count);

            int i = 0;
            while (i++ < _count)
            {
                GMSpriteFrame newFrame = new GMSpriteFrame();
                newFrame.parent = sprite;

                newFrame.adapter<GMSpriteFrameAdapter>().CreateCompositeImage(sprite.type);

                newFrameList.Add(newFrame);
                frames.Add(newFrame);

                // _blank controls both the zeroed composite and whether each layer image is
                // created blank.
                if (_blank && sprite.type != eGMSpriteType.Vector)
                    newFrame.adapter<GMSpriteFrameAdapter>().UpdateComposite(sprite.width, sprite.height,
                        new uint[sprite.width * sprite.height]);

                // New frames get one image per cached leaf layer, so the cache must be current
                // before calling.
                if (m_flattenedLayers != null)
                {
                    foreach (GMImageLayer layer in m_flattenedLayers)
                        newFrame.adapter<GMSpriteFrameAdapter>().AddLayerImage(layer, _blank);
                }
            }
            sprite.frames = frames;

            return (newFrameList);
        }

        /// <summary>
        /// Inserts one frame at _index, where −1 appends, using the same blank and layer-image
        /// rules as AddFrames.
        /// </summary>
        public GMSpriteFrame AddFrame(int _index, bool _blank)
        {
            GMSprite sprite = Resource as GMSprite;

            ResourceList<GMSpriteFrame> frames = sprite.frames ?? new ResourceList<GMSpriteFrame>();
            GMSpriteFrame newFrame = new GMSpriteFrame();
            newFrame.parent = sprite;

            newFrame.adapter<GMSpriteFrameAdapter>().CreateCompositeImage(sprite.type);

            if (_index == -1)
            {
                _index = frames.Count;
            }
            frames.Insert(_index, newFrame);

            if (_blank && sprite.type != eGMSpriteType.Vector)
            {
                newFrame.adapter<GMSpriteFrameAdapter>().UpdateComposite(sprite.width, sprite.height,
                        new uint[sprite.width * sprite.height]);
            }

            if (m_flattenedLayers != null)
            {
                foreach (GMImageLayer layer in m_flattenedLayers)
                    newFrame.adapter<GMSpriteFrameAdapter>().AddLayerImage(layer, _blank);
            }

            sprite.frames = frames;

            return (newFrame);
        }

        /// <summary>
        /// Inserts a frame built from a list of layer images. Missing layers are created first,
        /// each source is copied only when it matches the sprite's size exactly, and leftover
        /// layers are cleared. Vector sprites are refused.
        /// </summary>
        public GMSpriteFrame AddFrame(List<TelvoTia> _srcLayers, int _index = -1)
        {
            GMSprite sprite = Resource as GMSprite;

            if (sprite.type == eGMSpriteType.Vector)
            {
                Log.WriteLine(eLog.Default, "Calling AddFrame(List<TelvoTia>,int) on a vector sprite");
                return null;
            }

            GMSpriteFrame newframe = AddFrame(_index, false);

            List<GMImageLayer> layers = m_flattenedLayers;

            int i;
            // make sure there is enough layers.
            for (i = layers.Count; i < _srcLayers.Count; ++i)
            {
                // New layers are numbered from the current count. For example, 1 existing layer
                // and 3 sources add "Copied Layer 1" and "Copied Layer 2".
                AddLayer().name = "Copied Layer " + i;
            }

            // UpdateLayerInfo replaces m_flattenedLayers with a new list instead of editing it, so
            // after layers have been added the local reference is read again.
            if (i > layers.Count)
                layers = m_flattenedLayers;

            for (i = 0; i < Math.Min(layers.Count, _srcLayers.Count); ++i)
            {
                TelvoTia layer = _srcLayers[i];

                // A source whose size differs from the sprite's is skipped and its layer keeps the
                // image it was created with.
                if ((layer.Width == sprite.width) && (layer.Height == sprite.height))
                {
                    ((GMSpriteBitmap)newframe.adapter<GMSpriteFrameAdapter>().GetLayerImage(layers[i])).adapter<GMSpriteBitmapAdapter>().Update(
                                                        sprite.width, sprite.height, layer.GetPixelsUint(0));
                }
            }

            // Destination layers beyond the sources are cleared to zeroed pixels.
            while (i < layers.Count)
            {
                ((GMSpriteBitmap)newframe.adapter<GMSpriteFrameAdapter>().GetLayerImage(layers[i++])).adapter<GMSpriteBitmapAdapter>().Update(sprite.width, sprite.height, new uint[sprite.width * sprite.height]);
            }

            newframe.adapter<GMSpriteFrameAdapter>().Recomposite();

            return newframe;
        }

        /// <summary>
        /// Inserts a copy of a frame from another sprite. The source must be a sprite of the same
        /// size and type, otherwise null is returned. Layers are matched by position, the composite
        /// is copied, and the new frame's keyframe is re-added with the given stretch and length.
        /// </summary>
        public GMSpriteFrame AddFrame(GMSpriteFrame _copyFrom, int _index, bool _stretch, float _length)
        {
            GMSprite sprite = Resource as GMSprite;
            GMSprite srcSprite = _copyFrom.Owner as GMSprite;
            if (srcSprite == null)
            {
                return null;
            }
            else
            {
                if (srcSprite.width != sprite.width || srcSprite.height != sprite.height)
                {
                    return null;
                }
                else
                {
                    if (srcSprite.type != sprite.type)
                    {
                        return null;
                    }
                }
            }

            GMSpriteFrame newFrame = AddFrame(_index, false);

            List<GMImageLayer> dstFrameLayers = m_flattenedLayers != null ? m_flattenedLayers : new List<GMImageLayer>();
            List<GMImageLayer> srcFrameLayers = srcSprite.adapter<GMSpriteAdapter>().GetFlatLayerList(false);

            int i;
            // make sure there is enough layers.
            for (i = dstFrameLayers.Count; i < srcFrameLayers.Count; ++i)
            {
                // Missing layers are added with the source layers' names.
                AddLayer().name = srcFrameLayers[i].name;
            }

            if (i > dstFrameLayers.Count)
                dstFrameLayers = m_flattenedLayers;

            // Layer images are copied position by position, skipping any pair where either side
            // has no image.
            for (i = 0; i < Math.Min(dstFrameLayers.Count, srcFrameLayers.Count); ++i)
            {
                GMSpriteImage layer = newFrame.adapter<GMSpriteFrameAdapter>().GetLayerImage(dstFrameLayers[i]);
                GMSpriteImage srcLayer = _copyFrom.adapter<GMSpriteFrameAdapter>().GetLayerImage(srcFrameLayers[i]);
                if (layer != null && srcLayer != null)
                    layer.adapter<GMSpriteImageAdapter>().CopyFrom(srcLayer);
            }

            // Extra destination layers are blanked: bitmaps get zeroed pixels and vectors get a
            // preview texture at the sprite's size.
            while (i < dstFrameLayers.Count)
            {
                GMSpriteImage layer = newFrame.adapter<GMSpriteFrameAdapter>().GetLayerImage(dstFrameLayers[i++]);
                if (sprite.type != eGMSpriteType.Vector)
                    layer.adapter<GMSpriteBitmapAdapter>().Update(sprite.width, sprite.height, new uint[sprite.width * sprite.height]);
                else
                    layer.adapter<GMSpriteVectorAdapter>().CreatePreviewTexture(sprite.width, sprite.height);
            }

            GMSpriteImage composite = newFrame.adapter<GMSpriteFrameAdapter>().GetCompositeImage();
            composite.adapter<GMSpriteImageAdapter>().CopyFrom(_copyFrom.adapter<GMSpriteFrameAdapter>().GetCompositeImage());


            GMSpriteFramesTrack _frames_track = getFramesTrack();
            KeyframeStore<SpriteFrameKeyframe> store = (KeyframeStore<SpriteFrameKeyframe>)_frames_track.keyframes.CloneForUndoable(_frames_track);

            // This code expects the new frame to already have a keyframe in the frames track; it
            // is found on a clone taken for undo.
            Keyframe<SpriteFrameKeyframe> kf = store.Keyframes.Find(f => (f.GetValue(0).Id as GMSpriteFrame) == newFrame);

            // The keyframe is removed and re-added at the same key so that _stretch and _length
            // take effect, then the clone is installed and the length recomputed.
            store.Remove(kf.Key, true);

            store.Add(kf.Key, 0, kf.GetValue(0), _stretch, _length);

            _frames_track.keyframes = store;


            UpdateSequenceLengthByFrames(store);

            return newFrame;
        }

        /// <summary>
        /// Moves the origin to one of the nine preset anchors using integer halves of the size.
        /// Custom or unknown values, a locked origin or a missing sequence leave it unchanged.
        /// </summary>
        public void SetSpriteOrigin(eOrigin _origin)
        {
            if (lockOrigin)
                return;

            GMSprite sprite = Resource as GMSprite;

            GMSequence sequence = sprite.sequence;
            if (sequence == null)
                return;

            switch (_origin)
            {
                default:
                    return;

                case eOrigin.TopLeft:
                    sequence.xorigin = sequence.yorigin = 0;
                    return;
                // Integer division floors. For example, a width of 33 puts the centre at x 16.
                case eOrigin.TopCentre:
                    sequence.xorigin = sprite.width / 2;
                    sequence.yorigin = 0;
                    return;
                case eOrigin.TopRight:
                    sequence.xorigin = sprite.width;
                    sequence.yorigin = 0;
                    return;
                case eOrigin.MiddleLeft:
                    sequence.xorigin = 0;
                    sequence.yorigin = sprite.height / 2;
                    return;
                case eOrigin.MiddleCentre:
                    sequence.xorigin = sprite.width / 2;
                    sequence.yorigin = sprite.height / 2;
                    return;
                case eOrigin.MiddleRight:
                    sequence.xorigin = sprite.width;
                    sequence.yorigin = sprite.height / 2;
                    return;
                case eOrigin.BottomLeft:
                    sequence.xorigin = 0;
                    sequence.yorigin = sprite.height;
                    return;
                case eOrigin.BottomCentre:
                    sequence.xorigin = sprite.width / 2;
                    sequence.yorigin = sprite.height;
                    return;
                case eOrigin.BottomRight:
                    sequence.xorigin = sprite.width;
                    sequence.yorigin = sprite.height;
                    return;
            }
        }

        /// <summary>
        /// Derives the preset that matches the current origin coordinates, or Custom when none
        /// matches, using the same integer halves as SetSpriteOrigin.
        /// </summary>
        public void UpdateSpriteOrigin()
        {
            GMSprite sprite = Resource as GMSprite;

            GMSequence sequence = sprite.sequence;
            if (sequence == null)
                return;

            int xorigin = sequence.xorigin;
            int yorigin = sequence.yorigin;
            int width = sprite.width;
            int height = sprite.height;
            int halfWidth = sprite.width / 2;
            int halfHeight = sprite.height / 2;

            // Rows are tested top to bottom and columns left to right, and the first match wins.
            // For a 32×32 sprite, (16, 32) is BottomCentre and (5, 5) is Custom. At zero width, 0,
            // the half and the full width coincide, so the left column matches first.
            eOrigin origin =
                ((xorigin == 0) && (yorigin == 0)) ? eOrigin.TopLeft :
                ((xorigin == halfWidth) && (yorigin == 0)) ? eOrigin.TopCentre :
                ((xorigin == width) && (yorigin == 0)) ? eOrigin.TopRight :
                (((xorigin == 0) && (yorigin == halfHeight)) ? eOrigin.MiddleLeft :
                ((xorigin == halfWidth) && (yorigin == halfHeight)) ? eOrigin.MiddleCentre :
                ((xorigin == width) && (yorigin == halfHeight)) ? eOrigin.MiddleRight :
                (((xorigin == 0) && (yorigin == height)) ? eOrigin.BottomLeft :
                ((xorigin == halfWidth) && (yorigin == height)) ? eOrigin.BottomCentre :
                ((xorigin == width) && (yorigin == height)) ? eOrigin.BottomRight : eOrigin.Custom));
            // The origin is written only on a real change, so a matching preset raises no change
            // event.
            if (sprite.origin != origin)
                sprite.origin = origin;
        }

        /// <summary>
        /// Texture page names copied during the last Spine import.
        /// </summary>
        List<string> spineAtlasTextures;

        /// <summary>
        /// Produces the first frame's composite preview for SWF, Spine and vector sprites. Returns
        /// true when generation started, and false for other types, while a job runs (unless
        /// forced), without frames, or when the file exists and force is off. Vector SVGs are
        /// rendered on a background task, and SWF and Spine go through the external asset compiler.
        /// </summary>
        public bool GeneratePreview(bool force)
        {
            GMSprite self = Resource as GMSprite;

            if (self.type != eGMSpriteType.SWF && self.type != eGMSpriteType.Spine && self.type != eGMSpriteType.Vector)
            {
                Log.WriteLine(eLog.Default, "Cannot call GeneratePreview on sprite that's neither SWF, Spine nor vector");
                return false;
            }

            if (GeneratingSWF && !force)
                return false;

            if (self.frames == null || self.frames.Count == 0)
                return false;

            // The composite is created on demand, because its layer path is needed to locate the
            // preview file.
            if (self.frames[0].compositeImage == null)
                self.frames[0].adapter<GMSpriteFrameAdapter>().CreateCompositeImage(self.type);

            string filepath = self.frames[0].adapter<GMSpriteFrameAdapter>().GetLayerPath(self.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositeImage().LayerId, null);

            // Only generate if the image doesn't exist
            if (FileSystem.FileExists(filepath).wait() != FileError.OK || force)
            {
                // Marks the start of the job; each exit path below clears it again, which drives
                // GeneratingPreview and the shared progress bar.
                GeneratingSWF = true;
                if (self.type == eGMSpriteType.Vector)
                {
                    string svgfilename = MacroExpansion.Expand(self.frames[0].adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Renderer)[0]);

                    GMProject project = self.project;
                    project.Watcher.IgnoreResource(self);

                    // The SVG is decoded on a worker thread, encoded as PNG at the composite's
                    // path and loaded through the image manager. The watcher is ignored throughout
                    // and released on every exit path.
                    Task.Run(() =>
                    {
                        TelvoTia src = null;
                        byte[] _src_buffer = FileIO.ReadDataFile(svgfilename);
                        if (_src_buffer != null)
                        {
                            MemoryStream s = new MemoryStream(_src_buffer);

                            src = TelvoTia.FromStream(s, "");
                            s.Close();
                        }

                        // An unreadable or undecodable SVG ends the job straight away.
                        if (src == null)
                        {
                            project.Watcher.UnignoreResource(self);
                            GeneratingSWF = false;
                            return;
                        }

                        byte[] buffer = src.GetBinaryFile(ImageFormat.PNG);

                        FileIO.CreateFolder(RalvoVel.GetDirectoryName(filepath));
                        FileIO.WriteDataFile(filepath, buffer);

                        ImageRef tex = ImageManager.Load(filepath, false);
                        if (tex != null)
                        {
                            // Completion is tied to the texture's load event, which fires after
                            // either the load or the reload below.
                            tex.OnLoad.DoOnce((_image) =>
                            {
                                project.Watcher.UnignoreResource(self);
                                GeneratingSWF = false;
                            });

                            bool result = false;

                            if (!tex.IsLoaded)
                            {
                                result = tex.Load(tex.filename);
                            }
                            else
                            {
                                tex.Reload();
                            }
                            // The extra reference is released only when Load was called here and
                            // reported success.
                            if (result)
                                tex.DecRefCount();
                        }
                        else
                        {
                            project.Watcher.UnignoreResource(self);
                            GeneratingSWF = false;
                        }
                    });

                    return (true);
                }

                string filename;
                string command_line;
                // The compiler writes its output into the folder of the preview file, which is
                // created first.
                string tempDirectory = RalvoVel.GetDirectoryName(MacroExpansion.Expand(filepath));
                FileIO.CreateFolder(tempDirectory);

                string zpuf = (" /zpuf=\"" + MacroExpansion.Expand("${user_directory}")
                                    + "\"");

                // Passed as /m= to tell the compiler which platform it runs on.
                string machine = (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.MacOS) ? "mac" : "win";
                if (self.type == eGMSpriteType.SWF)
                {
                    filename = MacroExpansion.Expand(self.frames[0].adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0]);
                    command_line = ("/zpex /c /m=" + machine + " /td=\"" + tempDirectory + "\" /swfimages=\"" + filename + "\"" +
                               " /swfprecision=" + self.swfPrecision);
                }
                else
                {
                    filename = MacroExpansion.Expand(self.frames[0].adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.Json)[0]);
                    command_line = ("/zpex /c /m=" + machine + " /td=\"" + tempDirectory + "\" /spineimage=\"" + filename + "\"");
                }
                command_line += zpuf;

                // Bracketed by EndBuildProcess in tryEndAssetCompiler, once all expected processes
                // have reported.
                IDE.BeginBuildProcess();

                // The previous value of GMAssetLogLoc is saved and restored on cleanup, while the
                // compiler runs with the IDE log's folder.
                string OldLogLoc = Environment.GetEnvironmentVariable("GMAssetLogLoc");
                Environment.SetEnvironmentVariable("GMAssetLogLoc", RalvoVel.GetDirectoryName(Log.LogFile));

                int completed = 0;
                // Spine waits for three completions (preview, root x and root y), the other types
                // for one.
                int mustComplete = (self.type == eGMSpriteType.Spine) ? 3 : 1;
                GMProject project2 = self.project;
                // Every process completion calls this once, and cleanup runs only when the count
                // reaches the target.
                Action tryEndAssetCompiler = () =>
                    {
                        if (++completed == mustComplete)
                        {
                            GeneratingSWF = false;

                            project2.Watcher.UnignoreResource(self);

                            IDE.EndBuildProcess();

                            Environment.SetEnvironmentVariable("GMAssetLogLoc", OldLogLoc);
                        }
                    };

                CmdProcess _process = new CmdProcess(IDE.GetAssetCompilerEXEPath(), command_line, eOutputStream.Output, true);

                project2.Watcher.IgnoreResource(self);

                _process.OnCompletion.DoEveryTime((_exitcode) =>
                    {
                        tryEndAssetCompiler();

                        // A negative exit code marks failure: the user is warned, using a
                        // Spine-specific message for Spine.
                        if (_exitcode < 0)
                        {
                            if (self.type != eGMSpriteType.Spine)
                                MessageDialog.ShowWarning("Dialog_Error", "Sprite_PreviewErrorMsg", new string[1] { RalvoVel.PrettyPrintLongPath(filename, 3) });
                            else
                            {
                                MessageDialog.ShowWarning("Dialog_Error", "Spine_PreviewErrorMsg", new string[1] { RalvoVel.PrettyPrintLongPath(filename, 3) });
                            }
                            // On a failed exit the counter has already been bumped once above.
                            // Unless that already ran the cleanup, it is then forced to one below
                            // the target, so the next call reaches mustComplete and runs the
                            // cleanup straight away. For Spine this means the two offset
                            // processes are never started.
                            if (completed != mustComplete)
                            {
                                completed = mustComplete - 1;
                                tryEndAssetCompiler();
                            }
                            return;
                        }
                        // On success the composite texture is loaded if needed and reloaded, so it
                        // picks up the compiler's output.
                        GMSpriteBitmap composite = (GMSpriteBitmap)self.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositeImage();
                        ImageRef tex = composite.adapter<GMSpriteBitmapAdapter>().ImageRef;
                        if (tex == null)
                        {
                            composite.adapter<GMSpriteBitmapAdapter>().Reload();
                            tex = composite.adapter<GMSpriteBitmapAdapter>().ImageRef;
                        }

                        // Once the new texture is loaded, the sprite takes its size, refits the
                        // mask and raises a frames change so that views refresh.
                        tex.OnLoad.DoOnce((_image) =>
                        {
                            // update frames dimensions.
                            self.width = tex.width;
                            self.height = tex.height;

                            FixBoundingBox();

                            self.Throw_Change("frames");
                        });

                        tex.Reload();

                        // Also generate spine x/y anim offsets
                        if (self.type == eGMSpriteType.Spine)
                        {
                            // Two more compiler runs produce the Spine root offsets, and each
                            // process's exit code is used directly as the origin coordinate.
                            command_line = ("/zpex /c /m=" + machine + " /td=\"" + tempDirectory + "\" /spinerootx=\"" + filename + "\"") + zpuf;
                            CmdProcess processX = new CmdProcess(IDE.GetAssetCompilerEXEPath(), command_line, eOutputStream.Output,
                                true);
                            processX.OnCompletion.DoEveryTime((_exitcodeX) =>
                            {
                                tryEndAssetCompiler();
                                if (self.sequence != null)
                                    self.sequence.xorigin = _exitcodeX;
                            });
                            processX.RunAsync();

                            command_line = ("/zpex /c /m=" + machine + " /td=\"" + tempDirectory + "\" /spinerooty=\"" + filename + "\"") + zpuf;
                            CmdProcess processY = new CmdProcess(IDE.GetAssetCompilerEXEPath(), command_line, eOutputStream.Output,
                                true);
                            processY.OnCompletion.DoEveryTime((_exitcodeY) =>
                            {
                                tryEndAssetCompiler();
                                if (self.sequence != null)
                                    self.sequence.yorigin = _exitcodeY;
                            });
                            processY.RunAsync();
                        }
                    });
                // The main process starts here; all later steps run from its completion handler.
                _process.RunAsync(true);

                return true;
            }

            return false;
        }

        // Cancels a regeneration of the SVG if it's in progress
        void CancelSVGRegen()
        {
            // Cancels and disposes the pending token and clears the flag, so a regeneration left
            // running when the project closes stops.
            if (RegeneratingSVG)
            {
                if (m_SVGCancellationTokenSource != null)
                {
                    m_SVGCancellationTokenSource.Cancel();
                    m_SVGCancellationTokenSource.Dispose();
                    m_SVGCancellationTokenSource = null;
                }

                RegeneratingSVG = false;
            }
        }

        /// <summary>
        /// Token for the regeneration in progress; null when none is running.
        /// </summary>
        private System.Threading.CancellationTokenSource m_SVGCancellationTokenSource;

        /// <summary>
        /// Rebuilds the first frame's vector texture asynchronously at the sprite's precision. Only
        /// vector sprites with a GMSpriteVector composite qualify, and a second call while one is
        /// running is ignored.
        /// </summary>
        public void Regenerate()
        {
            GMSprite self = Resource as GMSprite;

            if (self.type != eGMSpriteType.Vector)
            {
                return;
            }

            if (RegeneratingSVG)
            {
                return;
            }

            var frame0 = self.frames.FirstOrDefault();
            if (frame0 != null)
            {
                var img = frame0.adapter<GMSpriteFrameAdapter>().GetCompositeImage();
                if (img != null)
                {
                    if (img is GMSpriteVector)
                    {
                        string textureFilePath = frame0.adapter<GMSpriteFrameAdapter>().GetAssociatedFilePath(eSpriteAssociatedFile.RendererData)[0];

                        // Registered for project close for the duration of the job, and removed
                        // again by the completion callback.
                        IDE.OnProjectClosed.DoEveryTime(CancelSVGRegen);

                        m_SVGCancellationTokenSource = new System.Threading.CancellationTokenSource();
                        RegeneratingSVG = true;
                        frame0.compositeImage.adapter<GMSpriteVectorAdapter>().RegenerateAsync(self.swfPrecision, textureFilePath, m_SVGCancellationTokenSource.Token,
                            (bool _result) =>
                            {
                                // The completion callback unhooks the close handler, drops the
                                // token and clears the flag whatever the result.
                                IDE.OnProjectClosed.Remove(CancelSVGRegen);
                                m_SVGCancellationTokenSource?.Dispose();
                                m_SVGCancellationTokenSource = null;
                                RegeneratingSVG = false;
                            });
                    }
                }
            }
        }

        /// <summary>
        /// Forces each frame to reload from disk, then raises one frames change for the whole
        /// sprite.
        /// </summary>
        public void ForceReload()
        {
            GMSprite self = Resource as GMSprite;
            if (self.frames == null || self.frames.Count == 0)
                return;

            foreach (GMSpriteFrame frame in self.frames)
            {
                frame.adapter<GMSpriteFrameAdapter>().ForceReload();
            }
            self.Throw_Change("frames");
        }

        /// <summary>
        /// Returns true when no tileset using this sprite has spriteNoExport set; the tilesets that
        /// do are returned through _tilesets.
        /// </summary>
        public bool GetExportState(out List<GMTileSet> _tilesets)
        {
            GMSprite sprite = Resource as GMSprite;
            _tilesets = new List<GMTileSet>();

            IEnumerable<GMTileSet> tilesets = ResourcesHelper.RetrieveResourceListByType<GMTileSet>();
            foreach (GMTileSet tileset in tilesets)
            {
                if (tileset.spriteId == sprite && tileset.spriteNoExport)
                {
                    _tilesets.Add(tileset);
                }
            }

            return (_tilesets.Count == 0);
        }

        /// <summary>
        /// Raises "sprite_export" on the resource so that listeners reread the export state.
        /// </summary>
        public void ExportStateUpdated()
        {
            Resource.Throw_Change("sprite_export");
        }
        /// <summary>
        /// For bitmap sprites, writes dirty or missing image files, then unloads them. For every
        /// type, it deletes the files queued by RemoveLayer before saving the resource itself.
        /// </summary>
        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMSprite self = Resource as GMSprite;

            var saveList = new List<KeyValuePair<string, ImageRef>>();


            // Queues an image when its file is missing, it is dirty, or _forceSave is set.
            // Read-only or unloaded textures are never queued, and the path is taken off the
            // pending-delete set because it is in use again.
            Func<GMSpriteFrame, GMSpriteBitmap, bool, bool> SaveImage = (_frame, _image, _forceSave) =>
                {
                    GMSpriteBitmapAdapter adapter = _image.adapter<GMSpriteBitmapAdapter>();
                    ImageRef tex = adapter?.ImageRef;

                    if (tex != null && !tex.ReadOnly)
                    {
                        string filepath = adapter.GetFilePath();

                        _cachedImageFilePathsToRemove.Remove(filepath);

                        if (((_image.isDirty || !FileIO.CheckFileExists(filepath)) || _forceSave))
                        {
                            saveList.Add(new KeyValuePair<string, ImageRef>(filepath, tex));
                            return (true);
                        }
                    }

                    return (false);
                };


            if (self.frames != null && self.type == eGMSpriteType.Bitmap)
            {
                List<GMSpriteBitmapAdapter> allAdapters = new List<GMSpriteBitmapAdapter>();

                foreach (GMSpriteFrame frame in self.frames)
                {
                    bool layersChanged = false;
                    foreach (var layer in frame.images)
                    {
                        // layersChanged records whether any layer of this frame was queued, and
                        // the composite is then saved too so it matches.
                        layersChanged |= SaveImage(frame, layer as GMSpriteBitmap, false);
                        allAdapters.Add(layer.adapter<GMSpriteBitmapAdapter>());
                    }

                    if (frame.compositeImage is GMSpriteBitmap)
                    {
                        SaveImage(frame, (GMSpriteBitmap)frame.compositeImage, layersChanged);
                        allAdapters.Add(frame.compositeImage?.adapter<GMSpriteBitmapAdapter>());
                    }
                }

                bool doParallel = false;
                int totalToSave = saveList.Count;
                // The size is in millions of pixels with integer division. For example, 40 images
                // at 512×512 give 10,485,760 / 1,048,576 = 10, which goes parallel, while 10 at
                // 256×256 give 0 and save one after another.
                float totalSize = (self.width * self.height * totalToSave) / (1024 * 1024);

                // based on some incredibly sketchy (and slightly bogged down) low-end PC testing
                // this is the sweet spot for doing the saving in parallel
                if (totalToSave >= 4 && totalSize > 8)
                    doParallel = true;

                if (doParallel)
                {
                    int nTotal = saveList.Count;
                    int n = 0;
                    // Parallel saves count their progress atomically. Progress is reported only
                    // from the parallel path, after every save but the last.
                    Parallel.ForEach(saveList,
                        (_kvp, _state) =>
                        {
                            SaveHelper.SaveImageRef(_kvp.Key, _kvp.Value);
                            System.Threading.Interlocked.Increment(ref n);
                            if (n < nTotal)
                            {
                                float fraction = ((float)n) / ((float)nTotal);
                                if (_onUpdate != null)
                                    _onUpdate(fraction);
                            }
                        });
                }
                else
                {
                    foreach (var kvp in saveList)
                    {
                        SaveHelper.SaveImageRef(kvp.Key, kvp.Value);
                    }
                }

                // Every image adapter visited is unloaded after saving, whether or not it was
                // written.
                foreach (GMSpriteBitmapAdapter item in allAdapters)
                {
                    item?.Unload();
                }
            }

            // Pending deletions run after the writes, so a path rewritten this save has already
            // been removed from the set.
            foreach (string filePath in _cachedImageFilePathsToRemove)
            {
                if (FileIO.CheckFileExists(filePath))
                {
                    FileIO.DeleteFile(filePath);
                }
            }

            _cachedImageFilePathsToRemove.Clear();

            return base.Save();
        }

        /// <summary>
        /// A sprite added without a sequence gets one, plus a first layer and frame. SWF and Spine
        /// sprites that already carry layers or frames keep them and only get a valid first frame.
        /// A sprite that has a sequence reloads its frames. The keyframe track is synced in every
        /// case.
        /// </summary>
        public override void AddedToProject(GMProject _project)
        {
            GMSprite self = Resource as GMSprite;

            if (self.sequence == null)
            {
                CreateSequence();


                if (self.type != eGMSpriteType.SWF && self.type != eGMSpriteType.Spine)
                {
                    AddLayer();
                    AddFrame();
                }
                else
                {
                    if (self.layers == null && self.frames == null)
                    {
                        AddLayer();
                        AddFrame();
                    }
                    else
                    {
                        // add a new frame
                        ResourceList<GMSpriteFrame> frames = self.frames ?? new ResourceList<GMSpriteFrame>();
                        GMSpriteFrame newFrame = null;

                        // An empty list gets a new frame, while an existing list reuses frame 0,
                        // which is re-parented and given a fresh composite.
                        if (frames.Count == 0)
                        {
                            newFrame = new GMSpriteFrame();
                            frames.Add(newFrame);
                        }
                        else
                        {
                            newFrame = self.frames[0];
                        }
                        newFrame.parent = self;

                        newFrame.adapter<GMSpriteFrameAdapter>().CreateCompositeImage(self.type);
                        if (self.type != eGMSpriteType.Vector)
                            newFrame.adapter<GMSpriteFrameAdapter>().UpdateComposite(self.width, self.height, new uint[self.width * self.height]);

                        UpdateLayerInfo();
                        self.frames = frames;
                    }
                }
            }
            else
            {
                ForceReload();
            }
            SyncSequenceToFrames();
        }

        /// <summary>
        /// Moves cached images from the paths built with the old name to the new ones, for each
        /// layer image and composite; pairs where either path is empty are skipped.
        /// </summary>
        public override void Renamed(string _oldName)
        {
            GMSprite sprite = Resource as GMSprite;
            if (sprite.frames == null || sprite.frames.Count == 0)
                return;

            GMSpriteImageAdapter adapter;

            foreach (var frame in sprite.frames)
            {
                foreach (var layer in frame.images)
                {
                    adapter = layer.adapter<GMSpriteImageAdapter>();
                    if (adapter != null)
                    {
                        string oldPath = adapter.GetFilePath(_oldName);
                        string newPath = adapter.GetFilePath();
                        if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(newPath))
                        {
                            ImageManager.Rename(oldPath, newPath);
                        }
                    }
                }
                adapter = frame.compositeImage?.adapter<GMSpriteImageAdapter>();
                if (adapter != null)
                {
                    string oldPath = adapter.GetFilePath(_oldName);
                    string newPath = adapter.GetFilePath();
                    if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(newPath))
                    {
                        ImageManager.Rename(oldPath, newPath);
                    }
                }
            }
        }

        /// <summary>
        /// Releases and unloads bitmap textures (read-only ones are unloaded but not released),
        /// then cancels any SVG regeneration in progress before the base deletion.
        /// </summary>
        public override void Deleted()
        {
            GMSprite self = Resource as GMSprite;

            if (self.frames != null && self.type == eGMSpriteType.Bitmap)
            {
                foreach (GMSpriteFrame frame in self.frames)
                {
                    foreach (GMSpriteImage layer in frame.images)
                    {
                        GMSpriteBitmapAdapter adp = layer.adapter<GMSpriteBitmapAdapter>();
                        ImageRef tex = adp?.ImageRef;
                        if (tex != null && !tex.ReadOnly)
                        {
                            ImageManager.ReleaseImage(tex);
                        }

                        adp?.Unload();
                    }

                    if (frame.compositeImage != null)
                    {
                        GMSpriteBitmapAdapter adp = frame.compositeImage.adapter<GMSpriteBitmapAdapter>();
                        ImageRef tex = adp?.ImageRef;
                        if (tex != null && !tex.ReadOnly)
                        {
                            ImageManager.ReleaseImage(tex);
                        }

                        adp?.Unload();
                    }
                }
            }

            CancelSVGRegen();

            base.Deleted();
        }

        /// <summary>
        /// After loading, the layer cache is built and the size baseline is set for nine-slice
        /// rescaling. A missing sequence is recreated and synced, and a vector sprite whose first
        /// composite isn't a vector one gets a vector composite.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            UpdateLayerInfo();

            GMSprite sprite = Resource as GMSprite;
            m_width = sprite.width;
            m_height = sprite.height;

            if (sprite.sequence == null)
            {
                Log.WriteLine(eLog.Default | eLog.Default, "Repairing null sequence for sprite:{0}", sprite.name);
                CreateSequence();
                SyncSequenceToFrames();
            }

            if (sprite.type == eGMSpriteType.Vector)
            {
                if (sprite.frames.Any() && !(sprite.frames[0].adapter<GMSpriteFrameAdapter>().GetCompositeImage() is GMSpriteVector))
                {
                    sprite.frames[0].adapter<GMSpriteFrameAdapter>().CreateVectorCompositeImage();
                }
            }
        }

        /// <summary>
        /// Resets the size baseline, so the next width or height change rescales the guides from
        /// the finalised size.
        /// </summary>
        public override void Finalise()
        {
            base.Finalise();

            GMSprite sprite = Resource as GMSprite;
            m_width = sprite.width;
            m_height = sprite.height;
        }

        /// <summary>
        /// Length divided by playback speed. For example, a length of 4 at speed 2 gives 2, and a
        /// missing sequence or zero speed gives 0.
        /// </summary>
        public override float getAssetDuration()
        {
            GMSprite _spr = Resource as GMSprite;
            if (_spr == null || _spr.sequence == null)
                return 0;
            if (_spr.sequence.playbackSpeed == 0.0f)
                return 0;
            return _spr.sequence.length / _spr.sequence.playbackSpeed;
        }
    }

    /// <summary>The sprite model members the editors call, done by its adapter.</summary>
    public static class GMSpriteModelExtensions
    {
        /// <summary>Replaces the sprite's frames with the images in _filenames (ImportImageFiles of its adapter).</summary>
        public static bool ImportImageFiles(this GMSprite _sprite, IReadOnlyList<string> _filenames)
        {
            // Forwards with no preloaded images and vector import off, so a .svg goes through the
            // bitmap extension check.
            return _sprite.adapter<GMSpriteAdapter>().ImportImageFiles(_filenames);
        }

        extension(GMSequence _sequence)
        {
            /// <summary>Frames per second: playbackSpeed, scaled by the game's speed when it counts per game frame.</summary>
            public float actualSpeed => _sequence.playbackSpeedType == eAnimSpeedType.FramesPerGameFrame ? _sequence.playbackSpeed * SolbeTec.MVC.ResourceManager.GetGameFramesPerSecond() : _sequence.playbackSpeed;
        }
    }
}
