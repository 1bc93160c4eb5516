/*
 * Converts a fixed array of fourteen built-in CLR types, from bool through the signed, unsigned
 * and floating-point types to string and DateTime, into YYType values once, in the registry's
 * static constructor. It exposes them publicly as a set and internally as a list kept in the
 * array's order.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using App.Diagnostics;

  public static class BasicTypesModule
  {
    public static FSharpSet<YYTypeModule.YYType> BasicTypes
    {
      get
      {
        return BasicTypeRegistry.BasicTypeSet;
      }
    }

    internal static FSharpList<YYTypeModule.YYType> BasicTypeList
    {
      get
      {
        return BasicTypeRegistry.BasicTypeList;
      }
    }
  }

namespace App.Diagnostics
{
  internal static class BasicTypeRegistry
  {
    internal static readonly FSharpSet<YYTypeModule.YYType> BasicTypeSet;

    internal static readonly FSharpList<YYTypeModule.YYType> BasicTypeList;

    static BasicTypeRegistry()
    {
      Type[] types = new Type[]
      {
        typeof(bool),
        typeof(char),
        typeof(sbyte),
        typeof(short),
        typeof(int),
        typeof(long),
        typeof(byte),
        typeof(ushort),
        typeof(uint),
        typeof(ulong),
        typeof(float),
        typeof(double),
        typeof(string),
        typeof(DateTime)
      };
      BasicTypeList = ListModule.OfArray(Array.ConvertAll(types, t => YYTypeModule.MakeYYType(t)));
      // Reads the list back through BasicTypesModule, so the list field must be assigned before
      // this line runs.
      BasicTypeSet = new FSharpSet<YYTypeModule.YYType>(BasicTypesModule.BasicTypeList);
    }
  }
}
