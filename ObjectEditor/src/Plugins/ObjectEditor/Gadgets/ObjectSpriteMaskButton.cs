/*
 * A browse button that accepts drags whose first gadget carries a GMSprite as its Tag. It tints
 * itself yellow while such a drag hovers and restores the saved colour when the drag leaves or
 * drops. On drop it passes the sprite to OnSpriteResourceDropped listeners. Its label shows the
 * bound resource's name, or localised text when the bound value is not a resource.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ObjectEditor.Gadgets
{
    public class ObjectSpriteMaskButton : BrowseButton
    {
        /// <summary>
        /// This is Colour_Up as it was before the first acceptable drag-over. It is captured only
        /// while null, so later drag-overs don't overwrite it with yellow.
        /// </summary>
        public Colour m_defaultColour;

        public delegate void SpriteResourceDroppedCallback(GMSprite _sprite);
        public WeakEventStruct<SpriteResourceDroppedCallback> OnSpriteResourceDropped = new WeakEventStruct<SpriteResourceDroppedCallback>();

        public ObjectSpriteMaskButton()
        {
            this.OnDragOver.DoEveryTime(this.DragOverEvent);
            this.OnDragLeave.DoEveryTime(this.DragLeaveEvent);
            this.OnPreviewDropTarget.DoEveryTime(this.PreviewDropTargetEvent);
            this.OnWillAcceptDragGadget.DoEveryTime(this.WillAcceptDragGadgetEvent);
            this.OnGadgetDropped.DoEveryTime(this.GadgetDroppedEvent);
        }

        public override void Destroy()
        {
            // Listeners are cleared before base teardown so the event holds no callbacks past
            // destruction.
            OnSpriteResourceDropped.ClearListeners();
            base.Destroy();
        }

        /// <summary>
        /// Every handler passes only the first dragged gadget, so a mixed drag is judged by its
        /// first item and the list must be non-empty.
        /// </summary>
        private bool CanAcceptDragGadget(GUIBase _dragGadget)
        {
            return _dragGadget.Tag is GMSprite;
        }

        protected void DragOverEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                if (this.m_defaultColour == null)
                {
                    this.m_defaultColour = this.Colour_Up;
                }
                this.Colour_Up = Colour.Yellow;
                this.DirtyLayout();
            }
        }

        protected void DragLeaveEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            if (CanAcceptDragGadget(_dragGadgets[0]))
            {
                this.Colour_Up = this.m_defaultColour;
                this.DirtyLayout();
            }
        }

        protected GUIBase PreviewDropTargetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // Returning this makes the button the drop target, while null declines it.
            return CanAcceptDragGadget(_dragGadgets[0]) ? this : null;
        }

        protected bool WillAcceptDragGadgetEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            return CanAcceptDragGadget(_dragGadgets[0]);
        }

        protected void GadgetDroppedEvent(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // The highlight is reset before checking listeners, so it clears even when no sprite
            // is delivered.
            this.Colour_Up = m_defaultColour;
            this.DirtyLayout();

            if (OnSpriteResourceDropped.HasListeners)
            {
                GMSprite newSprite = _dragGadgets[0].Tag as GMSprite;
                if (newSprite != null)
                {
                    OnSpriteResourceDropped.Throw(newSprite);
                }
            }
        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Any value that is not a ResourceBase, including null, falls through to the localised
            // same-mask label.
            ResourceBase sprResource = _propertyValue as ResourceBase;
            if (sprResource != null)
                Label = sprResource.name;
            else
                LocalisedLabel = "ObjectEditor_SameMask";
        }
    }
}
