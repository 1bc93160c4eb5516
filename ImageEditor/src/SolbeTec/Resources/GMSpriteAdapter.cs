using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Core.CoreOS;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Plugins.SpriteEditor;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Utils;
using Core.CoreOS.Graphics;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Keeps no sprite data of its own beyond a cached width and height, the generation flags and
    /// the mask generator. Every property reads and writes through this.Resource cast to GMSprite,
    /// or through that sprite's sequence or nineSlice object. When the sprite lacks those objects,
    /// the getters fall back to fixed defaults and the setters do nothing.
    /// </summary>
    public class GMSpriteAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Receives the new combined preview state: true while either a SWF/Spine/vector preview
        /// render or an SVG regeneration is running for this sprite.
        /// </summary>
        public delegate void GeneratingCallback(bool _isGenerating);
        /// <summary>
        /// Raised from the deferred post-input callback that the GeneratingPreview setter queues,
        /// so subscribers see the change during input processing rather than from the background
        /// task that caused it.
        /// </summary>
        public WeakEventStruct<GeneratingCallback> OnPreviewGeneratingChange = new WeakEventStruct<GeneratingCallback>();

        /// <summary>
        /// Re-entrancy guard for SyncSequenceToFrames. A nested call made while a sync is in
        /// progress returns at once instead of editing the same keyframe store twice.
        /// </summary>
        private bool m_syncing = false;

        /// <summary>
        /// True while GeneratePreview has a render in flight. It is only written through
        /// GeneratingSWF, so the combined GeneratingPreview flag stays in step.
        /// </summary>
        private bool mGeneratingSWF = false;

        /// <summary>
        /// This setter and the RegeneratingSVG setter both recompute GeneratingPreview as the OR of
        /// the two flags, and only on an actual change, so a redundant assignment raises nothing.
        /// </summary>
        private bool GeneratingSWF
        {
            get 
            {
                return mGeneratingSWF;
            }
            set 
            {
                if (value != mGeneratingSWF)
                {
                    mGeneratingSWF = value;
                    GeneratingPreview = mRegeneratingSVG || mGeneratingSWF;                
                }
            }
        }

        /// <summary>
        /// Set true by Regenerate when it queues the first vector frame. Set false when the
        /// outstanding regeneration count returns to zero or when CancelSVGRegen runs.
        /// </summary>
        private bool RegeneratingSVG
        {
            get
            {
                return mRegeneratingSVG;
            }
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
        /// Backing store for RegeneratingSVG. Assign through the property, not this, or
        /// GeneratingPreview is not recomputed.
        /// </summary>
        private bool mRegeneratingSVG { get; set; } = false;
        /// <summary>
        /// Number of vector-frame regenerations whose completion callback has not yet arrived. The
        /// callbacks in Regenerate decrement it inside RegeneratingSVGMutex, and CancelSVGRegen
        /// resets it to zero.
        /// </summary>
        private int RegeneratingSVGCount = 0;
        private Object RegeneratingSVGMutex = new Object();

        /// <summary>
        /// Shared by every adapter instance: the number of sprites currently reporting a preview in
        /// progress. The first increment opens the shared "SpritePreview" progress bar and the
        /// decrement back to zero completes it, so with two sprites generating the bar stays up
        /// until both have finished.
        /// </summary>
        private static int ms_previewGenCount = 0;
        private bool mGeneratingPreview = false;
        /// <summary>
        /// Read-only outside the class. The private setter is driven only by the GeneratingSWF and
        /// RegeneratingSVG setters.
        /// </summary>
        public bool GeneratingPreview
        {
            get { return mGeneratingPreview; }
            private set
            {
                if (value != mGeneratingPreview)
                {
                    mGeneratingPreview = value;
                    // The event and the counter update are queued with DoOnce on
                    // WindowManager.OnPostInput, so they run later on the input loop. The captured
                    // value decides whether to increment or decrement, while the event is thrown
                    // with the property value current when the callback runs.
                    WindowManager.OnPostInput.DoOnce(
                        new PostInputEvent(() =>
                        {
                            OnPreviewGeneratingChange.Throw(GeneratingPreview);
                            if (value)
                            {
                                if (++ms_previewGenCount == 1)
                                {
                                    IDE.WindowManager.UpdateProgressBar("SpritePreview", 0.0f, true);
                                }
                            }
                            else if (--ms_previewGenCount == 0)
                            {
                                IDE.WindowManager.CompleteProgressBar("SpritePreview", false);
                                FileIO.RequestProjectSave(null);
                            }
                        }
                    ));
                }
            }
        }

        /// <summary>
        /// Set by PauseAutomaticMask and, temporarily, by RecompositeFrames to make AutoFixMask a
        /// no-op during bulk edits. AutoFixMask_Internal does not consult it.
        /// </summary>
        private bool m_autoMaskPaused = false;
        /// <summary>
        /// Relative texture file names read from the last imported Spine atlas, in atlas order.
        /// Each Spine import replaces it with a new list.
        /// </summary>
        private List<string> spineAtlasTextures = null;

        #region Creation
        /// <summary>
        /// Caches the sprite's starting size for later nine-slice rescaling, installs this
        /// adapter's methods as the sprite's import, frame, icon and preview callbacks, and
        /// subscribes to change notifications from the sprite and, when present, from its sequence.
        /// The precision callback is a static member of GMSprite and receives the same static
        /// method from every adapter. If the resource is not a GMSprite, nothing is wired.
        /// </summary>
        public GMSpriteAdapter(ResourceBase _res) : base(_res)
        {
            var resource = (this.Resource as GMSprite);
            if (resource != null)
            {
                m_width = resource.width;
                m_height = resource.height;

                resource.ImportImageFilesCallback = ImportImageFiles;
                resource.AddFrameWithLayerListCallback = AddFrameFromSrcLayers;
                GMSprite.GetSWFPrecisionValueFromQualityCallback = GetSWFPrecisionValueFromQuality;
                // The icon callback is a delegate, so the sprite reads base.iconFile each time it
                // asks rather than a value taken now.
                resource.iconFileCallback = delegate () { return base.iconFile; };
                resource.GeneratePreviewCallback = GeneratePreview;

                resource.StartWatchingForChange(SpriteChanged);

                if (resource.sequence != null)
                {
                    m_sequenceId = resource.sequence;
                    resource.sequence.StartWatchingForChange(OnSequenceChanged);
                }
            }
        }
        #endregion

        #region Sequence interface
        /// <summary>
        /// The sequence whose changes OnSequenceChanged currently receives. The "sequence" case in
        /// SpriteChanged uses it to unsubscribe from the old object when the sprite gets a new one.
        /// </summary>
        private GMSequence m_sequenceId = (GMSequence)null;

        /// <summary>
        /// The origin coordinates and the lock live on the sprite's sequence, not on the sprite.
        /// Without a sequence the getter reports 0 and writes are dropped without a notification. A
        /// successful write raises a change named after this property, with the sprite as second
        /// argument.
        /// </summary>
        public int xorigin
        {
            get
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence == null)
                    return 0;
                return resource.sequence.xorigin;
            }
            set
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence != null)
                {
                    resource.sequence.xorigin = value;
                    Throw_Change("xorigin", resource);
                }
            }
        }
        public int yorigin
        {
            get
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence == null)
                    return 0;
                return resource.sequence.yorigin;
            }
            set
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence != null)
                {
                    resource.sequence.yorigin = value;
                    Throw_Change("yorigin", resource);
                }
            }
        }
        /// <summary>
        /// When true, SetSpriteOrigin leaves the coordinates alone. SpriteChanged clears it briefly
        /// to reapply a preset after a resize and then restores the previous value.
        /// </summary>
        public bool lockOrigin
        {
            get
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence == null)
                    return false;
                return resource.sequence.lockOrigin;
            }
            set
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence != null)
                {
                    resource.sequence.lockOrigin = value;
                    Throw_Change("lockOrigin", resource);
                }
            }
        }

        /// <summary>
        /// Defaults to 1.0 when there is no sequence. Its unit depends on
        /// sequencePlaybackSpeedType, which AddImages switches to FramesPerSecond when an imported
        /// image carries its own speed.
        /// </summary>
        public float sequenceSpeed
        {
            get
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence == null)
                    return 1.0f;
                return resource.sequence.playbackSpeed;
            }
            set
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence != null)
                {
                    resource.sequence.playbackSpeed = value;
                    Throw_Change("sequenceSpeed", resource);
                }
            }
        }
        public eAnimSpeedType sequencePlaybackSpeedType
        {
            get
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence == null)
                    return eAnimSpeedType.FramesPerGameFrame;
                return resource.sequence.playbackSpeedType;
            }
            set
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence != null)
                {
                    resource.sequence.playbackSpeedType = value;
                    Throw_Change("sequencePlaybackSpeedType", resource);
                }
            }
        }
        /// <summary>
        /// When the sequence itself changes its length, OnSequenceChanged receives "length" and
        /// re-raises it under this property's name, so bound editors refresh as well.
        /// </summary>
        public float sequenceLength
        {
            get
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence == null)
                    return 0.0f;
                return resource.sequence.length;
            }
            set
            {
                var resource = (this.Resource as GMSprite);
                if (resource.sequence != null)
                {
                    resource.sequence.length = value;
                    Throw_Change("sequenceLength", resource);
                }
            }
        }
        #endregion

        #region SWF
        /// <summary>
        /// Precision runs the opposite way from quality: a smaller precision value is finer.
        /// Quality 1..100 maps linearly, in two pieces, onto precision 5.0..0.05, with quality 50
        /// meeting precision 0.5. The MAX/MIN names refer to the quality ends, not to numeric size.
        /// </summary>
        private const float SWF_DEFAULT_PRECISION = 0.5f;
        private const float SWF_MAX_PRECISION = 0.05f;
        private const float SWF_MIN_PRECISION = 5.0f;

        private const float SWF_MIN_QUALITY = 1.0f;
        private const float SWF_MAX_QUALITY = 100.0f;
        private const float SWF_DEFAULT_QUALITY = 50.0f;

        /// <summary>
        /// Clamps into 0.05..5.0, then interpolates separately on each side of the 0.5 midpoint.
        /// Precision 0.275 gives t = 0.5 and quality 75. Precision 2.75 gives t = 0.5 on the other
        /// side and quality 25.5. The ends 0.05 and 5.0 map to 100 and 1.
        /// </summary>
        public static float GetSWFQualityValueFromPrecision(float _precision)
        {
            // The clamp bounds are passed smallest first: the "max" precision constant is the
            // numerically lower one.
            _precision = MathHelper.Clamp(_precision, SWF_MAX_PRECISION, SWF_MIN_PRECISION);

            float val = SWF_DEFAULT_QUALITY;
            if (_precision < SWF_DEFAULT_PRECISION)
            {
                float t = ((_precision - SWF_DEFAULT_PRECISION) / (SWF_MAX_PRECISION - SWF_DEFAULT_PRECISION));
                val = ((SWF_MAX_QUALITY - SWF_DEFAULT_QUALITY) * t) + SWF_DEFAULT_QUALITY;
            }
            else
            {
                float t = ((_precision - SWF_DEFAULT_PRECISION) / (SWF_MIN_PRECISION - SWF_DEFAULT_PRECISION));
                val = ((SWF_MIN_QUALITY - SWF_DEFAULT_QUALITY) * t) + SWF_DEFAULT_QUALITY;
            }

            return val;
        }
        /// <summary>
        /// Inverse of GetSWFQualityValueFromPrecision for in-range input. Quality 75 gives t = 0.5
        /// and precision (0.05 − 0.5) × 0.5 + 0.5 = 0.275, and quality 25.5 gives 2.75. Quality
        /// outside 1..100 is clamped first, so the result always lies within 0.05..5.0.
        /// </summary>
        public static float GetSWFPrecisionValueFromQuality(float _quality)
        {
            if (_quality < SWF_MIN_QUALITY)
                _quality = SWF_MIN_QUALITY;
            if (_quality > SWF_MAX_QUALITY)
                _quality = SWF_MAX_QUALITY;

            float val = SWF_DEFAULT_PRECISION;
            // Quality exactly 50 takes the lower branch with t = 0 and yields the 0.5 default.
            if (_quality > SWF_DEFAULT_QUALITY)
            {
                float t = ((_quality - SWF_DEFAULT_QUALITY) / (SWF_MAX_QUALITY - SWF_DEFAULT_QUALITY));
                val = ((SWF_MAX_PRECISION - SWF_DEFAULT_PRECISION) * t) + SWF_DEFAULT_PRECISION;
            }
            else
            {
                float t = ((_quality - SWF_DEFAULT_QUALITY) / (SWF_MIN_QUALITY - SWF_DEFAULT_QUALITY));
                val = ((SWF_MIN_PRECISION - SWF_DEFAULT_PRECISION) * t) + SWF_DEFAULT_PRECISION;
            }

            return val;
        }
        #endregion


        #region Nine Slicing
        /// <summary>
        /// Builds a fresh nine-slice object seeded from the cloud preferences. Each guide colour
        /// and the highlight colour are overwritten only when the preference lookup returns a
        /// value; otherwise whatever GMNineSliceData's constructor set is kept. The highlight style
        /// is assigned unconditionally. Nothing here attaches the object to the sprite.
        /// </summary>
        public GMNineSliceData CreateDefaultNineslice()
        {
            var newNineslice = new GMNineSliceData();

            var leftColor = PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.LeftGuideColour");
            var rightColor = PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.RightGuideColour");
            var topColor = PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.TopGuideColour");
            var bottomColor = PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.BottomGuideColour");

            if (leftColor != null)
            {
                newNineslice.guideColour[(int)GMNineSliceData.eSlice.Left] = leftColor.Value;
            }
            if (rightColor != null)
            {
                newNineslice.guideColour[(int)GMNineSliceData.eSlice.Right] = rightColor.Value;
            }
            if (topColor != null)
            {
                newNineslice.guideColour[(int)GMNineSliceData.eSlice.Top] = topColor.Value;
            }
            if (bottomColor != null)
            {
                newNineslice.guideColour[(int)GMNineSliceData.eSlice.Bottom] = bottomColor.Value;
            }

            var defHighlight = PreferencesManager.Get<Colour>("cloud.Sprite Editor.Nineslice.HighlightColour");
            var highlightStyle = PreferencesManager.Get<GMNineSliceData.eHighlightStyle>("cloud.Sprite Editor.Nineslice.HighlightStyle");
            if(defHighlight != null)
            {
                newNineslice.highlightColour = defHighlight.Value;
            }
            
            newNineslice.highlightStyle = highlightStyle;

            return newNineslice;
        }

        /// <summary>
        /// Ignores a missing nine-slice, an out-of-range slice index and an unchanged mode, so the
        /// undo stack records only real edits. The change runs inside UndoManager.DoUndoableAction,
        /// with this adapter, the sprite and the nine-slice listed as affected objects.
        /// </summary>
        public void SetNinesliceTileMode(GMNineSliceData.eSlice _slice, GMNineSliceData.eTileMode _tilemode)
        {
            var resource = (this.Resource as GMSprite);
            var nineslice = resource?.nineSlice;

            if (nineslice != null)
            {
                var index = (int)_slice;
                if(index >= 0 && index < nineslice.tileMode.Length)
                {
                    if(nineslice.tileMode[index] != _tilemode)
                    {
                        UndoManager.DoUndoableAction("nineslice tilemode modified", new object[] { this, resource, nineslice }, delegate
                        {
                            nineslice.tileMode[index] = _tilemode;
                            // The array was edited in place, so it is assigned back to the same
                            // property to pass the edit through the tileMode setter.
                            nineslice.tileMode = nineslice.tileMode;
                        }, null);
                    }
                }
            }
        }

        /// <summary>
        /// Shared setter for the four guide properties. CallerMemberName supplies the calling
        /// property's name, for example "ninesliceLeft", which becomes the change name. Each value
        /// is clamped to 0..width or 0..height. If the opposite guide would then overlap, it is
        /// pulled back through its own property, so left + right never exceeds the width and top +
        /// bottom never exceeds the height.
        /// </summary>
        private void SetNinesliceGuideValue(GMNineSliceData.eSlice _slice, int value, [CallerMemberName] String _property = null)
        {

            var resource = (this.Resource as GMSprite);
            var nineslice = resource?.nineSlice;
            if (nineslice == null)
                return;

            bool valueChanged = false;
            int spriteW = resource.width;
            int spriteH = resource.height;
            switch (_slice)
            {
                case GMNineSliceData.eSlice.Left:
                    {
                        value = MathHelper.Clamp(value, 0, spriteW);

                        if (value != nineslice.left)
                        {
                            nineslice.left = value;
                            Throw_Change(_property, null);

                            //Rectify problems that arise with other values
                            int spaceNeeded = value - spriteW + nineslice.right;
                            // Left and right are each measured in from their own edge, which is
                            // why overlap is found by summing them. Width 64, right 20, new left
                            // 50: spaceNeeded = 50 − 64 + 20 = 6, so right becomes 14. That nested
                            // call computes 14 − 64 + 50 = 0 and stops.
                            if (spaceNeeded > 0)
                            {
                                // Goes through the property rather than the field, so the clamp,
                                // the change event and the reverse overlap check all run for the
                                // adjusted guide too.
                                this.ninesliceRight -= spaceNeeded;
                            }

                            valueChanged = true;
                        }
                        break;
                    }

                case GMNineSliceData.eSlice.Top:
                    {
                        // Vertical counterpart of the Left case: clamped to the sprite height, and
                        // it trims bottom instead of right.
                        value = MathHelper.Clamp(value, 0, spriteH);

                        if (value != nineslice.top)
                        {
                            nineslice.top = value;
                            Throw_Change(_property, null);

                            //Rectify problems that arise with other values
                            int spaceNeeded = value - spriteH + nineslice.bottom;
                            if (spaceNeeded > 0)
                            {
                                this.ninesliceBottom -= spaceNeeded;
                            }

                            valueChanged = true;
                        }
                        break;
                    }

                case GMNineSliceData.eSlice.Right:
                    {
                        value = MathHelper.Clamp(value, 0, spriteW);

                        if (value != nineslice.right)
                        {
                            nineslice.right = value;
                            Throw_Change(_property, null);

                            //Rectify problems that arise with other values
                            int spaceNeeded = value - spriteW + nineslice.left;
                            if (spaceNeeded > 0)
                            {
                                this.ninesliceLeft -= spaceNeeded;
                            }

                            valueChanged = true;
                        }
                        break;
                    }

                case GMNineSliceData.eSlice.Bottom:
                    {
                        value = MathHelper.Clamp(value, 0, spriteH);

                        if (value != nineslice.bottom)
                        {
                            nineslice.bottom = value;
                            Throw_Change(_property, null);

                            //Rectify problems that arise with other values
                            int spaceNeeded = value - spriteH + nineslice.top;
                            if (spaceNeeded > 0)
                            {
                                this.ninesliceTop -= spaceNeeded;
                            }

                            valueChanged = true;
                        }
                        break;
                    }
            }

            // After any guide moved, nineSlice is reassigned to itself once, sending the in-place
            // edits through the sprite's setter. A value that was already equal after clamping
            // changes nothing and skips this.
            if (valueChanged)
            {
                resource.nineSlice = resource.nineSlice;
            }
        }
        #endregion

        #region Nine Slicing for Colours
        /// <summary>
        /// Raises its change only when the flag actually flips. With no nine-slice object, the
        /// getter reports false and the setter is ignored.
        /// </summary>
        public bool ninesliceEnabled
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice == null)
                    return false;
                return nineslice.enabled;
            }
            set
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice != null)
                {
                    if (nineslice.enabled != value)
                    {
                        nineslice.enabled = value;
                        Throw_Change();
                    }
                }
            }
        }
        /// <summary>
        /// The setters of all four guide properties delegate to SetNinesliceGuideValue, so
        /// assigning one of them can also move the opposite guide.
        /// </summary>
        public int ninesliceTop
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice == null)
                    return 0;
                return nineslice.top;
            }
            set
            {
                SetNinesliceGuideValue(GMNineSliceData.eSlice.Top, value);
            }
        }

        public int ninesliceLeft
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice == null)
                    return 0;
                return nineslice.left;
            }
            set
            {
                SetNinesliceGuideValue(GMNineSliceData.eSlice.Left, value);
            }
        }
        public int ninesliceRight
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice == null)
                    return 0;
                return nineslice.right;
            }
            set
            {
                SetNinesliceGuideValue(GMNineSliceData.eSlice.Right, value);
            }
        }
        public int ninesliceBottom
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice == null)
                    return 0;
                return nineslice.bottom;
            }
            set
            {
                SetNinesliceGuideValue(GMNineSliceData.eSlice.Bottom, value);
            }
        }

        /// <summary>
        /// Reads the per-side guide colour from the cloud preferences. An unmapped slice value or a
        /// missing preference yields 0.
        /// </summary>
        private uint GetDefaultGuideColour(GMNineSliceData.eSlice _slice)
        {
            uint defColour = 0;
            string prefName = null;
            switch (_slice)
            {
                case GMNineSliceData.eSlice.Left: prefName = "cloud.Sprite Editor.Nineslice.LeftGuideColour"; break;
                case GMNineSliceData.eSlice.Right: prefName = "cloud.Sprite Editor.Nineslice.RightGuideColour"; break;
                case GMNineSliceData.eSlice.Top: prefName = "cloud.Sprite Editor.Nineslice.TopGuideColour"; break;
                case GMNineSliceData.eSlice.Bottom: prefName = "cloud.Sprite Editor.Nineslice.BottomGuideColour"; break;
            }

            if (prefName != null)
            {
                var defColVal = PreferencesManager.Get<Colour>(prefName);
                if (defColVal != null)
                {
                    defColour = defColVal.Value;
                }
            }

            return defColour;
        }

        /// <summary>
        /// Uses the sprite's stored colour whenever it has a nine-slice object, and falls back to
        /// the preference default only when it has none.
        /// </summary>
        private uint GetNinesliceGuideColour(GMNineSliceData.eSlice _slice)
        {
            var nineslice = (this.Resource as GMSprite).nineSlice;
            if (nineslice != null)
            {
                return nineslice.guideColour[(int)_slice];
            }

            return GetDefaultGuideColour(_slice);
        }

        /// <summary>
        /// Returns whether the colour changed, so the calling property raises a change only for
        /// real edits. As with tileMode, the array is reassigned to itself after the in-place
        /// write. Without a nine-slice nothing is stored and false is returned.
        /// </summary>
        private bool SetNinesliceGuideColour(GMNineSliceData.eSlice _slice, uint value)
        {
            var resource = (this.Resource as GMSprite);
            var nineslice = resource.nineSlice;
            if (nineslice != null)
            {
                if (value != nineslice.guideColour[(int)_slice])
                {
                    nineslice.guideColour[(int)_slice] = value;
                    nineslice.guideColour = nineslice.guideColour;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The four colour properties share the get and set helpers above; assigning an equal
        /// colour raises no change.
        /// </summary>
        public uint ninesliceColourLeft
        {
            get
            {
                return GetNinesliceGuideColour(GMNineSliceData.eSlice.Left);
            }
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Left, value))
                {
                    Throw_Change();
                }
            }
        }

        public uint ninesliceColourTop
        {
            get
            {
                return GetNinesliceGuideColour(GMNineSliceData.eSlice.Top);
            }
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Top, value))
                {
                    Throw_Change();
                }
            }
        }

        public uint ninesliceColourRight
        {
            get
            {
                return GetNinesliceGuideColour(GMNineSliceData.eSlice.Right);
            }
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Right, value))
                {
                    Throw_Change();
                }
            }
        }

        public uint ninesliceColourBottom
        {
            get
            {
                return GetNinesliceGuideColour(GMNineSliceData.eSlice.Bottom);
            }
            set
            {
                if (SetNinesliceGuideColour(GMNineSliceData.eSlice.Bottom, value))
                {
                    Throw_Change();
                }
            }
        }

        /// <summary>
        /// Returns 0 when the sprite has no nine-slice. The highlight preference is consulted only
        /// by CreateDefaultNineslice, never by this getter.
        /// </summary>
        public uint ninesliceHighlightColour
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice != null)
                {
                    return nineslice.highlightColour;
                }

                return 0;
            }
            set
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice != null)
                {
                    if (nineslice.highlightColour != value)
                    {
                        nineslice.highlightColour = value;
                        Throw_Change();
                    }
                }
            }
        }

        /// <summary>
        /// Outside is the style reported when no nine-slice object exists.
        /// </summary>
        public GMNineSliceData.eHighlightStyle ninesliceHighlightStyle
        {
            get
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice != null)
                {
                    return nineslice.highlightStyle;
                }

                return GMNineSliceData.eHighlightStyle.Outside;
            }
            set
            {
                var nineslice = (this.Resource as GMSprite).nineSlice;
                if (nineslice != null)
                {
                    if (nineslice.highlightStyle != value)
                    {
                        nineslice.highlightStyle = value;
                        Throw_Change();
                    }
                }
            }
        }
        #endregion

        #region Sequence functions
        /// <summary>
        /// Gives the sprite a new looping sequence of length 1 that points back at the sprite, with
        /// a single "frames" track as its only track. The speed and speed type are then set from
        /// resource settings, and so is the origin preset. Any existing sequence object is
        /// replaced.
        /// </summary>
        public void CreateSequence()
        {
            var resource = (this.Resource as GMSprite);
            resource.sequence = new GMSequence();
            resource.sequence.SetName(resource.name);
            resource.sequence.parent = Resource;
            resource.sequence.project = resource.project;
            resource.sequence.length = 1;
            resource.sequence.playback = eSequencePlayback.Loop;
            resource.sequence.spriteId = resource;

            GMSpriteFramesTrack framesTrack = new GMSpriteFramesTrack();
            framesTrack.parent = resource.sequence;
            framesTrack.name = "frames";

            resource.sequence.tracks = new ResourceList<GMBaseTrack> { framesTrack };

            //Set initial animation speed settings
            ResourceSettings resset = PreferencesManager.Get<ResourceSettings>();
            // These go through the adapter properties, not the sequence directly, so both raise
            // their usual change events. The sequence must already be attached for the writes to
            // take effect, which is why this comes after the assignment above.
            sequencePlaybackSpeedType = resset.Sprite_DefaultSpriteAnimMode;
            sequenceSpeed = resset.Sprite_DefaultSpriteAnimSpeed;
            // Only the preset is stored here. SetSpriteOrigin computes the coordinates when an
            // "origin" change reaches SpriteChanged.
            resource.origin = resset.DefaultSpriteOrigin;
        }

        /// <summary>
        /// Makes the frames track hold exactly one keyframe per sprite frame, in frame order.
        /// Keyframes whose frame no longer exists are removed, missing frames get a new keyframe,
        /// and misplaced ones are swapped into position. All edits go to a copy made by
        /// CloneForUndoable on first need, and the copy is assigned to the track only at the end. A
        /// track that is already consistent is therefore left untouched, and the length is
        /// recomputed only when something changed.
        /// </summary>
        public void SyncSequenceToFrames()
        {
            GMSprite resource = (this.Resource as GMSprite);
            if (resource.sequence == null)
                return;

            if(m_syncing)
            {
                return;
            }

            m_syncing = true;

            List<GMSpriteFrame> frames = resource.frames;
            GMSpriteFramesTrack framesTrack = resource.getFramesTrack();
            KeyframeStore<SpriteFrameKeyframe> keyframes = framesTrack.keyframes;

            bool cloned = false;
            // Clones the track's current store. The cloned flag checks at each use ensure it runs
            // at most once per sync.
            Action CloneKeyframesIfRequired = delegate ()
            {
                keyframes = (KeyframeStore<SpriteFrameKeyframe>)framesTrack.keyframes.CloneForUndoable(framesTrack);
                cloned = true;
            };

            // No frames: the track is reset to an empty store. When the length follows the frame
            // count and the user has not set it, the length also becomes 0.
            if(frames == null || frames.Count == 0)
            {
                keyframes = new KeyframeStore<SpriteFrameKeyframe>();
                framesTrack.keyframes = keyframes;
                
                if(resource.frameCountIsLength && !resource.userSetLength)
                {
                    resource.sequence.length = 0; //0 length causes errors - sprite should not be used.
                }

                m_syncing = false;
                return;
            }
            
            if (keyframes.Keyframes != null)
            {
                // The foreach keeps enumerating the original store's list even after a clone
                // replaces the keyframes variable. The matching entry in the clone is therefore
                // found by id before removal, not by reference.
                foreach(Keyframe<SpriteFrameKeyframe> kf in keyframes.Keyframes)
                {
                    // A keyframe is stale when no sprite frame equals the asset its first value
                    // refers to.
                    if (frames.All(f => f != ((AssetKeyframe)kf.GetValue(0)).Id))
                    {
                        if (!cloned)
                            CloneKeyframesIfRequired();
                        var kf2 = keyframes.Keyframes.Find((_kf) => _kf.id == kf.id);
                        keyframes.Remove(kf2.Key);
                    }
                }
            }

            int index = 0;
            foreach (GMSpriteFrame frame in frames)
            {
                // findFrameById searches the track's current, uncloned store, so a hit is located
                // again by id in the working copy below.
                Keyframe<SpriteFrameKeyframe> kf = framesTrack.findFrameById(frame);
                if (kf == null)
                {
                    if (!cloned)
                        CloneKeyframesIfRequired();

                    //Not existing, so insert new keyframe
                    float key = 0.0f;
                    // Guards index 0 and an index beyond the keyframes present. Otherwise the new
                    // keyframe starts where the previous one ends: a previous key of 2 with length
                    // 1 gives key 3. At index 0, or past the end, the key stays 0.
                    if (index - 1 != -1 && index - 1 < keyframes.Keyframes.Count)
                    {
                        Keyframe<SpriteFrameKeyframe> prevkf = keyframes.Keyframes[index - 1];
                        key = prevkf.Key + prevkf.Length;
                    }
                    // Add is applied to the working copy, which is always the clone by this point.
                    keyframes.Add(key, 0, new SpriteFrameKeyframe(frame));
                }
                else
                {
                    var index2 = keyframes.Keyframes.FindIndex((_kf) => _kf.id == kf.id);
                    // index2 is the keyframe's actual position; when it differs from the frame's
                    // position, the two entries are exchanged.
                    if (index2 != -1 && index2 != index)
                    {
                        if (!cloned)
                            CloneKeyframesIfRequired();

                        //This frame exists, but in the wrong place...
                        if (keyframes.Keyframes.Count <= index)
                            continue;

                        //Swap keys over first
                        var temp = keyframes.Keyframes[index2].Key;
                        // Keys are exchanged before the entries, so each list position keeps its
                        // time slot and only the frame reference moves. Frames A,B against
                        // keyframes B at 0 and A at 1 end as A at 0 and B at 1.
                        keyframes.Keyframes[index2].Key = keyframes.Keyframes[index].Key;
                        keyframes.Keyframes[index].Key = temp;

                        //Swap keyframes
                        var temp2 = keyframes.Keyframes[index2];
                        keyframes.Keyframes[index2] = keyframes.Keyframes[index];
                        keyframes.Keyframes[index] = temp2;
                    }
                }

                ++index;
            }

            // Only a modified clone is written back, followed by a length recalculation from the
            // new keyframes.
            if (cloned)
            {
                framesTrack.keyframes = keyframes;
                resource.UpdateSequenceLengthByFrames(keyframes as KeyframeStore<SpriteFrameKeyframe>);
            }

            m_syncing = false;
        }

        /// <summary>
        /// Sprite size as last seen by SpriteChanged, PostDeserialise or Finalise. UpdateNineSlice
        /// needs the previous size to rescale the guides proportionally after a width or height
        /// change.
        /// </summary>
        private int m_width = 0;
        private int m_height = 0;

        /// <summary>
        /// Created lazily by RegisterMaskWatcher. While it is null, every call forwarded to it is a
        /// no-op.
        /// </summary>
        private CollisionMaskGenerator m_cmaskGenerator = null;

        /// <summary>
        /// Hooked to the sprite's OnDeleted by PauseAutomaticMask, so a sprite deleted while paused
        /// is no longer box-fixed on project save.
        /// </summary>
        public void DeletedSprite(object _sender)
        {
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
        }

        /// <summary>
        /// Runs on project close while a pause is active, and drops both IDE hooks that
        /// PauseAutomaticMask installed.
        /// </summary>
        public void ProjectClosed()
        {
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
            IDE.OnProjectClosed.Remove(ProjectClosed);
        }

        /// <summary>
        /// Recomputes bbox_left/top/right/bottom for any mode other than Manual, writing them with
        /// EventsSuppressed set. FullImage mode, or an empty frame list, gives the full rectangle.
        /// Vector sprites take the union of each frame's vertex bounds, and bitmap sprites merge
        /// the per-frame opaque-area rectangles. Bounds are inclusive pixel indices, so a 64×32
        /// full image becomes 0,0 to 63,31. Any exception is logged as critical and not rethrown.
        /// </summary>
        public void FixBoundingBox()
        {
            GMSprite _sprite = (this.Resource as GMSprite);
            if (_sprite?.frames == null)
            {
                return;
            }

            // When the boundingbox mode is custom, the box should not be changed automatically
            if (_sprite.bboxMode == eBboxMode.Manual)
            {
                return;
            }

            try
            {
                if (_sprite.bboxMode == eBboxMode.FullImage || _sprite.frames.Count == 0)
                {
                    _sprite.EventsSuppressed = true; // keep this change silent
                    _sprite.bbox_left = 0;
                    _sprite.bbox_top = 0;
                    _sprite.bbox_bottom = _sprite.height - 1;
                    _sprite.bbox_right = _sprite.width - 1;
                    _sprite.EventsSuppressed = false;
                    return;
                }

                // Vector bounds come from the shapes' vertex bounds, not from pixels. Frames whose
                // composite is not a GMSpriteVector are skipped.
                if (_sprite.type == eGMSpriteType.Vector)
                {
                    _sprite.EventsSuppressed = true; // keep this change silent

                    float minX = 0;
                    float maxX = 0;
                    float minY = 0;
                    float maxY = 0;

                    bool bFirst = true;

                    foreach (var frame in _sprite.frames)
                    {
                        var frameimg = frame.compositeImage;
                        if (frameimg is GMSpriteVector)
                        {
                            float fminx, fminy, fmaxx, fmaxy;

                            (frameimg as GMSpriteVector).adapter<GMSpriteVectorAdapter>().GetVertexBounds(out fminx, out fminy, out fmaxx, out fmaxy);

                            if (bFirst)
                            {
                                minX = fminx;
                                minY = fminy;
                                maxX = fmaxx;
                                maxY = fmaxy;
                                bFirst = false;
                            }
                            else
                            {
                                if (minX > fminx)
                                {
                                    minX = fminx;
                                }

                                if (minY > fminy)
                                {
                                    minY = fminy;
                                }

                                if (maxX < fmaxx)
                                {
                                    maxX = fmaxx;
                                }

                                if (maxY < fmaxy)
                                {
                                    maxY = fmaxy;
                                }
                            }
                        }
                    }

                    // Minimums are truncated, and maximums are rounded up before subtracting 1 to
                    // make them inclusive: maxX 63.2 becomes 64 − 1 = 63.
                    _sprite.bbox_left = (int)minX;
                    _sprite.bbox_top = (int)minY;
                    _sprite.bbox_bottom = (int)Math.Ceiling(maxY) - 1;
                    _sprite.bbox_right = (int)Math.Ceiling(maxX) - 1;
                    _sprite.EventsSuppressed = false;
                    return;
                }

                List<GMSpriteImage> unloadLater = new List<GMSpriteImage>(_sprite.frames.Count);
                List<irect> rects = new List<irect>(_sprite.frames.Count);
                // A cached mask rectangle is reused only when it was computed for the current
                // collision tolerance.
                var tolerance = _sprite.collisionTolerance;
                foreach (var frame in _sprite.frames)
                {
                    var img = frame.compositeImage;
                    var imgAdapter = img.adapter<GMSpriteImageAdapter>();

                    irect r = null;
                    // On a cache miss the rectangle is recomputed from the texture and stored on
                    // the image adapter, together with the tolerance it was computed for. Frames
                    // without a texture contribute nothing.
                    if (imgAdapter.maskData == null || imgAdapter.maskDataTolerance != tolerance)
                    {
                        var texture = imgAdapter.GetTexture();
                        if (texture == null)
                            continue;

                        // Textures that were not loaded are reloaded just for this measurement and
                        // recorded in unloadLater, so they return to the unloaded state after the
                        // loop.
                        if (!texture.IsLoaded)
                        {
                            // Fixes IDESE-2079.  This is a fairly heavyweight operation, but sequence frames should not be loaded
                            // for troll sprites (they can be removed in Refresh())
                            img.adapter<GMSpriteBitmapAdapter>().Reload();
                            unloadLater.Add(img);
                        }

                        r = imgAdapter.maskData = SpriteMaskHelper.GetTextureBounds(tolerance, texture);
                        imgAdapter.maskDataTolerance = (int)tolerance;
                    }
                    else
                    {
                        r = imgAdapter.maskData;
                    }

                    // A null rectangle adds nothing to the union.
                    if (r != null)
                    {
                        rects.Add(r);
                    }
                }

                _sprite.EventsSuppressed = true; //keep this change silent

                //then create our bounding box
                irect oldBbox = new irect(
                    _sprite.bbox_left,
                    _sprite.bbox_top,
                    _sprite.bbox_right,
                    _sprite.bbox_bottom
                );
                
                // All rectangles are merged into one covering box. When no frame produced one, the
                // full image is used, as in the FullImage case.
                if (rects.Count > 0)
                {
                    var r = irect.MergeRects(rects);

                    _sprite.bbox_left = r.left;
                    _sprite.bbox_top = r.top;
                    _sprite.bbox_bottom = r.bottom;
                    _sprite.bbox_right = r.right;
                }
                else
                {
                    _sprite.bbox_left = 0;
                    _sprite.bbox_top = 0;
                    _sprite.bbox_bottom = _sprite.height - 1;
                    _sprite.bbox_right = _sprite.width - 1;
                }
                
                _sprite.EventsSuppressed = false;


                irect newBbox = new irect(_sprite.bbox_left, _sprite.bbox_top, _sprite.bbox_right, _sprite.bbox_bottom);
                // Collision masks are dirtied only when the box actually moved. The bbox writes
                // above were made with events suppressed, so the mask generator learns of them
                // only through this call.
                if (!oldBbox.Equals(newBbox))
                {
                    m_cmaskGenerator?.DirtyCollisionMasks();          
                }

                foreach (var img in unloadLater)
                {
                    // remove the images if they had not previously been loaded, otherwise we can OOM when performing multiple sprite operations,
                    // for example IDESE-3290, which reauthors over 1600 sprites, resulting in CPU memory usage that constantly grows.
                    //
                    img.adapter<GMSpriteBitmapAdapter>().Unload();
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, e.ToString());
            }
        }

        /// <summary>
        /// Entry point used by change handling. It does nothing while automatic masking is paused;
        /// in that state the project-saving hook installed by PauseAutomaticMask calls
        /// AutoFixMask_Internal instead.
        /// </summary>
        public void AutoFixMask()
        {
            if(m_autoMaskPaused)
            {
                return;
            }

            AutoFixMask_Internal();
        }

        /// <summary>
        /// Unlike AutoFixMask, this ignores the pause flag. It makes the same Manual check that
        /// FixBoundingBox makes again.
        /// </summary>
        public void AutoFixMask_Internal()
        {
            var _sprite = (this.Resource as GMSprite);
            if(_sprite.bboxMode == eBboxMode.Manual)
            {
                return;
            }

            FixBoundingBox();
        }

        /// <summary>
        /// Rescales a pair of guides in proportion when the width or height changes, going through
        /// the guide properties so clamping and overlap correction still apply. Width 64 → 128 with
        /// left 16 and right 8: left becomes round(0.25 × 128) = 32 and right round(0.125 × 128) =
        /// 16. Math.Round rounds exact halves to the even neighbour, so 2.5 becomes 2.
        /// </summary>
        private void UpdateNineSlice(string _property, int _prevWidth, int _prevHeight)
        {
            var resource = (this.Resource as GMSprite);
            var nineslice = resource.nineSlice;

            if (nineslice != null)
            {
                if (_property == "width")
                {
                    if (resource.width != _prevWidth)
                    {
                        //Adjust nine slice values to keep it roughly the same size / position
                        float propL = (float)nineslice.left / _prevWidth;
                        float propR = (float)nineslice.right / _prevWidth;
                        ninesliceLeft = (int)Math.Round(propL * resource.width);
                        ninesliceRight = (int)Math.Round(propR * resource.width);
                    }
                }
                else if (_property == "height")
                {
                    if (resource.height != _prevHeight)
                    {
                        //Adjust nine slice values to keep it roughly the same size / position
                        float propT = (float)nineslice.top / _prevHeight;
                        float propB = (float)nineslice.bottom / _prevHeight;
                        ninesliceTop = (int)Math.Round(propT * resource.height);
                        ninesliceBottom = (int)Math.Round(propB * resource.height);
                    }
                }
            }
        }

        /// <summary>
        /// Central handler for the sprite's change notifications, installed by the constructor.
        /// Frames-track keyframe edits become a length update. Otherwise it dispatches on the
        /// property name to recomposite, generate a preview, regenerate SVG geometry, rescale the
        /// nine-slice, reapply an origin preset, fix the bounding box, sync keyframes or rewire the
        /// sequence watcher. Every property that reaches the end, handled or not, is then passed to
        /// the collision-mask generator if one exists.
        /// </summary>
        public void SpriteChanged(object _sender, string _property)
        {
            var resource = (this.Resource as GMSprite);

            // While the project is still loading, all notifications are ignored, including those
            // the mask generator would otherwise receive.
            if (ProjectInfo.IsLoading)
                return;

            //Sequence track changes
            if (_sender is GMSpriteFramesTrack)
            {
                // Track notifications return early, so they never reach the switch or the mask
                // generator; only a "keyframes" change updates the length.
                if (_property == "keyframes")
                {
                    var track = (GMSpriteFramesTrack)_sender;
                    resource.UpdateSequenceLengthByFrames(track.keyframes);
                }
                return;
            }

            switch (_property)
            {
                // Both settings affect how frames are composited, so every frame is recomposited.
                // That ends in an AutoFixMask unless masking is paused.
                case "preMultiplyAlpha":
                case "edgeFiltering":
                    RecompositeFrames();
                    break;

                // Precision matters to SWF and vector sprites in different ways: SWF needs the
                // external preview rebuilt, while vector frames need their SVG geometry
                // regenerated.
                case "swfPrecision":
                    if (resource.type == eGMSpriteType.SWF)
                    {
                        GeneratePreview(true);
                    }
                    else if (resource.type == eGMSpriteType.Vector)
                    {
                        Regenerate();
                    }
                    break;

                case "vectorHiddenGeoClipped":
                    if (resource.type == eGMSpriteType.Vector)
                    {
                        Regenerate();
                    }
                    break;

                case "width":
                case "height":
                    {
                        // Must run before m_width and m_height are refreshed, because the rescale
                        // divides by the previous size.
                        UpdateNineSlice(_property, m_width, m_height);

                        m_width = resource.width;
                        m_height = resource.height;

                        // A preset origin is reapplied against the new size, so MiddleCentre on a
                        // sprite grown to 100 wide moves xorigin to 50. The lock is lifted only
                        // for this call, so even a locked origin follows its preset; the previous
                        // lock state is then restored.
                        if (resource.origin != eOrigin.Custom)
                        {
                            var prevlock = this.lockOrigin;
                            this.lockOrigin = false;
                            SetSpriteOrigin(resource.origin);
                            this.lockOrigin = prevlock;
                        }

                        if (_property != "origin")
                        {
                            AutoFixMask();
                        }

                        break;
                    }
                // Changing the preset itself recomputes the coordinates, again with the lock
                // lifted for the call.
                case "origin":
                    {
                        if (resource.origin != eOrigin.Custom)
                        {
                            var prevlock = this.lockOrigin;
                            this.lockOrigin = false;
                            SetSpriteOrigin(resource.origin);
                            this.lockOrigin = prevlock;
                        }

                        if (_property != "origin")
                        {
                            AutoFixMask();
                        }
                        break;
                    }

                case "xorigin":
                case "yorigin":
                    {
                        // A hand-edited origin is classified back into a preset, or Custom, by
                        // UpdateSpriteOrigin.
                        UpdateSpriteOrigin();
                    }
                    break;

                case "frames":
                    {
                        // The bounding box is refitted to the new frame list, and the frames track
                        // is brought in line with it.
                        AutoFixMask();
                        SyncSequenceToFrames();
                    }
                    break;

                case "layers":
                    {
                        // Layer info is refreshed from the new layer list before the bounding box
                        // is refitted.
                        resource.UpdateLayerInfo();
                        AutoFixMask();
                    }
                    break;
                case "bboxMode":
                case "collisionKind":
                case "collisionTolerance":
                case "type":
                    {
                        AutoFixMask();
                    }
                    break;

                case "sequence":
                    {
                        // Moves the subscription from the previously remembered sequence to the
                        // new one, so OnSequenceChanged keeps receiving changes after the sprite's
                        // sequence object is replaced. A null new sequence leaves nothing watched.
                        var oldSeq = m_sequenceId;
                        oldSeq?.StopWatchingForChange(OnSequenceChanged);

                        m_sequenceId = resource.sequence;
                        if (resource.sequence != null)
                        {
                            resource.sequence.StartWatchingForChange(OnSequenceChanged);
                        }
                    }
                    break;
                
                case "name":
                    {
                        // Keeps the sequence's name matching the sprite's after a rename.
                        if (resource.sequence != null)
                        {
                            resource.sequence.SetName(resource.name);
                        }
                    }
                    break;
            }


            // Forwarded after all local handling, so mask regeneration sees any bounding box that
            // AutoFixMask has already updated.
            m_cmaskGenerator?.SpriteOnChange(_sender, _property);
        }

        /// <summary>
        /// Re-raises sequence changes as adapter property changes. Origin and lock keep their
        /// names, "length" becomes "sequenceLength", and anything else gets a "sequence." prefix,
        /// so "playbackSpeed" is raised as "sequence.playbackSpeed". Notifications whose sender is
        /// a GMSprite are ignored.
        /// </summary>
        private void OnSequenceChanged(object _sender, string _property)
        {
            if (_sender is GMSprite)
                return;

            if (_property == "xorigin")
            { 
                Throw_Change("xorigin", null);
                return;
            }
            else if (_property == "yorigin")
            {
                Throw_Change("yorigin", null);
                return;
            }
            else if (_property == "lockOrigin")
            {
                Throw_Change("lockOrigin", null);
                return;
            }
            else if (_property == "length")
            {
                Throw_Change("sequenceLength", null);
                return;
            }
            else
            {
                Throw_Change("sequence." + _property);
            }
        }


        #endregion

        #region Image functions
        /// <summary>
        /// Replaces the sprite's images with the frames cut from one strip image. The project
        /// watcher ignores the sprite while the old files are removed. The layer list is then
        /// rebuilt with one layer and an empty frame list, the size is taken from the frames,
        /// AddImages fills them, and the bounding box is refitted. Returns false without touching
        /// the sprite when the strip yields no frames.
        /// </summary>
        public bool ImportImageStrip(TelvoTia _image, StripImportParams _params)
        {
            IReadOnlyList<TelvoTia> frames = TelvoTia.GetStripFrames(_image, _params);

            if (frames.Count == 0)
                return false;

            var self = (GMSprite)this.Resource;
            GMProject project = self.project;
            project.Watcher.IgnoreResource(self);

            CleanUpImageFiles();

            // Clearing the layers before AddLayer starts the layer list from nothing, so the
            // rebuilt sprite has exactly one layer.
            self.layers = null;
            self.AddLayer();
            self.frames = new ResourceList<GMSpriteFrame>();

            int w, h;
            TelvoTia.GetDimensions(frames, out w, out h);

            self.width = w;
            self.height = h;

            AddImages(frames);

            FixBoundingBox();

            project.Watcher.UnignoreResource(self);

            FileIO.RequestProjectSave(null);

            return true;
        }

        /// <summary>
        /// Sets the sprite size to the ceiling of the largest shape maxX and maxY over all vector
        /// frames. Shape minimums are not subtracted, so a shape spanning x 10..50.4 still yields
        /// width 51. Returns false only for non-vector sprites; a vector sprite with no usable
        /// shapes keeps its size and still returns true.
        /// </summary>
        private bool CalculateSpriteDimensionsFromVectorFrames()
        {
            var _sprite = (this.Resource as GMSprite);
            if (_sprite.type != eGMSpriteType.Vector)
                return false;

            if (_sprite.frames != null && _sprite.frames.Count > 0)
            {
                bool bFrames = true;

                float width = 0;
                float height = 0;

                for (int i = 0; i < _sprite.frames.Count; i++)
                {
                    if (_sprite.frames[i] != null)
                    {
                        var v = _sprite.frames[i].compositeImage as GMSpriteVector;
                        if (v != null)
                        {
                            if (v.shape != null)
                            {
                                if (bFrames)
                                {
                                    width = v.shape.maxX;
                                    height = v.shape.maxY;
                                    bFrames = false;
                                }
                                else
                                {
                                    if (v.shape.maxX > width)
                                    {
                                        width = v.shape.maxX;
                                    }
                                    if (v.shape.maxY > height)
                                    {
                                        height = v.shape.maxY;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!bFrames)
                {
                    _sprite.width = (int)Math.Ceiling(width);
                    _sprite.height = (int)Math.Ceiling(height);
                }
            }

            return true;
        }

        /// <summary>
        /// SVG files imported as vectors are sliced into frames from one shared source shape inside
        /// a source-control action. The bounding-box fix and preview generation are deferred until
        /// that action completes and two post-layout passes have run. Any other file is loaded as a
        /// bitmap and handed to the overload above. False means the file could not be read or its
        /// extension is unsupported.
        /// </summary>
        public bool ImportImageStrip(String _filename, StripImportParams _params, bool _importAsVector)
        {
            // Lower-cased, so ".SVG" and ".svg" are treated alike.
            String fileExtension = RalvoVel.GetExtension(_filename).ToLower();

            if (fileExtension == ".svg" && _importAsVector)
            {
                var self = (this.Resource as GMSprite);

                GMProject project = self.project;
                SourceControlAction action = new SourceControlAction("Sprite editor import files");

                // The type is set to Vector before any frames are created for the new import.
                self.type = eGMSpriteType.Vector;

                project.Watcher.IgnoreResource(self);

                CleanUpImageFiles();

                self.layers = null;
                self.AddLayer();
                self.frames = new ResourceList<GMSpriteFrame>();

                bool b = AddVectorStripImage(_filename, _params, action);

                CalculateSpriteDimensionsFromVectorFrames();

                // DoEveryTime registers the handler for each completion of the action. The two
                // nested OnPostLayout.DoOnce calls push the work two layout passes later.
                action.OnCompleted.DoEveryTime((_desc, _userdata) =>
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
                });
                action.End();

                return b;
            }

            TelvoTia image = TelvoTia.FromFilename(_filename);
            if (image == null)
                return false;

            // A readable file whose extension TelvoTia does not list as supported is rejected
            // before any sprite data is cleared. A supported one makes the sprite a bitmap.
            var resource = (this.Resource as GMSprite);
            if (TelvoTia.HasSupportedExtension(fileExtension))
                resource.type = eGMSpriteType.Bitmap;
            else
                return false;

            return ImportImageStrip(image, _params);
        }

        /// <summary>
        /// Deletes from the sprite's folder every composite image, the whole layers folder, and all
        /// shared source files, emptying the sprite's source list. Then, per frame, it deletes the
        /// frame's composite unless the frame is backed by a shared source, always deletes its
        /// vector file, and clears the frame's source list. The frames themselves stay in the list;
        /// callers replace it afterwards.
        /// </summary>
        private void CleanUpImageFiles()
        {
            GMSprite mSprite = (this.Resource as GMSprite);
            GMProject project = mSprite.project;

            string[] compositePaths = mSprite.GetCompositePaths();

            for (int i = 0; i < compositePaths.Length; ++i)
            {
                mSprite.ResFS_DeleteFile(compositePaths[i]);
            }

            mSprite.ResFS_DeleteFolder("layers");

            foreach (string sourceFile in mSprite.sourceResourceFiles)
            {
                mSprite.ResFS_DeleteFile(sourceFile);
            }

            mSprite.sourceResourceFiles.Clear();

            if (mSprite.frames != null && mSprite.frames.Any())
            {
                for (int i = 0; i < mSprite.frames.Count; ++i)
                {
                    GMSpriteFrame frame = mSprite.frames[i];

                    // Frames cut from a shared source have no composite of their own, so only
                    // frames without source files delete one.
                    if (frame.sourceResourceFiles == null || frame.sourceResourceFiles.Count == 0)
                    {
                        frame.ResFS_DeleteFile(frame.GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile.COMPSITE)[0]);
                    }

                    frame.ResFS_DeleteFile(frame.GetAssociatedFilesAsGMSpriteRelativePaths(eSpriteAssociatedFile.VECTOR)[0]);

                    if (mSprite.frames[i].sourceResourceFiles != null)
                    {
                        mSprite.frames[i].sourceResourceFiles.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Turns each file into one or more vector frames. A name ending in _strip plus digits,
        /// such as "walk_strip4.svg", yields that many frames cut in equal horizontal slices from
        /// one shared source shape; other files yield one frame. A file used by more than one frame
        /// is copied once into the sprite's source files under a GUID name, while a single-use file
        /// is saved as that frame's own composite. Unreadable files add no frames.
        /// Unsupported-element messages become one warning per source file plus a verbose console
        /// line.
        /// </summary>
        public bool AddVectorImages(IReadOnlyList<String> _filenames, SourceControlAction _action)
        {
            var _sprite = (this.Resource as GMSprite);

            var vectorFileInfos = new List<VectorFileInfo>();

            foreach (String fileName in _filenames)
            {
                int totalFrames = 1;

                String key = RalvoVel.GetFileNameWithoutExtension(fileName);
                // The digits are read from after the last "_strip". The regex requires them to run
                // to the end of the name, so "walk_strip" and "walk_strip4b" stay single-frame,
                // while "walk_strip12" gives 12.
                int strippos = key.LastIndexOf("_strip");
                if (strippos >= 0)
                {
                    if (Regex.Match(key, "_strip[0-9]+$").Success)
                    {
                        int frameCount = 0;
                        String strippedFrameCount = key.Substring(strippos + 6);
                        // If TryParse fails, for example on a number too large for Int32, the
                        // count stays at 1.
                        if (Int32.TryParse(strippedFrameCount, out frameCount))
                        {
                            totalFrames = frameCount;
                        }
                    }
                }

                for (int i = 0; i < totalFrames; ++i)
                {
                    var vectorFileInfo = new VectorFileInfo();

                    vectorFileInfo.filename = fileName;
                    vectorFileInfo.frameIndex = i;
                    vectorFileInfo.totalFrames = totalFrames;

                    vectorFileInfos.Add(vectorFileInfo);
                }
            }

            // Mark each entry if it refers to the same file, so that we can link them up
            var sourceFiles = new List<String>();
            // Parallel lists indexed by distinct file: the names in first-seen order, and how many
            // frame entries reference each. sourceFileIndexMap then maps every frame entry to its
            // file's index.
            var sourceFileReferenceCounts = new List<int>();

            var sourceFileIndexMap = new List<int>();

            foreach (VectorFileInfo vectorFileInfo in vectorFileInfos)
            {
                int sourceIndex = sourceFiles.IndexOf(vectorFileInfo.filename);
                if (sourceIndex == -1)
                {
                    sourceFiles.Add(vectorFileInfo.filename);
                    sourceFileReferenceCounts.Add(1);
                    sourceIndex = sourceFiles.Count - 1;
                }
                else
                {
                    ++sourceFileReferenceCounts[sourceIndex];
                }

                sourceFileIndexMap.Add(sourceIndex);
            }

            for (int i = 0; i < vectorFileInfos.Count; ++i)
            {
                // sourceFileIndex stays −1 for a file referenced once. This decides below whether
                // a frame gets its own saved copy or shares the source. The same file named twice
                // in the input also counts as shared.
                if (sourceFileReferenceCounts[sourceFileIndexMap[i]] > 1)
                {
                    vectorFileInfos[i].sourceFileIndex = sourceFileIndexMap[i];
                }
            }

            var sourceFilenames = new List<String>();
            var sourceFileContents = new List<byte[]>();
            var unsupportedSVGElementsMessages = new List<String>();
            var verboseUnsupportedSVGElementsMessages = new List<String>();

            for (int i = 0; i < sourceFiles.Count; ++i)
            {
                String fileName = sourceFiles[i];

                String ext = FileIO.GetExtension(fileName);
                // A fresh GUID keeps the project copy's name unique while preserving the original
                // extension. The name is generated even for a file that later proves unreadable.
                String filenameRemoteZ = string.Format("{0}{1}", Guid.NewGuid().ToString(), ext);

                sourceFilenames.Add(filenameRemoteZ);
                sourceFileContents.Add(null);
                unsupportedSVGElementsMessages.Add(null);
                verboseUnsupportedSVGElementsMessages.Add(null);

                // A missing file leaves a null entry in sourceFileContents, which later means no
                // frame is added for any entry that maps to it.
                if (FileSystem.FileExists(fileName).wait() == FileError.OK)
                {
                    // Load the whole of subsequent files, if there are any
                    sourceFileContents[i] = File.ReadAllBytes(fileName);

                    // If we're reading multiple frames in from a single source file, copy it into the project straight away
                    if (sourceFileReferenceCounts[i] > 1)
                    {
                        _sprite.sourceResourceFiles.Add(filenameRemoteZ);

                        String path = _sprite.GetSourceResourceFilePath(filenameRemoteZ);
                        _action.SaveBinaryFile(path, sourceFileContents[i]);

                        // Create the source GMShape
                        var _shape = new GMShape();

                        // The shared shape is parsed once here and cached in sourceGMShapes under
                        // the GUID name; the frames below look it up by that key.
                        if (GMSpriteVectorAdapter.Create(_sprite, _shape, sourceFileContents[i], path, _sprite.swfPrecision, _sprite.vectorHiddenGeoClipped))
                        {
                            _sprite.sourceGMShapes.Add(filenameRemoteZ, _shape);

                            var _shapeAdapter = _shape.adapter<GMShapeAdapter>();
                            if (_shapeAdapter.m_SVGFile.UnsupportedSVGElementsMessage != null)
                            {
                                String message = _shapeAdapter.m_SVGFile.UnsupportedSVGElementsMessage;
                                unsupportedSVGElementsMessages[i] = message;
                            }

                            if (_shapeAdapter.m_SVGFile.VerboseUnsupportedSVGElementsMessage != null)
                            {
                                String message = _shapeAdapter.m_SVGFile.VerboseUnsupportedSVGElementsMessage;
                                verboseUnsupportedSVGElementsMessages[i] = message;
                            }
                        }
                    }
                }
                else
                {
                    sourceFileContents[i] = null;
                }
            }

            for (int i = 0; i < vectorFileInfos.Count; ++i)
            {
                VectorFileInfo vectorFileInfo = vectorFileInfos[i];

                // If we could not load the file, then do not add a frame to the sprite for it
                if (sourceFileContents[sourceFileIndexMap[i]] != null)
                {
                    // Frames are appended in input order, so the slices of one strip appear
                    // consecutively.
                    GMSpriteFrame frame = _sprite.AddFrame();
                    if (vectorFileInfo.sourceFileIndex >= 0)
                    {
                        frame.sourceResourceFiles.Add(sourceFilenames[vectorFileInfo.sourceFileIndex]);
                    }

                    String path = frame.GetAssociatedFilePath(eSpriteAssociatedFile.COMPSITE)[0];
                    String path2 = frame.GetAssociatedFilePath(eSpriteAssociatedFile.VECTOR)[0];

                    byte[] fileContents = sourceFileContents[sourceFileIndexMap[i]];

                    // If the source resource is unique, then save it into the project, and reference it in the frame
                    if (vectorFileInfo.sourceFileIndex == -1)
                    {
                        // Unique sources are saved at the frame's composite path. Shared sources
                        // were already saved once under the sprite.
                        _action.SaveBinaryFile(path, fileContents);
                    }

                    if (frame.compositeImage != null && (frame.compositeImage as GMSpriteVector) != null)
                    {
                        // If we're using the shape for an image strip, we can create the shape image from the shape for this frame
                        GMShape _shape = null;

                        // A frame of a shared source looks up the cached shape by its first source
                        // file name. If that parse failed there is no entry, and the frame falls
                        // through to building from the whole file contents.
                        if (frame.sourceResourceFiles != null && frame.sourceResourceFiles.Count > 0 && _sprite.sourceGMShapes.TryGetValue(frame.sourceResourceFiles[0], out _shape))
                        {
                            if (_shape != null)
                            {
                                // Calculate the region covered by this frame in the image strip - from left to right across the image, in equal slices                        
                                float imageStripWidth = (_shape.maxX - _shape.minX) / vectorFileInfo.totalFrames;

                                // Slices are equal and run left to right: a shape from minX 0 to
                                // maxX 400 split into 4 frames gives a slice width of 100, so
                                // frameIndex 2 covers x 200 to 300 at the shape's full height.
                                float minx = _shape.minX + vectorFileInfo.frameIndex * imageStripWidth;
                                float maxx = minx + imageStripWidth;

                                (frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().CreateFromSourceShape(path2, true, minx, _shape.minY, maxx, _shape.maxY);
                            }
                        }
                        else if ((frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().Create(fileContents, _sprite.swfPrecision, _sprite.vectorHiddenGeoClipped, path2))
                        {
                            var vector = frame.compositeImage as GMSpriteVector;

                            if (vector.shape != null && vector.shape.adapter<GMShapeAdapter>().HasSVGFile())
                            {
                                var _shapeAdapter = vector.shape.adapter<GMShapeAdapter>();
                                if (_shapeAdapter.m_SVGFile.UnsupportedSVGElementsMessage != null)
                                {
                                    String message = _shapeAdapter.m_SVGFile.UnsupportedSVGElementsMessage;
                                    // Messages from per-frame parsing are stored by source file
                                    // index. Several frames of one file overwrite the same slot
                                    // and produce a single warning.
                                    unsupportedSVGElementsMessages[sourceFileIndexMap[i]] = message;
                                }

                                if (_shapeAdapter.m_SVGFile.VerboseUnsupportedSVGElementsMessage != null)
                                {
                                    String message = _shapeAdapter.m_SVGFile.VerboseUnsupportedSVGElementsMessage;
                                    verboseUnsupportedSVGElementsMessages[sourceFileIndexMap[i]] = message;
                                }
                            }
                        }
                    }
                }
            }

            // Put any error messages into dialogs
            for (int i = 0; i < unsupportedSVGElementsMessages.Count; ++i)
            {
                if (unsupportedSVGElementsMessages[i] != null)
                {
                    MessageDialog.ShowWarning("Dialog_Warning", "SpriteEditor_UnsupportedSVGElements", new string[] { unsupportedSVGElementsMessages[i] });
                }
            }

            for (int i = 0; i < verboseUnsupportedSVGElementsMessages.Count; ++i)
            {
                if (verboseUnsupportedSVGElementsMessages[i] != null)
                {
                    // The verbose console line is formatted with the first requested file name,
                    // whichever source produced the message.
                    StudioConsole.WriteLine(string.Format(Language.GetString("SpriteEditor_UnsupportedSVGElementsVerbose", _filenames.First(), verboseUnsupportedSVGElementsMessages[i])));
                }
            }

            // Returns true however many of the files were loaded or parsed.
            return true;
        }

        /// <summary>
        /// Copies one SVG into the sprite's source files under a GUID name, parses it into a cached
        /// shared shape, and adds one frame per rectangle that TelvoTia.GetStripFrameRects returns.
        /// Each frame is built from its own sub-rectangle of the shape. Returns false with no
        /// frames added when the file is missing or the shape cannot be created. Returns false with
        /// frames added when any single frame fails to build.
        /// </summary>
        public bool AddVectorStripImage(String _filename, StripImportParams _params, SourceControlAction _action)
        {
            bool bSpriteCreated = false;

            var _sprite = (this.Resource as GMSprite);

            byte[] imageBuffer = null;

            String unsupportedSVGElementsMessage = null;
            String verboseUnsupportedSVGElementsMessage = null;

            String ext = FileIO.GetExtension(_filename);

            String filenameRemoteZ = string.Format("{0}{1}", Guid.NewGuid().ToString(), ext);

            GMShape _shape = null;

            // Copy the image into the project, since we are using the source in a strip image, and therefore we need to reference
            // to the same file for each frame
            if (FileSystem.FileExists(_filename).wait() == FileError.OK)
            {
                imageBuffer = File.ReadAllBytes(_filename);
                   
                _sprite.sourceResourceFiles.Add(filenameRemoteZ);

                String path = _sprite.GetSourceResourceFilePath(filenameRemoteZ);
                _action.SaveBinaryFile(path, imageBuffer);

                // Create the source GMShape
                _shape = new GMShape();

                bSpriteCreated = GMSpriteVectorAdapter.Create(_sprite, _shape, imageBuffer, path, _sprite.swfPrecision, _sprite.vectorHiddenGeoClipped);
                if (bSpriteCreated)
                {
                    _sprite.sourceGMShapes.Add(filenameRemoteZ, _shape);
                                        
                    var _shapeAdapter = _shape.adapter<GMShapeAdapter>();
                    if (_shapeAdapter.m_SVGFile.UnsupportedSVGElementsMessage != null)
                    {
                        unsupportedSVGElementsMessage = _shapeAdapter.m_SVGFile.UnsupportedSVGElementsMessage;
                    }

                    if (_shapeAdapter.m_SVGFile.VerboseUnsupportedSVGElementsMessage != null)
                    {
                        verboseUnsupportedSVGElementsMessage = _shapeAdapter.m_SVGFile.VerboseUnsupportedSVGElementsMessage;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            bool b = true;
            // GetStripFrameRects receives the shape's width and height rounded up, so a 400.2 by
            // 100 shape is laid out as 401 by 100.
            if(_shape != null)
            { 
                // Calculate the region covered by each frame in the image strip - from left to right across the image, in equal slices
                foreach (irect boundsByFrame in TelvoTia.GetStripFrameRects(_params, (int)Math.Ceiling(_shape.maxX - _shape.minX), (int)Math.Ceiling(_shape.maxY - _shape.minY)))
                {
                    if (b)
                    {
                        bSpriteCreated = true;
                    }

                    GMSpriteFrame frame = _sprite.AddFrame();
                    // Every frame references the same source by its GUID name, which is how
                    // Refresh and Regenerate later find the shared shape again.
                    frame.sourceResourceFiles.Add(filenameRemoteZ);

                    String compositePath = frame.GetAssociatedFilePath(eSpriteAssociatedFile.COMPSITE)[0];
                    String vectorPath = frame.GetAssociatedFilePath(eSpriteAssociatedFile.VECTOR)[0];

                    if (frame.compositeImage != null && (frame.compositeImage as GMSpriteVector) != null)
                    {
                        if (!(frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().CreateFromSourceShape(vectorPath, true, boundsByFrame.left, boundsByFrame.top, boundsByFrame.right, boundsByFrame.bottom))
                        {
                            bSpriteCreated = false;
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            // Put any error messages into dialogs
            if (unsupportedSVGElementsMessage != null)
            {
                MessageDialog.ShowWarning("Dialog_Warning", "SpriteEditor_UnsupportedSVGElements", new string[] { unsupportedSVGElementsMessage });
            }

            if(verboseUnsupportedSVGElementsMessage != null)
            {
                StudioConsole.WriteLine(string.Format(Language.GetString("SpriteEditor_UnsupportedSVGElementsVerbose", _filename, verboseUnsupportedSVGElementsMessage)));
            }

            return bSpriteCreated;
        }

        /// <summary>
        /// Convenience overload without preloaded images.
        /// </summary>
        public bool ImportImageFiles(IReadOnlyList<String> _filenames, bool _asVector)
        {
            return ImportImageFiles(_filenames, null, _asVector);
        }

        /// <summary>
        /// Replaces the sprite's contents with imported files, choosing the sprite type from the
        /// first file's name: SVG when importing as vectors with the "svg" feature on, a
        /// TelvoTia-supported image, .swf, or .json for Spine. The work happens in the local
        /// function ImportFiles, so the sprite's undo history is cleared afterwards whatever it
        /// returns. Returns false for an empty list, an unrecognised first file, or any failure
        /// path inside.
        /// </summary>
        public bool ImportImageFiles(IReadOnlyList<String> _filenames, Dictionary<String, TelvoTia> _yyImages, bool _importAsVectors)
        {
            if (!_filenames.Any())
                return false;

            var self = (this.Resource as GMSprite);

            bool ImportFiles()
            {
                GMProject project = self.project;

                SourceControlAction action = new SourceControlAction("Sprite editor import files");

                var prevType = self.type;

                String lcFilename = _filenames[0].ToLower();

                // Only the first name decides the type. For bitmaps the remaining names are still
                // loaded one by one below, while SWF and Spine use only the first file.
                if (_importAsVectors && lcFilename.EndsWith(".svg") && IDE.IsFeatureEnabled("svg"))
                    self.type = eGMSpriteType.Vector;
                else if (TelvoTia.HasSupportedExtension(lcFilename))
                    self.type = eGMSpriteType.Bitmap;
                else if (lcFilename.EndsWith(".swf"))
                    self.type = eGMSpriteType.SWF;
                else if (lcFilename.EndsWith(".json"))
                    self.type = eGMSpriteType.SPINE;
                else
                    return false;

                // On success the bitmap path unignores the resource only when the action
                // completes.
                project.Watcher.IgnoreResource(self);

                // The existing files are removed and the layers rebuilt before any new file is
                // read.
                CleanUpImageFiles();
                
                self.layers = null;
                self.AddLayer();
                
                switch (self.type)
                {
                    case eGMSpriteType.Bitmap:
                        {
                            int w = 0, h = 0;
                            String fn = "";
                            bool b = true;
                            List<TelvoTia> frames = new List<TelvoTia>();
                            // Names are macro-expanded before lookup, so _yyImages must be keyed
                            // by expanded paths; a miss falls back to loading the file from disk.
                            foreach (String file in _filenames.Select(MacroExpansion.Expand))
                            {
                                TelvoTia image = null;
                                if (_yyImages != null)
                                    _yyImages.TryGetValue(file, out image);
                                if (image == null)
                                    image = TelvoTia.FromFilename(file);

                                if (image != null)
                                {
                                    int framecount;
                                    // The frame count comes from the file name and the image
                                    // width. A NotStrip result shows a dialog with the width,
                                    // height and count as tokens, and the image is then imported
                                    // as a single frame.
                                    FrameCountResult result = TelvoTiaUtils.GetStripFrameCount(file, image.Width, out framecount);
                                    if (result == FrameCountResult.NotStrip)
                                    {
                                        String title = "ErrorDialog";
                                        ConfirmDialog.ConfirmDialogResult resultClosure = dialogResult => { };
                                        String message = "CannotImportStripImageError_Message";
                                        String defButton = "CannotImportStripImageError_Title";
                                        bool escapeCancels = true;
                                        int timeoutSeconds = -1;
                                        String[] tokens = new String[] { image.Width.ToString(), image.Height.ToString(), framecount.ToString() };
                                        ConfirmDialog.ShowDialog(title, resultClosure, message, defButton, null, escapeCancels, timeoutSeconds, tokens);
                                        framecount = 1;
                                    }
                                    // CreateStripImage drops oversize frames, clearing b and
                                    // reporting their size. fn then holds the last file that had
                                    // one, for the deferred size error.
                                    frames.AddRange(CreateStripImage(image, framecount, ref w, ref h, ref b));
                                    if(!b)
                                    {
                                        fn = file;
                                    }
                                }
                                else
                                {
                                    // One unreadable file aborts the whole import, restoring the
                                    // previous type and un-ignoring the sprite.
                                    MessageDialog.ShowWarning("TelvoTia_UnknownFileFormat", "TelvoTia_UnknownFileFormat_Detail", new string[] { file });
                                    self.type = prevType;
                                    project.Watcher.UnignoreResource(self);
                                    return false;
                                }
                            }

                            if(!b)
                            {
                                WindowManager.OnPostLayout.DoOnce(
                                    delegate()
                                    {
                                        TextureHelper.ShowMaxTextureSizeExceededError(w, h, fn);
                                    });
                            }

                            // Every frame was oversize, so nothing is imported and the previous
                            // type is restored.
                            if (!frames.Any())
                            {
                                self.type = prevType;
                                project.Watcher.UnignoreResource(self);
                                return false;                            
                            }

                            self.frames = new ResourceList<GMSpriteFrame>();

                            int width, height;
                            // The size comes from TelvoTia.GetDimensions over all frames together;
                            // AddImages resizes any frame that does not match it.
                            TelvoTia.GetDimensions(frames, out width, out height);
                            self.width = width;
                            self.height = height;

                            AddImages(frames);                                               
                        }
                        break;

                    case eGMSpriteType.SWF:
                        {
                            self.frames = new ResourceList<GMSpriteFrame>();

                            // A SWF sprite holds a single frame. The file is copied into that
                            // frame's SWF path, and nothing is copied if it is missing.
                            GMSpriteFrame frame = self.AddFrame();
                            String fileName = frame.GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0];

                            if (FileSystem.FileExists(_filenames.First()).wait() == FileError.OK)
                            {
                                byte[] buffer = File.ReadAllBytes(_filenames.First());
                                action.SaveBinaryFile(fileName, buffer);
                            }
                        }
                        break;
                    case eGMSpriteType.SPINE:
                        {
                            // Reimporting over a Spine sprite queues its previous JSON, atlas and
                            // texture files for deletion within the same action.
                            if(prevType == eGMSpriteType.SPINE && self.frames != null && self.frames.Any())
                            {
                                action.DeleteFile(self.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.JSON)[0]);
                                action.DeleteFile(self.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.ATLAS)[0]);
                                foreach (var file in self.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.SPINEIMAGE))
                                {
                                    action.DeleteFile(file);
                                }
                            }

                            self.frames = new ResourceList<GMSpriteFrame>();
                            spineAtlasTextures = new List<string>();

                            GMSpriteFrame frame = self.AddFrame();
                            String json = frame.GetAssociatedFilePath(eSpriteAssociatedFile.JSON)[0];
                            String atlas = frame.GetAssociatedFilePath(eSpriteAssociatedFile.ATLAS)[0];

                            if (FileSystem.FileExists(_filenames.First()).wait() == FileError.OK)
                            {
                                //Get Json text
                                var buffer = string.Empty;
                                FileSystem.ReadText(_filenames.First(), (a, b) => { buffer = (string)a; }, (_error, _message, _data) => { }).wait();
                                action.SaveTextFile(json, buffer);

                                //Get atlas text
                                string remoteZ = RalvoVel.Combine(RalvoVel.GetDirectoryName(_filenames.First()), RalvoVel.GetFileNameWithoutExtension(_filenames.First())) + ".atlas";
                                // The atlas must sit beside the JSON with the same base name:
                                // "hero.json" looks for "hero.atlas" in the same folder. An empty
                                // or unreadable atlas aborts with a console line and a warning.
                                var atlas_text = string.Empty;
                                FileSystem.ReadText(remoteZ, (a, b) => { atlas_text = (string)a; }, (_error, _message, _data) => { }).wait();
                                if(string.IsNullOrEmpty(atlas_text))
                                {
                                    StudioConsole.WriteLine(string.Format(Language.GetString("SPINE_ATLAS_NOT_FOUND", remoteZ)));
                                    MessageDialog.ShowWarning("Dialog_Error", "SPINE_ATLAS_NOT_FOUND", new string[] { remoteZ });
                                    project.Watcher.UnignoreResource(self);
                                    return false;
                                }

                                atlas_text = atlas_text.Replace("\r\n", "\n"); // always use UNIX linebreaks
                                // Lines are split on \n after normalising and the atlas is saved
                                // with \n joins, so the stored copy never contains CRLF.
                                string[] lines = atlas_text.Split('\n');
                                action.SaveTextFile(atlas, string.Join("\n", lines));

                                // Load all textures
                                bool nextIsImage = true;
                                // Atlas pages are read this way: the first non-empty line, at the
                                // start or after a blank line, names a texture file, and the lines
                                // after it up to the next blank are skipped. Each named texture
                                // must be a contained relative path that exists beside the source
                                // JSON, and any missing texture aborts the import.
                                foreach(var line in lines)
                                {
                                    if (line != string.Empty)
                                    {
                                        if (nextIsImage)
                                        {
                                            String texRemote = RalvoVel.Combine(RalvoVel.GetDirectoryName(_filenames.First()), line);
                                            if (IsContainedRelativePath(line) && FileSystem.FileExists(texRemote).wait() == FileError.OK)
                                            {
                                                //Get texture data
                                                var imagebuffer = (byte[])null;
                                                FileSystem.ReadBinary(texRemote, (a, b) => { imagebuffer = (byte[])a; }).wait();
                                                // The texture keeps its relative name under the
                                                // stored JSON's folder, so the copied atlas still
                                                // refers to it correctly.
                                                action.SaveBinaryFile(RalvoVel.Combine(RalvoVel.GetDirectoryName(json), line), imagebuffer);
                                                spineAtlasTextures.Add(line);
                                            }
                                            else
                                            {
                                                StudioConsole.WriteLine(string.Format(Language.GetString("SPINE_TEXTURE_NOT_FOUND", texRemote)));
                                                MessageDialog.ShowWarning("Dialog_Error", "SPINE_TEXTURE_NOT_FOUND", new string[] { texRemote });
                                                project.Watcher.UnignoreResource(self);
                                                return false;
                                            }
                                            nextIsImage = false;
                                        }

                                        //other data is ignored for now (maybe later)
                                    }
                                    else
                                    {
                                        nextIsImage = true;
                                    }
                                }
                            }
                            else
                            {
                                StudioConsole.WriteLine(string.Format(Language.GetString("SPINE_JSON_NOT_FOUND", _filenames.First())));
                                MessageDialog.ShowWarning("Dialog_Error", "SPINE_JSON_NOT_FOUND", new string[] { _filenames.First() });
                                project.Watcher.UnignoreResource(self);
                                return false;
                            }
                        }
                        break;
                    // The frames and size come from AddVectorImages and the shape extents; the
                    // bounding box is left to the completion handler.
                    case eGMSpriteType.Vector:
                        {
                            self.frames = new ResourceList<GMSpriteFrame>();

                            AddVectorImages(_filenames, action);
                            CalculateSpriteDimensionsFromVectorFrames();
                        }
                        break;
                }

                action.OnCompleted.DoEveryTime((_desc, _userdata) =>
                {

                    // SWF, Spine and vector sprites defer FixBoundingBox and preview generation by
                    // two layout passes and are not un-ignored here; GeneratePreview's
                    // FinishGenerating does that. Bitmaps fix the box and are un-ignored as soon
                    // as the action completes.
                    if (self.type == eGMSpriteType.SWF || self.type == eGMSpriteType.SPINE || self.type == eGMSpriteType.Vector)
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

                return true;
            }

            bool imported = ImportFiles();
            // Clears this sprite's undo entries whether or not the import succeeded.
            self.project?.ProjectUndo?.Clear(self, false);
            return imported;
        }
        /// <summary>
        /// Accepts only a non-empty relative path with no ".." segment, splitting on both slash
        /// kinds. "tex/page1.png" passes; "../page1.png", "a\..\b.png" and any rooted path fail.
        /// </summary>
        private static bool IsContainedRelativePath(string _path)
        {
            if (string.IsNullOrEmpty(_path) || Path.IsPathRooted(_path))
                return false;

            foreach (string part in _path.Split('/', '\\'))
            {
                if (part == "..")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Splits an image into frameCount frames, or keeps it whole when the count is 1, and drops
        /// any frame whose size TelvoTia does not support. A dropped frame writes its width and
        /// height into w and h and sets isValid false; otherwise all three are left untouched.
        /// </summary>
        private IReadOnlyList<TelvoTia> CreateStripImage(TelvoTia image, int frameCount, ref int w, ref int h, ref bool isValid)
        {
            var imageFrames = new List<TelvoTia>();
            IReadOnlyList<TelvoTia> frames;
            if (frameCount == 1)
                frames = new List<TelvoTia>() { image };
            else
                frames = TelvoTiaUtils.SplitStripImage(image, frameCount);

            foreach (TelvoTia img in frames)
            {
                if (!TelvoTia.IsImageSizeSupported(img))
                {
                    w = img.Width;
                    h = img.Height;
                    isValid = false;
                    continue;
                }

                imageFrames.Add(img);
            }

            return imageFrames;
        }  

        /// <summary>
        /// After duplication, bitmap sprites recomposite every frame. SWF, Spine and vector sprites
        /// instead reload the first frame's composite bitmap, reloading its adapter first when the
        /// adapter holds no image.
        /// </summary>
        public override void PostDuplicate(ResourceBase _from)
        {
            var resource = (this.Resource as GMSprite);

            if (resource.type == eGMSpriteType.Bitmap)
            {
                RecompositeFrames();
            }
            else if (resource.type == eGMSpriteType.SWF || resource.type == eGMSpriteType.SPINE || resource.type == eGMSpriteType.Vector)
            {
                var graphic = (GMSpriteBitmap)resource.frames[0].GetCompositeImage();
                var texture = graphic.adapter<GMSpriteBitmapAdapter>().ImageRef; //This is its own ref (not a ref from the image manager!)

                if (texture == null)
                {
                    graphic.adapter<GMSpriteBitmapAdapter>().Reload();
                    texture = graphic.adapter<GMSpriteBitmapAdapter>().ImageRef;
                }

                texture.Reload();
            }
        }

        /// <summary>
        /// Appends frames from bitmap images: every image of supported size contributes FrameCount
        /// frames. All frames are allocated up front by AddFrames and filled in order into the
        /// first flattened layer. Images of 3 and 1 frames fill frames 0–2 and frame 3. Automatic
        /// masking is paused throughout and resumed once at the end, which runs a single
        /// AutoFixMask.
        /// </summary>
        public void AddImages(IReadOnlyList<TelvoTia> _images)
        {
            var resource = (this.Resource as GMSprite);

            if (resource.type == eGMSpriteType.Vector)
            {
                Log.WriteLine(eLog.Default, "Calling AddImages(IEnumerable<TelvoTia>) on a vector sprite");
                return;
            }

            // Images of unsupported size are dropped here. If none remain, the method returns
            // before pausing anything.
            var images = _images.Where(TelvoTia.IsImageSizeSupported).ToList();
            if(images.Count == 0)
            {
                return;
            }

            PauseAutomaticMask();

            if (resource.layers == null || !resource.layers.Any())
            {
                resource.AddLayer();
            }

            int totalCount = images.Sum(_img => _img.FrameCount);
            IList<GMSpriteFrame> frames = AddFrames(totalCount, true);

            int index = 0;
            foreach (TelvoTia img in images)
            {
                var img2 = img;
                var frame = frames[index++];

                if (img.Width != resource.width || img.Height != resource.height)
                {
                    // Frame 0 of an image whose size differs from the sprite is resized as a whole
                    // image; its later frames are resized from raw bytes below.
                    img2 = img.GetResizedImage(resource.width, resource.height);
                }

                uint[] pix = img2.GetPixelsUint(0);

                // Only the first flattened layer receives pixels. Other layers keep the blank
                // images that AddFrames gave them.
                var compositeImage = (GMSpriteBitmap)frame.GetLayerImage(resource.m_flattenedLayers[0]);
                compositeImage.adapter<GMSpriteBitmapAdapter>().Update(img2.Width, img2.Height, pix);
                frame.adapter<GMSpriteFrameAdapter>().Recomposite();

                // An image that carries its own playback speed switches the sequence to frames per
                // second at that speed. With several such images, the last one wins.
                if (img.PlaybackSpeed > 0)
                {
                    this.sequenceSpeed = img.PlaybackSpeed;
                    this.sequencePlaybackSpeedType = eAnimSpeedType.FramesPerSecond;
                }

                if (img.FrameCount > 1)
                {
                    for (int f = 1; f < img.FrameCount; ++f)
                    {
                        var frame2 = frames[index++];

                        byte[] pix2 = img.GetPixelsByte(f);
                        if (img.Width != resource.width || img.Height != resource.height)
                        {
                            // Later frames are read as bytes, resized with TelvoTiaUtils when
                            // needed, and converted to uint pixels at the sprite's size.
                            pix2 = TelvoTiaUtils.ResizeImage(resource.width, resource.height, img.Width, img.Height, pix2);
                        }

                        uint[] pixUint = TelvoTiaUtils.ByteToUintArray(resource.width, resource.height, pix2);

                        var comp2 = (GMSpriteBitmap)frame2.GetLayerImage(resource.m_flattenedLayers[0]);
                        comp2.adapter<GMSpriteBitmapAdapter>().Update(resource.width, resource.height, pixUint);
                        frame2.adapter<GMSpriteFrameAdapter>().Recomposite();
                    }
                }
            }

            ResumeAutomaticMask();
        }

        /// <summary>
        /// Vector sprites ignore this overload; their files go through AddVectorImages instead.
        /// </summary>
        public void AddImages(IReadOnlyList<String> _images)
        {
            if((this.Resource as GMSprite).type != eGMSpriteType.Vector)
                AddImages(TelvoTia.GetImages(_images));
        }
        
        /// <summary>
        /// Appends vector frames from .svg files only, using an exact, case-sensitive extension
        /// match. If everything was filtered out, a warning appears when the list was non-empty.
        /// Masking stays paused and the watcher keeps ignoring the sprite until the action
        /// completes. The deferred handler then fixes the box, generates the preview, resumes
        /// masking and saves the sprite.
        /// </summary>
        public void AddVectorImages(IReadOnlyList<String> _images)
        {
            GMSprite _sprite = (this.Resource as GMSprite);

            if (_sprite.type == eGMSpriteType.Vector)
            {
                var filteredImages = _images.Where(_fname => RalvoVel.GetExtension(_fname) == ".svg").ToList();
                if (filteredImages.Count == 0)
                {
                    if (_images.Any())
                    {
                        MessageDialog.ShowWarning("SpriteEditor_ImportImagesTitle", "SVGSpriteFileTypeImportWarning");
                    }
                    return;
                }

                PauseAutomaticMask();
                _sprite.project.Watcher.IgnoreResource(_sprite);
                
                if (_sprite.layers == null || !_sprite.layers.Any())
                {
                    _sprite.AddLayer();
                }

                SourceControlAction action = new SourceControlAction("Sprite editor add files");
                AddVectorImages(filteredImages, action);
                CalculateSpriteDimensionsFromVectorFrames();

                action.OnCompleted.DoEveryTime((_desc, _userdata) =>
                {
                    WindowManager.OnPostLayout.DoOnce(() =>
                    {
                        WindowManager.OnPostLayout.DoOnce(() =>
                        {
                            if (_sprite.type == eGMSpriteType.Vector)
                            {
                                FixBoundingBox();
                            }
                            GeneratePreview(true);                            
                            ResumeAutomaticMask();
                            IDE.SaveSelectedResources(new List<ResourceBase>() { _sprite });
                        });
                    });
                });

                action.End();
            }
        }

        /// <summary>
        /// Appends one frame with a composite of the sprite's type and an image for every flattened
        /// layer, creating the frame list when it is null. The list is reassigned to the sprite
        /// even when it is the existing one.
        /// </summary>
        public GMSpriteFrame ImportProcess_AddFrame()
        {
            var resource = (this.Resource as GMSprite);

            ResourceList<GMSpriteFrame> frames = resource.frames ?? new ResourceList<GMSpriteFrame>();

            GMSpriteFrame frame = new GMSpriteFrame();
            frame.adapter<GMSpriteFrameAdapter>();

            frame.parent = resource;
            frame.CreateCompositeImage(resource.type);

            frames.Add(frame);

            if(resource.m_flattenedLayers != null)
            { 
                foreach(GMImageLayer layer in resource.m_flattenedLayers) 
                {
                    frame.AddLayerImage(layer, false);
                }
            }

            resource.frames = frames;

            return frame;
        }

        /// <summary>
        /// Appends one layer and gives every existing frame an image for it, creating the layer
        /// list when it is null. As with frames, the list is reassigned to the sprite at the end.
        /// </summary>
        public GMImageLayer ImportProcess_AddLayer()
        {
            var resource = (this.Resource as GMSprite);

            ResourceList<GMImageLayer> layers = resource.layers ?? new ResourceList<GMImageLayer>();

            GMImageLayer layer = new GMImageLayer();
            layer.parent = resource;
            layers.Add(layer);

            if(resource.frames != null)
            { 
                foreach(GMSpriteFrame frame in resource.frames)
                {
                    frame.AddLayerImage(layer, false);
                }
            }

            resource.layers = layers;

            return layer;
        }


        /// <summary>
        /// Stops automatic bounding-box fixing and collision-mask generation. In exchange it
        /// registers AutoFixMask_Internal on project saving, so a save made while paused still
        /// fixes the box. Existing registrations are removed before being added again, so repeated
        /// pauses leave one save hook and one close hook. The sprite's deletion and the project's
        /// closing take the hooks down again.
        /// </summary>
        public void PauseAutomaticMask()
        {
            var _sprite = (this.Resource as GMSprite);
            this.m_autoMaskPaused = true;
            this.PauseCollisionMaskGeneration(true);
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
            IDE.OnProjectClosed.Remove(ProjectClosed);

            IDE.OnProjectSaving.DoEveryTime(AutoFixMask_Internal);
            IDE.OnProjectClosed.DoEveryTime(ProjectClosed);

            _sprite.OnDeleted += DeletedSprite;
        }

        /// <summary>
        /// Removes the save and close hooks and the delete handler, clears the pause flag, runs one
        /// AutoFixMask, and only then lets the mask generator resume. Any queued mask update
        /// therefore sees the fixed box.
        /// </summary>
        public void ResumeAutomaticMask()
        {
            var _sprite = (this.Resource as GMSprite);
            IDE.OnProjectSaving.Remove(AutoFixMask_Internal);
            _sprite.OnDeleted -= DeletedSprite;
            IDE.OnProjectClosed.Remove(ProjectClosed);

            this.m_autoMaskPaused = false;
            AutoFixMask();

            this.PauseCollisionMaskGeneration(false);
        }

        /// <summary>
        /// Recomposites every frame unless told not to, and applies edge filtering when it is
        /// enabled, with AutoFixMask suppressed inside the loop. If masking was not paused
        /// beforehand, the flag is cleared and one AutoFixMask runs at the end; a pause that
        /// already existed is left in place. Returns at once when there are no frames.
        /// </summary>
        public void RecompositeFrames(bool _recomposite = true)
        {
            var resource = (this.Resource as GMSprite);

            if (resource.frames == null || resource.frames.Count == 0)
            {
                return;
            }

            bool prevPause = m_autoMaskPaused;
            m_autoMaskPaused = true;

            foreach (var f in resource.frames)
            {
                if(_recomposite)
                {
                    f.adapter<GMSpriteFrameAdapter>().Recomposite();
                }

                if (resource.edgeFiltering)
                {
                    f.adapter<GMSpriteFrameAdapter>().ApplyEdgeFilter();
                }
            }

            if (!prevPause)
            {
                m_autoMaskPaused = false;
                AutoFixMask();
            }
        }

        /// <summary>
        /// Reloads every image the image manager already holds for the sprite's files. For vector
        /// sprites it then rebuilds each frame's vector data from its source on disk: cached source
        /// shapes are dropped and reparsed on first use, each frame's generated vector file is
        /// deleted and recreated, and the size becomes the ceiling of the largest shape maxima.
        /// Finally all frames are recomposited and non-bitmap sprites regenerate their preview.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();

            var resource = (this.Resource as GMSprite);

            var paths = resource.GetAllFilePaths();
            foreach (var path in paths)
            {
                // Paths are made absolute from the project file's folder and the sprite directory,
                // then collapsed to the ${project_dir} form before lookup. Images the manager does
                // not hold are skipped.
                var image = ImageManager.Find(MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(resource.project.pathToYYP), resource.GetDirectory(), path)));
                if (image != null)
                {
                    image.Reload();
                }
            }

            if (resource.type == eGMSpriteType.Vector)
            {
                if (resource.frames != null && resource.frames.Count > 0)
                {
                    resource.project.Watcher.IgnoreResource(resource);

                    // Reset any cached source shapes on the sprite, since they might have been "touched" by the user.
                    resource.sourceGMShapes.Clear();

                    bool bFirst = true;
                    float maxX = 0;
                    float maxY = 0;

                    // Reload any composite shapes, since they might have been "touched" by the user
                    for (int i = 0; i < resource.frames.Count; ++i)
                    {
                        GMSpriteFrame frame = resource.frames[i];

                        String fileName = frame.GetAssociatedFilePath(eSpriteAssociatedFile.COMPSITE)[0];
                        String compositeFileName = frame.GetAssociatedFilePath(eSpriteAssociatedFile.VECTOR)[0];

                        FileIO.DeleteFile(compositeFileName);

                        if (FileSystem.FileExists(fileName).wait() == FileError.OK)
                        {
                            if (frame.compositeImage != null && (frame.compositeImage as GMSpriteVector) != null)
                            {
                                bool b = false;

                                if (frame.sourceResourceFiles != null && frame.sourceResourceFiles.Count > 0)
                                {
                                    // If the shape has not been loaded yet, load it into the project
                                    GMShape _shape = null;

                                    // The first frame of a shared source parses it and caches the
                                    // shape, and later frames reuse it. A failed parse leaves no
                                    // cache entry, so the next frame of that source tries again.
                                    if (!resource.sourceGMShapes.TryGetValue(frame.sourceResourceFiles[0], out _shape))
                                    {
                                        byte[] buffer = File.ReadAllBytes(fileName);

                                        _shape = new GMShape();

                                        b = GMSpriteVectorAdapter.Create(resource, _shape, buffer, fileName, resource.swfPrecision, resource.vectorHiddenGeoClipped);
                                        if (b)
                                        {
                                            resource.sourceGMShapes.Add(frame.sourceResourceFiles[0], _shape);
                                        }
                                        else
                                        {
                                            _shape = null;
                                        }
                                    }

                                    if (_shape != null)
                                    {
                                        // The frame's stored sub-region decides which part of the
                                        // shared shape it takes.
                                        b = (frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().CreateFromSourceShape(compositeFileName, frame.subRegionOfResource, frame.subRegionMinX, frame.subRegionMinY, frame.subRegionMaxX, frame.subRegionMaxY);
                                    }
                                }
                                else
                                {
                                    byte[] buffer = File.ReadAllBytes(fileName);

                                    b = (frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().Create(buffer, resource.swfPrecision, resource.vectorHiddenGeoClipped, compositeFileName);
                                }

                                if (b)
                                {
                                    var vector = frame.compositeImage as GMSpriteVector;

                                    if (vector != null && vector.shape != null)
                                    {
                                        if (bFirst)
                                        {
                                            maxX = vector.shape.maxX;
                                            maxY = vector.shape.maxY;
                                            bFirst = false;
                                        }
                                        else
                                        {
                                            maxX = Math.Max(vector.shape.maxX, maxX);
                                            maxY = Math.Max(vector.shape.maxY, maxY);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!bFirst)
                    {
                        resource.width = (int)Math.Ceiling(maxX);
                        resource.height = (int)Math.Ceiling(maxY);
                    }
                    resource.project.Watcher.UnignoreResource(resource);
                }
            }

            RecompositeFrames();

            if (resource.type != eGMSpriteType.Bitmap)
            {
                GeneratePreview(true);
            }
        }

        /// <summary>
        /// Appends _count new frames, creating the frame list if needed, and returns only the new
        /// ones; the result is null for a count of zero or less. Blank non-vector frames get a
        /// zero-filled composite of width × height pixels, 4096 values for a 64×64 sprite. Each
        /// flattened layer gets an image, blank or not as requested.
        /// </summary>
        public IList<GMSpriteFrame> AddFrames(int _count, bool _blank)
        {
            if (_count <= 0)
                return null;

            var resource = (this.Resource as GMSprite);

            ResourceList<GMSpriteFrame> frames = resource.frames ?? new ResourceList<GMSpriteFrame>();

            var retFrames = new List<GMSpriteFrame>(_count);

            int i = 0;
            while (i++ < _count)
            {
                GMSpriteFrame frame = new GMSpriteFrame();
                frame.parent = resource;
                frame.CreateCompositeImage(resource.type);

                retFrames.Add(frame);
                frames.Add(frame);

                if (_blank && resource.type != eGMSpriteType.Vector)
                {
                    frame.adapter<GMSpriteFrameAdapter>().UpdateComposite(resource.width, resource.height, new uint[resource.width * resource.height]);
                }

                if(resource.m_flattenedLayers != null)
                { 
                    foreach(GMImageLayer layer in resource.m_flattenedLayers)
                    {
                        frame.AddLayerImage(layer, _blank);
                    }
                }
            }

            resource.frames = frames;

            return retFrames;
        }

        /// <summary>
        /// Items that are not TelvoTia become null through the as conversion.
        /// </summary>
        public GMSpriteFrame AddFrameFromSrcLayers(List<object> _srcLayers, int _index)
        {
            var converted = _srcLayers.ConvertAll(x => x as TelvoTia);
            return AddFrame(converted, _index);
        }

        /// <summary>
        /// Inserts a frame at _index from a list of layer images. When the source has more layers
        /// than the sprite, layers named "Copied Layer n" are added: a 2-layer sprite given 3
        /// images gains "Copied Layer 2". Source layers are copied only when they are exactly the
        /// sprite's size; layers beyond the source count are zero-filled. The frame is then
        /// recomposited. Vector sprites are rejected with a log line and null.
        /// </summary>
        public GMSpriteFrame AddFrame(List<TelvoTia> _srcLayers, int _index)
        {
            var resource = (this.Resource as GMSprite);

            if (resource.type == eGMSpriteType.Vector)
            {
                Log.WriteLine(eLog.Default, "Calling AddFrame(List<TelvoTia>,int) on a vector sprite");
                return null;
            }

            GMSpriteFrame frame = resource.AddFrame(_index);

            var layers = resource.m_flattenedLayers;

            int numLayersRequired = layers.Count;

            for(int i = numLayersRequired; i < _srcLayers.Count; ++i, ++numLayersRequired)
            {
                var _layer = resource.AddLayer();

                _layer.name = "Copied Layer " + i;
            }

            // AddLayer changes the flattened layer list, so the list is fetched again when layers
            // were added.
            if(numLayersRequired > layers.Count)
            {
                layers = resource.m_flattenedLayers;
            }

            //Copy the frame data into the respective layers...
            int j = 0;
            for (; j < Math.Min(layers.Count, _srcLayers.Count); ++j)
            {
                if(_srcLayers[j].Width == resource.width && _srcLayers[j].Height == resource.height)
                {
                    var layer = (GMSpriteBitmap)frame.GetLayerImage(layers[j]);
                    layer.adapter<GMSpriteBitmapAdapter>().Update(resource.width, resource.height, _srcLayers[j].GetPixelsUint(0));
                }
            }

            //also make sure extra layers (that we did not copy) are made blank...
            while (j < layers.Count)
            {
                var layer = (GMSpriteBitmap)frame.GetLayerImage(layers[j++]);
                layer.adapter<GMSpriteBitmapAdapter>().Update(resource.width, resource.height, new uint[resource.width * resource.height]);
            }

            frame.adapter<GMSpriteFrameAdapter>().Recomposite();

            return frame;
        }
        #endregion

        /// <summary>
        /// Writes the preset's coordinates straight into the sequence, using integer halves, so
        /// width 33 gives a centre of 16. Custom and unknown presets change nothing, and a locked
        /// origin or a missing sequence makes the call a no-op.
        /// </summary>
        public void SetSpriteOrigin(eOrigin _origin)
        {
            if (lockOrigin)
                return;

            var resource = (this.Resource as GMSprite);
            var seq = resource.sequence;
            if (seq == null)
            {
                return;
            }

            switch (_origin)
            {
                case eOrigin.Custom:
                default:
                    break;

                case eOrigin.TopLeft:
                    {
                        seq.xorigin = seq.yorigin = 0;
                    }
                    break;

                case eOrigin.TopCentre:
                    {
                        seq.xorigin = resource.width / 2;
                        seq.yorigin = 0;
                    }
                    break;

                case eOrigin.TopRight:
                    {
                        seq.xorigin = resource.width;
                        seq.yorigin = 0;
                    }
                    break;

                case eOrigin.MiddleLeft:
                    {
                        seq.xorigin = 0;
                        seq.yorigin = resource.height / 2;
                    }
                    break;

                case eOrigin.MiddleCentre:
                    {
                        seq.xorigin = resource.width / 2;
                        seq.yorigin = resource.height / 2;
                    }
                    break;

                case eOrigin.MiddleRight:
                    {
                        seq.xorigin = resource.width;
                        seq.yorigin = resource.height / 2;
                    }
                    break;

                case eOrigin.BottomLeft:
                    {
                        seq.xorigin = 0;
                        seq.yorigin = resource.height;
                    }
                    break;

                case eOrigin.BottomCentre:
                    {
                        seq.xorigin = resource.width / 2;
                        seq.yorigin = resource.height;
                    }
                    break;

                case eOrigin.BottomRight:
                    {
                        seq.xorigin = resource.width;
                        seq.yorigin = resource.height;
                    }
                    break;
            }
        }

        /// <summary>
        /// Inverse of SetSpriteOrigin: classifies the current coordinates into the matching preset,
        /// or Custom when none matches, testing TopLeft first. On a 64×32 sprite, (32,16) becomes
        /// MiddleCentre and (10,0) becomes Custom. The sprite's origin is written only when it
        /// differs.
        /// </summary>
        public void UpdateSpriteOrigin()
        {
            var resource = (this.Resource as GMSprite);
            var seq = resource.sequence;
            if (seq == null)
                return;

            int x = seq.xorigin;
            int y = seq.yorigin;

            int w = resource.width;
            int h = resource.height;

            int halfw = resource.width / 2;
            int halfh = resource.height / 2;

            eOrigin origin;
            if (x == 0 && y == 0)
            {
                origin = eOrigin.TopLeft;
            }
            else if (x == halfw && y == 0)
            {
                origin = eOrigin.TopCentre;
            }
            else if (x == w && y == 0)
            {
                origin = eOrigin.TopRight;
            }
            else if (x == 0 && y == halfh)
            {
                origin = eOrigin.MiddleLeft;
            }
            else if (x == halfw && y == halfh)
            {
                origin = eOrigin.MiddleCentre;
            }
            else if (x == w && y == halfh)
            {
                origin = eOrigin.MiddleRight;
            }
            else if (x == 0 && y == h)
            {
                origin = eOrigin.BottomLeft;
            }
            else if (x == halfw && y == h)
            {
                origin = eOrigin.BottomCentre;
            }
            else if (x == w && y == h)
            {
                origin = eOrigin.BottomRight;
            }
            else
            {
                origin = eOrigin.Custom;
            }

            if (resource.origin != origin)
                resource.origin = origin;
        }

        #region file interfacing functions
        /// <summary>
        /// Makes every frame reload its images, then raises a "frames" change on the sprite for its
        /// watchers.
        /// </summary>
        public void ForceReload()
        {
            var resource = (this.Resource as GMSprite);

            if (resource.frames == null || resource.frames.Count == 0)
            {
                return;
            }

            foreach (var frame in resource.frames)
            {
                frame.adapter<GMSpriteFrameAdapter>().ForceReload();
            }

            resource.Throw_Change("frames");
        }

        /// <summary>
        /// Collects every tileset in the project that uses this sprite and is flagged
        /// spriteNoExport, and returns true only when there are none.
        /// </summary>
        public bool GetExportState(out List<GMTileSet> _tilesets)
        {
            var resource = (this.Resource as GMSprite);

            _tilesets = new List<GMTileSet>();
            foreach (var ts in ResourcesHelper.RetrieveResourceListByType<GMTileSet>())
            {
                if (ts.spriteId == resource && ts.spriteNoExport)
                {
                    _tilesets.Add(ts);
                }
            }

            return _tilesets.Count == 0;
        }

        /// <summary>
        /// Yields a single command that writes dirty bitmap images to disk and then deletes the
        /// files queued in the sprite's removal cache.
        /// </summary>
        public override IEnumerable<IExecutableCommand> GetSaveCommands()
        {
            yield return ExecutableCommand.Of("GMSpriteAdapter -- all saving actions", () =>
            {
                GMSprite sprite = (this.Resource as GMSprite);
                var saveList = new List<KeyValuePair<string, ImageRef>>();
                // Queues an image for saving when it is dirty, when its file is missing, or when a
                // save is forced, and returns whether it did so. Read-only or absent image refs
                // are skipped. Every path it sees, saved or not, is taken off the pending-removal
                // list, so only files that no current image claims are deleted at the end.
                Func<GMSpriteFrame, GMSpriteBitmap, Boolean, bool> dealWithImage = delegate (GMSpriteFrame _frame, GMSpriteBitmap _image, bool _forceSave)
                {
                    ImageRef resourceImageRef = _image.adapter<GMSpriteBitmapAdapter>()?.ImageRef;
                    if (resourceImageRef != null && !resourceImageRef.ReadOnly)
                    {
                        var filevpath = _image.GetFilePath();
                        sprite._cachedImageFilePathsToRemove.Remove(filevpath);

                        // Figure out if we need to save this resource
                        if ((_image.isDirty || !FileIO.CheckFileExists(filevpath)) || _forceSave)
                        {
                            KeyValuePair<string, ImageRef> imageToSave = new KeyValuePair<string, ImageRef>(filevpath, resourceImageRef);
                            saveList.Add(imageToSave);
                            return true;
                        }
                    }

                    return false;
                };

                if (sprite.frames != null && sprite.type == eGMSpriteType.Bitmap)
                {
                    List<GMSpriteBitmapAdapter> unloadLater = new List<GMSpriteBitmapAdapter>();

                    foreach (var frame in sprite.frames)
                    {
                        bool forceSave = false;

                        foreach (var image in frame.images)
                        {
                            // Any queued layer image forces the frame's composite to be saved as
                            // well.
                            forceSave |= dealWithImage(frame, image as GMSpriteBitmap, false);
                            // Every image visited is unloaded after saving, whether or not it was
                            // saved.
                            unloadLater.Add(image.adapter<GMSpriteBitmapAdapter>());
                        }

                        if (frame.compositeImage is GMSpriteBitmap)
                        {
                            dealWithImage(frame, frame.compositeImage as GMSpriteBitmap, forceSave);
                            unloadLater.Add(frame.compositeImage?.adapter<GMSpriteBitmapAdapter>());
                        }
                    }

                    bool saveInParallel = false;

                    // Rough EV heuristics - 8MB of texture data, at least 4 textures to save.
                    int saveCount = saveList.Count;
                    // A 1024×1024 sprite with 9 images to save gives 1024 × 1024 × 9 / 1048576 =
                    // 9, which is over 8, so saving runs in parallel. With fewer than 4 images it
                    // never does.
                    float megaBytes = ((sprite.width * sprite.height) * saveCount) / (1024 * 1024);

                    if (saveCount >= 4 && megaBytes > 8)
                    {
                        saveInParallel = true;
                    }

                    if (saveInParallel)
                    {
                        int numberSaved = saveList.Count;
                        int saved = 0;
                        Parallel.ForEach(saveList, (_kvp, _state) =>
                        {
                            SaveHelper.SaveImageRef(_kvp.Key, _kvp.Value);
                            Interlocked.Increment(ref saved);
                        });
                    }
                    else
                    {
                        foreach (var imageToSave in saveList)
                        {
                            SaveHelper.SaveImageRef(imageToSave.Key, imageToSave.Value);
                        }
                    }

                    foreach (var img in unloadLater)
                    {
                        img?.Unload();
                    }
                }


                //Remove all files cached for removal
                foreach (var file in sprite._cachedImageFilePathsToRemove)
                {
                    // Files still on the removal list were not claimed by any image above; each is
                    // deleted if it exists.
                    if (FileIO.CheckFileExists(file))
                        FileIO.DeleteFile(file);
                }

                sprite._cachedImageFilePathsToRemove.Clear();
            });
        }

        /// <summary>
        /// A sprite arriving without a sequence is new. It gets a sequence and, for ordinary types
        /// or an SWF/Spine sprite with neither layers nor frames, one layer and one frame. An SWF
        /// or Spine sprite that already has layers or frames instead reuses or creates its first
        /// frame, gives it a composite and refreshes its layer info. A sprite that already has a
        /// sequence only reloads its frames. Both paths end by syncing the keyframes to the frames.
        /// </summary>
        public override void AddedToProject(GMProject _project)
        {
            var resource = (this.Resource as GMSprite);

            if (resource.sequence == null)
            {
                CreateSequence();

                if(resource.type != eGMSpriteType.SWF && resource.type != eGMSpriteType.SPINE)
                {
                    resource.AddLayer();
                    resource.AddFrame();
                }
                else if(resource.layers == null && resource.frames == null)
                {
                    resource.AddLayer();
                    resource.AddFrame();
                }
                else
                {
                    ResourceList<GMSpriteFrame> frames = resource.frames ?? new ResourceList<GMSpriteFrame>();

                    GMSpriteFrame frame = null;
                    if (frames.Count == 0)
                    {
                        frame = new GMSpriteFrame();
                        frames.Add(frame);
                    }
                    else
                    {
                        frame = resource.frames[0];
                    }

                    frame.parent = resource;
                    frame.CreateCompositeImage(resource.type);

                    if (resource.type != eGMSpriteType.Vector)
                    {
                        frame.adapter<GMSpriteFrameAdapter>().UpdateComposite(resource.width, resource.height, new uint[resource.width * resource.height]);
                    }

                    resource.UpdateLayerInfo();
                    resource.frames = frames;
                }
            }
            else
            {
                ForceReload();
            }

            SyncSequenceToFrames();
        }

        /// <summary>
        /// Image paths are built from the sprite's name, so each layer image and composite has its
        /// image-manager entry renamed from the path built with the old name to the current path.
        /// Pairs with an empty path are skipped.
        /// </summary>
        public override void Renamed(string _oldName)
        {
            var resource = (this.Resource as GMSprite);

            if(resource.frames == null || resource.frames.Count == 0)
            {
                return;
            }

            foreach(var frame in resource.frames)
            {
                foreach(var layer in frame.images)
                {
                    if(layer.adapter<GMSpriteImageAdapter>() != null)
                    {
                        var oldPath = layer.GetFilePath(_oldName);
                        var newPath = layer.GetFilePath(null);

                        if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(newPath))
                        {
                            ImageManager.Rename(oldPath, newPath);                           
                        }
                    }
                }

                if(frame.compositeImage?.adapter<GMSpriteImageAdapter>() != null)
                {
                    var oldPath = frame.compositeImage.GetFilePath(_oldName);
                    var newPath = frame.compositeImage.GetFilePath(null);

                    if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(newPath))
                    {
                        ImageManager.Rename(oldPath, newPath);
                    }
                }
            }
        }

        /// <summary>
        /// For bitmap sprites, releases every writable image ref held by layer images and
        /// composites and unloads their adapters. Any SVG regeneration in flight is cancelled
        /// before the base deletion.
        /// </summary>
        public override void Deleted()
        {
            var resource = (this.Resource as GMSprite);

            if (resource.frames != null && resource.type == eGMSpriteType.Bitmap)
            {
                foreach (var frame in resource.frames)
                {
                    foreach (var layer in frame.images)
                    {
                        var imageAdapter = layer.adapter<GMSpriteBitmapAdapter>();
                        var imageRef = imageAdapter?.ImageRef;
                        if (imageRef != null && !imageRef.ReadOnly)
                        {
                            ImageManager.ReleaseImage(imageRef);
                        }
                        imageAdapter?.Unload();
                    }

                    if (frame.compositeImage != null)
                    {
                        var compImageAdapter = frame.compositeImage.adapter<GMSpriteBitmapAdapter>();
                        var compImageRef = compImageAdapter?.ImageRef;
                        if (compImageRef != null && !compImageRef.ReadOnly)
                        {
                            ImageManager.ReleaseImage(compImageRef);
                        }
                        compImageAdapter?.Unload();
                    }
                }
            }

            CancelSVGRegen();
            base.Deleted();
        }

        /// <summary>
        /// After loading, refreshes the layer info and caches the size used for nine-slice
        /// rescaling. A sprite loaded without a sequence is repaired with a new one synced to its
        /// frames. A vector sprite whose first composite is not vector has one created.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);

            var resource = (this.Resource as GMSprite);
            resource.UpdateLayerInfo();

            m_width = resource.width;
            m_height = resource.height;

            if (resource.sequence == null)
            {
                Log.WriteLine(eLog.Critical, "Repairing null sequence for sprite:{0}", resource.name);
                CreateSequence();
                SyncSequenceToFrames();
            }

            if (resource.type == eGMSpriteType.Vector && resource.frames.Any())
            {
                GMSpriteImage firstImage = resource.frames[0].GetCompositeImage();
                if (!(firstImage is GMSpriteVector))
                {
                    firstImage.CreateVectorCompositeImage(resource.frames[0]);
                }
            }
        }

        /// <summary>
        /// Refreshes the cached size, so a later width or height change rescales the guides from
        /// this state.
        /// </summary>
        public override void Finalise()
        {
            base.Finalise();

            var resource = (this.Resource as GMSprite);
            m_width = resource.width;
            m_height = resource.height;
        }

        public override float getAssetDuration()
        {
            var resource = (this.Resource as GMSprite);
            return resource.getAssetDuration();
        }

        #endregion

        #region Regeneration on change (SWF, Spine etc.)
        /// <summary>
        /// Static, so at most one SWF or Spine asset-compiler run happens at a time across all
        /// sprites.
        /// </summary>
        private static Object SpineImportLock = new Object();
        
        /// <summary>
        /// Produces the preview bitmap for SWF, Spine or vector sprites at the first frame's
        /// composite layer path, in a background task. Without force it does nothing while a render
        /// is running or when the preview file already exists. Vector sprites rasterise their SVG
        /// composite to PNG; SWF and Spine run the asset compiler. Returns true only when a render
        /// was started. GeneratingSWF and the watcher ignore stay in effect until FinishGenerating
        /// runs.
        /// </summary>
        public bool GeneratePreview(bool force)
        {
            var resource = (this.Resource as GMSprite);
            if (resource.type != eGMSpriteType.SWF && resource.type != eGMSpriteType.SPINE && resource.type != eGMSpriteType.Vector)
            {
                Log.WriteLine(eLog.Default, "Cannot call GeneratePreview on sprite that's neither SWF, Spine nor vector");
                return false;
            }

            if (GeneratingSWF && !force)
                return false;

            // Sprites without frames have nothing to preview.
            if (resource.frames == null || resource.frames.Count == 0)
                return false;

            if(resource.frames[0].compositeImage == null)
            {
                resource.frames[0].CreateCompositeImage(resource.type);
            }

            string filepath = resource.frames[0].GetLayerPath(resource.frames[0].GetCompositeImage().LayerId);
            // Without force, an existing preview file means nothing is regenerated.
            if (FileSystem.FileExists(filepath).wait() != FileError.OK || force)
            {
                var project = resource.project;

                // Undoes the two steps taken just below. Every path through either task has to
                // reach it, or the sprite stays ignored and GeneratingPreview stays true.
                void FinishGenerating()
                {
                    project.Watcher.UnignoreResource(resource);
                    GeneratingSWF = false;
                }

                GeneratingSWF = true;
                project.Watcher.IgnoreResource(resource);

                if (resource.type == eGMSpriteType.Vector)
                {
                    var svgfilename = MacroExpansion.Expand(resource.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.COMPSITE)[0]);

                    Task.Run(() =>
                    {
                        TelvoTia image = null;
                        // A read or decode failure ends the generation with no preview written.
                        byte[] buffer = FileIO.ReadDataFile(svgfilename);
                        if (buffer != null)
                        {
                            MemoryStream ms = new MemoryStream(buffer);
                            image = TelvoTia.FromStream(ms, "");
                            ms.Close();
                        }

                        if (image == null)
                        {
                            FinishGenerating();
                            return;
                        }

                        // The decoded SVG is re-encoded as PNG and written to the preview path,
                        // creating its folder first.
                        byte[] data = image.GetBinaryFile(ImageFormat.PNG);

                        FileIO.CreateFolder(RalvoVel.GetDirectoryName(filepath));
                        FileIO.WriteDataFile(filepath, data);

                        ImageRef texture = ImageManager.Load(filepath, false);
                        if (texture != null)
                        {
                            //register load evt... NOTE: We also ignore the resource in this func so its fine to just unignore here...
                            texture.OnLoad.DoOnce(_image => FinishGenerating());

                            // FinishGenerating is tied to the texture's load event above, so
                            // generation ends when the new PNG is loaded, not when it is written.
                            // A null texture ends generation immediately in the else branch.
                            bool loadRes = false;

                            if (!texture.IsLoaded)
                            {
                                loadRes = texture.Load(texture.filename);
                            }
                            else
                            {
                                texture.Reload();
                            }

                            if (loadRes)
                            {
                                texture.DecRefCount();
                            }
                        }
                        else
                        {
                            FinishGenerating();
                        }
                    });

                }
                else
                {
                    Task.Run(() =>
                    {
                        //Make sure only one at a time is generated - its a rather complex and memory-intensive procedure most definitely
                        lock (SpineImportLock)
                        {
                            // The asset compiler runs as a separate process. RunAssetCompiler
                            // returns the Run result, which serves both as the success check
                            // (negative means failure) and, for the Spine root queries, as the
                            // origin value itself.
                            string exePath = IDE.GetAssetCompilerEXEPath();

                            int RunAssetCompiler(string _cmdLine, eOutputStream _stream, bool _grabOutput)
                            {
                                return new CmdProcess(exePath, _cmdLine, _stream, true).Run(_grabOutput);
                            }

                            String outDirectory = RalvoVel.GetDirectoryName(MacroExpansion.Expand(filepath));
                            FileIO.CreateFolder(outDirectory);

                            // Every invocation also passes the user directory through /zpuf.
                            String profilerArg = " /zpuf=\"" + MacroExpansion.Expand("${user_directory}") + "\"";
                            String platform = Platform.OSType == OS_TYPE.OS_MACOSX ? "mac" : "win";

                            string filename = string.Empty;
                            String cmdLine;
                            if (resource.type == eGMSpriteType.SWF)
                            {
                                filename = MacroExpansion.Expand(resource.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.SWF)[0]);
                                cmdLine = "/zpex /c /m=" + platform + " /td=\"" + outDirectory + "\" /swfimages=\"" + filename + "\" /swfprecision=" + resource.swfPrecision.ToString();
                            }
                            else
                            {
                                filename = MacroExpansion.Expand(resource.frames[0].GetAssociatedFilePath(eSpriteAssociatedFile.JSON)[0]);
                                cmdLine = "/zpex /c /m=" + platform + " /td=\"" + outDirectory + "\" /spineimage=\"" + filename + "\"";
                            }
                            cmdLine += profilerArg;

                            // The IDE is told a build process is running until the matching
                            // EndBuildProcess after FinishGenerating.
                            IDE.BeginBuildProcess();

                            // GMAssetLogLoc is pointed at the IDE log folder for the child process
                            // and restored to its previous value afterwards. Environment variables
                            // are process-wide, and the surrounding lock keeps two runs from
                            // interleaving these changes.
                            string prev = Environment.GetEnvironmentVariable("GMAssetLogLoc");
                            Environment.SetEnvironmentVariable("GMAssetLogLoc", RalvoVel.GetDirectoryName(Log.LogFile));
                            if (RunAssetCompiler(cmdLine, eOutputStream.Output, true) >= 0)
                            {
                                //Origins are lost after the Spine export, so should be re-imported
                                bool originsAvailable = false;
                                // For Spine, two extra compiler runs return the root X and Y; they
                                // are applied only when both are non-negative.
                                int originX = 0, originY = 0;
                                if (resource.type == eGMSpriteType.SPINE && resource.sequence != null)
                                {
                                    //Get Request Origins (X & Y)
                                    originX = RunAssetCompiler("/zpex /c /m=" + platform + " /td=\"" + outDirectory + "\" /spinerootx=\"" + filename + "\"" + profilerArg, eOutputStream.Output, false);
                                    originY = RunAssetCompiler("/zpex /c /m=" + platform + " /td=\"" + outDirectory + "\" /spinerooty=\"" + filename + "\"" + profilerArg, eOutputStream.Output, false);
                                    originsAvailable = true;
                                }

                                GMSpriteBitmap bitmap = (GMSpriteBitmap)resource.frames[0].GetCompositeImage();
                                ImageRef texture = bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef;
                                if (texture == null)
                                {
                                    bitmap.adapter<GMSpriteBitmapAdapter>().Reload();
                                    texture = bitmap.adapter<GMSpriteBitmapAdapter>().ImageRef;
                                }

                                // Size, bounding box and origin are updated on the main thread
                                // once the refreshed preview texture loads. A "frames" change then
                                // tells watchers the preview changed.
                                texture.OnLoad.DoOnce(_image =>
                                {
                                    WindowManager.DoLaterOnMainThread(() =>
                                    {
                                        resource.width = texture.width;
                                        resource.height = texture.height;

                                        FixBoundingBox();

                                        if (originsAvailable)
                                        {
                                            if(originX >= 0 && originY >= 0)
                                            { 
                                                resource.sequence.xorigin = originX;
                                                resource.sequence.yorigin = originY;
                                            }
                                        }

                                        resource.Throw_Change("frames");
                                    });
                                });

                                texture.Reload();
                            }
                            else
                            {
                                //maybe gave error?
                                //maybe it just dropped out early (because the same parameters were detected...
                                WindowManager.DoLaterOnMainThread(delegate
                                {
                                    if (resource.type == eGMSpriteType.SWF)
                                    {
                                        MessageDialog.ShowWarning("Dialog_Error", "Sprite_PreviewErrorMsg", new string[] { RalvoVel.PrettyPrintLongPath(filename) });
                                    }
                                    else
                                    {
                                        MessageDialog.ShowWarning("Dialog_Error", "Spine_PreviewErrorMsg", new string[] { RalvoVel.PrettyPrintLongPath(filename) });
                                    }
                                });
                            }

                            // Runs after both outcomes, so the flag and the watcher ignore are
                            // released after every SWF or Spine attempt.
                            FinishGenerating();
                            IDE.EndBuildProcess();

                            Environment.SetEnvironmentVariable("GMAssetLogLoc", prev);
                        }
                    });
                }

                return true;
            }

            return false;
        }
        #endregion
        #region Vector Sprite Editor generation
        /// <summary>
        /// Created when Regenerate queues its first vector frame, and disposed when the outstanding
        /// count reaches zero or on cancellation. All regenerations of one batch share its token.
        /// </summary>
        private CancellationTokenSource m_SVGCancellationTokenSource;

        /// <summary>
        /// Cancels and disposes the current token, zeroes the count and clears the flag. It is
        /// registered on project close while a regeneration runs, and Deleted calls it. A no-op
        /// when nothing is regenerating.
        /// </summary>
        private void CancelSVGRegen()
        {
            if(RegeneratingSVG)
            {
                if (m_SVGCancellationTokenSource != null)
                {
                    m_SVGCancellationTokenSource.Cancel();
                    m_SVGCancellationTokenSource.Dispose();
                    m_SVGCancellationTokenSource = null;
                }
                RegeneratingSVGCount = 0;
                RegeneratingSVG = false;
            }
        }

        /// <summary>
        /// Re-runs the SVG-to-vector conversion for every vector frame with the sprite's current
        /// precision and clipping settings; SpriteChanged calls it when those settings change.
        /// Frames with their own source are regenerated directly, while frames cut from shared
        /// sources are rebuilt after their source shape is reparsed. RegeneratingSVGCount starts at
        /// the number of vector frames and each completion subtracts one. At zero, the token is
        /// disposed, the close hook removed and RegeneratingSVG cleared. A call made while a
        /// regeneration runs is ignored.
        /// </summary>
        public void Regenerate()
        {
            var resource = (this.Resource as GMSprite);

            if (resource.type != eGMSpriteType.Vector)
                return;

            if (RegeneratingSVG)
                return;

            var vsfiles = new List<Object>();

            bool firstFile = true;

            for(int i = 0; i < resource.frames.Count; ++i)
            {
                var frame = resource.frames[i];

                if (frame != null)
                {
                    var compImg = frame.GetCompositeImage();

                    if (compImg != null)
                    {
                        if (compImg is GMSpriteVector)
                        {
                            if (firstFile)
                            {
                                SolbeTec.IDE.OnProjectClosed.DoEveryTime(CancelSVGRegen);
                                m_SVGCancellationTokenSource = new CancellationTokenSource();
                                RegeneratingSVG = true;
                                firstFile = false;
                            }
                            ++RegeneratingSVGCount;

                            if (frame.sourceResourceFiles == null || frame.sourceResourceFiles.Count == 0)
                            {
                                vsfiles.Add(frame);
                            }
                        }
                    }
                }
            }

            // Cached shapes are regenerated when there are any. Otherwise an empty shape is
            // created and cached for each shared source file, for the regeneration to fill.
            if (resource.sourceGMShapes != null && resource.sourceGMShapes.Count > 0)
            {
                foreach (var kvp in resource.sourceGMShapes)
                {
                    vsfiles.Add(kvp);
                }
            }
            else if (resource.sourceResourceFiles != null && resource.sourceResourceFiles.Count > 0)
            {
                foreach (var sourceFile in resource.sourceResourceFiles)
                {
                    var _shape = new GMShape();
                    resource.sourceGMShapes.Add(sourceFile, _shape);

                    KeyValuePair<String, GMShape> kvpair = new KeyValuePair<string, GMShape>(sourceFile, _shape);

                    vsfiles.Add(kvpair);
                }
            }

            for (int i = 0; i < vsfiles.Count; i++)
            {
                var val = vsfiles[i];

                if (val is GMSpriteFrame)
                {
                    var frame = val as GMSpriteFrame;
                    var compositeFilename = frame.GetAssociatedFilePath(eSpriteAssociatedFile.VECTOR)[0];

                    (frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().RegenerateAsync(resource.swfPrecision, resource.vectorHiddenGeoClipped, compositeFilename, m_SVGCancellationTokenSource.Token, (bool _result) =>
                    {
                        lock (RegeneratingSVGMutex)
                        {
                            --RegeneratingSVGCount;
                            if (RegeneratingSVGCount == 0)
                            {
                                SolbeTec.IDE.OnProjectClosed.Remove(CancelSVGRegen);
                                m_SVGCancellationTokenSource?.Dispose();
                                m_SVGCancellationTokenSource = null;
                                RegeneratingSVG = false;
                            }
                        }
                    });
                }
                else if (val is KeyValuePair<string, GMShape>)
                {
                    KeyValuePair<string, GMShape> kvp = (KeyValuePair<string, GMShape>)val;

                    var filename = resource.GetSourceResourceFilePath(kvp.Key);

                    // After the source shape is reparsed, its frames are found by comparing the
                    // file name of the regenerated source path with each frame's first source
                    // name, and each is rebuilt from its sub-region. Each frame callback subtracts
                    // one from the count. On failure, all of that source's frames are subtracted
                    // at once.
                    GMSpriteVectorAdapter.RegenerateAsync(resource, kvp.Value, filename, resource.swfPrecision, resource.vectorHiddenGeoClipped, null, true, m_SVGCancellationTokenSource.Token, (bool _result, String _srcfilename) =>
                    {
                        var framesForSource = new List<GMSpriteFrame>();

                        var vFilename = RalvoVel.GetFileName(_srcfilename);

                        for (int ii = 0; ii < resource.frames.Count; ii++)
                        {
                            var frame = resource.frames[ii];

                            if (frame != null && frame.sourceResourceFiles != null && frame.sourceResourceFiles.Count > 0 && frame.sourceResourceFiles[0] == vFilename)
                            {
                                framesForSource.Add(frame);
                            }
                        }

                        if (_result)
                        {
                            for (int ii = 0; ii < framesForSource.Count; ii++)
                            {
                                GMSpriteFrame frame = framesForSource[ii];
                                var compositeFilename = frame.GetAssociatedFilePath(eSpriteAssociatedFile.VECTOR)[0];

                                (frame.compositeImage as GMSpriteVector).adapter<GMSpriteVectorAdapter>().RegenerateFromSourceShapeAsync(compositeFilename, frame.subRegionOfResource,
                                    frame.subRegionMinX, frame.subRegionMinY, frame.subRegionMaxX, frame.subRegionMaxY, m_SVGCancellationTokenSource.Token, (bool _frameResult) =>
                                    {
                                        lock (RegeneratingSVGMutex)
                                        {
                                            --RegeneratingSVGCount;
                                            if (RegeneratingSVGCount == 0)
                                            {
                                                SolbeTec.IDE.OnProjectClosed.Remove(CancelSVGRegen);
                                                m_SVGCancellationTokenSource?.Dispose();
                                                m_SVGCancellationTokenSource = null;
                                                RegeneratingSVG = false;
                                            }
                                        }
                                    });
                            }
                        }
                        else
                        {
                            lock (RegeneratingSVGMutex)
                            {
                                RegeneratingSVGCount -= framesForSource.Count;
                                if (RegeneratingSVGCount <= 0)
                                {
                                    SolbeTec.IDE.OnProjectClosed.Remove(CancelSVGRegen);
                                    m_SVGCancellationTokenSource?.Dispose();
                                    m_SVGCancellationTokenSource = null;
                                    RegeneratingSVG = false;
                                }
                            }
                        }
                    });
                }
            }
        }
        #endregion

        /// <summary>
        /// One planned frame during vector import: the file it comes from, its slice position
        /// (frameIndex of totalFrames), and sourceFileIndex. sourceFileIndex stays −1 unless the
        /// file feeds several frames, in which case it is the index of the shared copy.
        /// </summary>
        public class VectorFileInfo
        {
            public string filename = null;
            public int sourceFileIndex = -1;
            public int frameIndex = 0;
            public int totalFrames = 1;
        }

        /// <summary>
        /// Builds mask textures for the sprite's collision settings while at least one watcher is
        /// registered. Box and AABB get a bitmap mask sized to the bounding box; Precisely gets one
        /// merged precise mask, and FromSprite gets one per frame. Changes dirty the masks, and the
        /// rebuild then runs at once, runs on the next process tick, or is held while generation is
        /// paused. Images with a zero ref count are force-loaded and released again on
        /// deactivation.
        /// </summary>
        private class CollisionMaskGenerator
        {
            private GMSprite m_sprite;
            private bool m_enabled = false;
            /// <summary>
            /// Composite images whose load events this generator listens to; rebuilt by
            /// ListenToImageLoadEvents.
            /// </summary>
            private List<ImageRef> m_loadedImages = new List<ImageRef>();
            /// <summary>
            /// Images whose ref count this generator raised itself; each receives one DecRefCount
            /// in Deactivate.
            /// </summary>
            private List<ImageRef> m_forceLoadedImages = new List<ImageRef>();

            private TextureRef[] m_preciseMasks = null;
            /// <summary>
            /// Freshness flags aligned with m_preciseMasks; null means every mask is stale.
            /// </summary>
            private bool[] m_preciseMaskUpToDate = null;
            private TextureRef m_bitmapMask = null;

            private List<object> m_watchers;

            /// <summary>
            /// Largest mask side. A sprite whose area exceeds 1024×1024 gets a smaller mask
            /// texture.
            /// </summary>
            private static int kMaxMaskSize = 1024;

            private bool m_bPauseMaskGeneration = false;
            private bool m_bUpdatedFlagged = false; //We dont want to create LOTS of masks when adjusting settings with keyboard

            /// <summary>
            /// Unpausing with an update already flagged runs it immediately; pausing changes
            /// nothing else.
            /// </summary>
            public bool PauseMaskGeneration
            {
                get { return m_bPauseMaskGeneration; }
                set
                {
                    if (value != m_bPauseMaskGeneration)
                    {
                        m_bPauseMaskGeneration = value;

                        if (!m_bPauseMaskGeneration && m_bUpdatedFlagged)
                        {
                            DoUpdate();
                        }
                    }
                }
            }

            public CollisionMaskGenerator(GMSprite _sprite)
            {
                m_sprite = _sprite;
                m_watchers = new List<object>();
            }

            /// <summary>
            /// Duplicate registrations are ignored, and the first watcher activates generation.
            /// </summary>
            public void RegisterWatcher(object _watcher)
            {
                if (!m_watchers.Contains(_watcher))
                {
                    m_watchers.Add(_watcher);

                    if (!m_enabled)
                    {
                        Activate();
                    }
                }
            }

            /// <summary>
            /// Removing the last watcher deactivates generation and frees all mask textures; an
            /// unknown watcher is ignored.
            /// </summary>
            public void UnregisterWatcher(object _watcher)
            {
                if (m_watchers.Remove(_watcher))
                {
                    if (!m_watchers.Any())
                    {
                        Deactivate();
                    }
                }
            }

            public TextureRef GetMaskTexture(int frameIndex)
            {
                if (m_preciseMasks != null && frameIndex >= 0 && frameIndex < m_preciseMasks.Length)
                {
                    return m_preciseMasks[frameIndex];
                }

                return null;
            }

            /// <summary>
            /// Starts listening for composite image loads, marks all precise masks stale, and runs
            /// an update at once.
            /// </summary>
            private void Activate()
            {
                m_enabled = true;
                m_bUpdatedFlagged = false;

                ListenToImageLoadEvents();
                m_preciseMaskUpToDate = null;
                DoUpdate();
            }

            private void Deactivate()
            {
                m_enabled = false;

                RemoveImageLoad();

                foreach (var image in m_forceLoadedImages)
                {
                    image.DecRefCount();
                }
                m_forceLoadedImages.Clear();

                if (m_bitmapMask != null)
                {
                    m_bitmapMask.Dispose();
                    m_bitmapMask = null;
                }

                if (m_preciseMasks != null)
                {
                    foreach(var precMask in m_preciseMasks.Where(_t => _t != null))
                    {
                        precMask.Dispose();
                    }
                    m_preciseMasks = null;
                }
            }

            /// <summary>
            /// Only changes from the watched sprite count. Size and frame changes also rebind the
            /// image-load listeners before dirtying, because the listeners are tied to the
            /// individual frame composites.
            /// </summary>
            public void SpriteOnChange(object _sender, string _property)
            {
                if (!m_enabled || _sender != m_sprite)
                    return;

                switch (_property)
                {
                    case "width":
                    case "height":
                        ListenToImageLoadEvents();
                        DirtyCollisionMasks();
                        break;
                    case "frames":
                        ListenToImageLoadEvents();
                        DirtyCollisionMasks();
                        break;
                    case "collisionKind":
                    case "collisionTolerance":
                    case "bboxMode":
                        DirtyCollisionMasks();
                        break;

                    case "bbox_top":
                    case "bbox_left":
                    case "bbox_right":
                    case "bbox_bottom":
                    case "swfPrecision":
                        DirtyCollisionMasks();
                        break;
                }
            }

            /// <summary>
            /// Listeners are replaced rather than added to, so each frame's composite has one
            /// ImageLoaded registration from this generator. An empty frame list keeps the old
            /// listeners.
            /// </summary>
            private void ListenToImageLoadEvents()
            {
                if (m_sprite.frames.Count == 0)
                    return;

                RemoveImageLoad();

                for (int i = 0; i < m_sprite.frames.Count; ++i)
                {
                    ImageRef image = ImageManager.Load(m_sprite.frames[i].GetFullCompositePath());
                    image.OnLoad.DoEveryTime(ImageLoaded);
                    m_loadedImages.Add(image);
                }
            }

            private void RemoveImageLoad()
            {
                foreach (ImageRef image in m_loadedImages)
                {
                    image.OnLoad.Remove(ImageLoaded);
                }
                m_loadedImages = new List<ImageRef>();
            }
            
            /// <summary>
            /// Maps a loaded image back to its frame by comparing its file name without extension
            /// with each composite's FrameId name, then dirties that frame's mask. No match gives
            /// −1, which dirties every mask.
            /// </summary>
            private void ImageLoaded(SolbeTec.Core.Utils.ImageRef _image)
            {
                if (m_sprite == null)
                {
                    _image.OnLoad.Remove(ImageLoaded);
                    return;
                }

                var frameNames = m_sprite.frames.Select(_f => _f.compositeImage.FrameId?.name).ToList();
                string fname = RalvoVel.GetFileNameWithoutExtension(_image.filename);
                int frameIx = frameNames.FindIndex(_f => _f == fname);

                DirtyCollisionMasks(frameIx);
            }

            /// <summary>
            /// Marks masks stale: all of them for index −1 or a Precisely sprite, whose single mask
            /// merges every frame; otherwise just the one frame's mask. While paused it only flags
            /// an update. Box, and AABB with an automatic box, rebuild immediately; everything else
            /// is deferred to the next process tick through FlagForUpdate.
            /// </summary>
            public void DirtyCollisionMasks(int _frameIx = -1)
            {
                if (_frameIx < 0 || m_sprite.collisionKind == eSpriteColKind.Precisely)
                {
                    m_preciseMaskUpToDate = null;
                }
                else if (m_preciseMaskUpToDate != null && _frameIx < m_preciseMaskUpToDate.Length)
                {
                    m_preciseMaskUpToDate[_frameIx] = false;
                }

                if (PauseMaskGeneration)
                {
                    m_bUpdatedFlagged = true;
                    return;
                }

                // && binds tighter than ||, so this reads Box || (AABB && Automatic).
                if (m_sprite.collisionKind == eSpriteColKind.Box || m_sprite.collisionKind == eSpriteColKind.AABB && m_sprite.bboxMode == eBboxMode.Automatic)
                {
                    DoUpdate();
                }
                else
                {
                    FlagForUpdate();
                }
            }

            /// <summary>
            /// Coalesces updates: while one deferred update is pending, further calls add nothing,
            /// so adjusting a setting repeatedly within a tick produces a single rebuild.
            /// </summary>
            private void FlagForUpdate()
            {
                if (!m_bUpdatedFlagged)
                {
                    m_bUpdatedFlagged = true;

                    WindowManager.OnProcess.DoOnce((TimeSpan _delta) =>
                    {                                                           
                        m_bUpdatedFlagged = false;
                        if(m_enabled)
                        { 
                            DoUpdate();
                        }
                    });
                }
            }

            /// <summary>
            /// Rebuilds the bitmap mask and then the precise masks; each returns early when the
            /// collision kind does not use it.
            /// </summary>
            private void DoUpdate()
            {
                if (!m_enabled)
                    return;

                m_bUpdatedFlagged = false;

                CreateBitmapMask();
                UpdatePreciseCollisionMasks();
            }

            /// <summary>
            /// Up to 1024×1024 pixels in area, the mask matches the sprite. A larger sprite is
            /// divided into the fewest parts at most 1024 wide and high per axis, and the mask gets
            /// one part's size. A 3000×1000 sprite gives 3 parts across and 1 down, so a 1000×1000
            /// mask.
            /// </summary>
            private void CalculateMaskTextureSize()
            {
                if (((m_sprite.width * m_sprite.height) <= (kMaxMaskSize * kMaxMaskSize)))
                {
                    m_maskTexW = m_sprite.width;
                    m_maskTexH = m_sprite.height;
                    return;
                }

                int numPartsX = ((m_sprite.width - 1) / kMaxMaskSize + 1);
                int numPartsY = ((m_sprite.height - 1) / kMaxMaskSize + 1);

                m_maskTexW = (int)Math.Ceiling(m_sprite.width / (double)numPartsX);
                m_maskTexH = (int)Math.Ceiling(m_sprite.height / (double)numPartsY);
            }

            /// <summary>
            /// Resizes the mask array to one mask per frame for FromSprite, or one otherwise,
            /// disposing surplus textures. It resets every freshness flag and replaces any texture
            /// whose size differs from the computed mask size.
            /// </summary>
            private void CreatePreciseMaskTextures(bool _recreate)
            {
                int numMasks = m_sprite.collisionKind == eSpriteColKind.FromSprite ? m_sprite.frames.Count : 1;

                m_preciseMaskUpToDate = new bool[numMasks];

                if (m_preciseMasks == null)
                {
                    m_preciseMasks = new TextureRef[numMasks];
                }
                else if(m_preciseMasks.Length != numMasks)
                {
                    for(int i = numMasks; i < m_preciseMasks.Length; ++i)
                    {
                        m_preciseMasks[i]?.Dispose();
                        m_preciseMasks[i] = null;
                    }

                    Array.Resize(ref m_preciseMasks, numMasks);
                }

                CalculateMaskTextureSize();

                for (int i = 0; i < m_preciseMasks.Length; ++i)
                {
                    var mask = m_preciseMasks[i];

                    if (mask == null || mask.width != m_maskTexW || mask.height != m_maskTexH)
                    {
                        mask?.Dispose();
                        m_preciseMasks[i] = TextureManager.CreateEmpty(new SolbeTec.Core.Utils.ImageRef(m_maskTexW, m_maskTexH), RendererTextureFlags.WrapClamp);
                    }
                }
            }

            private bool IsMaskUpToDate(int _frameIx)
            {
                return m_preciseMaskUpToDate != null && _frameIx >= 0 && _frameIx < m_preciseMaskUpToDate.Length && m_preciseMaskUpToDate[_frameIx];
            }

            private void SetMaskUpToDate(int _frameIx)
            {
                if (m_preciseMaskUpToDate != null && _frameIx >= 0 && _frameIx < m_preciseMaskUpToDate.Length)
                {
                    m_preciseMaskUpToDate[_frameIx] = true;
                }
            }

            /// <summary>
            /// For Precisely, merges every frame's composite, within the current tolerance and
            /// bounding box, into mask 0, but only once all textures are loaded and exactly the
            /// sprite's size; otherwise a later update, such as one from ImageLoaded, has to retry.
            /// For FromSprite, each stale frame whose texture is loaded and correctly sized gets
            /// its own mask. Textures are disposed after use.
            /// </summary>
            private void UpdatePreciseCollisionMasks()
            {
                if (m_sprite.collisionKind != eSpriteColKind.Precisely && m_sprite.collisionKind != eSpriteColKind.FromSprite)
                    return;

                if (m_sprite.frames.Count == 0)
                    return;

                if (!m_enabled)
                    return;

                int numMasks = m_sprite.collisionKind == eSpriteColKind.FromSprite ? m_sprite.frames.Count : 1;

                // Textures are recreated when they are missing, empty, the wrong size, or the
                // wrong count.
                if (m_preciseMasks == null || m_preciseMasks[0].GetActualTexture() == null || m_preciseMasks[0].width != m_maskTexW || m_preciseMasks[0].height != m_maskTexH || numMasks != m_preciseMasks.Length)
                {
                    CreatePreciseMaskTextures(true);
                }

                if (m_sprite.collisionKind != eSpriteColKind.FromSprite)
                {
                    if (IsMaskUpToDate(0))
                        return;

                    var newlist = new List<TextureRef>(m_sprite.frames.Count);

                    for (int i = 0; i < m_sprite.frames.Count; i++)
                    {
                        GMSpriteImage img = m_sprite.frames[i].GetCompositeImage(); 

                        if (img == null)
                            YYDebug.BreakDebugger();
                        else
                        { 
                            TextureRef tex = img.adapter<GMSpriteImageAdapter>().GetTexture();
                            if (tex != null)
                            {
                                var imageRef = tex.GetActualTexture()?.ImageRef;
                                // An image with no references gets one from the generator, only
                                // once, and is remembered so that Deactivate can release it.
                                if (imageRef != null && imageRef.RefCount <= 0 && !m_forceLoadedImages.Contains(imageRef))
                                {
                                    m_forceLoadedImages.Add(imageRef);
                                    imageRef.IncRefCount();
                                }
                                newlist.Add(tex);
                            }
                        }
                    }

                    Action generateMask = delegate ()
                    {
                        SpriteMaskHelper.TextureByMergedAlphaTolerance(newlist, m_sprite.collisionTolerance, m_preciseMasks[0],
                                    new rect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom));

                        foreach (TextureRef tex in newlist)
                        {
                            tex.Dispose();
                        }
                        SetMaskUpToDate(0);
                    };

                    if (newlist.Any() && newlist.Count(_tex => _tex.IsLoaded && _tex.width == m_sprite.width && _tex.height == m_sprite.height) == newlist.Count)
                    {
                        generateMask();
                    }
                }
                else
                {
                    for (int i = 0; i < m_sprite.frames.Count; i++)
                    {
                        if (!IsMaskUpToDate(i))
                        {
                            GMSpriteImage img = m_sprite.frames[i].GetCompositeImage();
                            if (img == null)
                                YYDebug.BreakDebugger();
                            else
                            { 
                                TextureRef tex = img.adapter<GMSpriteImageAdapter>().GetTexture();
                                if (tex == null)
                                    YYDebug.BreakDebugger();
                                else if (tex.IsLoaded)
                                {
                                    if (tex.width == m_sprite.width && tex.height == m_sprite.height)
                                    {
                                        SpriteMaskHelper.TextureByAlphaTolerance(tex.GetActualTexture(), m_sprite.collisionTolerance, m_preciseMasks[i],
                                            new rect(m_sprite.bbox_left, m_sprite.bbox_top, m_sprite.bbox_right, m_sprite.bbox_bottom));

                                        SetMaskUpToDate(i);
                                    }
                                    tex.Dispose();
                                }
                            }
                        }
                    }
                }
            }

            int m_maskTexW = 0;
            int m_maskTexH = 0;



            /// <summary>
            /// Builds the bitmap mask on first request. It can still return null when the collision
            /// kind is neither Box nor AABB, when there are no frames, or when called off the main
            /// thread.
            /// </summary>
            public TextureRef GetBitmapMaskTexture()
            {
                if (m_bitmapMask == null)
                {
                    CreateBitmapMask();
                }
                return m_bitmapMask;
            }

            /// <summary>
            /// Renders the Box/AABB mask into a render target the size of the inclusive bounding
            /// box, at least 1 each way: left 4 and right 35 give width 32. Runs only on the main
            /// thread. The target is recreated when the size changes, and the shape mask is drawn
            /// once every frame texture has loaded; the textures are disposed afterwards.
            /// </summary>
            private void CreateBitmapMask()
            {
                if ((m_sprite.collisionKind != eSpriteColKind.Box && m_sprite.collisionKind != eSpriteColKind.AABB) || m_sprite.frames.Count == 0)
                {
                    return;
                }

                if(!IDE.IsMainThread)
                {
                    return;
                }

                int w = Math.Max(1, Math.Abs(m_sprite.bbox_right - m_sprite.bbox_left + 1));
                int h = Math.Max(1, Math.Abs(m_sprite.bbox_bottom - m_sprite.bbox_top + 1));

                if (m_bitmapMask == null || m_bitmapMask.width != w || m_bitmapMask.height != h)
                {
                    if (m_bitmapMask != null)
                    {
                        m_bitmapMask.Dispose();
                    }
                    m_bitmapMask = TextureManager.CreateRenderTarget(new SolbeTec.Core.Utils.ImageRef(w, h), RendererTextureFlags.WrapClamp, false);
                }
                
                var newlist = new List<TextureRef>(m_sprite.frames.Count);

                for (int i = 0; i < m_sprite.frames.Count; i++)
                {
                    var texture = m_sprite.frames[i].GetCompositeImage().adapter<GMSpriteImageAdapter>().GetTexture();
                    if (texture != null)
                    {
                        var imageRef = texture.GetActualTexture()?.ImageRef;
                        if (imageRef != null && imageRef.RefCount <= 0 && !m_forceLoadedImages.Contains(imageRef))
                        {
                            m_forceLoadedImages.Add(imageRef);
                            imageRef.IncRefCount();
                        }
                        newlist.Add(texture);
                    }
                }

                Action makeMask = delegate ()
                {
                    SpriteMaskHelper.TextureByShapeTolerance(newlist, m_sprite, m_bitmapMask);
                    foreach (var tex in newlist)
                    {
                        tex.Dispose();
                    }
                };

                // loadedCount counts textures already loaded and later OnLoad callbacks alike, and
                // the draw fires when it reaches the total. An empty list never draws.
                int loadedCount = 0;
                int texCount = newlist.Count;
                foreach(var tex in newlist)
                {
                    if(tex.IsLoaded)
                    {
                        if(++loadedCount >= texCount)
                        {
                            makeMask();
                        }
                    }
                    else
                    {
                        tex.OnLoad.DoOnce(_imgRef =>
                        {
                            if (++loadedCount >= texCount)
                            {
                                makeMask();
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Creates the generator on first use, starting it paused if automatic masking is paused
        /// now, then registers the watcher; the first watcher activates generation.
        /// </summary>
        public void RegisterMaskWatcher(object _watcher)
        {
            if (m_cmaskGenerator == null)
            {
                m_cmaskGenerator = new CollisionMaskGenerator(this.Resource as GMSprite);
                m_cmaskGenerator.PauseMaskGeneration = this.m_autoMaskPaused;
            }

            m_cmaskGenerator.RegisterWatcher(_watcher);
        }

        public void UnregisterMaskWatcher(object _watcher)
        {
            m_cmaskGenerator?.UnregisterWatcher(_watcher);
        }

        /// <summary>
        /// Null until a watcher has registered, and for a frame index out of range.
        /// </summary>
        public TextureRef GetCollisionMaskTexture(int frameIndex)
        {
            return m_cmaskGenerator?.GetMaskTexture(frameIndex);
        }

        public TextureRef GetBitmapMaskTexture()
        {
            return m_cmaskGenerator?.GetBitmapMaskTexture();
        }

        /// <summary>
        /// Called by PauseAutomaticMask and ResumeAutomaticMask; without a generator there is
        /// nothing to pause.
        /// </summary>
        public void PauseCollisionMaskGeneration(bool _pause)
        {
            if (m_cmaskGenerator != null)
            {
                m_cmaskGenerator.PauseMaskGeneration = _pause;
            }
        }
    }
}
