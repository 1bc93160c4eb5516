/*
 * Loads room effect definitions from a project's JSON file into a process-wide dictionary keyed by
 * effect name, and turns them into layer property lists and inspector gadgets. LoadFilterEffects
 * reads the file and hands it to LoadEffect, which deserialises an EffectDef with its
 * GMEffectParam list, registers the shader for filters and sets each parameter's prop type.
 * CreateEffectProperties gives a layer one GMEffectProp per parameter element, filled with the
 * defaults. CreateLayerPropertyGadgets then builds labelled gadgets for those props through
 * CreatePropertyGadgets and wires each edit back to its prop as an undoable action.
 * VerifyFilterEffects drops definitions whose folder no longer exists, and every lookup reads the
 * same shared m_effectDefs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Graphics;

namespace SolbeTec.Resources
{
    public static class RoomEffectsManager
    {
 
        /// <summary>
        /// Relative path of the definition file, joined onto the project folder by
        /// LoadFilterEffects.
        /// </summary>
        const string kEffectDefFilename = @"datafiles\filterdef.json";
        /// <summary>
        /// Prefix for effect and parameter name keys; the same prefix is used for effect names,
        /// parameter names and panel labels in CreatePropertyGadgets.
        /// </summary>
        public const string kLocalisationPrepend = @"ROOM_EFFECTS_";
        public const string kLocalisationGroupPrepend = @"ROOM_EFFECT_GROUP_";
        public const string kLocalisationDescPrepend = @"ROOM_EFFECTS_DESC_";
        
        /// <summary>
        /// Shared registry of loaded definitions, keyed by EffectDef.name. LoadEffect keeps the
        /// first definition loaded under a name and refuses later ones with the same name.
        /// </summary>
        private static ConcurrentDictionary<string, EffectDef> m_effectDefs = new ConcurrentDictionary<string, EffectDef>();
        private static bool ms_featureEnabled = true;
        
        /// <summary>
        /// Parsed form of EffectDef.type: "filter" gives Filter, "effect" gives Effect, and
        /// anything else leaves None.
        /// </summary>
        public enum eEffectType
        {
            None,
            Filter,
            Effect
        }
        
        /// <summary>
        /// Parsed form of EffectDef.layertype. GetFilterEffectDefs treats None both as "no filter"
        /// when asked for it and as "fits any layer" on a definition.
        /// </summary>
        public enum eEffectLayerType
        {
            None,
            SingleLayer,
            EffectLayer
        }
        
        /// <summary>
        /// One effect definition as read from the JSON file; the lower-case string properties come
        /// from JSON and their setters derive the enum properties.
        /// </summary>
        public class EffectDef
        {
            public string name { get; set; }
            public string displayname { get; set; }
            private string m_strType { get; set; }
            public string type 
            { 
                get { return m_strType; }
                // Setting the string also sets EffectType. An unrecognised string leaves
                // EffectType unchanged, so a definition with an unknown type stays at None.
                set
                {
                    m_strType = value;
                    switch (value)
                    {
                        case "filter": EffectType = eEffectType.Filter; break;
                        case "effect": EffectType = eEffectType.Effect; break;
                    }
                }
            }

            [IgnoreDataMember]
            public eEffectType EffectType { get; private set; }

            private string mLayertype { get; set; }
            public string layertype 
            { 
                get { return mLayertype; }
                // "single" maps to SingleLayer and "effect" to EffectLayer; any other value leaves
                // EffectLayerType as it was, None by default.
                set
                {
                    mLayertype = value;
                    switch (value)
                    {
                        case "single": EffectLayerType = eEffectLayerType.SingleLayer; break;
                        case "effect": EffectLayerType = eEffectLayerType.EffectLayer; break;
                    }
                }
            }
            [IgnoreDataMember]
            public eEffectLayerType EffectLayerType { get; private set; }

            public GMEffectParam[] parameters { get; set; }
            
            /// <summary>
            /// Set by LoadEffect to the project folder the definition came from.
            /// VerifyFilterEffects and GetDefaultEffectTex both use it.
            /// </summary>
            [IgnoreDataMember]
            public string EffectFolder { get; set; }
            
            /// <summary>
            /// Returns the localisation key itself, not the translated text, and null when the
            /// language has no such key. For displayname "Blur" the key is ROOM_EFFECTS_Blur.
            /// </summary>
            [IgnoreDataMember]
            public string LocalisedEffectName
            {
                get
                {
                    var locName = kLocalisationPrepend + displayname;
                    return Language.HasString(locName)?locName:null;
                }
            }

            /// <summary>
            /// Same pattern as LocalisedEffectName, using the description prefix instead.
            /// </summary>
            [IgnoreDataMember]
            public string LocalisedEffectDesc
            {
                get
                {
                    var locName = kLocalisationDescPrepend + displayname;
                    return Language.HasString(locName) ? locName : null;
                }
            }

            /// <summary>
            /// Linear search by exact, case-sensitive parameter name; returns the first match or
            /// null when none matches.
            /// </summary>
            public GMEffectParam GetParam(string _name)
            {
                foreach (var prm in this.parameters)
                {
                    if (prm.name == _name) return prm;
                }

                return null;
            }
        }

        public enum eEffectParamType
        {
            None,
            Float,
            Sampler
        }
        
        public enum eEffectGadget
        {
            Default,
            Colour,
            BlendEnum,
            Checkbox,
            Dropdown,
        }
        
        /// <summary>
        /// One parameter of an effect. Its strings come from JSON and fix its value type and
        /// editing gadget, and it supplies defaults and ranges as typed arrays read from JSON
        /// tokens.
        /// </summary>
        public class GMEffectParam
        {
            public string name { get; set; }
            public string displayname { get; set; }
            
            private string m_strType;
            public string type 
            { 
                get { return m_strType; }
                // "float" gives Float and "sampler" gives Sampler. Any other string leaves
                // ParamType unchanged.
                set
                {
                    m_strType = value;
                    switch (value)
                    {
                        case "float": ParamType = eEffectParamType.Float; break;
                        case "sampler": ParamType = eEffectParamType.Sampler; break;
                    }
                }
            }

            public float convertValueToTimeModulated { get; set; }

            /// <summary>
            /// Also settable directly, unlike the derived types on EffectDef.
            /// </summary>
            [IgnoreDataMember]
            public eEffectParamType ParamType { get; set; }

            private string m_strGadget;
            public string gadget
            {
                get { return m_strGadget; }
                // Maps the gadget string to GadgetType. Strings not listed leave it at Default,
                // which CreatePropertyGadgets turns into a slider, numeric box or sampler picker
                // according to ParamType.
                set
                {
                    m_strGadget = value;
                    switch (value)
                    {
                        case "colour": GadgetType = eEffectGadget.Colour; break;
                        case "blend_enum": GadgetType = eEffectGadget.BlendEnum; break;
                        case "checkbox": GadgetType = eEffectGadget.Checkbox; break;
                        case "dropdown": GadgetType = eEffectGadget.Dropdown; break;
                    }
                }
            }
            
            [DataMember]
            public bool useAlpha { get; set; }
            
            [DataMember]
            public string[] dropdown_values { get; set; }

            /// <summary>
            /// Always returns the prefixed key, without checking that the language holds it.
            /// </summary>
            [IgnoreDataMember]
            public string LocalisedParamName
            {
                get
                {
                    return kLocalisationPrepend + displayname;
                }
            }

            [IgnoreDataMember]
            public eEffectGadget GadgetType { get; set; }

            /// <summary>
            /// Set in LoadEffect: Colour for colour gadgets, Sampler for sampler parameters. Any
            /// other parameter keeps the enum's default.
            /// </summary>
            [IgnoreDataMember]
            public eEffectPropType PropType { get; set; }

            /// <summary>
            /// Number of float values the parameter holds; CreateEffectProperties makes one prop
            /// per element and CreatePropertyGadgets one slider or numeric box per element.
            /// </summary>
            public int elements { get; set; } = 1;

            /// <summary>
            /// A colour counts as one channel, since its four components are stored in a single
            /// prop. Any other parameter has one channel per element.
            /// </summary>
            public int NumChannels
            {
                get 
                { 
                    if (GadgetType == eEffectGadget.Colour)
                        return 1;
                    
                    return elements;
                }
            }

            public string group { get; set; }
            
            public string field { get; set; }

            public string[] fields { get; set; }
            
            /// <summary>
            /// Field labels for multi-element parameters. The fields array wins over the single
            /// field, so field "x" alone gives ["x"]. Null means no fields, and
            /// CreatePropertyGadgets then uses sliders instead of labelled numeric boxes.
            /// </summary>
            public string[] FieldNames
            {
                get
                {
                    if (fields != null)
                    {
                        return fields;
                    }
                    if (this.field != null)
                    {
                        return new string[] {this.field};
                    }
                    
                    return null;
                }
            }

            /// <summary>
            /// Default, min and max are kept as raw JSON tokens, each either a scalar or an array,
            /// and are read through GetTypedArray.
            /// </summary>
            public int arraysize { get; set; } = 0;
            public JToken defaults { get; set; } = null;
            public JToken @default { get; set; } = null;
            public JToken min { get; set; } = null;
            public JToken max { get; set; } = null;
            /// <summary>
            /// Pipe-separated sampler options parsed by LoadEffect into samplerRepeat and
            /// samplerFilter.
            /// </summary>
            public string options { get; set; } = null;
            [IgnoreDataMember] public bool samplerRepeat { get; set; } = false;
            [IgnoreDataMember] public bool samplerFilter { get; set; } = false;

            /// <summary>
            /// "default" takes priority over "defaults" when both are present.
            /// </summary>
            public T[] GetDefaultVals<T>() => GetTypedArray<T>(@default ?? defaults);
            /// <summary>
            /// Returns the default for one channel, typed by gadget and parameter type.
            /// </summary>
            public object GetDefaultValue(int _channel) {
                // A colour needs at least four floats. With default [1,0,0,0.5] and useAlpha false
                // this returns Colour(1,0,0,1); with only three values it falls back to white.
                if (GadgetType == eEffectGadget.Colour)
                {
                    var clrVals = GetDefaultVals<float>();
                    if (clrVals != null && clrVals.Length >= 4)
                    {
                        float a = useAlpha ? clrVals[3] : 1f;
                        return new Colour(clrVals[0], clrVals[1], clrVals[2], a);
                    }
                    
                    return Colour.White; // use default
                }
                // A sampler default is a texture name; ".png" is appended, so "noise" becomes
                // "noise.png".
                if (ParamType == eEffectParamType.Sampler)
                {
                    return @default.Value<string>() + ".png";
                }

                // Floats are indexed by channel. With default [0.2,0.4], channel 1 gives 0.4 and
                // channel 2 gives 0f; a scalar default 0.5 gives 0.5 for channel 0 only.
                var floatArr = GetDefaultVals<float>();
                if (floatArr != null && _channel < floatArr.Length)
                {
                    return floatArr[_channel];
                }

                return 0f;
            }
            public T[] GetMinVals<T>() => GetTypedArray<T>(min);
            public T[] GetMaxVals<T>() => GetTypedArray<T>(max);
            
            /// <summary>
            /// Turns a JSON token into an array: an array token yields all its values, a scalar
            /// yields a one-element array, and null yields null. A conversion failure is written to
            /// the console and also gives null, so callers must handle null.
            /// </summary>
            private T[] GetTypedArray<T>(JToken token)
            {
                if (token == null)
                    return null;

                T[] values = null;
                try
                {
                    if (token.Type == JTokenType.Array)
                    {
                        values = token.Values<T>().ToArray();
                    }
                    else
                    {
                        values = new []{token.Value<T>()};
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"GetTypedArray: {e.Message}");
                }
                return values;
            }
        }

        /// <summary>
        /// Queried through the IDE on every access. When it is off, CreatePropertyGadgets
        /// deactivates the panels it builds.
        /// </summary>
        public static bool FeatureEnabled => IDE.IsFeatureEnabled(@"filt+fx");

        /// <summary>
        /// Does nothing when the project has no definition file; otherwise the whole file is passed
        /// to LoadEffect as one definition.
        /// </summary>
        public static void LoadFilterEffects(string _projectFolderPath)
        {
            var filePath = FileIO.PathCombine(new[] { _projectFolderPath, kEffectDefFilename });
            if (FileIO.CheckFileExists(filePath))
            {
                string json = FileIO.ReadTextFile(filePath);
                LoadEffect(json, filePath, _projectFolderPath);
            }
        }

        /// <summary>
        /// Drops every definition whose EffectFolder no longer exists. Keys are collected first and
        /// removed in a second pass.
        /// </summary>
        public static void VerifyFilterEffects()
        {
            List<string> itemsToRemove = new List<string>();
            foreach (var effectDefsKey in m_effectDefs)
            {
                if (FileIO.CheckFolderExists(effectDefsKey.Value.EffectFolder) == false)
                {
                    itemsToRemove.Add(effectDefsKey.Key);
                }
            }

            foreach (var remove in itemsToRemove)
            {
                m_effectDefs.Remove(remove, out var _);
            }
        }

        /// <summary>
        /// Deserialises one definition, registers it and returns it. Returns null when parsing
        /// throws, after logging it as critical, and also when a definition with the same name is
        /// already loaded, so the first one loaded stays in place.
        /// </summary>
        private static EffectDef LoadEffect(string _json, string _defFilename, string _folderPath)
        {
            try
            {
                var effectDef = JsonConvert.DeserializeObject<EffectDef>(_json);
            
                if (effectDef != null)
                {
                    lock (m_effectDefs)
                    {
                        if (m_effectDefs.ContainsKey(effectDef.name))
                            return null;
                    }
                    
                    // Recorded before registration so folder-relative lookups such as
                    // GetDefaultEffectTex work as soon as the definition is visible.
                    effectDef.EffectFolder = _folderPath;
                    
                    // Only filters have a compiled shader, loaded under the effect's name from the
                    // path built by RalvoVel.Combine from the folder, "datafiles" and name plus
                    // ".fxb". A missing shader is logged but the definition is still registered.
                    if (effectDef.EffectType == eEffectType.Filter)
                    {
                        string shaderPath = RalvoVel.Combine(_folderPath, "datafiles", effectDef.name + ".fxb");
                        if (FileIO.CheckFileExists(shaderPath))
                            ShaderManager.Load(effectDef.name, shaderPath);
                        else
                        {
                            Log.WriteLine(eLog.Critical, "missing shader for effect {0}", shaderPath);
                        }
                    }

                    // Derives each parameter's prop type and sampler flags. For options
                    // "repeat|filter" both samplerRepeat and samplerFilter become true; unknown
                    // tokens are ignored.
                    foreach (var param in effectDef.parameters)
                    {
                        if (param.GadgetType == eEffectGadget.Colour)
                        {
                            param.PropType = eEffectPropType.Colour;
                        }

                        if (param.ParamType == eEffectParamType.Sampler)
                        {
                            param.PropType = eEffectPropType.Sampler;

                            if (param.options != null)
                            {
                                string[] opts = param.options.Split('|');
                                for (int i = 0; i < opts.Length; i++)
                                {
                                    if (opts[i] == "repeat") param.samplerRepeat = true;
                                    else if (opts[i] == "filter") param.samplerFilter = true;
                                }
                            }
                            
                        }
                    }

                    // Indexer assignment, so a definition added between the earlier check and here
                    // would be replaced.
                    lock (m_effectDefs)
                    {
                        m_effectDefs[effectDef.name] = effectDef;
                    }
                }

                return effectDef;
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "Error parsing effect definition {0}: {1}", _defFilename, e.Message);
            }

            return null;
        }

        /// <summary>
        /// With None every definition is returned. Otherwise definitions matching the requested
        /// layer type are returned, plus those with no layer type, so asking for SingleLayer also
        /// yields effects whose layertype was absent or unrecognised.
        /// </summary>
        public static IEnumerable<EffectDef> GetFilterEffectDefs(eEffectLayerType _layerType = eEffectLayerType.None)
        {
            if (_layerType == eEffectLayerType.None)
            {
                return m_effectDefs.Values;
            }
            
            return m_effectDefs.Values.Where(_ef => _ef.EffectLayerType == eEffectLayerType.None || _ef.EffectLayerType == _layerType);
        }

        /// <summary>
        /// Scans the values for an exact name match rather than looking up the key; returns null
        /// when nothing matches.
        /// </summary>
        public static EffectDef GetEffectDef(string _effectName)
        {
            return m_effectDefs.Values.FirstOrDefault(_ef => _ef.name == _effectName);
        }

        /// <summary>
        /// Builds the full path of the first sampler parameter's default texture: its default name
        /// plus ".png" under the effect folder's "datafiles". Returns null when the effect is
        /// unknown or has no sampler parameter.
        /// </summary>
        public static string GetDefaultEffectTex(string _effectName)
        {
            EffectDef effectDef = GetEffectDef(_effectName);
            string texDefault = null;
            if (effectDef != null)
            {
                var pSampler = effectDef.parameters?.FirstOrDefault(_p => _p.ParamType == eEffectParamType.Sampler);
                if (pSampler != null)
                {
                    string texName = pSampler.@default.Value<string>();
                    texName += ".png";
                    texDefault = RalvoVel.Combine(effectDef.EffectFolder, "datafiles", texName);
                }
            }

            return texDefault;
        }
        
        /// <summary>
        /// Replaces the layer's properties with fresh defaults for the named effect and sets its
        /// effectType. An unknown effect name still sets effectType but leaves an empty property
        /// list.
        /// </summary>
        public static void CreateEffectProperties(IEffectLayer _layer, string effectName)
        {
            EffectDef effectDef = GetEffectDef(effectName);
            ResourceList<GMEffectProp> resList = new ();
            if (effectDef != null)
            {
                foreach (var prm in effectDef.parameters)
                {
                    GMEffectProp resourceData = null;
                    
                    if (prm.ParamType == eEffectParamType.Float)
                    {
                        var defaultVals = prm.GetDefaultVals<float>();

                        // A colour becomes one Colour prop holding the string form of its default
                        // colour.
                        if (prm.gadget == "colour")
                        {
                            var colorVal = prm.GetDefaultValue(0) as Colour;
                            resourceData = new GMEffectProp(eEffectPropType.Colour, prm.name, colorVal.ToString());
                            resList.Add(resourceData);
                        }
                        else
                        {
                            // Other floats get one Real prop per element, all with the parameter's
                            // name. CreatePropertyGadgets later picks the i-th prop with that name
                            // for element i, so this order matters. An elements value below 1
                            // still makes one prop.
                            int numArrElements = Math.Max(1, prm.elements);

                            for (int index = 0; index < numArrElements; index++)
                            {
                                string propName = prm.name;
                                resourceData = new GMEffectProp(eEffectPropType.Real, propName, prm.GetDefaultValue(index).ToString());
                                resList.Add(resourceData);
                            }
                        }
                    }
                    else if (prm.ParamType == eEffectParamType.Sampler)
                    {
                        // texture mapping
                        string defaultName = prm.@default?.Value<string>();
                        resourceData = new GMEffectProp(eEffectPropType.Sampler, prm.name, defaultName);
                        resList.Add(resourceData);
                    }
                    
                }
            }

            _layer.properties = resList;
            _layer.effectType = effectName;
        }

        /// <summary>
        /// Builds the inspector gadgets for a layer and binds each one to its prop. Returns null
        /// when the layer has no properties, and also when its effect has no known definition.
        /// </summary>
        public static List<GUIBase> CreateLayerPropertyGadgets(IEffectLayer _layer, IWindowInterface iwin)
        {        
            if (_layer?.properties == null || _layer.properties.Any() == false)
            {
                return null;
            }
            
            List<EffectGadgetInfo> gadgetInfo;
            var gadgets = CreatePropertyGadgets(_layer.effectType, iwin, _layer.properties, out gadgetInfo);
            
            foreach (var ginfo in gadgetInfo)
            {
                var gadget = ginfo.gadget;
                var prop = ginfo.prop;
                
                if (gadget != null && prop!= null)
                {
                    // Sampler gadgets bind to the prop object directly. Slider is tested before
                    // IInputGadget, so sliders always take the slider branch.
                    if (gadget is EffectGadget_Sampler)
                    {
                        gadget.BindModelObject(prop);
                    }
                    else if (gadget is SolbeTec.GUI.Gadgets.Slider)
                    {
                        Slider sliderGadget = gadget as Slider;
                        
                        sliderGadget.Tag = prop;
                        sliderGadget.ValueFromString(prop.value);
                        // A slider writes back only when the drag completes, and only when the
                        // string differs from the stored value, so no undo step is recorded for an
                        // unchanged value.
                        sliderGadget.OnSliderChangeComplete.DoEveryTime(_fVal =>
                        {
                            string strValue = _fVal.ToString();
                            if (strValue != prop.value)
                            {
                                UndoManager.DoUndoableAction("Effect prop value change", prop, () => { prop.value = strValue; });
                            }
                        });
                    }
                    else if (gadget is IInputGadget)
                    {
                        IInputGadget inputGadget = gadget as IInputGadget;
                        if (inputGadget != null && prop != null)
                        {
                            gadget.Tag = prop;
                            inputGadget.ValueFromString(prop.value);
                            inputGadget.OnValueChanged.DoEveryTime(_value =>
                            {
                                // A checkbox reports "true" or "false", but the prop stores "1" or
                                // "0"; any value other than "true" in any case becomes "0".
                                if (gadget is SolbeTec.GUI.Gadgets.CheckBox)
                                {
                                    _value = "true".Equals(_value, StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                                }
                                
                                if (_value != prop.value)
                                {
                                    UndoManager.DoUndoableAction("Effect prop value change", prop, () => { prop.value = _value; });
                                }
                            });
                        }
                    }
                }
                
            }

            return gadgets;
        }

        /// <summary>
        /// Builds one labelled panel per gadget, or per pair of field gadgets, in parameter order.
        /// Grouped parameters go under a collapsible category panel per group, and each created
        /// gadget is listed in gadgetInfo with its prop for the caller to bind. Returns null when
        /// the effect or its parameter list is missing.
        /// </summary>
        private static List<GUIBase> CreatePropertyGadgets(string effectName, IWindowInterface iwin, ResourceList<GMEffectProp> _properties, out List<EffectGadgetInfo> gadgetInfo)
        {
            gadgetInfo = new List<EffectGadgetInfo>();
            EffectDef effectDef = GetEffectDef(effectName);
            if (effectDef?.parameters == null)
            {
                return null;
            }

            // add properties
            List<GUIBase> gadgets = new List<GUIBase>();

            // groupPanels finds the category for a group name; providePadding keeps categories in
            // creation order for the final spacing pass; panelsInOrder collects every new panel so
            // it can be deactivated.
            Dictionary<string, InspectorCategoryPanel> groupPanels = new Dictionary<string, InspectorCategoryPanel>();
            List<InspectorCategoryPanel> providePadding = new List<InspectorCategoryPanel>();
            List<LabeledInspectorPanel> panelsInOrder = new List<LabeledInspectorPanel>();

            LabeledInspectorPanel lastPanel = null;

            foreach (var prm in effectDef.parameters)
            {
                var minVals = prm.GetMinVals<float>();
                var maxVals = prm.GetMaxVals<float>();
                var defaultVals = prm.GetDefaultVals<float>();
                // Parameters with field names get labelled numeric boxes that can share panels;
                // the others get sliders, one panel each.
                bool showFields = prm.FieldNames?.Any() == true;
                string prmGroup = prm.group;
                
                List<GMEffectProp> resourcedList = null;
                if (_properties != null)
                {
                    // Every prop carrying this parameter's name, in list order; multi-element
                    // floats have one per element, as made by CreateEffectProperties.
                    resourcedList = _properties.Where(_p => _p.name == prm.name).ToList();
                }

                var property = resourcedList != null && resourcedList.Any() ? resourcedList[0] : null;
                
                List<GUIBase> createdGadgets = new List<GUIBase>();
                
                switch (prm.GadgetType)
                {
                    case eEffectGadget.Colour:
                    {
                        var colorBtn = new ColourSelectButton();
                        colorBtn.StyleName = "effects_colour_selector";
                        colorBtn.AllowAlphaChannel =  prm.useAlpha;
                        createdGadgets.Add((GUIBase)colorBtn);
                        gadgetInfo.Add(new EffectGadgetInfo(colorBtn, property, prm.name));
                    } break;
                    
                    case eEffectGadget.BlendEnum:
                    {
                        var blendEnum = new ComboBox();
                        blendEnum.StyleName = "inspector_enum";

                        // Items are keyed by eGMBlendMode name and tagged with its number, so
                        // bm_zero shows under ListBoxEnum_eGMBlendMode_bm_zero with tag "1".
                        var enumType = typeof(eGMBlendMode).Name;
                        foreach (var enumValue in Enum.GetValues(typeof(eGMBlendMode)))
                        {
                            int enumIndex = (int)enumValue;
                            string localiseKey = "ListBoxEnum_" + enumType + "_" + enumValue.ToString();
                            var lbl = new Label();
                            lbl.LocalisationCaption = localiseKey;
                            lbl.Tag = enumIndex.ToString();
                            blendEnum.SelectionListBox.AddListItem(lbl);
                        }

                        createdGadgets.Add((GUIBase)blendEnum);
                        gadgetInfo.Add(new EffectGadgetInfo(blendEnum, property, prm.name));
                    } break;
                    
                    case eEffectGadget.Dropdown:
                    {
                        var dropDown = new ComboBox();
                        dropDown.StyleName = "inspector_enum";

                        string[] dropValues = prm.dropdown_values;

                        // Item tags start at the first min value and count up. With min 2 and
                        // values ["a","b","c"] the tags are "2","3","4"; without min they start at
                        // 0.
                        int hackValueIndex = minVals != null && minVals.Length!=0 ? (int)minVals[0] : 0;
                        
                        if (dropValues != null)
                        {
                            foreach (var dropValue in dropValues)
                            {
                                // A value without a localised string is shown as its raw text.
                                string localiseKey = "ROOM_EFFECT_VALUE_" + dropValue;
                                var lbl = new Label();
                                if (Language.HasString(localiseKey))
                                {
                                    lbl.LocalisationCaption = localiseKey;                                    
                                }
                                else
                                {
                                    lbl.Caption = dropValue;
                                }

                                lbl.Tag = hackValueIndex.ToString();
                                dropDown.SelectionListBox.AddListItem(lbl);
                                ++hackValueIndex;
                            }
                        }

                        createdGadgets.Add((GUIBase)dropDown);
                        gadgetInfo.Add(new EffectGadgetInfo(dropDown, property, prm.name));
                    } break;
                    
                    case eEffectGadget.Checkbox:
                    {
                        var ckBox = new CheckBox();
                        ckBox.StyleName = "inspector_checkbox";
                        createdGadgets.Add((GUIBase)ckBox);
                        gadgetInfo.Add(new EffectGadgetInfo(ckBox, property, prm.name));
                    } break;
                    
                    default:
                    {
                        // Default-gadget parameters: samplers get a texture picker showing the
                        // effect's default texture, floats get one control per element.
                        if (prm.ParamType == eEffectParamType.Sampler)
                        {
                            var textureName = new EffectGadget_Sampler();
                            textureName.DefaultImagePath = GetDefaultEffectTex(effectName);
                            textureName.EffectType = effectDef?.EffectType ?? eEffectType.None;
                            createdGadgets.Add(textureName);
                            gadgetInfo.Add(new EffectGadgetInfo(textureName, property, prm.name));
                        }
                        else if (prm.ParamType == eEffectParamType.Float)
                        {
                            for (int i = 0; i < prm.elements; i++)
                            {
                                // Element i is bound to the i-th prop with this name, or to
                                // nothing when the layer has fewer props.
                                GMEffectProp elementProp = resourcedList != null && resourcedList.Count > i ? resourcedList[i] : null;

                                // Range defaults to 0..1 for each bound missing in the JSON.
                                float a_min = 0f;
                                float a_max = 1f;
                        
                                if (minVals != null && minVals.Length > i)
                                {
                                    a_min = minVals[i];
                                }

                                if (maxVals != null && maxVals.Length > i)
                                {
                                    a_max = maxVals[i]; 
                                }

                                float range = Math.Abs(a_max - a_min);

                                // The step is a fortieth of the range, capped at 1. Range 0..1
                                // gives 0.025; 0..10 gives 0.25; 0..100 gives 1; a zero range
                                // gives 1.
                                float autoStep = range != 0 ? Math.Min(range / 40f, 1f) : 1f;

                                // A step above 0.75 is raised to 1, so range 0..35 gives 0.875,
                                // which becomes 1.
                                if (autoStep > 0.75f)
                                {
                                    autoStep = Math.Max(autoStep, 1f);
                                }

                                // Rounded to three decimals, so range 0..0.1 gives 0.0025 rounded
                                // to 0.003 (or 0.002 under banker's rounding).
                                autoStep = (float)Math.Round(autoStep, 3);
                                
                                if (showFields)
                                {
                                    var numericInput = new NumericTextBox();
                                    numericInput.StyleName = "inspector_numeric_textbox_fill";
                                    numericInput.InputType = eNumericInputType.Real;
                                    numericInput.MinValue = a_min;
                                    numericInput.MaxValue = a_max;
                                    numericInput.StepIncrement = autoStep;

                                    
                                    createdGadgets.Add(numericInput);
                                    gadgetInfo.Add(new EffectGadgetInfo(numericInput, elementProp, prm.name, i));
                                }
                                else
                                {
                                    var slider = new Slider();
                                    slider.StyleName = "inspector_slider";
                                    slider.MinValue = a_min;
                                    slider.MaxValue = a_max;
                                    // Precision follows the step: 1 for steps of 1, 2 for steps
                                    // from 0.1; smaller steps keep the slider's own setting.
                                    if (autoStep >= 1f)
                                    {
                                        slider.SliderFloatPrecision = 1;
                                    }
                                    else if (autoStep >= 0.1f)
                                    {
                                        slider.SliderFloatPrecision = 2;
                                    }

                                    slider.MinDragIncrement = autoStep;
                                    slider.ClickIncrement = autoStep;
                                    createdGadgets.Add(slider);
                                    gadgetInfo.Add(new EffectGadgetInfo(slider, elementProp, prm.name, i));
                                }
                            }
                        }
                        
                    } break;
                }

                int idx = 0;
                foreach (var childGadget in createdGadgets)
                {
                    string localisationKey = kLocalisationPrepend + prm.displayname;
                    string displayName = prm.displayname;
                    // Several gadgets without fields get numbered labels: keys ending _0, _1 and
                    // names ending " 1", " 2".
                    if (createdGadgets.Count > 1 && showFields == false)
                    {
                        localisationKey = localisationKey + "_" + idx.ToString();
                        displayName = displayName + " " + (idx + 1).ToString();
                    }

                    LabeledInspectorPanel panel = null;
                    // A field gadget joins the previous panel while that panel has field content
                    // and fewer than two fields. The previous panel may belong to the preceding
                    // parameter.
                    if (showFields && lastPanel != null && lastPanel.HasFieldContent && lastPanel.NumFields < 2)
                    {
                        panel = lastPanel;
                    }

                    if (panel == null)
                    {
                        panel = new LabeledInspectorPanel();
                        panelsInOrder.Add(panel);
                        panel.LabelStyle = "inspector_panel_label_wrap";

                        if (Language.HasString(localisationKey))
                        {
                            panel.SetLocalisedNameAndTooltip(localisationKey, null);
                        }
                        else
                        {
                            panel.SetNameAndTooltip(displayName, null);
                            // A missing string is reported on the console, and the raw display
                            // name is used instead.
                            Console.WriteLine("Missing effect string: {0}", localisationKey);
                        }
                        
                        panel.StyleName = "inspector_category_first";
                    }

                    if (showFields)
                    {
                        string fieldLocale = string.Empty;
                        
                        // A gadget beyond the listed field names gets an empty field label.
                        if (idx < prm.FieldNames.Length)
                        {
                            fieldLocale = "ROOM_EFFECT_FIELD_" + prm.FieldNames[idx];
                        }
                        
                        panel.AddFieldContent(fieldLocale, childGadget, "inspector_field_panel_large_label");
                    }
                    else
                    {
                        panel.AddChildGadget(childGadget);
                    }

                    if (prmGroup != null)
                    {
                        // if the param is in a group, need to parent it under a category panel
                        InspectorCategoryPanel cat = null;
                        if (!groupPanels.TryGetValue(prmGroup, out cat))
                        {
                            cat = new InspectorCategoryPanel();
                            string localeGroup = kLocalisationGroupPrepend + prmGroup;
                            cat.SetLocalisedNameAndTooltip(localeGroup, null);
                            cat.IsExpanded = false;
                            // When the first group is created after ungrouped panels, the last of
                            // those gets 8 DPI-scaled pixels of bottom margin.
                            if (lastPanel != null && !groupPanels.Any())
                            {
                                lastPanel.MarginBottom = GUIMeasurement.DpiPixels(8);
                            }
                            groupPanels[prmGroup] = cat;
                            providePadding.Add(cat);
                            gadgets.Add(cat);
                        }

                        // Each new category is added to the result once; later panels of the group
                        // go into it rather than into gadgets.
                        cat.AddChildGadget(panel);
                    }
                    else
                    {
                        // regular labelled panel
                        gadgets.Add(panel);
                    }

                    // Remembered for panel sharing and group spacing, whether or not the panel was
                    // reused.
                    lastPanel = panel;

                    ++idx;
                }
            }

            if (!FeatureEnabled)
            {
                foreach (var p in panelsInOrder)
                {
                    p.SetDeactivated(true, true);
                }
            }

            
            // Every category except the last gets 12 DPI-scaled pixels below its last stacked
            // gadget.
            for (int i = 0; i < providePadding.Count - 1; i++)
            {
                // custom padding for accordion groups
                var endPanel = providePadding[i].StackedGadgets.LastOrDefault();
                if (endPanel != null)
                {
                    endPanel.MarginBottom = GUIMeasurement.DpiPixels(12);
                }
            }
            
            return gadgets;
        }

        /// <summary>
        /// Pairs a created gadget with the prop it edits, the parameter name and the element index;
        /// CreateLayerPropertyGadgets reads gadget and prop when binding.
        /// </summary>
        private class EffectGadgetInfo
        {
            public GUIBase gadget;
            public GMEffectProp prop;
            public string paramName;
            public int element;

            public EffectGadgetInfo(GUIBase _gadget, GMEffectProp _prop, string _paramName, int _element = 0)
            {
                gadget = _gadget;
                prop = _prop;
                paramName = _paramName;
                element = _element;
            }
        }

        /// <summary>
        /// Blend modes offered by the BlendEnum gadget, numbered from 1; the number is stored as
        /// the item tag and the name forms the localisation key.
        /// </summary>
        enum eGMBlendMode
        {
            bm_zero = 1,
            bm_one = 2,
            bm_src_color = 3,   // aka 'source'
            bm_inv_src_color = 4,
            bm_src_alpha = 5,
            bm_inv_src_alpha = 6,
            bm_dest_alpha = 7,
            bm_inv_dest_alpha = 8,
            bm_dest_color = 9,  // aka 'dest'
            bm_inv_dest_color = 10,
            bm_src_alpha_sat = 11
        }
    }
}
