/*
 * Holds the code editor's colour and font theme: one text style for each kind of highlighted token
 * and line-number state, plus plain colours for the background, selections, line markers, bracket
 * matching, folding and tab lines. The parameterless constructor fills every property with
 * built-in values and then passes each text style, and finally the whole object, to StyleManager
 * under a fixed name. The other constructor assigns nothing itself and leaves the work to
 * PreferencesManager.InitClass. The static members give platform-dependent font defaults and the
 * sentinel values that the token styles use for settings they do not fix themselves.
 */
using FendaRen.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using Core.CoreOS.System;
using Platform = Core.CoreOS.System.Platform;

namespace SolbeTec.TextEditor.Preferences
{
	/// <summary>
	/// Implements ICodeEditorColours with settable properties, so the values set by a constructor
	/// can be replaced later by any holder of the instance.
	/// </summary>
	public class CodeEditorColours : ICodeEditorColours
    {
        /// <summary>
        /// Evaluated on every read, with no caching: "Menlo" on MacOS and "Consolas" on every other
        /// OSType, Linux included, even though the constructor picks a separate Linux style name.
        /// </summary>
        public static string DefaultCodeFont
        {
            get { return Platform.OSType switch
                {
	                OSType.MacOS => "Menlo",
	                _ => "Consolas"
                };
            }
        }

        /// <summary>
        /// Recomputed on each access in the same way as the font: 9 on MacOS and 10 elsewhere.
        /// </summary>
        public static int DefaultCodeFontSize
        {
	        get
	        {
		        return Platform.OSType switch
		        {
			        OSType.MacOS => 9,
			        _ => 10
		        };
	        }
        }

		/// <summary>
		/// A mutable static field, not readonly. The constructor reads it when building
		/// DefaultText, so a change affects only instances created afterwards.
		/// </summary>
		public static eFontStyle DefaultCodeFontStyle = eFontStyle.regular;

        /// <summary>
        /// The same value the constructor passes for DefaultText, which casts eAntiAliasType.Crisp
        /// directly rather than reading this property.
        /// </summary>
        public static int DefaultCodeFontAA => (int)eAntiAliasType.Crisp;

        /// <summary>
        /// Holds the same packed value as the DefaultText and NormalText colours and as the
        /// non-Light branch of DefaultOutputColour.
        /// </summary>
        public static readonly Colour UseDefaultColour = new(4290822336u);

        /// <summary>
        /// Forms a set of "use default" sentinels with the three fields below. Every token style
        /// except DefaultText is built from them for whichever of font, style, size and
        /// anti-aliasing it does not fix. These fields are static and not readonly, so reassigning
        /// them changes only styles constructed later.
        /// </summary>
        public static string UseDefaultFont = "Use Default";

		/// <summary>
		/// A size of -1 cannot be a real point size, so it works as a marker rather than a
		/// measurement.
		/// </summary>
		public static int UseDefaultSize = -1;

		public static eFontStyle UseDefaultStyle = eFontStyle.use_default;

		public static int UseDefaultAA = (int)eAntiAliasType.UseDefault;

		/// <summary>
		/// Reads the machine-level skin preference on each access and returns a new Colour every
		/// time. Only the exact string "Light" selects the first value; any other string, or no
		/// value, gives the second.
		/// </summary>
		public static Colour DefaultOutputColour
		{
			get
			{
				return PreferencesManager.Get<string>("machine.General Settings.Skin", false) == "Light" ? new Colour(4281545523u) : new Colour(4290822336u);
			}
		}

        /// <summary>
        /// Each ITextStyle property carries a Prefs attribute with a name, a text, a codeeditor_
        /// key and ePrefType.font. The Colour properties further down instead use ePrefType.colour
        /// and also carry a CSS attribute.
        /// </summary>
        [Prefs("Default", "Default Text Settings", "codeeditor_defaulttext", ePrefType.font)]
        public ITextStyle DefaultText { get; set; }

        [Prefs("Normal Text", "Normal Text", "codeeditor_normaltext", ePrefType.font)]
        public ITextStyle NormalText { get; set; }
        
        [Prefs("Keywords", "Keywords", "codeeditor_keywords", ePrefType.font)]
        public ITextStyle Keywords { get; set; }

        [Prefs("Values", "Colour of values.", "codeeditor_values", ePrefType.font)]
        public ITextStyle Values { get; set; }

        [Prefs("Strings", "Colour of strings.", "codeeditor_strings", ePrefType.font)]
        public ITextStyle Strings { get; set; }

        [Prefs("Comments", "Colour of comments.", "codeeditor_comments", ePrefType.font)]
        public ITextStyle Comments { get; set; }

