using DalroMex.Feather.GML.Lexer;
using System;
using SolbeTec.Resources;
using FendaRen;
using FendaRen.Config;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// Represents the declaration of a GML variable or function
    /// </summary>
    public sealed class GmlVariable
    {
        public string Identifier { get; }
        public GmlType Type { get; set; }
        public ResourceContext Context { get; }

        /// <summary>
        /// The token that declares this variable, where the compiler saw one.
        /// </summary>
        public Token Token { get; set; }

        public GmlVariable(string identifier, GmlType type, ResourceContext context)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("Identifier cannot be null or blank", nameof(identifier));
            }

            this.Identifier = identifier;
            this.Type = type;
            this.Context = context;
        }

        public GmlVariable(string identifier, ResourceContext context) : this(identifier, eGmlType.Undefined,
            context)
        {
        }

        /// <summary>
        /// Copies the type as well, so changing the copy's type leaves the original's unchanged.
        /// </summary>
        public GmlVariable(GmlVariable other) : this(other.Identifier, new GmlType(other.Type), other.Context)
        {
            this.Token = other.Token;
        }

        /// <summary>
        /// Converts this <see cref="GmlVariable"/> to a <see cref="CodeCompItem"/>
        /// for use with intellisense or other operations built for the code editor.
        /// </summary>
        /// <returns>This <see cref="GmlVariable"/> as a <see cref="CodeCompItem"/></returns>
        public CodeCompItem ToCodeCompItem()
        {
            return new CodeCompItem(eSymbolType.eVariable, this.Identifier, "", string.Join(",", new object[] { this.Type }).ToLowerInvariant());
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            return obj is GmlVariable other && Equals(other);
        }

        /// <summary>
        /// Hashes only the identifier, which is consistent with Equals since equal variables share
        /// an identifier.
        /// </summary>
        public override int GetHashCode()
        {
            return Identifier.GetHashCode();
        }

        public override string ToString()
        {
            return this.Identifier;
        }

        /// <summary>
        /// Equality needs both the same identifier and the same type; the owning context is
        /// ignored.
        /// </summary>
        private bool Equals(GmlVariable other)
        {
            return other.Identifier == this.Identifier && other.Type == this.Type;
        }
    }
}
