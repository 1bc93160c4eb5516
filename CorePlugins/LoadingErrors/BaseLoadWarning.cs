using CorePlugins.LoadingErrors;

namespace CorePlugins.LoadingErrors
{
    /// <summary>
    /// Root of every load error and warning. IsError decides whether loading stops, and
    /// WarningLevel gives the scope.
    /// </summary>
    public abstract class BaseLoadWarning
    {
        public enum eWarningLevel
        {
            Assembly,
            Plugin,
            Bundle,
            Language,
            Other,
        }
        public abstract uint ErrorCode { get; }
        public abstract eWarningLevel WarningLevel { get; }
        /// <summary>
        /// If IsError is true, the plugin will fail to load. If not, it will load but a warning will be shown.
        /// </summary>
        public abstract bool IsError { get; }
        public abstract string ErrorMessage { get; }
        public abstract string[] ErrorArgs { get; }

        /// <summary>
        /// For example an error with code 5 at Assembly level gives "Plugin Error 5: Assembly -
        /// &lt;text&gt;".
        /// </summary>
        public string GetErrorMessage(string localisedComponent)
        {
            return $"Plugin {(IsError? "Error" : "Warning")} {ErrorCode.ToString()}: {WarningLevel.ToString()} - {localisedComponent}";
        }
    }
}
