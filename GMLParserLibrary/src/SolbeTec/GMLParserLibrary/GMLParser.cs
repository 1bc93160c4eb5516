/*
 * Runs the GML lexer and AST builder over source text and packages the result. Each call builds a
 * fresh GMLLexer and GMLASTCreator. It then runs either a full code parse or a single expression
 * parse. GetInfo copies the creator's collected info and adds each macro the lexer expanded. The
 * static Compatible1X flag is shared by every parser. Each parse sets it for its own duration and
 * puts back the previous value afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SolbeTec.GMLParserLibrary
{
    public class GMLParser
    {
        public static bool Compatible1X { get; private set; }

        IServicesToGMLASTCreator m_servicesToGMLASTCreator;
        Action<Exception> m_exceptionLogger;

        public GMLParser(IServicesToGMLASTCreator servicesToGMLASTCreator, Action<Exception> exceptionLogger)
        {
            m_servicesToGMLASTCreator = servicesToGMLASTCreator;
            m_exceptionLogger = exceptionLogger;
        }

        /// <summary>
        /// Exceptions from parseCode go to the exception logger and are not rethrown, so a GMLInfo
        /// is still built from whatever the creator had gathered.
        /// </summary>
        public GMLInfo Parse(string _pScript, StringRef _pFileName, string _pFuncName, bool _compatible1x = false, bool _isScript = false, bool _expandMacros = false)
        {
            // Store the old state, and restore it upon exit
            bool oldGmlParserCompatible1X = Compatible1X;

            // Reassign
            Compatible1X = _compatible1x;

            GMLLexer pLex = new GMLLexer(_pScript, _pFileName, 1, 1, 0, _expandMacros);
            GMLASTCreator ast = new GMLASTCreator(pLex, _pFuncName, _isScript, _expandMacros, m_servicesToGMLASTCreator);

            try
            {
                ast.parseCode();
            }
            catch (Exception ex)
            {
                m_exceptionLogger(ex);
            }

            // This sits after the catch, so the previous flag value is also restored when
            // parseCode threw.
            Compatible1X = oldGmlParserCompatible1X;

            return GetInfo(pLex, ast);
        }

        /// <summary>
        /// Wraps the file name in a StringRef, passing null as its second argument.
        /// </summary>
        public GMLInfo Parse(string _pScript, string _pFileName, string _pFuncName, bool _compatible1x = false, bool _isScript = false, bool _expandMacros = false)
        {
            return Parse(_pScript, new StringRef(_pFileName, null), _pFuncName, _compatible1x, _isScript, _expandMacros);
        }

        /// <summary>
        /// Parses a single expression, or a statement when _statement is true. It uses no file
        /// name, turns macro expansion off and uses "expr" as the function name. Exceptions from
        /// ParseExpression are not caught here.
        /// </summary>
        public GMLInfo ParseExpression(string _expression, bool _statement = false, bool _compatible1x = false)
        {
            bool oldGmlParserCompatible1X = Compatible1X;
            Compatible1X = _compatible1x;
            GMLLexer pLex = new GMLLexer(_expression, null, 1, 1, 0, false);
            GMLASTCreator ast = new GMLASTCreator(pLex, "expr", false, false, m_servicesToGMLASTCreator);
            
            ast.ParseExpression(_statement);
            
            Compatible1X = oldGmlParserCompatible1X;

            return GetInfo(pLex, ast);
        }

        /// <summary>
        /// Copies the creator's m_info, then adds a reference for each entry in the lexer's
        /// macrosExpanded, passing true as the third argument.
        /// </summary>
        static GMLInfo GetInfo(GMLLexer _lexer, GMLASTCreator _ast)
        {
            GMLInfo info = new GMLInfo(_ast.m_info);


            if (_lexer.macrosExpanded.Count > 0)
                foreach (KeyValuePair<string, YYLexPos> refPos in _lexer.macrosExpanded)
                    info.AddReference(refPos.Key, refPos.Value, true);

            return info;
        }
    }
}
