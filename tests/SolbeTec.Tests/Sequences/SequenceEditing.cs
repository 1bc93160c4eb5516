using System;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Tests.Sequences
{
	// What the sequence plugin gives the IDE when it loads: its resource/track adapters (the
	// plugin's ResourceAdapterProvider table) and the sequence extensions its entry point scans
	// for on "ide_loaded".
	static class SequenceEditing
	{
		static readonly (Type res, Type adapter)[] ms_adapters =
		{
			(typeof(GMAnimCurve), typeof(GMAnimCurveAdapter)),
			(typeof(GMAnimCurveChannel), typeof(GMAnimCurveChannelAdapter)),
			(typeof(GMBaseTrack), typeof(GMTrackAdapter)),
			(typeof(GMAudioTrack), typeof(GMAudioTrackAdapter)),
			(typeof(GMParameterTrack), typeof(GMParameterTrackAdapter)),
			(typeof(GMRealTrack), typeof(GMRealTrackAdapter)),
			(typeof(GMSequence), typeof(GMSequenceAdapter)),
		};

		/// <summary>The plugin's adapters alone, on the resource types found.</summary>
		public static void SetAdapters()
		{
			foreach (var (res, adapter) in ms_adapters)
				(SerialiseInfo.GetMetaData(res.Name) as ResourceMetaData)?.SetAdapterType(adapter);
		}

		public static void Load()
		{
			FileIO.SetDefaultFileFunctions();
			MessageIO.SetDefaultMessageFunctions();
			ResourceInfo.FindAllResources();
			SetAdapters();
			if (SequenceExtensionManager.GetExtensions() == null)
			{
				SequenceExtensionManager.Initialise();
				Command.execute("LoadSequenceExtensions");
			}
		}
	}
}
