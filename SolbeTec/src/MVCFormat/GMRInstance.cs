/*
 * Exposes one room instance's data through two wrappers over the same GMRInstance_Model: a
 * controller that can read and change it, and a view that can only read it. Each controller
 * property reads straight from the model. Each setter first requires the model's locked flag to be
 * false. Most setters also pass the new value, the property's reflected PropertyInfo and the
 * wrapped object to Validation.Validate. A rejected write is dropped silently, so callers learn
 * the outcome only by reading the property back. Lists of overridden properties are rebuilt on
 * every read, so changing a returned list never changes the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SolbeTec.Core.Undo;

using SolbeTec.Core;
using SolbeTec.Core.Utils;

using SolbeTec.FileAPI;

using SolbeTec.MVCFormat;

using SolbeTec.MVC;

using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
  ///<summary>
  /// GMRInstance_Controller
  ///</summary>
  [Inspectable(Label="GMRInstance", Order=1398, IsLocalised=false)]
  public class GMRInstance_Controller : GMRItem_Controller
  {
    /// <summary>
    /// Casts the wrapped object with 'as', so it is null when the wrapped object is not a
    /// GMRInstance_Model. Every property below would then throw NullReferenceException on first
    /// use.
    /// </summary>
    private GMRInstance_Model                objectModel
    {
      get { return m_pObject as GMRInstance_Model; }
    }
    
    /// <summary>
    /// Reports the model type this controller wraps, overriding the base class value.
    /// </summary>
    internal override Type ModelType { get { return typeof(GMRInstance_Model); } }
    /// <summary>
    /// Hides the base view property with the more specific view type; the cast yields null if the
    /// model's view is of another type.
    /// </summary>
    public new GMRInstance_View view{ get { return m_pObject.view as GMRInstance_View; } }
    /// <summary>
    /// Because this uses 'new' rather than override, code holding a base-typed reference reads the
    /// base member instead of this one.
    /// </summary>
    public new Type parentType{ get { return typeof(GMRItem_Controller); } } 
    /// <summary>
    /// Returns this same controller, typed as its base class, not a separate parent object.
    /// </summary>
    public GMRItem_Controller parent { get { return this; } } 

      /// <summary>
      /// Reads and writes the instance's overridden properties as controllers, while the model
      /// stores them as models.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="properties", Tooltip="Inspector_Tooltip_properties", Order=1429, IsLocalised=false)]
      public List<GMOverriddenProperty_Controller> properties
      {
        get
        {
          // A null model list is passed through as null, not turned into an empty list, so callers
          // must check for null.
          if(objectModel.properties == null)
            return null;
          // A fresh list is built on each read; adding to or removing from it has no effect on the
          // model.
          List<GMOverriddenProperty_Controller> ovwrective = new List<GMOverriddenProperty_Controller>();
          foreach(GMOverriddenProperty_Model instance in objectModel.properties)
          {
            // Null entries in the model list are skipped, so the returned count can be lower; for
            // example, a model list of three with one null gives two controllers.
            if(instance != null)
                ovwrective.Add(instance.controller);
          }
          return ovwrective;
        }
        set
        {
          // The string passed to GetProperty must match this property's name exactly, because the
          // PropertyInfo is looked up by name on the runtime type.
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("properties"), m_pObject ) )
          {
                // Assigning null clears the model list rather than emptying it.
                if (value == null)
                    objectModel.properties = null;
                else
                {
                // Each controller is mapped back to its model by id through the model manager, so
                // only the ids of the given controllers matter here.
                List<GMOverriddenProperty_Model> ovwrective = new List<GMOverriddenProperty_Model>();
                foreach(GMOverriddenProperty_Controller instance in value)
                {
                    ovwrective.Add(m_pObject.ModelManager.FindObject<GMOverriddenProperty_Model>(instance.id));
                }
                // The whole list is replaced in one assignment; there is no per-item add or
                // remove.
                objectModel.properties = ovwrective;
                }
          }
        }
      }
      
      /// <summary>
      /// Read-only list of property controllers held directly by the model; it has no setter.
      /// </summary>
      [Inspectable(Label="propertyControllers", Tooltip="Inspector_Tooltip_propertyControllers", Order=1439, IsLocalised=false)]
      public List<GMOverriddenProperty_Controller> propertyControllers
      {
        get
        {
          if(objectModel.propertyControllers == null)
            return null;
          // Shallow copy of the model list: the same controller objects, but in a list the caller
          // may change without touching the model.
          List<GMOverriddenProperty_Controller> ovwrective = new List<GMOverriddenProperty_Controller>(objectModel.propertyControllers); /* Copy */
          return ovwrective;
        }
      }
      
      /// <summary>
      /// Guarded only by the lock flag; Validation.Validate is not called for this property.
      /// </summary>
      [Inspectable(Label="IsDnD", Tooltip="Inspector_Tooltip_IsDnD", Order=1448, IsLocalised=false)]
      public Boolean IsDnD
      {
        get
        {
          return objectModel.IsDnD;
        }
        set
        {
          if( this.objectModel.locked == false ) {
             /* No validation needed for System.Boolean */
             objectModel.IsDnD = value;
          }
        }
      }
      
      /// <summary>
      /// Typed as a read-only view, so the controller stores a reference to another instance's
      /// view, not to its controller.
      /// </summary>
      [Inspectable(Label="parentItem", Tooltip="Inspector_Tooltip_parentItem", Order=1458, IsLocalised=false)]
      public GMRInstance_View parentItem
      {
        get
        {
          return objectModel.parentItem;
        }
        set
        {
          if( this.objectModel.locked == false ) {
             /* No validation needed for SolbeTec.MVCFormat.GMRInstance_View */
             objectModel.parentItem = value;
          }
        }
      }
      
      /// <summary>
      /// Carries a unique-name check on top of the frozen checks, and the setter passes the new
      /// name to Validation.Validate.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [LocalisedUniqueResourceName(LocaliseErrorMessage = "Validate_UniqueName")]
      [Inspectable(Label="name", Tooltip="Inspector_Tooltip_name", Order=1471, IsLocalised=false)]
      public String name
      {
        get
        {
          return objectModel.name;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("name"), m_pObject ) )
             objectModel.name = value;
        }
      }
      
      /// <summary>
      /// Like IsDnD, this is gated by the lock flag alone and skips validation.
      /// </summary>
      [Inspectable(Label="inheritCode", Tooltip="Inspector_Tooltip_inheritCode", Order=1481, IsLocalised=false)]
      public Boolean inheritCode
      {
        get
        {
          return objectModel.inheritCode;
        }
        set
        {
          if( this.objectModel.locked == false ) {
             /* No validation needed for System.Boolean */
             objectModel.inheritCode = value;
          }
        }
      }
      
      /// <summary>
      /// Sets the object view through validation; objId below is stored separately, and nothing in
      /// this setter updates it.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="objectView", Tooltip="Inspector_Tooltip_objectView", Order=1493, IsLocalised=false)]
      public GMObject_View objectView
      {
        get
        {
          return objectModel.objectView;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("objectView"), m_pObject ) )
             objectModel.objectView = value;
        }
      }
      
      /// <summary>
      /// No validation is done, so any Guid, including Guid.Empty, is stored when the model is
      /// unlocked.
      /// </summary>
      [Inspectable(Label="objId", Tooltip="Inspector_Tooltip_objId", Order=1503, IsLocalised=false)]
      public Guid objId
      {
        get
        {
          return objectModel.objId;
        }
        set
        {
          if( this.objectModel.locked == false ) {
             /* No validation needed for System.Guid */
             objectModel.objId = value;
          }
        }
      }
      
      /// <summary>
      /// Written without validation, so null or an empty string is stored as given.
      /// </summary>
      [Inspectable(Label="creationCodeFile", Tooltip="Inspector_Tooltip_creationCodeFile", Order=1513, IsLocalised=false)]
      public String creationCodeFile
      {
        get
        {
          return objectModel.creationCodeFile;
        }
        set
        {
          if( this.objectModel.locked == false ) {
             /* No validation needed for System.String */
             objectModel.creationCodeFile = value;
          }
        }
      }
      
      /// <summary>
      /// Unlike creationCodeFile, this value goes through Validation.Validate before it is stored.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="creationCodeType", Tooltip="Inspector_Tooltip_creationCodeType", Order=1525, IsLocalised=false)]
      public String creationCodeType
      {
        get
        {
          return objectModel.creationCodeType;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("creationCodeType"), m_pObject ) )
             objectModel.creationCodeType = value;
        }
      }
      
      /// <summary>
      /// The colour is passed to Validation.Validate as it is, and stored only if the model is
      /// unlocked and the call returns true.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="colour", Tooltip="Inspector_Tooltip_colour", Order=1537, IsLocalised=false)]
      public SolbeTec.Core.Utils.Colour colour
      {
        get
        {
          return objectModel.colour;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("colour"), m_pObject ) )
             objectModel.colour = value;
        }
      }
      
      /// <summary>
      /// Rotation, the two scales, image index, image speed and both flips all follow the same lock
      /// and Validate pattern.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="rotation", Tooltip="Inspector_Tooltip_rotation", Order=1549, IsLocalised=false)]
      public Single rotation
      {
        get
        {
          return objectModel.rotation;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("rotation"), m_pObject ) )
             objectModel.rotation = value;
        }
      }
      
      /// <summary>
      /// A failed check leaves the old scale in place, with no exception raised from this setter.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="scaleX", Tooltip="Inspector_Tooltip_scaleX", Order=1561, IsLocalised=false)]
      public Single scaleX
      {
        get
        {
          return objectModel.scaleX;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("scaleX"), m_pObject ) )
             objectModel.scaleX = value;
        }
      }
      
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="scaleY", Tooltip="Inspector_Tooltip_scaleY", Order=1573, IsLocalised=false)]
      public Single scaleY
      {
        get
        {
          return objectModel.scaleY;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("scaleY"), m_pObject ) )
             objectModel.scaleY = value;
        }
      }
      
      /// <summary>
      /// Any range limit on the index comes from Validation.Validate, not from this setter.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="imageIndex", Tooltip="Inspector_Tooltip_imageIndex", Order=1585, IsLocalised=false)]
      public Int32 imageIndex
      {
        get
        {
          return objectModel.imageIndex;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("imageIndex"), m_pObject ) )
             objectModel.imageIndex = value;
        }
      }
      
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="imageSpeed", Tooltip="Inspector_Tooltip_imageSpeed", Order=1597, IsLocalised=false)]
      public Single imageSpeed
      {
        get
        {
          return objectModel.imageSpeed;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("imageSpeed"), m_pObject ) )
             objectModel.imageSpeed = value;
        }
      }
      
      /// <summary>
      /// Validation.Validate is called here even though the value is a Boolean, unlike IsDnD and
      /// inheritCode.
      /// </summary>
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="flipX", Tooltip="Inspector_Tooltip_flipX", Order=1609, IsLocalised=false)]
      public Boolean flipX
      {
        get
        {
          return objectModel.flipX;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("flipX"), m_pObject ) )
             objectModel.flipX = value;
        }
      }
      
      [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
      [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
      [Inspectable(Label="flipY", Tooltip="Inspector_Tooltip_flipY", Order=1621, IsLocalised=false)]
      public Boolean flipY
      {
        get
        {
          return objectModel.flipY;
        }
        set
        {
          if( this.objectModel.locked == false && Validation.Validate( value, GetType().GetProperty("flipY"), m_pObject ) )
             objectModel.flipY = value;
        }
      }
  

/** CUSTOM CODE - Start **/

    public GMRInstance_Controller(GMRInstance_Model _model)
      : base(_model)
    {
    }

    /// <summary>
    /// Narrows the base clone to this type; the explicit cast throws InvalidCastException if the
    /// base returns some other type.
    /// </summary>
    public new GMRInstance_Controller Clone()
    {
        return (GMRInstance_Controller)base.Clone();
    }
 
 
    /// <summary>
    /// Passes the source-control action, code text and drag-and-drop layout straight to the model
    /// and returns the model's string result.
    /// </summary>
    public String AddInstanceCreationCode( SourceControlAction action, String contents, String dndLayout  )
    {
        return objectModel.AddInstanceCreationCode( action, contents, dndLayout );
    }
    
    /// <summary>
    /// Hands the other controller itself to the model, not its model, and is not guarded by the
    /// lock flag here.
    /// </summary>
    public void CopyInstanceSettings( GMRInstance_Controller _copyInst )
    {
    	objectModel.CopyInstanceSettings( _copyInst );
    }
    /// <summary>
    /// A null config is the default and is passed through to the model unchanged.
    /// </summary>
    public String InstanceCreationCode(String _config = null)
    {
        return objectModel.InstanceCreationCode(_config);
    }
    
/** CUSTOM CODE - End **/

  }
  
  /// <summary>
  /// Read-only mirror of the controller, wrapping the same model; every property has only a getter.
  /// </summary>
  public class GMRInstance_View : GMRItem_View
  {
    /// <summary>
    /// Hides a base member of the same name with 'new', giving this class a typed accessor over the
    /// same wrapped object.
    /// </summary>
    private new GMRInstance_Model                objectModel
    {
      get { return m_pObject as GMRInstance_Model; }
    }
    
    internal override Type ModelType { get { return typeof(GMRInstance_Model); } }
    public new Type parentType{ get { return typeof(GMRItem_View); } } 
    /// <summary>
    /// Returns this same view, typed as its base view class.
    /// </summary>
    public new GMRItem_View parent { get { return this; } } 

      /// <summary>
      /// Returns the overridden properties as views, rebuilt on each read; a null model list gives
      /// null.
      /// </summary>
      public List<GMOverriddenProperty_View> properties
      {
        get
        {
          if(objectModel.properties == null)
            return null;
          List<GMOverriddenProperty_View> readOnly = new List<GMOverriddenProperty_View>();
          foreach(GMOverriddenProperty_Model instance in objectModel.properties)
          {
            // Null entries are skipped here just as in the controller's getter.
            if(instance != null)
                readOnly.Add(instance.view);
          }
          return readOnly;
        }
      }
      
      /// <summary>
      /// Returns controllers, not views, so code holding only this view can still reach writable
      /// controllers through the copied list.
      /// </summary>
      public List<GMOverriddenProperty_Controller> propertyControllers
      {
        get
        {
          if(objectModel.propertyControllers == null)
            return null;
          // Shallow copy: changing the list leaves the model alone, but the controllers in it are
          // the shared ones.
          List<GMOverriddenProperty_Controller> readOnly = new List<GMOverriddenProperty_Controller>(objectModel.propertyControllers); /* Copy */
          return readOnly;
        }
      }
      
      public Boolean IsDnD
      {
        get
        {
          return objectModel.IsDnD;
        }
      }
      
      /// <summary>
      /// Returns the parent item view stored in the model, which may be null.
      /// </summary>
      public GMRInstance_View parentItem
      {
        get
        {
          return objectModel.parentItem;
        }
      }
      
      public String name
      {
        get
        {
          return objectModel.name;
        }
      }
      
      public Boolean inheritCode
      {
        get
        {
          return objectModel.inheritCode;
        }
      }
      
      /// <summary>
      /// Read-only access to the object view; the matching objId is held separately.
      /// </summary>
      public GMObject_View objectView
      {
        get
        {
          return objectModel.objectView;
        }
      }
      
      public Guid objId
      {
        get
        {
          return objectModel.objId;
        }
      }
      
      /// <summary>
      /// Returns the stored file string as is, which may be null.
      /// </summary>
      public String creationCodeFile
      {
        get
        {
          return objectModel.creationCodeFile;
        }
      }
      
      public String creationCodeType
      {
        get
        {
          return objectModel.creationCodeType;
        }
      }
      
      public SolbeTec.Core.Utils.Colour colour
      {
        get
        {
          return objectModel.colour;
        }
      }
      
      public Single rotation
      {
        get
        {
          return objectModel.rotation;
        }
      }
      
      public Single scaleX
      {
        get
        {
          return objectModel.scaleX;
        }
      }
      
      public Single scaleY
      {
        get
        {
          return objectModel.scaleY;
        }
      }
      
      public Int32 imageIndex
      {
        get
        {
          return objectModel.imageIndex;
        }
      }
      
      public Single imageSpeed
      {
        get
        {
          return objectModel.imageSpeed;
        }
      }
      
      public Boolean flipX
      {
        get
        {
          return objectModel.flipX;
        }
      }
      
      public Boolean flipY
      {
        get
        {
          return objectModel.flipY;
        }
      }
  

/** CUSTOM CODE - Start **/

    public GMRInstance_View(GMRInstance_Model _model)
      : base(_model)
    {
    }

    /// <summary>
    /// Narrows the base clone to this view type; the explicit cast throws InvalidCastException if
    /// the types do not match.
    /// </summary>
    public new GMRInstance_View Clone()
    {
        return (GMRInstance_View)base.Clone();
    }
 
    /// <summary>
    /// Same call the controller makes, so a view and a controller over one model return the same
    /// code for the same config.
    /// </summary>
    public String InstanceCreationCode(String _config = null)
    {
        return objectModel.InstanceCreationCode(_config);
    }
    
/** CUSTOM CODE - End **/

  }
}
