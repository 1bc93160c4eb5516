/*
 * Describes one built-in function as read from the spec XML: its name, parameters, return type and
 * flags. After deserialization, FinalizeSpec must run before MinArguments and MaxArguments hold
 * anything but zero. It derives both from the parameter list, using -1 as the maximum for a
 * variable argument count. The return type is parsed from its string on first use and cached, and
 * ToCodeCompItem turns the entry into a lowercased code-completion item.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using DalroMex.Feather.Rule.Compiler;
using FendaRen;

namespace DalroMex.Feather.GML
{
    public sealed class GMLSpecFunction : IGMLHideableItem
    {
        [XmlAttribute]
        public string Name { get; set; }
        
        public string Description { get; set; }
        
        [XmlIgnore]
        public int MinArguments { get; private set; }
        
        [XmlIgnore]
        public int MaxArguments { get; private set; }

        [XmlElement("Parameter")]
        public System.Collections.Generic.List<GMLSpecFunctionParameter> Parameters { get; set; }

        [XmlAttribute]
        public bool Deprecated { get; set; }

        /// <summary>
        /// Parsed from ReturnTypeAsString on first read and kept in returnType, so setting the
        /// string afterwards does not change the cached value.
        /// </summary>
        [XmlIgnore]
        public GmlCompositeType ReturnType => this.returnType ?? (this.returnType = GmlCompositeType.FromString(this.ReturnTypeAsString));
        private GmlCompositeType returnType;
        
        [XmlAttribute("ReturnType")]
        public string ReturnTypeAsString { get; set; }

        [XmlAttribute] 
        public GmlLocale Locale { get; set; }
        
        [XmlAttribute]
        public bool Pure { get; set; }
        
        [XmlAttribute]
        public string FeatureFlag { get; set; }

        /// <summary>
        /// This follows XmlSerializer's ShouldSerialize pattern: the Locale attribute is written
        /// only when it is not None.
        /// </summary>
        public bool ShouldSerializeLocale() => this.Locale != GmlLocale.None;
        
        /// <summary>
        /// Min counts every non-optional parameter. Max counts parameters until one named "..."
        /// appears, then stays -1. Example: (a, optional b, ...) gives Min 1 and Max -1, while (a,
        /// optional b) gives Min 1 and Max 2. Both are reset first, so repeated calls give the same
        /// result.
        /// </summary>
        internal void FinalizeSpec()
        {
            this.MinArguments = 0;
            this.MaxArguments = 0;
            
            for (int i = 0, count = this.Parameters.Count; i < count; i++)
            {
                var parameter = this.Parameters[i];
                
                if (!parameter.Optional)
                {
                    this.MinArguments++;
                }

                if (this.MaxArguments != -1)
                {
                    if (parameter.Name == "...")
                    {
                        this.MaxArguments = -1;
                    }
                    else
                    {
                        this.MaxArguments++;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public GmlType GetReturnRuntimeType()
        {
            return this.ReturnType.AsSingleOrDefault(eGmlType.ArgumentIdentity);
        }

        public static CodeCompItem ToCodeCompItem(GMLSpecFunction value)
        {
            if (value == null)
            {
                throw new System.ArgumentNullException(nameof(value));
            }

            // The signature is the parameter names joined by commas with no spaces, then
            // lowercased; parameters X and Y give "(x,y)".
            return new CodeCompItem(
                FendaRen.Config.eSymbolType.eFunction,
                value.Name,
                "(" + string.Join(",", value.Parameters.Select(x => x.Name)).ToLowerInvariant() + ")",
                value.ReturnType.ToString().ToLowerInvariant()
            );
        }
    }
}
