using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI.Gadgets.Cards
{
    /// <summary>
    /// Interface used to allow a card panel to abstractly create child gadgets
    /// </summary>
    public interface IDynamicGadgetCreator<TGadget> where TGadget : GUIBase
    {
        /// <summary>
        /// Return the number of gadgets the dynamic gadget creator wants to create
        /// </summary>
        int GetCount();

        /// <summary>
        /// Called to create a single child gadget (without the creator having to manually manage them). This is done
        /// behind the scenes.
        /// </summary>
        /// <param name="index"> The index of the gadget to create </param>
        /// <returns> The gadget that was created </returns>
        TGadget Create(int index);
    }
}
