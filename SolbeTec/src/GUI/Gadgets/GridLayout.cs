/*
 * Describes the size of one grid row or column as a number paired with an eGridLayoutMode unit,
 * plus optional size constraints for remainder-proportion tracks. Instances never change after
 * construction, so the factories and With methods all build new objects. ToString writes a
 * suffixed text form that Parse reads back, and ArrayToString and StyleStringToArray do the same
 * for whole lists. The ToPixels and WithPixelsMeasurement methods convert between stored values
 * and screen pixels using the DPI factor of a GUIBase, and throw for modes they cannot resolve.
 */
using System;
using System.Collections.Immutable;

namespace SolbeTec.GUI.Gadgets;

public class GridLayout
{
    public readonly float value;
    public readonly eGridLayoutMode mode;
    public readonly ImmutableArray<float> sizeConstraints;
        
    /// <summary>
    /// With no arguments the layout is "1*", one equal share of the remaining space.
    /// </summary>
    public GridLayout ()
    {
        value = 1.0f;
        mode = eGridLayoutMode.RemainderProportion;
        sizeConstraints = ImmutableArray<float>.Empty;
    }
        
    public GridLayout (float _value, eGridLayoutMode _mode)
    {
        value = _value;
        mode = _mode;
        sizeConstraints = ImmutableArray<float>.Empty;
    }
        
    /// <summary>
    /// The form the code editor's grids call. The grid sizes rows and columns from value and mode
    /// alone, so fillRemainder changes nothing here.
    /// </summary>
    public GridLayout(float _value, eGridLayoutMode alignTo, bool fillRemainder = false)
        : this(_value, alignTo)
    {
    }

    /// <summary>
    /// Only the Pixel, DpiPixel and Percentage measurement modes map across; any other mode makes
    /// ConvertEnums throw, so this constructor fails for them.
    /// </summary>
    public GridLayout(GUIMeasurement input)
    {
        value = input.value;
        mode = ConvertEnums(input.mode);
        sizeConstraints = ImmutableArray<float>.Empty;
    }

    public GridLayout(float _value, eGridLayoutMode _mode, ImmutableArray<float> _sizeConstraints)
    {
        value = _value;
        mode = _mode;
        sizeConstraints = _sizeConstraints;
    }

    /// <summary>
    /// The copy can share sizeConstraints because an ImmutableArray cannot be modified.
    /// </summary>
    public GridLayout Clone() => new GridLayout(value, mode, sizeConstraints);

    public static GridLayout Auto()
    {
        return new GridLayout(1.0f, eGridLayoutMode.Auto);
    }

    public static GridLayout Percentage(float _value)
    {
        return new GridLayout(_value, eGridLayoutMode.Percentage);
    }

    public static GridLayout NativePixels(float _value)
    {
        return new GridLayout(_value, eGridLayoutMode.Pixel);
    }

    public static GridLayout DpiPixels(float _value)
    {
        return new GridLayout(_value, eGridLayoutMode.DpiPixel);
    }
        
    public static GridLayout RemainderProportion(float _value)
    {
        return new GridLayout(_value, eGridLayoutMode.RemainderProportion);
    }
    
    public static GridLayout RemainderProportion(float _value, float[] sizeConstraints)
    {
        // ToImmutableArray copies the array, so later changes to the caller's float[] do not reach
        // the layout.
        return new GridLayout(_value, eGridLayoutMode.RemainderProportion, sizeConstraints.ToImmutableArray());
    }

    /// <summary>
    /// The result keeps the mode but is built by the two-argument constructor, so its
    /// sizeConstraints start empty; WithMode does the same.
    /// </summary>
    public GridLayout WithValue(float _value)
    {
        return new GridLayout(_value,mode);
    }

    public GridLayout WithMode(eGridLayoutMode _mode)
    {
        return new GridLayout(value, _mode);
    }
    
    private static eGridLayoutMode ConvertEnums(eGUIMeasurementMode mode)
    {
        switch (mode)
        {
            case eGUIMeasurementMode.Pixel:
                return eGridLayoutMode.Pixel;
            case eGUIMeasurementMode.DpiPixel:
                return eGridLayoutMode.DpiPixel;
            case eGUIMeasurementMode.Percentage:
                return eGridLayoutMode.Percentage;
        }
        
        throw new Exception("Cannot convert eGUIAlignmentMode to eGridLayoutMode");
    }

    /// <summary>
    /// Obtain measurement in screen pixels
    /// </summary>
    public float ToPixels(GUIBase dpiSource)
    {
        // Auto, Percentage and RemainderProportion need the grid's size to resolve, so they fall
        // through to the exception.
        if(mode == eGridLayoutMode.Pixel)
            return value;
        if(mode == eGridLayoutMode.DpiPixel)
            return value * dpiSource.DPIPixelToScreenConversion;
        
        throw new Exception("Cannot obtain measurement");
    }
        
