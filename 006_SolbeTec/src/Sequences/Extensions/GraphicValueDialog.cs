/*
 * Edits a sprite-asset keyframe in a dialog built from a named layout. SetupValueDialog fills an
 * optional channel box and a resource picker from the existing keyframe and links an image gallery
 * to that picker. GetValueDialogResult reads the same gadgets back into a new keyframe. The two
 * methods are connected only through gadget names, so "textbox_channel" and "resource_input" must
 * exist in the layout and match in both places. Accepting a resource in the picker drives the
 * gallery, and double-clicking a gallery frame can open the image editor.
 */
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences.Resources;


namespace SolbeTec.Sequences.Extensions
{
    public sealed class GraphicValueDialog : BaseValueDialog
    {
        protected override IKeyframeData GetValueDialogResult(GUIBase _gadget, out int _channel)
        {
            // channel
            NumericTextBox channelTextbox = _gadget.FindGadget<NumericTextBox>("textbox_channel", true);
            // The channel box is optional in the layout; without it the channel falls back to 0.
            if (channelTextbox != null)
            {
                _channel = ((int)channelTextbox.Value);
            }
            else
            {
                _channel = 0;
            }
            
            // sprite asset keyframe
            DnDResourceSelection resourcePicker = _gadget.FindGadget<DnDResourceSelection>("resource_input", true);
            // An empty picker still yields a keyframe, built with null, so both branches hand the
            // caller a new object.
            if (resourcePicker.SelectedResource != null)
            {
                return new AssetSpriteKeyframe()
                {
                    Id = resourcePicker.SelectedResource
                };
            }
            else
            {
                return new AssetSpriteKeyframe(null);
            }
        }

        protected override void SetupValueDialog(IWindowInterface _interface, GUIBase _parent, IKeyframeData _data, int _channel)
        {
            // setup channel
            NumericTextBox channelTextbox = _parent.FindGadget<NumericTextBox>("textbox_channel", true);
            if (channelTextbox != null)
            {
                channelTextbox.Value = _channel;
            }
            
            // sprite picker
            DnDResourceSelection resourcePicker = _parent.FindGadget<DnDResourceSelection>("resource_input", true);
            
            // gallery
            GUIBase gallerypanel = _parent.FindGadget("panel_gallery", true);
            // The gallery starts deactivated and is given a resource only from the picker's accept
            // handler below, so it stays inert until a sprite is accepted.
            ImageGallery gallery = new ImageGallery(_interface, true);
            gallery.Initialise(gallerypanel, "SpriteEditorTimeline");
            gallery.Deactivate();
            gallery.OnFrameDoubleClick.DoEveryTime((int _index) =>
            {
                ResourceBase res = resourcePicker.SelectedResource;
                // Frames go to the image editor only for sprites of the Normal type, together with
                // the index of the double-clicked frame. The cast means the picked resource must
                // be a GMSprite.
                if (res != null && ((GMSprite)res).type == eGMSpriteType.Normal)
                {
                    Command.execute("open_image_editor", res, _index);
                }
            });
            resourcePicker.OnInputValueAccepted.DoEveryTime((string _val)=>
            {
                ResourceBase res = resourcePicker.SelectedResource;
                // An accepted sprite is passed to the gallery with 0 as the second argument;
                // clearing the picker deactivates the gallery again.
                if (res != null)
                {
                    gallery.SetResource(res, 0);
                }
                else
                {
                    gallery.Deactivate();                    
                }
            });
            
            // value
            if (_data != null)
            {
                // A keyframe passed in must be an AssetKeyframe, or the cast throws; its Id
                // becomes the picker's selection.
                AssetKeyframe assetData = (AssetKeyframe)_data;
                resourcePicker.SelectedResource = assetData.Id;
            }
        }

        protected override void OnClosedAfterAccept()
        {
            // nothing            
        }

        protected override void OnClosedAfterCancel()
        {
            // nothing
        }
        
        public GraphicValueDialog(string layoutname)
            : base(layoutname)
        {
        }               
    }
}
