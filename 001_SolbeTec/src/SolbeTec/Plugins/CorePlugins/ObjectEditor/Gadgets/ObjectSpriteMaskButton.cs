/*
 * A browse button that accepts one kind of drop: a gadget whose Tag is an IdReference to a
 * GMSprite resource. While such a drag hovers, the button turns yellow. It saves its previous
 * colour in m_defaultColour and restores it on leave or drop. A successful drop raises
 * OnSpriteResourceDropped with the reference. When bound, the label shows the referenced name, or
 * a localised "same mask" text when the value is not a reference.
 */
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets
{
    public class ObjectSpriteMaskButton : SolbeTec.GUI.Gadgets.BrowseButton
    {
        public delegate void SpriteResourceDroppedCallback(IdReference _sprite);
        /// <summary>
        /// Subscribers receive the sprite reference from each accepted drop.
        /// </summary>
        public WeakEvent<SpriteResourceDroppedCallback> OnSpriteResourceDropped;

        public ObjectSpriteMaskButton()
        {
            OnDragOver += DragOverEvent;
            OnDragLeave += DragLeaveEvent;
            OnPreviewDropTarget += PreviewDropTargetEvent;
            OnWillAcceptDragGadget += WillAcceptDragGadgetEvent;
            OnGadgetDropped += GadgetDroppedEvent;
        }

        /// <summary>
        /// Drops the subscribers before the base teardown, so no callback can fire afterwards.
        /// </summary>
        public override void Destroy()
        {
            OnSpriteResourceDropped = null;

            base.Destroy();
        }

        /// <summary>
        /// All the drag handlers judge the drag by this test, applied only to the first dragged
        /// gadget.
        /// </summary>
        private bool CanAcceptDragGadget(GUIBase _dragGadget)
        {
            IdReference reference = _dragGadget.Tag as IdReference;
            return reference != null && (reference.resource as GMSprite) != null;
        }

        protected void DragOverEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                // The colour is captured only once, so later DragOver events do not overwrite the
                // saved colour with yellow.
                if (m_defaultColour == null)
                {
                    m_defaultColour = Colour_Up;
                }

                Colour_Up = new Colour(eColour.Yellow);
                DirtyLayout();
            }
        }

        protected void DragLeaveEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                Colour_Up = m_defaultColour;
                DirtyLayout();
            }
        }

        /// <summary>
        /// Returning this makes the button itself the drop target. Returning null declines the
        /// drag.
        /// </summary>
        protected GUIBase PreviewDropTargetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                return this;
            }

            return null;
        }

        protected bool WillAcceptDragGadgetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            return CanAcceptDragGadget(_dragGadgets[0]);
        }

        /// <summary>
        /// The colour is restored before the type check, so the highlight clears whatever was
        /// dropped.
        /// </summary>
        protected void GadgetDroppedEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            Colour_Up = m_defaultColour;
            DirtyLayout();

            if (OnSpriteResourceDropped != null)
            {

                // The tag is checked again so that only sprite references reach subscribers.
                IdReference reference = _dragGadgets[0].Tag as IdReference;
                if (reference != null && (reference.resource as GMSprite) != null)
                {
                    OnSpriteResourceDropped.Throw(reference);
                }
            }
        }

        /// <summary>
        /// A non-null reference shows its name. Any other value, including null, shows the
        /// localised same-mask text.
        /// </summary>
        protected override void SetFromBoundProperty(object _propertyValue)
        {
            IdReference reference = _propertyValue as IdReference;
            if (reference != null)
            {
                Label = reference.name;
            }
            else
            {
                LocalisedLabel = "ObjectEditor_SameMask";
            }
        }

        /// <summary>
        /// Holds the colour in use before the first accepted hover, and is reapplied on leave and
        /// drop.
        /// </summary>
        public Colour m_defaultColour;
    }
}
