/*
 * Saves and loads a gadget's layout as XML under a settable node name.
 */
using System.Xml;

namespace SolbeTec.User.UserPrefs;

public interface IGadgetLayoutInfo
{
	string XmlNodeName { get; set; }

	XmlElement SaveLayout(XmlDocument _xmlDoc, XmlElement _currentNode);

	XmlNode LoadLayout(XmlNode _currentNode);
}
