using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Core.CoreOS.System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Language support for localized assets, using CSV files.
	/// </summary>
	public static class Language
    {
        private static Dictionary<string, string> Static_assembly_lookup = new System.Collections.Generic.Dictionary<string, string>();

        // Dictionary to map ISO 639-1 codes to language names
        private static Dictionary<string, string> ms_languageCodes;

        // Macros, initialised on construction
        private static MacroExpansion Macros = new MacroExpansion();

        public static WeakEventStruct<LocalisationStringsUpdatedDelegate> OnLanguageUpdated = new WeakEventStruct<LocalisationStringsUpdatedDelegate>();

        public static WeakEventStruct<LanguageChanged> OnLanguageChanged = new WeakEventStruct<LanguageChanged>();

        public static WeakEventStruct<Action<string>> OnMacroChanged = new WeakEventStruct<Action<string>>();

        /// <summary>
        /// Holds the language name of the pack last matched by Select. While it is "English",
        /// no fallback packs are stacked beneath the current ones.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = "English";

        public static List<LanguagePack> AvailablePacks = new List<LanguagePack>();
        /// <summary>
        /// Searched top-down, so the last pack pushed answers first. RebuildLanguageStack keeps
        /// current-language packs above English ones.
        /// </summary>
        static Stack<LanguagePack> ActivePacks = new Stack<LanguagePack>();

        public static IEnumerable<(string, string)> AvailableLanguages
        {
            get
            {
                List<(string, string)> returnTuple = new List<(string, string)>();
                AvailablePacks.ForEach(p => returnTuple.Add((p.LanguageName, p.LanguageName_Native)));

                // Tuples compare by value, so packs sharing a name and native name collapse into
                // one entry. For example, the startup English pack and an English CSV whose native
                // name is "English" give a single ("English", "English").
                return returnTuple.Distinct();
            }
        }

        // Logging
        public static bool LogNotFoundStrings { get; set; } = false;
        /// <summary>
        /// While this is empty, WriteNotFoundStringToFile sends misses to the general log instead
        /// of a file.
        /// </summary>
        private static string notFoundStringsLogPath = string.Empty;
        /// <summary>
        /// Cleared on the first miss, so an existing log file is deleted at most once per run.
        /// </summary>
        private static bool newNotFoundStringFile = true;

        /// <summary>
        /// Null until Initialise runs and again after Quit. Every lookup made before a pack is
        /// active reads it, so Initialise must come first.
        /// </summary>
        static Dictionary<string, string> StartUpDefaults;

        internal static void Quit()
        {
            // Resets only while Static_assembly_lookup is empty, the same guard Initialise uses.
            if (Static_assembly_lookup.Count == 0)
            {
                OnLanguageChanged.ClearListeners();
                OnLanguageUpdated.ClearListeners();

                CurrentLanguage = "English";
                // From here on, lookups that fall back to startup text need Initialise to run
                // again.
                StartUpDefaults = null;
            }
        }

        /// <summary>
        /// Sets up the language code table and the built-in English startup strings.
        /// </summary>
        public static void Initialise()
        {
            // Same guard as Quit.
            if (Static_assembly_lookup.Count == 0)
            {
                Macros.IgnoreUnrecognisedMacros = true;

                // Case-insensitive, so "EN-US" and "en-us" find the same entry. Keys are bare
                // codes or lower-case regional forms. GetLanguageNameFromIsoCode falls back to the
                // first two letters for regions not listed here.
                ms_languageCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "af", "Afrikaans" },     // Afrikaans
                    { "sq", "Albanian" },      // Albanian
                    { "ar-dz", "Arabic" },     // Arabic (Algeria)
                    { "ar-bh", "Arabic" },     // Arabic (Bahrain)
                    { "ar-eg", "Arabic" },     // Arabic (Egypt)
                    { "ar-iq", "Arabic" },     // Arabic (Iraq)
                    { "ar-jo", "Arabic" },     // Arabic (Jordan)
                    { "ar-kw", "Arabic" },     // Arabic (Kuwait)
                    { "ar-lb", "Arabic" },     // Arabic (Lebanon)
                    { "ar-ly", "Arabic" },     // Arabic (Libya)
                    { "ar-ma", "Arabic" },     // Arabic (Morocco)
                    { "ar-om", "Arabic" },     // Arabic (Oman)
                    { "ar-qa", "Arabic" },     // Arabic (Qatar)
                    { "ar-sa", "Arabic" },     // Arabic (Saudi Arabia)
                    { "ar-sy", "Arabic" },     // Arabic (Syria)
                    { "ar-tn", "Arabic" },     // Arabic (Tunisia)
                    { "ar-ae", "Arabic" },     // Arabic (U.A.E.)
                    { "ar-ye", "Arabic" },     // Arabic (Yemen)
                    { "eu", "Basque" },        // Basque (Basque)
                    { "be", "Belarusian" },    // Belarusian (Belarus)
                    { "bg", "Bulgarian" },     // Bulgarian (Bulgaria)
                    { "ca", "Catalan" },       // Catalan (Catalan)
                    { "zh-hk", "Chinese" },    // Chinese (Hong Kong S.A.R.)
                    { "zh-cn", "Chinese" },    // Chinese (PRC)
                    { "zh-sg", "Chinese" },    // Chinese (Singapore)
                    { "zh-tw", "Chinese" },    // Chinese (Taiwan)
                    { "hr", "Croatian" },      // Croatian (Croatia)
                    { "cs", "Czech" },         // Czech (Czech Republic)
                    { "da", "Danish" },        // Danish (Denmark)
                    { "nl-be", "Dutch" },      // Dutch (Belgium)
                    { "nl", "Dutch" },         // Dutch (Netherlands)
                    { "en", "English" },       // English
                    { "en-au", "English" },    // English (Australia)
                    { "en-bz", "English" },    // English (Belize)
                    { "en-ca", "English" },    // English (Canada)
                    { "en-ie", "English" },    // English (Ireland)
                    { "en-jm", "English" },    // English (Jamaica)
                    { "en-nz", "English" },    // English (New Zealand)
                    { "en-za", "English" },    // English (South Africa)
                    { "en-tt", "English" },    // English (Trinidad)
                    { "en-gb", "English" },    // English (United Kingdom)
                    { "en-us", "English" },    // English (United States)
                    { "et", "Estonian" },      // Estonian (Estonia)
                    { "fo", "Faeroese" },      // Faeroese (Faeroe Islands)
                    { "fa", "Farsi" },         // Farsi (Iran)
                    { "fi", "Finnish" },       // Finnish (Finland)
                    { "fr-be", "French" },     // French (Belgium)
                    { "fr-ca", "French" },     // French (Canada)
                    { "fr-lu", "French" },     // French (Luxembourg)
                    { "fr", "French" },        // French
                    { "fr-ch", "French" },     // French (Switzerland)
                    { "gd", "Gaelic" },        // Gaelic (Gaelic)
                    { "de-at", "German" },     // German (Austria)
                    { "de-li", "German" },     // German (Liechtenstein)
                    { "de-lu", "German" },     // German (Luxembourg)
                    { "de", "German" },        // German
                    { "de-ch", "German" },     // German (Switzerland)
                    { "el", "Greek" },         // Greek (Greece)
                    { "he", "Hebrew" },        // Hebrew (Israel)
                    { "hi", "Hindi" },         // Hindi
                    { "hu", "Hungarian" },     // Hungarian (Hungary)
                    { "is", "Icelandic" },     // Icelandic (Iceland)
                    { "id", "Indonesian" },    // Indonesian (Indonesia)
                    { "ga", "Irish" },         // Irish (Ireland)
                    { "it", "Italian" },       // Italian
                    { "it-ch", "Italian" },    // Italian (Switzerland)
                    { "ja", "Japanese" },      // Japanese
                    { "ko", "Korean" },        // Korean (Korea)
                    { "ku", "Kurdish" },       // Kurdish
                    { "lv", "Latvian" },       // Latvian (Latvia)
                    { "lt", "Lithuanian" },    // Lithuanian (Lithuania)
                    { "mk", "Macedonian" },    // Macedonian (Macedonia)
                    { "ml", "Malayalam" },     // Malayalam
                    { "ms", "Malaysian" },     // Malaysian (Malaysia)
                    { "mt", "Maltese" },       // Maltese (Malta)
                    { "no", "Norwegian" },     // Norwegian (Norway)
                    { "nb", "Norwegian" },     // Norwegian Bokmål (Norway)
                    { "nn", "Norwegian" },     // Norwegian Nynorsk (Norway)
                    { "pl", "Polish" },        // Polish (Poland)
                    { "pt-br", "Portuguese" }, // Portuguese (Brazil)
                    { "pt", "Portuguese" },    // Portuguese (Portugal)
                    { "pa", "Punjabi" },       // Punjabi
                    { "rm", "Rhaeto-Romanic" },// Rhaeto-Romanic (Rhaeto-Romanic)
                    { "ro", "Romanian" },      // Romanian (Romania)
                    { "ro-md", "Romanian" },   // Romanian (Moldova)
                    { "ru", "Russian" },       // Russian (Russia)
                    { "ru-md", "Russian" },    // Russian (Moldova)
                    { "sr", "Serbian" },       // Serbian (Serbia)
                    { "sk", "Slovak" },        // Slovak (Slovakia)
                    { "sl", "Slovenian" },     // Slovenian (Slovenia)
                    { "sb", "Sorbian" },       // Sorbian (Sorbian)
                    { "es-ar", "Spanish" },    // Spanish (Argentina)
                    { "es-bo", "Spanish" },    // Spanish (Bolivia)
                    { "es-cl", "Spanish" },    // Spanish (Chile)
                    { "es-co", "Spanish" },    // Spanish (Colombia)
                    { "es-cr", "Spanish" },    // Spanish (Costa Rica)
                    { "es-do", "Spanish" },    // Spanish (Dominican Republic)
                    { "es-ec", "Spanish" },    // Spanish (Ecuador)
                    { "es-sv", "Spanish" },    // Spanish (El Salvador)
                    { "es-gt", "Spanish" },    // Spanish (Guatemala)
                    { "es-hn", "Spanish" },    // Spanish (Honduras)
                    { "es-mx", "Spanish" },    // Spanish (Mexico)
                    { "es-ni", "Spanish" },    // Spanish (Nicaragua)
                    { "es-pa", "Spanish" },    // Spanish (Panama)
                    { "es-py", "Spanish" },    // Spanish (Paraguay)
                    { "es-pe", "Spanish" },    // Spanish (Peru)
                    { "es-pr", "Spanish" },    // Spanish (Puerto Rico)
                    { "es", "Spanish" },       // Spanish (Spain)
                    { "es-uy", "Spanish" },    // Spanish (Uruguay)
                    { "es-ve", "Spanish" },    // Spanish (Venezuela)
                    { "sv", "Swedish" },       // Swedish
                    { "sv-fi", "Swedish" },    // Swedish (Finland)
                    { "th", "Thai" },          // Thai
                    { "ts", "Tsonga" },        // Tsonga
                    { "tn", "Tswana" },        // Tswana
                    { "tr", "Turkish" },       // Turkish (Turkey)
                    { "uk", "Ukrainian" },     // Ukrainian (Ukraine)
                    { "ur", "Urdu" },          // Urdu
                    { "ve", "Venda" },         // Venda
                    { "vi", "Vietnamese" },    // Vietnamese
                    { "cy", "Welsh" },         // Welsh (Wales)
                    { "xh", "Xhosa" },         // Xhosa
                    { "ji", "Yiddish" },       // Yiddish
                    { "zu", "Zulu" }           // Zulu
                };

                CurrentLanguage = "English";
                // This built-in text answers lookups before any pack is active. It also becomes
                // the lookup table of the English startup pack below.
                StartUpDefaults = new Dictionary<string, string>();

                #region Quick Strings

                StartUpDefaults.Add("_Project Zeus", "Project Zeus");

                //
                // - 1 Splash
                //

                StartUpDefaults.Add("Splash_Done", "Done.");
                StartUpDefaults.Add("Splash_Loading", "Loading...");
                StartUpDefaults.Add("Splash_WaitingNetwork", "Checking Network...");
                StartUpDefaults.Add("Splash_LoadingLanguages", "Loading Languages...");
                StartUpDefaults.Add("Splash_LoadingPlugins", "Loading Plugins...");
                StartUpDefaults.Add("Splash_LoadingPrefs", "Loading Preferences...");
                StartUpDefaults.Add("Splash_UserLogin", "User Processing...");

                //
                // - 2 Main UI
                //

                StartUpDefaults.Add("Notifications_Hub", "Notification Hub");

                //
                // 3 Main Menu
                //
                StartUpDefaults.Add("IDEMenu_File", "File");
                StartUpDefaults.Add("IDEMenu_Edit", "Edit");
                StartUpDefaults.Add("IDEMenu_Build", "Build");
                // Chosen once, at initialisation, from the running platform.
                StartUpDefaults.Add("IDEMenu_Views", Platform.OSType == Platform.macOS ? "Window" : "Windows");
                StartUpDefaults.Add("IDEMenu_Tools", "Tools");
                StartUpDefaults.Add("IDEMenu_Layouts", "Layout");
                StartUpDefaults.Add("IDEMenu_Marketplace", "Marketplace");
                StartUpDefaults.Add("IDEMenu_Help", "Help");

                //
                // - 4 IDE Tooltips
                //
                StartUpDefaults.Add("IDETooltip_LaptopMode_On", "On");
                StartUpDefaults.Add("IDETooltip_LaptopMode_Off", "Off");
                StartUpDefaults.Add("IDETooltip_LaptopMode_Description", "In Laptop Mode you can pan, scroll and zoom by moving the mouse over an area\nwhile holding Left Control to zoom and Left Alt to pan and scroll.\nUse Right Control and Right Alt for non-mouse interactions while Laptop Mode is enabled.");
                StartUpDefaults.Add("IDETooltip_LaptopMode_Title", "Laptop Mode");

                //
                // 7 Start Page
                //
                StartUpDefaults.Add("StartPage_Title", "Start Page");

                //
                // 99 Misc
                //
                StartUpDefaults.Add("IDE_FatalError", "Fatal Error");
                StartUpDefaults.Add("IDE_Warning", "Warning");
                // Text fetched through GetString(_ID, args) must keep the {0} placeholder in
                // translations. If the placeholder is there but no argument is supplied,
                // string.Format throws.
                StartUpDefaults.Add("IDE_FolderPermsFatal", "GameMaker is unable to access vital system folders and must shut down.\nPlease check your folder permissions or contact your system administrator.\n\n{0}");
                StartUpDefaults.Add("IDE_FolderPermsWarning", "GameMaker is unable to access vital system folders.\nPlease check your folder permissions or contact your system administrator.\n\n{0}");

                StartUpDefaults.Add("Button_OK", "OK");
                StartUpDefaults.Add("Dialog_CopyToClipboard", "Copy to clipboard");
                // Present but empty, so HasString is true for these keys before packs load.
                StartUpDefaults.Add("IDE_VersionInfo", "");
                StartUpDefaults.Add("IDE_SteamVersionInfo", "");

                #endregion

                var engDefaultLanguagePack = new LanguagePack("English", "English", "en", StartUpDefaults);
                // RebuildLanguageStack pushes packs in ascending Priority, so -1 goes in first.
                // When both are loaded, it sits beneath the Priority 0 packs from
                // DiscoverLanguages and answers only what they lack.
                engDefaultLanguagePack.Priority = -1; // Only True Default

                AddLanguagePack(engDefaultLanguagePack);
            }
        }

        /// <summary>
        /// Redefining an existing macro replaces its value. Listeners receive only the macro name,
        /// not the new value.
        /// </summary>
        public static void SetMacro(string _macro, string _value)
        {
            // $(nickName)
            if (Macros.isdefined(_macro))
            {
                // Removed first so add always registers the new value.
                Macros.remove(_macro);
            }

            Macros.add(_macro, _value);

            if (OnMacroChanged.HasListeners)
            {
                OnMacroChanged.Throw(_macro);
            }
        }

        /// <summary>
        /// Strips one surrounding pair of quotes, and only when the text is longer than 3
        /// characters. A quoted ab (4 chars) gives ab, but a quoted single letter (3 chars) keeps
        /// its quotes.
        /// </summary>
        static string UnQuote(StringBuilder _t)
        {
            if (_t.Length == 0)
            { return ""; }

            if (_t.Length > 3 && _t[0] == '\"' && _t[_t.Length - 1] == '\"')
            { return _t.ToString(1, _t.Length - 2); }
            else
            { return _t.ToString(); }
        }

        /// <summary>
        /// Splits one CSV line into fields. A comma ends a field only when an even number of quotes
        /// has been seen in it, so commas inside a quoted field stay. Example: a,"b,c",d gives a |
        /// b,c | d. _t is the caller's scratch buffer; it is cleared here, so it can be reused
        /// across lines.
        /// </summary>
        public static List<string> Separate(string _csv, StringBuilder _t)
        {
            List<string> list = new List<string>(4);
            int i = 0;
            int count = 0;

            _t.Clear();
            while (i < _csv.Length)
            {
                char c = _csv[i++];
                if (c == '\"')
                {
                    // Every quote counts toward the parity test. The quote itself stays in the
                    // field for UnQuote to strip later.
                    ++count;
                    if (i < _csv.Length)
                    {
                        // A doubled quote adds 2 to the count, which keeps the inside/outside
                        // state, and appends a single quote. For example, "say ""hi""" gives say
                        // "hi".
                        if (_csv[i++] == '\"')
                        {
                            ++count;
                            _t.Append("\"");
                        }
                        else
                        {
                            _t.Append(c);
                            // Step back so the character after a lone quote is read normally.
                            --i;
                        }
                    }
                    else
                    {
                        _t.Append(c);
                    }
                }
                else if (c == ',')
                {
                    if ((count & 1) == 0)
                    {
                        // The count restarts for each field, so parity never carries into the next
                        // one.
                        list.Add(UnQuote(_t));
                        count = 0;
                        _t.Clear();
                    }
                    else
                    {
                        _t.Append(c);
                    }
                }
                else if (c == '\\')
                {
                    // Only \n and \t are escapes. Any other backslash is kept, and the character
                    // after it is read again as ordinary input.
                    if (i < _csv.Length)
                    {
                        char d = _csv[i++];
                        if (d == 'n')
                        {
                            _t.Append('\n');
                        }
                        else if (d == 't')
                        {
                            _t.Append('\t');
                        }
                        else
                        {
                            _t.Append(c);
                            --i;
                        }
                    }
                    else
                    {
                        // A trailing backslash is kept as is.
                        _t.Append(c);
                    }
                }
                else
                {
                    _t.Append(c);
                }
            }

            // The last field is always added. An empty line therefore returns one empty string,
            // and the result is never null.
            list.Add(UnQuote(_t));
            return list;
        }

        /// <summary>
        /// Registers the pack without loading it. Adding the same pack again gives a second entry.
        /// </summary>
        public static void AddLanguagePack(LanguagePack pack)
        {
            if (pack == null)
                throw new ArgumentNullException("pack");

            AvailablePacks.Add(pack);
        }

        public static void RemoveLanguagePack(LanguagePack pack)
        {
            if (pack == null)
                throw new ArgumentNullException("pack");

            if (AvailablePacks.Contains(pack))
                AvailablePacks.Remove(pack);

            // Unloading rebuilds the stack if the pack was active, so removal takes effect on the
            // next lookup.
            if (pack.IsLoaded)
                UnloadLanguagePack(pack);
        }

        public static bool LoadLanguagePack(LanguagePack pack)
        {
            return LoadLanguagePack(pack, false);
        }

        /// <summary>
        /// Returns true if the pack was already loaded or loads now. Returns false for a file with
        /// no usable rows or any error while reading. A missing file throws before the try, so that
        /// case reaches the caller. suppressLanguageStackRebuild lets Select load several packs and
        /// rebuild only once.
        /// </summary>
        private static bool LoadLanguagePack(LanguagePack pack, bool suppressLanguageStackRebuild = false)
        {
            if (pack == null)
                throw new ArgumentNullException("pack");

            if (pack.IsLoaded)
                return true;

            string csvFile = pack.File;
            if (!File.Exists(csvFile))
                throw new ArgumentException("File does not exist.");

            // The new language database for this language...
            Dictionary<string, string> lookups = new Dictionary<string, string>();
            Dictionary<string, Dictionary<string, string>> platforms = new Dictionary<string, Dictionary<string, string>>();

            // A prefix is picked in ReplacePlatformMacros as "$" + Platform.OSTypeName + "_". A
            // platform name outside these three gets no replacements.
            platforms.Add("$win_",   new Dictionary<string, string>());
            platforms.Add("$mac_",   new Dictionary<string, string>());
            platforms.Add("$linux_", new Dictionary<string, string>());

            // Read one line at a time, so we don't end up loading an entire monster into memory.
            string last = null;
            // Shared with Separate so each line does not allocate its own buffer.
            StringBuilder cacheSB = new StringBuilder();
            try
            {
                foreach (string line in File.ReadLines(csvFile))
                {
                    List<string> strings = Separate(line, cacheSB);
                    if (strings == null)
                        break;

                    // Need to find if any of our special platform keys are part of this line
                    if (strings.Count == 5)
                    {
                        // Only rows with exactly 5 fields are read: field 0 is the key and field 2
                        // the text. Blank lines (one field) and rows with other counts are
                        // skipped. The key is kept for the error log in case a later row fails.
                        last = strings[0];

                        bool platformFound = false;
                        if (strings[0].StartsWith("$"))
                        {
                            foreach (KeyValuePair<string, Dictionary<string, string>> platform in platforms)
                            {
                                if (strings[0].StartsWith(platform.Key))
                                {
                                    // ex: $win_Action_Align_Right_DropList, Action_Align_Right_DropList
                                    string effectiveKey = strings[0].Remove(0, platform.Key.Length);

                                    // Add it as its own thing, to store until all lines are read
                                    // because it'll be needed after all other lines are loaded.
                                    platform.Value.Add(effectiveKey, strings[2]);

                                    // Got it, stop looking
                                    platformFound = true;
                                    break;
                                }
                            }
                        }

                        // Safe to add to lookups, as the key is not a platform-specific one
                        if (!platformFound)
                        {
                            // Example: a","b becomes a,b.
                            strings[2] = UnescapeComma(strings[2]);
                            // A repeated key, here or in a platform table, makes Add throw. The
                            // catch below logs it, and the pack stays unloaded.
                            lookups.Add(strings[0], strings[2]);
                        }
                    }
                }

                // There's data under this default language codes
                if (lookups.Count > 0)
                {
                    // Need to find out what language this is
                    string language_name;
                    // All three tags are required. A missing one throws LanguageException, which
                    // the catch below turns into a logged false.
                    if (!lookups.TryGetValue("_Language", out language_name))
                        throw new LanguageException("required _Language : tag not found in " + csvFile);

                    // Need to find native language name
                    string language_native_name;
                    if (!lookups.TryGetValue("_LanguageNative", out language_native_name))
                        throw new LanguageException("required _LanguageNative : tag not found in " + csvFile);

                    // Need to find out code for this language
                    string code;
                    if (!lookups.TryGetValue("_LanguageCode", out code))
                        throw new LanguageException("required _LanguageCode : tag not found in " + csvFile);

                    // Put the platform-specific Message keys, into their parent Message.
                    // Formatting stuff will have to be done by other actions, as $win_ stuff
                    // needs to be replaced in it's own way.
                    ReplacePlatformMacros(lookups, platforms);

                    // Set only after every check has passed, so a failed load never assigns
                    // Lookups.
                    pack.Lookups = lookups;

                    if (!suppressLanguageStackRebuild)
                    {
                        // Only packs that RebuildLanguageStack would stack, English or the current
                        // language, trigger a rebuild.
                        if (language_name == "English" || language_name == CurrentLanguage)
                        {
                            RebuildLanguageStack();
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // {1} is the last key read and {0} the file. "NULL" means no 5-field row was
                // reached.
                YYDebug.PrintException(string.Format("Error loading language (last entry was {1}) - {0}: ", pack.File, last ?? "NULL"), e);
            }
            return false;
        }

        /// <summary>
        /// Clears the dictionary in place, so anything holding the same Lookups instance sees it
        /// empty too.
        /// </summary>
        public static void UnloadLanguagePack(LanguagePack pack)
        {
            if (pack == null)
                throw new ArgumentNullException("pack");

            pack.Lookups.Clear();

            // Rebuilt only when the pack was stacked, to drop it from lookups.
            if (ActivePacks.Contains(pack))
                RebuildLanguageStack();
        }

        /// <summary>
        /// Never overwrites an existing file. If "fr.csv" exists it tries "fr(1).csv", then
        /// "fr(2).csv", and so on. Each row is written as key,value with no quoting.
        /// </summary>
        private static void WriteLanguagePackContentsToFile(LanguagePack pack, string file)
        {
            if (pack == null)
            {
                throw new ArgumentNullException("pack");
            }


            int duplicateFileNameNumber = 1;
            string fileNameWithCount = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            string correctedFilePath = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file));
            while (File.Exists(correctedFilePath + Path.GetExtension(file)))
            {
                correctedFilePath = $"{fileNameWithCount}({duplicateFileNameNumber})";
                duplicateFileNameNumber++;
            }
            correctedFilePath += Path.GetExtension(file);
            
            if (!Directory.Exists(Path.GetDirectoryName(correctedFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(correctedFilePath));
            }


            using (StreamWriter streamWriter = new StreamWriter(correctedFilePath))
            {


                var cacheSB = new StringBuilder();
                foreach (var lookup in pack.Lookups)
                {
                    cacheSB.Append($"{lookup.Key},{lookup.Value}\n");
                }
                streamWriter.Write(cacheSB.ToString());
            }
        }

        private static void WriteNotFoundStringToFile(string notFoundString, string file = "")
        {
            // The first call of a run deletes any existing log at the path, so the file lists only
            // this run's misses. The flag is cleared even when no path is given.
            if (newNotFoundStringFile)
            {
                newNotFoundStringFile = false;
                if (!string.IsNullOrEmpty(file) &&
                    Directory.Exists(Path.GetDirectoryName(file)) &&
                    File.Exists(file))
                {
                    File.Delete(file);
                }
            }


            // With no path, misses go to the general log.
            if(string.IsNullOrEmpty(file))
            {
                Log.WriteLine(eLog.Default, "String not found: " + notFoundString);
                return;
            }

            if (!Directory.Exists(Path.GetDirectoryName(file)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
            }

            if (!File.Exists(file))
            {
                File.Create(file).Dispose();
            }

            // Appends one ID per line, and the same ID is written again on every miss.
            using (StreamWriter streamWriter = new StreamWriter(file, true))
            {
                streamWriter.WriteLine(notFoundString);
            }
        }

        private static string UnescapeComma(string text)
        {
            return text.Replace("\",\"", ",");
        }

        /// <summary>
        /// Registers every top-level *.csv in the directory as a pack without loading it. An empty
        /// name throws just like null, while a missing directory is silently ignored.
        /// </summary>
        public static void DiscoverLanguages(string directory)
        {
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentNullException("directory");

            if (!Directory.Exists(directory))
                return;

            // Get all CSV files in given directory
            foreach (string csvFile in Directory.GetFiles(directory, "*.csv"))
            {
                // And make each found CSV as a language pack
                LanguagePack lp = null;
                try
                {
                    // A file the constructor rejects is logged and skipped, so one bad file does
                    // not stop discovery.
                    lp = new LanguagePack(csvFile);
                }
                catch (Exception x)
                {
                    Log.WriteLine(eLog.Default, x.Message);
                    continue;
                }

                // Priority 0 places discovered packs above the -1 startup pack.
                lp.Priority = 0;

                AddLanguagePack(lp);
            }
        }

        // Look for replacement macros bearing the appropriate prefix, and replace them
        // with the current platform's replacement.
        private static void ReplacePlatformMacros(Dictionary<string, string> _lookups, Dictionary<string, Dictionary<string, string>> _platformReplacements)
        {
            try
            {
                // Only the current platform's table is applied; other platforms' rows go unused.
                // An unknown platform name throws KeyNotFoundException here, which is logged
                // below, and the text stays unchanged.
                foreach (var replacement in _platformReplacements[$"${Platform.OSTypeName}_"])
                {
                    // Builds "${Key}". For example, a row "$win_Ctrl" replaces every "${Ctrl}" in
                    // the loaded text.
                    var macro = $"${{{replacement.Key}}}";

                    // invert index -> replace search string -> don't alter values around the search area
                    var matches = _lookups.Where(l => l.Value.Contains(macro)).Select(l => new KeyValuePair<string, string>(l.Key, l.Value.Replace(macro, replacement.Value))).ToList();

                    // Matches are copied with ToList first, because writing to the dictionary
                    // while enumerating it throws InvalidOperationException.
                    foreach (var match in matches)
                    {
                        _lookups[match.Key] = match.Value;
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                Log.WriteLine(eLog.Developer, $"Platform '{Platform.OSTypeName}' not found for Language replacement macros");
            }
            catch (Exception ex)
            {
                Log.WriteLine(eLog.Developer, ex.ToString());
            }
        }

        /// <summary>
        /// Matches on language name or code, ignoring case, and _language must not be null. When no
        /// pack matches, it returns false and changes nothing.
        /// </summary>
        public static bool Select(string _language)
        {
            IEnumerable<LanguagePack> foundPack = AvailablePacks.Where(p => p.LanguageName.ToLowerInvariant() == _language.ToLowerInvariant() || p.LanguageCode.ToLowerInvariant() == _language.ToLowerInvariant());
            if (!foundPack.Any())
                return false;

            // Remove the current Language pack, except the English one - it'll likely always be needed as a fall back
            if (CurrentLanguage != "English")
                ActivePacks.Where(p => p.LanguageName == CurrentLanguage).Where(p => p.IsLoaded).ToList().ForEach(p => UnloadLanguagePack(p));

            // And load the new one
            CurrentLanguage = foundPack.First().LanguageName;
            // Loads with rebuild suppressed, so the stack is rebuilt once below after every
            // matching pack is in.
            foreach (LanguagePack pack in foundPack)
            {
                if (!pack.IsLoaded)
                    LoadLanguagePack(pack, true);
            }

            // .. and rebuild the chain/precedence
            RebuildLanguageStack();

            // .. and notify listeners
            OnLanguageChanged.Throw(_language);

            return true;
        }

        /// <summary>
        /// Order matters here. English packs go in first so they sit beneath and only answer what
        /// the current language lacks. Within each group, ascending Priority means the highest
        /// Priority is pushed last and searched first. Example with English at -1 and 0 and French
        /// at 0: pushed in the order -1 English, 0 English, French; searched in the order French, 0
        /// English, -1 English.
        /// </summary>
        static void RebuildLanguageStack()
        {
            ActivePacks.Clear();

            // Packs of the current language
            IOrderedEnumerable<LanguagePack> packs_Current = AvailablePacks.Where(p => p.LanguageName == CurrentLanguage).Where(p => p.IsLoaded).OrderBy(p => p.Priority);
            IOrderedEnumerable<LanguagePack> packs_English = null;

            // English fall back for when the current Language is not English.
            if (CurrentLanguage != "English")
                packs_English = AvailablePacks.Where(p => p.LanguageName == "English").Where(p => p.IsLoaded).OrderBy(p => p.Priority);

            // Merge all the remaining stuff, loaded, in priority order, higher Priority Languages up top.
            // A Stack is LIFO, so we want to push in reverse order.
            if (packs_English != null)
            {
                foreach (LanguagePack pack in packs_English)
                {
                    if (!pack.IsLoaded) throw new Exception($"{pack} is not loaded");

                    ActivePacks.Push(pack);
                }
            }

            foreach (LanguagePack pack in packs_Current)
            {
                if (!pack.IsLoaded) throw new Exception($"{pack} is not loaded");

                ActivePacks.Push(pack);
            }

            // Raised on every rebuild, even when the stack ends up empty.
            OnLanguageUpdated.Throw();
        }

        /// <summary>
        /// Looks up a string without expanding its macros.
        /// </summary>
        /// <param name="_ID"></param>
        /// <returns></returns>
        public static string GetString_Unexpanded(string _ID)
        {
            // Sometimes the active packs is null and should be loading?
            if (ActivePacks == null || ActivePacks.Count == 0)
            {
                // Before any pack is active, only the built-in startup text is available.
                if (StartUpDefaults.TryGetValue(_ID, out string value))
                {
                    return value;
                }
                
                // This text lacks the "String not found:" prefix, so GetLocalisedFormat returns it
                // unchanged.
                return "Language packs not loaded";
            }


            // Stack enumeration runs top-down, so the first pack holding the ID wins.
            foreach (LanguagePack pack in ActivePacks)
            {
                if (pack.Lookups.TryGetValue(_ID, out string localisedString))
                    return localisedString;
            }

            if(LogNotFoundStrings)
            {
                WriteNotFoundStringToFile(_ID, notFoundStringsLogPath);
            }

            // Never null. GetLocalisedFormat depends on this exact prefix to detect a miss.
            return "String not found: " + _ID;
        }

        /// <summary>
        /// Same lookup as GetString_Unexpanded, except that the text found is macro-expanded.
        /// </summary>
        public static string GetString(string _ID)
        {
            // Sometimes the active packs is null and should be loading?

            if (ActivePacks == null || ActivePacks.Count == 0)
            {
                if (StartUpDefaults.TryGetValue(_ID, out string value))
                {
                    return Macros.expand(value);
                }

                return "Language packs not loaded";
            }


            foreach (LanguagePack pack in ActivePacks)
            {
                if (pack.Lookups.TryGetValue(_ID, out string localisedString))
                    return Macros.expand(localisedString);
            }


            if (LogNotFoundStrings)
            {
                WriteNotFoundStringToFile(_ID, notFoundStringsLogPath);
            }

            // Same prefix as GetString_Unexpanded, for the same reason.
            return "String not found: " + _ID;
        }

        /// <summary>
        /// Falls back to the input itself when it is not a known ID, so plain text passes through
        /// unchanged.
        /// </summary>
        public static string GetLocalisedFormat(string _format)
        {
            string localizedMessage = GetString(_format);
            if (localizedMessage.StartsWith("String not found:"))
                localizedMessage = _format;
            
            return localizedMessage;
        }

        public static object[] GetLocalisedParameters(object[] _parameters)
        {
            // Only string entries are looked up. Other values, nulls included, pass through in
            // place.
            return _parameters.Select(x => { return (x is string) ? GetLocalisedFormat(x as string) : x; }).ToArray();
        }

        public static string MacroExpand(string _str)
        {
            return Macros.expand(_str);
        }

        /// <summary>
        /// Reads one language without changing the current one. Packs are tried in ascending
        /// Priority, the reverse of the active stack, so the lowest Priority pack answers first.
        /// Packs loaded here are unloaded again before returning. Returns null on a miss, unlike
        /// GetString.
        /// </summary>
        public static string GetExactString(string _language, string _ID)
        {
            // Are we asking for a language that already exists?
            List<LanguagePack> packs = AvailablePacks.Where(p => p.LanguageName == _language).OrderBy(p => p.Priority).ToList();

            // This is only to release unloaded packs
            List<LanguagePack> unloadedPacks = packs.Where(pack => !pack.IsLoaded).ToList();


            foreach (LanguagePack pack in packs)
            {
                // A missing file still throws from LoadLanguagePack; only a false result is
                // skipped.
                if (!pack.IsLoaded && !LoadLanguagePack(pack))
                {
                    Log.WriteLine(eLog.Default, $"Error loading language pack {pack.File}");
                    continue;
                }

                if (pack.Lookups.TryGetValue(_ID, out var message))
                {
                    // Free up unloaded Language packs, so we don't have (EG) 37 copies of French lying around
                    unloadedPacks.Where(pack => pack.IsLoaded).ForEach(Language.UnloadLanguagePack);

                    return Macros.expand(message);
                }
            }

            if (LogNotFoundStrings)
            {
                WriteNotFoundStringToFile(_ID, notFoundStringsLogPath);
            }


            // Free up unloaded Language packs, so we don't have (EG) 37 copies of French lying around
            unloadedPacks.Where(pack => pack.IsLoaded).ForEach(Language.UnloadLanguagePack);

            return null;
        }

        public static string GetString(string _ID, params object[] _objs)
        {
            // A missing ID yields text without placeholders, so the arguments are ignored. A
            // translation with more placeholders than arguments throws FormatException.
            return string.Format(GetString(_ID), _objs);
        }

        /// <summary>
        /// Answers from the startup text until a pack is active.
        /// </summary>
        public static bool HasString(string _ID)
        {
            if (string.IsNullOrEmpty(_ID))
                return false;

            if (ActivePacks == null || ActivePacks.Count == 0)
            {
                return StartUpDefaults.ContainsKey(_ID);
            }

            return ActivePacks.Select(p => p.Lookups).Where(l => l.ContainsKey(_ID)).Any();
        }

        /// <summary>
        /// Before any pack is active, the startup text has no _LanguageCode, so this returns "en".
        /// </summary>
        public static string GetLanguageCode()
        {
            string code = "en";
            const string codeVar = "_LanguageCode";
            if (HasString(codeVar))
                code = GetString(codeVar);
            return code;
        }

        public static string GetLanguageCode(string _language)
        {
            // A null from a miss, or an empty code, falls back to "en".
            string code = GetExactString(_language, "_LanguageCode");
            if (string.IsNullOrEmpty(code))
                code = "en";
            return code;
        }

        /// <summary>
        /// Tries the full code first, then only its first two letters when it is longer than two.
        /// For example, "fr-FR" is not listed but "fr" gives French. Case is ignored. Returns null
        /// when neither matches; "haw", for instance, checks "ha". Requires Initialise to have run.
        /// </summary>
        public static string GetLanguageNameFromIsoCode(string isoCode)
        {
            if (TryGetLanguageFromAllSymbols(isoCode, out string name))
            {
                return name;
            }

            // Language 2-letter ISO codes may look like "en-US", since we actually use "en-GB" and "en-US"
            // Since we always have the first 2 letters matching the ones in the list, we need to check those as well.
            if (isoCode.Length > 2 && TryGetLanguageFromFirstTwoSymbols(isoCode, out name))
            {
                return name;
            }

            return null;
        }

        public static CultureInfo GetLanguageCulture(bool _preferUS = false)
        {
            try
            {
                string cultureType = GetLanguageCode();
                // A bare "en" is widened to a regional culture: en-GB by default, en-US when
                // _preferUS is set.
                if (cultureType == "en")
                    cultureType = _preferUS ? "en-US" : "en-GB";
                return new CultureInfo(cultureType);
            }
            catch (Exception)
            {
                // Any code that CultureInfo rejects falls back to the thread's current culture.
                return CultureInfo.CurrentCulture;
            }
        }

        // Provides full string setup for given language.
        static bool TryGetLanguageFromAllSymbols(string isoCode, out string name)
        {
            // Exact match is established. (assuming we provide all required languages)
            return ms_languageCodes.TryGetValue(isoCode, out name);
        }

        // Provides partial (first 2 symbols) string setup for given language. (useful for iso2 codes like "en-US")
        static bool TryGetLanguageFromFirstTwoSymbols(string isoCode, out string name)
        {
            return TryGetLanguageFromSubstring(isoCode, 2, out name);
        }

        // Provides partial (first X symbols) string setup for given language. (useful for iso2 codes like "en-US")
        static bool TryGetLanguageFromSubstring(string isoCode, int symbolsCount, out string name)
        {
            // symbolsCount must not exceed isoCode.Length, or Substring throws.
            return TryGetLanguageFromAllSymbols(isoCode.Substring(0, symbolsCount), out name);
        }
    }
}
