/*
 * Callback signature for code that receives a file name.
 */
namespace SolbeTec.GUI.Gadgets
{
    public delegate void DocumentViewSet(string _fileName);
}
