/*
 * Keeps a linter's per-code severity settings and their metadata, and answers whether a strictness
 * profile hides a code. Construction reflects over the public properties and skips Profile. It
 * builds one LintMessageMetadata per remaining property through FromPropertyInfo and stores it by
 * its Code. Only after that does it assign each code's default severity and the default profile.
 * Get and InvalidateLocalization read only that per-instance cache, so both depend on the
 * constructor having finished. IsMessageProhibitedInProfile is static and reads only the shared
 * MessageProfile table, never an instance's Profile or severities, so callers must pass the
 * profile in.
 */
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;

namespace DalroMex.Feather.Config
{
    /// <summary>
    /// Holds one severity setting per diagnostic code plus the strictness profile. The static
    /// MessageProfile table decides which codes each profile hides.
    /// </summary>
    public class LintDatabase
  {
    /// <summary>
    /// Keyed by the metadata code and filled once in the constructor; no later code adds to or
    /// removes from it.
    /// </summary>
    readonly Dictionary<string, LintMessageMetadata> propertyInfoCache;
    /// <summary>
    /// Not a diagnostic. The constructor skips it by name when building the cache and later sets it
    /// to TypeErrors. Its attribute number is 1, where each diagnostic below carries its own code
    /// number. The static IsMessageProhibitedInProfile does not read this property, so a caller
    /// that wants the configured strictness must pass this value in.
    /// </summary>
    [Prefs("Profile", 1, "Profile", "Feather_Profile", "intellisense", ePrefType.Enum)]
    public LintProfile Profile { get; set; }

	/// <summary>
	/// Each diagnostic has the same shape: the property name, the first attribute string, the
	/// number and the start of the message all carry one code, here GM1000 and 1000. Keep them
	/// matching when adding one. The cache key is the Code that FromPropertyInfo produces, and both
	/// Get and the profile check look codes up by that string. The constructor defaults this code
	/// to Error, and MessageProfile maps it to SyntaxErrors.
	/// </summary>
	[Prefs("GM1000", 1000, "GM1000 - No enclosing loop from which to break.", "Feather_GM1000", "intellisense", ePrefType.Enum)]
    public LintType GM1000 { get; set; }
    
	/// <summary>
	/// Same severity and profile as GM1000: Error by default, mapped to SyntaxErrors.
	/// </summary>
	[Prefs("GM1001", 1001, "GM1001 - No enclosing loop from which to continue.", "Feather_GM1001", "intellisense", ePrefType.Enum)]
    public LintType GM1001 { get; set; }
    
	[Prefs("GM1002", 1002, "GM1002 - globalvar does not support inline initializers.", "Feather_GM1002", "intellisense", ePrefType.Enum)]
    public LintType GM1002 { get; set; }
    
	[Prefs("GM1003", 1003, "GM1003 - Enum assignment must be integer assignment.", "Feather_GM1003", "intellisense", ePrefType.Enum)]
    public LintType GM1003 { get; set; }
    
	/// <summary>
	/// {0} receives the repeated value and {1} the enum that already holds it. The constructor
	/// makes this an Error, and MessageProfile places it under SyntaxErrors.
	/// </summary>
	[Prefs("GM1004", 1004, "GM1004 - The enum value '{0}' has already been previously defined in the enum '{1}'.", "Feather_GM1004", "intellisense", ePrefType.Enum)]
    public LintType GM1004 { get; set; }
    
	[Prefs("GM1005", 1005, "GM1005 - Argument must be provided.", "Feather_GM1005", "intellisense", ePrefType.Enum)]
    public LintType GM1005 { get; set; }
    
	[Prefs("GM1006", 1006, "GM1006 - The enum '{0}' has already been previously declared.", "Feather_GM1006", "intellisense", ePrefType.Enum)]
    public LintType GM1006 { get; set; }
    
	[Prefs("GM1007", 1007, "GM1007 - Left-hand side of an assignment must be a variable.", "Feather_GM1007", "intellisense", ePrefType.Enum)]
    public LintType GM1007 { get; set; }
    
	[Prefs("GM1008", 1008, "GM1008 - The variable '{0}' is readonly and cannot be assigned to.", "Feather_GM1008", "intellisense", ePrefType.Enum)]
    public LintType GM1008 { get; set; }
    
	/// <summary>
	/// The placeholders are numbered, not ordered: {2} names the operation yet comes first, while
	/// {0} and {1} are the two operand types. Defaults to Warn and maps to TypeErrors. Under the
	/// order the profile check relies on, it is shown at TypeErrors and All but hidden at
	/// SyntaxErrors.
	/// </summary>
	[Prefs("GM1009", 1009, "GM1009 - Operation {2} between types '{0}' and '{1}' may result in unexpected behavior or an error during runtime.", "Feather_GM1009", "intellisense", ePrefType.Enum)]
    public LintType GM1009 { get; set; }
    
	/// <summary>
	/// Uses the same three placeholders as GM1009, with {2} now in the middle. It is the Error
	/// counterpart and is also mapped to TypeErrors.
	/// </summary>
	[Prefs("GM1010", 1010, "GM1010 - Cannot perform {2} operation between types '{0}' and '{1}'.", "Feather_GM1010", "intellisense", ePrefType.Enum)]
    public LintType GM1010 { get; set; }
    
	[Prefs("GM1011", 1011, "GM1011 - Implicit cast of type '{0}' to '{1}' may result in unexpected behavior or an error during runtime.", "Feather_GM1011", "intellisense", ePrefType.Enum)]
    public LintType GM1011 { get; set; }
    
	[Prefs("GM1012", 1012, "GM1012 - Malformed variable addressing expression.", "Feather_GM1012", "intellisense", ePrefType.Enum)]
    public LintType GM1012 { get; set; }
    
	[Prefs("GM1013", 1013, "GM1013 - Reference to variable '{0}' which has not been previously declared in '{1}'.", "Feather_GM1013", "intellisense", ePrefType.Enum)]
    public LintType GM1013 { get; set; }
    
	[Prefs("GM1014", 1014, "GM1014 - The enum '{0}' does not contain the value '{1}'.", "Feather_GM1014", "intellisense", ePrefType.Enum)]
    public LintType GM1014 { get; set; }
    
	[Prefs("GM1015", 1015, "GM1015 - Cannot divide or modulo expression by 0.", "Feather_GM1015", "intellisense", ePrefType.Enum)]
    public LintType GM1015 { get; set; }
    
	[Prefs("GM1016", 1016, "GM1016 - A boolean literal was unexpected at this time.", "Feather_GM1016", "intellisense", ePrefType.Enum)]
    public LintType GM1016 { get; set; }
    
