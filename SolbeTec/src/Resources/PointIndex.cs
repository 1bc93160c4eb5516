/*
 * Identifies a point by its point index and channel index as a value with private setters, value
 * equality and a sentinel meaning no point.
 */
namespace SolbeTec.Resources
{
    public struct PointIndex
    {
        public int pointIndex { get; private set; }
        public int channelIndex { get; private set; }

        public PointIndex(int _pointIndex, int _channelIndex)
        {
            pointIndex = _pointIndex;
            channelIndex = _channelIndex;
        }

        /// <summary>
        /// (-1, -1) marks no point; test for it with ==, which compares both indices.
        /// </summary>
        public static PointIndex Undefined = new PointIndex(-1, -1);

        public override bool Equals(object obj)
        {
            if (!(obj is PointIndex))
            {
                return false;
            }

            PointIndex other = (PointIndex)obj;
            return other.channelIndex == this.channelIndex && other.pointIndex == this.pointIndex;
        }

        public static bool operator ==(PointIndex a, PointIndex b)
        {
            return a.pointIndex == b.pointIndex && a.channelIndex == b.channelIndex;
        }

        public static bool operator !=(PointIndex a, PointIndex b)
        {
            return !(a == b);
        }

        /// <summary>
        /// XOR keeps equal pairs hashing alike, though swapped pairs such as (1, 2) and (2, 1) get
        /// the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return pointIndex.GetHashCode() ^ channelIndex.GetHashCode();
        }
    }
}
