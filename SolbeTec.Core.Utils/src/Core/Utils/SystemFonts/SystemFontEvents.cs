/*
 * Holds one shared static WeakEventStruct for handlers of the argument-less SystemFontChanged
 * delegate.
 */
namespace SolbeTec.Core.Utils.SystemFonts
{
    public delegate void SystemFontChanged();
    public static class SystemFontEvents
    {
        public static WeakEventStruct<SystemFontChanged> OnSystemFontChanged = new WeakEventStruct<SystemFontChanged>();
    }
}
