/*
 * Stateless track tag with a fixed name, description, icon path and type id 2. DeepClone just
 * makes a new instance, and the tag can go on any multiselection. BeginEdit needs no setup, so it
 * calls setupComplete at once.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
	[DataContract]
	public class DisableTag : ITag
	{
		public string LocalisedName { get { return "Tag_Disable_Name"; } }
		public string LocalisedDescription { get { return "Tag_Disable_Description"; } }
		public string Icon { get { return "Alice/icon_disabled.png"; } }
		public bool Vectorized { get { return false; } }
		public int UniqueTagTypeId { get { return 2; } }

		public ITag DeepClone()
		{
			return new DisableTag();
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
