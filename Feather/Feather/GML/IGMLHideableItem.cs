/*
 * Gives a GML item a settable deprecated flag and a feature flag string.
 */
namespace DalroMex.Feather.GML
{
    public interface IGMLHideableItem
    {
        bool Deprecated { get; set; }

        string FeatureFlag { get; set; }
    }
}
