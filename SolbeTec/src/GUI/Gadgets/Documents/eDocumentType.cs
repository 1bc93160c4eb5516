/*
 * Document kinds; None is zero, so an unset field reads as None rather than Script.
 */
namespace SolbeTec.GUI.Gadgets.Documents
{
	public enum eDocumentType
    {
		None,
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
