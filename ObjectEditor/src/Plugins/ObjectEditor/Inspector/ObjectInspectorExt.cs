/*
 * Extends the inspector for GMObject resources in two ways. It adds a button in the physics
 * category that opens the collision shape editor in its own window. It also supplies a preview
 * gadget that shows the object's sprite.
 */
#region Using Statements

using System;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Inspector;
using SolbeTec.Plugins.ObjectEditor.Gadgets;
using SolbeTec.Resources;

#endregion

namespace SolbeTec.Plugins.ObjectEditor.Inspector {
    class ObjectInspectorExt : InspectorResourceExt {
        public override Type SupportedType => typeof( GMObject );

        /// <summary>
        /// The second argument is the name of the OpenCollisionShapeEditor method below; Order 190
        /// sets its position inside the physics category.
        /// </summary>
        public override IEnumerable<InspectableAttribute> ExtraAttributes => new InspectableAttribute[] {
            new InspectableExtMethodAttribute( "ObjectEditor_ModifyCollisionShape", "OpenCollisionShapeEditor", "Inspector_ExtButton" ) { Category = "Inspector_Category_Physics", Order = 190 }
        };

        /// <summary>
        /// Returns null if the object or m_module is null, or if the layout does not produce a
        /// Window as its first top-level gadget.
        /// </summary>
        public Window OpenCollisionShapeEditor( GMObject _object ) {
            Window retWin = null;
            if( ( _object != null ) && ( m_module != null ) ) {
                IWindowInterface winIFace = m_module.Package.WindowManager;
                List<IGadget> topgadget = m_module.Package.WindowManager.CreateLayout( "ObjectEditor_PhysicsShapeWindow" );
                // Only the first top-level gadget of the named layout is used, and only if it is a
                // Window.
                retWin = ( topgadget != null && topgadget.Count > 0 ) ? topgadget[0] as Window : null;
                if( retWin != null ) {
                    winIFace.AddWindow( retWin );
                    winIFace.SetFocus( retWin, true, true, false );
                    // The PhysicsShapeEditor is not kept in a field; it is constructed with the
                    // object, the module and the new window.
                    new PhysicsShapeEditor( _object, m_module, retWin );
                }
            }
            return retWin;
        }

        public override bool HasPreviewGadget => true;

        public override IInspectorPreviewGadget GetPreviewGadget( object _item, IInspectorModule _module ) {
            GMObject spriteObject = _item as GMObject;

            // Items that are not GMObjects get no preview.
            if( spriteObject != null ) {
                ObjectPreviewGadget objectPreviewGadget = new ObjectPreviewGadget();
                objectPreviewGadget.SetSource( spriteObject );
                return objectPreviewGadget;
            }

            return null;
        }

        #region ObjectPreviewGadget

        class ObjectPreviewGadget : InspectorImagePreview {
            public override void SetSource( object _source ) {
                GMObject spriteObject = _source as GMObject;
                // A null source passes a null sprite id; the width and height that come back set
                // the preview's content size.
                m_image.SetImageFromSprite( spriteObject?.spriteId, 0, out int width, out int height );
                SetContentSize( width, height );
            }
        }
        #endregion
    }
}