	/// <summary>
	/// Defaults to Warn yet maps to SyntaxErrors, so this deprecation message stays visible at
	/// SyntaxErrors and every stricter profile, unlike the many 20xx Warn codes mapped to All.
	/// </summary>
	[Prefs("GM1017", 1017, "GM1017 - The function '{0}' is deprecated and usage is discouraged.", "Feather_GM1017", "intellisense", ePrefType.Enum)]
    public LintType GM1017 { get; set; }
    
	/// <summary>
	/// There is no GM1018 property, so no metadata is built for it and Get("GM1018") throws
	/// ArgumentException. Here {1} is the maximum count and {2} the number supplied. Filling them
	/// with 3 and 4 reads "takes no more than 3 arguments but 4 are provided".
	/// </summary>
	[Prefs("GM1019", 1019, "GM1019 - The function '{0}' takes no more than {1} arguments but {2} are provided.", "Feather_GM1019", "intellisense", ePrefType.Enum)]
    public LintType GM1019 { get; set; }
    
	/// <summary>
	/// Mirror of GM1019 for too few arguments, with {1} the minimum. Both default to Error and map
	/// to TypeErrors.
	/// </summary>
	[Prefs("GM1020", 1020, "GM1020 - The function '{0}' takes no less than {1} arguments but {2} are provided.", "Feather_GM1020", "intellisense", ePrefType.Enum)]
    public LintType GM1020 { get; set; }
    
	[Prefs("GM1021", 1021, "GM1021 - The function or script '{0}' does not exist.", "Feather_GM1021", "intellisense", ePrefType.Enum)]
    public LintType GM1021 { get; set; }
    
	[Prefs("GM1022", 1022, "GM1022 - An assignment was expected at this time.", "Feather_GM1022", "intellisense", ePrefType.Enum)]
    public LintType GM1022 { get; set; }
    
	[Prefs("GM1023", 1023, "GM1023 - The constant '{0}' is deprecated and usage is discouraged.", "Feather_GM1023", "intellisense", ePrefType.Enum)]
    public LintType GM1023 { get; set; }
    
	[Prefs("GM1024", 1024, "GM1024 - The built-in variable '{0}' is deprecated and usage is discouraged.", "Feather_GM1024", "intellisense", ePrefType.Enum)]
    public LintType GM1024 { get; set; }
    
	[Prefs("GM1025", 1025, "GM1025 - A number literal was unexpected at this time.", "Feather_GM1025", "intellisense", ePrefType.Enum)]
    public LintType GM1025 { get; set; }
    
	[Prefs("GM1026", 1026, "GM1026 - Left-hand side of postfix expression must be a variable.", "Feather_GM1026", "intellisense", ePrefType.Enum)]
    public LintType GM1026 { get; set; }
    
	[Prefs("GM1027", 1027, "GM1027 - A string literal was unexpected at this time.", "Feather_GM1027", "intellisense", ePrefType.Enum)]
    public LintType GM1027 { get; set; }
    
	[Prefs("GM1028", 1028, "GM1028 - Accessor is intended for type of '{0}' but '{1}' appears instead.", "Feather_GM1028", "intellisense", ePrefType.Enum)]
    public LintType GM1028 { get; set; }
    
	[Prefs("GM1029", 1029, "GM1029 - Potentially dangerous or unintended implicit cast from '{0}' to '{1}'.", "Feather_GM1029", "intellisense", ePrefType.Enum)]
    public LintType GM1029 { get; set; }
    
	[Prefs("GM1030", 1030, "GM1030 - The identifier '{0}' is reserved and cannot be used as a variable name.", "Feather_GM1030", "intellisense", ePrefType.Enum)]
    public LintType GM1030 { get; set; }
    
	[Prefs("GM1031", 1031, "GM1031 - The name '{0}' is an asset or constant and cannot be assigned to.", "Feather_GM1031", "intellisense", ePrefType.Enum)]
    public LintType GM1031 { get; set; }
    
	/// <summary>
	/// {0} holds the argument numbers that are never referenced and {1} the one that is. Defaults
	/// to Error under SyntaxErrors.
	/// </summary>
	[Prefs("GM1032", 1032, "GM1032 - No references to arguments {0} but references argument {1}", "Feather_GM1032", "intellisense", ePrefType.Enum)]
    public LintType GM1032 { get; set; }
    
	[Prefs("GM1033", 1033, "GM1033 - Possibly unintended or misplaced semicolon.", "Feather_GM1033", "intellisense", ePrefType.Enum)]
    public LintType GM1033 { get; set; }
    
	[Prefs("GM1034", 1034, "GM1034 - Argument cannot be referenced outside of script or function.", "Feather_GM1034", "intellisense", ePrefType.Enum)]
    public LintType GM1034 { get; set; }
    
	[Prefs("GM1035", 1035, "GM1035 - Return type differs from previously established return type.", "Feather_GM1035", "intellisense", ePrefType.Enum)]
    public LintType GM1035 { get; set; }
    
	[Prefs("GM1036", 1036, "GM1036 - Array cannot be indexed in this way.", "Feather_GM1036", "intellisense", ePrefType.Enum)]
    public LintType GM1036 { get; set; }
    
	/// <summary>
	/// The numbering skips GM1037 here and GM1039 below, so neither code has metadata and Get
	/// throws for both.
	/// </summary>
	[Prefs("GM1038", 1038, "GM1038 - Macro with this name has been previously declared.", "Feather_GM1038", "intellisense", ePrefType.Enum)]
    public LintType GM1038 { get; set; }
    
	[Prefs("GM1040", 1040, "GM1040 - argument# and argument[#] referencing cannot be mixed.", "Feather_GM1040", "intellisense", ePrefType.Enum)]
    public LintType GM1040 { get; set; }
    
	/// <summary>
	/// Here {1} comes before {0} in the text: {0} is the expected type and {1} the one that
	/// appears.
	/// </summary>
	[Prefs("GM1041", 1041, "GM1041 - The type '{1}' appears where the type '{0}' is expected.", "Feather_GM1041", "intellisense", ePrefType.Enum)]
    public LintType GM1041 { get; set; }
    
	[Prefs("GM1042", 1042, "GM1042 - Parameter name '{0}' differs from '{1}' specified in jsdoc.", "Feather_GM1042", "intellisense", ePrefType.Enum)]
    public LintType GM1042 { get; set; }
    
	[Prefs("GM1043", 1043, "GM1043 - Potentially unintentional type reassignment from '{0}' to '{1}'.", "Feather_GM1043", "intellisense", ePrefType.Enum)]
    public LintType GM1043 { get; set; }
    
