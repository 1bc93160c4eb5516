/*
 * Declares sealed marker attributes that carry no data. Each has only a parameterless constructor,
 * or in one case also a string constructor, and none stores anything. They differ only in the
 * targets their AttributeUsage allows, so reading code can learn no more than whether one is
 * present. AllowMultiple is never set, so each may appear at most once per target.
 */
using System;

namespace SmartAssembly.Attributes
{
    /// <summary>
    /// The only attribute here that carries further attributes of its own; it may be placed on
    /// classes, structs and fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field)]
    [DoNotObfuscate]
    [DoNotPrune]
    public sealed class DoNotCaptureAttribute : Attribute
    {
        public DoNotCaptureAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class DoNotCaptureVariablesAttribute : Attribute
    {
        public DoNotCaptureVariablesAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DoNotMoveAttribute : Attribute
    {
        public DoNotMoveAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DoNotMoveMethodsAttribute : Attribute
    {
        public DoNotMoveMethodsAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class DoNotObfuscateControlFlowAttribute : Attribute
    {
        public DoNotObfuscateControlFlowAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DoNotSealTypeAttribute : Attribute
    {
        public DoNotSealTypeAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class EncodeStringsAttribute : Attribute
    {
        public EncodeStringsAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class ObfuscateControlFlowAttribute : Attribute
    {
        public ObfuscateControlFlowAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReportExceptionAttribute : Attribute
    {
        public ReportExceptionAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public sealed class ReportUsageAttribute : Attribute
    {
        public ReportUsageAttribute()
        {
        }

        /// <summary>
        /// The featureName argument is accepted but not stored, so no value can be read back from
        /// the attribute.
        /// </summary>
        public ReportUsageAttribute(string featureName)
        {
        }
    }
}
