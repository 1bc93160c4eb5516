/*
 * Callback type that receives a single file name string and returns nothing.
 */
namespace SolbeTec.GUI.Gadgets.TextEditor
{
    public delegate void DocumentViewSet(string  _fileName);
}
