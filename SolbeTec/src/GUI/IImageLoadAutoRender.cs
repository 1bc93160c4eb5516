namespace SolbeTec.GUI
{
    /// <summary>
    /// Allows load completions to indicate that your window should be re-rendered.
    /// </summary>
    public interface IImageLoadAutoRender
    {
        /// <summary>
        /// Called regularly lined up with the processing of image load completions.
        /// If the image load completions match the image you want to display then return true so that the GUI can re-render.
        /// </summary>
        /// <param name="recentCompletions"></param>
        /// <returns></returns>
        bool ImageLoadCompletionRenderFilter(AsyncImageLoadCompletions recentCompletions);
    }
}
