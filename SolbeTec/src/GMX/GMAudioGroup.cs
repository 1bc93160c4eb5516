/*
 * Reads an audio group's name from an XML node's "name" attribute and binds it to an audio group
 * controller in the main options' audio settings. If the name is "audiogroup_default" and that
 * group already exists, the existing controller is reused. Otherwise a new group model is created,
 * named and appended to the options' group list. When the options have no audio settings or no
 * group list, the new controller is created but registered nowhere.
 */
using System.Linq;
using System.Xml;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.GMX
{
    sealed class GMAudioGroup : GMXResource
    {
        public int GroupIndex { get; private set; }

        public GMAudioGroup_Controller MvcAudioGroup { get; private set; }

        internal GMAudioGroup(int _groupIndex)
        {
            GroupIndex = _groupIndex;
        }

        internal void ReadFromXmlNode(XmlNode _node)
        {
            string checkMatch = string.Empty;
            // With no "name" attribute, the group name stays the empty string.
            foreach (XmlAttribute att in _node.Attributes)
            {
                string str = att.Name;
                if(str == "name")
                    checkMatch = att.Value;
            }

            // Takes the first main-options resource; its audio options may be null, which the next
            // check handles.
            GMAudioOptions_Controller gmAudioOptions = ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>()[0].audio_options;
            if (gmAudioOptions != null && gmAudioOptions.audioGroups != null)
            {
                var defaultGroup = gmAudioOptions.audioGroups.FirstOrDefault(g => g.groupName == "audiogroup_default");
                if (checkMatch == "audiogroup_default" && defaultGroup != null)
                {
                    MvcAudioGroup = defaultGroup;
                }
                else
                {
                    MvcAudioGroup = IDE.ModelManager.CreateObject<GMAudioGroup_Model>("GMAudioGroup").controller;
                    MvcAudioGroup.groupName = checkMatch;
                    // Builds a fresh list with the new group at the end and assigns it back,
                    // instead of adding to the existing list in place.
                    gmAudioOptions.audioGroups = new System.Collections.Generic.List<GMAudioGroup_Controller>(gmAudioOptions.audioGroups)
                    {
                        MvcAudioGroup
                    };
                }
            }

            else
            {
                MvcAudioGroup = IDE.ModelManager.CreateObject<GMAudioGroup_Model>("GMAudioGroup").controller;
                MvcAudioGroup.groupName = checkMatch;
            }
        }
    }
}
