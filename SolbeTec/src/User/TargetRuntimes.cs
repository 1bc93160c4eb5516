/*
 * Holds two public static delegate fields, one for supported target platforms and one for runtime
 * modules; both start null, so calling one before it is assigned throws NullReferenceException.
 */
using System.Collections.Generic;

namespace SolbeTec.User
{
    public static class TargetRuntimes
    {
        public delegate List<string> SupportedTargetPlatformDelegate();
        public static SupportedTargetPlatformDelegate SupportedTargetPlatforms;

        public delegate Dictionary<string, SupportedRuntimeModuleData> RuntimeModulesDelegate();
        public static RuntimeModulesDelegate SupportedRuntimeModules;
    }
}
