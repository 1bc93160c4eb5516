/*
 * Wraps a sequence canvas in a gadget built from the "CanvasWindow_Container" layout. The
 * constructor applies that layout and looks up its "canvas_container" child, and SetCanvas parents
 * the given canvas under it. Load, add-layout and save forward to LayoutManager's basic helpers
 * with this gadget as the target.
 */
using System.Xml;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Data;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

using SolbeTec.GUI.Gadgets.Sequences.Notes;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class SequenceCanvasContainer : GUIBase, IGadget
    {
        #region Members

        private GUIBase CanvasContainer;

        #endregion

        #region Constructor / Destructor

        public SequenceCanvasContainer()
        {
            LayoutID id = LayoutManager.RetrieveLayoutID("CanvasWindow_Container");
            // This calls the class's own AddLayout, which forwards to LayoutManager.BasicAddLayout
            // with a null layout instance ID.
            AddLayout(LayoutManager.RetrieveLayout(id), null);

            CanvasContainer = FindGadget("canvas_container");
        }


        #endregion

        #region New Methods

        public void SetCanvas(SequenceCanvas _canvas)
        {
            // If the layout had no canvas_container gadget, the canvas is not added anywhere.
            if(CanvasContainer == null) return;
            CanvasContainer.AddChildGadget(_canvas);
        }
        #endregion

        #region GUI Save / Load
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
        #endregion

    }

}
