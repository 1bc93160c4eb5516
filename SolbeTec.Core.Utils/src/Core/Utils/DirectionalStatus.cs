/*
 * Holds directional state: an embedding level given at construction, with the isolate flag cleared
 * and the override set to Unknown.
 */
using System.Runtime.Serialization.Json;
using SolbeTec.Core.Utils;

namespace SolbeTec.Core.Utils;

internal class DirectionalStatus
{
    internal int EmbeddingLevel;
    internal bool DirectionalIsolate;
    internal eBidirectionalData DirectionalOverride;

    internal DirectionalStatus(int _embeddingLevel)
    {
        EmbeddingLevel = _embeddingLevel;
        DirectionalIsolate = false;
        DirectionalOverride = eBidirectionalData.Unknown;
    }
}
