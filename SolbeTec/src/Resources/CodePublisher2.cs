
/*
 * Holds one settable ICodePublisher2Driver, shared process-wide and null until assigned.
 */
namespace SolbeTec.Resources
{
    public static class CodePublisher2
    {
        private static ICodePublisher2Driver _driver;
        public static ICodePublisher2Driver Driver { get => _driver; set => _driver = value; }

    }
}
