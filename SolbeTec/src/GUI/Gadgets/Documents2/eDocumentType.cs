
/*
 * Kinds of document an editor tab can hold; None, value zero, is the default.
 */
namespace SolbeTec.GUI.Gadgets.Documents2
{
    /*
     * Supported document type
     */
    public enum eDocumentType
    {
        None = 0,
        Script,
        VertexShader,
        FragmentShader,
        Event,
        Note,
        TimelineMoment,
        RoomCreationCode,
        InstanceCreationCode,
        ExtensionFunction,
	    SequenceTrackEvent,
    }
}