	/// <summary>
	/// The whole set of allowed constants goes into the single {0} after the colon. Defaults to
	/// Warn under TypeErrors.
	/// </summary>
	[Prefs("GM1044", 1044, "GM1044 - Constant is expected to be one of the following: {0}", "Feather_GM1044", "intellisense", ePrefType.Enum)]
    public LintType GM1044 { get; set; }
    
	[Prefs("GM1045", 1045, "GM1045 - Type '{0}' differs from type '{1}' specified in jsdoc.", "Feather_GM1045", "intellisense", ePrefType.Enum)]
    public LintType GM1045 { get; set; }
    
	[Prefs("GM1046", 1046, "GM1046 - Reference to non-existent '{0}': '{1}'.", "Feather_GM1046", "intellisense", ePrefType.Enum)]
    public LintType GM1046 { get; set; }
    
	/// <summary>
	/// GM1047 has no property, and neither do GM1053 and GM1061 further down, so Get throws the
	/// same ArgumentException for them.
	/// </summary>
	[Prefs("GM1048", 1048, "GM1048 - The keyword 'other' does not resolve to anything in this scope and cannot be used.", "Feather_GM1048", "intellisense", ePrefType.Enum)]
    public LintType GM1048 { get; set; }
    
	[Prefs("GM1049", 1049, "GM1049 - This identifier cannot be captured in this context.", "Feather_GM1049", "intellisense", ePrefType.Enum)]
    public LintType GM1049 { get; set; }
    
	[Prefs("GM1050", 1050, "GM1050 - The identifier '{0}' is declared as a local variable and cannot be accessed in this way.", "Feather_GM1050", "intellisense", ePrefType.Enum)]
    public LintType GM1050 { get; set; }
    
	[Prefs("GM1051", 1051, "GM1051 - Macro expressions should not be terminated with a ';' semicolon.", "Feather_GM1051", "intellisense", ePrefType.Enum)]
    public LintType GM1051 { get; set; }
    
	[Prefs("GM1052", 1052, "GM1052 - The delete operator can only act on a variable of type 'struct'.", "Feather_GM1052", "intellisense", ePrefType.Enum)]
    public LintType GM1052 { get; set; }
    
	[Prefs("GM1054", 1054, "GM1054 - Cannot inherit from non-existent function '{0}'.", "Feather_GM1054", "intellisense", ePrefType.Enum)]
    public LintType GM1054 { get; set; }
    
	[Prefs("GM1055", 1055, "GM1055 - Cannot mix argument# and named parameters.", "Feather_GM1055", "intellisense", ePrefType.Enum)]
    public LintType GM1055 { get; set; }
    
	[Prefs("GM1056", 1056, "GM1056 - Bad practice to declare non-optional parameter after an optional parameter.", "Feather_GM1056", "intellisense", ePrefType.Enum)]
    public LintType GM1056 { get; set; }
    
	[Prefs("GM1057", 1057, "GM1057 - Cannot inherit due to cyclic reference.", "Feather_GM1057", "intellisense", ePrefType.Enum)]
    public LintType GM1057 { get; set; }
    
	[Prefs("GM1058", 1058, "GM1058 - Cannot 'new' the identifier '{0}' as it is not a constructor function.", "Feather_GM1058", "intellisense", ePrefType.Enum)]
    public LintType GM1058 { get; set; }
    
	[Prefs("GM1059", 1059, "GM1059 - The parameter '{0}' has been previously declared.", "Feather_GM1059", "intellisense", ePrefType.Enum)]
    public LintType GM1059 { get; set; }
    
	[Prefs("GM1060", 1060, "GM1060 - Dangerous call to variable of type '{0}'.", "Feather_GM1060", "intellisense", ePrefType.Enum)]
    public LintType GM1060 { get; set; }
    
	[Prefs("GM1062", 1062, "GM1062 - Malformed type '{0}' in jsdoc.", "Feather_GM1062", "intellisense", ePrefType.Enum)]
    public LintType GM1062 { get; set; }
    
	[Prefs("GM1063", 1063, "GM1063 - Ternary may yield differing types '{0}' and '{1}'.", "Feather_GM1063", "intellisense", ePrefType.Enum)]
    public LintType GM1063 { get; set; }
    
	[Prefs("GM1064", 1064, "GM1064 - Redeclaration of global function '{0}' originally declared in '{1}'.", "", "intellisense", ePrefType.Enum)]
    public LintType GM1064 { get; set; }
    
	/// <summary>
	/// The 10xx codes stop at GM1064 and resume at GM1100. This one defaults to Error and maps to
	/// SyntaxErrors, so it is shown at SyntaxErrors and at every stricter profile.
	/// </summary>
	[Prefs("GM1100", 1100, "GM1100 - Syntax Error", "Feather_GM1100", "intellisense", ePrefType.Enum)]
    public LintType GM1100 { get; set; }
    
	/// <summary>
	/// First of the 20xx range. It defaults to Warn but maps to All. With the constructor's default
	/// profile of TypeErrors, the check compares All &gt; TypeErrors, returns true, and the message
	/// stays hidden until the profile is raised to All.
	/// </summary>
	[Prefs("GM2000", 2000, "GM2000 - Not all code paths call draw_set_blend_mode(bm_normal) before the end of the script.", "Feather_GM2000", "intellisense", ePrefType.Enum)]
    public LintType GM2000 { get; set; }
    
	[Prefs("GM2001", 2001, "GM2001 - Floating point comparison on integer division, use the '/' operator instead.", "Feather_GM2001", "intellisense", ePrefType.Enum)]
    public LintType GM2001 { get; set; }
    
	[Prefs("GM2002", 2002, "GM2002 - The function '{0}' is slow, consider alternatives.", "Feather_GM2002", "intellisense", ePrefType.Enum)]
    public LintType GM2002 { get; set; }
    
	[Prefs("GM2003", 2003, "GM2003 - Not all code paths call shader_reset() before end of script.", "Feather_GM2003", "intellisense", ePrefType.Enum)]
    public LintType GM2003 { get; set; }
    
	/// <summary>
	/// Starts as Suggestion rather than Warn or Error, and maps to All, so under the default
	/// profile it is hidden as well.
	/// </summary>
	[Prefs("GM2004", 2004, "GM2004 - This for statement does not use its index and can be written as a repeat statement instead.", "Feather_GM2004", "intellisense", ePrefType.Enum)]
    public LintType GM2004 { get; set; }
    
