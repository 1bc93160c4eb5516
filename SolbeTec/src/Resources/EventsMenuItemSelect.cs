/*
 * Callback type that receives an event number, a sub-event number and the GMObject.
 */
namespace SolbeTec.Resources
{
    public delegate void EventsMenuItemSelect(int _eventNum, int _subEventNum, GMObject _object);
}
