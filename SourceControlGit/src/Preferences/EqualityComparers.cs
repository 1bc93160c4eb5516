/*
 * Compares the two credential record types by field content, not by reference, so they can serve
 * as the value comparer for DictionaryHelper.Equal. Two nulls are equal and a single null is not.
 * Each string field is compared with ordinary string equality, and hash codes combine the fields'
 * string hashes with XOR.
 */
using System.Collections.Generic;

using SolbeTec;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
    public class SSHEquals : EqualityComparer<SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.SSHCheck>
    {
        public override bool Equals(SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.SSHCheck _a, SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.SSHCheck _b)
        {
            if (null == _a && null == _b)
                return true;
            if (null == _a || null == _b)
                return false;

            // All three fields must match; the same key paths with a different password count as
            // different.
            if (_a.Password == _b.Password && _a.PrivateKeyPath == _b.PrivateKeyPath && _a.PublicKeyPath == _b.PublicKeyPath)
                return true;

            return false;
        }

        /// <summary>
        /// Reads each field directly, so it expects a non-null record with non-null fields, which
        /// the constructors set to empty strings.
        /// </summary>
        public override int GetHashCode(SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.SSHCheck o)
        {
            return (o.Password.GetHashCode() ^ o.PublicKeyPath.GetHashCode() ^ o.PrivateKeyPath.GetHashCode()).GetHashCode();
        }
    }

    public class UserPassEquals : EqualityComparer<SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.UserPassCheck>
    {
        public override bool Equals(SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.UserPassCheck _a, SolbeTec.Plugins.SourceControlGit.Preferences.AuthenticationBook.UserPassCheck _b)
        {
            if (null == _a && null == _b)
                return true;
            if (null == _a || null == _b)
                return false;

            // Both Username and Password must match.
            if (_a.Password == _b.Password && _a.Username == _b.Username)
                return true;

            return false;
        }

        public override int GetHashCode(AuthenticationBook.UserPassCheck o)
        {
            return (o.Password.GetHashCode() ^ o.Username.GetHashCode()).GetHashCode();
        }
    }


}
