/*
 * Holds the styling values for one GUI element: nearly every CSS-tagged property reads or writes
 * the single GUILayout the style owns, so setting a property here changes margins, content
 * anchors, sizes, colours, frame or clip in that layout. A style can also take a registered style
 * by name, which goes through Set and StyleManager.Set. Every instance registers itself by id in
 * the static CreatedStyles map and removes itself in Destroy. The static half turns short GUI file
 * names into full paths, searching the default GUI path and then plugin skin folders, and caches
 * every answer. Initialise hooks that cache to skin and plugin events so that it is cleared when
 * they fire. The file also defines StyleManagerException, which puts "Error: " in front of its
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Styles
{
    /*
     * GUIStyle
     * 
     * Defines style values than can determine the look and behaviour of an element. This can
     * include positioning the element together with drawing information. The GUIStyle uses 
     * a GUILayout to represent the layout information.
     */
    public class GUIStyle
    {
        /*
         * The layout for this GUIStyle
         */
        protected GUILayout m_layout = new GUILayout();
        /// <summary>
        /// Returns the same GUILayout instance that every forwarding property below writes into.
        /// There is no setter, so the instance cannot be swapped, but callers can still change its
        /// contents directly.
        /// </summary>
        [InspectableIgnore]
        public GUILayout Layout
        {
            get
            {
                return m_layout;
            }
        }

        /*
         * A callback for when the style is setup
         */
        public WeakEventStruct<EmptyCallback> OnFinishedApplyingStyle = new WeakEventStruct<EmptyCallback>();

        /*
         * The name of the overall GUIStyle
         */
        private string m_styleName = "";

        /// <summary>
        /// The field initializer runs before any constructor body. It adds one to the shared static
        /// counter and keeps the new value, so the first style gets 1 and the second gets 2.
        /// Because it runs first, the id already exists when the constructor registers the instance
        /// in CreatedStyles.
        /// </summary>
        private int m_id = ms_id += 1;

        /*
         * For Cache of current created styles
         */
        public static Dictionary<int, WeakReference<GUIStyle>> CreatedStyles { get; private set; } = new Dictionary<int, WeakReference<GUIStyle>>();

        /*
         * Constructor
         */
        public GUIStyle()
            : this("")
        {
        }

        /// <summary>
        /// The constructor registers the instance, then assigns the default colours, then applies a
        /// name if one is given. Because the defaults come first, the StyleManager.Set call made
        /// through StyleName runs after they are in place. The parameterless constructor passes ""
        /// here, which skips the name step.
        /// </summary>
        public GUIStyle(string _name)
        {
            // The map holds a weak reference, so it does not keep the style alive. The entry is
            // removed only by Destroy, so a style that is collected without Destroy leaves an
            // entry whose target is gone.
            CreatedStyles[m_id] = new WeakReference<GUIStyle>(this);

            // Set some sensible defaults
            ContentColour = Colour.White;
            // Both defaults go through the colour setters, so they write AreaColour slots 1 and 0
            // and mark the layout dirty.
            MarginColour = Colour.NOALPHA_Black;

            // Only the empty string is skipped. A null name fails this test and is passed to
            // StyleName, and from there to Set. Since m_styleName starts as "", that leads to
            // StyleManager.Set(this, null).
            if (_name != "")
            {
                StyleName = _name;
            }
        }

        /// <summary>
        /// Removes this style's registry entry and clears the frame name. Null passes through
        /// ResolveGUIPath unchanged, so Frame.FrameName becomes null. An override that does not
        /// call the base method leaves the entry in CreatedStyles.
        /// </summary>
        public virtual void Destroy()
        {
            CreatedStyles.Remove(m_id);

            FrameName = null;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is having style applied.
        /// </summary>
        /// <value><c>true</c> if this instance is having style applied; otherwise, <c>false</c>.</value>
        public bool IsHavingStyleApplied
        {
            // Set reads this flag. While it is true, Set calls StyleManager.Set again even when
            // the name has not changed. Nothing in this class sets the flag.
            get;
            set;
        }


        /// <summary>
        /// Gets or sets the style values.
        /// </summary>
        /// <value>The style values.</value>
        public Dictionary<string, StyleManager.StyleValue> StyleValues { get; private set; }

        /// <summary>
        /// Records the style value.
        /// </summary>
        /// <param name="styleValue">Style value.</param>
        public void RecordStyleValue(StyleManager.StyleValue styleValue)
        {
            // StyleValues stays null until the first value is recorded, so code that reads it has
            // to handle null.
            if (StyleValues == null)
            {
                StyleValues = new Dictionary<string, StyleManager.StyleValue>();
            }
            // Values are keyed by their Name, so recording a second value with the same name
            // replaces the first.
            StyleValues[styleValue.Name] = styleValue;
        }

        /*
         * Sets the overall style using a registered style by name.
         */
        public virtual void Set(string _name)
        {
            // Setting the same name again does nothing unless the style is being applied. For
            // example, Set("x") twice calls StyleManager.Set only once, but while
            // IsHavingStyleApplied is true both calls go through.
            if (m_styleName != _name || IsHavingStyleApplied)
            {
                // The name is stored before StyleManager.Set is called, so StyleName already
                // returns the new name while that call runs.
                m_styleName = _name;
                StyleManager.Set(this, _name);
            }
        }

        //=============================================================================
        /*
         *  Style Variable and property setup and access.
         */

        /*
         * Get/Set the style name used to setup the GUIStyle
         */
        [CSSFlags(eCSSFlags.StyleName)]
        public string StyleName
        {
            set
            {
                // The setter goes through Set, so it follows the same rule: assigning the current
                // name again is skipped unless a style is being applied.
                this.Set(value);
            }
            get
            {
                return m_styleName;
            }
        }

        /*
         * Margin
         */
        [CSS("margin", "The space between the border and everything else")]
        [InspectableIgnore]
        public GUIMeasurement[] Margin
        {
            set
            {
                // The array reference is handed straight to the layout, and this class makes no
                // copy of it.
                m_layout.Margin = value;
            }
            get
            {
                return m_layout.Margin;
            }
        }

        [CSS("margin_min", "The minimum space between the border and everything else")]
        [InspectableIgnore]
        public GUIMeasurement[] MinMargin
        {
            set
            {
                m_layout.MinMargin = value;
            }
            get
            {
                return m_layout.MinMargin;
            }
        }

        [CSS("margin_max", "The maximum space between the border and everything else")]
        [InspectableIgnore]
        public GUIMeasurement[] MaxMargin
        {
            set
            {
                m_layout.MaxMargin = value;
            }
            get
            {
                return m_layout.MaxMargin;
            }
        }

        [CSS("margin_colour", "The colour to fill the margin area with")]
        [InspectableIgnore]
        public Colour MarginColour
        {
            set
            {
                // AreaColour slot 0 holds the margin fill and slot 1 holds the content fill (see
                // ContentColour). The two colour setters are the only setters in this class that
                // set DirtyLayout themselves.
                m_layout.AreaColour[0] = value;
                m_layout.DirtyLayout = true;
            }
            get
            {
                return m_layout.AreaColour[0];
            }
        }

        [CSS("margin_top", "Top thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MarginTop
        {
            set
            {
                // Each edge property casts eGUIEdge to an int index. The Min and Max variants for
                // the same edge use the same index with their own layout methods.
                m_layout.SetMarginEdge((int)eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.GetMarginEdge((int)eGUIEdge.Top);
            }
        }

        [CSS("margin_mintop", "Min top thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MinMarginTop
        {
            set
            {
                // The min and max margin edges are kept apart from the margin edge itself; each
                // one is stored and read through its own GUILayout method.
                m_layout.SetMarginMinEdge((int)eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.GetMarginMinEdge((int)eGUIEdge.Top);
            }
        }

        [CSS("margin_maxtop", "Max top thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MaxMarginTop
        {
            set
            {
                m_layout.SetMarginMaxEdge((int)eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.GetMarginMaxEdge((int)eGUIEdge.Top);
            }
        }

        [CSS("margin_bottom", "Bottom thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MarginBottom
        {
            set
            {
                m_layout.SetMarginEdge((int)eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.GetMarginEdge((int)eGUIEdge.Bottom);
            }
        }

        [CSS("margin_minbottom", "Min bottom thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MinMarginBottom
        {
            set
            {
                m_layout.SetMarginMinEdge((int)eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.GetMarginMinEdge((int)eGUIEdge.Bottom);
            }
        }

        [CSS("margin_maxbottom", "Max bottom thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MaxMarginBottom
        {
            set
            {
                m_layout.SetMarginMaxEdge((int)eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.GetMarginMaxEdge((int)eGUIEdge.Bottom);
            }
        }

        [CSS("margin_left", "Left thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MarginLeft
        {
            set
            {
                m_layout.SetMarginEdge((int)eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.GetMarginEdge((int)eGUIEdge.Left);
            }
        }

        [CSS("margin_minleft", "Min left thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MinMarginLeft
        {
            set
            {
                m_layout.SetMarginMinEdge((int)eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.GetMarginMinEdge((int)eGUIEdge.Left);
            }
        }

        [CSS("margin_maxleft", "Max left thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MaxMarginLeft
        {
            set
            {
                m_layout.SetMarginMaxEdge((int)eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.GetMarginMaxEdge((int)eGUIEdge.Left);
            }
        }

        [CSS("margin_right", "Right thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MarginRight
        {
            set
            {
                m_layout.SetMarginEdge((int)eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.GetMarginEdge((int)eGUIEdge.Right);
            }
        }

        [CSS("margin_minright", "Min right thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MinMarginRight
        {
            set
            {
                m_layout.SetMarginMinEdge((int)eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.GetMarginMinEdge((int)eGUIEdge.Right);
            }
        }

        [CSS("margin_maxright", "Max right thickness for margin")]
        [InspectableIgnore]
        public GUIMeasurement MaxMarginRight
        {
            set
            {
                m_layout.SetMarginMaxEdge((int)eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.GetMarginMaxEdge((int)eGUIEdge.Right);
            }
        }

        /*
         * Content
         */
        [CSS("content", "Array of anchors for content area")]
        [InspectableIgnore]
        public GUIMeasurement[] Content
        {
            set
            {
                // The content anchors, their min and max arrays and the flags below all belong to
                // the content area, not to the margin.
                m_layout.Content = value;
            }
            get
            {
                return m_layout.Content;
            }
        }

        [CSS("content_min", "Array of min pos for content area")]
        [InspectableIgnore]
        public GUIMeasurement[] MinContent
        {
            set
            {
                m_layout.MinContent = value;
            }
            get
            {
                return m_layout.MinContent;
            }
        }

        [CSS("content_max", "Array of max pos for content area")]
        [InspectableIgnore]
        public GUIMeasurement[] MaxContent
        {
            set
            {
                m_layout.MaxContent = value;
            }
            get
            {
                return m_layout.MaxContent;
            }
        }

        [CSS("content_flags", "Array of flags for content area")]
        [InspectableIgnore]
        public GUIContentFlags ContentFlags
        {
            set
            {
                m_layout.ContentFlags = value;
            }
            get
            {
                return m_layout.ContentFlags;
            }
        }

        [CSS("top", "Anchor content area relative to parent top by given amount")]
        [InspectableIgnore]
        public GUIMeasurement Top
        {
            set
            {
                // The single-edge anchor properties write one element of the content anchors
                // through an index, so the other edges keep their values.
                m_layout.SetContentAnchor((int)eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.GetContentAnchor((int)eGUIEdge.Top);
            }
        }

        [CSS("top_min", "Min top pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MinTop
        {
            set
            {
                m_layout.SetMinContentAnchor((int)eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.GetMinContentAnchor((int)eGUIEdge.Top);
            }
        }

        [CSS("top_max", "Max top pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MaxTop
        {
            set
            {
                m_layout.SetMaxContentAnchor((int)eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.GetMaxContentAnchor((int)eGUIEdge.Top);
            }
        }

        [CSS("top_flags", "Anchor flags (scale values to fit within parent)")]
        [InspectableIgnore]
        public eGUIAlignmentFlags TopFlags
        {
            set
            {
                // Unlike the measurement setters, the flags setter passes the eGUIEdge value
                // without an int cast. The getter reads the matching field of ContentFlags, so it
                // reflects whatever the layout stored there.
                m_layout.SetContentAnchorFlags(eGUIEdge.Top, value);
            }
            get
            {
                return m_layout.ContentFlags.Top;
            }
        }

        [CSS("bottom", "Anchor content area relative to parent bottom by given amount")]
        [InspectableIgnore]
        public GUIMeasurement Bottom
        {
            set
            {
                m_layout.SetContentAnchor((int)eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.GetContentAnchor((int)eGUIEdge.Bottom);
            }
        }

        [CSS("bottom_min", "Min bottom pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MinBottom
        {
            set
            {
                m_layout.SetMinContentAnchor((int)eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.GetMinContentAnchor((int)eGUIEdge.Bottom);
            }
        }

        [CSS("bottom_max", "Max bottom pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MaxBottom
        {
            set
            {
                m_layout.SetMaxContentAnchor((int)eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.GetMaxContentAnchor((int)eGUIEdge.Bottom);
            }
        }

        [CSS("bottom_flags", "Anchor flags (scale values to fit within parent)")]
        [InspectableIgnore]
        public eGUIAlignmentFlags BottomFlags
        {
            set
            {
                m_layout.SetContentAnchorFlags(eGUIEdge.Bottom, value);
            }
            get
            {
                return m_layout.ContentFlags.Bottom;
            }
        }

        [CSS("left", "Anchor content area relative to parent left by given amount")]
        [InspectableIgnore]
        public GUIMeasurement Left
        {
            set
            {
                m_layout.SetContentAnchor((int)eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.GetContentAnchor((int)eGUIEdge.Left);
            }
        }

        [CSS("left_min", "Min left pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MinLeft
        {
            set
            {
                m_layout.SetMinContentAnchor((int)eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.GetMinContentAnchor((int)eGUIEdge.Left);
            }
        }

        [CSS("left_max", "Max left pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MaxLeft
        {
            set
            {
                m_layout.SetMaxContentAnchor((int)eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.GetMaxContentAnchor((int)eGUIEdge.Left);
            }
        }

        [CSS("left_flags", "Anchor flags (scale values to fit within parent)")]
        [InspectableIgnore]
        public eGUIAlignmentFlags LeftFlags
        {
            set
            {
                m_layout.SetContentAnchorFlags(eGUIEdge.Left, value);
            }
            get
            {
                return m_layout.ContentFlags.Left;
            }
        }

        [CSS("right", "Anchor content area relative to parent right by given amount")]
        [InspectableIgnore]
        public GUIMeasurement Right
        {
            set
            {
                m_layout.SetContentAnchor((int)eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.GetContentAnchor((int)eGUIEdge.Right);
            }
        }

        [CSS("right_min", "Min right pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MinRight
        {
            set
            {
                m_layout.SetMinContentAnchor((int)eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.GetMinContentAnchor((int)eGUIEdge.Right);
            }
        }

        [CSS("right_max", "Max right pos of content area")]
        [InspectableIgnore]
        public GUIMeasurement MaxRight
        {
            set
            {
                m_layout.SetMaxContentAnchor((int)eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.GetMaxContentAnchor((int)eGUIEdge.Right);
            }
        }

        [CSS("right_flags", "Anchor flags (scale values to fit within parent)")]
        [InspectableIgnore]
        public eGUIAlignmentFlags RightFlags
        {
            set
            {
                m_layout.SetContentAnchorFlags(eGUIEdge.Right, value);
            }
            get
            {
                return m_layout.ContentFlags.Right;
            }
        }

        /*
         * Direct sizing
         */
        [CSS("width", "Width of content area")]
        [InspectableIgnore]
        public GUIMeasurement Width
        {
            set
            {
                // Width and Height set the content size directly. Each has its own min, max and
                // flags values in the layout, kept apart from the edge anchors.
                m_layout.ContentWidth = value;
            }
            get
            {
                return m_layout.ContentWidth;
            }
        }

        [CSS("width_min", "Min width of content area")]
        [InspectableIgnore]
        public GUIMeasurement MinWidth
        {
            set
            {
                m_layout.MinContentWidth = value;
            }
            get
            {
                return m_layout.MinContentWidth;
            }
        }

        [CSS("width_max", "Max width of content area")]
        [InspectableIgnore]
        public GUIMeasurement MaxWidth
        {
            set
            {
                m_layout.MaxContentWidth = value;
            }
            get
            {
                return m_layout.MaxContentWidth;
            }
        }

        [CSS("width_flags", "Width flags (percentage or pixels, scale values to fit within parent)")]
        [InspectableIgnore]
        public eGUIAlignmentFlags WidthFlags
        {
            set
            {
                // The flags passed here are stored as they are. According to the CSS description,
                // they choose between percentage and pixel values and whether to scale to fit the
                // parent.
                m_layout.ContentWidthFlags = value;
            }
            get
            {
                return m_layout.ContentWidthFlags;
            }
        }

        [CSS("height", "Height of content area")]
        [InspectableIgnore]
        public GUIMeasurement Height
        {
            set
            {
                m_layout.ContentHeight = value;
            }
            get
            {
                return m_layout.ContentHeight;
            }
        }

        [CSS("height_min", "Min height of content area")]
        [InspectableIgnore]
        public GUIMeasurement MinHeight
        {
            set
            {
                m_layout.MinContentHeight = value;
            }

            get
            {
                return m_layout.MinContentHeight;
            }
        }

        [CSS("height_max", "Max height of content area")]
        [InspectableIgnore]
        public GUIMeasurement MaxHeight
        {
            set
            {
                m_layout.MaxContentHeight = value;
            }
            get
            {
                return m_layout.MaxContentHeight;
            }
        }

        [CSS("height_flags", "Height flags (percentage or pixels, scale values to fit within parent)")]
        [InspectableIgnore]
        public eGUIAlignmentFlags HeightFlags
        {
            set
            {
                m_layout.ContentHeightFlags = value;
            }
            get
            {
                return m_layout.ContentHeightFlags;
            }
        }

        [CSS("colour", "The colour to fill the content area with")]
        [InspectableIgnore]
        public virtual Colour ContentColour
        {
            set
            {
                // Writes AreaColour slot 1 and marks the layout dirty. This property is virtual,
                // so a subclass can change how the content colour is stored.
                m_layout.AreaColour[1] = value;
                m_layout.DirtyLayout = true;
            }
            get
            {
                return m_layout.AreaColour[1];
            }
        }

        /*
         * Content frame options
         */
        [CSS("position", "9 rectangle Sizes used for all frame drawing")]
        [InspectableIgnore]
        public irect[] FrameSizes
        {
            set
            {
                // This property is set through the CSS key "position", even though the value it
                // holds is the array of frame sizes.
                m_layout.Frame.Sizes = value;
            }
            get
            {
                return m_layout.Frame.Sizes;
            }
        }

        [CSS("frame_options", "Options on how to render the 9 sprite frame")]
        [InspectableIgnore]
        public eGUIFrame FrameFlags
        {
            set
            {
                m_layout.Frame.FrameFlags = value;
            }
            get
            {
                return m_layout.Frame.FrameFlags;
            }
        }

        /*
         * The name of the frame image; it is resolved to a full path through ResolveGUIPath when set
         */
        [CSS("frame_name", "Name of image to use for the 9 sprite frame")]
        [InspectableIgnore]
        public string FrameName
        {
            set
            {
                // The value is passed through ResolveGUIPath before it is stored, so the getter
                // may return a different string from the one assigned. For example, "button.png"
                // found under the default GUI path reads back as the combined path.
                m_layout.Frame.FrameName = ResolveGUIPath(value);
            }
            get
            {
                return m_layout.Frame.FrameName;
            }
        }

        [InspectableIgnore]
        public TextureRef FrameTexture
        {
            get
            {
                // This property is read-only here. The texture comes from the layout's frame.
                return m_layout.Frame.FrameTexture;
            }
        }

        [InspectableIgnore]
        public GUIFrame Frame
        {
            get
            {
                return m_layout.Frame;
            }
        }

        /*
         * Clip offsets, normally (0,0,0,0), which adjusts the content area by the clip offsets passed in (x1,y1,x2,y2)
         */
        [CSS("clip", "Internal clip offsets inside the content area (normally (0,0,0,0)")]
        [InspectableIgnore]
        public GUIMeasurement[] Clip
        {
            set
            {
                // As with the other array properties, the reference is passed straight to the
                // layout.
                m_layout.Clip = value;
            }
            get
            {
                return m_layout.Clip;
            }
        }

        /// <summary>
        /// Only the m_id field initializer advances this counter, and it is never reset, so ids
        /// keep rising for the life of the process.
        /// </summary>
        private static int ms_id;

        /// <summary>
        /// Ties the cache clearing to skin changes and to GUI plugins being loaded or unloaded.
        /// Until this is called, cached paths stay in place even after a skin change or plugin
        /// load.
        /// </summary>
        public static void Initialise()
        {
            Skin.OnSkinChanged.DoEveryTime(InvalidateCachedGuiFiles);
            Plugins.GUIPluginHandler.OnGuiPluginLoaded.DoEveryTime(InvalidateCachedGuiFiles);
            Plugins.GUIPluginHandler.OnGuiPluginUnloaded.DoEveryTime(InvalidateCachedGuiFiles);
        }

        private static void InvalidateCachedGuiFiles()
        {
            // Clearing the cache makes the next ResolveGUIPath call for each name search the disk
            // again.
            CachedGuiFiles.Clear();
        }

        /// <summary>
        /// Returns a full path for a GUI file name. The lookup order is: cache; the default path;
        /// the same path with ${current_skin} replaced by ${default_skin}; plugin skin folders; and
        /// finally the input unchanged. The first match wins, and the result is cached under the
        /// input string.
        /// </summary>
        public static string ResolveGUIPath(string _path)
        {
            // Null or empty input is returned as it is and is never cached.
            if (string.IsNullOrEmpty(_path)) return _path;

            // Paths that already name a skin location, and paths that are rooted once Expand() is
            // applied, are returned unchanged and skip the cache entirely.
            if (_path.StartsWith("${current_skin}")) return _path;
            if (System.IO.Path.IsPathRooted(_path.Expand())) return _path;

            // The cache key is the raw input, before any expansion, so two spellings of the same
            // file are stored as separate entries.
            if (CachedGuiFiles.TryGetValue(_path, out var result)) return result;

            //Skin file
            {
                var fullPath = Core.Utils.RalvoVel.Combine(StyleManager.DefaultPath, _path);
                // The existence check uses the expanded, platform-safe form of the path, but the
                // unexpanded combined path is what gets cached and returned.
                if (System.IO.File.Exists(FileAPI.FileSystem.PlatformSafePath(fullPath.Expand())))
                {
                    CachedGuiFiles[_path] = fullPath;
                    return fullPath;
                }
                // This second try only differs from the first when the combined path contains
                // ${current_skin}. Otherwise Replace returns the same string and the same check
                // runs again.
                fullPath = fullPath.Replace("${current_skin}", "${default_skin}");
                if (System.IO.File.Exists(FileAPI.FileSystem.PlatformSafePath(fullPath.Expand())))
                {
                    CachedGuiFiles[_path] = fullPath;
                    return fullPath;
                }
            }

            {
                //Plugin Skin Files
                var plgFile = FindFileInPlugin(_path);
                // FindFileInPlugin returns string.Empty when nothing is found, and this test
                // treats that as a miss.
                if (!string.IsNullOrEmpty(plgFile))
                {
                    CachedGuiFiles[_path] = plgFile;
                    return plgFile;
                }
            }

            // A miss is cached as the input itself. A file added later is therefore not found
            // until the cache is cleared by one of the events hooked in Initialise.
            CachedGuiFiles[_path] = _path;
            return _path;
        }

        /// <summary>
        /// The cache is static and shared by every style. Nothing here locks it.
        /// </summary>
        private static Dictionary<string, string> CachedGuiFiles = new Dictionary<string, string>();

        /// <summary>
        /// Searches the plugin skin folders for the current skin first and then for "Dark". In each
        /// matching folder it tries the Images subfolder before the folder itself. The first
        /// existing file is returned; otherwise the result is string.Empty.
        /// </summary>
        private static string FindFileInPlugin(string path)
        {
            string SearchPlugins(string skin, string c)
            {
                // Folders are matched by name suffix, so a folder ending in "Dark" matches the
                // skin "Dark". The folders are tried in the order StyleManager.PluginSkinFolders
                // gives them.
                foreach (var pluginSkinFolder in StyleManager.PluginSkinFolders.Where(folder => folder.EndsWith(skin)))
                {
                    string candidatePath = Core.Utils.RalvoVel.Combine(pluginSkinFolder, "Images", c);
                    // Here the candidate is checked as it was combined, without the Expand or
                    // PlatformSafePath calls used in ResolveGUIPath.
                    if (System.IO.File.Exists(candidatePath)) return candidatePath;

                    string candidate2 = Core.Utils.RalvoVel.Combine(pluginSkinFolder, c);
                    if (System.IO.File.Exists(candidate2)) return candidate2;
                }

                return string.Empty;
            }

            string originalSkinName = Plugins.GUIPluginHandler.CurrentSkinName;
            string returnPath = SearchPlugins(originalSkinName, path);
            if (!string.IsNullOrEmpty(returnPath)) return returnPath;
            // When the current skin is already "Dark", the fallback is skipped so the same folders
            // are not searched twice.
            if (originalSkinName == "Dark") return string.Empty;
            else return SearchPlugins("Dark", path);
        }

        /// <summary>
        /// Removes the expanded default GUI path from the front of a path, along with any leading
        /// slashes or backslashes. Both strings go through PlatformSafePath before they are
        /// compared. For example, with base "/gui", the path "/gui/skins/a.png" becomes
        /// "skins/a.png".
        /// </summary>
        public static string StripDefaultGUIPath(string _path)
        {
            if (!string.IsNullOrEmpty(_path))
            {
                var base_path = FileAPI.FileSystem.PlatformSafePath(StyleManager.DefaultPath.Expand());
                _path = FileAPI.FileSystem.PlatformSafePath(_path);
                // This is a plain string prefix test. A path that does not start with the base is
                // still returned in its platform-safe form, and null or empty input is returned
                // unchanged.
                if (_path.StartsWith(base_path))
                {
                    _path = _path.Substring(base_path.Length).TrimStart('\\', '/');
                }
            }
            return _path;
        }
    }

    /// <summary>
    /// Wraps the given text as "Error: " followed by the text, and passes that on as the exception
    /// message.
    /// </summary>
    public class StyleManagerException : Exception
    {
        public StyleManagerException(string _text)
            : base(string.Format("Error: {0}", _text))
        { }
    }
}