	[Prefs("GM2005", 2005, "GM2005 - Not all code paths call surface_reset_target() before end of script.", "Feather_GM2005", "intellisense", ePrefType.Enum)]
    public LintType GM2005 { get; set; }
    
	[Prefs("GM2006", 2006, "GM2006 - The draw function '{0}' is potentially called outside of a valid context.", "Feather_GM2006", "intellisense", ePrefType.Enum)]
    public LintType GM2006 { get; set; }
    
	[Prefs("GM2007", 2007, "GM2007 - var expression should be terminated with a ';' (semicolon.)", "Feather_GM2007", "intellisense", ePrefType.Enum)]
    public LintType GM2007 { get; set; }
    
	[Prefs("GM2008", 2008, "GM2008 - Opening another vertex batch before closing a previous vertex batch.", "Feather_GM2008", "intellisense", ePrefType.Enum)]
    public LintType GM2008 { get; set; }
    
	[Prefs("GM2009", 2009, "GM2009 - Closing a vertex batch without opening a vertex batch.", "Feather_GM2009", "intellisense", ePrefType.Enum)]
    public LintType GM2009 { get; set; }
    
	[Prefs("GM2010", 2010, "GM2010 - The function '{0}' cannot be called outside of a vertex_begin()/vertex_end() block.", "Feather_GM2010", "intellisense", ePrefType.Enum)]
    public LintType GM2010 { get; set; }
    
	[Prefs("GM2011", 2011, "GM2011 - Not all code paths call vertex_end() before the end of the script.", "Feather_GM2011", "intellisense", ePrefType.Enum)]
    public LintType GM2011 { get; set; }
    
	[Prefs("GM2012", 2012, "GM2012 - Opening another vertex format before closing a previous vertex format.", "Feather_GM2012", "intellisense", ePrefType.Enum)]
    public LintType GM2012 { get; set; }
    
	[Prefs("GM2013", 2013, "GM2013 - Closing a vertex format without opening a vertex format.", "Feather_GM2013", "intellisense", ePrefType.Enum)]
    public LintType GM2013 { get; set; }
    
	[Prefs("GM2014", 2014, "GM2014 - The function '{0}' cannot be called outside of a vertex_format_begin()/vertex_format_end() block.", "Feather_GM2014", "intellisense", ePrefType.Enum)]
    public LintType GM2014 { get; set; }
    
	[Prefs("GM2015", 2015, "GM2015 - Not all code paths call vertex_format_end() before the end of the script.", "Feather_GM2015", "intellisense", ePrefType.Enum)]
    public LintType GM2015 { get; set; }
    
	/// <summary>
	/// {0} is the instance variable's name. Defaults to Warn and is one of the 20xx codes mapped to
	/// TypeErrors, so it shows at the default profile.
	/// </summary>
	[Prefs("GM2016", 2016, "GM2016 - Instance variable '{0}' declared outside of Create event, declare with 'var' or move to Create event.", "Feather_GM2016", "intellisense", ePrefType.Enum)]
    public LintType GM2016 { get; set; }
    
	/// <summary>
	/// {0} carries the recommended spelling. Defaults to Suggestion and maps to TypeErrors, so it
	/// is shown at the default profile.
	/// </summary>
	[Prefs("GM2017", 2017, "GM2017 - Inconsistent naming. Recommended name is '{0}'.", "Feather_GM2017", "intellisense", ePrefType.Enum)]
    public LintType GM2017 { get; set; }
    
	[Prefs("GM2018", 2018, "GM2018 - Potentially dangerous variable declaration.", "Feather_GM2018", "intellisense", ePrefType.Enum)]
    public LintType GM2018 { get; set; }
    
	[Prefs("GM2019", 2019, "GM2019 - Not all code paths call draw_set_valign(fa_top) before the end of the script.", "Feather_GM2019", "intellisense", ePrefType.Enum)]
    public LintType GM2019 { get; set; }
    
	/// <summary>
	/// Error by default and mapped to TypeErrors, as is GM2021 below.
	/// </summary>
	[Prefs("GM2020", 2020, "GM2020 - all cannot be referenced in this way.", "Feather_GM2020", "intellisense", ePrefType.Enum)]
    public LintType GM2020 { get; set; }
    
	[Prefs("GM2021", 2021, "GM2021 - global cannot be referenced in this way.", "Feather_GM2021", "intellisense", ePrefType.Enum)]
    public LintType GM2021 { get; set; }
    
	[Prefs("GM2022", 2022, "GM2022 - Return value of a pure function is not being used.", "Feather_GM2022", "intellisense", ePrefType.Enum)]
    public LintType GM2022 { get; set; }
    
	[Prefs("GM2023", 2023, "GM2023 - Evaluation order of function calls in argument list not guaranteed between platforms.", "Feather_GM2023", "intellisense", ePrefType.Enum)]
    public LintType GM2023 { get; set; }
    
	/// <summary>
	/// GM2024 has no property, so Get throws for it like the other gaps in the numbering.
	/// </summary>
	[Prefs("GM2025", 2025, "GM2025 - Reference to non-existent event '{0}'.", "Feather_GM2025", "intellisense", ePrefType.Enum)]
    public LintType GM2025 { get; set; }
    
	[Prefs("GM2026", 2026, "GM2026 - Not all code paths call draw_set_halign(fa_left) before the end of the script.", "Feather_GM2026", "intellisense", ePrefType.Enum)]
    public LintType GM2026 { get; set; }
    
	[Prefs("GM2027", 2027, "GM2027 - Opening another primitive before closing a previous primitive.", "Feather_GM2027", "intellisense", ePrefType.Enum)]
    public LintType GM2027 { get; set; }
    
	[Prefs("GM2028", 2028, "GM2028 - Closing a primitive without opening a primitive.", "Feather_GM2028", "intellisense", ePrefType.Enum)]
    public LintType GM2028 { get; set; }
    
	[Prefs("GM2029", 2029, "GM2029 - The function '{0}' cannot be called outside of a draw_primitive_begin()/draw_primitive_end() block.", "Feather_GM2029", "intellisense", ePrefType.Enum)]
    public LintType GM2029 { get; set; }
    
	[Prefs("GM2030", 2030, "GM2030 - Not all code paths call draw_primitive_end() before the end of the script.", "Feather_GM2030", "intellisense", ePrefType.Enum)]
    public LintType GM2030 { get; set; }
    
	[Prefs("GM2031", 2031, "GM2031 - Opening another File Find before closing a previous File Find.", "Feather_GM2031", "intellisense", ePrefType.Enum)]
    public LintType GM2031 { get; set; }
    
