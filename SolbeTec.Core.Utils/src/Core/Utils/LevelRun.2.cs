/*
 * Collects character entries under one embedding level given at construction.
 */
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	internal class LevelRun
	{
		internal int EmbeddingLevel;
		internal List<CharacterInformation> CharacterInfos;

		internal LevelRun(int _embeddingLevel)
		{
			EmbeddingLevel = _embeddingLevel;
			CharacterInfos = new List<CharacterInformation>();
		}

		/// <summary>
		/// Appends the other run's entries at the end; this run's level is kept.
		/// </summary>
		internal void Merge(LevelRun _other)
		{
			CharacterInfos.AddRange(_other.CharacterInfos);
		}
	}
}
