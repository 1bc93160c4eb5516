/*
 * Keeps named styles loaded from JSON files and applies them to objects by setting their
 * CSS-attributed properties through reflection. Load and LoadStyleFolder read files
 * asynchronously, and each top-level entry becomes a list of StyleValue pairs. Add merges these
 * into the shared Styles table, so later files override single properties. Set applies an optional
 * "base" style first, then matches each value to a property by CSS name. It converts the raw JSON
 * value to the property type once, caches it in the StyleValue, and hands a clone to the setter.
 * Reset drops the cached conversions so palette colours are looked up again, and Initialise must
 * run before styles are loaded or applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.CoreOS.FileAPI;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using static SolbeTec.GUI.Gadgets.AngularSelect;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Themes;
using FendaRen.Preferences;


namespace SolbeTec.GUI.Styles
{
    public static class StyleManager
    {
        public static List<string> PluginSkinFolders = new List<string>();
        public static List<string> PluginDefaultSkinFolders = new List<string>();
        /// <summary>
        /// These are macro paths under the current skin, left unexpanded here. UpdateDirectories
        /// resets them to the same strings.
        /// </summary>
        public static string DefaultPath = RalvoVel.Combine("${current_skin}", "Images");
        public static string DefaultStyleDirectory = RalvoVel.Combine("${current_skin}", "Styles");

        public static string DefaultFrame = "Window/dial_outer.png";

        static Dictionary<string, List<StyleValue>> Styles;       // Dictionary of Names with string Styles (loaded JSON)
        /// <summary>
        /// One property of a style. Value starts as the raw JSON value and is replaced by its
        /// converted form the first time it is applied, which also sets Converted. OriginalValue
        /// keeps the raw value for Reset and for theme recording.
        /// </summary>
        public class StyleValue
        {
            public StyleValue(string _name, object _value)
            {
                Name = _name;
                Value = _value;

                if (_value is System.Collections.ArrayList array)
                {
                    // keep a separate copy of a list as the original value
                    _value = array.Clone();
                }

                // Value keeps the caller's list and OriginalValue keeps the clone, so the two
                // never share one ArrayList.
                OriginalValue = _value;
                m_converted = false;
            }
            public string Name;         // Name of Style
            public object OriginalValue;// jsonned value
            public object Value;
            public bool Converted
            {
                get
                {
                    return m_converted;
                }
                set
                {
                    m_converted = value;
                }
            }
            private bool m_converted;
        }

        /// <summary>
        /// Cached reflection target for one CSS name. A LayoutOnly property is set only by Set
        /// calls made with _fromLayout true.
        /// </summary>
        class StyleProperty
        {
            public PropertyInfo Property;
            public bool LayoutOnly;
        }
        /// <summary>
        /// Per-type cache mapping CSS names to properties. It is built the first time Set sees each
        /// type and is guarded by m_stylePropertiesLock.
        /// </summary>
        static Dictionary<Type, Dictionary<string, StyleProperty>> StyleProperties;

        static object m_stylePropertiesLock = new object();

        /// <summary>
        /// Target object for the "skin_defaults" style, read by the Default* properties below.
        /// Until that style is applied, the first three colours are null and the font icon colour
        /// is white. Colour is a reference type here, since ConvertToColour can return null for it.
        /// </summary>
        private class SkinDefaults
        {
            [CSS("bg_colour", "default skin background colour", eCSSMode.Style)]
            public Colour BGColour { get; set; }
            [CSS("label_hilight_colour", "default label highlight colour", eCSSMode.Style)]
            public Colour LabelHilightColour { get; set; }
            [CSS("label_curr_hilight_colour", "default label current highlight colour", eCSSMode.Style)]
            public Colour LabelCurrHilightColour { get; set; }
            [CSS("font_icon_colour", "default font icon colour", eCSSMode.Style)]
            public Colour FontIconColour { get; set; } = Colour.White;
        }

        private static SkinDefaults m_skinDefaults = new SkinDefaults();

        internal static void SetSkinDefaults(string _stylename = "skin_defaults")
        {
            // Re-applies the named style to the shared defaults object. Values absent from the
            // style keep what they had.
            Set(m_skinDefaults, _stylename);
        }

        public static Colour DefaultFontIconColour
        {
            get
            {
                return m_skinDefaults.FontIconColour;
            }
        }

        public static Colour DefaultBGColour
        {
            get
            {
                return m_skinDefaults.BGColour;
            }
        }

        public static Colour DefaultLabelHilightColour
        {
            get
            {
                return m_skinDefaults.LabelHilightColour;
            }
        }

        public static Colour DefaultLabelCurrHilightColour
        {
            get
            {
                return m_skinDefaults.LabelCurrHilightColour;
            }
        }

        public static string DefaultUserCacheDirectory
        {
            get
            {
                return RalvoVel.Combine("${user_cache_directory}", "Styles");
            }
        }

        public static void Initialise()
        {
            // Must run before a load callback, Set or Reset touches these tables, since those use
            // them without null checks.
            Styles = new Dictionary<string, List<StyleValue>>();
            StyleProperties = new Dictionary<Type, Dictionary<string, StyleProperty>>();
        }

        public static void UpdateDirectories()
        {
            DefaultPath = RalvoVel.Combine("${current_skin}", "Images");
            DefaultStyleDirectory = RalvoVel.Combine("${current_skin}", "Styles");
        }

        public static void Reset()
        {
            // Only converted values that have a raw original are reverted. The next Set then
            // converts again from the JSON value, for example looking a palette colour name up
            // against the current theme.
            foreach (var kvp in Styles)
            {
                foreach (var style in kvp.Value)
                {
                    if (style.Converted == true && style.OriginalValue != null)
                    {
                        // special case - the original value can be a list, which can be modified when 
                        // we convert it to a different type. So we need to copy it if it is a list
                        if(style.OriginalValue is System.Collections.ArrayList orig)
                        {
                            style.Value = orig.Clone();
                        }
                        else
                        {
                            style.Value = style.OriginalValue;
                        }
                        style.Converted = false;
                    }
                }
            }
        }

        public static void LoadStyleFolder(string _folderpath)
        {
            string[] files = null;
            // The listing callback fills files, and wait blocks until the request finishes. files
            // stays null unless the callback runs.
            IFileRequest result = FileSystem.GetDirectoryEntries(_folderpath, "*.json", System.IO.SearchOption.AllDirectories, (_r, _u) => { files = (string[])_r; });
            result.wait();

            if (files != null)
            {
                List<IFileRequest> pendingRequests = new List<IFileRequest>();

                // create file requests first so they can be processed concurrently
                foreach (string file in files)
                {
                    // Every load is started before any wait, and the method returns only after all
                    // of them have finished.
                    pendingRequests.Add(Load(file));
                }

                foreach (var request in pendingRequests)
                {
                    request.wait();
                }
            }
        }

        public static void UnloadStyles()
        {
            if (Styles != null)
            {
                foreach (var style_pair in Styles)
                {
                    // Each list is emptied as well, so any list previously handed out by
                    // GetStyleDictionary ends up empty.
                    style_pair.Value.Clear();
                }
                Styles.Clear();
            }

            if (StyleProperties != null)
            {
                foreach (var prop_pair in StyleProperties)
                {
                    prop_pair.Value.Clear();
                }
                StyleProperties.Clear();
            }
        }

        public static IFileRequest Load(string _path_filename)
        {
            IFileRequest request = FileSystem.ReadJSON(_path_filename);

            // On success, ProcessLoadedStyle merges the file. On failure, the path is passed as
            // user data so StyleLoadError can name the file.
            request.done(ProcessLoadedStyle, (_result, _message, _userdata) => StyleLoadError(_result, _message, _path_filename));

            return request;
        }

        public static IFileRequest Unload(string _path_filename)
        {
            IFileRequest request = FileSystem.ReadJSON(_path_filename);

            // Reads the file again and removes every style it names in full, including properties
            // that other files merged into those names.
            request.done(ProcessStylesToUnload, (_result, _message, _userdata) => StyleLoadError(_result, _message, _path_filename));

            return request;
        }

        private static void StyleLoadError(FileError _result, string _message, object _userData)
        {
            string filename = (string)_userData;
            YYDebug.BreakDebugger("StyleManager: Style error \"" + filename + "\": " + _message);

            // The error dialog is deferred to the next post-layout pass and runs once, with the
            // file name and the reader's message as arguments.
            WindowManager.OnPostLayout.DoOnce(() =>
            {
                Gadgets.MessageDialog.ShowError
                    (
                     "StyleError_LoadError",
                     null,
                     new string[]{ filename, _message}
                    ).StyleName = "confirm_dialog_large";
          
             });
        }

        private static void Add(string _name, List<StyleValue> _values, bool _overwrite = false)
        {
            // Null or empty names and null lists are ignored. A new name stores the given list
            // itself, which Styles then owns.
            if (_name != null && _name != "" && _values != null)
            {
                if (Styles.TryGetValue(_name, out List<StyleValue> vals))
                {
                    // Combine styles
                    if (_overwrite)
                    {
                        foreach (StyleValue value in _values)
                        {
                            // Properties are matched by exact name, and a new property is appended
                            // after the existing ones. A "base" entry therefore only takes effect
                            // if it was first in the style's first file.
                            StyleValue youngster = vals.FirstOrDefault(v => v.Name == value.Name);
                            if (youngster == null)
                            {
                                vals.Add(value);
                            }
                            else
                            {
                                // Only Value is replaced, so Reset returns to the first file's
                                // value; the new value is converted again when next set.
                                youngster.Value = value.Value;
                                youngster.Converted = false;
                            }
                        }
                    }
                    else
                    {
                        // Without overwrite, the second definition is dropped and only logged.
                        Log.WriteLine(eLog.Critical, Language.GetString("StyleManager_DuplicateStyle", _name));
                    }
                }
                else
                {
                    Styles.Add(_name, _values);
                }
            }
        }

        private static void ProcessLoadedStyle(object _result, object _userData)
        {
            // Expects a JSON object mapping style names to objects of property name and value. Any
            // other root shape is ignored, and a style whose value is not an object makes the
            // foreach below throw.
            var result = _result as Dictionary<string, object>;
            if (result == null)
            {
                return;
            }

            // build style objects
            foreach (var style in result)
            {
                var list = new List<StyleValue>();
                foreach (var value in style.Value as Dictionary<string, object>)
                {
                    list.Add(new StyleValue(value.Key, value.Value));
                }

                // add it
                Add(style.Key, list, true);
            }
        }

        private static void ProcessStylesToUnload(object _result, object _userData)
        {
            var result = _result as Dictionary<string, object>;
            if (result == null)
            {
                return;
            }

            foreach (string styleName in result.Keys)
            {
                if (!string.IsNullOrEmpty(styleName))
                {
                    Styles.Remove(styleName);
                }
            }
        }

        // Value conversions
        static T[] ConvertListToArray<T>(object _StyleValues)
        {
            // Each element goes through a runtime dynamic cast, so a boxed JSON number of any
            // numeric type converts to T; for example, a boxed 3 becomes 3.0f. A non-list value
            // gives null, which callers treat as a single scalar.
            if (_StyleValues is System.Collections.ArrayList list)
            {
                int count = list.Count;

                var array = new T[count];
                for (int i = 0; i < count; ++i)
                {
                    object elementValue = list[i];
                    array[i] = (T)(dynamic)elementValue;
                }

                return array;
            }
            else
            {
                return null;
            }
        }

        private static Core.Utils.rect ConvertToRect(object _StyleValues)
        {
            // A list needs at least four numbers for x, y, w and h, and extra numbers are ignored.
            // A single number fills all four, so 5 becomes (5, 5, 5, 5).
            float[] values = ConvertListToArray<float>(_StyleValues);;
            Core.Utils.rect ob = new Core.Utils.rect();
            if (values != null)
            {
                ob.x = values[0];
                ob.y = values[1];
                ob.w = values[2];
                ob.h = values[3];
            }
            else
            {
                float value = ConvertTo<float>(_StyleValues);
                ob.x = value;
                ob.y = value;
                ob.w = value;
                ob.h = value;
            }

            return ob;
        }

        private static Core.Utils.irect ConvertToiRect(object _StyleValues)
        {
            // Same rules as ConvertToRect, but with integers. A fractional list element is
            // truncated by the cast, so 1.7 becomes 1.
            int[] values = ConvertListToArray<int>(_StyleValues);
            Core.Utils.irect ob = new Core.Utils.irect();
            if (values != null)
            {
                ob.x = values[0];
                ob.y = values[1];
                ob.w = values[2];
                ob.h = values[3];
            }
            else
            {
                int value = ConvertTo<int>(_StyleValues);
                ob.x = value;
                ob.y = value;
                ob.w = value;
                ob.h = value;
            }

            return ob;
        }

        private static Core.Utils.ipoint ConvertToiPoint(object _StyleValues)
        {
            // A list needs at least two numbers, used for x and y. A scalar sets both.
            int[] values = ConvertListToArray<int>(_StyleValues); ;
            Core.Utils.ipoint ob = new Core.Utils.ipoint();
            if (values != null)
            {
                ob.x = values[0];
                ob.y = values[1];
            }
            else
            {
                int value = ConvertTo<int>(_StyleValues);
                ob.x = value;
                ob.y = value;
            }

            return ob;
        }

        private static Core.Utils.point ConvertToPoint(object _StyleValues)
        {
            float[] values = ConvertListToArray<float>(_StyleValues);;
            Core.Utils.point ob = new Core.Utils.point();
            if (values != null)
            {
                ob.x = values[0];
                ob.y = values[1];
            }
            else
            {
                float value = ConvertTo<float>(_StyleValues);
                ob.x = value;
                ob.y = value;
            }

            return ob;
        }

        private static Colour ConvertToColour(object _StyleValues)
        {
            // Only strings convert. Any other value gives a null Colour.
            string colourStr = _StyleValues as string;
            if (colourStr == null)
            {
                return null;
            }

            string val;
            // A name is looked up in the current theme's palette, then in the default's, and the
            // palette entry is parsed. An unmatched string is parsed as given. The lookup happens
            // at conversion time, which is why cached colours keep the old palette until Reset.
            if (!ThemeManager.CurrentTheme.ColourPalette.TryGetValue(colourStr, out val) &&
                !ThemeManager.DefaultTheme.ColourPalette.TryGetValue(colourStr, out val))
            {
                val = colourStr;
            }

            return new Colour(val);
        }

        private static T ConvertToEnum<T>(object _StyleValues) where T : new()
        {
            Type _type = typeof(T);
            string instr = _StyleValues as string;
            // new T() is the enum's zero value. It is returned for a missing or empty string and
            // after a logged parse failure. Enum.Parse is case-sensitive and accepts
            // comma-separated names for flag enums, such as "A, B".
            T returnValue = new T();
            if (!string.IsNullOrEmpty(instr))
            {
                try
                {
                    returnValue = (T)Enum.Parse(_type, instr);
                }
                catch (Exception exc)
                {
                    Log.WriteLine(eLog.Critical, "Failed to parse enum of type '{1}' using the value '{2}' - exception message: '{0}'", exc.Message, _type.Name, instr);
                }
            }

            return returnValue;
        }

        private static GUIMeasurement ConvertToGUIMeasurement(object _StyleValues)
        {
            return GUIMeasurement.Parse(_StyleValues as string);
        }

        private static GUIContentFlags ConvertToGUIContentFlags(object _StyleValues)
        {
            // A string or a one-element list is parsed once and passed to the one-argument From. A
            // four-element list gives four parsed alignments. Any other list length, or any other
            // value type, throws.
            string inString = _StyleValues as string;
            if (inString != null)
            {
                return GUIContentFlags.From(GUIAlignmentFlagsParser.Parse(inString));
            }

            System.Collections.IList inList = _StyleValues as System.Collections.IList;
            if (inList != null)
            {
                if (inList.Count == 1)
                {
                    return GUIContentFlags.From(GUIAlignmentFlagsParser.Parse(inList[0] as string));
                }
                else if (inList.Count == 4)
                {
                    return GUIContentFlags.From
                    (
                        GUIAlignmentFlagsParser.Parse(inList[0] as string),
                        GUIAlignmentFlagsParser.Parse(inList[1] as string),
                        GUIAlignmentFlagsParser.Parse(inList[2] as string),
                        GUIAlignmentFlagsParser.Parse(inList[3] as string)
                    );
                }
                else
                {
                    throw new Exception("Array of 4 strings expected for GUIContentFlags");
                }
            }

            throw new Exception("Cannot parse style value as GUIContentFlags");
        }

        private static GridLayout ConvertToGridLayout(object _StyleValues)
        {
            return GridLayout.Parse(_StyleValues as string);
        }

        private static AnimatedImageInfo ConvertToAnimatedImageInfo(object _StyleValues)
        {
            // Reads the "image", "row", "total" and "size" keys. Missing keys, or a value that is
            // not a dictionary, leave the defaults of a new AnimatedImageInfo. "size" follows the
            // ipoint rules, so one number sets both dimensions.
            var info = new AnimatedImageInfo();
            Dictionary<string, object> animData = _StyleValues as Dictionary<string, object>;
            if (animData != null)
            {
                _ = animData.TryGetValue("image", out object img);
                _ = animData.TryGetValue("row", out object imgsPerRow);
                _ = animData.TryGetValue("total", out object totalImgs);

                _ = animData.TryGetValue("size", out object imgsSize);

                info.filepath = img as string;
                if (imgsSize != null)
                {
                    info.frameSize = ConvertToiPoint(imgsSize);
                }

                if (totalImgs != null)
                {
                    info.totalImages = Convert.ToInt32(totalImgs);
                }
                if (imgsPerRow != null)
                {
                    info.imagesPerRow = Convert.ToInt32(imgsPerRow);
                }
            }

            return info;
        }

        private static T ConvertTo<T>(object _StyleValues)
        {
            // For example, "1.5" becomes 1.5m, and with T = int the cast gives 1, because
            // decimal-to-int truncates toward zero. A non-numeric string throws FormatException,
            // and non-string values are cast as stored.
            if (_StyleValues is string)
            {
                // This produces a decimal even when object has been originally stored as int
                _StyleValues = Convert.ToDecimal(_StyleValues, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            }

            dynamic dynamicVar = (dynamic)_StyleValues;
            return (T)dynamicVar;
        }

        private static string ConvertToString(object _StyleValues)
        {
            return _StyleValues as string;
        }

        private static bool ConvertToBool(object _StyleValues)
        {
            // Only strings are read. "1" or "true" in any case gives true, and every other value
            // gives false, including a non-string one.
            string valStr = _StyleValues as string;
            bool value = false;
            if (valStr != null)
            {
                value = (valStr == "1") || ((valStr.ToLower() == "true"));
            }

            return value;
        }


        /// <summary>
        /// Cached Type objects that ConvertToType compares against. One shared instance lives in
        /// s_StyleTypes.
        /// </summary>
        public class StyleTypes
        {
            public readonly Type typeof_IconTTF = typeof(global::Graphics.IconTTF);
            public readonly Type typeof_System_Boolean = typeof(System.Boolean);
            public readonly Type typeof_System_Byte = typeof(System.Byte);
            public readonly Type typeof_System_Double = typeof(System.Double);
            public readonly Type typeof_System_Int32 = typeof(System.Int32);
            public readonly Type typeof_System_SByte = typeof(System.SByte);
            public readonly Type typeof_System_Single = typeof(System.Single);
            public readonly Type typeof_System_String = typeof(System.String);
            public readonly Type typeof_System_UInt32 = typeof(System.UInt32);
            public readonly Type typeof_FendaRen_Preferences_eFontStyle = typeof(FendaRen.Preferences.eFontStyle);
            public readonly Type typeof_SolbeTec_Core_Utils_AnimatedImageInfo = typeof(SolbeTec.GUI.Gadgets.AnimatedImageInfo);
            public readonly Type typeof_SolbeTec_Core_Utils_Colour = typeof(Core.Utils.Colour);
            public readonly Type typeof_SolbeTec_Core_Utils_ipoint = typeof(Core.Utils.ipoint);
            public readonly Type typeof_SolbeTec_Core_Utils_irect = typeof(Core.Utils.irect);
            public readonly Type typeof_SolbeTec_Core_Utils_point = typeof(Core.Utils.point);
            public readonly Type typeof_SolbeTec_Core_Utils_rect = typeof(Core.Utils.rect);
            /// <summary>
            /// This field holds typeof(GUIMeasurement), which is the type the first branch of
            /// ConvertToType tests.
            /// </summary>
            public readonly Type typeof_SolbeTec_GUI_GUIAlignmentInput = typeof(SolbeTec.GUI.GUIMeasurement);
            public readonly Type typeof_SolbeTec_GUI_GUIContentFlags = typeof(SolbeTec.GUI.GUIContentFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_GridLayout = typeof(SolbeTec.GUI.Gadgets.GridLayout);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_Sequences_AngularSelect_eBindingTarget = typeof(SolbeTec.GUI.Gadgets.AngularSelect.eBindingTarget);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_Sequences_Canvas_eTransformGizmoAxis = typeof(SolbeTec.GUI.Gadgets.Sequences.Canvas.eTransformGizmoAxis);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_ZoomFunction = typeof(SolbeTec.GUI.Gadgets.ZoomFunction);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eCutOutMode = typeof(SolbeTec.GUI.Gadgets.eCutOutMode);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eGridResizeMode = typeof(SolbeTec.GUI.Gadgets.eGridResizeMode);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eGridSplitterFlags = typeof(SolbeTec.GUI.Gadgets.eGridSplitterFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eImageFlags = typeof(SolbeTec.GUI.Gadgets.eImageFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eNumericInputType = typeof(SolbeTec.GUI.Gadgets.eNumericInputType);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eScrollBarFlags = typeof(SolbeTec.GUI.Gadgets.eScrollBarFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eScrollPanelFlags = typeof(SolbeTec.GUI.Gadgets.eScrollPanelFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eSliderFlags = typeof(SolbeTec.GUI.Gadgets.eSliderFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eStackFlags = typeof(SolbeTec.GUI.Gadgets.eStackFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eStackOrder = typeof(SolbeTec.GUI.Gadgets.eStackOrder);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eStackPanelResizeMode = typeof(SolbeTec.GUI.Gadgets.eStackPanelResizeMode);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eTabControlFlags = typeof(SolbeTec.GUI.Gadgets.eTabControlFlags);
            public readonly Type typeof_SolbeTec_GUI_Gadgets_eWindowFlags = typeof(SolbeTec.GUI.Gadgets.eWindowFlags);
            public readonly Type typeof_SolbeTec_GUI_Styles_eGUIFrame = typeof(SolbeTec.GUI.Styles.eGUIFrame);
            public readonly Type typeof_SolbeTec_GUI_eGUIAlignmentFlags = typeof(SolbeTec.GUI.eGUIAlignmentFlags);
            public readonly Type typeof_SolbeTec_GUI_eGUIDirection = typeof(SolbeTec.GUI.eGUIDirection);
            public readonly Type typeof_SolbeTec_Graphics_FontTTF = typeof(SolbeTec.Graphics.FontTTF);
            public readonly Type typeof_SolbeTec_Graphics_eFontAlign = typeof(SolbeTec.Graphics.eFontAlign);
            public readonly Type typeof_SolbeTec_Graphics_eTextureRenderFlags = typeof(SolbeTec.Graphics.eTextureRenderFlags);

        }

        private static StyleTypes s_StyleTypes = new StyleTypes();

        // Value conversions
        static public object ConvertToType(Type type, object _StyleValues)
        {
            // Branches on exact type equality, so a derived type or a nullable wrapper of a listed
            // type does not match. Enum types not listed fall through to the generic Enum.Parse
            // branch, and any other type returns null.
            StyleTypes styleTypes = s_StyleTypes;

            if (type == styleTypes.typeof_SolbeTec_GUI_GUIAlignmentInput)
            {
                return ConvertToGUIMeasurement(_StyleValues);
            }
            else if (type == typeof(SolbeTec.GUI.GUIAlignmentInput))
            {
                // GUIAlignmentInput values are parsed as a GUIMeasurement and then cast.
                return (SolbeTec.GUI.GUIAlignmentInput)ConvertToGUIMeasurement(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_String)
            {
                return ConvertToString(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_Byte)
            {
                return ConvertTo<byte>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_GridLayout)
            {
                return ConvertToGridLayout(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_Int32)
            {
                return ConvertTo<int>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eStackPanelResizeMode)
            {
                return ConvertToEnum<eStackPanelResizeMode>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eGridResizeMode)
            {
                return ConvertToEnum<eGridResizeMode>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eImageFlags)
            {
                return ConvertToEnum<eImageFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Core_Utils_Colour)
            {
                return ConvertToColour(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_Single)
            {
                return ConvertTo<float>(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_Boolean)
            {
                return ConvertToBool(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Core_Utils_irect)
            {
                return ConvertToiRect(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eStackOrder)
            {
                return ConvertToEnum<eStackOrder>(_StyleValues);
            }
            else if (type == styleTypes.typeof_IconTTF)
            {
                return ConvertToIconTTF(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eNumericInputType)
            {
                return ConvertToEnum<eNumericInputType>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eWindowFlags)
            {
                return ConvertToEnum<eWindowFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eScrollPanelFlags)
            {
                return ConvertToEnum<eScrollPanelFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eGridSplitterFlags)
            {
                return ConvertToEnum<eGridSplitterFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Core_Utils_point)
            {
                return ConvertToPoint(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_eGUIAlignmentFlags)
            {
                return ConvertToEnum<eGUIAlignmentFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Graphics_eFontAlign)
            {
                return ConvertToEnum<eFontAlign>(_StyleValues);
            }
            else if (type == styleTypes.typeof_FendaRen_Preferences_eFontStyle)
            {
                return ConvertToEnum<eFontStyle>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Styles_eGUIFrame)
            {
                return ConvertToEnum<eGUIFrame>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eStackFlags)
            {
                return ConvertToEnum<eStackFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Graphics_eTextureRenderFlags)
            {
                return ConvertToEnum<eTextureRenderFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eScrollBarFlags)
            {
                return ConvertToEnum<eScrollBarFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_eGUIDirection)
            {
                return ConvertToEnum<eGUIDirection>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eTabControlFlags)
            {
                return ConvertToEnum<eTabControlFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Core_Utils_AnimatedImageInfo)
            {
                return ConvertToAnimatedImageInfo(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eSliderFlags)
            {
                return ConvertToEnum<eSliderFlags>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_ZoomFunction)
            {
                return ConvertToEnum<ZoomFunction>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Core_Utils_ipoint)
            {
                return ConvertToiPoint(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_eCutOutMode)
            {
                return ConvertToEnum<eCutOutMode>(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_UInt32)
            {
                return ConvertTo<uint>(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_Double)
            {
                return ConvertTo<double>(_StyleValues);
            }
            else if (type == styleTypes.typeof_System_SByte)
            {
                return ConvertTo<sbyte>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Core_Utils_rect)
            {
                return ConvertToRect(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_Sequences_Canvas_eTransformGizmoAxis)
            {
                return ConvertToEnum<eTransformGizmoAxis>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_Gadgets_Sequences_AngularSelect_eBindingTarget)
            {
                return ConvertToEnum<eBindingTarget>(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_Graphics_FontTTF)
            {
                return ConvertToFontTTF(_StyleValues);
            }
            else if (type == styleTypes.typeof_SolbeTec_GUI_GUIContentFlags)
            {
                return ConvertToGUIContentFlags(_StyleValues);
            }
            else if (type.IsEnum)
            {
                try
                {
                    // Unlike ConvertToEnum, any failure here ends in null rather than the enum's
                    // zero. This includes a non-string value, whose cast throws inside the try.
                    return Enum.Parse(type, (string)_StyleValues);
                }
                catch (Exception exc)
                {
                    Log.WriteLine(eLog.Critical, "Failed to parse enum of type '{1}' using the value '{2}' - exception message: '{0}'", exc.Message, type.Name, _StyleValues as string);
                }
            }

            return null;
        }

        static global::Graphics.IconTTF ConvertToIconTTF(object _stylevalues)
        {
            // Needs a list of at least two strings, passed in order to the IconTTF constructor.
            // Anything shorter gives null.
            ArrayList values = _stylevalues as ArrayList;
            if ((values != null) && (values.Count >= 2))
                return new global::Graphics.IconTTF((string)values[0], (string)values[1]);
            return null;
        }

        static FontTTF ConvertToFontTTF(object _styleValues)
        {
            // Starts from the IDE defaults and overrides each of "family", "style", "size" and
            // "stylename" that is present and valid. "size" is parsed from its text, so both 12
            // and "12" work. A value that is not a dictionary yields the default font.
            string family = IDE.DefaultFont;
            int size = IDE.DefaultFontSize;
            eFontStyleFlags style = 0;
            string styleName = IDE.DefaultFontStyleName;

            if (_styleValues is Dictionary<string, object> fontOb)
            {
                _ = fontOb.TryGetValue("family", out object oFam);
                _ = fontOb.TryGetValue("style", out object oStyle);
                _ = fontOb.TryGetValue("size", out object oSize);
                _ = fontOb.TryGetValue("stylename", out object oStyleName);

                if (oFam is string f && !string.IsNullOrEmpty(f))
                {
                    family = f;
                }
                if (oSize != null && int.TryParse(oSize.ToString(), out int iSize))
                {
                    size = iSize;
                }
                // The style is parsed by name with Enum.TryParse. A missing or unknown name leaves
                // 0.
                if (Enum.TryParse(oStyle as string, out eFontStyleFlags _style))
                {
                    style = _style;
                }
                if (oStyleName is string s && !string.IsNullOrEmpty(s))
                {
                    styleName = s;
                }
            }

            return FontManager.GetFont(family, size, style, IDE.DefaultFontStyleAA, styleName, true);
        }

        static private System.Array ConvertToType_Array(Type _type, object _StyleValues)
        {
            // Each list element is converted separately to the element type. A scalar becomes a
            // one-element array, so a single number for a float[] property gives a length-1 array.
            // A scalar that converts to null gives null rather than an empty array.
            ArrayList values = _StyleValues as ArrayList;
            Array result = null;
            if (values != null)
            {
                result = Array.CreateInstance(_type, values.Count);
                for (int i = 0; i < values.Count; ++i)
                {
                    object v = ConvertToType(_type, values[i]);
                    result.SetValue(v, i);
                }
            }
            else
            {
                object var = ConvertToType(_type, _StyleValues);
                if (var != null)
                {
                    result = Array.CreateInstance(_type, 1);
                    result.SetValue(var, 0);
                }
            }

            return result;
        }

        static void ApplyStyleValue(object _obj, PropertyInfo p, StyleValue _styleValue)
        {
            // Conversion happens once per StyleValue, and the result replaces Value. Every object
            // later given this style receives that same converted value, typed for whichever
            // property met it first.
            if (_styleValue.Converted == false)
            {
                // Convert it and cache it
                object value;

                if (p.PropertyType.IsArray)
                {
                    value = ConvertToType_Array(p.PropertyType.GetElementType(), _styleValue.Value);
                }
                else
                {
                    value = ConvertToType(p.PropertyType, _styleValue.Value);
                }

                //Warning!!! This operation does not change original Style Themes/Skin Values. The function "Reset" clean "converted" values, that is a problem when theme changes
                _styleValue.Value = value;
                _styleValue.Converted = true;
            }

            //setter will always be called, even if param is the same. This is what we require!
            MethodInfo setter = p.SetMethod;

            // The one-slot argument array is taken out of the shared field atomically, so a nested
            // or concurrent call finds null and allocates its own. It is put back only after a
            // successful setter call.
            object[] tArgs = System.Threading.Interlocked.Exchange(ref s_reusablePropertSetArgArray, null);
            if (tArgs == null)
                tArgs = new object[1];
            try
            {
                // Each setter gets its own copy of mutable values, so an object that changes its
                // array cannot alter the cached value other objects receive.
                tArgs[0] = _styleValue.Value != null ? CloneStyleValue(_styleValue.Value) : null;
            }
            catch (Exception x)
            {
                Log.WriteLine(eLog.Critical, "StyleManager.ApplyStyleValue: " + setter.DeclaringType.Name + "." + _styleValue.Name + " -- " + _styleValue.Value.ToString() + " p: " + p.PropertyType.Name);
                throw x;
            }

            try
            {
                setter.Invoke(_obj, tArgs);
            }
            catch (Exception x)
            {
                Log.WriteLine(eLog.Critical, "StyleManager.ApplyStyleValue.SetProperty: " + setter.DeclaringType.Name + "." + _styleValue.Name + " -- " + _styleValue.Value.ToString() + " p: " + p.PropertyType.Name);
                throw x;
            }

            System.Threading.Volatile.Write(ref s_reusablePropertSetArgArray, tArgs);

            // GUIStyle objects record every value that ThemeManager.IsThemeAttribute marks as
            // theme-bound.
            if (_obj is GUIStyle styleObj && SolbeTec.GUI.Themes.ThemeManager.IsThemeAttribute(_styleValue))
            {
                StyleValue themeValue;
                // For a colour property, a fresh StyleValue carries the raw palette name rather
                // than the resolved Colour. Other types record the cached converted value.
                if (p.PropertyType == typeof(Colour))
                {
                    themeValue = new StyleValue(_styleValue.Name, _styleValue.OriginalValue);
                }
                else
                {
                    themeValue = _styleValue;
                }

                styleObj.RecordStyleValue(themeValue);
            }
        }

        /// <summary>
        /// Shared one-element argument array for setter calls. It is null while a call is using it.
        /// </summary>
        private static object[] s_reusablePropertSetArgArray = null;

        /// <summary>
        /// Returns strings, boxed value types and the four listed immutable types unchanged. Arrays
        /// are cloned, and their reference-type elements are cloned recursively. Other collections
        /// are rejected, and anything else must implement ICloneable or an exception is thrown.
        /// _value must not be null, since GetType is called on it.
        /// </summary>
        public static object CloneStyleValue(object _value)
        {
            // string is immutable
            if (_value is string)
            {
                return _value;
            }

            Type type = _value.GetType();

            // all value types are naturally cloned when assigned
            if (type.IsValueType)
            {
                return _value;
            }

            // this is immutable
            if (_value is GUIContentFlags)
            {
                return _value;
            }

            // this is immutable
            if (_value is GUIMeasurement)
            {
                return _value;
            }

            // this is immutable
            if (_value is SolbeTec.GUI.Gadgets.GridLayout)
            {
                return _value;
            }

            // this is immutable
            if (_value is SolbeTec.Graphics.FontTTF)
            {
                return _value;
            }

            ICloneable clone = _value as ICloneable;
            if (clone == null)
            {
                throw new StyleManagerException(Language.GetString("StyleManager_ICloneableFail", type.FullName));
            }

            if (type.IsArray)
            {
                Array value = clone.Clone() as Array;

                // most likely there's no need to recurse, but it could, in principle, contain an array - and
                // presumably the array would need cloning
                if (type.GetElementType().IsValueType)
                {
                    return value;
                }

                // Array.Clone copies only references, so each element is replaced by its own
                // clone, and nested arrays recurse.
                int n = value.Length;
                for (int i = 0; i < n; ++i)
                {
                    object element = value.GetValue(i);
                    object clonedElementValue = element != null ? CloneStyleValue(element) : null;
                    value.SetValue(clonedElementValue, i);
                }
                return value;
            }
            else if (_value is ICollection)
            {
                throw new StyleManagerException(Language.GetString("StyleManager_ICollectionCloneFail", type.FullName));
            }

            return clone.Clone();
        }

        public static void Set(object _obj, string _stylename)
        {
            List<StyleValue> style = null;
            // An unknown style name is ignored without any message.
            if (Styles.TryGetValue(_stylename, out style) == false)
            {
                return;
	        }

            Set(_obj, style, false);
        }

        public static void Set(object _obj, List<StyleValue> _style, bool _fromLayout = false)
        {
            // A first entry named "base" applies that style first, so this style's own values then
            // overwrite it. Base styles chain recursively and are always applied with _fromLayout
            // false. An exception anywhere in the chain is printed and skipped, and this style is
            // still applied.
            if (_style?.Count > 0 && _style[0].Name == "base")
            {
                try
                {
                    string baseName = (string)_style[0].Value;
                    Set(_obj, baseName);
                }
                catch (Exception e)
                {
                    Core.Utils.YYDebug.PrintException("Failed to apply base style", e);
                }
            }

            // _obj must not be null.
            Type objType = _obj.GetType();
            Dictionary<string, StyleProperty> properties;
            lock (m_stylePropertiesLock)
            {
                if (StyleProperties.TryGetValue(objType, out properties) == false)
                {
                    properties = new Dictionary<string, StyleProperty>();

                    // Build look up table
                    PropertyInfo[] infos = objType.GetProperties();

                    // Walking from the last property backwards means that when two properties
                    // share a CSS name, the one earlier in GetProperties order is assigned last
                    // and wins.
                    for (int i = infos.Length; i > 0; )
                    {
                        PropertyInfo p = infos[--i];
                        CSS c = p.GetCustomAttribute<CSS>();

                        if (c != null)
                        {
                            var styleProperty = new StyleProperty();
                            styleProperty.Property = p;
                            styleProperty.LayoutOnly = c.mode == eCSSMode.Layout;
                            properties[c.name] = styleProperty;
                        }
                    }

                    StyleProperties.Add(objType, properties);
                }
            }

            int styleCount = _style.Count;

            for (int i = 0; i < styleCount; ++i)
            {
                StyleValue styleValue = _style[i];
                // Values naming no CSS property of this type are skipped without notice. Entries
                // apply in list order, so a later duplicate name wins.
                if (properties.TryGetValue(styleValue.Name, out StyleProperty info) && (info.LayoutOnly == false || _fromLayout) )
                {
                    ApplyStyleValue(_obj, info.Property, styleValue);
                }
            }
        }

        static public List<StyleValue> GetStyleDictionary(string _style)
        {
            // Returns the live list, not a copy, or null for an unknown name. Changes to it affect
            // every later Set.
            List<StyleValue> strdic = null;
            Styles.TryGetValue(_style, out strdic);
            return strdic;
        }

        static public void SetStyleDictionary(string _stylename, List<StyleValue> _style)
        {
            if (_style != null)
            {
                // Replaces the whole style, and null removes it.
                Styles[_stylename] = _style;
            }
            else
            {
                Styles.Remove(_stylename);
            }
        }
    }
}
