/*
 * Abstract report that every load problem derives from: a level, a numeric code, an
 * error-or-warning flag, a message key and its argument array.
 */
namespace CorePlugins.LoadingErrors
{
    public abstract class BaseLoadWarning
    {
        public enum eWarningLevel
        {
            Assembly,
            Plugin,
            Language,
            Other
        }

        public abstract eWarningLevel WarningLevel { get; }

        public abstract uint ErrorCode { get; }

        public abstract bool IsError { get; }

        public abstract string ErrorMessage { get; }

        public abstract string[] ErrorArgs { get; }
    }
}