	[Prefs("GM2032", 2032, "GM2032 - Closing a File Find without opening a File Find.", "Feather_GM2032", "intellisense", ePrefType.Enum)]
    public LintType GM2032 { get; set; }
    
	[Prefs("GM2033", 2033, "GM2033 - The function '{0}' cannot be called outside of a file_find_first()/file_find_close() block.", "Feather_GM2033", "intellisense", ePrefType.Enum)]
    public LintType GM2033 { get; set; }
    
	[Prefs("GM2034", 2034, "GM2034 - Not all code paths call file_find_close() before the end of the script.", "Feather_GM2034", "intellisense", ePrefType.Enum)]
    public LintType GM2034 { get; set; }
    
	/// <summary>
	/// Pairs with GM2041, the push-side check. Both default to Warn and map to All, so neither
	/// shows at the default profile.
	/// </summary>
	[Prefs("GM2035", 2035, "GM2035 - Not all code paths call gpu_pop_state() before end of script.", "Feather_GM2035", "intellisense", ePrefType.Enum)]
    public LintType GM2035 { get; set; }
    
	[Prefs("GM2036", 2036, "GM2036 - Allocated resource not released.", "Feather_GM2036", "intellisense", ePrefType.Enum)]
    public LintType GM2036 { get; set; }
    
	/// <summary>
	/// The fixed text is followed by {0}, so whatever detail the caller supplies is appended after
	/// the period.
	/// </summary>
	[Prefs("GM2037", 2037, "GM2037 - Dangerous resource allocation. {0}", "Feather_GM2037", "intellisense", ePrefType.Enum)]
    public LintType GM2037 { get; set; }
    
	[Prefs("GM2038", 2038, "GM2038 - Modifications to array not visible outside of script.", "Feather_GM2038", "intellisense", ePrefType.Enum)]
    public LintType GM2038 { get; set; }
    
	[Prefs("GM2039", 2039, "GM2039 - Call to execute a global script resource like a function is deprecated.", "Feather_GM2039", "intellisense", ePrefType.Enum)]
    public LintType GM2039 { get; set; }
    
	/// <summary>
	/// From here through GM2060 the attribute gets five arguments, without the "intellisense"
	/// string passed elsewhere. Which Prefs constructor that selects, and its effect, lie with the
	/// attribute.
	/// </summary>
	[Prefs("GM2040", 2040, "GM2040 - Call to event_inherited() in object with no parent event.", "Feather_GM2040", ePrefType.Enum)]
    public LintType GM2040 { get; set; }
    
	[Prefs("GM2041", 2041, "GM2041 - Not all code paths call gpu_push_state() before end of script.", "Feather_GM2041", ePrefType.Enum)]
    public LintType GM2041 { get; set; }
    
	/// <summary>
	/// Shares its stack-depth wording with GM2046. Both are Warn and map to All.
	/// </summary>
	[Prefs("GM2042", 2042, "GM2042 - Inconsistent stack depth for gpu_push_state()/gpu_pop_state() blocks. All branches should call these functions an equal number of times.", "Feather_GM2042", ePrefType.Enum)]
    public LintType GM2042 { get; set; }
    
	[Prefs("GM2043", 2043, "GM2043 - Attempting to access the local variable '{0}' outside of the scope it was defined in.", "Feather_GM2043", ePrefType.Enum)]
    public LintType GM2043 { get; set; }
    
	[Prefs("GM2044", 2044, "GM2044 - Local variable '{0}' is already declared.", "Feather_GM2044", ePrefType.Enum)]
    public LintType GM2044 { get; set; }
    
	/// <summary>
	/// One of three 20xx codes, with GM2020 and GM2021, that default to Error. It maps to
	/// SyntaxErrors, so no profile from SyntaxErrors up hides it.
	/// </summary>
	[Prefs("GM2045", 2045, "GM2045 - Local variable '{0}' is unset before reading it.", "Feather_GM2045", ePrefType.Enum)]
    public LintType GM2045 { get; set; }
    
	[Prefs("GM2046", 2046, "GM2046 - Inconsistent stack depth for surface_set_target()/surface_reset_target() blocks. All branches should call these functions the same number of times.", "Feather_GM2046", ePrefType.Enum)]
    public LintType GM2046 { get; set; }
    
	/// <summary>
	/// Defaults to Suggestion yet maps to SyntaxErrors. Severity and profile are set independently,
	/// so a low severity does not make a code hidden sooner.
	/// </summary>
	[Prefs("GM2047", 2047, "GM2047 - Unreachable code.", "Feather_GM2047", ePrefType.Enum)]
    public LintType GM2047 { get; set; }
    
	[Prefs("GM2048", 2048, "GM2048 - Not all code paths call gpu_set_blendenable(true) before the end of the script.", "Feather_GM2048", ePrefType.Enum)]
    public LintType GM2048 { get; set; }
    
	[Prefs("GM2049", 2049, "GM2049 - Not all code paths call gpu_set_zfunc(cmpfunc_lessequal) before the end of the script.", "Feather_GM2049", ePrefType.Enum)]
    public LintType GM2049 { get; set; }
    
	/// <summary>
	/// The text names the exact reset call with its arguments, so the message has no placeholders.
	/// It defaults to Warn under All.
	/// </summary>
	[Prefs("GM2050", 2050, "GM2050 - Not all code paths call gpu_set_fog(false, c_black, 0, 1) before the end of the script.", "Feather_GM2050", ePrefType.Enum)]
    public LintType GM2050 { get; set; }
    
	[Prefs("GM2051", 2051, "GM2051 - Not all code paths call gpu_set_cullmode(cull_noculling) before the end of the script.", "Feather_GM2051", ePrefType.Enum)]
    public LintType GM2051 { get; set; }
    
	[Prefs("GM2052", 2052, "GM2052 - Not all code paths call gpu_set_colourwriteenable(true, true, true, true) before the end of the script.", "Feather_GM2052", ePrefType.Enum)]
    public LintType GM2052 { get; set; }
    
	[Prefs("GM2053", 2053, "GM2053 - Not all code paths call gpu_set_alphatestenable(false) before the end of the script.", "Feather_GM2053", ePrefType.Enum)]
    public LintType GM2053 { get; set; }
    
	[Prefs("GM2054", 2054, "GM2054 - Not all code paths call gpu_set_alphatestref(0) before the end of the script.", "Feather_GM2054", ePrefType.Enum)]
    public LintType GM2054 { get; set; }
    
