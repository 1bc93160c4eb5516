using System.Linq;
using SolbeTec.Core.Utils;

namespace GameMakerLanguageServer.Services;

/// <summary>
/// Keeps the program's text language in step with the client's configuration: its language packs and the
/// language it selects.
/// </summary>
public sealed class LanguageService {
    public void OnConfigChanged(ClientConfiguration clientConfig) {
        if (clientConfig.LanguagePacks != null) {
            foreach (var path in clientConfig.LanguagePacks) {
                if (Language.AvailablePacks.Any(x => x.File == path)) continue;
                Language.AddLanguagePack(new LanguagePack(path));
            }
        }

        if (!string.IsNullOrEmpty(clientConfig.Language) && Language.Select(clientConfig.Language)) {
            clientConfig.Feather?.InvalidateLocalization();
        }
    }
}
