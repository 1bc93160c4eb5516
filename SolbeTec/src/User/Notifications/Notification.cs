namespace SolbeTec.User.Notifications
{
    /// <summary>
    /// One notification of the notification button: its text (plain or localised), the command
    /// run when it is clicked, and how its pop-up shows (layout, DPI scaling, timeout, whether it
    /// shows even with pop-ups turned off).
    /// </summary>
    public class Notification
    {
        public string id;
        public string label;
        public string localisedLabel;
        public string[] localisedLabelArgs;
        public string localisedCategory;
        /// <summary>
        /// The command run (with param) when the notification is clicked; none when empty.
        /// </summary>
        public string command;
        public object[] param;
        public int timeoutMs;
        public bool ignorePreference;
        public string layout;
        public bool useDpi = true;
        public bool unread = true;
    }
}
