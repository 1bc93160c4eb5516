/*
 * Overlay gadget that outlines a room view's rectangle, placed and sized from the view's xview,
 * yview, wview and hview in room gadget pixels.
 */
using SolbeTec.Core.Editor.PropertyEditors;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    class RoomEditor_View : RoomEditor_BoundOverlayGadget
    {
        public GMRView BoundView { get { return BoundObject as GMRView; } }

        /////////////////////////////////////////////////////////////////////////////////////////
        public RoomEditor_View() : base("room_view")
        {
            OnRender += RenderContent;

            StyleName = "room_editor_view";
        }

        /// <summary>
        /// The room gadget adjustment gives a pixel offset and a scale. For example, offset 0,
        /// scale 2, xview 10 and wview 320 give Left 20 and Width 640. A view that is not visible
        /// disables the gadget. With _layoutUpdate set, the parent is asked to update this gadget
        /// early.
        /// </summary>
        public override void UpdateProperties(bool _layoutUpdate)
        {
            var bindObj = BoundView;

            if (bindObj != null)
            {
                RequestDisabled = !bindObj.visible;

                //apply scale
                float scale;
                float colxpixoffset;
                float colypixoffset;
                GetRoomGadgetAdjustment(out colxpixoffset, out colypixoffset, out scale);

                Left = new GUIAlignmentInput((bindObj.xview+colxpixoffset) * scale, eGUIAlignmentMode.ePixel);
                Top = new GUIAlignmentInput((bindObj.yview + colypixoffset) * scale, eGUIAlignmentMode.ePixel);
                Width = new GUIAlignmentInput(bindObj.wview * scale, eGUIAlignmentMode.ePixel);
                Height = new GUIAlignmentInput(bindObj.hview * scale, eGUIAlignmentMode.ePixel);

                if (_layoutUpdate && parent != null)
                {
                    parent.EarlyUpdateGadget(this);
                }
            }
        }
    }
}
