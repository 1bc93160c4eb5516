/*
 * Holds an embedding level with an isolate flag and an override, which start as false and Unknown.
 */
namespace SolbeTec.Core.Utils
{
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
}
