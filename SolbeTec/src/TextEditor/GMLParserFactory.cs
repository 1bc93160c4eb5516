/*
 * Builds GML parsers for the text editor and gives them the lookups they need while building
 * syntax trees. New pairs a fresh Services adapter with a callback that logs parse exceptions at
 * critical level. Services holds no state of its own and forwards every question to editor-wide
 * objects: TextEditorManager.CodeDef, TextEditorManager.ms_GMLDef, GMLDef.ms_pref, the IDE feature
 * flags and ProjectManager.Current. Its answers therefore follow whatever those objects hold at
 * the moment the parser asks.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GMLParserLibrary;

namespace SolbeTec.TextEditor
{
    public static class GMLParserFactory
    {
        public static GMLParserLibrary.GMLParser New()
        {
            // The callback only writes the exception to the log; nothing here rethrows it.
            var gmlParser = new GMLParserLibrary.GMLParser(NewIServicesToGMLASTCreator(),
                (ex) => {Log.WriteLine(eLog.Critical, "Parse Exception - {0}", ex);});
            return gmlParser;
        }

        public static IServicesToGMLASTCreator NewIServicesToGMLASTCreator()
        {
            return new Services();
        }

        class Services : IServicesToGMLASTCreator
        {
            public string GetFunctionArgs(string functionName)
            {
                var absctractedInfo = TextEditorManager.CodeDef.GetFunctionArgs(functionName);
                return absctractedInfo;
            }

            public GMLInfo GetInfoForScript(string functionName)
            {
                var absctractedInfo = TextEditorManager.CodeDef.GetInfoForScript(functionName);
                // The as cast yields null when CodeDef returns nothing or returns an object that
                // is not a GMLInfo, so callers of GetInfoForScript must handle a null result.
                var concreteInfo = absctractedInfo as GMLInfo;

                return concreteInfo;
            }

            public bool IsBuiltInConstant(string name)
            {
                return TextEditorManager.ms_GMLDef.IsBuiltinConstant(name);
            }

            public bool IsBuiltinFunction(string functionName)
            {
                return TextEditorManager.CodeDef.IsBuiltinFunction(functionName);
            }

            public bool IsBuiltinVariable(string name)
            {
                return TextEditorManager.ms_GMLDef.IsBuiltinVariable(name);
            }

            public bool IsMacroEnumName(string name)
            {
                return TextEditorManager.ms_GMLDef.m_macroEnumNames.ContainsKey(name);
            }

            public bool IsNullishFeatureEnabled()
            {
                return IDE.IsFeatureEnabled("nullish", false);
            }

            public bool IsStatementFoldingEnabled()
            {
                return GMLDef.ms_pref.EnableStatementFolding;
            }

            public bool ResourceExists(string resourceName)
            {
                Type        types   =   null;
                return(ProjectManager.Current.FindResourceByName(resourceName, types) != null);
            }
        }
    }
}
