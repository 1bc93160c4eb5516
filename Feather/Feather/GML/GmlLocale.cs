/*
 * Lists GML locales: None, US or GB, numbered 0 to 2.
 */
namespace DalroMex.Feather.GML
{
    public enum GmlLocale
    {
        None = 0,
        US = 1,
        GB = 2,
    }
}
