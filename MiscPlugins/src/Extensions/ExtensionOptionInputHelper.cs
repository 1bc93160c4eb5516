/*
 * Builds the input gadget for one extension option type and picks the helper that drives it. The
 * layout name is "ExtensionEditor_OptionType_" followed by the type name, so Number loads
 * "ExtensionEditor_OptionType_Number". FilePath and FolderPath share PathVariableHelper. A type
 * with no case gets a null helper. The helper is assigned before the layout is tried, so it is set
 * even when the layout fails. Any exception from building or casting the layout is printed, and
 * null is returned.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
    public static class ExtensionOptionInputHelper
    {
        public static GUIBase CreateInputByType(IWindowInterface _interface, eExtensionOptionType _type,
            out IOptionInputHelper _helper)
        {
            switch (_type)
            {
            
                case eExtensionOptionType.Boolean:
                    _helper = new BooleanVariableHelper();
                    break;
                case eExtensionOptionType.Number:
                    _helper = new NumberVariableHelper();
                    break;
                case eExtensionOptionType.String:
                    _helper = new StringVariableHelper();
                    break;
                case eExtensionOptionType.FilePath:
                case eExtensionOptionType.FolderPath:
                    _helper = new PathVariableHelper();
                    break;
                case eExtensionOptionType.Label:
                    _helper = new LabelVariableHelper();
                    break;
                case eExtensionOptionType.List:
                    _helper = new ListVariableHelper();
                    break;
                default:
                    _helper = null;
                    break;
            }

            try
            {
                return (GUIBase)_interface.CreateLayout("ExtensionEditor_OptionType_" + _type.ToString())[0];
            }
            catch (Exception e)
            {
                YYDebug.PrintException($"Failed to create instance layout for extension option type '{_type}'", e);
            }
            return null;
        }
    }
}
