using System;

// The attributes and base class that data-contract libraries mark their types with. The generator
// matches them by short name only, so a library may declare its own copies.
namespace GMSCLibrary
{
    /// <summary>
    /// The deserialisation context; a GetTranslation method taking one of these receives the
    /// reader's user context.
    /// </summary>
    public abstract class GMSCDeserialiserBase
    {
    }

    /// <summary>Marks a [DataContract] carrier class whose GetTranslation() gives the translated type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GMSCTypeTranslatorAttribute : Attribute
    {
    }

    /// <summary>Marks a slot stored as a link: the link is written as the given carrier type.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class GMSCSymbolicLinkAttribute : Attribute
    {
        public GMSCSymbolicLinkAttribute(Type linkCarrierType)
        {
            LinkCarrierType = linkCarrierType;
        }

        public Type LinkCarrierType { get; }
    }

    /// <summary>Marks the property whose value tags the type in the file.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class GMSCTypeTagAttribute : Attribute
    {
    }

    /// <summary>Marks a type stored as the content of its sole [DataMember] slot.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class GMSCStepThroughAttribute : Attribute
    {
    }

    /// <summary>Marks a type whose parsed objects are handed to the reader once complete.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class GMSCNotifyCreatedAttribute : Attribute
    {
    }

    /// <summary>Marks a type that is pushed as the parent while its slots are read or written.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GMSCParentNodeAttribute : Attribute
    {
    }

    /// <summary>Marks a type whose StructWillEncode() is called before it is written.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class GMSCStructWillEncodeAttribute : Attribute
    {
    }

    /// <summary>Marks a type whose StructDidEncode() is called after it is written.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class GMSCStructDidEncodeAttribute : Attribute
    {
    }
}
