/*
 * Holds one function parameter from the spec XML: its name, Optional and Coerce flags, the element
 * text as description, and a type parsed from the Type attribute. Optional parameters are left out
 * of the function's MinArguments, and the name "..." marks a variable count.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GML 
{
    public sealed class GMLSpecFunctionParameter
    {
        [XmlAttribute]
        public string Name { get; set; }
        
        /// <summary>
        /// Parsed from TypeAsString on first read and cached; ToRuntimeType returns this same
        /// cached value.
        /// </summary>
        [XmlIgnore]
        public GmlCompositeType Type => this.type ?? (this.type = GmlCompositeType.FromString(this.TypeAsString));
        
        private GmlCompositeType type;
        
        [XmlAttribute("Type")]
        public string TypeAsString { get; set; }
        
        [XmlAttribute]
        public bool Optional { get; set; }
        
        [XmlAttribute]
        public bool Coerce { get; set; }
        
        [XmlText]
        public string Description { get; set; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public GmlCompositeType ToRuntimeType()
        {
            return this.Type;
        }
    }
}
