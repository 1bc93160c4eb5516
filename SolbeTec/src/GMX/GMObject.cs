/*
 * Turns a parsed .object.gmx document into an object model. First it adds this instance to the
 * shared GMXFile.Objects list and registers the model, then it fills the model from each child
 * element of the root. The sprite, parent and mask names and the depth are kept on this instance
 * instead of on the model. The code for each event is written to its own file as the events are
 * read. After parsing, change notifications are raised for the two lists, because they were filled
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;


namespace SolbeTec.GMX
{
    /// <summary>
    /// A class to represent a resource in a .gmx project file.
    /// </summary>
    internal sealed class GMObject : GMXResource
    {
        /// <summary>
        /// Holds the depth element's value, which is never copied onto the model in this method.
        /// </summary>
        public int ImportedDepth { get; private set; }
        public string SpriteName { get; private set; }
        public string ParentName { get; private set; }
        public string MaskName { get; private set; }

        internal override string GetResFileExt()
        {
            return ".object.gmx";
        }

        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            // The instance is added to the shared list before any parsing, so it stays listed even
            // if a later element throws.
            GMXFile.Objects.Add(this);

            GMObject_Model obj = IDE.ModelManager.CreateObject<GMObject_Model>("GMObject");
            obj.name = ValidateResourceName(Name);
            obj.eventList = new List<GMEvent_Model>();

            // The model is registered before its fields are filled, unlike in the path import, so
            // the later changes are made on a model that is already registered.
            ResourceManager.ResourceImported(obj, ResourceTreePath, ResourceIndex);

            foreach (XmlNode node in _doc.SelectNodes("/object/*"))
            {
                string propName = node.Name;
                switch (propName)
                {
                    case "spriteName":
                        // Only the name is recorded; the numeric spriteIndex, parent and mask
                        // elements are ignored.
                        SpriteName = node.InnerText;
                        break;
                    case "spriteIndex":
                        break;
                    case "solid":
                        obj.solid = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "visible":
                        obj.visible = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "depth":
                        ImportedDepth = Convert.ToInt32(node.InnerText);
                        break;
                    case "persistent":
                        obj.persistent = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "parentName":
                        ParentName = node.InnerText;
                        break;
                    case "parent":
                        break;
                    case "maskName":
                        MaskName = node.InnerText;
                        break;
                    case "mask":
                        break;
                    case "events":
                        {
                            foreach (XmlNode xml in node.SelectNodes("event"))
                            {
                                String creationCode;

                                // Each event's code comes back through creationCode and is not
                                // kept on the event model.
                                GMEvent_Model @event = GMEvent.ReadFromXmlNode(xml, _gmx, null, obj.id, out creationCode);
                                obj.eventList.Add(@event);
                                //save event code here
                                string path = ResourceManager.GetObjectCodePath(obj.id, @event.view);

                                // The code path depends on both the object id and the event's
                                // view, so each event gets a separate file; the directory is
                                // created and waited on before the write.
                                FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(path)).wait();
                                FileSystem.WriteText(path, creationCode).wait();
                            }
                        }
                        break;
                    case "PhysicsObject":
                        obj.physicsObject = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "PhysicsObjectSensor":
                        obj.physicsSensor = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "PhysicsObjectShape":
                        obj.physicsShape = Convert.ToInt32(node.InnerText);
                        break;
                    case "PhysicsObjectDensity":
                        // Floats are parsed with the invariant culture, so "0.5" reads the same
                        // way under a locale whose decimal separator is a comma.
                        obj.physicsDensity = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectRestitution":
                        obj.physicsRestitution = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectGroup":
                        obj.physicsGroup = Convert.ToInt32(node.InnerText);
                        break;
                    case "PhysicsObjectLinearDamping":
                        obj.physicsLinearDamping = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectAngularDamping":
                        obj.physicsAngularDamping = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectFriction":
                        obj.physicsFriction = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    case "PhysicsObjectAwake":
                        obj.physicsStartAwake = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "PhysicsObjectKinematic":
                        obj.physicsKinematic = GMXHelper.GetBoolean(node.InnerText);
                        break;
                    case "PhysicsShapePoints":
                        {
                            // Each occurrence of this element replaces any earlier list instead of
                            // adding to it.
                            obj.physicsShapePoints = new List<GMPoint_Model>();
                            foreach (XmlNode point in node.SelectNodes("point"))
                            {
                                // A point is written as "x,y"; "3,4" gives x 3 and y 4. Extra
                                // components are ignored, and fewer than two throw
                                // IndexOutOfRangeException.
                                string[] vec3 = point.InnerText.Split(new [] { ',' });
                                GMPoint_Model v = IDE.ModelManager.CreateObject<GMPoint_Model>("GMPoint");
                                v.x = float.Parse(vec3[0], CultureInfo.InvariantCulture.NumberFormat);
                                v.y = float.Parse(vec3[1], CultureInfo.InvariantCulture.NumberFormat);

                                obj.physicsShapePoints.Add(v);
                            }
                        }
                        break;
                    default:
                        // Unrecognised elements are logged and skipped, so an unknown tag never
                        // stops the import.
                        GMXHelper.LogUnknownNode("GMObject", node);
                        break;
                }
            }

            // The lists were assigned and filled directly, so these calls tell listeners that they
            // changed.
            obj.Throw_OnChange("eventList");
            obj.Throw_OnChange("physicsShapePoints");
        }
    }

}
