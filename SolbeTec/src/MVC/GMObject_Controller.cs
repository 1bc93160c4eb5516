/*
 * Callback signature for picking an object event and sub-event number from a menu.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
    public delegate void EventsMenuItemSelect(int _eventNum, int _subEventNum, GMObject_Controller _object);
}
