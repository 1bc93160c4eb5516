/*
 * Holds a game's name, id and project id, which are set once through the constructor. The private
 * setters keep other code from changing these values afterwards.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins.FXCore;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.Build
{
    public class GXGameInfo
    {
        public string name
        {
            get;
            private set;
        }
        public string id
        {
            get;
            private set;
        }
        public string projectId
        {
            get;
            private set;
        }
        /// <summary>
        /// Stores the three values as given, without checks, so any of them may be null.
        /// </summary>
        public GXGameInfo(string _name, string _id, string _projectId)
        {
            name = _name;
            id = _id;
            projectId = _projectId;
        }

    }
}
