/*
 * Callback taking an XML document and its parent element, for saving project layout.
 */
using System.Xml;
using SolbeTec.Utils;

namespace SolbeTec.User.UserPrefs;

public delegate void SaveProjectLayout(XmlDocument _xmlDoc, System.Xml.XmlElement _parentNode);
