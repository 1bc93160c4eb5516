/*
 * Defines a serializable model that extends ParentTestClass_Model with lists and dictionaries of
 * plain values and of child models. Each property's reads and writes go through the base class's
 * config-property helpers, and every accepted write raises a change notification. Five collections
 * hold child models (myMemberModels, myModelDictionary, myOtherModelDictionary, myParentModels,
 * myParentOrChildModels), and they form a tree of sub-models. Most overrides here walk those five
 * collections, act on each child, and then call the base implementation. Copy deep-clones the
 * children, while OverwriteWithModel merges them by id and keeps the existing instances. Config
 * push/pop, dirty tracking, registration and teardown cascade through the same collections.
 */
using SolbeTec.MVC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Data members are the public properties, not the backing fields, so serialization reads and
	/// writes values through GetConfigProperty and SetConfigProperty.
	/// </summary>
	[DataContract]
	public class ChildTestClass_Model : ParentTestClass_Model
	{
        /// <summary>
        /// Each read parses the literal again and returns a fresh MVCVersion. The first two
        /// constructors stamp this value into m_mvcversion.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get => MVCVersion.Parse("1.0");
        }
        
		#region controller / view
		/// <summary>
		/// The controller is created lazily on first access through the CreateController override
		/// below. Because the `as` cast is used, this returns null if the stored controller is not
		/// a ChildTestClass_Controller.
		/// </summary>
		public new ChildTestClass_Controller controller
		{
			get { if (m_controller == null) CreateController(); return m_controller as ChildTestClass_Controller; }
		}
		/// <summary>
		/// The view is created lazily in the same way as the controller, through CreateView, and
		/// also yields null on a type mismatch.
		/// </summary>
		public new ChildTestClass_View view
		{
			get { if (m_view == null) CreateView(); return m_view as ChildTestClass_View; }
		}
		#endregion

		#region Parents and Children
		/// <summary>
		/// Reports the base model type, not this class's own type.
		/// </summary>
		public Type parentType { get => typeof(ParentTestClass_Model); }
		/// <summary>
		/// Hides the inherited parent member and returns this instance itself, typed as its base
		/// class.
		/// </summary>
		public new ParentTestClass_Model parent { get => this; }
		#endregion

		#region Getters and Setters
		/// <summary>
		/// The getter hands the property name and the backing field to GetConfigProperty and casts
		/// the result. The value read can therefore come from the config mechanism rather than
		/// straight from the field. The setter does nothing, and raises no event, while the model
		/// is locked or deleted.
		/// </summary>
		[DataMember]
		public List<MemberTestClass_Model> myMemberModels
		{
			get { return (List<MemberTestClass_Model>)GetConfigProperty("myMemberModels", m_myMemberModels); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myMemberModels", value, ref m_myMemberModels); Throw_OnChange("myMemberModels"); } }
		}
		/// <summary>
		/// Starts null, like the other model-holding collections, so every traversal below checks
		/// it for null before use.
		/// </summary>
		private List<MemberTestClass_Model> m_myMemberModels;
		[DataMember]
		public List<string> myStrings
		{
			get { return (List<string>)GetConfigProperty("myStrings", m_myStrings); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myStrings", value, ref m_myStrings); Throw_OnChange("myStrings"); } }
		}
		/// <summary>
		/// Starts with three entries, so a freshly constructed model has a non-empty list here.
		/// </summary>
		private List<string> m_myStrings = new List<string>() {"hello", "there", "!!"};
		/// <summary>
		/// The config key and the event name are "myOtherStrings", but the backing field is
		/// m_mystrings2. Any code that touches the field directly must use that field name.
		/// </summary>
		[DataMember]
		public List<string> myOtherStrings
		{
			get { return (List<string>)GetConfigProperty("myOtherStrings", m_mystrings2); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myOtherStrings", value, ref m_mystrings2); Throw_OnChange("myOtherStrings"); } }
		}
		private List<string> m_mystrings2 = new List<string>() {"we", "are", "strings"};
		[DataMember]
		public List<float> myfloats
		{
			get { return (List<float>)GetConfigProperty("myfloats", m_myfloats); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myfloats", value, ref m_myfloats); Throw_OnChange("myfloats"); } }
		}
		private List<float> m_myfloats = new List<float>() {0.5f, 1.5f, 2.5f};
		[DataMember]
		public Dictionary<float, int> mydictionary
		{
			get { return (Dictionary<float, int>)GetConfigProperty("mydictionary", m_mydictionary); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("mydictionary", value, ref m_mydictionary); Throw_OnChange("mydictionary"); } }
		}
		/// <summary>
		/// The keys are floats, so lookups need exact float equality. For example, 0.5f finds the
		/// entry holding 1, but any value that merely rounds near 0.5 does not.
		/// </summary>
		private Dictionary<float, int> m_mydictionary = new Dictionary<float, int>() { { 0.5f, 1 }, { 1.5f, 2 }, { 2.5f, 3 } };
		[DataMember]
		public Dictionary<MemberTestClass_Model, int> myModelDictionary
		{
			get { return (Dictionary<MemberTestClass_Model, int> )GetConfigProperty("myModelDictionary", m_myModelDictionary); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myModelDictionary", value, ref m_myModelDictionary); Throw_OnChange("myModelDictionary"); } }
		}
		/// <summary>
		/// Child models are used as dictionary keys here, so each key's equality and hash decide
		/// whether two models can coexist in this dictionary.
		/// </summary>
		private Dictionary<MemberTestClass_Model, int> m_myModelDictionary;
		[DataMember]
		public Dictionary<ModelBase, MemberTestClass_Model> myOtherModelDictionary
		{
			get { return (Dictionary<ModelBase, MemberTestClass_Model> )GetConfigProperty("myOtherModelDictionary", m_myOtherModelDictionary); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myOtherModelDictionary", value, ref m_myOtherModelDictionary); Throw_OnChange("myOtherModelDictionary"); } }
		}
		/// <summary>
		/// Both keys and values are models. Copy clones both sides, and the teardown and
		/// registration passes visit both sides.
		/// </summary>
		private Dictionary<ModelBase, MemberTestClass_Model> m_myOtherModelDictionary;
		[DataMember]
		public List<ModelBase> myParentModels
		{
			get { return (List<ModelBase>)GetConfigProperty("myParentModels", m_myParentModels); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myParentModels", value, ref m_myParentModels); Throw_OnChange("myParentModels"); } }
		}
		private List<ModelBase> m_myParentModels;
		[DataMember]
		public List<ModelBase> myParentOrChildModels
		{
			get { return (List<ModelBase>)GetConfigProperty("myParentOrChildModels", m_myParentOrChildModels); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("myParentOrChildModels", value, ref m_myParentOrChildModels); Throw_OnChange("myParentOrChildModels"); } }
		}
		private List<ModelBase> m_myParentOrChildModels;
		#endregion

		#region Constructor
		/// <summary>
		/// Each of the first two constructors sets the model name and stamps the current MVC
		/// version after the base constructor has run.
		/// </summary>
		public ChildTestClass_Model(int _multiply) : base(_multiply)
		{
			m_modelName = "ChildTestClass"; m_mvcversion = LatestMVCVersion;
			
		}
		
		public ChildTestClass_Model(Guid _id, ModelManager _pModelManager, int _multiply) : base(_id, _pModelManager, _multiply)
		{
			m_modelName = "ChildTestClass"; m_mvcversion = LatestMVCVersion;
			
		}
		
		/// <summary>
		/// The clone constructor passes the source model to the base as a ParentTestClass_Model and
		/// sets only the model name. It does not assign m_mvcversion here, so that field keeps
		/// whatever the base constructor gave it.
		/// </summary>
		public ChildTestClass_Model(Guid _id, ModelManager _pModelManager, ChildTestClass_Model _cloneModel) : base(_id, _pModelManager, (ParentTestClass_Model)_cloneModel)
		{
			m_modelName = "ChildTestClass";
		}
		#endregion
		
		#region clone/copy/overwrite
		/// <summary>
		/// Copies state from another model. The base part is copied first; this class's fields are
		/// copied only when the source is also a ChildTestClass_Model. Plain-value collections are
		/// copied into new containers. Model collections are copied and then each model is replaced
		/// by its Clone, so the two models share no child instances. When _sendEvents is true, one
		/// change event fires per property, in field order.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true )
		{
			base.Copy(_copyModel, _sendEvents);
            
			// If the source is a different model type, the `as` cast yields null and only the base
			// copy takes effect.
			ChildTestClass_Model generatedCopyModel = _copyModel as ChildTestClass_Model;
			if (generatedCopyModel != null) {
				// Copies the list first, then swaps each entry for its clone in place. For
				// example, a source list [a, b] becomes a new list [a, b] and then [a.Clone(),
				// b.Clone()].
				m_myMemberModels = generatedCopyModel.m_myMemberModels == null ? null : new List<MemberTestClass_Model>(generatedCopyModel.m_myMemberModels);
				if (m_myMemberModels != null)
				{
                    // This snapshot is used only for its Count. The replacement is done by index
                    // on m_myMemberModels itself.
                    List<MemberTestClass_Model> modelValues = new List<MemberTestClass_Model>(m_myMemberModels);
                    for (int i = 0; i < modelValues.Count; ++i)
                    {
                        m_myMemberModels[i] = m_myMemberModels[i].Clone();
                    }
				}
				if (_sendEvents) Throw_OnChange("myMemberModels");
				// Strings are immutable and floats are value types, so a new container alone gives
				// an independent copy of these collections.
				m_myStrings = generatedCopyModel.m_myStrings == null ? null : new List<string>(generatedCopyModel.m_myStrings);
				if (_sendEvents) Throw_OnChange("myStrings");
				m_mystrings2 = generatedCopyModel.m_mystrings2 == null ? null : new List<string>(generatedCopyModel.m_mystrings2);
				if (_sendEvents) Throw_OnChange("myOtherStrings");
				m_myfloats = generatedCopyModel.m_myfloats == null ? null : new List<float>(generatedCopyModel.m_myfloats);
				if (_sendEvents) Throw_OnChange("myfloats");
				m_mydictionary = generatedCopyModel.m_mydictionary == null ? null : new Dictionary<float, int>(generatedCopyModel.m_mydictionary);
				if (_sendEvents) Throw_OnChange("mydictionary");
				// The dictionary is copied first, and then its keys are swapped for clones while
				// the int values are kept unchanged.
				m_myModelDictionary = generatedCopyModel.m_myModelDictionary == null ? null : new Dictionary<MemberTestClass_Model, int>(generatedCopyModel.m_myModelDictionary);
				if (m_myModelDictionary != null)
				{
                    // Iterating a snapshot lets the loop remove and add entries in
                    // m_myModelDictionary. Changing a dictionary during its own enumeration would
                    // throw.
                    Dictionary<MemberTestClass_Model, int> modelValues = new Dictionary<MemberTestClass_Model, int>(m_myModelDictionary);
                    for (int i = 0; i < modelValues.Count; ++i)
                    {
                        var kv = modelValues.ElementAt(i);
                        // The old key must be removed before its clone is added. The clone is a
                        // different object that carries the same value, so leaving the original in
                        // place would leave two entries.
                        m_myModelDictionary.Remove(kv.Key);
                        m_myModelDictionary.Add(kv.Key.Clone(), kv.Value);
                    }
				}
				if (_sendEvents) Throw_OnChange("myModelDictionary");
				m_myOtherModelDictionary = generatedCopyModel.m_myOtherModelDictionary == null ? null : new Dictionary<ModelBase, MemberTestClass_Model>(generatedCopyModel.m_myOtherModelDictionary);
				if (m_myOtherModelDictionary != null)
				{
                    Dictionary<ModelBase, MemberTestClass_Model> modelValues = new Dictionary<ModelBase, MemberTestClass_Model>(m_myOtherModelDictionary);
                    for (int i = 0; i < modelValues.Count; ++i)
                    {
                        var kv = modelValues.ElementAt(i);
                        m_myOtherModelDictionary.Remove(kv.Key);
                        // Unlike myModelDictionary, both the key and the value are cloned here.
                        m_myOtherModelDictionary.Add(kv.Key.Clone(), kv.Value.Clone());
                    }
				}
				if (_sendEvents) Throw_OnChange("myOtherModelDictionary");
				// Same copy-then-clone-by-index pattern as myMemberModels. Clone is dispatched on
				// ModelBase here, so each entry is cloned as whatever model type it actually is.
				m_myParentModels = generatedCopyModel.m_myParentModels == null ? null : new List<ModelBase>(generatedCopyModel.m_myParentModels);
				if (m_myParentModels != null)
				{
                    List<ModelBase> modelValues = new List<ModelBase>(m_myParentModels);
                    for (int i = 0; i < modelValues.Count; ++i)
                    {
                        m_myParentModels[i] = m_myParentModels[i].Clone();
                    }
				}
				if (_sendEvents) Throw_OnChange("myParentModels");
				m_myParentOrChildModels = generatedCopyModel.m_myParentOrChildModels == null ? null : new List<ModelBase>(generatedCopyModel.m_myParentOrChildModels);
				if (m_myParentOrChildModels != null)
				{
                    List<ModelBase> modelValues = new List<ModelBase>(m_myParentOrChildModels);
                    for (int i = 0; i < modelValues.Count; ++i)
                    {
                        m_myParentOrChildModels[i] = m_myParentOrChildModels[i].Clone();
                    }
				}
				if (_sendEvents) Throw_OnChange("myParentOrChildModels");
			}
		}
		
        /// <summary>
        /// Merges the state of another model into this one and records each touched property in
        /// _changeList instead of raising events directly. The base part is merged first. For each
        /// model list, entries are matched by id. A matching existing instance is kept and
        /// recursively overwritten, and its own changes go into the same _changeList. A model
        /// without a match is added as the source's own instance, not a clone.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
            
			// Runs first so that inherited state is already merged before this class adds its own
			// change entries.
			base.OverwriteWithModel(_copyModel, _changeList);
			
			ChildTestClass_Model generatedCopyModel = _copyModel as ChildTestClass_Model;
			if (generatedCopyModel != null) {
				// A null source list makes this list null. No existing child is deleted; they are
				// only dropped from the list.
				if (generatedCopyModel.m_myMemberModels == null) m_myMemberModels = null;
				else 
				{
					// The result follows the source's order and membership. Example: current [A(id
					// 1), B(id 2)] and source [B'(id 2), C(id 3)] give [B overwritten by B', C],
					// and A leaves the list.
					List<MemberTestClass_Model> modelValues = new List<MemberTestClass_Model>(generatedCopyModel.m_myMemberModels.Count);
					foreach(MemberTestClass_Model newModel in generatedCopyModel.m_myMemberModels)
					{
						//attempt to find the value of MemberTestClass_Model in m_myMemberModels, matching by id
						MemberTestClass_Model val = m_myMemberModels?.Find(_model => _model.id == newModel.id);
						
						//apply the copy
						if (val != null)
						{
							// Overwriting the existing instance in place keeps object identity.
							// Anything holding a reference to B therefore sees the new state.
							val.OverwriteWithModel(newModel,_changeList);
							modelValues.Add(val);
						}
						else
						{
							// With no id match, including the case where the current list is null
							// and Find is skipped through ?., the source's instance is used
							// directly. It then becomes shared between the two models.
							modelValues.Add(newModel);
						}
					}
					
					m_myMemberModels = modelValues;
				}
				// A change entry is added for every property whether or not its value actually
				// differed.
				_changeList.Add(new ModelPropertyChange(this, "myMemberModels"));
				
				// Value collections are replaced with fresh copies of the source's contents; there
				// is no matching for them.
				m_myStrings = generatedCopyModel.m_myStrings == null ? null : new List<string>(generatedCopyModel.m_myStrings);
				_changeList.Add(new ModelPropertyChange(this, "myStrings"));
				
				m_mystrings2 = generatedCopyModel.m_mystrings2 == null ? null : new List<string>(generatedCopyModel.m_mystrings2);
				_changeList.Add(new ModelPropertyChange(this, "myOtherStrings"));
				
				m_myfloats = generatedCopyModel.m_myfloats == null ? null : new List<float>(generatedCopyModel.m_myfloats);
				_changeList.Add(new ModelPropertyChange(this, "myfloats"));
				
				m_mydictionary = generatedCopyModel.m_mydictionary == null ? null : new Dictionary<float, int>(generatedCopyModel.m_mydictionary);
				_changeList.Add(new ModelPropertyChange(this, "mydictionary"));
				
				// The dictionaries are copied shallowly. Their key and value models are the
				// source's instances, with no id matching and no cloning.
				m_myModelDictionary = generatedCopyModel.m_myModelDictionary == null ? null : new Dictionary<MemberTestClass_Model, int>(generatedCopyModel.m_myModelDictionary);
				_changeList.Add(new ModelPropertyChange(this, "myModelDictionary"));
				
				m_myOtherModelDictionary = generatedCopyModel.m_myOtherModelDictionary == null ? null : new Dictionary<ModelBase, MemberTestClass_Model>(generatedCopyModel.m_myOtherModelDictionary);
				_changeList.Add(new ModelPropertyChange(this, "myOtherModelDictionary"));
				
				// Same id-matching merge as myMemberModels, applied to base-typed models. A
				// matched model is overwritten through the virtual OverwriteWithModel, so its own
				// type's override runs.
				if (generatedCopyModel.m_myParentModels == null) m_myParentModels = null;
				else 
				{
					List<ModelBase> modelValues = new List<ModelBase>(generatedCopyModel.m_myParentModels.Count);
					foreach(ModelBase newModel in generatedCopyModel.m_myParentModels)
					{
						//attempt to find the value of ModelBase in m_myParentModels, matching by id
						ModelBase val = m_myParentModels?.Find(_model => _model.id == newModel.id);
						
						//apply the copy
						if (val != null)
						{
							val.OverwriteWithModel(newModel,_changeList);
							modelValues.Add(val);
						}
						else
						{
							modelValues.Add(newModel);
						}
					}
					
					m_myParentModels = modelValues;
				}
				// Recorded after the merge loop, so any change entries from nested overwrites come
				// before this one in _changeList.
				_changeList.Add(new ModelPropertyChange(this, "myParentModels"));
				
				if (generatedCopyModel.m_myParentOrChildModels == null) m_myParentOrChildModels = null;
				else 
				{
					List<ModelBase> modelValues = new List<ModelBase>(generatedCopyModel.m_myParentOrChildModels.Count);
					foreach(ModelBase newModel in generatedCopyModel.m_myParentOrChildModels)
					{
						//attempt to find the value of ModelBase in m_myParentOrChildModels, matching by id
						ModelBase val = m_myParentOrChildModels?.Find(_model => _model.id == newModel.id);
						
						//apply the copy
						if (val != null)
						{
							val.OverwriteWithModel(newModel,_changeList);
							modelValues.Add(val);
						}
						else
						{
							modelValues.Add(newModel);
						}
					}
					
					m_myParentOrChildModels = modelValues;
				}
				_changeList.Add(new ModelPropertyChange(this, "myParentOrChildModels"));
			}
		}
		#endregion
        
        #region MVC Utility
        /// <summary>
        /// Builds a flat list of every model beneath this one. It starts from the base class's list
        /// and then appends, for each collection in turn, a child followed by all of that child's
        /// own descendants. This gives a depth-first, pre-order list. Null entries are skipped.
        /// Nothing removes repeats, so a model reachable through two collections appears twice.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> mvcmodels = base.AllSubMVCModels();

            if (m_myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
                    {
                        mvcmodels.Add(model);
                        mvcmodels.AddRange(model.AllSubMVCModels());
                    }
                }
            }
            // Only the keys hold models here; the int values are ignored.
            if (m_myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
                {
                    if (model.Key != null)
                    {
                        mvcmodels.Add(model.Key);
                        mvcmodels.AddRange(model.Key.AllSubMVCModels());
                    }
                }
            }
            // Both sides are models. For each entry the key subtree is listed before the value
            // subtree.
            if (m_myOtherModelDictionary != null)
            {
                foreach (var model in m_myOtherModelDictionary)
                {
                    if (model.Key != null)
                    {
                        mvcmodels.Add(model.Key);
                        mvcmodels.AddRange(model.Key.AllSubMVCModels());
                    }
                    if (model.Value != null)
                    {
                        mvcmodels.Add(model.Value);
                        mvcmodels.AddRange(model.Value.AllSubMVCModels());
                    }
                }
            }
            if (m_myParentModels != null)
            {
                foreach(ModelBase model in m_myParentModels)
                {
                    if (model != null)
                    {
                        mvcmodels.Add(model);
                        mvcmodels.AddRange(model.AllSubMVCModels());
                    }
                }
            }
            if (m_myParentOrChildModels != null)
            {
                foreach(ModelBase model in m_myParentOrChildModels)
                {
                    if (model != null)
                    {
                        mvcmodels.Add(model);
                        mvcmodels.AddRange(model.AllSubMVCModels());
                    }
                }
            }
            return mvcmodels;
        }

		/// <summary>
		/// Called lazily by the controller getter when m_controller is null. CreateAccess receives
		/// the concrete controller type to build.
		/// </summary>
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(ChildTestClass_Controller));
		}
		/// <summary>
		/// Called lazily by the view getter when m_view is null, passing the concrete view type.
		/// </summary>
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(ChildTestClass_View));
		}

		/// <summary>
		/// Calls Delete on every non-null child model in all five model collections, then runs the
		/// base logic. Collections of strings, floats and the float-keyed dictionary have no models
		/// and are not visited. The live collections are iterated directly. This differs from
		/// Destroy and Dispose below, which iterate copies.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_myMemberModels != null)
			{
                foreach(MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
					    model.Delete();
                }
			}
			if (m_myModelDictionary != null)
			{
				foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
				{
                    if (model.Key != null)
						model.Key.Delete();
				}
			}
			if (m_myOtherModelDictionary != null)
			{
				foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in m_myOtherModelDictionary)
				{
                    if (model.Key != null)
						model.Key.Delete();
                    if (model.Value != null)
						model.Value.Delete();
				}
			}
			if (m_myParentModels != null)
			{
                foreach(ModelBase model in m_myParentModels)
                {
                    if (model != null)
					    model.Delete();
                }
			}
			if (m_myParentOrChildModels != null)
			{
                foreach(ModelBase model in m_myParentOrChildModels)
                {
                    if (model != null)
					    model.Delete();
                }
			}
			
			// Runs after the children are deleted, so children are handled before this model's own
			// base-level references.
			base.DeleteMVCObjectReferences();
		}
		
		/// <summary>
		/// Calls Destroy on each non-null child and then on the base. Each foreach walks a new copy
		/// of its collection. If Destroy changes the backing list or dictionary, that copy keeps
		/// the enumerator from throwing.
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{
			if (m_myMemberModels != null)
			{
                foreach(MemberTestClass_Model model in new List<MemberTestClass_Model>(m_myMemberModels))
                {
                    if (model != null)
					    model.Destroy();
                }
			}
			if (m_myModelDictionary != null)
			{
				foreach (KeyValuePair<MemberTestClass_Model, int> model in new Dictionary<MemberTestClass_Model, int> (m_myModelDictionary))
				{
                    if (model.Key != null)
						model.Key.Destroy();
				}
			}
			if (m_myOtherModelDictionary != null)
			{
				foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in new Dictionary<ModelBase, MemberTestClass_Model> (m_myOtherModelDictionary))
				{
                    if (model.Key != null)
						model.Key.Destroy();
                    if (model.Value != null)
						model.Value.Destroy();
				}
			}
			if (m_myParentModels != null)
			{
                foreach(ModelBase model in new List<ModelBase>(m_myParentModels))
                {
                    if (model != null)
					    model.Destroy();
                }
			}
			if (m_myParentOrChildModels != null)
			{
                foreach(ModelBase model in new List<ModelBase>(m_myParentOrChildModels))
                {
                    if (model != null)
					    model.Destroy();
                }
			}
			
			// Runs last, after every child in the five collections has been destroyed.
			base.DestroyMVCObjectReferences();
		}
		
		/// <summary>
		/// Same cascade as DestroyMVCObjectReferences, calling Dispose on each non-null child. It
		/// also iterates copies so the collections may change during the calls.
		/// </summary>
		internal override void DisposeMVCObjectReferences()
		{
			if (m_myMemberModels != null)
			{
                foreach(MemberTestClass_Model model in new List<MemberTestClass_Model>(m_myMemberModels))
                {
                    if (model != null)
					    model.Dispose();
                }
			}
			if (m_myModelDictionary != null)
			{
				foreach (KeyValuePair<MemberTestClass_Model, int> model in new Dictionary<MemberTestClass_Model, int> (m_myModelDictionary))
				{
                    if (model.Key != null)
						model.Key.Dispose();
				}
			}
			if (m_myOtherModelDictionary != null)
			{
				foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in new Dictionary<ModelBase, MemberTestClass_Model> (m_myOtherModelDictionary))
				{
                    if (model.Key != null)
						model.Key.Dispose();
                    if (model.Value != null)
						model.Value.Dispose();
				}
			}
			if (m_myParentModels != null)
			{
                foreach(ModelBase model in new List<ModelBase>(m_myParentModels))
                {
                    if (model != null)
					    model.Dispose();
                }
			}
			if (m_myParentOrChildModels != null)
			{
                foreach(ModelBase model in new List<ModelBase>(m_myParentOrChildModels))
                {
                    if (model != null)
					    model.Dispose();
                }
			}
			
			base.DisposeMVCObjectReferences();
		}
        #endregion

        #region MVC Configs
        /// <summary>
        /// Returns the names of the model lists whose contents differ under the given config, as
        /// judged by ListHasDeltaChanges. Only the three model lists are checked. The value lists
        /// and the three dictionaries never appear in the result. The public getters are used, so
        /// each check sees the config-resolved value rather than the raw field.
        /// </summary>
        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> collections = new List<string>();

            // Order of checks sets the order of names in the result; an empty list means none of
            // the three changed.
            if (ListHasDeltaChanges(myMemberModels, _configName)) collections.Add("myMemberModels");
            if (ListHasDeltaChanges(myParentModels, _configName)) collections.Add("myParentModels");
            if (ListHasDeltaChanges(myParentOrChildModels, _configName)) collections.Add("myParentOrChildModels");

            return collections;
        }
        /// <summary>
        /// If a delta is stored for _configName, it restores the recorded list changes into all six
        /// lists: the three model lists plus the string and float lists. The dictionaries are not
        /// restored here. The base runs afterward whether or not a delta was found.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta configDelta;
            // An unknown config name is not an error here. The restore step is skipped and only
            // the base runs.
            if (ConfigDeltas.TryGetValue(_configName, out configDelta))
            {
                configDelta.RestoreListChanges(myMemberModels, "myMemberModels");
                configDelta.RestoreListChanges(myStrings, "myStrings");
                configDelta.RestoreListChanges(myOtherStrings, "myOtherStrings");
                configDelta.RestoreListChanges(myfloats, "myfloats");
                configDelta.RestoreListChanges(myParentModels, "myParentModels");
                configDelta.RestoreListChanges(myParentOrChildModels, "myParentOrChildModels");
            }

            base.PushConfig_Collections(_configName);
        }

        /// <summary>
        /// Takes the delta on top of ConfigStack, records the current list contents into it, and
        /// pushes it back. The stack depth and top item are unchanged afterward.
        /// </summary>
        internal override void PopConfig_Collections()
        {
            // With an empty stack it returns at once, and the base PopConfig_Collections is
            // skipped as well.
            if (ConfigStack.Count == 0) return;

            // Pop and then Push of the same object acts as a peek. It lets EnumerateListChanges
            // write into the top delta without removing it.
            ConfigDelta configDelta = ConfigStack.Pop();
            configDelta.EnumerateListChanges(myMemberModels, "myMemberModels");
            configDelta.EnumerateListChanges(myStrings, "myStrings");
            configDelta.EnumerateListChanges(myOtherStrings, "myOtherStrings");
            configDelta.EnumerateListChanges(myfloats, "myfloats");
            configDelta.EnumerateListChanges(myParentModels, "myParentModels");
            configDelta.EnumerateListChanges(myParentOrChildModels, "myParentOrChildModels");
            ConfigStack.Push(configDelta);

            // Runs after the top delta has been updated and restored to the stack.
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Invokes the reflected method on each child model, passing the same _params array to
        /// every call. The targets are all entries of the model lists, the keys of both
        /// dictionaries and the values of myOtherModelDictionary. Children are visited through the
        /// public getters, so the config-resolved collections are walked.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
            if (myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in myMemberModels)
                {
                    if (model != null)
                        _method.Invoke(model, _params);
                }
            }
            // Only the keys are targets; the int values are not models.
            if (myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in myModelDictionary)
                {
                    _method.Invoke(model.Key, _params);
                }
            }
            if (myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in myOtherModelDictionary)
                {
                    _method.Invoke(model.Key, _params);
                    if (model.Value != null)
                        _method.Invoke(model.Value, _params);
                }
            }
            if (myParentModels != null)
            {
                foreach(ModelBase model in myParentModels)
                {
                    if (model != null)
                        _method.Invoke(model, _params);
                }
            }
            if (myParentOrChildModels != null)
            {
                foreach(ModelBase model in myParentOrChildModels)
                {
                    if (model != null)
                        _method.Invoke(model, _params);
                }
            }
        }
        /// <summary>
        /// Asks each child to absorb its config deltas into the one shared dictionary passed in.
        /// The outer key is a string and the inner key is a Guid, so the deltas of the whole
        /// subtree end up in a single structure.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
        {
            if (myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in myMemberModels)
                {
                    if (model != null)
                        model.AbsorbConfigDeltas(_configDeltas);
                }
            }
            if (myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in myModelDictionary)
                {
                    model.Key.AbsorbConfigDeltas(_configDeltas);
                }
            }
            if (myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in myOtherModelDictionary)
                {
                    model.Key.AbsorbConfigDeltas(_configDeltas);
                    if (model.Value != null)
                        model.Value.AbsorbConfigDeltas(_configDeltas);
                }
            }
            if (myParentModels != null)
            {
                foreach(ModelBase model in myParentModels)
                {
                    if (model != null)
                        model.AbsorbConfigDeltas(_configDeltas);
                }
            }
            if (myParentOrChildModels != null)
            {
                foreach(ModelBase model in myParentOrChildModels)
                {
                    if (model != null)
                        model.AbsorbConfigDeltas(_configDeltas);
                }
            }
        }
        /// <summary>
        /// Returns true at the first dirty child found and skips the rest, including the base
        /// check. Children are checked collection by collection in declaration order. If no child
        /// is dirty, the base class's result is returned.
        /// </summary>
        protected override bool CheckSubMVCDirty()
        {
            if (m_myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
                        if (model.CheckDirty()) return true;
                }
            }
            if (m_myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
                {
                    if (model.Key.CheckDirty()) return true;
                }
            }
            if (m_myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in m_myOtherModelDictionary)
                {
                    if (model.Key.CheckDirty()) return true;
                    if (model.Value != null)
                        if (model.Value.CheckDirty()) return true;
                }
            }
            if (m_myParentModels != null)
            {
                foreach(ModelBase model in m_myParentModels)
                {
                    if (model != null)
                        if (model.CheckDirty()) return true;
                }
            }
            if (m_myParentOrChildModels != null)
            {
                foreach(ModelBase model in m_myParentOrChildModels)
                {
                    if (model != null)
                        if (model.CheckDirty()) return true;
                }
            }
            return base.CheckSubMVCDirty();
        }

        /// <summary>
        /// Pushes the dirty flag down to every child with the second argument set to true on each
        /// call, then applies the base behaviour. Children are updated before the base runs.
        /// </summary>
        protected override void SetSubMVCDirty(bool _dirty)
        {
            if (m_myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
                        model.SetDirty(_dirty, true);
                }
            }
            if (m_myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
                {
                    model.Key.SetDirty(_dirty, true);
                }
            }
            if (m_myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in m_myOtherModelDictionary)
                {
                    model.Key.SetDirty(_dirty, true);
                    if (model.Value != null)
                        model.Value.SetDirty(_dirty, true);
                }
            }
            if (m_myParentModels != null)
            {
                foreach(ModelBase model in m_myParentModels)
                {
                    if (model != null)
                        model.SetDirty(_dirty, true);
                }
            }
            if (m_myParentOrChildModels != null)
            {
                foreach(ModelBase model in m_myParentOrChildModels)
                {
                    if (model != null)
                        model.SetDirty(_dirty, true);
                }
            }

            base.SetSubMVCDirty(_dirty);
        }
        #endregion

        #region Events
        /// <summary>
        /// Registers every non-null child with ModelManager and then recurses so each child
        /// registers its own children. The whole subtree is registered before the base registration
        /// runs.
        /// </summary>
        public override void RegisterSubMVCModels()
        {
            if (m_myMemberModels != null)
            {
                foreach (MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
                    {
                        // Registration comes before the recursive call, so a parent is registered
                        // before its descendants.
                        ModelManager.RegisterObject(model);
                        model.RegisterSubMVCModels();
                    }
                }
            }
            if (m_myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
                {
                    if (model.Key != null)
                    {
                        ModelManager.RegisterObject(model.Key);
                        model.Key.RegisterSubMVCModels();
                    }
                }
            }
            if (m_myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in m_myOtherModelDictionary)
                {
                    if (model.Key != null)
                    {
                        ModelManager.RegisterObject(model.Key);
                        model.Key.RegisterSubMVCModels();
                    }
                    if (model.Value != null)
                    {
                        ModelManager.RegisterObject(model.Value);
                        model.Value.RegisterSubMVCModels();
                    }
                }
            }
            if (m_myParentModels != null)
            {
                foreach (ModelBase model in m_myParentModels)
                {
                    if (model != null)
                    {
                        ModelManager.RegisterObject(model);
                        model.RegisterSubMVCModels();
                    }
                }
            }
            if (m_myParentOrChildModels != null)
            {
                foreach (ModelBase model in m_myParentOrChildModels)
                {
                    if (model != null)
                    {
                        ModelManager.RegisterObject(model);
                        model.RegisterSubMVCModels();
                    }
                }
            }

            base.RegisterSubMVCModels();
        }

        /// <summary>
        /// Mirrors RegisterSubMVCModels using ReregisterObject. The order is parent before
        /// descendants, and all children before the base.
        /// </summary>
        internal override void ReregisterSubMVCModels()
        {
            if (m_myMemberModels != null)
            {
                foreach (MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
                    {
                        ModelManager.ReregisterObject(model);
                        model.ReregisterSubMVCModels();
                    }
                }
            }
            if (m_myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
                {
                    if (model.Key != null)
                    {
                        ModelManager.ReregisterObject(model.Key);
                        model.Key.ReregisterSubMVCModels();
                    }
                }
            }
            if (m_myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in m_myOtherModelDictionary)
                {
                    if (model.Key != null)
                    {
                        ModelManager.ReregisterObject(model.Key);
                        model.Key.ReregisterSubMVCModels();
                    }
                    if (model.Value != null)
                    {
                        ModelManager.ReregisterObject(model.Value);
                        model.Value.ReregisterSubMVCModels();
                    }
                }
            }
            if (m_myParentModels != null)
            {
                foreach (ModelBase model in m_myParentModels)
                {
                    if (model != null)
                    {
                        ModelManager.ReregisterObject(model);
                        model.ReregisterSubMVCModels();
                    }
                }
            }
            if (m_myParentOrChildModels != null)
            {
                foreach (ModelBase model in m_myParentOrChildModels)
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

        /// <summary>
        /// Clears the named config's delta on every child found through the public getters, then on
        /// the base.
        /// </summary>
        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            if (myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in myMemberModels)
                {
                    if (model != null)
                        model.ClearConfigDelta(_config);
                }
            }
            if (myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in myModelDictionary)
                {
                    model.Key.ClearConfigDelta(_config);
                }
            }
            if (myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in myOtherModelDictionary)
                {
                    model.Key.ClearConfigDelta(_config);
                    if (model.Value != null)
                        model.Value.ClearConfigDelta(_config);
                }
            }
            if (myParentModels != null)
            {
                foreach(ModelBase model in myParentModels)
                {
                    if (model != null)
                        model.ClearConfigDelta(_config);
                }
            }
            if (myParentOrChildModels != null)
            {
                foreach(ModelBase model in myParentOrChildModels)
                {
                    if (model != null)
                        model.ClearConfigDelta(_config);
                }
            }

            base.ClearSubMVCConfigDeltas(_config);
        }
        #endregion

        #region Finalise
        /// <summary>
        /// Finalises every non-null child in the five model collections before the base Finalise.
        /// Child models are therefore finalised before their owner.
        /// </summary>
        public override void Finalise()
        {
            if (m_myMemberModels != null)
            {
                foreach(MemberTestClass_Model model in m_myMemberModels)
                {
                    if (model != null)
                        model.Finalise();
                }
            }
            if (m_myModelDictionary != null)
            {
                foreach (KeyValuePair<MemberTestClass_Model, int> model in m_myModelDictionary)
                {
                    if (model.Key != null)
                        model.Key.Finalise();
                }
            }
            if (m_myOtherModelDictionary != null)
            {
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> model in m_myOtherModelDictionary)
                {
                    if (model.Key != null)
                        model.Key.Finalise();
                    if (model.Value != null)
                        model.Value.Finalise();
                }
            }
            if (m_myParentModels != null)
            {
                foreach(ModelBase model in m_myParentModels)
                {
                    if (model != null)
                        model.Finalise();
                }
            }
            if (m_myParentOrChildModels != null)
            {
                foreach(ModelBase model in m_myParentOrChildModels)
                {
                    if (model != null)
                        model.Finalise();
                }
            }
            
            base.Finalise();
        }
        #endregion
		#region cloning
		/// <summary>
		/// Hides the base Clone so callers get a ChildTestClass_Model without casting. The explicit
		/// cast throws InvalidCastException if the base returns a different type.
		/// </summary>
		public new ChildTestClass_Model Clone()
		{
			return (ChildTestClass_Model)base.Clone();
		}
		#endregion
	}
}
