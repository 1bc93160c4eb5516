namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Formats the IDE's run clocks are shown in: TIME_FORMAT is the language key of the format a
    /// use time (TimeSpan) is written with, DATE_FORMAT the format of a save date (DateTime).
    /// </summary>
    public static class RuntimerGadget
    {
        public const string TIME_FORMAT = "Runtimer_TimeFormat";
        public const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
    }
}
