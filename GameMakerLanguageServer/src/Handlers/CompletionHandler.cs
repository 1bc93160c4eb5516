/*
 * Supplies code completion for GML documents. It takes the expression under the cursor, splits it
 * at its last dot into a prefix and a tail, and asks a shared CodeCompletionDriver for candidates,
 * which it converts into LSP completion items. Requests wait for Feather initialization. They fall
 * back to the shared empty list when the project, resource or context is missing, when the driver
 * returns null, or when there is neither an expression nor an accepted trigger character. The
 * driver is static, so its spec-cache refresh and the locale set from client configuration apply
 * to every handler instance.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using DalroMex.Feather;
using DalroMex.Feather.GML;
using DalroMex.Feather.GUI.Intellisense;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Server.Capabilities;
using SolbeTec.Resources;
using FendaRen;
using FendaRen.Config;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class CompletionHandler : CompletionHandlerBase
    {
        private static readonly CompletionList EmptyCompletionList = new CompletionList();

        private readonly GMProjectService gmProjectService;
        private readonly FeatherService feather;
        private readonly ILanguageServerConfiguration config;
        private readonly ILanguageServerFacade facade;

        /// <summary>
        /// Because this is static, one driver, with its cache and locale, is shared by all
        /// instances of this handler.
        /// </summary>
        public static readonly CodeCompletionDriver driver = new CodeCompletionDriver(false);

        public CompletionHandler(GMProjectService gmProjectService, FeatherService feather, ILanguageServerConfiguration config, ILanguageServerFacade facade)
        {
            this.gmProjectService = gmProjectService;
            this.feather = feather;
            this.config = config;
            this.facade = facade;

            // Keeps the shared driver's language-spec cache in step with spec changes; the
            // subscription is made on a static event.
            LanguageSpec.OnSpecChanged += (s, e) =>
            {
                driver.RefreshLanguageSpecCache();
            };
        }

        /// <summary>
        /// The resolve step returns the item unchanged, since ToCodeCompItem already fills in the
        /// label, detail and insert text.
        /// </summary>
        public override Task<CompletionItem> Handle(CompletionItem request, CancellationToken cancellationToken)
        {
            return Task.FromResult(request);
        }
        
        public override async Task<CompletionList> Handle(CompletionParams request, CancellationToken cancellationToken)
        {
            await feather.AsyncWaitForInitialization(cancellationToken).ConfigureAwait(false);

            if (feather.Project == null)
            {
                return EmptyCompletionList;
            }

            var resource = gmProjectService.ResolveResourceViaUri(request.TextDocument.Uri);
            if (resource == null)
            {
                return EmptyCompletionList;
            }

            var context = feather.Project.Contexts[resource];
            if (context == null)
            {
                return EmptyCompletionList;
            }

            var requestedPos = request.Position;

            int fromLine = requestedPos.Line;
            int fromColumn = requestedPos.Character;
            // lastChar feeds the blank-expression check below; the third output is not used.
            context.GetExpressionAtPosition((int)fromLine, (int)fromColumn, out var expr, out var lastChar, out _);

            // invalid string, and last chained sub string is not identifier
            if (string.IsNullOrWhiteSpace(expr) && !IsValidTriggerCharacter(lastChar))
            {
                return EmptyCompletionList;
            }

            // Splits at the last dot, so "player.inventory.co" gives prefix "player.inventory."
            // and tail "co", and the driver completes the member after the final dot. An
            // expression without a dot has an empty prefix and is completed whole.
            var dotPos = expr.LastIndexOf('.');

            string detectedTail;
            string detectedPrefix;
            if (dotPos != -1)
            {
                detectedPrefix = expr.Substring(0, dotPos + 1);
                detectedTail = expr.Substring(dotPos + 1, expr.Length - (dotPos + 1));
            }
            else
            {
                detectedPrefix = "";
                detectedTail = expr;
            }

            var result = driver.RequestCodeCompletions(resource, detectedTail, detectedPrefix, fromLine, fromColumn);
            // A null result from the driver means no candidates and becomes the empty list rather
            // than a null response.
            if (result == null)
            {
                return EmptyCompletionList;
            }

            return result.Select(ToCodeCompItem).ToList();
        }

        /// <summary>
        /// Limits completion to *.gml files. The listed trigger characters make the client request
        /// completions as they are typed, not only on explicit invocation.
        /// </summary>
        protected override CompletionRegistrationOptions CreateRegistrationOptions(CompletionCapability capability, ClientCapabilities clientCapabilities)
        {
            return new CompletionRegistrationOptions()
            {
                DocumentSelector = new TextDocumentSelector(
                    new TextDocumentFilter()
                    {
                        Pattern = "**/*.gml",
                    }
                ),
                TriggerCharacters = new Container<string>(
                    " ",
                    "(",
                    ",",
                    ".",
                    "="
                ),
            };
        }

        /// <summary>
        /// These are the characters after which completion is offered even when the expression is
        /// blank; 'n' and 'e' cover the last letters of the new and else keywords. A space, though
        /// registered as a trigger above, is not accepted here.
        /// </summary>
        private static bool IsValidTriggerCharacter(char ch)
        {
            switch (ch)
            {
                case '.':
                case '(':
                case '=':
                case ',':
                case 'n': // completing after new keyword
                case 'e': // completing after else keyword
                    return true;
                default:
                    return false;
            }
        }

        private static CompletionItem ToCodeCompItem(CodeCompItem item)
        {
            // Feather symbol types map to LSP kinds; macros are shown as Reference, and any
            // unlisted type falls back to Text.
            CompletionItemKind kind;
            switch (item.Type)
            {
                case eSymbolType.eFunction:
                kind = CompletionItemKind.Function;
                    break;
                case eSymbolType.eVariable:
                kind = CompletionItemKind.Variable;
                    break;
                case eSymbolType.eStructMember:
                kind = CompletionItemKind.Field;
                    break;
                case eSymbolType.eEnum:
                kind = CompletionItemKind.Enum;
                    break;
                case eSymbolType.eEnumEntry:
                kind = CompletionItemKind.EnumMember;
                    break;
                case eSymbolType.eKeyword:
                kind = CompletionItemKind.Keyword;
                    break;
                case eSymbolType.eConstant:
                kind = CompletionItemKind.Constant;
                    break;
                case eSymbolType.eMacro:
                kind = CompletionItemKind.Reference;
                    break;
                default:
                kind = CompletionItemKind.Text;
                    break;
            }

            // The name holds its parameter list, as "foo" and "(a, b)" together.
            string name = item.Name + item.Args;
            string insert = name;
            string detail = item.TypeName;

            // When the combined name holds a parameter list, the label and insert text keep only
            // the part before '(', and the list moves into the detail ahead of the type name. For
            // example, Name "Vec2", Args "(x, y)" and TypeName "constructor" give label "Vec2",
            // insert "Vec2" and detail "(x, y):constructor".
            var parenthisIndex = name.IndexOf('(');
            if (parenthisIndex != -1)
            {
                detail = name.Substring(parenthisIndex, name.Length - parenthisIndex) + ":" + detail;
                insert = name.Substring(0, parenthisIndex);
                name = name.Substring(0, parenthisIndex);
            }

            // A constructor type name overrides whatever kind the symbol type chose.
            if (item.TypeName == "constructor")
            {
                kind = CompletionItemKind.Constructor;
            }

            // None of the kinds chosen above is Snippet, so every item gets the plain-text insert
            // format.
            return new CompletionItem()
            {
                Label = name,
                Kind = kind,
                Detail = detail,
                InsertText = insert,
                InsertTextFormat = kind == CompletionItemKind.Snippet ? InsertTextFormat.Snippet : InsertTextFormat.PlainText,
            };
        }

        /// <summary>
        /// Called by the configuration handler. A locale of None leaves the shared driver's current
        /// locale in place, and any other value replaces it for all instances.
        /// </summary>
        public void OnConfigChanged(ClientConfiguration clientConfig)
        {
            if (clientConfig.Locale == GmlLocale.None)
            {
                return;
            }

            driver.CurrentLocale = clientConfig.Locale;
        }
    }
}
