/*
 * Holds the naming preferences for identifiers and asset kinds: one free-form blocklist string
 * plus a NamingRule for each symbol or resource kind. Each property is registered with the
 * preferences system through a Prefs attribute that gives a key, a number, a display label, a
 * second string key and an ePrefType. The rule properties use ePrefType.children, and NamingRule's
 * own Style, Prefix, Suffix and PreserveUnderscores carry their own Prefs attributes. Both
 * constructors fill in defaults, so no rule and no string property starts out null.
 */
using System;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.TextEditor2
{
	/// <summary>
	/// The constructor gives every rule property its own non-null NamingRule, so code reading one
	/// can skip null checks on a freshly built database.
	/// </summary>
	public class NamingRuleDatabase
	{
		/// <summary>
		/// Unlike every entry below, this one passes no "intellisense" argument and backs a
		/// label-type preference with a bool.
		/// </summary>
		[Prefs("GM2017HelpLabel", 0, "GM2017 Help Label", "Feather_GM2017Help", ePrefType.label)]
		public bool GM2017HelpLabel { get; set; }

		/// <summary>
		/// A single text_string preference; it stays one string here, while the naming rules use
		/// the children pref type.
		/// </summary>
		[Prefs("NameBlocklist", 1, "Identifier Blocklist", "Feather_NameBlocklist", "intellisense", ePrefType.text_string)]
		public string Blocklist { get; set; }

		/// <summary>
		/// Every rule entry passes the same number, 2, and ePrefType.children, so the NamingRule's
		/// attributed properties appear beneath it.
		/// </summary>
		[Prefs("InstanceVariableNameRule", 2, "Instance Variable Naming Rule", "Feather_InstanceVariable", "intellisense", ePrefType.children)]
		public NamingRule InstanceVariable { get; set; }

		[Prefs("LocalVariableNameRule", 2, "Local Variable Naming Rule", "Feather_LocalVariable", "intellisense", ePrefType.children)]
		public NamingRule LocalVariable { get; set; }

		[Prefs("ParamVariableNameRule", 2, "Function Parameter Naming Rule", "Feather_ParamVariable", "intellisense", ePrefType.children)]
		public NamingRule ParamVariable { get; set; }

		[Prefs("EnumNameRule", 2, "Enum Naming Rule", "Feather_Enum", "intellisense", ePrefType.children)]
		public NamingRule Enum { get; set; }

		[Prefs("EnumMemberNameRule", 2, "Enum Member Naming Rule", "Feather_EnumMember", "intellisense", ePrefType.children)]
		public NamingRule EnumMember { get; set; }

		[Prefs("MacroNameRule", 2, "Macro Naming Rule", "Feather_Macro", "intellisense", ePrefType.children)]
		public NamingRule Macro { get; set; }

		[Prefs("FunctionNameRule", 2, "Function Naming Rule", "Feather_Function", "intellisense", ePrefType.children)]
		public NamingRule Function { get; set; }

		[Prefs("ConstructorFunctionNameRule", 2, "Constructor Function Naming Rule", "Feather_ConstructorFunction", "intellisense", ePrefType.children)]
		public NamingRule ConstructorFunction { get; set; }

		[Prefs("AnimationCurveNameRule", 2, "Animation Curve Naming Rule", "Feather_AnimationCurve", "intellisense", ePrefType.children)]
		public NamingRule AnimationCurve { get; set; }

		[Prefs("SpriteNameRule", 2, "Sprite Naming Rule", "Feather_Sprite", "intellisense", ePrefType.children)]
		public NamingRule Sprite { get; set; }

		[Prefs("TileSetNameRule", 2, "TileSet Naming Rule", "Feather_TileSet", "intellisense", ePrefType.children)]
		public NamingRule TileSet { get; set; }

		[Prefs("SoundNameRule", 2, "Sound Naming Rule", "Feather_Sound", "intellisense", ePrefType.children)]
		public NamingRule Sound { get; set; }

		[Prefs("PathNameRule", 2, "Path Naming Rule", "Feather_Path", "intellisense", ePrefType.children)]
		public NamingRule Path { get; set; }

		[Prefs("ScriptNameRule", 2, "Script Naming Rule", "Feather_Script", "intellisense", ePrefType.children)]
		public NamingRule Script { get; set; }

		[Prefs("ShaderNameRule", 2, "Shader Naming Rule", "Feather_Shader", "intellisense", ePrefType.children)]
		public NamingRule Shader { get; set; }

		[Prefs("FontNameRule", 2, "Font Naming Rule", "Feather_Font", "intellisense", ePrefType.children)]
		public NamingRule Font { get; set; }

		[Prefs("TimelineNameRule", 2, "Timeline Naming Rule", "Feather_Timeline", "intellisense", ePrefType.children)]
		public NamingRule Timeline { get; set; }

		[Prefs("ObjectNameRule", 2, "Object Naming Rule", "Feather_Object", "intellisense", ePrefType.children)]
		public NamingRule Object { get; set; }

		[Prefs("RoomNameRule", 2, "Room Naming Rule", "Feather_Room", "intellisense", ePrefType.children)]
		public NamingRule Room { get; set; }

		[Prefs("SequenceNameRule", 2, "Sequence Naming Rule", "Feather_Sequence", "intellisense", ePrefType.children)]
		public NamingRule Sequence { get; set; }

		/// <summary>
		/// The only rule whose default is Unconstrained; no other property of this class uses that
		/// style.
		/// </summary>
		[Prefs("OtherResourceNameRule", 2, "Other Resource Naming Rule", "Feather_OtherResource", "intellisense", ePrefType.children)]
		public NamingRule OtherResource { get; set; }

		public NamingRuleDatabase()
		{
			// Defaults used until preferences override them; each symbol or asset kind gets its
			// own NamingRule instance, so editing one never changes another.
			this.InstanceVariable = new NamingRule { Style = NamingRule.NameStyle.all_lower };
			// Locals and parameters share style and prefix but are separate objects.
			this.LocalVariable = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "_" };
			// Traced example: with these defaults, a local and a parameter both take the "_"
			// prefix and the all_lower style, and no suffix.
			this.ParamVariable = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "_" };
			// Enums, enum members and macros all default to ALL_UPPER with no prefix.
			this.Enum = new NamingRule { Style = NamingRule.NameStyle.ALL_UPPER };
			this.EnumMember = new NamingRule { Style = NamingRule.NameStyle.ALL_UPPER };
			this.Macro = new NamingRule { Style = NamingRule.NameStyle.ALL_UPPER };
			this.Function = new NamingRule { Style = NamingRule.NameStyle.all_lower };
			// Constructor functions and scripts use UpperCamelCase while plain functions stay
			// all_lower.
			this.ConstructorFunction = new NamingRule { Style = NamingRule.NameStyle.UpperCamelCase };
			// From here on, most asset kinds pair all_lower with a short prefix for their kind
			// that ends in an underscore, such as "spr_" for Sprite; Script is the exception.
			this.AnimationCurve = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "ac_" };
			this.Sprite = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "spr_" };
			this.TileSet = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "ts_" };
			this.Sound = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "snd_" };
			this.Path = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "pth_" };
			this.Script = new NamingRule { Style = NamingRule.NameStyle.UpperCamelCase };
			this.Shader = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "sh_" };
			this.Font = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "fnt_" };
			this.Timeline = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "tl_" };
			this.Object = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "obj_" };
			this.Room = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "rm_" };
			this.Sequence = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "seq_" };
			// The catch-all kind is Unconstrained with no prefix.
			this.OtherResource = new NamingRule { Style = NamingRule.NameStyle.Unconstrained };
			// Empty rather than null, so code reading the blocklist string never has to handle
			// null.
			this.Blocklist = "";
		}
	}

	/// <summary>
	/// One naming rule: a case style plus optional prefix and suffix; consumers of
	/// NamingRuleDatabase use one instance per symbol kind.
	/// </summary>
	public class NamingRule
	{
		/// <summary>
		/// Five styles; the database defaults use every one except lowerCamelCase, which only a
		/// bare NamingRule gets.
		/// </summary>
		public enum NameStyle
		{
			Unconstrained,
			UpperCamelCase,
			lowerCamelCase,
			ALL_UPPER,
			all_lower,
		}

		/// <summary>
		/// Uses the Enum pref type, which matches its NameStyle type.
		/// </summary>
		[Prefs("NameStyle", "Naming Style", "Feather_NamingStyle", "intellisense", ePrefType.Enum)]
		public NameStyle Style { get; set; }

		/// <summary>
		/// Only Prefix is set by the database defaults; Suffix and PreserveUnderscores keep this
		/// constructor's values.
		/// </summary>
		[Prefs("Prefix", "Prefix", "Feather_NamingPrefix", "intellisense", ePrefType.text_string)]
		public string Prefix { get; set; }

		[Prefs("Suffix", "Suffix", "Feather_NamingSuffix", "intellisense", ePrefType.text_string)]
		public string Suffix { get; set; }

		/// <summary>
		/// Never set by any database default, so it is false in every default rule.
		/// </summary>
		[Prefs("PreserveUnderscores", "PreserveUnderscores", "Feather_NamingPreserveUnderscores", "intellisense", ePrefType.boolean)]
		public bool PreserveUnderscores { get; set; }

		/// <summary>
		/// Object initializers in NamingRuleDatabase run after this constructor, so the Style they
		/// give replaces lowerCamelCase, while a rule with no Prefix in its initializer keeps the
		/// empty string.
		/// </summary>
		public NamingRule()
		{
			// Empty prefix and suffix by default, never null.
			Prefix = "";
			// No database default assigns a suffix, so every default rule ends up with an empty
			// one.
			Suffix = "";
			// A bare rule defaults to lowerCamelCase, which none of the database defaults uses.
			Style = NameStyle.lowerCamelCase;
			PreserveUnderscores = false;
		}
	}
}