    /// <summary>
    /// Obtain measurement in screen pixels
    /// </summary>
    public float ToPixels(GUIBase dpiSource, float columnWidth)
    {
        if(mode == eGridLayoutMode.Pixel)
            return value;
        if(mode == eGridLayoutMode.DpiPixel)
            return value * dpiSource.DPIPixelToScreenConversion;
        // Percentage is taken of the given width, e.g. 25 with a columnWidth of 400 gives 25 * 400
        // * 0.01 = 100 pixels.
        if (mode == eGridLayoutMode.Percentage)
            return (value * columnWidth) * 0.01f;
        
        throw new Exception("Cannot obtain measurement");
    }
        
    /// <summary>
    /// Setting measurement based in screen pixels
    /// </summary>
    public GridLayout WithPixelsMeasurement(float pixels, GUIBase dpiSource)
    {
        // This inverts ToPixels: for DpiPixel, 300 screen pixels at a conversion factor of 1.5 are
        // stored as 200.
        if(mode == eGridLayoutMode.Pixel)
            return new GridLayout(pixels,eGridLayoutMode.Pixel);
        if(mode == eGridLayoutMode.DpiPixel)
            return new GridLayout(pixels/dpiSource.DPIPixelToScreenConversion,eGridLayoutMode.DpiPixel);
        
        throw new Exception("Cannot set measurement");
    }
        
    public override string ToString()
    {
        // Each suffix here matches a branch in Parse, so a layout written out reads back with the
        // same mode and value.
        switch (mode)
        {
            case eGridLayoutMode.Auto:
                return "auto";
            case eGridLayoutMode.Percentage:
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture)+"%";
            case eGridLayoutMode.Pixel:
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture)+"px";
            case eGridLayoutMode.RemainderProportion:
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture)+"*";
            case eGridLayoutMode.DpiPixel:
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture)+"dpi_px";
        }

        // Reached only for a mode value not covered by the cases above.
        return string.Empty;
    }

    public static GridLayout Parse(string _string)
    {
        if (string.IsNullOrEmpty(_string))
            return null;

        float result;
        // A bare "*" has nothing to parse, so the failed TryParse falls back to 1, meaning one
        // share; "2.5*" gives 2.5.
        if (_string.EndsWith("*"))
        {
            if(!float.TryParse(_string.Substring(0,_string.Length-1), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,System.Globalization.CultureInfo.InvariantCulture, out result))
                result = 1.0f;
            
            return new GridLayout(result, eGridLayoutMode.RemainderProportion);
        }
        else if(_string.EndsWith("dpi_px"))
        {
            // Here, and in the "px" and "%" branches, the TryParse result is discarded, so
            // unreadable text yields a value of 0 instead of null.
            _ = float.TryParse(_string.Substring(0,_string.Length-6), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,System.Globalization.CultureInfo.InvariantCulture, out result);
            return new GridLayout(result, eGridLayoutMode.DpiPixel);
        }
        else if(_string.EndsWith("px"))
        {
            _ = float.TryParse(_string.Substring(0,_string.Length-2), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out result);
            return new GridLayout(result, eGridLayoutMode.Pixel);
        }
        else if(_string.EndsWith("%"))
        {
            _ = float.TryParse(_string.Substring(0,_string.Length-1), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,System.Globalization.CultureInfo.InvariantCulture, out result);
            return new GridLayout(result, eGridLayoutMode.Percentage);
        }
        else if(_string.EndsWith("auto"))
        {
            return new GridLayout(1.0f, eGridLayoutMode.Auto);
        }

        // Text matching no suffix gives null, just as null or empty input does.
        return null;
    }

    public static string ArrayToString(GridLayout[] _layoutArray)
    {
        string returnString = "";
        // An empty array gives an empty string, not "[]"; StyleStringToArray reads it back as an
        // empty array.
        if(_layoutArray.Length>0)
        {
            // Each entry is quoted and entries are joined by a comma and a space, e.g. "['auto',
            // '50%']".
            returnString = "[";
            bool first = true;
            foreach(GridLayout L in _layoutArray)
            {
                if(!first)
                    returnString += ", ";

                returnString += "'"+L.ToString()+"'";
                
                first = false;
            }
            returnString += "]";
        }
        return returnString;
    }

    public static GridLayout[] StringsToArray(params string[] _input)
    {
        GridLayout[] returnArray = new GridLayout[_input.Length];
        int i = 0;
        foreach(string returnString in _input)
        {
            // Entries that Parse cannot read are stored as null, so the array keeps the length of
            // the input.
            returnArray[i++] = Parse(returnString);
        }
        return returnArray;
    }

    public static GridLayout[] StyleStringToArray(string _input)
    {
        if (_input.Length == 0)
            return new GridLayout[0];
        // The first and last characters, the brackets, are dropped, quotes are removed, and the
        // rest is split on commas: "['auto', '50%']" becomes "auto" and " 50%". The leading space
        // is accepted by TryParse under NumberStyles.Float.
        string[] strings = _input.Remove(_input.Length - 1, 1).Remove(0, 1).Replace("'", "").Split(',');
        return GridLayout.StringsToArray(strings);
    }
}
