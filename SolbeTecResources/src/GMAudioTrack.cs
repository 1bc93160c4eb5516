/*
 * Audio track of a sequence that holds a store of audio keyframes. After loading, the base runs
 * first, then each keyframe receives the project and this track, then built-in Falloff sub-tracks
 * are stripped from data older than 1.1, and last the track's reference patches are appended to
 * its parent's list. Change notifications pass through the base Throw_Change and are then raised
 * again as a PropertyChanged event.
 */
using Newtonsoft.Json;

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using SolbeTec.Inspector;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMAudioTrack : GMResourceTrack
	{
		#region Serialisation

		[DataMember] public KeyframeStore<AudioKeyframe> keyframes { get { return GetValue(mKeyframes); } set { SetValueAndAlwaysThrowChange(value, ref mKeyframes); } }

		#endregion


		#region Fields

		private KeyframeStore<AudioKeyframe> mKeyframes = new KeyframeStore<AudioKeyframe>();

		#endregion


		#region Constructors

		public GMAudioTrack()
		{
			name = "variable";

			// New tracks carry version 1.1, so the Falloff cleanup in PostDeserialise only touches
			// data loaded with an older version.
			version = new SerialiseVersion( 1, 1 );
		}

		#endregion


		#region Change Notification

		/// <summary>
		/// Raised after each change thrown on or through the track: the sender is the changed object
		/// (this track for its own members, e.g. "tracks"), the name the changed member.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		public override void Throw_Change( [CallerMemberName] string _property = null, object _object = null, bool _setDirty = true )
		{
			base.Throw_Change( _property, _object, _setDirty );
			// The base handling always runs; only the event is withheld while events are
			// suppressed.
			if ( !EventsSuppressed )
				PropertyChanged?.Invoke( _object ?? this, new PropertyChangedEventArgs( _property ) );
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

			if((loadedVersion < "1.1") && (tracks != null) && (tracks.Count > 0))
			{
				if(tracks.Any(t => t.builtinName == eBuiltinTrack.Falloff))
				{
					// The tracks setter receives a new list without the Falloff entries, instead
					// of the loaded list being changed in place.
					var _newTracks = new ResourceList<GMBaseTrack>(tracks);
					_newTracks.RemoveAll(_t => _t.builtinName == eBuiltinTrack.Falloff);

					tracks = _newTracks;
				}
			}

			// Nothing is forwarded when the track has no parent.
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
