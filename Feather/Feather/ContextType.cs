/*
 * Enumerates GML code contexts: script, function, struct, object, event, timeline, moment, room or
 * instance creation code and enum, with None as 0.
 */
namespace DalroMex.Feather
{
    public enum ContextType
    {
        None = 0,
        Script = 1,
        Function = 2,
        Struct = 3,
        Object = 4,
        Event = 5,
        Timeline = 6,
        Moment = 7,
        RoomCreationCode = 8,
        InstanceCreationCode = 9,
        Enum = 10,
    }
}
