namespace SolbeTec.Plugins.Attributes
{
    //input command level enum
    public enum eInputLevel
    {
        /// <summary>
        /// Values start at one, so zero is not a valid level.
        /// </summary>
        Global = 1,
        Window = 2,
        Local  = 3,
    }
}