        [Prefs("Constants", "Colour of constants.", "codeeditor_constants", ePrefType.font)]
        public ITextStyle Constants { get; set; }

        [Prefs("Builtin Variables", "Colour of built-in variables.", "codeeditor_builtinvariables", ePrefType.font)]
        public ITextStyle BuiltinVariables { get; set; }

        [Prefs("Object Variables", "Colour of object variables.", "codeeditor_objectvariables", ePrefType.font)]
        public ITextStyle ObjectVariables { get; set; }

        [Prefs("Functions", "Colour of builtin function names.", "codeeditor_builtinfunctions", ePrefType.font)]
        public ITextStyle Functions { get; set; }

        [Prefs("Script Names", "Colour of script names.", "codeeditor_scriptnames", ePrefType.font)]
        public ITextStyle ScriptNames { get; set; }

        [Prefs("Resource Names", "Colour of resource names.", "codeeditor_resourcenames", ePrefType.font)]
        public ITextStyle ResourceNames { get; set; }

        [Prefs("Enums", "Colour of enumeration names.", "codeeditor_enums", ePrefType.font)]
        public ITextStyle Enums { get; set; }

        [Prefs("Enum Entries", "Colour of enumeration entries.", "codeeditor_enumentries", ePrefType.font)]
        public ITextStyle EnumEntries { get; set; }
        
        [Prefs("Macros", "Colour of macros.", "codeeditor_macros", ePrefType.font)]
        public ITextStyle Macros { get; set; }

        [Prefs("Local Variables", "Colour of local variables.", "codeeditor_localvars", ePrefType.font)]
        public ITextStyle LocalVariables { get; set; }
        
        [Prefs("Global Variables", "Colour of global variables.", "codeeditor_globalvars", ePrefType.font)]
        public ITextStyle GlobalVariables { get; set; }
        
        [Prefs("Static Variables", "Colour of static variables.", "codeeditor_staticvars", ePrefType.font)]
        public ITextStyle StaticVariables { get; set; }
        
        /// <summary>
        /// There are three line-number styles: normal, read-only and bookmark. Only the bookmark
        /// one gets a fixed size in the constructor.
        /// </summary>
        [Prefs("Line Number Text", "Colour of line number text.", "codeeditor_linenumber", ePrefType.font)]
        public ITextStyle LineNumberText { get; set; }

        [Prefs("Read Only Line Numbers", "style for read-only line number text.", "codeeditor_readonlylines", ePrefType.font)]
        public ITextStyle ReadOnlyLineNumberText { get; set; }

        [Prefs("Bookmark Line Numbers", "style for bookmark line number text.", "codeeditor_bookmarklines", ePrefType.font)]
        public ITextStyle BookmarkLineNumberText { get; set; }

        [Prefs("White Space", "White space text style", "codeeditor_whitespacestyle", ePrefType.font)]
        public ITextStyle WhiteSpaceText { get; set; }

        [Prefs("Obsolete Symbols", "Obsolete symbols style", "codeeditor_obsolete_style", ePrefType.font)]
        public ITextStyle ObsoleteSymbols { get; set; }

        [Prefs("Struct Members", "Struct Member style", "codeeditor_struct_member_style", ePrefType.font)]
        public ITextStyle StructMember { get; set; }

        [Prefs("Braces", "Brace style", "codeeditor_braces", ePrefType.font)]
        public ITextStyle Braces { get; set; }

        /// <summary>
        /// From here to the constructor, each property is a plain Colour with two names: a
        /// snake_case CSS name and a codeeditor_ preference key.
        /// </summary>
        [CSS("background", "Colour of the background")]
        [Prefs("Background", "Colour of the background.", "codeeditor_backgroundcolour", ePrefType.colour)]
        public Colour Background { get; set; }

        [CSS("current_line_colour", "Colour of the current line")]
        [Prefs("CurrentLine", "Colour of the current line.", "codeeditor_currentline", ePrefType.colour)]
        public Colour CurrentLine { get; set; }

        [CSS("selection_colour", "Colour of selections")]
        [Prefs("Selections", "Colour of selections.", "codeeditor_selection", ePrefType.colour)]
        public Colour Selections { get; set; }

        [CSS("highlight_colour", "Colour of hightlighted text")]
        [Prefs("HighlightColour", "Highlighted text colour", "codeeditor_highlight", ePrefType.colour)]
        public Colour HighlightColour { get; set; }

        [CSS("debugger_colour", "Colour of line debugger is on")]
        [Prefs("DebuggerColour", "Colour of line debugger is on", "codeeditor_debugger", ePrefType.colour)]
        public Colour DebuggerLineColour { get; set; }

