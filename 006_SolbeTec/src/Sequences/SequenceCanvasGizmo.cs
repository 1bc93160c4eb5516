/*
 * Immutable description of a canvas gizmo: its key, localised name, icon and whether it starts
 * enabled.
 */
namespace SolbeTec.Sequences
{
	public struct SequenceCanvasGizmo
	{
		public readonly string LocalisedName;
		public readonly string Icon;
		public readonly int Key;
		public readonly bool EnabledByDefault;

		public SequenceCanvasGizmo(int _key, string _localisedname, string _icon, bool _enabled)
		{
			Key = _key;
			LocalisedName = _localisedname;
			Icon = _icon;
			EnabledByDefault = _enabled;
		}
	}
}
