/*
 * Accepts any type implementing IUndoCommand; everything else is inherited from ConverterBase.
 */
using System;

namespace SolbeTec.Resources
{
  public class UndoConverter : ConverterBase
  {
    public override bool CanConvert(Type o)
    {
      return typeof(IUndoCommand).IsAssignableFrom(o);
    }
  }
}
