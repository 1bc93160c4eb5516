/*
 * Imports one named configuration from an old-format project XML into the new per-platform option
 * models. ReadFromXml builds per-model rename tables and, unless the name is "default", pushes the
 * named config onto every options controller. ReadConfigOptions then walks each option element,
 * rewrites its name and value, and routes it through group, version, shared-name and platform
 * handlers before falling back to the main options model. Version parts are collected in
 * PlatformVersions and written afterwards by FixBuildVersions, texture group parents are linked
 * once all groups exist, and the platform asset folders are copied. The static dictionaries hold
 * state for one import and ReadFromXml empties them when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;


using SolbeTec.FileAPI;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;

using FileError = Core.CoreOS.FileAPI.FileError;


namespace SolbeTec.GMX
{
    /// <summary>
    /// A config resource read from its XML file. All import work starts in ReadFromXml; the static
    /// dictionaries declared below carry per-import state shared between the helper methods, and
    /// ReadFromXml empties them at its end.
    /// </summary>
    internal sealed class GMConfig : GMXResource
    {
        /// <summary>
        /// Returns the file suffix for this resource type, including the leading dot and both
        /// extension parts.
        /// </summary>
        internal override string GetResFileExt()
        {
            return ".config.gmx";
        }

        /// <summary>
        /// A dictionary of special GameMaker: Studio 1.x options that deal with entire
        /// Import Texture Groups.
        /// </summary>
        internal static IDictionary<Guid, string> TexGroupParentLookup = new Dictionary<Guid, string>();

        /// <summary>
        /// A dictionary of slightly more complex Platform versions, treated as a single "option" in
        /// GameMaker: Studio 1.x, but split into three or four seperate values in GameMaker: Studio 2.
        /// </summary>
        internal static IDictionary<string, BuildVersion> PlatformVersions = new Dictionary<string, BuildVersion>();

        /// <summary>
        /// A dictionary of complex options that require special processing when converting from the old
        /// (GameMaker: Studio 1.x) options to the new (GameMaker: Studio 2.0) options.
        /// </summary>
        internal static IDictionary<GMOptionsBase_Model, Dictionary<string, string>> RenamedPlatformOptions = null;

        /// <summary>
        /// Cache the platform options models so we don't have to retrieve them multiple times
        /// for the same platform. Many options per platform.
        /// </summary>
        internal static IDictionary<string, GMOptionsBase_Model> PlatformOptions = new Dictionary<string, GMOptionsBase_Model>();
        /// <summary>
        /// Set to true once CheckImages has queued the iOS icon warning, so the dialog is queued at
        /// most once. The cleanup in ReadFromXml does not reset it, so it keeps its value across
        /// later imports in the same process.
        /// </summary>
        private static bool sOldIconsForiOS = false;

        /// <summary>
        /// Entry point for one config. The order of steps matters: rename tables must exist before
        /// any option is read, version parts can only be written once every option has been seen,
        /// platform folders are copied while the named config is still pushed, and macros are read
        /// after the pop. All shared static tables are emptied at the end so the next config starts
        /// from nothing.
        /// </summary>
        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            // RenamedPlatformOptions doubles as a first-run flag. The cleanup at the end of this
            // method sets it back to null, so the rename tables are rebuilt for every config
            // against the models that exist at that moment.
            if (RenamedPlatformOptions == null)
            {
                SetRenamedPlatformOptions();
            }

            // Every options controller in the project; the same list is used for the push before
            // reading and the pop after copying, so both loops visit the same controllers.
            var configList = ResourceManager.RetrieveResourceListByType<GMOptionsBase_Controller>();
            // Both sides are lower-cased before comparing, so "Default", "DEFAULT" and "default"
            // all count as the default config.
            bool isImportingDefault = Name.ToLower().Equals("default".ToLower());
            // For a named config each controller receives PushConfig(Name) before any option is
            // written, so every write below happens while that config is pushed; the default
            // config is read with nothing pushed.
            if (!isImportingDefault)
            {
                // need to remove the outside settings
                foreach (GMOptionsBase_Controller config in configList)
                {
                    // One push per controller; the pop loop below calls PopConfig exactly once per
                    // controller to match.
                    config.PushConfig(Name);
                }
            }
            // Reads and routes every option; as side effects it fills PlatformVersions with
            // version parts and TexGroupParentLookup with parent names.
            ReadConfigOptions(_gmx.m_GMXPath, _doc);
            // Must come after ReadConfigOptions, because the major, minor, build and revision of
            // one platform arrive as separate options and only the completed BuildVersion per
            // platform is written.
            FixBuildVersions();
            // Copies each licensed platform's folder from Configs under the old project while the
            // named config is still pushed.
            CopyPlatformInfo(_gmx.m_GMXPath);
            // The same isImportingDefault test as the push, so the default config neither pushes
            // nor pops.
            if (!isImportingDefault)
            {
                foreach (GMOptionsBase_Controller config in configList)
                {
                    // Pops once per controller, matching the single PushConfig call made before
                    // reading.
                    config.PopConfig();
                }
            }
            
            // Config constants are read from Config/ConfigConstants/constants after the pop, with
            // this config's Name passed along; a document without that node passes null to
            // GMMacros.
            GMMacros.ReadFromXmlNode(_doc.SelectSingleNode("Config/ConfigConstants/constants"), Name, _gmx);

            // clean up
            RenamedPlatformOptions.Clear();
            // Emptying the caches stops models, version parts and parent names from one config
            // reaching the next config's import.
            PlatformOptions.Clear();
            PlatformVersions.Clear();
            TexGroupParentLookup.Clear();
            // Setting the field to null after clearing it is what makes the next call of
            // ReadFromXml rebuild the rename tables.
            RenamedPlatformOptions = null;
        }

        /// <summary>
        /// Reads the Options section of the config in GameMaker: Studio 1.4 project, and
        /// sets the properties of the correct option model in GameMaker: Studio 2.0 project.
        /// </summary>
        /// <param name="_gmxPath">The root directory of the GameMaker: Studio project.</param>
        /// <param name="_doc">The XmlDocument containing the config to be read.</param>
        private void ReadConfigOptions(string _gmxPath, XmlDocument _doc)
        {
            // Options are normally the children of Config/Options. If that query yields nothing,
            // the direct children of Config are used instead, so both layouts are read by the same
            // loop.
            var optionNodeList = _doc.SelectNodes("/Config/Options/*");
            // A null result and an empty node list are treated the same way and both trigger the
            // fallback query.
            if ((optionNodeList == null) || (optionNodeList.Count == 0))
            {
                optionNodeList = _doc.SelectNodes("/Config/*");
            }

            // The main options model of the first main-options controller; indexing [0] throws if
            // there is none. Texture and audio groups are written here, and any option that no
            // other route accepts is written here as the last resort.
            var mainOptionsModel = ResourceManager.RetrieveResource(ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>()[0].id) as GMMainOptions_Model;

            foreach (var node in optionNodeList)
            {
                // SelectNodes yields XmlNode items, so this cast does not fail for the node lists
                // used here.
                XmlNode cc = (XmlNode)node;

                // Names are lower-cased here, so every later comparison, rename-table key and
                // reflected property name has to be lower case to match.
                string optionName = cc.Name.ToLower();
                // InnerText keeps the element's full text, including any quotes and separators
                // that the xbone list handling below strips.
                string optionValue = cc.InnerText;

                // get rid of the android_fire references now
                if (optionName.Contains("_androidfire_"))
                {
                    // Rewritten before GetPlatformFromName runs, so such options are filed under
                    // the "amazonfire" platform and its model; for example
                    // "option_androidfire_icon_ldpi" becomes "option_amazonfire_icon_ldpi".
                    optionName = optionName.Replace("_androidfire_", "_amazonfire_");
                }

                if (optionName.Contains("_winuap_"))
                {
                    // The same rewrite for "_winuap_", so these options resolve to the
                    // "windowsuap" platform key and its rename table.
                    optionName = optionName.Replace("_winuap_", "_windowsuap_");
                }

                // assume that the option was handled unless this is false
                bool optionHandled = false;

                // there are a few options that need special inside/out knowledge and processing
                // do this first

                // backwards compatability almost always applies to HTML5 because that is where we keep everything
                // check if option_ecma is true, and turn on htmk5 backwards compatability

                if ("option_ecma" == optionName)
                {
                    // Only the exact string "true" enables it; "True", "1" or any other text
                    // leaves it false.
                    bool isEcma = false;
                    if (optionValue == "true")
                    {
                        isEcma = true;
                    }

                    // Stored on the project controller rather than on an options model.
                    ResourceManager.ProjectController.option_ecma = isEcma;

                    // Marked handled so the later routing never tries to write option_ecma to an
                    // options model.
                    optionHandled = true;
                }

                // we need to take the loadingbar index and replace it with the right extension name
                if ("option_html5_loadingbar" == optionName)
                {
                    // int.Parse throws on a non-numeric value, and nothing in this method catches
                    // it.
                    int loadingBarIndex = int.Parse(optionValue);

                    // Importing this requires cross object references (to extensions) so we will use programming
                    var extensionList = ResourceManager.RetrieveResourceListByType<GMExtension_Controller>();

                    // The index counts only extension functions with exactly six arguments,
                    // walking extensions, then files, then functions in list order. Example: if
                    // the six-argument functions in order are A, B and C and the index is 1, A
                    // moves the counter from 0 to 1 and B is chosen, so the value becomes "B".
                    int currentLoadNdx = 0;
                    // The value used when no six-argument function reaches the index.
                    // optionHandled is not set in this branch, so the rewritten value continues
                    // down the normal routing to a platform or main model property.
                    optionValue = "-1";
                    bool gotextname = false;
                    foreach (var extension in extensionList)
                    {
                        foreach (var file in extension.files)
                        {
                            foreach (var function in file.functions)
                            {
                                // Functions with any other argument count are skipped and do not
                                // advance the counter.
                                if (6 == function.argCount)
                                {
                                    // currentLoadNdx is increased only for six-argument functions
                                    // that did not match, so it always equals the number of such
                                    // functions passed so far.
                                    if (currentLoadNdx == loadingBarIndex)
                                    {
                                        optionValue = function.name;

                                        gotextname = true;
                                        break;
                                    }
                                    else
                                    {
                                        currentLoadNdx++;
                                    }
                                }
                            }

                            // The break inside the function loop only leaves that loop, so this
                            // check and the one below carry the match out of the file and
                            // extension loops.
                            if (gotextname)
                            {
                                break;
                            }
                        }

                        if (gotextname)
                        {
                            break;
                        }
                    }
                }

                // IndexOf(...) == 0 is a prefix test, so any name starting with
                // "option_texturegroup", including the "option_texturegroups" form, reaches
                // ReadTextureGroupOption.
                if (optionName.IndexOf("option_texturegroup") == 0)
                {
                    // |= keeps any earlier handled flag. Handling a group option does not end this
                    // iteration: the platform detection and value rewrites below still run, but
                    // the final routing is skipped because optionHandled short-circuits it.
                    optionHandled |= ReadTextureGroupOption(optionName, optionValue, mainOptionsModel.graphics_options);
                }
                // Same prefix test for audio groups; names starting with "option_audiogroups" also
                // match.
                if (optionName.IndexOf("option_audiogroup") == 0)
                {
                    // Audio group options are written to the main model's audio options and, like
                    // texture groups, end the routing once handled.
                    optionHandled |= ReadAudioGroupOption(optionName, optionValue, mainOptionsModel.audio_options);
                }

                // figure out what platform and if/install is the option
                var platform = GetPlatformFromName(optionName);

                // ignore Tizen
                // ignore Windows8
                if (platform == "tizen" || platform == "win8")
                {
                    // Options whose platform segment is "tizen" or "win8" are dropped entirely;
                    // nothing after this point sees them.
                    continue;
                }
                // We need to handle the platform Versions

                if (optionName.Contains("version"))
                {
                    // Any name containing "version" is offered here. ParseVersionNumber returns
                    // true only for a recognised version part, so names such as the android sdk
                    // version options return false and continue on to the rename tables.
                    optionHandled |= ParseVersionNumber(platform, optionName, optionValue);
                }

                // Some of the option names have changed, so we need to do special handling of those.
                // FIRST we deal with the Steam AppIDs and the UAP one.
                if (optionName.IndexOf("option_windows_steam_app_id") == 0)
                {
                    // An empty value or "0" means no ID, and such options keep their
                    // platform-specific name. A real ID is moved to the shared name
                    // "option_steam_app_id" and a localised log line records the source. The
                    // platform computed above is not recomputed, so routing still uses the
                    // original platform's model.
                    if (!string.IsNullOrEmpty(optionValue) && ("0" != optionValue))
                    {
                        optionName = "option_steam_app_id";
                        // The log receives the localised platform label as its single argument.
                        GMXFile.WriteLocalisedConversionLog("ConversionLog_SteamID", new string[] { Language.GetString("ConversionLog_Windows") });
                    }
                }
                else if (optionName.IndexOf("option_linux_steam_app_id") == 0)
                {
                    // Same handling for the linux ID; only the log argument differs.
                    if (!string.IsNullOrEmpty(optionValue) && ("0" != optionValue))
                    {
                        optionName = "option_steam_app_id";
                        GMXFile.WriteLocalisedConversionLog("ConversionLog_SteamID", new string[] { Language.GetString("ConversionLog_Linux") });
                    }
                }
                else if (optionName.IndexOf("option_mac_steam_app_id") == 0)
                {
                    // Same handling for the mac ID.
                    if (!string.IsNullOrEmpty(optionValue) && ("0" != optionValue))
                    {
                        optionName = "option_steam_app_id";
                        GMXFile.WriteLocalisedConversionLog("ConversionLog_SteamID", new string[] { Language.GetString("ConversionLog_Mac") });
                    }
                }

                // Prefix test, so any name beginning with the certificate location name is treated
                // here.
                if (optionName.IndexOf("option_windowsuap_certificate_location") == 0)
                {
                    // A value naming the default temporary key is dropped by marking it handled.
                    // Any other value is rebased under ${options_dir} and windowsuap through
                    // RalvoVel.Combine, with the old value as the tail.
                    if (optionValue.Contains("Runner_TemporaryKey.pfx"))
                    {
                        // in this case it is the default and we don't want to copy it in.
                        optionHandled = true;
                    }
                    else
                    {
                        // the rest need to fix up
                        optionValue = RalvoVel.Combine("${options_dir}", "windowsuap", optionValue);
                    }
                }

                // fix up XBox ones
                if (optionName.IndexOf("option_xbone_ratings") == 0 || optionName.IndexOf("option_xbone_languages") == 0)
                {
                    //1. replace any '","' and '",<' with newlines
                    //2. strip off the first and last chars '",' and '<'
                    //3. replace any '""' with '"'
                    optionValue = optionValue.Replace("\",\"", "\n");
                    // Worked example for languages: the raw value "en-US","fr-FR" (quotes
                    // included) becomes "en-US<newline>fr-FR" after the first replace, and the
                    // Substring below strips the first and last characters to give
                    // en-US<newline>fr-FR. The ",< form keeps the < and only puts a newline before
                    // it.
                    optionValue = optionValue.Replace("\",<", "\n<");

                    // Ratings drop only the first character while languages drop both the first
                    // and the last.
                    if (optionName.IndexOf("option_xbone_ratings") == 0)
                    {
                        // the last char will be '<'
                        optionValue = optionValue.Substring(1);
                    }
                    else
                    {
                        // Substring throws if the value is shorter than the two characters
                        // removed, for example an empty languages value.
                        optionValue = optionValue.Substring(1, optionValue.Length - 2);
                    }
                    // Runs after the separator replacements; each doubled quote pair left in the
                    // text becomes one quote character.
                    optionValue = optionValue.Replace("\"\"", "\"");
                }

                // Length 12 means the name is exactly "option_scale", the desktop option that the
                // windows rename table later turns into option_windows_scale. A longer name with
                // the same start is left alone here.
                if ((optionName.IndexOf("option_scale") == 0) && (optionName.Length == 12))
                {
                    // yes there will be more than one of these so take them all, but don't catch uap_scaling.
                    // (the desktops are shifted up by 1)
                    if (optionValue == "0")
                    {
                        // The value is inverted: "0" becomes "1", and every other value, for
                        // example "1" or "2", becomes "0".
                        optionValue = "1";
                    }
                    else
                    {
                        optionValue = "0";
                    }
                }

                // the remaining platforms are either not changed or shift down by one
                if (optionName.Equals("option_xbone_scale")
                    || optionName.Equals("option_android_scale")
                    || optionName.Equals("option_html5_scale")
                    || optionName.Equals("option_ios_scale")
                    || optionName.Equals("option_linux_scale")
                    || optionName.Equals("option_mac_scale")
                    || optionName.Equals("option_ps4_scale"))
                {
                    // The same inversion for the listed platform scale options; any platform scale
                    // name not listed keeps its value.
                    if (optionValue == "0")
                    {
                        optionValue = "1";
                    }
                    else
                    {
                        optionValue = "0";
                    }
                }

                if (optionName.Equals("option_ios_device_type"))
                {
                    // device types are different
                    var _map = new Dictionary<string, string>{
                        {"1", "0"}, // Universal
                        {"2", "1"}, // iPad
                        {"3", "2"}, // iPhone/iPod
                    };
                    // The map covers only "1", "2" and "3"; any other value throws
                    // KeyNotFoundException, which is not caught here. Example: "2" becomes "1".
                    // The name itself is later renamed to option_ios_devices by the ios rename
                    // table.
                    optionValue = _map[optionValue];
                }

                // both the splash screen and the background colour get a full FF alpha at the start
                if (optionName.IndexOf("option_xbone_splash_screen_colour") == 0
                    || optionName.IndexOf("option_xbone_background_colour") == 0)
                {
                    // Prefixes a full alpha byte by replacing the first character, so "#102030"
                    // becomes "#FF102030". An empty value makes Substring(1) throw. The background
                    // colour name is renamed to option_xbone_splash_screen_colour later in the
                    // routing.
                    optionValue = "#FF" + optionValue.Substring(1);
                }

                // Only a value that starts with the old default location is replaced; a custom
                // manifest path passes through unchanged and is later renamed to
                // option_xbone_network_config_manifest.
                if (optionName.IndexOf("option_xbone_network_manifest_file") == 0
                    && optionValue.IndexOf("Configs\\Default\\XboxOne") == 0)
                {
                    // The replacement points at the network_config.man file under ${options_dir}
                    // and xboxone.
                    optionValue = RalvoVel.Combine("${options_dir}", "xboxone", "network_config.man");
                }

                // if not handled, we need to check if the option goes to the platform agnostic options
                // or to a platform specific options.
                if (optionHandled || TryPlatformAgnosticOption(optionName, optionValue) || TrySettingPlatformOption(_gmxPath, optionName, optionValue, platform))
                {
                    // no other processing required
                }
                else
                {
                    // At this point all the options whould be known to the mainoptionModel but
                    // this may include ones that are part of other models, for usually things
                    // are like save data icons that compile out to separate files

                    SetOption(optionName, optionValue, mainOptionsModel);
                }
            }

            // Runs after the whole loop because a group may name a parent that appears later in
            // the file; by now every group index mentioned in the file has been created.
            PatchTextureGroupParents(mainOptionsModel.graphics_options);
        }
        /// <summary>
        /// Links each texture group to the parent group named in the imported config.
        /// </summary>
        /// <param name="_options"></param>
        private void PatchTextureGroupParents(GMGraphicsOptions_Model _options)
        {
            foreach (var texGroup in _options.textureGroups)
            {
                string parentName = null;
                // Null entries in the list are skipped both as children and as candidate parents.
                if (texGroup != null && TexGroupParentLookup.TryGetValue(texGroup.id, out parentName) && !string.IsNullOrEmpty(parentName) && "<none>" != parentName)
                {
                    // Attempt to locate the parent group.
                    var parentGroup = _options.textureGroups.FirstOrDefault(_tex => _tex != null && _tex.groupName == parentName);
                    // If several groups share the parent name, FirstOrDefault picks the earliest
                    // one in the list.
                    if (parentGroup != null)
                    {
                        texGroup.groupParent = parentGroup.id;
                    }
                }
            }
        }


        /// <summary>
        /// Looks up a public property whose name equals the option name exactly and
        /// case-sensitively, so option names double as property names on the model's runtime type.
        /// </summary>
        internal PropertyInfo GetPropertyInfo(string _optionName, GMOptionsBase_Model _options)
        {
            var optionProp = _options.GetType().GetProperty(_optionName);
            if (optionProp != null)
            {
                return optionProp;
            }

            // A miss is reported on the console and returns null, which SetProperty turns into a
            // false result.
            System.Console.WriteLine("WARNING: Failed to find Options property '" + _optionName + "'");
            return null;
        }

        /// <summary>
        /// Converts the old boolean encodings: "-1" and "1" are true, "0" is false, and anything
        /// else goes through bool.TryParse, so "True" or "false" in any letter case work while text
        /// such as "yes" or "2" yields false.
        /// </summary>
        private bool GMS1ToBool(string _optionValue)
        {
            if(_optionValue.Equals("-1"))
                return true;
            if (_optionValue.Equals("1"))
                return true;
            if (_optionValue.Equals("0"))
                return false;
            // TryParse leaves result false on failure, so the && keeps unparsable text from
            // counting as true.
            bool result;
            return bool.TryParse(_optionValue, out result) && result;
        }

        /// <summary>
        /// Central writer behind every SetOption call. Booleans are decoded first with GMS1ToBool,
        /// Colour properties are built from the string, enum properties accept a member name or a
        /// numeric string, and everything else goes through Convert.ChangeType. Returns true when
        /// conversion and write succeed, whether or not the value actually changed.
        /// </summary>
        private bool SetProperty(PropertyInfo _propInfo, object _targetModel, object _optionValue)
        {
            // A missing property, as reported by GetPropertyInfo, counts as a failed write so
            // callers can try another target.
            if (_propInfo == null)
            {
                return false;
            }

            // special handling for booleans, as GameMaker: Studio may store booleans
            // as integer values (0 or 1), whereas new YYP stores booleans as true/false.
            if(_propInfo.PropertyType == typeof(bool))
            {
                // The value is expected to be a string here; every SetOption caller in this class
                // passes one.
                string optionValue = _optionValue as string;
                // The string is replaced with a bool before conversion, so Convert.ChangeType
                // below receives a bool and does no parsing.
                _optionValue = GMS1ToBool(optionValue);
            }

            try
            {
                object newValue = null;
                if (_propInfo.PropertyType == typeof(Colour))
                {
                    // The Colour is built directly from the string, for example the "#FF..."
                    // values produced by the xbone colour rewrite.
                    newValue = new Colour(_optionValue as string);
                }
                else if (_propInfo.PropertyType.IsEnum && _optionValue.GetType() == typeof(string))
                {
                    // Enum.Parse also accepts a numeric string, so the "0" and "1" strings
                    // produced by TrySpecialSetting resolve to the enum member with that value
                    // when the property is an enum.
                    newValue = Enum.Parse(_propInfo.PropertyType, _optionValue as string);
                }
                else
                {
                    // Convert.ChangeType parses strings using the current culture; a value it
                    // cannot convert throws and ends in the catch below.
                    newValue = Convert.ChangeType(_optionValue, _propInfo.PropertyType);
                }
                object curValue = _propInfo.GetValue(_targetModel);
                // Writes only when the new value differs from the current one by Equals, so an
                // unchanged option leaves the setter uncalled.
                if ((curValue != null && !curValue.Equals(newValue)) || (curValue == null && newValue != null))
                {
                    _propInfo.SetValue(_targetModel, newValue);
                }

                // True even when no write happened because the value was already equal.
                return true;
            }
            catch (Exception)
            {
                // Any conversion or setter exception becomes a console warning and a false result;
                // callers treat false as not handled and may route the option elsewhere.
                System.Console.WriteLine("WARNING: Failed to set Options property '" + _propInfo.Name + "', value=" + _optionValue);
            }

            return false;
        }

        /// <summary>
        /// Takes the first run of digits in the name as the group index; a name without digits is
        /// not an audio group option and returns false. Example: with one existing group and index
        /// 2, groups named Default1 and Default2 are appended and group 2 is selected.
        /// </summary>
        private bool ReadAudioGroupOption(string _optionName, string _optionValue, GMAudioOptions_Model _optionsModel)
        {
            // Check for a pattern like "/option_(texture)group_(\d*)_(.*)/" - the \d will capture the index
            var re1 = new Regex("(\\d+)");
            // Regex.Match returns the leftmost digit run, so any later digits in the name are
            // ignored for the index.
            var match = re1.Match(_optionName);
            if (match.Success)
            {
                // int.Parse throws OverflowException for a digit run too large for an int.
                int index = int.Parse(match.Groups[0].Value);

                // if this index of audio group does not yet exist, create it
                bool needToAdd = false;
                // A copy of the list; it holds the same group objects, so changes to an existing
                // group reach the model even when the list is not assigned back.
                List<GMAudioGroup_Model> existingAudioGroups = new List<GMAudioGroup_Model>(_optionsModel.audioGroups);
                if (index >= existingAudioGroups.Count)
                {
                    // Pads from the current count up to and including the index, giving each new
                    // group the name "Default" plus its own position.
                    for (int i = existingAudioGroups.Count; i < index + 1; i++)
                    {
                        // create the object and set them all to "Default0, Default1, ..."
                        existingAudioGroups.Add(IDE.ModelManager.CreateObject<GMAudioGroup_Model>("GMAudioGroup"));
                        existingAudioGroups[existingAudioGroups.Count - 1].groupName = "Default" + i;
                        needToAdd = true;
                    }
                }

                // select the correct group
                var newAudioGroup = existingAudioGroups[index];

                if (needToAdd)
                {
                    // The padded list is assigned back only if it grew, so an existing list is
                    // never replaced needlessly.
                    _optionsModel.audioGroups = existingAudioGroups;
                }


                // set the appropriate property
                if (_optionName.IndexOf("option_audiogroups") == 0)
                {
                    // The "option_audiogroups" form sets the group name.
                    newAudioGroup.groupName = _optionValue;
                }
                else
                {
                    // Other audio group names are still reported as handled by the return below,
                    // and only the group padding above takes effect for them.
                    string indexAsString = index.ToString();
                    int nextCharIndex = _optionName.IndexOf(indexAsString) + indexAsString.Length + 1;
                    string remainderOfOptionName = _optionName.Substring(nextCharIndex, _optionName.Length - nextCharIndex);

                    // YYP no longer parses any of this data
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Same indexing and padding scheme as ReadAudioGroupOption, applied to textureGroups.
        /// Example: "option_texturegroup3_scaled" with two groups present appends Default2 and
        /// Default3, selects group 3 and tries to set its property named scaled.
        /// </summary>
        private bool ReadTextureGroupOption(string _optionName, string _optionValue, GMGraphicsOptions_Model _optionsModel)
        {
            // Check for a pattern like "/option_texturegroup_(\d*)_(.*)/" - the \d will capture the index
            var re1 = new Regex("(\\d+)");
            var match = re1.Match(_optionName);
            if (match.Success)
            {
                int index = int.Parse(match.Groups[0].Value);

                // if this index of texture group does not yet exist, create it
                bool needToAdd = false;
                // A copy holding the same group objects; it is assigned back only when groups were
                // added.
                List<GMTextureGroup_Model> existingTexGroups = new List<GMTextureGroup_Model>(_optionsModel.textureGroups);
                if (index >= existingTexGroups.Count)
                {
                    // Each new group gets "Default" plus its position, which
                    // PatchTextureGroupParents can later match by name.
                    for (int i = existingTexGroups.Count; i < index + 1; i++)
                    {
                        // create the object and set them all to "Default0, Default1, ..."
                        existingTexGroups.Add(IDE.ModelManager.CreateObject<GMTextureGroup_Model>("GMTextureGroup"));
                        existingTexGroups[existingTexGroups.Count - 1].groupName = "Default" + i;
                        needToAdd = true;
                    }
                }

                // select the correct group
                var newTexGroup = existingTexGroups[index];

                if (needToAdd)
                {
                    _optionsModel.textureGroups = existingTexGroups;
                }


                // set the appropriate property
                if (_optionName.IndexOf("option_texturegroups") == 0)
                {
                    // The "option_texturegroups" form sets the group name, which later parent
                    // lookups compare against.
                    newTexGroup.groupName = _optionValue;
                }
                else
                {

                    // Skips the digit text and one separator character after it. For
                    // "option_texturegroup3_scaled", IndexOf("3") is 19, so the remainder starts
                    // at 21 and is "scaled".
                    string indexAsString = index.ToString();
                    // IndexOf finds the first occurrence of the index text, which is where the
                    // regex found the digits as long as they have no leading zero.
                    int nextCharIndex = _optionName.IndexOf(indexAsString) + indexAsString.Length + 1;
                    string remainderOfOptionName = _optionName.Substring(nextCharIndex, _optionName.Length - nextCharIndex);

                    // now do something to this - look for "option_texturegroup_(\d*)_(.*)"
                    if (remainderOfOptionName.Equals("parent"))
                    {
                        // Only the parent name is recorded, keyed by the group's id; the link to a
                        // parent group id is made in PatchTextureGroupParents after all groups
                        // exist.
                        TexGroupParentLookup[newTexGroup.id] = _optionValue;
                    }
                    else if (remainderOfOptionName == "nocropping")
                    {
                        // now combining all the string searches into one long one, but messing about
                        // with _optionValue and remainderOfOptionName to use the "right" option name
                        // this is only used for this one value ("nocropping"), so it makes sense to do it here.
                        remainderOfOptionName = "autocrop";
                        // invert this value, and layer it on the the normal autocrop value
                        PropertyInfo propInfo = typeof(GMTextureGroup_Model).GetProperty(remainderOfOptionName);
                        // The old flag is the inverse of autocrop: a nocropping value of "1" or
                        // "true" becomes "False", which SetProperty's bool decoding turns into
                        // false.
                        _optionValue = (!GMS1ToBool(_optionValue)).ToString();
                        SetProperty(propInfo, newTexGroup, _optionValue);
                    }
                    else
                    {
                        // find the right property using attributes and propertyinfo
                        PropertyInfo propInfo = typeof(GMTextureGroup_Model).GetProperty(remainderOfOptionName);
                        // Remaining names must match a property of GMTextureGroup_Model exactly; a
                        // miss logs a warning but the option still counts as handled because the
                        // method returns true.
                        SetProperty(propInfo, newTexGroup, _optionValue);
                    }
                }

                // Any name with a digit run counts as a texture group option from here on,
                // whatever the remainder was.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Extracts the platform key from an option name by taking the text between the fixed
        /// "option_" prefix and the next underscore.
        /// </summary>
        private string GetPlatformFromName(string _name)
        {
            // Drops the 7 characters of "option_". A name shorter than 7 characters makes
            // Substring throw.
            var platformNameEtc = _name.Substring(7);
            var indexOfUnderscore = platformNameEtc.IndexOf('_');
            // Example: "option_fullscreen" leaves "fullscreen" with no underscore and yields
            // "windows", while "option_use_new_audio" yields "use", which GetPlatformOptionModel
            // maps to the windows model through its default case.
            if (-1 == indexOfUnderscore)
            {
                // assume the platform is windows because that is the only one with no underscore
                // AND the correct log verbage is in GMXFile.cs
                return "windows";
            }

            // Example: "option_android_icon_ldpi" leaves "android_icon_ldpi", cut at the first
            // underscore to "android".
            platformNameEtc = platformNameEtc.Substring(0, indexOfUnderscore);

            // lower-case and return
            platformNameEtc = platformNameEtc.ToLower();
            return platformNameEtc;
        }
        /// <summary>
        /// Collects one part of a platform's version into the BuildVersion kept in
        /// PlatformVersions, creating it on first use. Returns true when the name was recognised as
        /// a version part, even if the value failed to parse; the part then keeps its previous
        /// value.
        /// </summary>
        private bool ParseVersionNumber(string _platform, string _optionName, string _optionValue)
        {
            // A name such as "option_version_..." yields the platform "version"; it is refused so
            // it continues down the normal routes.
            if ("version" == _platform)
            {
                // this was handled at a higher level
                return false;
            }

            BuildVersion version = null;
            // A new BuildVersion is only stored at the end, once the name has been recognised, so
            // unrecognised names leave PlatformVersions untouched.
            if (!PlatformVersions.TryGetValue(_platform, out version))
            {
                // we need to make it and continue
                version = new BuildVersion();
            }

            // some options are odd so we need to handle those first
            int versionPart = 0;

            // these are specifically an _unneeded_ options in GameMaker: Studio 2 - ignore
            if (_optionName == "option_android_build_tools_version")
            {
                // ignore this one - we generate this info
                return false; ;
            }
            // some options for desktop have a little something extra for the major version
            if (_optionName == "option_windows_mainor_version")
            {
                // A value that is not an integer leaves minor unchanged; the same applies to each
                // branch below.
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.minor = versionPart;
                }
            }
            // build/release/revision are a bit odd, so remove all that
            else if (_optionName == "option_windows_build_version")
            {
                // For these windows names the old "build" value goes to revision and "release"
                // goes to build. Example: build 7 and release 3 give build 3 and revision 7.
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.revision = versionPart;
                }
            }
            else if (_optionName == "option_windows_release_version")
            {
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.build = versionPart;
                }
            }
            else if (_optionName.Contains("_major"))
            {
                // Suffix tests run after the exact names, in the order major, minor, build,
                // revision. "option_android_build_tools_version" is refused earlier because
                // "_build" would otherwise match it. A name containing "version" but none of these
                // suffixes returns false below.
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.major = versionPart;
                }
            }
            else if (_optionName.Contains("_minor"))
            {
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.minor = versionPart;
                }
            }
            else if (_optionName.Contains("_build"))
            {
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.build = versionPart;
                }
            }
            else if (_optionName.Contains("_revision"))
            {
                if (int.TryParse(_optionValue, out versionPart))
                {
                    version.revision = versionPart;
                }
            }
            else
            {
                return false;
            }

            // store up the modified version
            PlatformVersions[_platform] = version;

            // Only reached after one of the recognised branches, so true always comes with
            // PlatformVersions holding the platform's entry.
            return true;
        }

        /// <summary>
        /// Writes each collected BuildVersion to the property named
        /// "option_&lt;platform&gt;_version" on that platform's model; key "android" targets
        /// option_android_version. Platforms without a model are skipped.
        /// </summary>
        private void FixBuildVersions()
        {
            foreach (var platform in PlatformVersions.Keys)
            {
                GMOptionsBase_Model opt = GetPlatformOptionModel(platform);

                if (opt != null)
                {
                    // propInfo is used without a null check, so each recorded platform whose model
                    // exists needs a matching version property on that model.
                    PropertyInfo propInfo = GetPropertyInfo("option_" + platform + "_version", opt);
                    // The converted value is used only for the comparison; the BuildVersion object
                    // itself is what gets assigned.
                    object newValue = Convert.ChangeType(PlatformVersions[platform], propInfo.PropertyType);
                    object curValue = propInfo.GetValue(opt);
                    // Assigns only when the current value differs by Equals, mirroring
                    // SetProperty's rule.
                    if ((curValue != null && !curValue.Equals(newValue)) || (curValue == null && newValue != null))
                    {
                        propInfo.SetValue(opt, PlatformVersions[platform]);
                    }
                }
            }
        }
        /// <summary>
        /// Routes one option on its platform's model through, in order, special splitting or
        /// recoding, the rename table, image copying under the original name, installer extras, and
        /// finally a direct property write. The first step that succeeds ends the chain. Returns
        /// false when the platform has no model or every step declined, and the caller then writes
        /// the option to the main model.
        /// </summary>
        private bool TrySettingPlatformOption(string _gmxpath, string _optionName, string _optionValue, string _platform)
        {
            // first check to see if the platform is enabled
            GMOptionsBase_Model opt = GetPlatformOptionModel(_platform);
            // A null model covers a missing controller, more than one controller, and the
            // "androidtv" key.
            if (opt == null)
            {
                // module not enable or other reason
                return false;
            }

            // TrySpecialSetting returns true whenever it recognises the name, even if one of its
            // own writes failed.
            if (!TrySpecialSetting(_optionName, _optionValue, opt))
            {
                // The rename table runs before CheckImages so that old image names are turned into
                // the new names CheckImages knows.
                if (!TrySettingRenamedPlatformOption(_gmxpath, _optionName, _optionValue, opt, _platform))
                {
                    // also check the images, and other new, derived values
                    if (!CheckImages(_gmxpath, _optionName, _optionValue, _platform, opt))
                    {
                        // CheckExtras returns true only for the two windows installer names it
                        // consumes.
                        if (!CheckExtras(_gmxpath, _optionName, _optionValue, _platform, opt))
                        {
                            // now we need to find the option
                            if (!SetOption(_optionName, _optionValue, opt))
                            {
                                // Only reached when the property lookup or conversion failed on
                                // the platform model.
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves the property by exact name on the given model and writes through SetProperty;
        /// false if the property is missing or conversion fails.
        /// </summary>
        private bool SetOption(string _name, string _value, GMOptionsBase_Model _options)
        {
            PropertyInfo optionProp = GetPropertyInfo(_name, _options);
            return SetProperty(optionProp, _options, _value);
        }

        /// <summary>
        /// Maps a platform key to its options model and caches the result in PlatformOptions.
        /// </summary>
        private GMOptionsBase_Model GetPlatformOptionModel(string _platform)
        {
            GMOptionsBase_Model platformOpt = null;
            // Cache hits skip the controller lookup; a null result is not cached when no
            // controller is chosen, so that lookup repeats on each call.
            if (!PlatformOptions.TryGetValue(_platform, out platformOpt))
            {
                GMOptionsBase_Controller ctrl = null;
                switch (_platform)
                {
                    case "android":
                        var avc = ResourceManager.RetrieveResourceListByType<GMAndroidOptions_Controller>();
                        // A controller is used only when exactly one of its type exists; with none
                        // or several the result stays null.
                        if (1 == avc.Count)
                        {
                            ctrl = avc[0];
                        }
                        break;
                    case "tvos":
                        var tvoc = ResourceManager.RetrieveResourceListByType<GMtvOSOptions_Controller>();
                        if (1 == tvoc.Count)
                        {
                            ctrl = tvoc[0];
                        }
                        break;
                    // Always yields null, so options with the "androidtv" segment fall back to the
                    // main options model.
                    case "androidtv":
                        //  we ignore the _main controller values.
                        break;
                    case "amazonfire":
                        var afvc = ResourceManager.RetrieveResourceListByType<GMAmazonFireOptions_Controller>();
                        if (1 == afvc.Count)
                        {
                            ctrl = afvc[0];
                        }
                        break;
                    case "html5":
                        var h5vc = ResourceManager.RetrieveResourceListByType<GMHtml5Options_Controller>();
                        if (1 == h5vc.Count)
                        {
                            ctrl = h5vc[0];
                        }
                        break;
                    case "ios":
                        var iovc = ResourceManager.RetrieveResourceListByType<GMiOSOptions_Controller>();
                        if (1 == iovc.Count)
                        {
                            ctrl = iovc[0];
                        }
                        break;
                    case "main":
                        var mvc = ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>();
                        if (1 == mvc.Count)
                        {
                            ctrl = mvc[0];
                        }
                        break;
                    case "mac":
                        var mcvc = ResourceManager.RetrieveResourceListByType<GMMacOptions_Controller>();
                        if (1 == mcvc.Count)
                        {
                            ctrl = mcvc[0];
                        }
                        break;
                    case "ps4":
                        var ps4vc = ResourceManager.RetrieveResourceListByType<GMPS4Options_Controller>();
                        if (1 == ps4vc.Count)
                        {
                            ctrl = ps4vc[0];
                        }
                        break;
                    case "ps3":
                        var ps3vc = ResourceManager.RetrieveResourceListByType<GMPS3Options_Controller>();
                        if (1 == ps3vc.Count)
                        {
                            ctrl = ps3vc[0];
                        }
                        break;
                    case "psvita":
                        var pvvc = ResourceManager.RetrieveResourceListByType<GMPSVitaOptions_Controller>();
                        if (1 == pvvc.Count)
                        {
                            ctrl = pvvc[0];
                        }
                        break;
                    case "linux":
                        var lvvc = ResourceManager.RetrieveResourceListByType<GMLinuxOptions_Controller>();
                        if (1 == lvvc.Count)
                        {
                            ctrl = lvvc[0];
                        }
                        break;
                    case "windowsuap":
                        var wuapvc = ResourceManager.RetrieveResourceListByType<GMWindowsUAPOptions_Controller>();
                        if (1 == wuapvc.Count)
                        {
                            ctrl = wuapvc[0];
                        }
                        break;
                    case "winphone":
                        var wpvc = ResourceManager.RetrieveResourceListByType<GMWinPhoneOptions_Controller>();
                        if (1 == wpvc.Count)
                        {
                            ctrl = wpvc[0];
                        }
                        break;
                    case "xbone":
                        var xbovc = ResourceManager.RetrieveResourceListByType<GMXBoxOneOptions_Controller>();
                        if (1 == xbovc.Count)
                        {
                            ctrl = xbovc[0];
                        }
                        break;
                    // Any key not listed, including "windows" and stray segments like "use" or
                    // "sync", resolves to the windows controller; each such key gets its own cache
                    // entry pointing at the same model.
                    default:
                        var wvc = ResourceManager.RetrieveResourceListByType<GMWindowsOptions_Controller>();
                        if (1 == wvc.Count)
                        {
                            ctrl = wvc[0];
                        }
                        break;
                }

                // get the model and hand it back
                if (ctrl != null)
                {
                    // The model is fetched by the controller's id; the as cast yields null if the
                    // resource has another type.
                    platformOpt = ResourceManager.RetrieveResource(ctrl.id) as GMOptionsBase_Model;

                    // Cached under the key as given, so the same model may sit under several keys.
                    PlatformOptions[_platform] = platformOpt;
                }
            }
            return platformOpt;
        }


        /// <summary>
        /// Applies the per-model rename table to one option.
        /// </summary>
        private bool TrySettingRenamedPlatformOption(string _gmxpath, string _optionName, string _optionValue, GMOptionsBase_Model _options, string _platform)
        {
            Dictionary<string, string> platformDictionary = null;
            // A model with no table, because it was not available when the tables were built,
            // declines every option.
            if (!RenamedPlatformOptions.TryGetValue(_options, out platformDictionary))
            {
                return false;
            }

            string newOptionName = null;
            // An old name not in the table returns false, so the routing chain continues with the
            // original name.
            if (!platformDictionary.TryGetValue(_optionName, out newOptionName))
            {
                return false;
            }
            else
            {
                // A name mapped to "" returns true without any write, which is how the tables
                // discard options.
                if (!string.IsNullOrEmpty(newOptionName))
                {
                    // The new name is tried as an image option first. Example:
                    // "option_android_splash_png" becomes
                    // "option_android_splash_screens_landscape", which CheckImages recognises and
                    // copies.
                    if (CheckImages(_gmxpath, newOptionName, _optionValue, _platform, _options))
                    {
                        return true;
                    }

                    // Only a failed direct write returns false; the caller then moves on to
                    // CheckImages with the old name.
                    if (!SetOption(newOptionName, _optionValue, _options))
                    {
                        // fail if this didn't work
                        return false;
                    }

                }
            }

            return true;
        }

        /// <summary>
        /// Builds, for each platform model that exists, a table from old option name to new name,
        /// keyed by model instance.
        /// </summary>
        private void SetRenamedPlatformOptions()
        {
            // A fresh outer dictionary on every import, so tables never outlive the models they
            // were built for.
            RenamedPlatformOptions = new Dictionary<GMOptionsBase_Model, Dictionary<string, string>>();

            // Calling GetPlatformOptionModel here also fills the PlatformOptions cache that the
            // reader uses later.
            GMOptionsBase_Model optionsModel = GetPlatformOptionModel("android");

                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    // Keys are lower case to match the names lower-cased by the reader.
                    // Dictionary.Add throws on a repeated key, so adding an entry that already
                    // exists fails the first import.
                    platformDictionary.Add("option_android_gpu_device", "option_android_device_support");
                    platformDictionary.Add("option_android_amazon_game_circle", "option_android_enable_amazon_apis");
                    platformDictionary.Add("option_android_apk_expansion", "option_android_google_apk_expansion");
                    platformDictionary.Add("option_android_color_depth", "option_android_screen_depth");
                    platformDictionary.Add("option_android_facebook_appid", "option_android_facebook_id");
                    platformDictionary.Add("option_android_facebook_enable", "option_android_use_facebook");
                    platformDictionary.Add("option_android_google_play", "option_android_google_services");
                    platformDictionary.Add("option_android_google_play_cloud_save_enable", "option_android_google_cloud_saving");
                    platformDictionary.Add("option_android_google_play_id", "option_android_google_services_app_id");
                    platformDictionary.Add("option_android_icade_support", "option_android_gamepad_support");
                    platformDictionary.Add("option_android_interpolate", "option_android_interpolate_pixels");
                    platformDictionary.Add("option_android_licensing_enable", "option_android_google_enable_licensing");
                    platformDictionary.Add("option_android_licensing_key", "option_android_google_licensing_public_key");
                    platformDictionary.Add("option_android_moga", "option_android_moga_support");
                    platformDictionary.Add("option_android_portrait_splash_png", "option_android_splash_screens_portrait");
                    platformDictionary.Add("option_android_push_enable", "option_android_push_notifications");
                    platformDictionary.Add("option_android_push_id", "option_android_gcm_sender_id");
                    platformDictionary.Add("option_android_splash_png", "option_android_splash_screens_landscape");

                    // ParseVersionNumber declines these version names, so they arrive at this
                    // table and are stored under the shorter new names.
                    platformDictionary.Add("option_android_build_tools_version", "option_android_build_tools");
                    platformDictionary.Add("option_android_compile_sdk_version", "option_android_compile_sdk");
                    platformDictionary.Add("option_android_target_sdk_version", "option_android_target_sdk");
                    platformDictionary.Add("option_android_support_lib_version", "option_android_support_lib");
                    // Entries mapped to "" are recognised and discarded:
                    // TrySettingRenamedPlatformOption returns true for them without writing
                    // anything.
                    platformDictionary.Add("option_android_adcolony_ads", "");
                    platformDictionary.Add("option_android_adcolony_enable_v4vc", "");
                    platformDictionary.Add("option_android_advertising_enable", "");
                    platformDictionary.Add("option_android_advertising_key", "");
                    platformDictionary.Add("option_android_advertising_type", "");
                    platformDictionary.Add("option_android_amazon_ads", "");
                    platformDictionary.Add("option_android_flurry_analytics", "");
                    platformDictionary.Add("option_android_google_analytics", "");
                    platformDictionary.Add("option_android_google_analytics_enable", "");
                    platformDictionary.Add("option_android_google_mobile_ads", "");
                    platformDictionary.Add("option_android_google_tracking_id", "");
                    platformDictionary.Add("option_android_mmedia_ads", "");
                    platformDictionary.Add("option_android_mopub_ads", "");
                    platformDictionary.Add("option_android_use_test_ads", "");
                    platformDictionary.Add("option_android_amazon_gc_achievements", "");
                    platformDictionary.Add("option_android_amazon_gc_leaderboards", "");
                    platformDictionary.Add("option_android_amazon_gc_whispersync", "");
                    platformDictionary.Add("option_android_amazon_iap", "");
                    platformDictionary.Add("option_android_iap_suppress_toast", "");
                    platformDictionary.Add("option_android_pocketchange_enable", "");
                    platformDictionary.Add("option_android_pocketchange_id", "");
                    platformDictionary.Add("option_android_pocketchange_test_enable", "");
                    platformDictionary.Add("option_android_arch_mipsr2", "");
                    platformDictionary.Add("option_android_arch_mipsr2sf", "");
                    platformDictionary.Add("option_android_orientation", "");
                    platformDictionary.Add("option_android_set_device_id", "");
                    // and options_main things we skip:
                    //option_android_second_ld  (used to be a location for the _obb file)
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // The amazonfire table also receives the options renamed from "_androidfire_" by the
            // reader, since that rewrite happens before platform detection.
            optionsModel = GetPlatformOptionModel("amazonfire");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_amazonfire_gpu_device", "option_amazonfire_device_support");
                    platformDictionary.Add("option_amazonfire_amazon_game_circle", "option_amazonfire_enable_amazon_apis");
                    platformDictionary.Add("option_amazonfire_color_depth", "option_amazonfire_screen_depth");
                    platformDictionary.Add("option_amazonfire_facebook_appid", "option_amazonfire_facebook_id");
                    platformDictionary.Add("option_amazonfire_facebook_enable", "option_amazonfire_use_facebook");
                    platformDictionary.Add("option_amazonfire_google_play", "option_amazonfire_google_services");
                    platformDictionary.Add("option_amazonfire_google_play_cloud_save_enable", "option_amazonfire_google_cloud_saving");
                    platformDictionary.Add("option_amazonfire_google_play_id", "option_amazonfire_google_services_app_id");
                    platformDictionary.Add("option_amazonfire_icade_support", "option_amazonfire_gamepad_support");
                    platformDictionary.Add("option_amazonfire_interpolate", "option_amazonfire_interpolate_pixels");
                    platformDictionary.Add("option_amazonfire_moga", "option_amazonfire_moga_support");
                    platformDictionary.Add("option_amazonfire_portrait_splash_png", "option_amazonfire_splash_screens_portrait");
                    platformDictionary.Add("option_amazonfire_push_enable", "option_amazonfire_push_notifications");
                    platformDictionary.Add("option_amazonfire_push_id", "option_amazonfire_gcm_sender_id");
                    platformDictionary.Add("option_amazonfire_splash_png", "option_amazonfire_splash_screens_landscape");
                    platformDictionary.Add("option_amazonfire_adcolony_ads", "");
                    platformDictionary.Add("option_amazonfire_advertising_enable", "");
                    platformDictionary.Add("option_amazonfire_advertising_key", "");
                    platformDictionary.Add("option_amazonfire_advertising_type", "");
                    platformDictionary.Add("option_amazonfire_amazon_ads", "");
                    platformDictionary.Add("option_amazonfire_flurry_analytics", "");
                    platformDictionary.Add("option_amazonfire_google_analytics", "");
                    platformDictionary.Add("option_amazonfire_google_analytics_enable", "");
                    platformDictionary.Add("option_amazonfire_google_mobile_ads", "");
                    platformDictionary.Add("option_amazonfire_google_tracking_id", "");
                    platformDictionary.Add("option_amazonfire_mmedia_ads", "");
                    platformDictionary.Add("option_amazonfire_mopub_ads", "");
                    platformDictionary.Add("option_amazonfire_use_test_ads", "");
                    platformDictionary.Add("option_amazonfire_adcolony_enable_v4vc", "");
                    platformDictionary.Add("option_amazonfire_arch_mipsr2", "");
                    platformDictionary.Add("option_amazonfire_arch_mipsr2sf", "");
                    platformDictionary.Add("option_amazonfire_apk_expansion", "");
                    platformDictionary.Add("option_amazonfire_background_png", "");
                    platformDictionary.Add("option_amazonfire_banner_png", "");
                    platformDictionary.Add("option_amazonfire_iap_suppress_toast", "");
                    platformDictionary.Add("option_amazonfire_isgame", "");
                    platformDictionary.Add("option_amazonfire_small_icon_png", "");
                    platformDictionary.Add("option_amazonfire_large_icon_png", "");
                    platformDictionary.Add("option_amazonfire_licensing_enable", "");
                    platformDictionary.Add("option_amazonfire_licensing_key", "");
                    platformDictionary.Add("option_amazonfire_orientation", "");
                    platformDictionary.Add("option_amazonfire_set_device_id", "");

                    platformDictionary.Add("option_amazonfire_amazon_gc_achievements", "");
                    platformDictionary.Add("option_amazonfire_amazon_gc_leaderboards", "");
                    platformDictionary.Add("option_amazonfire_amazon_gc_whispersync", "");
                    platformDictionary.Add("option_amazonfire_amazon_iap", "");
                    // Each platform model is added once; Add would throw if the same model
                    // instance were added again.
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);

                    // and options_main things we skip:
                    //GMS _Options_Amazon_App_ID --- unused for a very long time - maybe leftover from kindle
                    //GMS _Options_Amazon_Game_Circle_Enabled/GameCircle Enabled/GMS_Options_Amazon_gc_leaderboards Amazon GameCircle Service Leaderboards
                    //GMS _Options_Amazon_Game_Circle_Enabled/GameCircle Enabled/GMS_Options_Amazon_gc_achievements Amazon GameCircle Service Achievements
                    //GMS _Options_Amazon_GC_Whispersync/GameCircle Enabled/GMS_Options_Amazon_gc_whispersync Amazon GameCircle Service Whispersync
                    //GMS _Options_Amazon_IAP/Amazon in-app Purchasing/GMS_Options_Amazon_iap Amazon In-App Purchasing
                }

            // The windows table also receives desktop options that carry no platform segment,
            // because GetPlatformFromName files names like "option_fullscreen" under "windows";
            // names such as "option_use_new_audio" reach the same model through the default case,
            // so this one table covers both.
            optionsModel = GetPlatformOptionModel("windows");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    // Tables are looked up by model, so any platform key that resolves to the
                    // windows model uses this table.
                    platformDictionary.Add("option_borderless", "option_windows_borderless");
                    platformDictionary.Add("option_display_name", "option_windows_display_name");
                    platformDictionary.Add("option_fullscreen", "option_windows_start_fullscreen");
                    platformDictionary.Add("option_icon", "option_windows_icon");
                    platformDictionary.Add("option_interpolate", "option_windows_interpolate_pixels");
                    // option_scale has already been inverted by the reader before it is renamed
                    // here.
                    platformDictionary.Add("option_scale", "option_windows_scale");
                    platformDictionary.Add("option_screenkey", "option_windows_allow_fullscreen_switching");
                    platformDictionary.Add("option_showcursor", "option_windows_display_cursor");
                    platformDictionary.Add("option_sizeable", "option_windows_resize_window");
                    platformDictionary.Add("option_windows_runner_finished", "option_windows_installer_finished");
                    platformDictionary.Add("option_windows_runner_header", "option_windows_installer_header");
                    platformDictionary.Add("option_windows_vertex_buffer_method2", "option_windows_vertex_method");
                    // Two old names lead to option_windows_icon, which CheckImages then treats as
                    // an image.
                    platformDictionary.Add("option_windows_game_icon", "option_windows_icon");


                    // The entries from here on are discarded options of the old desktop settings.
                    platformDictionary.Add("option_backimage", "");
                    platformDictionary.Add("option_colordepth", "");
                    platformDictionary.Add("option_changeresolution", "");
                    platformDictionary.Add("option_closeesc", "");
                    platformDictionary.Add("option_changed", "");
                    platformDictionary.Add("option_facebook_app_display_name", "");
                    platformDictionary.Add("option_facebook_enable", "");
                    platformDictionary.Add("option_facebook_appid", "");
                    platformDictionary.Add("option_freeze", "");
                    platformDictionary.Add("option_frequency", "");
                    platformDictionary.Add("option_frontimage", "");
                    platformDictionary.Add("option_hasloadimage", "");
                    platformDictionary.Add("option_helpkey", "");
                    platformDictionary.Add("option_loadalpha", "");
                    platformDictionary.Add("option_loadimage", "");
                    platformDictionary.Add("option_loadtransparent", "");
                    platformDictionary.Add("option_noborder", "");
                    platformDictionary.Add("option_nobuttons", "");
                    platformDictionary.Add("option_noscreensaver", "");
                    platformDictionary.Add("option_priority", "");
                    platformDictionary.Add("option_quitkey", "");
                    platformDictionary.Add("option_resolution", "");
                    platformDictionary.Add("option_savekey", "");
                    platformDictionary.Add("option_scaleprogress", "");
                    platformDictionary.Add("option_sci_serverlocation", "");
                    platformDictionary.Add("option_showprogress", "");
                    platformDictionary.Add("option_stayontop", "");
                    platformDictionary.Add("option_use_new_audio", "");
                    platformDictionary.Add("option_windowcolor", "");
                    platformDictionary.Add("option_windows_splash_background_colour", "");
                    platformDictionary.Add("option_screenshotkey", "");
                    // Mapped to itself, so it is kept and continues through CheckImages and
                    // SetOption under the same name.
                    platformDictionary.Add("option_sci_usesci", "option_sci_usesci"); // this one _is_ used ... :/
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // HTML5 names are renamed one-to-one, apart from the two discarded entries below.
            optionsModel = GetPlatformOptionModel("html5");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_html5_centergame", "option_html5_centregame");
                    platformDictionary.Add("option_html5_facebook_appid", "option_html5_facebook_id");
                    platformDictionary.Add("option_html5_facebook_enable", "option_html5_use_facebook");
                    platformDictionary.Add("option_html5_interpolate", "option_html5_interpolate_pixels");
                    platformDictionary.Add("option_html5_showcursor", "option_html5_display_cursor");

                    platformDictionary.Add("option_html5_creationeventorder", "");
                    platformDictionary.Add("option_html5_alwaysreload", "");
                    // and options_main things we skip:
                    //GMS _Options_HTML5_analytics_key/MOCHI HTML AnalyticsGame_Kit_Type/GMS_Options_HTML5_game_kit_type
                    //GMS _Options_HTML5_analytics_play/MOCHI HTML AnalyticsLevel_Kit_Type/GMS_Options_HTML5_levl_kit_type
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            optionsModel = GetPlatformOptionModel("ios");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    // option_ios_device_type arrives here with the value already remapped by the
                    // reader.
                    platformDictionary.Add("option_ios_app_id", "option_ios_bundle_name");
                    platformDictionary.Add("option_ios_device_type", "option_ios_devices");
                    platformDictionary.Add("option_ios_facebook_appid", "option_ios_facebook_id");
                    platformDictionary.Add("option_ios_facebook_enable", "option_ios_use_facebook");
                    platformDictionary.Add("option_ios_interpolate", "option_ios_interpolate_pixels");
                    platformDictionary.Add("option_ios_ipad_retina_splash_png", "option_ios_splashscreen_ipad_retina_landscape");
                    platformDictionary.Add("option_ios_ipad_retina_splash_portrait_png", "option_ios_splashscreen_ipad_retina_portrait");
                    platformDictionary.Add("option_ios_ipad_splash_png", "option_ios_splashscreen_ipad_landscape");
                    platformDictionary.Add("option_ios_ipad_splash_portrait_png", "option_ios_splashscreen_ipad_portrait");
                    platformDictionary.Add("option_ios_iphone5_splash_png", "option_ios_splashscreen_iphone_5_landscape");
                    platformDictionary.Add("option_ios_iphone5_splash_portrait_png", "option_ios_splashscreen_iphone_5_portrait");
                    platformDictionary.Add("option_ios_iphone6_splash_png", "option_ios_splashscreen_iphone_6_landscape");
                    platformDictionary.Add("option_ios_iphone6_splash_portrait_png", "option_ios_splashscreen_iphone_6_portrait");
                    platformDictionary.Add("option_ios_iphone6plus_splash_png", "option_ios_splashscreen_iphone_6_plus_landscape");
                    platformDictionary.Add("option_ios_iphone6plus_splash_portrait_png", "option_ios_splashscreen_iphone_6_plus_portrait");
                    platformDictionary.Add("option_ios_iphone_retina_splash_png", "option_ios_splashscreen_iphone_retina_landscape");
                    platformDictionary.Add("option_ios_iphone_retina_splash_portrait_png", "option_ios_splashscreen_iphone_retina_portrait");
                    platformDictionary.Add("option_ios_iphone_splash_png", "option_ios_splashscreen_iphone_landscape");
                    platformDictionary.Add("option_ios_iphone_splash_portrait_png", "option_ios_splashscreen_iphone_portrait");
                    // The single old ios splash has no new counterpart and is discarded; the
                    // device-specific splash names above map to names that CheckImages copies.
                    platformDictionary.Add("option_ios_splash_png", "");
                    platformDictionary.Add("option_ios_orient_landscape", "option_ios_orientation_landscape");
                    platformDictionary.Add("option_ios_orient_portrait", "option_ios_orientation_portrait");
                    platformDictionary.Add("option_ios_orient_portrait_upside_down", "option_ios_orientation_portrait_flipped");
                    platformDictionary.Add("option_ios_orient_landscape_right", "option_ios_orientation_landscape_flipped");
                    platformDictionary.Add("option_ios_provisioning", "option_ios_certificate");
                    platformDictionary.Add("option_ios_push_enable", "option_ios_push_notifications");

                    platformDictionary.Add("option_ios_adcolony_enable_v4vc", "");
                    platformDictionary.Add("option_ios_advertising_enable", "");
                    platformDictionary.Add("option_ios_advertising_key", "");
                    platformDictionary.Add("option_ios_advertising_type", "");
                    platformDictionary.Add("option_ios_use_test_ads", "");
                    platformDictionary.Add("option_ios_flurry_enable", "");
                    platformDictionary.Add("option_ios_flurry_id", "");
                    platformDictionary.Add("option_ios_google_analytics_enable", "");
                    platformDictionary.Add("option_ios_google_play_id", "");
                    platformDictionary.Add("option_ios_google_tracking_id", "");
                    platformDictionary.Add("option_ios_set_device_id", "");
                    // and options_main things we skip:
                    //option_ios_requires_admob_interstitial_ad does not exist in new project options
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // Linux only renames three options; the splash rename leads to
            // option_linux_splash_screen in CheckImages.
            optionsModel = GetPlatformOptionModel("linux");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_linux_screenkey", "option_linux_allow_fullscreen");
                    platformDictionary.Add("option_linux_sizeable", "option_linux_resize_window");
                    platformDictionary.Add("option_linux_splash_png", "option_linux_splash_screen");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // Mac names are renamed one-to-one; none are discarded.
            optionsModel = GetPlatformOptionModel("mac");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_mac_appstore_incoming_allow", "option_mac_allow_incoming_network");
                    platformDictionary.Add("option_mac_appstore_outgoing_allow", "option_mac_allow_outgoing_network");
                    platformDictionary.Add("option_mac_copyright_info", "option_mac_copyright");
                    platformDictionary.Add("option_mac_create_app_store", "option_mac_build_app_store");
                    platformDictionary.Add("option_mac_screenkey", "option_mac_allow_fullscreen");
                    platformDictionary.Add("option_mac_showcursor", "option_mac_display_cursor");
                    platformDictionary.Add("option_mac_sizeable", "option_mac_resize_window");
                    platformDictionary.Add("option_mac_sync", "option_mac_vsync");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // The ps3 title id, passphrase and secret map to the comms id, pass and sig names.
            optionsModel = GetPlatformOptionModel("ps3");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_ps3_interpolate", "option_ps3_interpolate_pixels");
                    platformDictionary.Add("option_ps3_nptitleid", "option_ps3_comms_id");
                    platformDictionary.Add("option_ps3_nptitlepassphrase", "option_ps3_comms_pass");
                    platformDictionary.Add("option_ps3_nptitlesecret", "option_ps3_comms_sig");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // Only the two ps4 display options are renamed.
            optionsModel = GetPlatformOptionModel("ps4");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_ps4_interpolate", "option_ps4_interpolate_pixels");
                    platformDictionary.Add("option_ps4_displaycursor", "option_ps4_display_cursor");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // Same renaming scheme as ps3, applied to the psvita names.
            optionsModel = GetPlatformOptionModel("psvita");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_psvita_interpolate", "option_psvita_interpolate_pixels");
                    platformDictionary.Add("option_psvita_nptitleid", "option_psvita_comms_id");
                    platformDictionary.Add("option_psvita_nptitlepassphrase", "option_psvita_comms_pass");
                    platformDictionary.Add("option_psvita_nptitlesecret", "option_psvita_comms_sig");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // The tvos splash rename leads to option_tvos_splashscreen, which CheckImages copies.
            optionsModel = GetPlatformOptionModel("tvos");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_tvos_app_id", "option_tvos_bundle_name");
                    platformDictionary.Add("option_tvos_interpolate", "option_tvos_interpolate_pixels");
                    platformDictionary.Add("option_tvos_splash_png", "option_tvos_splashscreen");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // Orientation flags are renamed one-to-one; the stretch and search flags are
            // discarded.
            optionsModel = GetPlatformOptionModel("windowsuap");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_windowsuap_interpolate", "option_windowsuap_interpolate_pixels");
                    platformDictionary.Add("option_windowsuap_landscape_allowed", "option_windowsuap_orient_landscape");
                    platformDictionary.Add("option_windowsuap_landscape_flipped_allowed", "option_windowsuap_orient_landscape_flipped");
                    platformDictionary.Add("option_windowsuap_portrait_allowed", "option_windowsuap_orient_portrait");
                    platformDictionary.Add("option_windowsuap_portrait_flipped_allowed", "option_windowsuap_orient_portrait_flipped");
                    platformDictionary.Add("option_windowsuap_scaling_stretch", "");
                    platformDictionary.Add("option_windowsuap_search_capable", "");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // option_winphone_flip_small_back_image is the only flip image with no new name; the
            // others are renamed to the cycle, flip and iconics names handled in CheckImages.
            optionsModel = GetPlatformOptionModel("winphone");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_winphone_cycle_small_image", "option_winphone_cycleimage_small");
                    platformDictionary.Add("option_winphone_cycle_wide_image_1", "option_winphone_cycleimage_wide1");
                    platformDictionary.Add("option_winphone_cycle_wide_image_2", "option_winphone_cycleimage_wide2");
                    platformDictionary.Add("option_winphone_cycle_wide_image_3", "option_winphone_cycleimage_wide3");
                    platformDictionary.Add("option_winphone_cycle_wide_image_4", "option_winphone_cycleimage_wide4");
                    platformDictionary.Add("option_winphone_cycle_wide_image_5", "option_winphone_cycleimage_wide5");
                    platformDictionary.Add("option_winphone_cycle_wide_image_6", "option_winphone_cycleimage_wide6");
                    platformDictionary.Add("option_winphone_cycle_wide_image_7", "option_winphone_cycleimage_wide7");
                    platformDictionary.Add("option_winphone_cycle_wide_image_8", "option_winphone_cycleimage_wide8");
                    platformDictionary.Add("option_winphone_cycle_wide_image_9", "option_winphone_cycleimage_wide9");
                    platformDictionary.Add("option_winphone_flip_medium_back_image", "option_winphone_flip_medium_back");
                    platformDictionary.Add("option_winphone_flip_medium_front_image", "option_winphone_flip_medium_front");
                    platformDictionary.Add("option_winphone_flip_small_back_image", "");
                    platformDictionary.Add("option_winphone_flip_small_front_image", "option_winphone_flip_small_front");
                    platformDictionary.Add("option_winphone_flip_wide_back_image", "option_winphone_flip_wide_back");
                    platformDictionary.Add("option_winphone_flip_wide_front_image", "option_winphone_flip_wide_front");
                    platformDictionary.Add("option_winphone_iconic_small_image", "option_winphone_iconics_small");
                    platformDictionary.Add("option_winphone_iconic_wide_image", "option_winphone_iconics_wide");
                    platformDictionary.Add("option_winphone_interpolate", "option_winphone_interpolate_pixels");
                    platformDictionary.Add("option_winphone_advertising_appid", "");
                    platformDictionary.Add("option_winphone_advertising_enable", "");
                    platformDictionary.Add("option_winphone_advertising_key", "");
                    platformDictionary.Add("option_winphone_advertising_testing_enable", "");
                    platformDictionary.Add("option_winphone_advertising_type", "");
                    platformDictionary.Add("option_winphone_flurry_enable", "");
                    platformDictionary.Add("option_winphone_flurry_id", "");
                    platformDictionary.Add("option_winphone_google_analytics_enable", "");
                    platformDictionary.Add("option_winphone_google_tracking_id", "");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }

            // The xbone colour and manifest values were already rewritten by the reader under
            // their old names before being renamed here.
            optionsModel = GetPlatformOptionModel("xbone");
                if (optionsModel != null)
                {
                    Dictionary<string, string> platformDictionary = new Dictionary<string, string>();
                    platformDictionary.Add("option_xbone_background_colour", "option_xbone_splash_screen_colour");
                    platformDictionary.Add("option_xbone_interpolation", "option_xbone_interpolate_pixels");
                    platformDictionary.Add("option_xbone_network_manifest_file", "option_xbone_network_config_manifest");
                    platformDictionary.Add("option_xbone_events_manifest_index", "");
                    RenamedPlatformOptions.Add(optionsModel, platformDictionary);
                }
        }

        /// <summary>
        /// Check and some of the "special" options that might appear in the old .CONFIG and need parsing before they go into the .Options
        /// </summary>
        /// <param name="_name"></param>
        /// <param name="_value"></param>
        /// <returns></returns>
        private bool TrySpecialSetting(string _name, string _value, GMOptionsBase_Model _options)
        {
            // there are a few special values that need dealing with first: permissions and flags mostly
            // and they are split into multiple bools
            if ("option_android_permission_flags" == _name)
            {
                // Bit flags split into six boolean options: 1 write_external_storage, 2
                // read_phone_state, 4 network_state, 8 internet, 16 bluetooth, 32 record_audio.
                // Example: 9 sets write_external_storage and internet to "True" and the rest to
                // "False". Non-numeric text makes int.Parse throw.
                int permissions = int.Parse(_value);
                // Convert.ToBoolean yields true for any nonzero masked value, and its "True" or
                // "False" text is decoded again by GMS1ToBool in SetProperty.
                SetOption("option_android_permission_write_external_storage", Convert.ToBoolean(permissions & 1).ToString(), _options);
                SetOption("option_android_permission_read_phone_state", Convert.ToBoolean(permissions & 2).ToString(), _options);
                SetOption("option_android_permission_network_state", Convert.ToBoolean(permissions & 4).ToString(), _options);
                SetOption("option_android_permission_internet", Convert.ToBoolean(permissions & 8).ToString(), _options);
                SetOption("option_android_permission_bluetooth", Convert.ToBoolean(permissions & 16).ToString(), _options);
                SetOption("option_android_permission_record_audio", Convert.ToBoolean(permissions & 32).ToString(), _options);
                return true;
            }
            // The same decoding for the amazonfire names.
            if ("option_amazonfire_permission_flags" == _name)
            {
                int permissions = int.Parse(_value);
                SetOption("option_amazonfire_permission_write_external_storage",
                                              Convert.ToBoolean(permissions & 1).ToString(), _options);
                SetOption("option_amazonfire_permission_read_phone_state",
                                              Convert.ToBoolean(permissions & 2).ToString(), _options);
                SetOption("option_amazonfire_permission_network_state",
                                              Convert.ToBoolean(permissions & 4).ToString(), _options);
                SetOption("option_amazonfire_permission_internet",
                                              Convert.ToBoolean(permissions & 8).ToString(), _options);
                SetOption("option_amazonfire_permission_bluetooth",
                                              Convert.ToBoolean(permissions & 16).ToString(), _options);
                SetOption("option_amazonfire_permission_record_audio",
                                              Convert.ToBoolean(permissions & 32).ToString(), _options);
                return true;
            }
            // Two flags packed in one number, split onto the windows model.
            if ("option_sync_vertex" == _name)
            {
                // Parsed as long because the second flag, 0x80000000, is bit 31 and above the int
                // range. Example: 2147483649 has bits 0 and 31 set, so vsync and software vertex
                // processing both become true.
                long syncingFlags = long.Parse(_value);
                SetOption("option_windows_vsync",
                                 Convert.ToBoolean(syncingFlags & 1L).ToString(), _options);
                SetOption("option_windows_software_vertex_processing",
                                 Convert.ToBoolean(syncingFlags & 0x80000000L).ToString(), _options);
                return true;
            }

            // Only the exact word "preferExternal" becomes "1"; every other value, including an
            // empty one, becomes "0".
            if ("option_android_install_location" == _name)
            {
                // change preferExternal to 1 and everything else to 0
                if (_value == "preferExternal")
                {
                    // The option keeps its name; only the value is recoded, and SetProperty turns
                    // "1" or "0" into the property's type.
                    SetOption("option_android_install_location", "1", _options);
                }
                else // preferInternal
                {
                    SetOption("option_android_install_location", "0", _options);
                }
                return true;
            }

            // The same recoding for the amazonfire install location.
            if ("option_amazonfire_install_location" == _name)
            {
                // change preferExternal to 1 and everything else to 0
                if (_value == "preferExternal")
                {
                    SetOption("option_amazonfire_install_location", "1", _options);
                }
                else // preferInternal
                {
                    SetOption("option_amazonfire_install_location", "0", _options);
                }
                return true;
            }

            if ("option_windowsuap_logo_foreground_text" == _name)
            {
                // change dark to 1 and everything else to 0
                if (_value == "dark")
                {
                    // Only the exact word "dark" becomes "1"; any other value becomes "0".
                    SetOption("option_windowsuap_logo_foreground_text", "1", _options);
                }
                else
                {
                    SetOption("option_windowsuap_logo_foreground_text", "0", _options);
                }
                return true;
            }

            if ("option_windowsuap_native_cpu" == _name)
            {
                // change ARM to 1 and everything else to 0
                if (_value == "ARM")
                {
                    // Only the exact word "ARM" becomes "1"; any other value becomes "0".
                    SetOption("option_windowsuap_native_cpu", "1", _options);
                }
                else // 32 or 64
                {
                    SetOption("option_windowsuap_native_cpu", "0", _options);
                }
                return true;
            }

            if ("option_xbone_foreground_text" == _name)
            {
                // change dark to 1 and everything else to 0
                if (_value == "dark")
                {
                    // Same "dark" test as the windowsuap logo text.
                    SetOption("option_xbone_foreground_text", "1", _options);
                }
                else
                {
                    SetOption("option_xbone_foreground_text", "0", _options);
                }
                return true;
            }

            // for the html5 index we need to get the actual part from the file "_value"
            if ("option_html5_index" == _name)
            {
                // a specific value other than -1 means to set the value to the index file name
                int indexValue = int.Parse(_value);
                // -1 selects the default page without looking at included files; non-numeric text
                // makes the int.Parse above throw.
                if (-1 == indexValue)
                {
                    // means "use default"
                    _value = "use_default";
                }
                else
                {
                    // otherwise build up a list of html5 files and get the right one for our index
                    var htmlIndexCandidates = new List<string>();
                    // Candidates are the names of included files whose RalvoVel.GetExtension
                    // result is ".html" or ".htm", in included-file order. Example: files a.html,
                    // b.txt and c.htm with index 1 give c.htm. With no included files the loop
                    // does not run and the numeric text is written as it was.
                    var includedFiles = ResourceManager.RetrieveResourceListByType<GMIncludedFile_Controller>();
                    foreach (var iFile in includedFiles)
                    {
                        //include files are held in datafiles, so we get rid of the "datafiles" because the project does not know about it
                        var iFileExt = RalvoVel.GetExtension(iFile.fileName);
                        var iFilePath = iFile.filePath.Replace("datafiles" + RalvoVel.DirectorySeparatorChar, "");
                        if ((".html" == iFileExt ) || (".htm" == iFileExt))
                        {
                            htmlIndexCandidates.Add(iFile.fileName);
                        }

                        // if we are still less, this is our value, -1 was computed above
                        if (indexValue < htmlIndexCandidates.Count)
                        {
                            // The candidate list only grows, so once the index fits, later files
                            // keep selecting the same candidate.
                            _value = htmlIndexCandidates[indexValue];
                        }
                        else // something odd happened, but no worries, just set it to zero
                        {
                            // If the whole list ends with too few candidates, the value written is
                            // "use_default".
                            _value = "use_default"; 
                        }
                        
                    }
                }
                // and take care of setting it in the project here because redulant processing is a bad thing.
                SetOption("option_html5_index", _value, _options);

                // skip the rest of the processing for this function
                return true;
            }

            // the texture page sizes require that we "replicate" the options, because there are now two where there was once one
            if (_name.EndsWith("_texture_page"))
            {
                // One size becomes a square pair, so "2048" becomes "2048x2048", for any option
                // name ending in "_texture_page".
                _value = _value + "x" + _value;
                SetOption(_name, _value, _options);
                return true;
            }


            // Mac output directory requires value checking
            if ("option_mac_output_dir" == _name)
            {
                // An empty directory is not written.
                if (!string.IsNullOrEmpty(_value))
                {
                    SetOption(_name, _value, _options);
                }
                // Reported handled even when nothing was written, so the main-model fallback never
                // receives an empty value.
                return true;
            }

            // Any other name continues to the rename table.
            return false;
        }

        /// <summary>
        /// Some of the options are specific to two platforms, and the other is platform agnostic, so this handles those.
        /// </summary>
        /// <param name="_optionName"></param>
        /// <param name="_optionValue"></param>
        /// <returns></returns>
        private bool TryPlatformAgnosticOption(string _optionName, string _optionValue)
        {
            // Writes options that the old format kept under a shared name onto specific platform
            // models. The haptic option goes to option_android_haptic_effects on the android
            // model.
            if ("option_haptic_effects" == _optionName)
            {
                GMOptionsBase_Model optionsModel = GetPlatformOptionModel("android");
                if (optionsModel != null)
                {
                    // Handled only if the android model exists and the write succeeds.
                    if (SetOption("option_android_haptic_effects", _optionValue, optionsModel))
                    {
                        return true;
                    }
                }
                // On false the caller keeps routing, so the option may still be written to the
                // main model.
                return false;
            }

            // The sandbox flag is written to windowsuap first and then to winphone.
            if ("option_in_app_purchase_sandbox_mode" == _optionName)
            {
                GMOptionsBase_Model optionsModel = GetPlatformOptionModel("windowsuap");
                if (optionsModel != null)
                {
                    // The empty branch means success simply moves on to the winphone write.
                    if (SetOption("option_windowsuap_iap_sandbox", _optionValue, optionsModel))
                    {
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

                // True only when both models exist and both writes succeed. On false the caller
                // keeps routing the option, and a windowsuap write already made stays in place.
                optionsModel = GetPlatformOptionModel("winphone");
                if (optionsModel != null)
                {
                    if (SetOption("option_winphone_iap_sandbox", _optionValue, optionsModel))
                    {
                        return true;
                    }
                }

                return false;
            }

            // Any other name is not a shared option.
            return false;
        }

        /// <summary>
        /// For GameMaker: Studio 1.x this handles the statically linked licence file, and the InnerSetup script.
        /// </summary>
        /// <param name="_gmxPath"></param>
        /// <param name="_name"></param>
        /// <param name="_value"></param>
        /// <param name="_options"></param>
        /// <param name="_platform"></param>
        /// <returns></returns>
        private bool CheckExtras(string _gmxPath, string _name, string _value, string _platform, GMOptionsBase_Model _options)
        {
            // The installer script option is only logged; returning true stops any other handling
            // of it.
            if (_name == "option_windows_nsis_file")
            {
                GMXFile.WriteLocalisedConversionLog("ConversionLog_DefaultInstaller");
                return true;
            }
            else if (_name == "option_windows_license")
            {
                // Source is the old path under the project directory and destination is the
                // license file name under ${options_dir}, the platform and installer. Both paths
                // are lower-cased before use.
                string option_path = RalvoVel.Combine(_gmxPath, _value).ToLower();
                string project_path = RalvoVel.Combine("${options_dir}", _platform, "installer", RalvoVel.GetFileName(_value)).ToLower();

                // The option is set to the destination and the file copied only when the source
                // exists.
                if (FileSystem.FileExists(option_path).wait() == FileError.OK)
                {
                    SetOption(_name, project_path, _options);
                    FileSystem.CopyFile(option_path, project_path).wait();
                }

                // A missing source is still reported handled, so the option is not written
                // anywhere.
                return true;
            }

            // always return false so we continue to look for a 'normal' option
            return false;
        }

        /// <summary>
        /// This is the default files for each GMS 1.4 platform, in case the file is not found.
        /// </summary>
        /// <param name="_gmxPath"></param>
        /// <param name="_name"></param>
        /// <param name="_value"></param>
        /// <param name="_options"></param>
        /// <param name="_platform"></param>
        /// <returns></returns>
        private bool CheckImages(string _gmxPath, string _name, string _value, string _platform, GMOptionsBase_Model _options)
        {
            // Maps image option names to a default asset path and a subfolder for the copied file.
            // The cases use new names because TrySettingRenamedPlatformOption calls this after
            // renaming, while current names arrive directly from TrySettingPlatformOption.
            string defaultFile = null;
            // the platform icons+splash images are in platform specific folders now
            string optionsFolder = "";

            // Any name not listed reaches the default case and returns false, so the routing chain
            // continues.
            switch (_name)
            {
                // Android and amazonfire icons go to the icons subfolder, keyed by density.
                case "option_android_icon_ldpi":
                    defaultFile = RalvoVel.Combine("android", "icons", "ldpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_android_icon_mdpi":
                    defaultFile = RalvoVel.Combine("android", "icons", "mdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_android_icon_hdpi":
                    defaultFile = RalvoVel.Combine("android", "icons", "hdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_android_icon_xhdpi":
                    defaultFile = RalvoVel.Combine("android", "icons", "xhdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_android_icon_xxhdpi":
                    defaultFile = RalvoVel.Combine("android", "icons", "xxhdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_android_icon_xxxhdpi":
                    defaultFile = RalvoVel.Combine("android", "icons", "xxxhdpi.png");
                    optionsFolder = "icons";
                    break;

                case "option_amazonfire_icon_ldpi":
                    defaultFile = RalvoVel.Combine("amazonfire", "icons", "ldpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_amazonfire_icon_mdpi":
                    defaultFile = RalvoVel.Combine("amazonfire", "icons", "mdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_amazonfire_icon_hdpi":
                    defaultFile = RalvoVel.Combine("amazonfire", "icons", "hdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_amazonfire_icon_xhdpi":
                    defaultFile = RalvoVel.Combine("amazonfire", "icons", "xhdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_amazonfire_icon_xxhdpi":
                    defaultFile = RalvoVel.Combine("amazonfire", "icons", "xxhdpi.png");
                    optionsFolder = "icons";
                    break;
                case "option_amazonfire_icon_xxxhdpi":
                    defaultFile = RalvoVel.Combine("amazonfire", "icons", "xxxhdpi.png");
                    optionsFolder = "icons";
                    break;
               
                // Splash cases are the new names produced by the android and amazonfire rename
                // tables.
                case "option_android_splash_screens_landscape":
                    defaultFile = RalvoVel.Combine("android", "splash", "landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_android_splash_screens_portrait":
                    defaultFile = RalvoVel.Combine("android", "splash", "portrait.png");
                    optionsFolder = "splash";
                    break;

                case "option_amazonfire_splash_screens_landscape":
                    defaultFile = RalvoVel.Combine("amazonfire", "splash", "landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_amazonfire_splash_screens_portrait":
                    defaultFile = RalvoVel.Combine("amazonfire", "splash", "portrait.png");
                    optionsFolder = "splash";
                    break;

                // The winphone cycle, flip and iconics cases are the targets of the winphone
                // rename table.
                case "option_winphone_cycleimage_small":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "small.png");
                    optionsFolder = "cycle";
                    break;

                case "option_winphone_cycleimage_wide1":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide1.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide2":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide2.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide3":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide3.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide4":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide4.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide5":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide5.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide6":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide6.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide7":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide7.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide8":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide8.png");
                    optionsFolder = "cycle";
                    break;
                case "option_winphone_cycleimage_wide9":
                    defaultFile = RalvoVel.Combine("winphone", "cycle", "wide9.png");
                    optionsFolder = "cycle";
                    break;

                case "option_winphone_flip_medium_back":
                    defaultFile = RalvoVel.Combine("winphone", "flip", "medium_back.png");
                    optionsFolder = "flip";
                    break;
                case "option_winphone_flip_medium_front":
                    defaultFile = RalvoVel.Combine("winphone", "flip", "medium_front.png");
                    optionsFolder = "flip";
                    break;
                case "option_winphone_flip_small_front":
                    defaultFile = RalvoVel.Combine("winphone", "flip", "small_front.png");
                    optionsFolder = "flip";
                    break;
                case "option_winphone_flip_wide_back":
                    defaultFile = RalvoVel.Combine("winphone", "flip", "wide_back.png");
                    optionsFolder = "flip";
                    break;
                case "option_winphone_flip_wide_front":
                    defaultFile = RalvoVel.Combine("winphone", "flip", "wide_front.png");
                    optionsFolder = "flip";
                    break;

                case "option_winphone_iconics_small":
                    defaultFile = RalvoVel.Combine("winphone", "iconics", "small.png");
                    optionsFolder = "iconics";
                    break;
                case "option_winphone_iconics_wide":
                    defaultFile = RalvoVel.Combine("winphone", "iconics", "wide.png");
                    optionsFolder = "iconics";
                    break;
                case "option_winphone_icon_image":
                    defaultFile = RalvoVel.Combine("winphone", "icons", "99.png");
                    optionsFolder = "flip"; // this one is odd - strange rules for the legacy image (it goes where it is from)
                    break;
                case "option_winphone_720_splash_image":
                    defaultFile = RalvoVel.Combine("winphone", "splash", "720.jpg");
                    optionsFolder = "splash";
                    break;
                case "option_winphone_768_splash_image":
                    defaultFile = RalvoVel.Combine("winphone", "splash", "768.jpg");
                    optionsFolder = "splash";
                    break;
                case "option_winphone_480_splash_image":
                    defaultFile = RalvoVel.Combine("winphone", "splash", "480.jpg");
                    optionsFolder = "splash";
                    break;

                // The seven listed icon sizes trigger a one-off warning and then return false, so
                // the icon value itself is written by the rest of the chain.
                case "option_ios_icon_57":
                case "option_ios_icon_72":
                case "option_ios_icon_114":
                case "option_ios_icon_120":
                case "option_ios_icon_144":
                case "option_ios_icon_152":
                case "option_ios_icon_76":
                    // only show the pop-up if the end-users was using the old icons - if they
                    // were using the new Sq310... icons then this is not needed.
                    if (false == sOldIconsForiOS)                      
                    {
                        // The handler is queued for the next layout pass and removes itself with
                        // RemoveThis before showing the warning dialog.
                        WindowManager.OnPostLayout += () =>
                        {
                            WindowManager.OnPostLayout.RemoveThis();
                            MessageDialog.ShowWarning("iosiconupdate_title", "iosiconupdate_message");
                        };
                        // Set before the handler runs, so the other icon sizes in the same file do
                        // not queue another handler.
                        sOldIconsForiOS = true;
                    }
                    // always return false so we continue to look for a 'normal' option
                    return false;

                // The mac icon is re-encoded rather than copied, in CheckForImage.
                case "option_mac_icon_png":
                    defaultFile = RalvoVel.Combine("mac", "icons", "1024.png");
                    optionsFolder = "icons";
                    break;

                // Cases without an optionsFolder leave it as "", which is passed as an empty
                // folder segment when the destination is combined.
                case "option_windows_installer_finished":
                    defaultFile = RalvoVel.Combine("windows", "installer", "finished.bmp");
                    break;
                case "option_windows_installer_header":
                    defaultFile = RalvoVel.Combine("windows", "installer", "header.bmp");
                    break;
                case "option_windows_splash_screen":
                    defaultFile = RalvoVel.Combine("windows", "splash", "splash.png");
                    break;
                case "option_windows_icon":
                    defaultFile = RalvoVel.Combine("windows", "icons", "icon.ico");
                    break;

                case "option_html5_icon":
                    defaultFile = RalvoVel.Combine("html5", "fav.ico");
                    break;
                case "option_html5_splash_png":
                    defaultFile = RalvoVel.Combine("html5", "splash.png");
                    break;

                case "option_ios_splashscreen_ipad_retina_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "ipad_retina_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_ipad_retina_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "ipad_retina_portrait.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_ipad_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "ipad_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_ipad_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "ipad_portrait.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_5_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_5_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_5_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_5_portrait.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_6_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_6_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_6_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_6_portrait.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_6_plus_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_6_plus_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_6_plus_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_6_plus_portrait.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_retina_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_retina_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_retina_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_retina_portrait.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_landscape":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_landscape.png");
                    optionsFolder = "splash";
                    break;
                case "option_ios_splashscreen_iphone_portrait":
                    defaultFile = RalvoVel.Combine("ios", "splash", "iphone_portrait.png");
                    optionsFolder = "splash";
                    break;

                case "option_linux_icon":
                    defaultFile = RalvoVel.Combine("linux", "icons", "64.png");
                    optionsFolder = "icons";
                    break;
                case "option_linux_splash_screen":
                    defaultFile = RalvoVel.Combine("linux", "splash", "splash.png");
                    optionsFolder = "splash";
                    break;

                case "option_mac_splash_png":
                    defaultFile = RalvoVel.Combine("mac", "splash", "splash.png");
                    optionsFolder = "splash";
                    break;

                case "option_ps3_icon":
                    defaultFile = RalvoVel.Combine("ps3", "icon0.png");
                    break;
                case "option_ps3_splash_screen":
                    defaultFile = RalvoVel.Combine("ps3", "pic0.png");
                    break;
                case "option_ps3_hd_background":
                    defaultFile = RalvoVel.Combine("ps3", "pic1.png");
                    break;
                case "option_ps3_save_data_icon":
                    defaultFile = RalvoVel.Combine("ps3", "usrdir", "savedata.png");
                    optionsFolder = "usrdir";
                    break;

                case "option_ps4_icon":
                    defaultFile = RalvoVel.Combine("ps4", "sce_sys", "icon0.png");
                    optionsFolder = "sce_sys";
                    break;
                case "option_ps4_splash_screen":
                    defaultFile = RalvoVel.Combine("ps4", "sce_sys", "pic0.png");
                    optionsFolder = "sce_sys";
                    break;
                case "option_ps4_trophy_screen":
                    defaultFile = RalvoVel.Combine("ps4", "sce_sys", "pic1.png");
                    optionsFolder = "sce_sys";
                    break;
                case "option_ps4_save_data_icon":
                    defaultFile = RalvoVel.Combine("ps4", "sce_sys", "save_data.png");
                    optionsFolder = "sce_sys";
                    break;
                case "option_ps4_shareoverlay_image":
                    defaultFile = RalvoVel.Combine("ps4", "sce_sys", "shareoverlayimage.png");
                    optionsFolder = "sce_sys";
                    break;

                case "option_psvita_icon":
                    defaultFile = RalvoVel.Combine("psvita", "sce_sys", "icon0.png");
                    optionsFolder = "sce_sys";
                    break;
                case "option_psvita_splash_screen":
                    defaultFile = RalvoVel.Combine("psvita", "sce_sys", "pic0.png");
                    optionsFolder = "sce_sys";
                    break;
                // Livearea images use a nested folder built with RalvoVel.Combine as the options
                // subfolder.
                case "option_psvita_startup":
                    defaultFile = RalvoVel.Combine("psvita", "sce_sys", "livearea", "contents", "startup.png");
                    optionsFolder = RalvoVel.Combine("sce_sys", "livearea", "contents");
                    break;
                case "option_psvita_background":
                    defaultFile = RalvoVel.Combine("psvita", "sce_sys", "livearea", "contents", "bg0.png");
                    optionsFolder = RalvoVel.Combine("sce_sys", "livearea", "contents");
                    break;

                case "option_tvos_splashscreen":
                    defaultFile = RalvoVel.Combine("tvos", "splash", "splash.png");
                    optionsFolder = "splash";
                    break;
                case "option_tvos_icon_400":
                    defaultFile = RalvoVel.Combine("tvos", "icons", "400.png");
                    optionsFolder = "icons";
                    break;
                case "option_tvos_icon_1280":
                    defaultFile = RalvoVel.Combine("tvos", "icons", "1280.png");
                    optionsFolder = "icons";
                    break;

                case "option_windowsuap_small_logo":
                    defaultFile = RalvoVel.Combine("windowsuap", "logos", "SmallLogo.scale-100.png");
                    optionsFolder = "logos";
                    break;
                case "option_windowsuap_wide_logo":
                    defaultFile = RalvoVel.Combine("windowsuap", "logos", "WideLogo.scale-100.png");
                    optionsFolder = "logos";
                    break;
                case "option_windowsuap_smallish_logo":
                    defaultFile = RalvoVel.Combine("windowsuap", "logos", "SmallishLogo.scale-100.png");
                    optionsFolder = "logos";
                    break;
                case "option_windowsuap_logo":
                    defaultFile = RalvoVel.Combine("windowsuap", "logos", "Logo.scale-100.png");
                    optionsFolder = "logos";
                    break;
                case "option_windowsuap_store_logo":
                    defaultFile = RalvoVel.Combine("windowsuap", "logos", "StoreLogo.scale-100.png");
                    optionsFolder = "logos";
                    break;
                case "option_windowsuap_large_logo":
                    defaultFile = RalvoVel.Combine("windowsuap", "logos", "LargeLogo.scale-100.png");
                    optionsFolder = "logos";
                    break;
                case "option_windowsuap_splash_png":
                    defaultFile = RalvoVel.Combine("windowsuap", "splash", "SplashScreen.scale-100.png");
                    optionsFolder = "splash";
                    break;

                // Xbone defaults sit under the xboxone folder while the destination uses the
                // platform key passed in.
                case "option_xbone_logo_small":
                    defaultFile = RalvoVel.Combine("xboxone", "logos", "SmallLogo.png");
                    optionsFolder = "logos";
                    break;
                case "option_xbone_logo_large":
                    defaultFile = RalvoVel.Combine("xboxone", "logos", "LargeLogo.png");
                    optionsFolder = "logos";
                    break;
                case "option_xbone_logo_wide":
                    defaultFile = RalvoVel.Combine("xboxone", "logos", "WideLogo.png");
                    optionsFolder = "logos";
                    break;
                case "option_xbone_logo_store":
                    defaultFile = RalvoVel.Combine("xboxone", "logos", "StoreLogo.png");
                    optionsFolder = "logos";
                    break;
                case "option_xbone_splash_screen":
                    defaultFile = RalvoVel.Combine("xboxone", "SplashScreen.png");
                    break;
                // Returns false so non-image options continue to CheckExtras and SetOption.
                default:
                    return false;
            }
            // The default is looked up under ${base_options_dir}, the source is the old value
            // under the project directory, and the destination keeps only the file name of the old
            // value under ${options_dir}, the platform and the subfolder. Example:
            // option_android_icon_ldpi on platform android with a value whose file name is my.png
            // targets ${options_dir}, android, icons and my.png.
            return CheckForImage(_name, 
                RalvoVel.Combine("${base_options_dir}", defaultFile),
                RalvoVel.Combine(_gmxPath, _value),
                RalvoVel.Combine("${options_dir}", _platform, optionsFolder, RalvoVel.GetFileName(_value)),
                _options);
        }

        /// <summary>
        /// Points an image option at its copied file or at the default asset.
        /// </summary>
        private bool CheckForImage(string _option, string _default, string _src, string _dest, GMOptionsBase_Model _options)
        {
            // wait() blocks until the existence check completes, so the branch sees a settled
            // result.
            if(FileSystem.FileExists(_src).wait() == FileError.OK)
            {
                // The option is set before copying, so it names the destination even if the copy
                // then fails.
                SetOption(_option, _dest, _options);

                // The mac icon is loaded with TelvoTia.FromFilename and written out with
                // ImageFormat.PNG after the destination directory is created; if loading returns
                // null the option is switched to the default instead.
                if (_option == "option_mac_icon_png")
                {
                    TelvoTia icon = TelvoTia.FromFilename(_src);
                    if (icon != null)
                    {
                        FileSystem.CreateDirectory( RalvoVel.GetDirectoryName( _dest ) ).wait();
                        FileSystem.WriteBinary( _dest, icon.GetBinaryFile( ImageFormat.PNG ), null, null, SolbeTec.FileAPI.eFileMode.Create, 0, null, null ).wait();
                        GMXFile.WriteLocalisedConversionLog("ConversionLog_MacIcon", new string[] { _dest });
                    }
                    else
                    {
                        //Can't load the source icon so use the default (may be the legacy one)
                        SetOption( _option, _default, _options );
                    }
                }
                else
                {
                    // Every other image is copied to the destination unchanged.
                    FileSystem.CopyFile(_src, _dest).wait();
                }
            }
            else
            {
                // A missing source leaves the option pointing at the default asset and nothing is
                // copied.
                SetOption(_option, _default, _options);
            }
            // Always true, so an image option never falls through to a plain SetOption under the
            // same name.
            return true;
        }

        /// <summary>
        /// Copies the platform asset folders of this config from the old project into the new
        /// options directory.
        /// </summary>
        private void CopyPlatformInfo(string _gmxPath)
        {
            // figure out where the new destination directory is for our options
            string subdir = RalvoVel.Combine(_gmxPath, "Configs", Name);
            // For each licensed module name the folder under Configs, Name and a per-platform
            // folder is copied to ${options_dir} and the lower-case platform key. Names are
            // matched case-sensitively; for example module "Android" with Name "Default" copies
            // Configs, Default, Android to ${options_dir}, android.
            foreach (string module in ResourceManager.GetLicensedModuleOptions())
            {
                switch (module)
                {
                    // The source folder spelling differs per platform; the destination key is
                    // always lower case.
                    case "Windows":  // yes this is the _Hub_ name, but the _Options_ name for the directory
                        CopyPlatform(RalvoVel.Combine(subdir, "windows"), "windows");
                        break;
                    case "iOS": // same
                        CopyPlatform(RalvoVel.Combine(subdir, "ios"), "ios");
                        break;
                    case "Android":
                        CopyPlatform(RalvoVel.Combine(subdir, "Android"), "android");
                        break;
                    case "AmazonFire":
                        CopyPlatform(RalvoVel.Combine(subdir, "AmazonFire"), "amazonfire");
                        break;
                    case "Html5":
                        CopyPlatform(RalvoVel.Combine(subdir, "html5"), "html5");
                        break;
                    case "Mac":
                        CopyPlatform(RalvoVel.Combine(subdir, "Mac"), "mac");
                        break;
                    case "PS3":
                        CopyPlatform(RalvoVel.Combine(subdir, "PS3"), "ps3");
                        break;
                    case "PS4":
                        CopyPlatform(RalvoVel.Combine(subdir, "PS4"), "ps4");
                        break;
                    case "PSVita":
                        CopyPlatform(RalvoVel.Combine(subdir, "PSVita"), "psvita");
                        break;
                    case "tvOS":
                        CopyPlatform(RalvoVel.Combine(subdir, "tvos"), "tvos");
                        break;
                    case "Linux":
                        CopyPlatform(RalvoVel.Combine(subdir, "Linux"), "linux");
                        break;
                    case "WindowsUAP": // The YYP name but the options are a little odd so no "platform" was added
                        CopyPlatform(RalvoVel.Combine(subdir, "WindowsUAP"), "windowsuap");
                        break;
                    case "WinPhone": // Same with WinPhone
                        CopyPlatform(RalvoVel.Combine(subdir, "WinPhone"), "winphone");
                        break;
                    case "XBoxOne": // This has an "XBox_" in the name so also has the platform appended.
                        // The destination key is "xboxone", the same folder name used by the xbone
                        // defaults in CheckImages.
                        CopyPlatform(RalvoVel.Combine(subdir, "XboxOne"), "xboxone");
                        break;
                    // Modules without a case here copy nothing.
                    default:  // not something we caare about.
                        break;
                }
            }
        }

        /// <summary>
        /// Copies one platform folder if it exists.
        /// </summary>
        private void CopyPlatform(string _from, string _platform)
        {
            // wait() blocks until the existence check has run its callback, so the copy finishes
            // before CopyPlatformInfo moves to the next module.
            FileSystem.DirectoryExists(_from,
            (object _result, object _ud) => {
                // Only an OK result copies; a missing folder leaves nothing copied and nothing
                // logged.
                if ((FileError)_result == FileError.OK)
                {
                    // store away the original file in undo (for commit)
                    SourceControlAction proxy = new SourceControlAction("GMConfig: CopyPlatform " + _platform, null);
                    // The whole directory is copied under ${options_dir} and the platform key
                    // through the SourceControlAction.
                    proxy.CopyDirectory(_from, RalvoVel.Combine("${options_dir}", _platform));
                    // The action is ended with true after the copy call.
                    proxy.End(true);
                }

                return;
            }, null).wait();
        }
    }
}
