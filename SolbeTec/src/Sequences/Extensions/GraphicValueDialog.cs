/*
 * Per-channel tab logic for sprite graphic keyframes: a resource picker chooses the sprite and an
 * image gallery beneath it shows that sprite's frames. SetupValueDialog wires picker changes into
 * the gallery and gallery double-clicks into the image editor, then loads existing data into the
 * picker. GetValueDialogResult turns the picker's selection back into an AssetSpriteKeyframe when
 * OK is pressed.
 */
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using static SolbeTec.GUI.Gadgets.Sprite.ImageGallery;

namespace SolbeTec.Sequences.Extensions
{
    public sealed class GraphicValueDialog : BaseValueDialog
    {

        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            NumericTextBox textboxChannel = _gadget.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                _channel = (int)textboxChannel.Value;
            }
            else
            {
                _channel = 0;
            }

            DnDResourceSelection select = _gadget.FindGadget<DnDResourceSelection>("resource_input");
            // With no sprite picked, the channel still gets a keyframe, built from null, rather
            // than no value.
            if (select.SelectedResource != null)
            {
                return new AssetSpriteKeyframe() { Id = select.SelectedResource };
            }
            return new AssetSpriteKeyframe(null);
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            NumericTextBox textboxChannel = _parent.FindGadget<NumericTextBox>("textbox_channel");
            if (textboxChannel != null)
            {
                textboxChannel.Value = _channel;
            }

            DnDResourceSelection resourcePicker = _parent.FindGadget<DnDResourceSelection>("resource_input");
            GUIBase panel = _parent.FindGadget("panel_gallery", true);
            // The gallery starts deactivated and is filled only when the picker accepts a value,
            // so an empty picker shows no frames.
            ImageGallery gallery = new ImageGallery(_interface, true);
            gallery.Initialise(panel, "SpriteEditorTimeline");
            gallery.Deactivate(true, _setSprite: false);
            // The double-clicked frame index is forwarded unchanged to the image editor command.
            gallery.OnFrameDoubleClick.DoEveryTime((int _index) =>
            {
                ResourceBase resource = resourcePicker.SelectedResource;
                // Casts to GMSprite without checking, so a resource of another type makes this
                // throw. The image editor is opened only for bitmap sprites.
                if (resource != null && (resource as GMSprite).type == eGMSpriteType.Bitmap)
                {
                    Command.execute("open_image_editor", resource, _index);
                }
            });
            // A cleared picker deactivates the gallery again, and any chosen resource reloads it
            // starting at frame 0.
            resourcePicker.OnInputValueAccepted.DoEveryTime((string _val) =>
            {
                ResourceBase resource = resourcePicker.SelectedResource;
                if (resource != null)
                {
                    gallery.SetResource(resource, 0);
                }
                else
                {
                    gallery.Deactivate(true, _setSprite: false);
                }
            });
            // Existing data is cast to AssetKeyframe, so it must be that type or derive from it.
            if (_data != null)
            {
                AssetKeyframe kf = (AssetKeyframe)_data;
                resourcePicker.SelectedResource = kf.Id;
            }
        }

        protected override void OnClosedAfterAccept()
        {
        }

        protected override void OnClosedAfterCancel()
        {
        }

        public GraphicValueDialog(string layoutname) : base(layoutname)
        {
        }
    }
}
