using System.Collections.Generic;

namespace SolbeTec.Application
{
    /// <summary>
    /// Program-wide values the target menus read.
    /// </summary>
    public static class AppConstants
    {
        /// <summary>
        /// Every target platform the IDE builds for (RuntimeTargets' list, a new copy each time).
        /// </summary>
        public static List<string> AllPlatforms => A.RuntimeTargets.GetTargetPlatforms();
    }
}
