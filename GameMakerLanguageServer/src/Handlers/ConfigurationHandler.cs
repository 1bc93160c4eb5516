/*
 * Reacts to workspace configuration changes by parsing the client's settings into a
 * ClientConfiguration and passing it, in turn, to the language service, Feather and the completion
 * handler.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameMakerLanguageServer.Services;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalroMex.Feather;
using OmniSharp.Extensions.LanguageServer.Protocol.Client.Capabilities;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Workspace;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class ConfigurationHandler : DidChangeConfigurationHandlerBase
    {
        private readonly GMProjectService gmProjectService;
        private readonly FeatherService feather;
        private readonly LanguageService languageService;
        private readonly ILanguageServerConfiguration config;
        private readonly ILanguageServerFacade facade;
        /// <summary>
        /// Injected so the completion locale can follow configuration changes. The locale lives on
        /// a static driver, so the change reaches every completion handler.
        /// </summary>
        private readonly CompletionHandler completionHandler;

        public ConfigurationHandler(GMProjectService gmProjectService, FeatherService feather, LanguageService languageService, ILanguageServerConfiguration config, ILanguageServerFacade facade, CompletionHandler completionHandler)
        {
            this.gmProjectService = gmProjectService;
            this.feather = feather;
            this.languageService = languageService;
            this.config = config;
            this.facade = facade;
            this.completionHandler = completionHandler;
        }

        public override async Task<Unit> Handle(DidChangeConfigurationParams request, CancellationToken cancellationToken)
        {
            // Settings may be absent, in which case FromWire receives null instead of an object.
            var clientConfig = ClientConfiguration.FromWire(request.Settings?.ToObject<JObject>());

            languageService.OnConfigChanged(clientConfig);
            // Feather's update is awaited before the completion handler is told, so completion
            // gets the new locale only after Feather has finished reconfiguring.
            await feather.OnConfigChanged(clientConfig);

            completionHandler.OnConfigChanged(clientConfig);

            return Unit.Value;
        }
    }
}
