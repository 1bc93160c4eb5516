/*
 * A preview window that shows a sprite image tinted by an adjustable colour. The constructor
 * builds the layout, registers a layout-created callback that finds the sprite image and records
 * its starting colour, then attaches the window to a parent and makes it active. Setting
 * SpriteColourMultiplier raises PropertyChanged, and the window's own handler reacts by retinting
 * the image from that recorded colour.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public class ColourDialogPreview : Window, INotifyPropertyChanged
    {
        private const string LayoutId = "ColourDialogPreview";
        private const string LayoutStyleName = "colour_dialog_preview";

        /// <summary>
        /// Read by the layout callback. When it is null, no image gadget is looked up, so
        /// multiplier changes are stored but never drawn.
        /// </summary>
        private string           _spriteImagePath;

        private Image            _spriteImage;
        private Colour           _spriteColourMultiplier;
        /// <summary>
        /// The image's colour right after layout. Tints are always computed from this base, so
        /// repeated multiplier changes do not compound.
        /// </summary>
        private Colour           _spriteRootColour;

        public event PropertyChangedEventHandler PropertyChanged;

        public Colour SpriteColourMultiplier
        {
            get
            {
                return _spriteColourMultiplier;
            }
            set
            {
                SetProperty(ref _spriteColourMultiplier, value);
            }
        }

        public ColourDialogPreview(GUIBase parent, string imagePath)
            : base()
        {
            _spriteImagePath = imagePath;

            // This subscribes the window to its own event, so setting the property updates the
            // image without any outside listener.
            PropertyChanged += OnPropertyChanged;

            // This is registered before the layout is added and LayoutCreated() is called, so the
            // image lookup can run during construction.
            OnLayoutCreated.DoEveryTime(ColourDialogPreview_LayoutCreated);

            StyleName = LayoutStyleName;

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(LayoutId));

            LayoutCreated();

            // A Window parent receives the child through its own AddWindow. Any other gadget uses
            // the GUIBase one. With no parent, the window becomes a top-level window of the window
            // manager.
            if (parent is Window)
            {
                ((parent) as Window).AddWindow(this);
            }
            else if (parent != null)
            {
                parent.AddWindow(this);
            }
            else
            {
                IDE.WindowManager.AddWindow(this, false);
            }

            IDE.WindowManager.SetActiveGadget(this, false, false, false);
        }

        private void ColourDialogPreview_LayoutCreated()
        {
            if (_spriteImagePath == null) return;

            _spriteImage = FindGadget<Image>("sprite_image");
            _spriteImage.ImagePath = _spriteImagePath;

            _spriteRootColour = _spriteImage.ContentColour;
        }

        private void SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = "")
        {
            // The event is raised even when the new value equals the old one. CallerMemberName
            // supplies the calling property's name.
            property = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This guards against multiplier changes made before the image was found, or when
            // there is no image path.
            if (string.Equals(e.PropertyName, nameof(SpriteColourMultiplier)) && _spriteImage != null)
            {
                _spriteImage.ContentColour = _spriteRootColour * SpriteColourMultiplier;
            }
        }

    }
}
