/*
 * Declares the source-control actions an implementation provides: repository setup and cloning,
 * staging, status, history, commits, reverts, conflict handling and diffs. Each call reports its
 * outcome as a bool.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils.SourceControl
{
    public interface ISourceControl
    {
        bool create(string _path);
        bool destroy(string _path);
        bool add(List<string> _target);
        bool clone(string _url, string _path);
        bool remove(List<string> _paths);
        bool status(List<string> _paths);
        /// <summary>
        /// Takes an explicit repository path alongside the paths to query, where the other overload
        /// takes only the paths.
        /// </summary>
        bool status(string repoPath, List<string> _paths);
        bool log(string _rev);
        bool commit(string _message);
        bool revert_paths(List<string> _paths);
        bool revert_revision(string _revision, List<string> _paths);

        /// <summary>
        ///  UI Methods
        /// </summary>
        bool isActive();

        /// <summary>
        ///  Merging Methods
        /// </summary>
        bool hasConflicts();
        bool isConflicted( string _path );
        /// <summary>
        /// useTheirs and useOurs each pick one side of a conflict for one file, while
        /// finalise_merge takes no file.
        /// </summary>
        bool useTheirs(string filename);
        bool useOurs(string filename);
        bool merge(string filename);
        bool finalise_merge();
        bool diff(string filename, string currentCommit);
    }
}
