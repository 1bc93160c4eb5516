/*
 * Stateless track tag with a fixed name, description, icon path and type id 1. DeepClone just
 * makes a new instance, and the tag can go on any multiselection. BeginEdit needs no setup, so it
 * calls setupComplete at once.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.GUI;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class InvisibleTag : ITag
	{
		public string LocalisedName { get { return "Tag_Invisible_Name"; } }
		public string LocalisedDescription { get { return "Tag_Invisible_Description"; } }
		public string Icon { get { return "Buttons/icon_invisible.png"; } }
		public bool Vectorized { get { return false; } }
		public int UniqueTagTypeId { get { return 1; } }

		public ITag DeepClone()
		{
			return new InvisibleTag();
		}

		public bool CanApplyToMultiselection(IEnumerable<GMBaseTrack_Controller> _tracks)
		{
			return true;
		}

		public void BeginEdit(IWindowInterface _interface, GMBaseTrack_Controller[] _tracks, EmptyCallback setupComplete)
		{
			setupComplete();
		}
	}
}
