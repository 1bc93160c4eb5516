/*
 * Graphic track of a sequence that holds AssetSpriteKeyframe entries. Loading runs the base first,
 * then hands each keyframe the project and this track, and last moves this track's reference
 * patches into its parent's list. SetIChangeableOwners points the store's Owner at this track.
 */
using Newtonsoft.Json;

using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMGraphicTrack : GMResourceTrack
	{
		#region Serialisation

		[DataMember] public KeyframeStore<AssetSpriteKeyframe> keyframes { get { return GetValue(mKeyframes); } set { SetValueAndAlwaysThrowChange(value, ref mKeyframes); } }

		#endregion


		#region Fields

		private KeyframeStore<AssetSpriteKeyframe> mKeyframes = new KeyframeStore<AssetSpriteKeyframe>();

		#endregion


		#region Constructors

		public GMGraphicTrack()
		{
			name = "variable";
		}

		#endregion


		#region ISerialiseLoad Methods

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);

			var keys = keyframes.GetKeyframes();
			if (keys != null)
			{
				foreach (var key in keys)
					key.PostDeserialise(_project, this);
			}

			// Skipped when there is no parent.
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
