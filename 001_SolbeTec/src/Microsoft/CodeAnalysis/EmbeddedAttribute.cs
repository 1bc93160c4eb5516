namespace Microsoft.CodeAnalysis
{
	// Instances of this attribute should not appear in metadata, instead ECMA-335 augmentation is emitted

	// FxCop doesn't know about Microsoft.CodeAnalysis.EmbeddedAttribute so it
	// doesn't know this is attribute type is used.
	internal sealed class EmbeddedAttribute : System.Attribute { }
}
