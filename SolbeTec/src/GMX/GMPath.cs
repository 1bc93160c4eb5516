/*
 * Turns a parsed .path.gmx document into a path model. It reads the path settings and its list of
 * points from the root's child elements, then registers the finished model. The backroom element
 * is ignored, and unknown elements are logged.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;

using System.Globalization;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;


namespace SolbeTec.GMX
{
    /// <summary>
    /// A class to represent a resource in a .gmx project file.
    /// </summary>
    internal sealed class GMPath : GMXResource
    {
        internal override string GetResFileExt()
        {
            return ".path.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            GMPath_Model path = IDE.ModelManager.CreateObject<GMPath_Model>("GMPath");
            // The name is validated before any other field is set.
            path.name = ValidateResourceName(Name);

            foreach (XmlNode node in _doc.SelectNodes("/path/*"))
            {
                string propName = node.Name;
                switch (propName)
                {
                    case "kind":
                        // The integer elements are converted with Convert.ToInt32, so an empty or
                        // non-numeric value throws and stops the import.
                        path.kind = Convert.ToInt32(node.InnerText);
                        break;
                    case "closed":
                        path.closed = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "hsnap":
                        path.hsnap = Convert.ToInt32(node.InnerText);
                        break;
                    case "vsnap":
                        path.vsnap = Convert.ToInt32(node.InnerText);
                        break;
                    case "backroom":
                        //don't care.
                        break;
                    case "precision":
                        path.precision = Convert.ToInt32(node.InnerText);
                        break;
                    case "points":
                        {
                            // A second points element would replace the list built by the first
                            // one.
                            path.points = new List<GMPathPoint_Model>();
                            foreach (XmlNode point in node.SelectNodes("point"))
                            {
                                // Each point is written as "x,y,speed"; for example, "64,32,100"
                                // gives x 64, y 32 and speed 100. A point with fewer than three
                                // parts throws IndexOutOfRangeException.
                                string[] vec3 = point.InnerText.Split(new [] { ',' });
                                GMPathPoint_Model v = IDE.ModelManager.CreateObject<GMPathPoint_Model>("GMPathPoint");
                                v.x = float.Parse(vec3[0], CultureInfo.InvariantCulture.NumberFormat);
                                v.y = float.Parse(vec3[1], CultureInfo.InvariantCulture.NumberFormat);
                                v.speed = float.Parse(vec3[2], CultureInfo.InvariantCulture.NumberFormat);

                                path.points.Add(v);
                            }
                        }
                        break;
                    default:
                        GMXHelper.LogUnknownNode("GMPath", node);
                        break;
                }
            }

            // Registration comes last, so the model is registered only once it is fully populated;
            // if an exception is thrown earlier, nothing is registered.
            ResourceManager.ResourceImported(path, ResourceTreePath, ResourceIndex);
        }
    }
}
