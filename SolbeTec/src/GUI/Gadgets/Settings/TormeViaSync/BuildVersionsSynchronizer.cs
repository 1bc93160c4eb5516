/*
 * Keeps the adapter's next build version ahead of its current one after its guid is synchronised.
 * RememberStateBeforeSynchronization must run before the sync to record the old id, because
 * UpdateVersion branches on it; if it is never called, the old id is null and counts as empty.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Settings.TormeViaSync;
using SolbeTec.Plugins.Build;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public class BuildVersionsSynchronizer
    {
        private IGXOptionAccessor Adapter => context.Adapter;
        private BuildVersion currentVersion => Adapter.version;
        private BuildVersion nextVersion => Adapter.next_version;
        private string id => Adapter.guid;

        public bool UseUserNextVersionForNewGame { get; set; } = false;

        private string previousId;
        private readonly ITormeViaSettingsContext context;

        public BuildVersionsSynchronizer(ITormeViaSettingsContext context)
        {
            this.context = context;
        }

        public void RememberStateBeforeSynchronization()
        {
            previousId = id;
        }

        public void UpdateVersion()
        {
            // With no id there is nothing to update.
            if (IsNewProject())
            {
                return;
            }

            // If the project had no id before this sync, next becomes current incremented, unless
            // current is zero. Setting UseUserNextVersionForNewGame skips this branch, so a higher
            // user-set next version is kept.
            if (!UseUserNextVersionForNewGame && string.IsNullOrEmpty(previousId))
            {
                if (!currentVersion.IsZero)
                {
                    AssignNextVersionAsIncrement();
                }

                return;
            }

            // A next version above current is kept. If next equals current, for example, next is
            // set to an incremented copy of current.
            if (nextVersion > currentVersion)
            {
                return;
            }

            AssignNextVersionAsIncrement();
        }

        private void AssignNextVersionAsIncrement()
        {
            // Built from current so that Increment acts on a new instance and not on the adapter's
            // version.
            var version = new BuildVersion(currentVersion);
            version.Increment();
            Adapter.next_version = version;
        }

        private bool IsNewProject()
        {
            return string.IsNullOrEmpty(id);
        }
    }
}
