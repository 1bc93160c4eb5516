/*
 * Contract for tools that are set up with the owning room editor module and told when the room
 * editor is disposed.
 */
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Localisation;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    public interface IGlobalRoomEditorTool
    {
        void Initialise(RoomEditorModule _ownerModule);
        void OnRoomEditorDisposed();
    }
}
