/*
 * Three curve track height options with the default enum values Single 0, Double 1 and Triple 2.
 */
namespace SolbeTec.Sequences
{
    public enum eCurveTrackHeight
    {
        Single,
        Double, 
        Triple
    }
}