	[Prefs("GM2055", 2055, "GM2055 - Not all code paths call gpu_set_texfilter(false) before the end of the script.", "Feather_GM2055", ePrefType.Enum)]
    public LintType GM2055 { get; set; }
    
	[Prefs("GM2056", 2056, "GM2056 - Not all code paths call gpu_set_texrepeat(false) before the end of the script.", "Feather_GM2056", ePrefType.Enum)]
    public LintType GM2056 { get; set; }
    
	[Prefs("GM2057", 2057, "GM2057 - Allocated resource is never destroyed before the end of the script.", "Feather_GM2057", ePrefType.Enum)]
    public LintType GM2057 { get; set; }
    
	[Prefs("GM2058", 2058, "GM2058 - This assignment potentially introduces a memory leak.", "Feather_GM2058", ePrefType.Enum)]
    public LintType GM2058 { get; set; }
    
	[Prefs("GM2059", 2059, "GM2059 - Attempting to deallocate a resource after it has already been deallocated.", "Feather_GM2059", ePrefType.Enum)]
    public LintType GM2059 { get; set; }
    
	[Prefs("GM2060", 2060, "GM2060 - Potentially dangerous resource deallocation. You may be trying to destroy a resource that is not yet fully initialised.", "Feather_GM2060", ePrefType.Enum)]
    public LintType GM2060 { get; set; }
    
	/// <summary>
	/// The six-argument attribute form with "intellisense" resumes here and runs to the last code.
	/// </summary>
	[Prefs("GM2061", 2061, "GM2061 - Opportunity to use nullish coalesce operator.", "Feather_GM2061", "intellisense", ePrefType.Enum)]
    public LintType GM2061 { get; set; }
    
	[Prefs("GM2062", 2062, "GM2062 - Not all code paths call draw_set_colour(c_white) before the end of the script.", "Feather_GM2062", "intellisense", ePrefType.Enum)]
    public LintType GM2062 { get; set; }
    
	[Prefs("GM2063", 2063, "GM2063 - Not all code paths call draw_set_alpha(1) before the end of the script.", "Feather_GM2063", "intellisense", ePrefType.Enum)]
    public LintType GM2063 { get; set; }
    
	/// <summary>
	/// Last diagnostic property. Its {0} takes the variable name. Defaults to Warn and maps to
	/// SyntaxErrors.
	/// </summary>
	[Prefs("GM2064", 2064, "GM2064 - Variable '{0}' does not exist in object's Variable Definitions.", "Feather_GM2064", "intellisense", ePrefType.Enum)]
    public LintType GM2064 { get; set; }
    

        /// <summary>
        /// Each instance repeats the reflection and fills a separate dictionary, passing this
        /// instance to each FromPropertyInfo call.
        /// </summary>
        public LintDatabase()
        {
            // The field is readonly, so this is the only place it can be assigned. After the
            // constructor it is only read, by Get and InvalidateLocalization.
            propertyInfoCache = new Dictionary<string, LintMessageMetadata>();
            // Reflection picks up every public instance property, so each new diagnostic needs
            // only a property with its Prefs attribute. Each code also needs an entry in
            // MessageProfile, or no profile will hide it.
            foreach (PropertyInfo propertyInfo in typeof(LintDatabase).GetProperties())
            {
                // Profile is the strictness setting itself, not a diagnostic, so it must stay out
                // of the code lookup.
                if (propertyInfo.Name == nameof(Profile)) continue;

                // This instance is handed over while every severity property still holds its zero
                // value. The Add below throws ArgumentException if two properties yield metadata
                // with the same Code. That aborts construction, so a repeated code fails here
                // instead of quietly replacing an entry.
                LintMessageMetadata lintMessageMetadata = LintMessageMetadata.FromPropertyInfo(propertyInfo, this);

                // Properties that yield no metadata are skipped rather than stored as null
                // entries.
                if(lintMessageMetadata != null)
    				propertyInfoCache.Add(lintMessageMetadata.Code, lintMessageMetadata);
            }

            // The cache is built before these defaults are assigned, so the defaults must not be
            // needed to create the metadata.
            Profile = LintProfile.TypeErrors;
            // A default sets only severity. Whether the message is hidden is decided separately by
            // MessageProfile, so GM1000 here is an Error that is also shown at SyntaxErrors.
            GM1000 = LintType.Error;
            GM1001 = LintType.Error;
            GM1002 = LintType.Error;
            GM1003 = LintType.Error;
            GM1004 = LintType.Error;
            GM1005 = LintType.Error;
            GM1006 = LintType.Error;
            GM1007 = LintType.Error;
            GM1008 = LintType.Error;
            // First Warn default. Mismatched operand types warn, while GM1010, the operation that
            // cannot be performed, is an Error.
            GM1009 = LintType.Warn;
            GM1010 = LintType.Error;
            GM1011 = LintType.Warn;
            GM1012 = LintType.Error;
            GM1013 = LintType.Error;
            GM1014 = LintType.Error;
            GM1015 = LintType.Error;
            GM1016 = LintType.Error;
            GM1017 = LintType.Warn;
            GM1019 = LintType.Error;
            GM1020 = LintType.Error;
            GM1021 = LintType.Error;
            GM1022 = LintType.Error;
            GM1023 = LintType.Warn;
            GM1024 = LintType.Warn;
            GM1025 = LintType.Error;
            GM1026 = LintType.Error;
            GM1027 = LintType.Error;
            GM1028 = LintType.Error;
            // Warn like GM1011. Both implicit-cast checks sit under TypeErrors.
            GM1029 = LintType.Warn;
            GM1030 = LintType.Error;
            GM1031 = LintType.Error;
            GM1032 = LintType.Error;
            GM1033 = LintType.Warn;
            GM1034 = LintType.Error;
            GM1035 = LintType.Warn;
            GM1036 = LintType.Error;
            GM1038 = LintType.Warn;
            GM1040 = LintType.Error;
            GM1041 = LintType.Error;
            // First Suggestion default. It maps to TypeErrors, so it is still shown at the default
            // profile.
            GM1042 = LintType.Suggestion;
            GM1043 = LintType.Warn;
            GM1044 = LintType.Warn;
            GM1045 = LintType.Warn;
            GM1046 = LintType.Error;
            GM1048 = LintType.Error;
            GM1049 = LintType.Error;
            GM1050 = LintType.Error;
            GM1051 = LintType.Warn;
            GM1052 = LintType.Error;
            GM1054 = LintType.Error;
            GM1055 = LintType.Error;
            GM1056 = LintType.Warn;
            GM1057 = LintType.Error;
            GM1058 = LintType.Error;
            GM1059 = LintType.Error;
            GM1060 = LintType.Warn;
            GM1062 = LintType.Warn;
            GM1063 = LintType.Warn;
            GM1064 = LintType.Error;
            GM1100 = LintType.Error;
            // From here the 20xx codes mostly default to Warn. Many of them, this one included,
            // map to All and so are hidden at the TypeErrors default set above even though their
            // severity is unchanged.
            GM2000 = LintType.Warn;
            GM2001 = LintType.Warn;
            GM2002 = LintType.Suggestion;
            GM2003 = LintType.Warn;
            GM2004 = LintType.Suggestion;
            GM2005 = LintType.Warn;
            GM2006 = LintType.Warn;
            GM2007 = LintType.Warn;
            GM2008 = LintType.Warn;
            GM2009 = LintType.Warn;
            GM2010 = LintType.Warn;
            GM2011 = LintType.Warn;
            GM2012 = LintType.Warn;
            GM2013 = LintType.Warn;
            GM2014 = LintType.Warn;
            GM2015 = LintType.Warn;
            GM2016 = LintType.Warn;
            GM2017 = LintType.Suggestion;
            GM2018 = LintType.Warn;
            GM2019 = LintType.Warn;
            // With GM2021 below and GM2045 later, one of the 20xx codes set to Error rather than
            // Warn.
            GM2020 = LintType.Error;
            GM2021 = LintType.Error;
            GM2022 = LintType.Warn;
            GM2023 = LintType.Warn;
            GM2025 = LintType.Warn;
            GM2026 = LintType.Warn;
            GM2027 = LintType.Warn;
            GM2028 = LintType.Warn;
            GM2029 = LintType.Warn;
            GM2030 = LintType.Warn;
            GM2031 = LintType.Warn;
            GM2032 = LintType.Warn;
            GM2033 = LintType.Warn;
            GM2034 = LintType.Warn;
            GM2035 = LintType.Warn;
            GM2036 = LintType.Warn;
            GM2037 = LintType.Warn;
            GM2038 = LintType.Warn;
            GM2039 = LintType.Warn;
            GM2040 = LintType.Warn;
            GM2041 = LintType.Warn;
            GM2042 = LintType.Warn;
            GM2043 = LintType.Warn;
            GM2044 = LintType.Warn;
            // Error, unlike its Warn neighbours GM2043 and GM2044. All three map to SyntaxErrors.
            GM2045 = LintType.Error;
            GM2046 = LintType.Warn;
            GM2047 = LintType.Suggestion;
            GM2048 = LintType.Warn;
            GM2049 = LintType.Warn;
            GM2050 = LintType.Warn;
            GM2051 = LintType.Warn;
            GM2052 = LintType.Warn;
            GM2053 = LintType.Warn;
            GM2054 = LintType.Warn;
            GM2055 = LintType.Warn;
            GM2056 = LintType.Warn;
            GM2057 = LintType.Warn;
            GM2058 = LintType.Warn;
            GM2059 = LintType.Warn;
            GM2060 = LintType.Warn;
            GM2061 = LintType.Suggestion;
            GM2062 = LintType.Warn;
            GM2063 = LintType.Warn;
            // Last default. A property added without its own line among these assignments keeps
            // default(LintType), the enum's zero value, because nothing else in the constructor
            // sets it.
            GM2064 = LintType.Warn;
        }

