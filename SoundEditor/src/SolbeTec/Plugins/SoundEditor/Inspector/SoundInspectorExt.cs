/*
 * Serves sound resources in the inspector by giving a single GMSound a preview gadget and by
 * disabling properties that don't fit the selected sounds. Update filters the targets down to
 * sounds, derives four "any sound matches" flags, and each flag disables one property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.SoundEditor.Inspector;

internal class SoundInspectorExt : InspectorResourceExt
{
    public override Type SupportedType => typeof(GMSound);

    public override bool HasPreviewGadget => true;

    public override IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module)
    {
        GMSound sound = _item as GMSound;
        if (sound != null)
        {
            // The module is cast to IProvideIDE to reach the window manager, so a module that
            // isn't one throws here.
            SoundPreviewGadget soundPreviewGadget = new SoundPreviewGadget(((IProvideIDE)_module).Package.WindowManager);
            soundPreviewGadget.SetSource(sound);
            return soundPreviewGadget;
        }
        return null;
    }

    public override void Update(IInspectorModule _module, IList<object> _targets)
    {
        // Deferred query, enumerated again by each Any below; an empty selection leaves all four
        // flags false.
        IEnumerable<GMSound> sounds = from _o in _targets
                                      select _o as GMSound into _s
                                      where _s != null
                                      select _s;
        bool anyOgg = sounds.Any((GMSound _s) => Path.GetExtension(_s.soundFile) == ".ogg");
        bool anyStreamed = sounds.Any((GMSound _s) => _s.compression == eGMSoundCompression.CompressedAndStreamed);
        bool anyNotUncompressed = sounds.Any((GMSound _s) => _s.compression != eGMSoundCompression.Uncompressed);
        bool anyUncompressed = sounds.Any((GMSound _s) => _s.compression == eGMSoundCompression.Uncompressed);
        _module.DisableProperty("audioGroupId", anyStreamed, true);
        _module.DisableProperty("bitDepth", anyNotUncompressed, true);
        _module.DisableProperty("compressionQuality", anyUncompressed, true);
        // Inverted: disabled unless a file's extension is exactly ".ogg" (case-sensitive), so one
        // uncompressed .wav disables both compressionQuality and conversionMode.
        _module.DisableProperty("conversionMode", !anyOgg, true);
    }
}
