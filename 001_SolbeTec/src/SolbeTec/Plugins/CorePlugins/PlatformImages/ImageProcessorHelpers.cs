/*
 * Reads an image preference's attribute parameters into size, path and alpha settings. It then
 * files a save request into a two-level map keyed first by output size and then by image format.
 * Requests that end up with the same size and format share one list, so one render and one encode
 * can serve several files. ProcessOptionParams supplies the values that ProcessOption takes.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.PlatformImages
{
    public static class ImageProcessorHelpers
    {
        /// <summary>
        /// Width and height of -1 mean no explicit size. Fewer than two parameters leave every
        /// output at its default. Parameter 2 is the path and parameter 5 the image type, each read
        /// only when it is present and of the right type.
        /// </summary>
        public static void ProcessOptionParams(Prefs _optionAttributes, out int _width, out int _height, out string _location, out string _imageType, out bool _noAlpha)
        {
            _width = -1;
            _height = -1;
            _location = "";
            _imageType = "";
            _noAlpha = false;

            int paramCount = _optionAttributes.parameters.Length;

            if (paramCount > 1)
            {
                if (_optionAttributes.parameters[0] is int)
                    _width = (int)_optionAttributes.parameters[0];

                if (_optionAttributes.parameters[1] is int)
                    _height = (int)_optionAttributes.parameters[1];

                if (paramCount > 2 && _optionAttributes.parameters[2] is string)
                    _location = (string)_optionAttributes.parameters[2];

                // Parameter 4 is inverted: true gives _noAlpha false, and false gives _noAlpha
                // true.
                if (paramCount > 4 && _optionAttributes.parameters[4] is bool)
                    _noAlpha = !(bool)_optionAttributes.parameters[4];

                if (paramCount > 5 && _optionAttributes.parameters[5] is string)
                    _imageType = (string)_optionAttributes.parameters[5];
            }
        }

        /// <summary>
        /// Only .bmp, .ico and .png are recognised, with the extension compared case-insensitively;
        /// any other extension returns without adding a request.
        /// </summary>
        public static void ProcessOption(ResourceAdapter _adapter, Preference _option, string _location, int _width, int _height, int _sourceWidth, int _sourceHeight, bool _noAlpha, Dictionary<ipoint, Dictionary<ImageFormat, List<OptionInfo>>> _locationdata)
        {
            ImageFormat imageFormat = ImageFormat.NONE;

            switch (RalvoVel.GetExtension(_location).ToLower())
            {
                case ".bmp":
                    imageFormat = ImageFormat.BMP;
                    break;

                case ".ico":
                    imageFormat = ImageFormat.ICO;

                    // An icon with no explicit size is made square, with its side set to the
                    // larger source side capped at 256. For example, 300x200 gives 256x256 and
                    // 48x32 gives 48x48.
                    if (_width < 0 || _height < 0)
                    {
                        if (_sourceWidth == _sourceHeight && _sourceWidth > 256)
                        {
                            _width = 256;
                            _height = 256;
                        }
                        else
                        {
                            int max = Math.Max(_sourceWidth, _sourceHeight);
                            max = Math.Min(256, max);
                            _width = max;
                            _height = max;
                        }
                    }
                    break;

                case ".png":
                    // A .png becomes the format without alpha when _noAlpha is set.
                    imageFormat = _noAlpha ? ImageFormat.PNG_NoAlpha : ImageFormat.PNG;
                    break;
            }

            if (imageFormat == ImageFormat.NONE)
                return;

            // Share overlay images ignore any configured size and use one chosen from the source
            // aspect ratio, rounded half away from zero. For example, 100x100 gives 1, and with a
            // width over 96 that is 128x128. 200x100 gives 2, so 256x128. 250x100 rounds 2.5 up to
            // 3, still 256x128. 500x100 gives 5, so 256x64.
            if (_option.name.Contains("shareoverlay_image"))
            {
                int ratio = (int)Math.Round((float)_sourceWidth / (float)_sourceHeight, 0, MidpointRounding.AwayFromZero);
                if (ratio <= 1)
                {
                    if (_sourceWidth > 96)
                    {
                        _width = 128;
                        _height = 128;
                    }
                    else
                    {
                        _width = 64;
                        _height = 64;
                    }
                }
                else if (ratio <= 3)
                {
                    _width = 256;
                    _height = 128;
                }
                else
                {
                    _width = 256;
                    _height = 64;
                }
            }

            string relativeSavePath = _location;
            // The relative path is kept for LocationForResource; the full config-file path is used
            // for writing.
            _location = (_adapter.Resource as SolbeTec.Resources.GMOptionsBase).GetConfigFilePath(relativeSavePath);

            // A missing size, or one equal to the source size, becomes (-1,-1), meaning render at
            // source size. So a 256x256 request on a 256x256 source goes in the same group as
            // unsized requests.
            if (_width < 0 || _height < 0 || ((_sourceHeight == _height) && (_sourceWidth == _width)))
            {
                _width = -1;
                _height = -1;
            }

            ipoint location = new ipoint(_width, _height);
            Dictionary<ImageFormat, List<OptionInfo>> optionsLocation;
            if (!_locationdata.TryGetValue(location, out optionsLocation))
            {
                optionsLocation = new Dictionary<ImageFormat, List<OptionInfo>>();
                _locationdata[location] = optionsLocation;
            }

            List<OptionInfo> formatRequests;
            if (!optionsLocation.TryGetValue(imageFormat, out formatRequests))
            {
                formatRequests = new List<OptionInfo>();
                optionsLocation[imageFormat] = formatRequests;
            }

            // Property holds the preference's setter; it is invoked with the relative path after
            // the save succeeds.
            OptionInfo optionInfo = new OptionInfo
                                    {
                                        Adapter = _adapter,
                                        Property = _option.Attributes.SetMethod,
                                        Location = _location,
                                        LocationForResource = relativeSavePath
                                    };

            formatRequests.Add(optionInfo);
        }
    }
}
