/*
 * Abstract load warning carrying a numeric code, a category, and a flag marking it as an error.
 */
using System;

namespace PluginWarningHandler
{
    public abstract class BaseLoadWarning
    {
        public abstract UInt32 ErrorCode { get; }

        public enum eWarningLevel { Assembly, PluginError, BundleError, Other }
        public abstract eWarningLevel WarningLevel { get; }

        public abstract bool IsError { get; }
    }
}
