using System;

namespace SolbeTec.GUI.Layout
{
    /// <summary>
    /// Makes gadgets of a registered type for the layout loader, through the type's constructor
    /// without arguments.
    /// </summary>
    public static class AlbeRen
    {
        public static object CreateInstance(Type _type)
        {
            return Activator.CreateInstance(_type);
        }
    }
}
