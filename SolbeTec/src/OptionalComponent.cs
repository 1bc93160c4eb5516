using System;

namespace SolbeTec
{
  /// <summary>
  /// Marks a class as an optional component; ComponentName is what OptionalComponents matches
  /// when it looks the component up among the loaded assemblies.
  /// </summary>
  [AttributeUsage( AttributeTargets.Class )]
  internal class OptionalComponent : Attribute
  {
    public string ComponentName { get; private set; }

    public OptionalComponent( string _componentName )
    {
      ComponentName = _componentName;
    }
  }
}
