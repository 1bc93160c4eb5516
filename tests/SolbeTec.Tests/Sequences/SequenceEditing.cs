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

		public static void Load()
		{
			FileIO.SetDefaultFileFunctions();
			MessageIO.SetDefaultMessageFunctions();
			ResourceInfo.FindAllResources();
			foreach (var (res, adapter) in ms_adapters)
				(SerialiseInfo.GetMetaData(res.Name) as ResourceMetaData)?.SetAdapterType(adapter);
			if (SequenceExtensionManager.GetExtensions() == null)
			{
				SequenceExtensionManager.Initialise();
				Command.execute("LoadSequenceExtensions");
			}
		}
	}
}
