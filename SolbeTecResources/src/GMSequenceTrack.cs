/*
 * Sequence track that holds AssetSequenceKeyframe entries and marks its children with the
 * ChildrenShouldIgnoreOrigin trait. Loading runs the base first, then sets the trait again, then
 * hands each keyframe the project and this track, and last moves the track's reference patches
 * into its parent's list. SetIChangeableOwners makes this track the owner of the store.
 */
using Newtonsoft.Json;

using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMSequenceTrack : GMResourceTrack
	{
		#region Serialisation

		[DataMember] public KeyframeStore<AssetSequenceKeyframe> keyframes { get { return GetValue(mKeyframes); } set { SetValueAndAlwaysThrowChange(value, ref mKeyframes); } }

		#endregion


		#region Fields

		private KeyframeStore<AssetSequenceKeyframe> mKeyframes = new KeyframeStore<AssetSequenceKeyframe>();

		#endregion


		#region Constructors

		public GMSequenceTrack()
		{
			name = "variable";

			traits = eTrackTraits.ChildrenShouldIgnoreOrigin;
		}

		#endregion


		#region ISerialiseLoad Methods

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);

			// This runs after the base load, so the trait is set to ChildrenShouldIgnoreOrigin
			// whatever value was read from the data.
			traits = eTrackTraits.ChildrenShouldIgnoreOrigin;

			var keys = keyframes.GetKeyframes();
			if (keys != null)
			{
				foreach (var key in keys)
					key.PostDeserialise(_project, this);
			}

			parent?.m_refPatchList.AddRange(m_refPatchList);
		}

		protected override void SetIChangeableOwners()
		{
			base.SetIChangeableOwners();

			if( keyframes != null )
				keyframes.Owner = this;
		}

		#endregion
	}
}
