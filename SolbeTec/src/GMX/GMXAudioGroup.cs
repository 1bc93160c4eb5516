/*
 * Turns one audio group XML element into an audio group controller, reusing the existing default
 * group when the name matches it and otherwise creating a new group appended to the main options'
 * group list. The constructor only records the index; MvcAudioGroup stays null until
 * ReadFromXmlNode runs.
 */
using System.Xml;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using System.Linq;

namespace SolbeTec.GMX
{
    internal class GMXAudioGroup : GMXResource
    {
        // properties
        public int GroupIndex { get; private set; }
        public GMAudioGroup_Controller MvcAudioGroup { get; private set; }

        // constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GMXAudioGroup"/> class.
        /// </summary>
        /// <param name="_groupIndex"> The group index in the audio manager. </param>
        internal GMXAudioGroup(int _groupIndex)
        {
            GroupIndex = _groupIndex;
        }

        // read from xml
        internal void ReadFromXmlNode(XmlNode _node)
        {
	        // Stays empty when no name attribute exists.
	        var name = string.Empty;

	        // search for attributes (name)
	        foreach (XmlAttribute attribute in _node.Attributes)
	        {
		        if (attribute.Name == "name")
			        name = attribute.Value;
	        }

	        // Expects at least one main options controller to be registered, since the first entry
	        // is read directly.
	        var audioMasterGroup =
		        ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>()[0].audio_options;

	        // With no group list to join, the new group is created but registered nowhere.
	        if (audioMasterGroup == null || audioMasterGroup.audioGroups == null)
	        {
		        MvcAudioGroup =
			        IDE.ModelManager.CreateObject<GMAudioGroup_Model>("GMAudioGroup")
				        .controller;
		        MvcAudioGroup.groupName = name;
		        return;
	        }

			var defaultAudioGroup = audioMasterGroup.audioGroups.FirstOrDefault(g => g.groupName == "audiogroup_default");

			// Only the default name reuses a controller; any other name creates a new group even
			// if one with that name already exists.
			if (name == "audiogroup_default" && defaultAudioGroup != null)
		        MvcAudioGroup = defaultAudioGroup;
	        else
	        {
		        MvcAudioGroup =
			        IDE.ModelManager.CreateObject<GMAudioGroup_Model>("GMAudioGroup")
				        .controller;
		        MvcAudioGroup.groupName = name;
		        // The list is replaced by a copy with the new group at the end instead of being
		        // changed in place.
		        audioMasterGroup.audioGroups = new System.Collections.Generic.List<GMAudioGroup_Controller>(audioMasterGroup.audioGroups) { MvcAudioGroup };
	        }
        }
    }
}
