/*
 * Callback delivering image bytes and pending save requests, each keyed by ImageFormat.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.PlatformImages;

public delegate void GenerationComplete( Dictionary<ImageFormat, byte[]> _imageData, Dictionary<ImageFormat, List<OptionInfo>> _saveRequests );
