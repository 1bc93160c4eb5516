/*
 * Treats two versions as equal when their major, minor and build numbers match, so the revision
 * plays no part in Equals.
 */
using System;
using System.Collections.Generic;

namespace gmpm
{
    class ComparePacakageVersion : IEqualityComparer<Version>
    {
        public bool Equals(Version x, Version y)
        {
            return x.Major == y.Major && x.Minor == y.Minor && x.Build == y.Build;
        }

        public int GetHashCode(Version x)
        {
            return x.GetHashCode();
        }
    }
}
