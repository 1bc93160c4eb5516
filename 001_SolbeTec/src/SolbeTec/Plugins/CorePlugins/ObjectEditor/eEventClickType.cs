/*
 * Distinguishes a single click from a double click. Both values are set explicitly, so code that
 * casts or stores them as integers always sees 0 and 1, whatever the member order.
 */
using Core;
using Core.CoreOS;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layouts;
using SolbeTec.GUI.Menu;
using SolbeTec.GUI.Styles;
using SolbeTec.Localisation;
using SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets;
using SolbeTec.Plugins.CorePlugins.SpriteEditor;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Resources;
using SolbeTec.WindowsFormsAdaptor;
using SolbeTec.WindowsFormsAdaptor.Utilities;
using SolbeTec.WindowsFormsAdaptor.Tabs;
using System.Windows.Forms;
using SolbeTec.Visual_Scripting;
using SolbeTec.Plugins.CorePlugins.ObjectEditor;
using CodeEditor.Main;
using SolbeTec;
using SolbeTec.Plugins.CorePlugins.Reporting;
using SolbeTec.ComponentModel.PropertyFramework;
using SolbeTec.ComponentModel;
using SolbeTec.Plugins.CorePlugins.TimelineMoments;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor
{
    public enum eEventClickType
    {
        SingleClick = 0,
        DoubleClick = 1
    }
}
