/*
 * Track that steps through a sprite's frames. It links to one GMSprite and keeps a store of
 * sprite-frame keyframes, which are loaded and owned in the same way as in the other asset tracks.
 * Its name getter returns a fixed value.
 */
using Newtonsoft.Json;

using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMSpriteFramesTrack : GMResourceTrack
	{
		#region Properties

		public override string name
		{
			// This always reports "frames", whatever the constructor or a load assigns to name.
			get { return "frames"; }
		}

		#endregion

		#region Serialisation

		/// <summary>
		/// It is written as a resource link by ResourceLinkConverter and set through
		/// UpdateResourceReference instead of a change-throwing setter. It is hidden from the
		/// inspector.
		/// </summary>
		[DataMember][InspectableIgnore][JsonConverter(typeof(ResourceLinkConverter))]
		public GMSprite spriteId { get { return mSpriteId; } set { UpdateResourceReference(value, ref mSpriteId); } }
		[DataMember] public KeyframeStore<SpriteFrameKeyframe> keyframes { get { return GetValue(mKeyframes); } set { SetValueAndAlwaysThrowChange(value, ref mKeyframes); } }

		#endregion


		#region Fields

		private GMSprite mSpriteId;
		private KeyframeStore<SpriteFrameKeyframe> mKeyframes = new KeyframeStore<SpriteFrameKeyframe>();

		#endregion


		#region Constructors

		public GMSpriteFramesTrack()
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
