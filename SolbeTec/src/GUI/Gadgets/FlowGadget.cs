/*
 * Marks the gadget as accepting flow. On each focus-accept event it raises its own
 * OnFlowInputAccept event, so listeners hear when flow reaches it.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    public class FlowGadget : GUIBase
    {
        public WeakEventStruct<FlowInputAccept> OnFlowInputAccept = new WeakEventStruct<FlowInputAccept>();
        
        public FlowGadget(string _type)
            : base(_type)
        {
            AcceptsFlow = true;

            OnFocusAccept.DoEveryTime(AcceptFlow);
        }
        
        private void AcceptFlow()
        {
            OnFlowInputAccept.Throw();
        }

        public delegate void FlowInputAccept();
    }
}
