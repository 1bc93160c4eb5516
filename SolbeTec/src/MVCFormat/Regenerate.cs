/*
 * Defines an empty marker attribute that can only be placed on properties.
 */
using System;

namespace SolbeTec.MVCFormat
{
    [AttributeUsage(AttributeTargets.Property)]
    public class Regenerate : Attribute { }
}
