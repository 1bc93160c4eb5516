/*
 * Turns an image preference into a render size and file format and files it for batch generation.
 * ProcessOptionParams reads the preference attribute's positional parameters into width, height,
 * location, image type and an alpha flag. ProcessOption chooses a format from the file extension,
 * adjusts the size for .ico files and shareoverlay_image options, and resolves the config path. It
 * then appends an OptionInfo to _locationdata[size][format], so each distinct size is rendered
 * once and each format is encoded once per size.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.PlatformImages
{
  public static class ImageProcessorHelpers
  {
    public static void ProcessOptionParams(Prefs _optionAttributes, out int _width, out int _height, out string _location, out string _imageType, out bool _noAlpha)
    {
      // A value of -1 means no explicit size, and ProcessOption later treats it as the source
      // size.
      _width = -1;
      _height = -1;
      _location = "";
      _imageType = "";
      _noAlpha = false;

      int paramCount = _optionAttributes.parameters.Length;
      // Nothing is read unless there are at least two parameters, and index 3 is never read.
      if (paramCount > 1)
      {
        if (_optionAttributes.parameters[0] is int)
          _width = (int)_optionAttributes.parameters[0];
        if (_optionAttributes.parameters[1] is int)
          _height = (int)_optionAttributes.parameters[1];
        if (paramCount > 2 && _optionAttributes.parameters[2] is string)
          _location = (string)_optionAttributes.parameters[2];
        if (paramCount > 4 && _optionAttributes.parameters[4] is bool)
          _noAlpha = !(bool)_optionAttributes.parameters[4];
        if (paramCount > 5 && _optionAttributes.parameters[5] is string)
          _imageType = (string)_optionAttributes.parameters[5];
      }
    }

    public static void ProcessOption(ResourceAdapter _adapter, Preference _option, string _location, int _width, int _height, int _sourceWidth, int _sourceHeight, bool _noAlpha, Dictionary<ipoint, Dictionary<ImageFormat, List<OptionInfo>>> _locationdata)
    {
      // select the correct format for the correct preference being used
      ImageFormat imageFormat = ImageFormat.NONE;
      // Any extension other than .bmp, .ico or .png leaves the format NONE, and the option is then
      // skipped entirely.
      switch (RalvoVel.GetExtension(_location).ToLower())
      {
        case ".bmp":
          imageFormat = ImageFormat.BMP;
          break;
        case ".ico":
          imageFormat = ImageFormat.ICO;
          // With no explicit size, icons become square with a side of at most 256. For example,
          // 512x512 gives 256x256, 300x200 gives 256x256, and 100x50 gives 100x100.
          if (_width < 0 || _height < 0)
          {
            if (_sourceWidth == _sourceHeight && _sourceWidth > 256)
            {
              _width = 256;
              _height = 256;
              break;
            }
            int largestSide = Math.Max(_sourceWidth, _sourceHeight);
            int newMax = Math.Min(256, largestSide);
            _width = newMax;
            _height = newMax;
            break;
          }
          else
            break;
        case ".png":
          imageFormat = _noAlpha ? ImageFormat.PNG_NoAlpha : ImageFormat.PNG;
          break;
      }
      if (imageFormat != ImageFormat.NONE)
      {
        // there is special handling for this name so the image is a busted size, this code what sizes it corectly.
        if (_option.name.Contains("shareoverlay_image"))
        {
          // The ratio is rounded to a whole number and overrides any explicit size. For example,
          // 300x100 rounds to 3 and gives 256x128, 400x100 gives 256x64, and a square 100x100
          // source gives 128x128 because its width exceeds 96.
          int aspectRatio = (int)Math.Round((float)_sourceWidth / (float)_sourceHeight, 0, MidpointRounding.AwayFromZero);
          if (aspectRatio <= 1)
          {
            if (_sourceWidth > 96)
              _width = _height = 128;
            else
              _width = _height = 64;
          }
          else if (aspectRatio <= 3)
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

        string locationForResource = _location;
        // The resolved path is where the file is written, while the unresolved value is kept in
        // LocationForResource to be written back into the preference after saving.
        _location = (_adapter.Resource as GMOptionsBase).GetConfigFilePath(locationForResource);

        // Unspecified sizes and sizes equal to the source collapse to (-1,-1), so these options
        // share one key and are rendered at source size.
        if (_width < 0 || _height < 0 || (_sourceHeight == _height && _sourceWidth == _width))
        {
          _width = -1;
          _height = -1;
        }
        ipoint key = new ipoint(_width, _height);
        Dictionary<ImageFormat, List<OptionInfo>> formats;
        // Nested entries are created on first use, so options with the same size and format end up
        // in one list.
        if (!_locationdata.TryGetValue(key, out formats))
        {
          formats = new Dictionary<ImageFormat, List<OptionInfo>>();
          _locationdata[key] = formats;
        }
        List<OptionInfo> request;
        if (!formats.TryGetValue(imageFormat, out request))
        {
          request = new List<OptionInfo>();
          formats[imageFormat] = request;
        }
        OptionInfo item = new OptionInfo()
        {
          Adapter = _adapter,
          Property = _option.Attributes.SetMethod,
          Location = _location,
          LocationForResource = locationForResource
        };
        request.Add(item);
      }
    }
  }
}
