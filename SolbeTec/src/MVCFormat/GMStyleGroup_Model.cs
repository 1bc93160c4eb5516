/*
 * Holds a style group's data: owned sub-shape models plus plain fill and line style lists. It
 * forwards lifecycle and config-tracking operations to the owned shapes. Property reads go through
 * GetConfigProperty, and writes are dropped when the model is locked or deleted; otherwise they
 * are stored through SetConfigProperty and announced with Throw_OnChange. Copy deep-clones the
 * shapes, while OverwriteWithModel merges incoming shapes by id and keeps existing instances; both
 * give the style lists new list objects. Many overrides walk the shapes, skip null entries, act on
 * each one and then call the base version; controller and view are created lazily.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
[DataContract]
public class GMStyleGroup_Model : ModelBase
{
   /// <summary>
   /// Owned sub-shape models, the only children that the overrides below register, dirty, delete or
   /// finalise; the two style lists are plain data.
   /// </summary>
   private List<GMSubShape_Model> m_shapes; // list
   private List<FillStyleData> m_fillStyles; // list
   private List<LineStyleData> m_lineStyles; // list

   /// <summary>
   /// Assigned by the first two constructors. The clone constructor leaves m_mvcversion to the base
   /// constructor.
   /// </summary>
   internal static new MVCVersion LatestMVCVersion
      {
      get { return MVCVersion.Parse( "1.0" ); }
      }

   public new GMStyleGroup_Controller controller
      {
      get
         {
         // Created on first access and reused afterwards.
         if ( m_controller == null )
            {
            CreateController();
            }
        
         return m_controller as GMStyleGroup_Controller;
         }
      }

   public new GMStyleGroup_View view
      {
      get
         {
         if ( m_view == null )
            {
            CreateView();
            }
        
         return m_view as GMStyleGroup_View;
         }
      }

   public Type parentType
      {
      get { return typeof( ModelBase ); }
      }

   /// <summary>
   /// Returns this model itself, not a containing object.
   /// </summary>
   public ModelBase parent
      {
      get { return ( this ); }
      }

   [DataMember] public List<GMSubShape_Model> shapes
      {
      // Read through GetConfigProperty, keyed by the property name and passed the backing field.
      get { return GetConfigProperty( "shapes", m_shapes ); }
      set 
         { 
         // Writes to a locked or deleted model are silently ignored and raise no change event.
         if (m_locked || m_deleted)
            return;
         SetConfigProperty( "shapes", value, ref m_shapes );
         // The change event fires only after SetConfigProperty has run.
         Throw_OnChange( "shapes" );
         }
      }

   [DataMember] public List<FillStyleData> fillStyles
      {
      get { return GetConfigProperty( "fillStyles", m_fillStyles ); }
      set 
         { 
         if (m_locked || m_deleted)
            return;
         SetConfigProperty( "fillStyles", value, ref m_fillStyles );
         Throw_OnChange( "fillStyles" );
         }
      }

   [DataMember] public List<LineStyleData> lineStyles
      {
      get { return GetConfigProperty( "lineStyles", m_lineStyles ); }
      set 
         { 
         if (m_locked || m_deleted)
            return;
         SetConfigProperty( "lineStyles", value, ref m_lineStyles );
         Throw_OnChange( "lineStyles" );
         }
      }

   public GMStyleGroup_Model() 
      {
      m_modelName = "GMStyleGroup";
      m_mvcversion = LatestMVCVersion;
      }

   public GMStyleGroup_Model( Guid _id, ModelManager _pModelManager ) : base ( _id, _pModelManager )
      {
      m_modelName = "GMStyleGroup";
      m_mvcversion = LatestMVCVersion;
      }

   public GMStyleGroup_Model( Guid _id, ModelManager _pModelManager, GMStyleGroup_Model _cloneModel ) : base ( _id, _pModelManager, _cloneModel )
      {
      m_modelName = "GMStyleGroup";
      }

   public override void Copy( ModelBase _copyModel, Boolean _sendEvents = true ) // throws MVCException
      {
      // Base data is copied first. If _copyModel is another type, the as-cast gives null and only
      // base data is copied.
      base.Copy( _copyModel, _sendEvents );
      
      GMStyleGroup_Model _copy = _copyModel as GMStyleGroup_Model;
      if (_copy != null)
        {
      // copy single level data in co.yy spec order
      // all single refs and _owning_ mvc object lists are copied as a NEW clone of the _copied_ objects
      
         this.m_shapes = _copy.m_shapes != null ? new List<GMSubShape_Model>(_copy.m_shapes) : null;
         // Each entry of the copied list is replaced by its clone, so this model owns separate
         // sub-shape objects; a source with two shapes yields two new clones. shapesCopy only
         // supplies the count.
         if (this.m_shapes != null)
            {
            List<GMSubShape_Model>shapesCopy = new List<GMSubShape_Model>(this.m_shapes);
            for (int i=0; i < shapesCopy.Count; i++)
               {
               this.m_shapes[i] = this.m_shapes[i].Clone();
               }
            }
         // With _sendEvents, one event fires per property, in the order shapes, fillStyles,
         // lineStyles.
         if (_sendEvents)
            {
            Throw_OnChange( "shapes" );
            }
         // Only the list object is new; its entries are the source's entries.
         this.m_fillStyles = _copy.m_fillStyles != null ? new List<FillStyleData>(_copy.m_fillStyles) : null;
         if (_sendEvents)
            {
            Throw_OnChange( "fillStyles" );
            }
         this.m_lineStyles = _copy.m_lineStyles != null ? new List<LineStyleData>(_copy.m_lineStyles) : null;
         if (_sendEvents)
            {
            Throw_OnChange( "lineStyles" );
            }
         
        }
      }

   internal override void OverwriteWithModel( ModelBase _copyModel, List<ModelPropertyChange> _changeList) // throws MVCException
      {
      base.OverwriteWithModel( _copyModel, _changeList );
      
      GMStyleGroup_Model _copy = _copyModel as GMStyleGroup_Model;
      if (_copy != null)
        {
         // overwrite single level data in co.yy spec order
         // all single refs and _owning_ mvc object lists are copied as a NEW clone of the _copied_ objects
         if ( _copy.m_shapes == null )
            {
            this.m_shapes = null;
            }
         else
            {
            // Merges by id. A current shape with a matching id is updated in place and kept. An
            // unmatched incoming shape is added as that same instance, not cloned. Current shapes
            // absent from the incoming list are dropped from the list but not deleted. Example:
            // current [A, B] and incoming [B', C] give [B updated from B', C].
            List<GMSubShape_Model> newList_shapes = new List<GMSubShape_Model>(_copy.m_shapes.Count);
            foreach (GMSubShape_Model newModel in _copy.m_shapes)
               {
               // The ?. lets a null current list treat every incoming shape as new.
               GMSubShape_Model oldModel = m_shapes?.Find(
                  delegate(GMSubShape_Model _model)
                     {
                     return _model.id == newModel.id;
                     });
               if (oldModel != null)
                  {
                  oldModel.OverwriteWithModel(newModel, _changeList);
                  newList_shapes.Add(oldModel);
                  }
               else
                  {
                  newList_shapes.Add(newModel);
                  }               
               }
            this.m_shapes = newList_shapes;
            }
         // A change is recorded for each property whether or not its value differs.
         _changeList.Add(new ModelPropertyChange(this, "shapes"));
         this.m_fillStyles = _copy.m_fillStyles != null ? new List<FillStyleData>(_copy.m_fillStyles) : null;
         _changeList.Add(new ModelPropertyChange(this, "fillStyles"));
         this.m_lineStyles = _copy.m_lineStyles != null ? new List<LineStyleData>(_copy.m_lineStyles) : null;
         _changeList.Add(new ModelPropertyChange(this, "lineStyles"));
         
        }
      }

   public override List<ModelBase> AllSubMVCModels()
      {
      // Builds a flat list: the base entries, then each shape followed by all of that shape's
      // descendants.
      List<ModelBase> retList = base.AllSubMVCModels();
      
      if(m_shapes!=null)
         {
         foreach(GMSubShape_Model t in m_shapes)
            {
            if(t!=null)
               {
               retList.Add(t);
               retList.AddRange(t.AllSubMVCModels());
               }
            }
         }
         

      return retList;
      }

   protected override void CreateController()
      {
      m_controller = CreateAccess( typeof( GMStyleGroup_Controller ));
      }

   protected override void CreateView()
      {
      m_view = CreateAccess( typeof( GMStyleGroup_View ));
      }

   internal override void DeleteMVCObjectReferences() // throws MVCException
      {
      // call Delete() on any owned MVC model objects
      if (m_shapes != null)
      {
        // Iterates m_shapes directly. Destroy and Dispose iterate a snapshot instead.
        foreach (GMSubShape_Model model in m_shapes)
          {
          if (model != null)
            {
            model.Delete();
            }
          }
      }
      }

   internal override void DestroyMVCObjectReferences() // throws MVCException
      {
      // call Destroy() on any owned MVC model objects
      if (m_shapes != null)
      {
        // The snapshot keeps enumeration valid if a shape removes itself from m_shapes while being
        // destroyed; foreach over a changed List throws.
        foreach (GMSubShape_Model model in new List<GMSubShape_Model> (m_shapes))
          {
          if (model != null)
            {
            model.Destroy();
            }
          }
      }
      }

   internal override void DisposeMVCObjectReferences() // throws MVCException
      {
      // call Dispose() on any owned MVC model objects
      if (m_shapes != null)
      {
        foreach (GMSubShape_Model model in new List<GMSubShape_Model> (m_shapes))
          {
          if (model != null)
            {
            model.Dispose();
            }
          }
      }
      }

   protected override List<string> CollectionsWithDeltaChanges(string _configName)
      {
      List<String> changedCollections = new List<string>();
        // Only shapes are checked for delta changes; the style lists are never reported here.
        if (ListHasDeltaChanges(shapes, _configName))
            {
            changedCollections.Add("shapes");
            }
      return changedCollections;
      }
      
   internal override void PushConfig_Collections(string _configName)
      {
      // With no delta stored for this config name, only the base push runs.
      if (ConfigDeltas.TryGetValue(_configName, out ConfigDelta delta))
         {
      // push in co.yy spec order
      // this means that partial swaps will complete correctly if something needs to restore a partial property set while loading a game
         delta.RestoreListChanges(shapes, "shapes");
         delta.RestoreListChanges(fillStyles, "fillStyles");
         delta.RestoreListChanges(lineStyles, "lineStyles");
         }
      base.PushConfig_Collections(_configName);
      }

   internal override void PopConfig_Collections()
      {
      // With an empty stack the method returns before calling the base version.
      if(ConfigStack.Count==0) { return; }
      // Pops and then pushes back the same delta, so the stack depth is unchanged after the
      // enumeration.
      ConfigDelta delta = ConfigStack.Pop();
      delta.EnumerateListChanges(shapes, "shapes");
      delta.EnumerateListChanges(fillStyles, "fillStyles");
      delta.EnumerateListChanges(lineStyles, "lineStyles");
      ConfigStack.Push(delta);
      base.PopConfig_Collections();
      }

   /// <summary>
   /// Invokes _method by reflection on each non-null shape with the same arguments. This method
   /// neither calls the base version nor descends further itself.
   /// </summary>
   protected override void MVCConfigsFunction( MethodBase _method, object[] _params )
      {
      // config iteration in co.yy spec order
      // this means that partial swaps will complete correctly in the parser
      if (shapes != null)
         {
         foreach (GMSubShape_Model model in shapes)
            {
            if (model != null)
               {
               _method.Invoke( model, _params );
               }
            }
         }
      }

   protected override void AddSubMVCDeltas(Dictionary<String, Dictionary<Guid, ConfigDelta>> _configDeltas)
      {
      // absorb config deltas in co.yy spec order
      if (shapes != null)
         {
         foreach (GMSubShape_Model model in shapes)
            {
            if (model != null)
               {
               // Each shape merges its own deltas into the shared dictionary.
               model.AbsorbConfigDeltas(_configDeltas);
               }
            }
         }
      }
      
   protected override Boolean CheckSubMVCDirty()
      {
      // dirty check in co.yy spec order
      if (m_shapes != null)
      {
        // Stops at the first dirty shape. The base check runs only when no shape is dirty.
        foreach (GMSubShape_Model model in m_shapes)
          {
          if (model != null && model.CheckDirty())
            {
            return (true);
            }
          }
      }
      return base.CheckSubMVCDirty();
      }

   protected override void SetSubMVCDirty(Boolean _dirty)
      {
      // dirty set in co.yy spec order
      if (m_shapes != null)
      {
        // Every shape gets the flag, not only the dirty ones, before the base version runs.
        foreach (GMSubShape_Model model in m_shapes)
          {
          if (model != null)
            {
            model.SetDirty(_dirty);
            }
          }
      }
      base.SetSubMVCDirty(_dirty);
      }

   public override void RegisterSubMVCModels() // throws MVCException
      {
      // register single with manager in co.yy spec order
      // the ModelManager.RegisterObject() function will ignore this register request if one has already been done for this model
      if (m_shapes != null)
      {
        foreach (GMSubShape_Model model in m_shapes)
          {
          if (model != null)
            {
            // Registers each shape and then its subtree, depth first, before the base
            // registration.
            ModelManager.RegisterObject(model);
            model.RegisterSubMVCModels();
            }
          }
      }
      base.RegisterSubMVCModels();
      }

   internal override void ReregisterSubMVCModels() // throws MVCException
      {
      // reregister single with manager, even if they have already been registered
      if (m_shapes != null)
      {
        foreach (GMSubShape_Model model in m_shapes)
          {
          if (model != null)
            {
            ModelManager.ReregisterObject(model);
            model.ReregisterSubMVCModels();
            }
          }
      }
      base.ReregisterSubMVCModels();
      }

   protected override void ClearSubMVCConfigDeltas(String _config)
      {
      // clear config deltas in co.yy spec order
      if (shapes != null)
         {
         // Uses the shapes property, read through GetConfigProperty, as the other config methods
         // do. The lifecycle methods use the m_shapes field.
         foreach (GMSubShape_Model model in shapes)
            {
            if (model != null)
               {
               model.ClearConfigDelta(_config);
               }
            }
         }   
      base.ClearSubMVCConfigDeltas(_config);
      }

   public override void Finalise()
      {
      // finalises in co.yy spec order
      if (m_shapes != null)
         {
         // Shapes are finalised before the base model.
         foreach (GMSubShape_Model model in m_shapes)
            {
            if (model != null)
               {
               model.Finalise();
               }
            }
         }
      base.Finalise();
      }


   public new GMStyleGroup_Model Clone()
      {
      return ( GMStyleGroup_Model )base.Clone();
      }
}

}
