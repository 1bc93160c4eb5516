/*
 * Supplies a fixed table that pairs resource types with the adapter types that wrap them, and
 * nothing more: no adapter is created here and no state is kept between calls. Adding a resource
 * type whose adapter the IDE holds means adding its pair to the list below.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.Resources;

/// <summary>
/// Maps each resource type whose adapter the IDE itself holds (the project, code, options and
/// extension resources) to that adapter, as pairs of (resource type, adapter type); the editor
/// plugins give the pairs of their own resources. ResourceInfo.FindAllResourceAdapters finds this
/// class by its name in every loaded assembly.
/// </summary>
public class ResourceAdapterProvider : IProvideResourceAdapters
{
	/// <summary>
	/// Builds and returns a new list on every call, so a caller can change what it gets back
	/// without affecting later calls.
	/// </summary>
	public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
	{
		// Item1 of each tuple is the resource type and Item2 is its adapter type, as in (GMScript,
		// GMScriptAdapter). The 27 pairs list ten project, code and extension resources, followed
		// by seventeen option resources.
		return new List<Tuple<Type, Type>>()
		{
			new Tuple<Type, Type>(typeof(GMProject), typeof(GMProjectAdapter)),
			new Tuple<Type, Type>(typeof(GMScript), typeof(GMScriptAdapter)),
			new Tuple<Type, Type>(typeof(GMShader), typeof(GMShaderAdapter)),
			new Tuple<Type, Type>(typeof(GMTimeline), typeof(GMTimelineAdapter)),
			new Tuple<Type, Type>(typeof(GMIncludedFile), typeof(GMIncludedFileAdapter)),
			new Tuple<Type, Type>(typeof(GMExtension), typeof(GMExtensionAdapter)),
			new Tuple<Type, Type>(typeof(GMExtensionFunction), typeof(GMExtensionFunctionAdapter)),
			new Tuple<Type, Type>(typeof(GMPSEmitter), typeof(GMPSEmitterAdapter)),
			new Tuple<Type, Type>(typeof(GMShape), typeof(GMShapeAdapter)),
			new Tuple<Type, Type>(typeof(GMAssetTrack), typeof(GMAssetTrackAdapter)),
			new Tuple<Type, Type>(typeof(GMMainOptions), typeof(GMMainOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMWindowsOptions), typeof(GMWindowsOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMMacOptions), typeof(GMMacOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMLinuxOptions), typeof(GMLinuxOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMiOSOptions), typeof(GMiOSOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMtvOSOptions), typeof(GMtvOSOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMAndroidOptions), typeof(GMAndroidOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMAmazonFireOptions), typeof(GMAmazonFireOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMWindowsUAPOptions), typeof(GMWindowsUAPOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMXBoxOneOptions), typeof(GMXBoxOneOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMXboxSeriesXSOptions), typeof(GMXboxSeriesXSOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMSwitchOptions), typeof(GMSwitchOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMWasmOptions), typeof(GMWasmOptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMHtml5Options), typeof(GMHtml5OptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMPS4Options), typeof(GMPS4OptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMPS5Options), typeof(GMPS5OptionsAdapter)),
			new Tuple<Type, Type>(typeof(GMTormeViaOptions), typeof(GMTormeViaOptionsAdapter)),
		};
	}
}
