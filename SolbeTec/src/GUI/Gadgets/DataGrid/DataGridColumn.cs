/*
 * Describes one data-grid column: its title, sort order, text formatting options, and delegates
 * that read or write a row object's value or supply display text.
 */
using System;

namespace SolbeTec.GUI.Gadgets.DataGrid
{
    public class DataGridColumn
    {
        public delegate object AspectGetterDelegate(object rowObject);
        public delegate void AspectPutterDelegate(object rowObject, object newValue);
        public delegate bool TextViewDelegate(object rowObject, ref string name);

        public AspectGetterDelegate AspectGetter;
        public AspectPutterDelegate AspectPutter;
        public TextViewDelegate TextViewGetter;

        public string AspectToStringFormat;
        public Func<string, object, string> AspectToStringConverter;

        public eSortOrder SortOrder;
        public string LocalisedTitle;

        /// <summary>
        /// Only the title is set here; the delegates and the converter stay null until assigned.
        /// </summary>
        public DataGridColumn(string _locTitle)
        {
            LocalisedTitle = _locTitle;
        }
    }
}
