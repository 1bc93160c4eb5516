/*
 * Holds a font face name, a size and a ligature switch.
 */
namespace SolbeTec.GUI.Gadgets.Settings
{
  public sealed class FontFaceInfo
  {
    public string Face { get; set; }
    public int Size { get; set; }
    public bool UseLigatures { get; set; }
  }
}
