using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the attributed type is to be embedded in consuming projects.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <strong>This attribute is not intended to be used outside the scope of compiler-generated code.</strong>
    /// </para>
    /// </remarks>
    internal sealed class EmbeddedAttribute
        : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EmbeddedAttribute"/> class.
        /// </summary>
        public EmbeddedAttribute()
            : base()
        { }
    }
}
