using System;

namespace SolbeTec.Plugins.RoomEditor
{
  /// <summary>
  /// Marks the members of a snappable widget that make up its saved placement (orientation, desktop id and title).
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
  internal class EvdaRenBindingAttribute : Attribute
  {
  }
}
