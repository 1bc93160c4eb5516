using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Styles
{
    /// <summary>
    /// Events about the skin: OnSkinReload when its files are read again, OnSkinChanged when
    /// another skin is chosen.
    /// </summary>
    public static class Skin
    {
        public static WeakEventStruct<EmptyCallback> OnSkinReload = new WeakEventStruct<EmptyCallback>();
        public static WeakEventStruct<EmptyCallback> OnSkinChanged = new WeakEventStruct<EmptyCallback>();
    }
}
