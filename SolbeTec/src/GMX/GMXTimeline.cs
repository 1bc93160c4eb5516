/*
 * Imports one GMX timeline. The model is registered first; then each entry with a non-empty event
 * becomes a moment, and that event's code is written to its own file. Listeners are told once,
 * after all entries, that momentList changed.
 */
namespace SolbeTec.GMX
{
    using FileAPI;
    using MVC;
    using MVCFormat;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using Core.Utils;

    internal class GMXTimeline : GMXResource
    {
        internal override string GetResFileExt()
        {
            return (".timeline.gmx");
        }
        
        internal override void ReadFromXml(XmlDocument _doc, GMXFile _gmx)
        {
            GMTimeline_Model res = IDE.ModelManager.CreateObject<GMTimeline_Model>("GMTimeline");
            res.name = ValidateResourceName(this.Name);

            res.momentList = new List<GMMoment_Model>();
            ResourceManager.ResourceImported(res, ResourceTreePath, ResourceIndex);

            foreach (XmlNode moment in _doc.SelectNodes("/timeline/entry"))
            {
                int stepnumb = Convert.ToInt32(moment.SelectSingleNode("step").InnerText);
                XmlNode eventnode = moment.SelectSingleNode("event");

                // An entry with an empty event produces no moment and no code file.
                if (string.IsNullOrEmpty(eventnode.InnerText))
                {
                    continue;
                }

                // The code path is keyed by timeline id and step, so two entries with the same
                // step resolve to the same file.
                string filename = ResourceManager.GetTimelineCodePath(res.id, stepnumb, null);
                string resouce;
                
                GMEvent_Model evn = GMEvent.ReadFromXmlNode(eventnode, _gmx, filename, res.id, out resouce);
                evn.enumb = stepnumb;
                GMMoment_Model moment_ = IDE.ModelManager.CreateObject<GMMoment_Model>("GMMoment");
                moment_.moment = stepnumb;
                moment_.evnt = evn;
                res.momentList.Add(moment_);
                // The directory is created before writing, because the code path may sit in
                // folders that do not exist yet.
                FileSystem.CreateDirectory(RalvoVel.GetDirectoryName(filename), null, null).wait();
                FileSystem.WriteText(filename, resouce, null, null, eFileMode.Create, 0, null, null).wait();
            }
            res.Throw_OnChange("momentList");
        }
    }
}
