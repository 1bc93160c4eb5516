/*
 * Stages of an OS drag-and-drop: enter, move, drop, leave.
 */
namespace Core.CoreOS.System
{
    public enum eOSDndEventType
    {
        Enter,
        Move,
        Drop,
        Leave
    }
}
