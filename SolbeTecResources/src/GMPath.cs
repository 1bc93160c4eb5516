/*
 * Describes a path as a list of points, together with how they are joined, whether the path closes
 * on itself, and a precision value. The files live under paths/<name>. The points collection gets
 * this path as its owner in SetIChangeableOwners, and loading adds nothing beyond the base class.
 */
using SolbeTec.Inspector;

using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
    [InspectableClass]
	public class GMPath : ResourceBase
	{
        /// <summary>
        /// Precision defaults to 4. The inspector limits it to the range 1 to 8, but the setter
        /// itself stores any value it is given.
        /// </summary>
        private int mPrecision = 4;
        private int mKind = 0;
        private bool mClosed = false;
        private ResourceList<PathPoint> mPoints = new ResourceList<PathPoint>();

        /// <summary>The values of kind: straight lines between the points, or a smooth curve through them.</summary>
        public enum eKind { Straight, Smooth }

        [DataMember]
        [Inspectable("PathEditor_StraightLines", null, 16,
                    CustomLayout = "Inspector_SplitRadio",
                    Category = "Inspector_Category_Properties",
                    Order = 100)]
        public int kind
        {
            // Kind is stored as an int whose values follow the order of eKind: 0 is Straight,
            // which is the default, and 1 is Smooth.
            get => GetValue(mKind);
            set => SetValueAndThrowChange(value, ref mKind);
        }

        [DataMember]
        [Inspectable("PathEditor_Closed", null, 27,
                    Category = "Inspector_Category_Properties",
                    Order = 110)]
        public bool closed
        {
            get => GetValue(mClosed);
            set => SetValueAndThrowChange(value, ref mClosed);
        }

        [DataMember]
        [InspectableRange(LocalisedName = "PathEditor_Precision", Category = "Inspector_Category_Properties", MinRange = 1, MaxRange = 8,Order = 120)]
        public int precision
        {
            get => GetValue(mPrecision);
            set => SetValueAndThrowChange(value, ref mPrecision);
        }

        [DataMember]
        [Inspectable("", null, 49,
                    CustomLayout = "Inspector_PathPoints", 
                    Category = "Inspector_Category_PathPoints",
                    AllowCoalesce = false,
                    Order = 200)]
        public ResourceList<PathPoint> points
        {
            get => GetValue(mPoints);
            set => SetValueAndAlwaysThrowChange(value, ref mPoints);
        }

        /// <summary>
        /// For a path named pth_A this gives paths/pth_A. With no name it gives the bare paths
        /// folder.
        /// </summary>
        public override string GetDirectory(string _name = null) => FileIO.PathCombine("paths", _name ?? name ?? string.Empty);

        public override void PostDeserialise(GMProject _project)
        {
            // Only the base class's loading runs. The points keep whatever was read.
            base.PostDeserialise(_project);
        }

        protected override void SetIChangeableOwners()
        {
            // The points list is checked for null because its setter accepts any value, including
            // null.
            if (points != null) { points.Owner = this; }
        }
    }
}
