/*
 * Classifies a name at a document position: the language definition gives the first answer, then
 * obsolete symbols are hidden unless the option shows them, #region and #endregion keywords get
 * their own type, and unresolved or plain names that match a resource type become a script or
 * resource where the context lets completion offer them.
 */
using System;
using FendaRen.Config;
using SolbeTec.Resources;

namespace FendaRen;

#pragma warning disable CS0282

internal class SymbolFinder
{
    public static eSymbolType GetSymbolType(string _name, string _context, Document _doc, int _indexStart, int _lineNum)
    {
        eSymbolType symbolType = _doc.CodeDef.GetSymbolType(_name, _context, _doc, _indexStart, _lineNum);
        if (symbolType == eSymbolType.eObsolete && !_doc.Options.ShowObsoletes)
            symbolType = eSymbolType.eNone;

        if (symbolType == eSymbolType.eKeyword) {
            if (_name.Equals("#region") || _name.Equals("#endregion"))
                symbolType = eSymbolType.eRegionKeyword;
        }

        bool bShouldOfferResources = _doc.CodeDef.ShouldCodeCompleteOfferResources(_context);
        bool bShouldOfferScripts = _doc.CodeDef.ShouldCodeCompleteOfferScripts(_context);

        // A resource type found for the name replaces the type only when the context offers that
        // kind; otherwise the earlier type stands.
        if (symbolType is eSymbolType.eNone or eSymbolType.eObsolete or eSymbolType.eVariable or eSymbolType.eFunction)
        {
            // we might be dealing with an enum or a script resource
            Type type = _doc.Client.FindResourceType(_name);

            if (type != null) {
                if (type == typeof(GMScript))
                    symbolType = bShouldOfferScripts ? eSymbolType.eScript : symbolType;
                else
                    symbolType = bShouldOfferResources ? eSymbolType.eResource : symbolType;
            }
        }

        return symbolType;
    }
}
