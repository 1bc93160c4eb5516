/*
 * Declares a marker attribute with no members that can be applied only to methods.
 */
using System;

namespace SolbeTec
{
  [AttributeUsage( AttributeTargets.Method )]
  internal class OptionalComponentInit : Attribute
  {
  }
}
