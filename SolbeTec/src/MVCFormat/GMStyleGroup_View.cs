/*
 * Read-only counterpart of the controller. It exposes the same style-group data, with shapes
 * mapped to each sub-shape's view and the style lists returned as fresh copies. It has no setters,
 * so nothing is changed through this type.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.CSharp;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
public class GMStyleGroup_View : ViewBase
   {
   // Own source functions
   private GMStyleGroup_Model objectModel
      {
      // The as-cast yields null if the wrapped object is not a GMStyleGroup_Model.
      get { return m_pObject as GMStyleGroup_Model; }
      }

   // Real properties

   // Overrides of ViewBase
   internal override Type ModelType
      {
      get { return (typeof( GMStyleGroup_Model )); }
      }

   public Type parentType
      {
      get { return ( typeof( ViewBase ) ); }
      }

   public ViewBase parent
      {
      get { return ( this ); }
      }

   public List<GMSubShape_View> shapes
      {
      get
         {
         // Null stays null rather than empty. Null entries are skipped, so the result can be
         // shorter than the model list.
         if (objectModel.shapes == null)
            {
            return null;
            }

        List<GMSubShape_View> retList = new List<GMSubShape_View>();
        foreach (GMSubShape_Model items in objectModel.shapes)
          {
          if (items != null)
            {
            retList.Add(items.view);
            }
          }        
        return retList;
      }
   }

   public List<FillStyleData> fillStyles
      {
      get
         {
         // A new list each call; editing it does not change the model.
         return (objectModel.fillStyles != null) ? 
            new List<FillStyleData>( objectModel.fillStyles ) : 
            null;
         }
      }

   public List<LineStyleData> lineStyles
      {
      get
         {
         return (objectModel.lineStyles != null) ? 
            new List<LineStyleData>( objectModel.lineStyles ) : 
            null;
         }
      }

   public GMStyleGroup_View( GMStyleGroup_Model _model ) : base( _model )
      {
      }

   public new GMStyleGroup_View Clone()
      {
      return ( GMStyleGroup_View )base.Clone();
      }
   }

}
