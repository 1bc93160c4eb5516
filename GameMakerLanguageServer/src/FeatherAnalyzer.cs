/*
 * Declares a memberless class that GmlServer registers as a singleton service for its handlers.
 */
namespace GameMakerLanguageServer;

internal class FeatherAnalyzer
{
}
