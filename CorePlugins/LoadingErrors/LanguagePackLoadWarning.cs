/*
 * Abstract base for warnings at the Language level, carrying an optional item that defaults to
 * null.
 */
namespace CorePlugins.LoadingErrors
{
    public abstract class LanguagePackLoadWarning : BundleLoadWarning
    {
        public override eWarningLevel WarningLevel => eWarningLevel.Language;

        public string LanguageItem { get; set; } = null;

    }
}
