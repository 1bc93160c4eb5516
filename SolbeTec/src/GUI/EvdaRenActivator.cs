using System;

namespace SolbeTec.GUI
{
    /// <summary>
    /// Creates instances of types found by reflection (gadgets, providers, option sets), through
    /// their parameterless constructor, public or not.
    /// </summary>
    public static class EvdaRenActivator
    {
        public static object CreateInstance(Type _type)
        {
            return Activator.CreateInstance(_type, true);
        }
    }
}
