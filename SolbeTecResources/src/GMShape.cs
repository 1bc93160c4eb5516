/*
 * Serialisable record of an imported vector shape: a bounding box from minX/minY to maxX/maxY,
 * flags for triangulation and baking, the curve precision, and a list of style groups. Each
 * property reads through GetValue and writes through SetValueAndThrowChange. Beyond GetPath, which
 * returns an empty string, it has no methods of its own.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using System.Runtime.Serialization;


namespace SolbeTec.Resources
{
	[DataContract]
	public class GMShape : ResourceBase
	{
		#region Properties

		#endregion

		#region Serialisation

		[DataMember] public float minX { get { return GetValue( mMinX ); } set { SetValueAndThrowChange(value, ref mMinX); } }
		[DataMember] public float minY { get { return GetValue( mMinY ); } set { SetValueAndThrowChange(value, ref mMinY); } }
		[DataMember] public float maxX { get { return GetValue( mMaxX ); } set { SetValueAndThrowChange(value, ref mMaxX); } }
		[DataMember] public float maxY { get { return GetValue( mMaxY ); } set { SetValueAndThrowChange(value, ref mMaxY); } }
		[DataMember] public bool triangulated { get { return GetValue( mTriangulated ); } set { SetValueAndThrowChange(value, ref mTriangulated); } }
		[DataMember] public bool baked { get { return GetValue( mBaked ); } set { SetValueAndThrowChange(value, ref mBaked); } }
		/// <summary>The curve precision the shape was imported with; a different one re-imports it.</summary>
		[DataMember] public float precision { get { return GetValue( mPrecision ); } set { SetValueAndThrowChange(value, ref mPrecision); } }
		[DataMember] public List<GMStyleGroup> styleGroups { get { return GetValue( mStyleGroups ); } set { SetValueAndThrowChange(value, ref mStyleGroups); } }

		#endregion


		#region Fields

		private float mMinX;
		private float mMinY;
		private float mMaxX;
		private float mMaxY;
		private bool mTriangulated;
		private bool mBaked;
		private float mPrecision;
		/// <summary>
		/// This is null until it is assigned or loaded, because no default list is created.
		/// </summary>
		private List<GMStyleGroup> mStyleGroups;

		#endregion


		#region Methods

		#endregion


		#region ISerialiseHydrate Methods

		public override string GetPath( string _name = null )
		{
			// A shape has no path of its own, so an empty string is returned whatever name is
			// passed.
			return string.Empty;
		}

		#endregion
	}
}
