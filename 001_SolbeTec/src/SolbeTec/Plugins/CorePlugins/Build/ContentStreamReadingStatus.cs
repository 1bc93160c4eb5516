/*
 * Two states for content stream reading: proceeding normally, or interrupted.
 */
namespace SolbeTec.Plugins.CorePlugins.Build
{
    public enum ContentStreamReadingStatus
    {
        Ok, 
        Interrupted
    }
}
