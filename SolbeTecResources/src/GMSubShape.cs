/*
 * Geometry of one part of a vector shape: outline and line points, integer triangle lists for
 * fills and lines, fill and line style numbers, per-point colours, a fill matrix, and
 * anti-aliasing data. Each list member starts null and is filled by loading or assignment.
 * SetIChangeableOwners points each non-null ResourceList at this sub-shape, so only the five
 * ResourceList members get an owner and the plain List members do not.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

using System.Runtime.Serialization;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMSubShape : ResourceBase
	{
		#region Properties

		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
		}

		/// <summary>
		/// Null lists are skipped, so a sub-shape loaded without, say, lines or lineTris leaves
		/// those unowned.
		/// </summary>
		protected override void SetIChangeableOwners()
		{
			if(points != null)
				points.Owner = this;
			if(lines != null)
				lines.Owner = this;
			if(tris != null)
				tris.Owner = this;
			if(lineTris != null)
				lineTris.Owner = this;
			if(linePoints != null)
				linePoints.Owner = this;
		}

		#endregion


		#region Serialisation

		[DataMember] public ResourceList<Point> points { get { return GetValue( mPoints ); } set { SetValueAndThrowChange(value, ref mPoints); } }
		[DataMember] public ResourceList<Point> lines { get { return GetValue( mLines ); } set { SetValueAndThrowChange(value, ref mLines); } }
		/// <summary>
		/// These are integer lists, unlike the Point lists, yet they are still ResourceLists so
		/// that they get an owner in SetIChangeableOwners.
		/// </summary>
		[DataMember] public ResourceList<int> tris { get { return GetValue( mTris ); } set { SetValueAndThrowChange(value, ref mTris); } }
		[DataMember] public ResourceList<int> lineTris { get { return GetValue( mLineTris ); } set { SetValueAndThrowChange(value, ref mLineTris); } }
		[DataMember] public ResourceList<Point> linePoints { get { return GetValue( mLinePoints ); } set { SetValueAndThrowChange(value, ref mLinePoints); } }
		/// <summary>
		/// The style fields are plain ints that default to 0.
		/// </summary>
		[DataMember] public int fillStyle0 { get { return GetValue( mFillStyle0 ); } set { SetValueAndThrowChange(value, ref mFillStyle0); } }
		[DataMember] public int fillStyle1 { get { return GetValue( mFillStyle1 ); } set { SetValueAndThrowChange(value, ref mFillStyle1); } }
		[DataMember] public int lineStyle { get { return GetValue( mLineStyle ); } set { SetValueAndThrowChange(value, ref mLineStyle); } }
		/// <summary>
		/// Per-point colours (gradient fills sampled at each point), the fill transform as a
		/// 4x4 matrix in row order, and whether tris was already filled by the importer.
		/// </summary>
		[DataMember] public List<uint> pointColours { get { return GetValue( mPointColours ); } set { SetValueAndThrowChange(value, ref mPointColours); } }
		/// <summary>
		/// In row order a full matrix has 16 entries, and element r*4+c holds row r, column c; for
		/// example, row 1, column 2 is index 6.
		/// </summary>
		[DataMember] public List<float> fillMatrix { get { return GetValue( mFillMatrix ); } set { SetValueAndThrowChange(value, ref mFillMatrix); } }
		[DataMember] public bool preTriangulated { get { return GetValue( mPreTriangulated ); } set { SetValueAndThrowChange(value, ref mPreTriangulated); } }
		[DataMember] public List<Point> AALines { get { return GetValue( mAALines ); } set { SetValueAndThrowChange(value, ref mAALines); } }
		[DataMember] public List<Point> AAVectors { get { return GetValue( mAAVectors ); } set { SetValueAndThrowChange(value, ref mAAVectors); } }
		/// <summary>Pairs of points joining each hole to its outline, filled while importing.</summary>
		public List<Point> holepointpairs { get; } = new List<Point>();

		#endregion


		#region Fields

		private ResourceList<Point> mPoints;
		private ResourceList<Point> mLines;
		private ResourceList<int> mTris;
		private ResourceList<int> mLineTris;
		private ResourceList<Point> mLinePoints;
		private int mFillStyle0;
		private int mFillStyle1;
		private int mLineStyle;
		private List<uint> mPointColours;
		private List<float> mFillMatrix;
		private bool mPreTriangulated;
		private List<Point> mAALines;
		private List<Point> mAAVectors;

		#endregion


		#region Methods

		#endregion


		#region ISerialiseHydrate Methods

		public override string GetPath( string _name = null )
		{
			return string.Empty;
		}

		#endregion
	}
}
