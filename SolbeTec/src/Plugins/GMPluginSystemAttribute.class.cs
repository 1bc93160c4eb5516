/*
 * Describes a module by name, display name, description and function list. The internal
 * constructor takes the display name and description from a ModuleName attribute on the given
 * type. Without that attribute it falls back to the text after the last dot of the type's name and
 * an empty description.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins
{
    public class Module
    {
        public string Name;
        public string PlainName;
        public string Description;
        public List<Function> Functions;
		
		public Module(){}

        public Module(string _name)
        {
            Name = _name;
        }

        internal Module(Type _t, string _name, List<Function> _functions)
        {
            Name = _name;
            Functions = _functions;
            
			if (Attribute.IsDefined(_t, typeof(ModuleName)))
            {
				var _attr = (ModuleName)Attribute.GetCustomAttribute(_t, typeof(ModuleName));

					PlainName = _attr.plainname;
                    Description = _attr.description;
            } else {
				var _namespace = _t.ToString();
				// For "A.B.Mod" the last dot is at index 3, so the substring starts at 4 and gives
				// "Mod"; with no dot, -1 + 1 = 0 keeps the whole string.
				int lastDotIndex = _namespace.LastIndexOf('.') + 1;
				_namespace = _namespace.Substring(lastDotIndex);

				PlainName = _namespace;
                Description = "";
			}
        }
    
    }
}