        /// <summary>
        /// Returns the cached metadata for a code such as "GM1000". Unknown codes throw instead of
        /// returning null. A null code makes the dictionary lookup throw ArgumentNullException.
        /// </summary>
        /// <summary>
        /// Has every message look its text up again on next use (after the language changes).
        /// </summary>
        public void InvalidateLocalization()
        {
            // Only codes that produced metadata are in the cache, so Profile and any property
            // skipped for a null result are not reached. The work for each entry is done by its
            // own InvalidateLocalization.
            foreach (LintMessageMetadata metadata in propertyInfoCache.Values)
                metadata.InvalidateLocalization();
        }

        /// <summary>
        /// Lookups go straight to the dictionary built in the constructor, so a code is found only
        /// if some property produced metadata with exactly that Code.
        /// </summary>
        public LintMessageMetadata Get(string code)
        {
            // The default string comparer is ordinal and case-sensitive, so "gm1000" or " GM1000"
            // misses and reaches the throw below.
            if (!propertyInfoCache.TryGetValue(code, out LintMessageMetadata instance))
                throw new System.ArgumentException($"The lint code '{code}' could not be found in the database.", nameof(code));
            return instance;
        }

        /// <summary>
        /// Maps each code to the least strict profile that still shows it. Codes missing here are
        /// never hidden by profile. Index initializers assign in order, so a code listed twice
        /// keeps the profile of its last entry.
        /// </summary>
        static readonly Dictionary<string, LintProfile> MessageProfile = new Dictionary<string, LintProfile>
        {
          ["GM1000"] = LintProfile.SyntaxErrors,
          ["GM1001"] = LintProfile.SyntaxErrors,
          ["GM1002"] = LintProfile.SyntaxErrors,
          ["GM1003"] = LintProfile.SyntaxErrors,
          ["GM1004"] = LintProfile.SyntaxErrors,
          ["GM1005"] = LintProfile.SyntaxErrors,
          ["GM1006"] = LintProfile.SyntaxErrors,
          ["GM1007"] = LintProfile.SyntaxErrors,
          ["GM1008"] = LintProfile.SyntaxErrors,
          ["GM1012"] = LintProfile.SyntaxErrors,
          ["GM1014"] = LintProfile.SyntaxErrors,
          ["GM1015"] = LintProfile.SyntaxErrors,
          ["GM1016"] = LintProfile.SyntaxErrors,
          ["GM1017"] = LintProfile.SyntaxErrors,
          ["GM1021"] = LintProfile.SyntaxErrors,
          ["GM1022"] = LintProfile.SyntaxErrors,
          ["GM1023"] = LintProfile.SyntaxErrors,
          ["GM1024"] = LintProfile.SyntaxErrors,
          ["GM1025"] = LintProfile.SyntaxErrors,
          ["GM1026"] = LintProfile.SyntaxErrors,
          ["GM1027"] = LintProfile.SyntaxErrors,
          ["GM1030"] = LintProfile.SyntaxErrors,
          ["GM1031"] = LintProfile.SyntaxErrors,
          ["GM1032"] = LintProfile.SyntaxErrors,
          ["GM1033"] = LintProfile.SyntaxErrors,
          ["GM1034"] = LintProfile.SyntaxErrors,
          ["GM1036"] = LintProfile.SyntaxErrors,
          ["GM1038"] = LintProfile.SyntaxErrors,
          ["GM1040"] = LintProfile.SyntaxErrors,
          ["GM1050"] = LintProfile.SyntaxErrors,
          ["GM1051"] = LintProfile.SyntaxErrors,
          ["GM1054"] = LintProfile.SyntaxErrors,
          ["GM1055"] = LintProfile.SyntaxErrors,
          ["GM1057"] = LintProfile.SyntaxErrors,
          ["GM1059"] = LintProfile.SyntaxErrors,
          ["GM1064"] = LintProfile.SyntaxErrors,
          ["GM1100"] = LintProfile.SyntaxErrors,
          ["GM2001"] = LintProfile.SyntaxErrors,
          ["GM2007"] = LintProfile.SyntaxErrors,
          ["GM2039"] = LintProfile.SyntaxErrors,
          ["GM2043"] = LintProfile.SyntaxErrors,
          ["GM2044"] = LintProfile.SyntaxErrors,
          ["GM2045"] = LintProfile.SyntaxErrors,
          ["GM2047"] = LintProfile.SyntaxErrors,
          ["GM2061"] = LintProfile.SyntaxErrors,
          ["GM2064"] = LintProfile.SyntaxErrors,
          ["GM1009"] = LintProfile.TypeErrors,
          ["GM1010"] = LintProfile.TypeErrors,
          ["GM1011"] = LintProfile.TypeErrors,
          ["GM1013"] = LintProfile.TypeErrors,
          ["GM1019"] = LintProfile.TypeErrors,
          ["GM1020"] = LintProfile.TypeErrors,
          ["GM1028"] = LintProfile.TypeErrors,
          ["GM1029"] = LintProfile.TypeErrors,
          ["GM1035"] = LintProfile.TypeErrors,
          ["GM1041"] = LintProfile.TypeErrors,
          ["GM1042"] = LintProfile.TypeErrors,
          ["GM1043"] = LintProfile.TypeErrors,
          ["GM1044"] = LintProfile.TypeErrors,
          ["GM1045"] = LintProfile.TypeErrors,
          ["GM1046"] = LintProfile.TypeErrors,
          ["GM1048"] = LintProfile.TypeErrors,
          ["GM1049"] = LintProfile.TypeErrors,
          ["GM1052"] = LintProfile.TypeErrors,
          ["GM1056"] = LintProfile.TypeErrors,
          ["GM1058"] = LintProfile.TypeErrors,
          ["GM1060"] = LintProfile.TypeErrors,
          ["GM1062"] = LintProfile.TypeErrors,
          ["GM1063"] = LintProfile.TypeErrors,
          ["GM2001"] = LintProfile.TypeErrors,
          ["GM2016"] = LintProfile.TypeErrors,
          ["GM2017"] = LintProfile.TypeErrors,
          ["GM2018"] = LintProfile.TypeErrors,
          ["GM2020"] = LintProfile.TypeErrors,
          ["GM2021"] = LintProfile.TypeErrors,
          ["GM2022"] = LintProfile.TypeErrors,
          ["GM2023"] = LintProfile.TypeErrors,
          ["GM2025"] = LintProfile.TypeErrors,
          ["GM2038"] = LintProfile.TypeErrors,
          ["GM2040"] = LintProfile.TypeErrors,
          ["GM2063"] = LintProfile.All,
          ["GM2036"] = LintProfile.All,
          ["GM2037"] = LintProfile.All,
          ["GM2060"] = LintProfile.All,
          ["GM2050"] = LintProfile.All,
          ["GM2026"] = LintProfile.All,
          ["GM2046"] = LintProfile.All,
          ["GM2051"] = LintProfile.All,
          ["GM2041"] = LintProfile.All,
          ["GM2058"] = LintProfile.All,
          ["GM2053"] = LintProfile.All,
          ["GM2014"] = LintProfile.All,
          ["GM2027"] = LintProfile.All,
          ["GM2057"] = LintProfile.All,
          ["GM2011"] = LintProfile.All,
          ["GM2055"] = LintProfile.All,
          ["GM2002"] = LintProfile.All,
          ["GM2009"] = LintProfile.All,
          ["GM2059"] = LintProfile.All,
          ["GM2008"] = LintProfile.All,
          ["GM2062"] = LintProfile.All,
          ["GM2003"] = LintProfile.All,
          ["GM2032"] = LintProfile.All,
          ["GM2028"] = LintProfile.All,
          ["GM2005"] = LintProfile.All,
          ["GM2030"] = LintProfile.All,
          ["GM2052"] = LintProfile.All,
          ["GM2048"] = LintProfile.All,
          ["GM2034"] = LintProfile.All,
          ["GM2010"] = LintProfile.All,
          ["GM2012"] = LintProfile.All,
          ["GM2006"] = LintProfile.All,
          ["GM2029"] = LintProfile.All,
          ["GM2019"] = LintProfile.All,
          ["GM2031"] = LintProfile.All,
          ["GM2056"] = LintProfile.All,
          ["GM2000"] = LintProfile.All,
          ["GM2042"] = LintProfile.All,
          ["GM2004"] = LintProfile.All,
          ["GM2035"] = LintProfile.All,
          ["GM2013"] = LintProfile.All,
          ["GM2049"] = LintProfile.All,
          ["GM2033"] = LintProfile.All,
          ["GM2054"] = LintProfile.All,
          ["GM2015"] = LintProfile.All
        };

        /// <summary>
        /// Tells whether a code's message is hidden at the given profile. Empty, null or unmapped
        /// codes return false, so they are shown at every profile.
        /// </summary>
        public static bool IsMessageProhibitedInProfile(string code, LintProfile profile)
        {
          // This guard matters for null: TryGetValue on the next line would throw
          // ArgumentNullException, so a null code returns false here instead.
          if (string.IsNullOrEmpty(code))
            return false;
          // Matching is ordinal and case-sensitive, so "gm1009" counts as unmapped and is shown.
          // GM1009 maps to TypeErrors: with profile SyntaxErrors, TypeErrors > SyntaxErrors under
          // the least-to-most order and it is hidden. With profile TypeErrors the values are
          // equal, > is false, and it is shown.
          if (!MessageProfile.TryGetValue(code, out LintProfile profileOfCode))
            return false;
          // Compares the underlying enum values, so this depends on LintProfile being declared
          // from least to most strict. If a code mapped to All sits above the chosen TypeErrors
          // profile, the code is hidden; with a profile equal to or above All, every mapped code
          // is shown.
          return profileOfCode > profile;
        }
  }
}
