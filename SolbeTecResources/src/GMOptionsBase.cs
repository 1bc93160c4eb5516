/*
 * Base for project option resources, whose path and directory come from an OptionsPathFinder built
 * for the concrete subclass. Option file paths are stored relative to the options folder, or to a
 * config subfolder for config-specific values. The Get...Path helpers expand them again only while
 * the resource is Active; before that, values pass through as stored. Renaming or deleting a
 * config also moves or deletes the matching subfolder on disk, and CreateFromFile picks the
 * concrete type from a file's "resourceType".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMOptionsBase : ResourceBase
    {
        /// <summary>
        /// Built from GetType(), so each subclass resolves its own options name and folder.
        /// </summary>
        private readonly OptionsPathFinder pathFinder;

        public GMOptionsBase()
        {
            pathFinder = new OptionsPathFinder(GetType());
        }

        /// <summary>
        /// Sealed and ignores _name, so every options object's path is fixed by its type.
        /// </summary>
        public override sealed string GetPath(string _name = null)
        {
            return pathFinder.GetPath();
        }
        public override sealed string GetDirectory(string _name = null)
        {
            return pathFinder.GetDirectory();
        }

        public virtual bool IsDeprecated => false;

        /// <summary>
        /// Reads an options file (a path relative to the project folder) as the options type its
        /// "resourceType" names; null when the file can't be read or names no options type.
        /// </summary>
        public static GMOptionsBase CreateFromFile(string _projectDir, string _relPath)
        {
            string path = FileIO.PathCombine(_projectDir, _relPath);
            try
            {
                string json = FileIO.ReadTextFile(path);
                if (json == null) return null;
                // Only "resourceType" is read at this stage; a missing key gives null, and so a
                // null result below.
                string typeName = Newtonsoft.Json.Linq.JObject.Parse(json).Value<string>("resourceType");
                System.Type type = typeName == null ? null : SerialiseInfo.GetMetaData(typeName)?.type;
                // The metadata type must derive from GMOptionsBase, so a file naming any other
                // resource kind yields null rather than an object of the wrong type.
                if (type == null || !typeof(GMOptionsBase).IsAssignableFrom(type)) return null;
                // The whole text is then deserialised again as that concrete type; parse errors
                // thrown along the way land in the catch below.
                return Newtonsoft.Json.JsonConvert.DeserializeObject(json, type, JSONSerialiseInfo.DefaultSettings) as GMOptionsBase;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowDebugInfo("Could not read options " + path + ": " + e.Message);
                return null;
            }
        }
        private string OptionsName => pathFinder.OptionsName;
        private string GetConfigFolderPath(string _configName = null)
        {
            // An explicit config name wins over the project's current one. Null or "Default" keeps
            // the options directory itself; any other name, such as "Release", adds a subfolder of
            // that name.
            string configName = _configName ?? project?.config;
            string path = GetDirectory();
            if (configName != null && configName != "Default")
            {
                path = FileIO.PathCombine(path, configName);
            }
            path = FileIO.ResourceReferencePath(path);
            return path;
        }
        public string GetConfigFilePath(string _path = null)
        {
            string path = FileIO.PathCombine(OptionsPathFinder.UnexpandedPrefix, OptionsName); //"${options_dir}/" + optionsName
            string configName = project?.config;
            if (configName != null && configName != "Default")
            {
                path = FileIO.PathCombine(path, configName); //"${options_dir}/" + optionsName + "/" + configName
            }
            if(_path != null)
            {
                path = FileIO.PathCombine(path, _path); //"${options_dir}/" + optionsName + "/" + configName + "/"+ _path
            }
            path = FileIO.ResourceReferencePath(path);
            return path;
        }

        internal override bool ConfigRenamed(string _oldName, string _newName)
        {
            // The base result is returned whatever happens on disk. The folder is moved only when
            // the old one exists, and both paths are resolved under the project's folder.
            bool result = base.ConfigRenamed(_oldName, _newName);
            string projectDir = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
            string oldConfigFolderPath = FileIO.PathCombine(projectDir, GetConfigFolderPath(_oldName));
            if (FileIO.CheckFolderExists(oldConfigFolderPath))
            {
                string newConfigFolderPath = FileIO.PathCombine(projectDir, GetConfigFolderPath(_newName));
                FileIO.MoveFolder(oldConfigFolderPath, newConfigFolderPath);
            }
            return result;
        }

        internal override bool ConfigDeleted(string _configName)
        {
            // Works like ConfigRenamed: the base call runs first, then the config's subfolder is
            // removed if it exists.
            bool result = base.ConfigDeleted(_configName);
            string projectDir = FileIO.FolderName(ProjectInfo.GetProjectPath(project));
            string configFolderPath = FileIO.PathCombine(projectDir, GetConfigFolderPath(_configName));
            if (FileIO.CheckFolderExists(configFolderPath))
            {
                FileIO.DeleteFolder(configFolderPath);
            }
            return result;
        }

        /// <summary>
        /// True only while SetConfigOptionPath is inside SetConfigValueAndThrowChange, so code
        /// reached from that call can tell a path being set apart from other changes.
        /// </summary>
        public bool SettingOption { get; private set; }
        protected void SetConfigOptionPath(string _value, ref string _toSet, [CallerMemberName] string _property = null)
        {
            // When the resource isn't Active, the raw value is stored with no normalising and no
            // change notification; the other path helpers likewise pass values through then.
            if (ResourceState.Active != State)
            {
                _toSet = _value;
                return;
            }
            _value = FileIO.ResourceReferencePath(_value);
            if (_value.StartsWith(OptionsPathFinder.UnexpandedPrefix))
            {
                string configFilePath = GetConfigFilePath();
                if (_value.StartsWith(configFilePath))
                {
                    // Example: with GetConfigFilePath() returning P, the value "P/icons/a.png" is
                    // stored as "icons/a.png"; the +1 drops the separator after P. Values under
                    // the prefix but outside the current config's folder are kept whole.
                    _value = _value.Substring(configFilePath.Length + 1); //remove the 'GetConfigFilePath()' prefix so only the relative file path remains
                }
            }
            SettingOption = true;
            SetConfigValueAndThrowChange(_value, ref _toSet, true, _property);
            SettingOption = false;
        }
        protected void SetOptionPath(string _value, ref string _toSet, [CallerMemberName] string _property = null)
        {
            if (ResourceState.Active != State)
            {
                _toSet = _value;
                return;
            }
            _value = FileIO.ResourceReferencePath(_value);
            // Unlike SetConfigOptionPath, no prefix is stripped, and the change goes through
            // SetValueAndThrowChange rather than the config variant.
            SetValueAndThrowChange(_value, ref _toSet, _property);
        }

        protected string GetOptionPath(string _value, [CallerMemberName] string _property = null)
        {
            if(ResourceState.Active != State)
            {
                return _value == null ? string.Empty : FileIO.ResourceReferencePath(_value);
            }
            else if (string.IsNullOrEmpty(_value) || _value.StartsWith(OptionsPathFinder.BaseUnexpandedPrefix) || _value.StartsWith(OptionsPathFinder.UnexpandedPrefix))
            {
                return FileIO.ResourceReferencePath(_value);
            }
            else
            {
                // A bare relative value is put under the options folder: "icon.png" becomes
                // prefix/OptionsName/icon.png before normalising.
                return FileIO.ResourceReferencePath(OptionsPathFinder.UnexpandedPrefix + "/" + OptionsName + "/" + _value);
            }
        }

        protected string GetConfigOptionPath(string _value, [CallerMemberName] string _property = null)
        {
            if (ResourceState.Active != State)
            {
                return _value == null ? string.Empty : FileIO.ResourceReferencePath(_value);
            }
            
            // configOption records which config the value was taken from; it stays null when the
            // unresolved _value is used, which keeps any config folder out of the path.
            string configOption = null;
            string val = _value;
            if (ConfigValues != null)
            {
                string fromConfig = project?.config;
                if (fromConfig == config)
                {
                    val = _value;
                    configOption = config;
                }
                else
                {
                    Dictionary<string, string> configProps;
                    // With no entry for the current config, parent configs are tried in turn until
                    // one has entries or the root, project.configs.name, is reached; the root
                    // itself is not looked up.
                    if (!ConfigValues.TryGetValue(fromConfig, out configProps))
                    {
                        while(fromConfig != project.configs.name)
                        {
                            if(ConfigValues.TryGetValue(fromConfig, out configProps))
                            {
                                break;
                            }
                            fromConfig = project.GetConfigParent(fromConfig);
                        }
                    }

                    
                    string options;
                    if (configProps != null && configProps.TryGetValue(_property, out options))
                    {
                        // Wrapping the stored text in a one-property JSON object and parsing it
                        // turns JSON escapes, such as a doubled backslash, into the plain string.
                        val = JToken.Parse("{\"" + _property + "\" : \"" + options + "\"}").Value<string>(_property);
                        configOption = fromConfig;
                    }
                    else
                    {
                        // The config with entries lacked this property, so the walk continues from
                        // it through its parents until one defines it, again stopping at the root;
                        // if none does, _value is used with no config folder.
                        while(fromConfig != project.configs.name)
                        {
                            if(ConfigValues.TryGetValue(fromConfig, out configProps) && configProps.TryGetValue(_property, out options))
                            {
                                val = JToken.Parse("{\"" + _property + "\" : \"" + options + "\"}").Value<string>(_property);
                                configOption = fromConfig;
                                break;
                            }
                            fromConfig = project.GetConfigParent(fromConfig);
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(val) || val.StartsWith(OptionsPathFinder.BaseUnexpandedPrefix) || val.StartsWith(OptionsPathFinder.UnexpandedPrefix))
            {
                return FileIO.ResourceReferencePath(val);
            }
            else
            {
                var path = OptionsPathFinder.UnexpandedPrefix + "/" + OptionsName;
                // Example: config "Release" and value "a.png" give
                // prefix/OptionsName/Release/a.png; a value from "Default", or with no config,
                // gets no config segment.
                if (!string.IsNullOrEmpty(configOption) && configOption != "Default")
                {
                    path += "/" + configOption;
                }
                path += "/" + val;
                path = FileIO.ResourceReferencePath(path);
                return path;
            }
        }

        public Dictionary<string,object> GetPropertyDict()
        {
            // Public properties marked DataMember are read through their getters into a map keyed
            // by property name.
            var props = this.GetType().GetProperties().Where((_prop) => _prop.IsDefined(typeof(DataMemberAttribute), false));
            var ret = new Dictionary<string, object>();
            foreach (var prop in props)
            {
                var name = prop.Name;
                var val = prop.GetMethod.Invoke(this, null);
                ret[name] = val;
            }
            return ret;
        }
        public override bool NameMustBeUnique()
        {
            // Options objects may share names, so no uniqueness is required.
            return false;
        }
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            // A file saved under a different version marks the project dirty.
            if (loadedVersion != version)
            {
                _project.SetDirty();
            }
        }
    }
}
