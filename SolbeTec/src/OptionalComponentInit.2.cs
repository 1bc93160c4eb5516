/*
 * A marker attribute that can be placed only on methods and carries no data.
 */
using System;

namespace SolbeTec
{
    [AttributeUsage( AttributeTargets.Method )]
    internal class OptionalComponentInit : Attribute
    {
    }
}
