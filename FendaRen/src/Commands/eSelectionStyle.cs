/*
 * Two selection styles: none, or extending the current selection.
 */
using FendaRen.Commands;

namespace FendaRen.Commands
{
  public enum eSelectionStyle
  {
    None = 0,
    ExtendCurrentSelection
  }
}