        [CSS("error_line_colour", "Colour of an error line")]
        [Prefs("ErrorLine", "Colour of an error line.", "codeeditor_errorline", ePrefType.colour)]
        public Colour ErrorLine { get; set; }

        [CSS("selected_line_colour", "Colour of a selected line number")]
        [Prefs("SelectedLineNumber", "Colour of selected line number.", "codeeditor_selectedline", ePrefType.colour)]
        public Colour SelectedLineNumber { get; set; }

        [CSS("line_change_colour", "Colour of a selected line number")]
        [Prefs("LineChange", "Colour of changed line.", "codeeditor_changedline", ePrefType.colour)]
        public Colour LineChange { get; set; }

        [CSS("status_bar_text_selected", "The colour of the intellisense text up to the current point")]
        [Prefs("StatusBarTextSelected", "The colour of the intellisense text up to the current point", "codeeditor_statusbarselected", ePrefType.colour)]
        public Colour StatusBarTextSelected { get; set; }

        [CSS("status_bar_text_left", "The colour of the intellisense text left")]
        [Prefs("StatusBarTextLeft", "The colour of the intellisense text left", "codeeditor_intellisenseleft", ePrefType.colour)]
        public Colour StatusBarTextLeft { get; set; }

        [CSS("bracket_match_success", "Colour of successful bracket/quote matches")]
        [Prefs("BracketMatchSuccess", "Colour of successful bracket/quote matches", "codeeditor_bracketmatchsuccess", ePrefType.colour)]
        public Colour BracketMatchSuccess { get; set; }

        [CSS("bracket_match_fail", "Colour of failed bracket/quote matches")]
        [Prefs("BracketMatchFail", "Colour of failed bracket/quote matches", "codeeditor_bracketmatchfail", ePrefType.colour)]
        public Colour BracketMatchFail { get; set; }

        [CSS("folded_region", "folded #region colour")]
        [Prefs("FoldedRegion", "folded #region colour", "codeeditor_folded_region", ePrefType.colour)]
        public Colour FoldedRegion { get; set; }

        [CSS("folded_region_tag", "folded region tag colour")]
        [Prefs("FoldedRegionTag", "folded region tag colour", "codeeditor_folded_region_tag", ePrefType.colour)]
        public Colour FoldedRegionTag { get; set; }

        [CSS("tab_lines_colour", "tab lines colour")]
        [Prefs("TabLinesColour", "tab lines colour", "codeeditor_tab_lines_colour", ePrefType.colour)]
        public Colour TabLinesColour { get; set; }


