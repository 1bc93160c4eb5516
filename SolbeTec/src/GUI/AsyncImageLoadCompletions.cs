/*
 * Answers whether a batch of recently finished asynchronous image loads could affect something a
 * caller is waiting on. The GUI style check walks from the style's frame texture to its image
 * reference and then to its file name. The file name is then matched by exact string equality
 * against each completion's path. When more than four completions arrive together the answer is
 * always yes, so callers do not search a long trail.
 */
namespace SolbeTec.GUI
{
	using System.Collections.Immutable;

	public class AsyncLoadCompletion
	{
		/// <summary>
		/// May be null, in which case ToString returns a fixed message.
		/// </summary>
		public readonly string PathLoaded;

		public AsyncLoadCompletion(string pathLoaded)
		{
			PathLoaded = pathLoaded;
		}

		public override string ToString()
		{
			if (PathLoaded == null)
			{
				return "Null string path";
			}
			return PathLoaded.ToString();
		}
	}

	public class AsyncImageLoadCompletions
	{
		public readonly ImmutableArray<AsyncLoadCompletion> RecentCompletions;

		public AsyncImageLoadCompletions(ImmutableArray<AsyncLoadCompletion> recentCompletions)
		{
			RecentCompletions = recentCompletions;
		}

		public int Count => RecentCompletions.Length;
	}

	public static class AsyncLoadCompletionsExtensions
	{
		//We don't want huge trails of past items. Just operate on recency. Past some threshold of
		//events, give up, and assume anything might have come in.
		private const int PessimismLimit = 4;

		public static bool ContainsGUIStyleCompletion(this AsyncImageLoadCompletions loadCompletions, Styles.GUIStyle styleAwaited)
		{
			return loadCompletions.ContainsImageRefCompletion(styleAwaited?.Frame?.FrameTexture?.GetActualTexture()?.ImageRef);
		}

		public static bool ContainsImageRefCompletion(this AsyncImageLoadCompletions loadCompletions, Core.Utils.ImageRef imageRefAwaited)
		{
			return loadCompletions.ContainsFileCompletion(imageRefAwaited?.filename);
		}

		public static bool ContainsFileCompletion(this AsyncImageLoadCompletions loadCompletions, string imageFilePath)
		{
			// A null path returns false even past the pessimism limit; this includes a null
			// anywhere in the style-to-filename chain.
			if (imageFilePath == null)
			{
				return false;
			}

			// For example, a Count of 5 returns true even for a file that was never loaded.
			if (loadCompletions.Count > PessimismLimit)
			{
				return true;
			}

			int count = loadCompletions.RecentCompletions.Length;
			for (int i = 0; i < count; i++)
			{
				string loaded = loadCompletions.RecentCompletions[i].PathLoaded;
				if (loaded != null && loaded == imageFilePath)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Also matches subclasses of TCompletionRecord, and ignores the pessimism limit.
		/// </summary>
		public static bool ContainsType<TCompletionRecord>(this AsyncImageLoadCompletions recentCompletions) where TCompletionRecord : AsyncLoadCompletion
		{
			foreach (AsyncLoadCompletion completion in recentCompletions.RecentCompletions)
			{
				if (completion is TCompletionRecord)
				{
					return true;
				}
			}
			return false;
		}
	}
}
