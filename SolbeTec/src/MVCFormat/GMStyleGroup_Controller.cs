/*
 * Exposes a style-group model to the inspector as editable properties and translates between
 * sub-shape models and their controllers. Getters return fresh lists, with shapes mapped to each
 * sub-shape's controller, so editing a returned list changes nothing until it is assigned back.
 * Setters do nothing while the model is locked. Otherwise they replace the model's list, resolving
 * each shape controller back to its model by id through the model manager, and the model's own
 * setters then raise the change events.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.CSharp;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
[Inspectable( "GMStyleGroup", null, 1073, IsLocalised=false )]
public class GMStyleGroup_Controller : ControllerBase
   {
   // Own source functions
   private GMStyleGroup_Model objectModel
      {
      // The as-cast yields null if the wrapped object is not a GMStyleGroup_Model; every property
      // below reads through this.
      get { return m_pObject as GMStyleGroup_Model; }
      }

   // Real properties

   // Overrides of ControllerBase
   internal override Type ModelType
      {
      get { return (typeof( GMStyleGroup_Model )); }
      }

   public new GMStyleGroup_View view
      {
      get { return m_pObject.view as GMStyleGroup_View; }
      }

   public Type parentType
      {
      get { return ( typeof( ControllerBase ) ); }
      }

   /// <summary>
   /// Returns this controller itself, not a containing object.
   /// </summary>
   public ControllerBase parent
      {
      get { return ( this ); }
      }

   [Inspectable( "shapes", "Inspector_Tooltip_shapes", 1102, IsLocalised=false )]
   public List<GMSubShape_Controller> shapes
      {
      get
         {
         // A null model list stays null rather than becoming an empty list, so callers can tell
         // "no list" from "empty list".
         if (objectModel.shapes == null)
            {
#pragma warning disable CS0618 // Type or member is obsolete
            return null;
#pragma warning restore CS0618 // Type or member is obsolete
            }

#pragma warning disable CS0618 // Type or member is obsolete
        List<GMSubShape_Controller> retList = new List<GMSubShape_Controller>();
        foreach (GMSubShape_Model items in objectModel.shapes)
          {
          // Null entries are skipped, so a model list [a, null, b] yields two controllers.
          if (items != null)
            {
            retList.Add(items.controller);
            }
          }        
        return retList;
#pragma warning restore CS0618 // Type or member is obsolete
      }
      set
      {
      // Assignment to a locked model is silently ignored; no exception and no change event.
      if (objectModel.locked)
         {
         return;
         }
      if(value==null)
         {
#pragma warning disable CS0618 // Type or member is obsolete
         objectModel.shapes = null;
         return;
#pragma warning restore CS0618 // Type or member is obsolete
         }

#pragma warning disable CS0618 // Type or member is obsolete
      List<GMSubShape_Model> newList = new List<GMSubShape_Model>();
      foreach (GMSubShape_Controller items in value)
        {
        // Each controller is looked up by id, so the new list holds the model instances registered
        // with the model manager.
        newList.Add(m_pObject.ModelManager.FindObject<GMSubShape_Model>(items.id));
        }            
      objectModel.shapes = newList;
#pragma warning restore CS0618 // Type or member is obsolete
      }
   }

   [Inspectable( "fillStyles", "Inspector_Tooltip_fillStyles", 1112, IsLocalised=false )]
   public List<FillStyleData> fillStyles
      {
      get
         {
         // The list object is new, so adding or removing entries on the result leaves the model
         // untouched.
         return (objectModel.fillStyles != null) ? 
            new List<FillStyleData>( objectModel.fillStyles ) : 
            null;
         }
      set
         {
         if (objectModel.locked)
            {
            return;
            }
         if(value==null) { objectModel.fillStyles = null; return; }
         // Copies the caller's list so later edits to it do not reach the model.
         objectModel.fillStyles = new List<FillStyleData>(value);
         }
      }

   [Inspectable( "lineStyles", "Inspector_Tooltip_lineStyles", 1122, IsLocalised=false )]
   public List<LineStyleData> lineStyles
      {
      get
         {
         return (objectModel.lineStyles != null) ? 
            new List<LineStyleData>( objectModel.lineStyles ) : 
            null;
         }
      set
         {
         if (objectModel.locked)
            {
            return;
            }
         if(value==null) { objectModel.lineStyles = null; return; }
         objectModel.lineStyles = new List<LineStyleData>(value);
         }
      }

   public GMStyleGroup_Controller( GMStyleGroup_Model _model ) : base( _model )
      {
      }

   public new GMStyleGroup_Controller Clone()
      {
      return ( GMStyleGroup_Controller )base.Clone();
      }
   }

}