        /// <summary>
        /// Assigns every property before any StyleManager.Set call, so each call receives a fully
        /// built object. Reordering so that Set runs first would pass null styles.
        /// </summary>
        public CodeEditorColours()
        {
	        // DefaultText is the only style built with a concrete font, style, size and
	        // anti-aliasing. It takes them from the static defaults, so on MacOS it gets Menlo at
	        // size 9 and elsewhere Consolas at size 10.
	        this.DefaultText = new TextStyle(new Colour(4290822336U), DefaultCodeFont, DefaultCodeFontStyle, DefaultCodeFontSize, (int) eAntiAliasType.Crisp);
	        // NormalText uses the same colour value as DefaultText, and its other four settings
	        // are the sentinels.
	        this.NormalText = new TextStyle(new Colour(4290822336U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        // Keywords and Braces are the only styles that override the font style with bold; they
	        // share their colour value with Functions and ScriptNames.
	        this.Keywords = new TextStyle(new Colour(4285643007U), UseDefaultFont, eFontStyle.bold, UseDefaultSize, UseDefaultAA);
	        this.Values = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Strings = new TextStyle(new Colour(4282417407U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Comments = new TextStyle(new Colour(4287623055U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Constants = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.BuiltinVariables = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.ObjectVariables = new TextStyle(new Colour(4282401023U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Functions = new TextStyle(new Colour(4285643007U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.ScriptNames = new TextStyle(new Colour(4285643007U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.ResourceNames = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Enums = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.EnumEntries = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Macros = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.LocalVariables = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.GlobalVariables = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.StaticVariables = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        // WhiteSpaceText, ObsoleteSymbols and the read-only line-number style each take a
	        // colour value different from the common token value used by most lines above.
	        this.WhiteSpaceText = new TextStyle(new Colour(4294901760U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.ObsoleteSymbols = new TextStyle(new Colour(4278190335U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.StructMember = new TextStyle(new Colour(4286611711U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Braces = new TextStyle(new Colour(4285643007U), UseDefaultFont, eFontStyle.bold, UseDefaultSize, UseDefaultAA);
	        // Size 8 is the only fixed size among the non-default styles. Its colour value is the
	        // same as the one given to Background below.
	        this.BookmarkLineNumberText = new TextStyle(new Colour(4280427042U), UseDefaultFont, UseDefaultStyle, 8, UseDefaultAA);
	        // LineNumberText keeps every sentinel and differs from the others only by colour.
	        this.LineNumberText = new TextStyle(new Colour(4294230848U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.ReadOnlyLineNumberText = new TextStyle(new Colour(4278190335U), UseDefaultFont, UseDefaultStyle, UseDefaultSize, UseDefaultAA);
	        this.Background = new Colour(4280427042U);
	        this.CurrentLine = new Colour(4282664004U);
	        // Selections, HighlightColour, DebuggerLineColour, BracketMatchSuccess,
	        // BracketMatchFail and TabLinesColour use values well below the others, so their top
	        // byte differs from the rest.
	        this.Selections = new Colour(1627385807U);
	        this.HighlightColour = new Colour(822083583U);
	        this.DebuggerLineColour = new Colour(855638271U);
	        // ErrorLine shares its value with ObsoleteSymbols and ReadOnlyLineNumberText.
	        this.ErrorLine = new Colour(4278190335U);
	        this.SelectedLineNumber = new Colour(4288256460U);
	        // LineChange reuses the SelectedLineNumber value, so the two look the same unless one
	        // is changed.
	        this.LineChange = new Colour(4288256460U);
	        this.StatusBarTextSelected = new Colour(uint.MaxValue);
	        this.StatusBarTextLeft = new Colour(4284506208U);
	        this.BracketMatchSuccess = new Colour(1623771136U);
	        this.BracketMatchFail = new Colour(1610612936U);
	        // FoldedRegion and FoldedRegionTag both reuse the StatusBarTextLeft value.
	        this.FoldedRegion = new Colour(4284506208U);
	        this.FoldedRegionTag = new Colour(4284506208U);
	        this.TabLinesColour = new Colour(285212671U);
            
	        // The default text style goes to StyleManager under one of three names, chosen by OS:
	        // MacOS, Linux, or anything else. The font itself only separates MacOS from the rest.
	        if (Platform.OSType == OSType.MacOS )
		        StyleManager.Set(this.DefaultText, "code_default_mac");
	        else
		        if (Platform.OSType == OSType.Linux )
			        StyleManager.Set(this.DefaultText, "code_default_linux");
		        else
			        StyleManager.Set(this.DefaultText, "code_default");

            // Each token and line-number style is passed to StyleManager under its own code_ name.
            // The Colour properties are not passed one by one; they go only inside the whole
            // object at the end.
            StyleManager.Set(NormalText, "code_normal_text");
			StyleManager.Set(Keywords, "code_keywords");
			StyleManager.Set(Values, "code_values");
			StyleManager.Set(Strings, "code_strings");
			StyleManager.Set(Comments, "code_comments");
			StyleManager.Set(Constants, "code_constants");
			StyleManager.Set(BuiltinVariables, "code_built_in_variables");
			StyleManager.Set(ObjectVariables, "code_object_variables");
			StyleManager.Set(Functions, "code_functions");
			StyleManager.Set(ScriptNames, "code_script_names");
			StyleManager.Set(ResourceNames, "code_resource_names");
			StyleManager.Set(Enums, "code_enums");
			StyleManager.Set(EnumEntries, "code_enum_entries");
			StyleManager.Set(Macros, "code_macros");
			StyleManager.Set(LocalVariables, "code_local_variables");
			StyleManager.Set(StaticVariables, "code_static_variables");
			StyleManager.Set(GlobalVariables, "code_global_variables");
			StyleManager.Set(WhiteSpaceText, "code_white_space_text");
			StyleManager.Set(ObsoleteSymbols, "code_obsolete_symbols");
			StyleManager.Set(Braces, "code_braces");
			StyleManager.Set(LineNumberText, "code_line_number_text");
			StyleManager.Set(ReadOnlyLineNumberText, "code_readonly_line_number_text");
			StyleManager.Set(BookmarkLineNumberText, "code_bookmark_line_number_text");
			// Passes the finished instance last, after every property and every separate style has
			// been set.
			StyleManager.Set(this, "code_colours");
        }

		/// <summary>
		/// Assigns no property itself. Whatever PreferencesManager.InitClass does not set keeps the
		/// C# default, which is null for the ITextStyle properties and the default Colour for the
		/// others.
		/// </summary>
		public CodeEditorColours(string _namespace)
        {
	        PreferencesManager.InitClass(this, _namespace);
        }
    }
}
