/*
 * Upload contract: Upload returns success, ContentStreamReadingStatus reports Ok or Interrupted,
 * and the content factory can be swapped.
 */
namespace SolbeTec.Plugins.CorePlugins.Build;

public enum ContentStreamReadingStatus {
    Ok,
    Interrupted
}

public interface IUploadGameStrategy
{
    ContentStreamReadingStatus ContentStreamReadingStatus { get; }
    IContentFactory ContentFactory { get; set; }
    bool Upload();
}
