using System;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;

namespace DalroMex.Feather.Config
{
    /// <summary>
    /// A collection of metadata for Feather lint messages, including a Preferences.Prefs object,
    /// and type getters and setters for a given LintDatabase object
    /// </summary>
    public sealed class LintMessageMetadata
    {
        private readonly PropertyInfo typeProperty;
        private readonly LintDatabase lintDatabase;

        public string Code { get; }

        /// <summary>
        /// The message text: the language packs' text under the code's localisation key when they hold one,
        /// otherwise the English description; looked up on first use after InvalidateLocalization.
        /// </summary>
        public string Message => localisedMessage ??= Localise();

        private readonly string message;
        private readonly string localisationKey;
        private string localisedMessage;

        /// <summary>
        /// The severity type of this particular lint message
        /// </summary>
        public LintType Type
        {
            // Type reads and writes through reflection on the given database. A change therefore
            // lands on that LintDatabase instance, not on this object.
            get
            {
                return (LintType)typeProperty.GetValue(lintDatabase);
            }
            set
            {
                typeProperty.SetValue(lintDatabase, value);
            }
        }

        private LintMessageMetadata(string code, string message, string localisationKey, PropertyInfo typeProperty, LintDatabase lintDatabase)
        {
            Code = code ?? throw new ArgumentNullException(nameof(code));
            this.message = message ?? throw new ArgumentNullException(nameof(message));
            this.localisationKey = localisationKey;
            this.typeProperty = typeProperty ?? throw new ArgumentNullException(nameof(typeProperty));
            this.lintDatabase = lintDatabase ?? throw new ArgumentNullException(nameof(lintDatabase));
        }

        /// <summary>
        /// Drops the looked-up text, so the next use reads the language packs again.
        /// </summary>
        public void InvalidateLocalization()
        {
            localisedMessage = null;
        }

        private string Localise()
        {
            if (string.IsNullOrEmpty(localisationKey))
                return message;

            // The packs' text reads like the description, "GMxxxx - message"; a missing string comes back as
            // the language's not-found text, and then the description stands.
            string text = SolbeTec.Core.Utils.Language.GetString(localisationKey);
            int splitDashIndex = text.IndexOf('-');
            if (!text.StartsWith(Code) || splitDashIndex == -1)
                return message;
            return text[(splitDashIndex + 1)..].TrimStart();
        }

        public static LintMessageMetadata FromPropertyInfo (PropertyInfo info, LintDatabase lintDatabase)
        {
            if (info == null) { throw new ArgumentNullException(nameof(info)); }
            if (lintDatabase == null) { throw new ArgumentNullException(nameof(lintDatabase)); }

            Prefs prefsAttribute = info.GetCustomAttribute<Prefs>();

            // Properties without a Prefs attribute are not lint messages, so the caller gets null
            // rather than an exception.
            if (prefsAttribute == null)
            {
                return null;
            }

            // The description must contain a dash. The message is the text after the first dash
            // with leading spaces trimmed, so "X - Unused variable" gives "Unused variable". A
            // description with no dash throws.
            int splitDashIndex = prefsAttribute.description.IndexOf('-');
            if (splitDashIndex == -1)
            {
                throw new InvalidOperationException($"Description on property {info.Name} was not in the expected format");
            }

            return new LintMessageMetadata(
                prefsAttribute.full_name,
                prefsAttribute.description[(splitDashIndex + 1)..].TrimStart(),
                prefsAttribute.localised_description,
                info,
                lintDatabase
            );
        }
    }
}
