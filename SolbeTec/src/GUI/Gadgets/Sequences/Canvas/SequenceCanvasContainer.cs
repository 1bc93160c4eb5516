/*
 * Gadget that loads the CanvasWindow_Container layout and hosts a SequenceCanvas inside its
 * canvas_container child gadget. Loading, adding layouts and saving are passed straight to the
 * LayoutManager's basic helpers.
 */
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class SequenceCanvasContainer : GUIBase, IGadget
    {
        GUIBase CanvasContainer;

        public SequenceCanvasContainer()
        {
            LayoutID templateID = LayoutManager.RetrieveLayoutID("CanvasWindow_Container");
            AddLayout(LayoutManager.RetrieveLayout(templateID), null);

            CanvasContainer = FindGadget("canvas_container");
        }

        public void SetCanvas(SequenceCanvas _canvas)
        {
            // If the layout has no canvas_container gadget, the canvas is silently not attached.
            if (CanvasContainer == null)
                return;

            CanvasContainer.AddChildGadget(_canvas);
        }

        public void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout<SequenceCanvasContainer>(this, _node, _layout);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
    }
}
