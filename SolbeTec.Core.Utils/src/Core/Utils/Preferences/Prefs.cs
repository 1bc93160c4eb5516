using System;
using System.Linq;
using System.Reflection;

namespace SolbeTec.Core.Utils.Preferences
{
    /// <summary>
    /// Parsed from an "exclusion:" first parameter, e.g. "exclusion:win.audio:Sound" gives Platform
    /// "win", Feature "audio", OverrideValue "Sound".
    /// </summary>
    public class ExclusionInfo
    {
        public string Feature;                                // This is the feature name that refers to a preference 'Group'
        public string Platform;                               // This is the platform that refers to a preference 'Group'
        public string OverrideValue;                          // The group to search for, instead of the pref's defined 'group'
    }

    /// <summary>
    /// Attribute describing one preference; the first gadget parameter may carry an "exclusion:" or
    /// "search:" directive that is consumed here and never reaches the gadget.
    /// </summary>
    public class Prefs : Attribute
    {
        private string m_fullname;
        public string full_name { get => m_fullname; internal set => SetName(value); }
        public bool Deprecated { get; protected set; } = false;
        public bool Hidden { get; protected set; } = false;
        public bool Visibile { get; set; }
        public string description { get; private set; }
        public string localised_description { get; private set; }
        public string inherited_from { get; internal set; }
        /// <summary>
        /// Any string other than an empty one counts as inherited, so a null inherited_from also
        /// reads as inherited.
        /// </summary>
        public bool isInherited  => inherited_from != "";
        public string name_space { get; internal set; }
        public string name { get; private set; }
        /// <summary>
        /// A preference declared without a gadget type takes it from its property once registered:
        /// a bool gets a check box, an int a number box, anything else a text box.
        /// </summary>
        public ePrefType GadgetType
        {
            get => m_typeless && ReturnType != null ? (ReturnType == typeof(bool) ? ePrefType.boolean : ReturnType == typeof(int) ? ePrefType.text_int : ePrefType.text_string) : m_gadgetType;
            private set => m_gadgetType = value;
        }
        private ePrefType m_gadgetType;
        private bool m_typeless;
        public object[] parameters { get; private set; }
        public object value { get; internal set; }
        public bool hasChild { get; internal set; }
        public bool isChild { get; internal set; }
        public int weighting { get; private set; }
        public eEncryptionApproach Encryption { get; private set; }
        public ExclusionInfo Exclusion { get; private set; } = null;
        public MethodInfo GetMethod { get; set; }
        public MethodInfo SetMethod { get; set; }
        public Type ReturnType { get; set; }
        public string FeatureFlag { get; set; }
        public string[] SearchTerms { get; set; }

        /// <summary>
        /// Weighting starts at int.MaxValue, so preferences built without an explicit weighting
        /// sort after any weighted ones.
        /// </summary>
        public Prefs(string _name, string _description, string _localised, string _featureFlag, ePrefType _gadget_type, params object[] _parameters)
        {
            full_name = _name;
            description = _description;
            localised_description = _localised;
            GadgetType = _gadget_type;
            weighting = int.MaxValue;
            hasChild = false;
            value = null;
            GetMethod = null;
            SetMethod = null;
            parameters = _parameters;
            FeatureFlag = _featureFlag;
            Visibile = true;

            // Check for preference exclusion parameters
            if (parameters.Length > 0)
            {
                // A non-string first parameter yields null here and is left in place for the
                // gadget.
                var paramStr = parameters[0] as string;
                if (string.IsNullOrEmpty(paramStr) == false) // Ensure the param is a string so we avoid a crash
                {
                    if (paramStr.StartsWith("exclusion:")) // Check for proper declaration
                    {
                        Exclusion = new ExclusionInfo();
                        // 10 is the length of "exclusion:"; text after a second ':' is the
                        // override, anything after a third is dropped.
                        var split1 = paramStr[10..].Split(':'); // Skip "exclusion:" on the front then chop the string at ':'

                        // Check to see if there is an exclusion search name OverrideValue
                        if (split1.Length > 1)
                            Exclusion.OverrideValue = split1[1]; // The 2nd half of the chopped string is added into our custom search Override data

                        // Only the first two dot-separated parts are kept, so "a.b.c" gives
                        // Platform "a" and Feature "b".
                        var split2 = split1[0].Split('.'); // Then chop the 1st half of split1 at '.' 
                        // If there is a split here, like "<platform>.<feature>", turn the split into two parts, <platform> and <feature>
                        if (split2.Length > 1)
                        {
                            Exclusion.Platform = split2[0];
                            Exclusion.Feature = split2[1];
                        }
                        else // If not add it to our ExclusionInfo as a feature, no <platform>
                            Exclusion.Feature = split2[0];

                        // Remove it from the parameters before it gets sent to the preference gadget
                        var newLength = parameters.Length - 1;
                        // Drops the directive so the gadget sees only its own parameters; one
                        // parameter in gives an empty array.
                        var newParameters = new object[newLength];
                        Array.Copy(parameters, 1, newParameters, 0, newLength);
                        parameters = newParameters;
                    }
                    else if (paramStr.StartsWith("search:"))
                    {
                        // Split always returns at least one element, so "search:" alone gives a
                        // single empty search term.
                        var split1 = paramStr[("search:".Length)..].Split(','); // Skip "search:" on the front then chop the string at ','
                        if (split1.Length > 0)
                            SearchTerms = split1;

                        // Remove it from the parameters before it gets sent to the preference gadget
                        parameters = parameters.Skip(1).ToArray();
                    }
                }
            }

            // Password gadgets are always marked for password encryption; other types keep the
            // enum default.
            if (_gadget_type == ePrefType.text_password)
                Encryption = eEncryptionApproach.Password;
        }

        /// <summary>
        /// Without a gadget type the preference is a boolean (every such use marks a bool).
        /// </summary>
        public Prefs(string _name, string _description, string _localised)
            : this(_name, _description, _localised, string.Empty, ePrefType.boolean)
        {
        }

        public Prefs(string _name, string _description, string _localised, ePrefType _gadget_type, params object[] _parameters)
            : this(_name, _description, _localised, string.Empty, _gadget_type, _parameters)
        {
        }

        /// <summary>
        /// The weighting is applied after the chained constructor, overriding its int.MaxValue
        /// default.
        /// </summary>
        public Prefs(string _name, int _weighting, string _description, string _localised, ePrefType _gadget_type, params object[] _parameters)
            : this(_name, _description, _localised, string.Empty, _gadget_type, _parameters)
        {
            weighting = _weighting;
        }

        public Prefs(string _name, int i = int.MaxValue, string description = "", string how = "")
            : this(_name, i, description, how, ePrefType.text_string)
        {
            m_typeless = true;
        }

        public Prefs(string _name, int _weighting, string _description, string _localised, string _feature_flag, ePrefType _gadget_type, params object[] _parameters)
            : this(_name, _description, _localised, _feature_flag, _gadget_type, _parameters)
        {
            weighting = _weighting;
        }

        /// <summary>
        /// Splits at the last dot: "a.b.c" gives namespace "a.b" and name "c"; a leading dot or no
        /// dot leaves the whole string as the name with an empty namespace.
        /// </summary>
        internal void SetName(string _full_name)
        {
            m_fullname = _full_name;
            int sep_idx = (_full_name.LastIndexOf("."));
            if (sep_idx <= 0)
            {
                name = _full_name;
                name_space = "";
            }
            else
            {
                name = _full_name[(sep_idx + 1)..];
                name_space = _full_name[..sep_idx];
            }
        }
    }
}
