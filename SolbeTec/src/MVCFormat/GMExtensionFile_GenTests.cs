/*
 * Gives the inspector an editable front (the controller) and a read-only front (the view) over one
 * GMExtensionFile_Model, each reading and writing the model's properties straight through. Every
 * controller setter is dropped silently while the model reports locked, and filename must also
 * pass validation before it is stored. The three collection properties convert between the model's
 * lists of sub-models and lists of their controllers or views: getters build new lists from each
 * non-null sub-model, and setters rebuild the model list by looking each id up in the model's
 * ModelManager. The order list is copied on every read and write.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMExtensionFile", null, 3105, IsLocalised = false)]
	public class GMExtensionFile_Controller : ControllerBase
	{		
		/// <summary>
		/// The as-cast yields null when the wrapped object is not a GMExtensionFile_Model, and
		/// every accessor below would then throw on first use.
		/// </summary>
		private GMExtensionFile_Model objectModel => m_pObject as GMExtensionFile_Model;
		internal override Type ModelType { get { return typeof(GMExtensionFile_Model); } }
		public GMExtensionFile_View view => m_pObject.view as GMExtensionFile_View;

		public Type parentType { get { return typeof (ControllerBase); } }
		public ControllerBase parent { get { return this; } }


		[LocalisedValidFilename(LocaliseErrorMessage="Validate_InvalidFilename")]
		[LocalisedUniqueExtFilename(LocaliseErrorMessage="Validate_UniqueFilename")]
		[Inspectable("filename", "Inspector_Tooltip_filename", 3136, IsLocalised = false)]
		public string filename
		{
			get { return objectModel.filename; }
			set
			{
				// A locked model ignores the write without raising anything, so the previous value
				// stays.
				if (!objectModel.locked)
				{
					// The value is stored only if Validation.Validate accepts it for this
					// property, which carries the filename attributes above; a rejected value
					// leaves the old filename in place.
					if (Validation.Validate(value, GetType().GetProperty("filename"), m_pObject, true))
					{
						objectModel.filename = value; 
					}
				}
			}
		}

		[Inspectable("origname", "Inspector_Tooltip_origname", 3146, IsLocalised = false)]
		public string origname
		{
			get { return objectModel.origname; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.origname = value; 
				}
			}
		}

		[Inspectable("init", "Inspector_Tooltip_init", 3156, IsLocalised = false)]
		public string init
		{
			get { return objectModel.init; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.init = value; 
				}
			}
		}

		[Inspectable("final", "Inspector_Tooltip_final", 3166, IsLocalised = false)]
		public string final
		{
			get { return objectModel.final; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.final = value; 
				}
			}
		}

		[Inspectable("kind", "Inspector_Tooltip_kind", 3176, IsLocalised = false)]
		public int kind
		{
			get { return objectModel.kind; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.kind = value; 
				}
			}
		}

		[Inspectable("uncompress", "Inspector_Tooltip_uncompress", 3186, IsLocalised = false)]
		public bool uncompress
		{
			get { return objectModel.uncompress; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.uncompress = value; 
				}
			}
		}

		[Inspectable("functions", "Inspector_Tooltip_functions", 3196, IsLocalised = false)]
		public List<GMExtensionFunction_Controller> functions
		{
			get
			{
				// A null model list maps to null, while an empty model list maps to an empty list,
				// so the two cases stay distinct for callers.
				if (objectModel.functions == null)
				{
					return null;
				}

				// A new list is built on each read, so adding to or removing from the result never
				// changes the model.
				List <GMExtensionFunction_Controller> list = new List<GMExtensionFunction_Controller>();

				foreach (GMExtensionFunction_Model submodel in objectModel.functions)
				{
					// Null slots in the model list are skipped: a model list [A, null, B] yields
					// [A.controller, B.controller], two entries for three slots.
					if (submodel != null)
					{
						list.Add(submodel.controller);
					}
				}

				return list;
			}
			set
			{
				if (!objectModel.locked)
				{
					// Assigning null clears the model list instead of storing an empty one.
					if (value == null)
					{
						objectModel.functions = null;
						return;
					}
				
					// The model list is rebuilt by id, not from the controllers' own objects, so
					// each controller in value must be non-null because its id is read.
					List<GMExtensionFunction_Model> newList = new List<GMExtensionFunction_Model>();

					foreach (GMExtensionFunction_Controller submodel in value)
					{
						newList.Add(m_pObject.ModelManager.FindObject<GMExtensionFunction_Model>(submodel.id));
					}
		
					// The whole list is replaced in one assignment rather than edited in place.
					objectModel.functions = newList;
				}
			}
		}

		[Inspectable("constants", "Inspector_Tooltip_constants", 3206, IsLocalised = false)]
		public List<GMExtensionConstant_Controller> constants
		{
			get
			{
				if (objectModel.constants == null)
				{
					return null;
				}

				// Same mapping as functions: null stays null, and null model entries are skipped.
				List <GMExtensionConstant_Controller> list = new List<GMExtensionConstant_Controller>();

				foreach (GMExtensionConstant_Model submodel in objectModel.constants)
				{
					if (submodel != null)
					{
						list.Add(submodel.controller);
					}
				}

				return list;
			}
			set
			{
				if (!objectModel.locked)
				{
					if (value == null)
					{
						objectModel.constants = null;
						return;
					}
				
					List<GMExtensionConstant_Model> newList = new List<GMExtensionConstant_Model>();

					// Same id-based rebuild as functions, looking up GMExtensionConstant_Model
					// instances.
					foreach (GMExtensionConstant_Controller submodel in value)
					{
						newList.Add(m_pObject.ModelManager.FindObject<GMExtensionConstant_Model>(submodel.id));
					}
		
					objectModel.constants = newList;
				}
			}
		}

		[Inspectable("ProxyFiles", "Inspector_Tooltip_ProxyFiles", 3216, IsLocalised = false)]
		public List<GMProxyFile_Controller> ProxyFiles
		{
			get
			{
				if (objectModel.ProxyFiles == null)
				{
					return null;
				}

				List <GMProxyFile_Controller> list = new List<GMProxyFile_Controller>();

				foreach (GMProxyFile_Model submodel in objectModel.ProxyFiles)
				{
					if (submodel != null)
					{
						list.Add(submodel.controller);
					}
				}

				return list;
			}
			set
			{
				if (!objectModel.locked)
				{
					if (value == null)
					{
						objectModel.ProxyFiles = null;
						return;
					}
				
					List<GMProxyFile_Model> newList = new List<GMProxyFile_Model>();

					foreach (GMProxyFile_Controller submodel in value)
					{
						// Same id-based rebuild as functions, looking up GMProxyFile_Model
						// instances.
						newList.Add(m_pObject.ModelManager.FindObject<GMProxyFile_Model>(submodel.id));
					}
		
					objectModel.ProxyFiles = newList;
				}
			}
		}

		[Inspectable("copyToTargets", "Inspector_Tooltip_copyToTargets", 3226, IsLocalised = false)]
		public long copyToTargets
		{
			get { return objectModel.copyToTargets; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.copyToTargets = value; 
				}
			}
		}

		[Inspectable("order", "Inspector_Tooltip_order", 3236, IsLocalised = false)]
		public List<System.Guid> order
		{
			// Returns a copy, so edits to the returned list do not reach the model until it is
			// assigned back.
			get { return objectModel.order == null ? null : new List<System.Guid>(objectModel.order); }
			set
			{
				if (!objectModel.locked)
				{
					if (value == null)
					{
						objectModel.order = null;
						return;
					}
		
					// Copies the caller's list, so the caller's later changes to it do not alter
					// the model.
					objectModel.order = new List<System.Guid>(value);
				}
			}
		}

		[Inspectable("extensionId", "Inspector_Tooltip_extensionId", 3246, IsLocalised = false)]
		public System.Guid extensionId
		{
			get { return objectModel.extensionId; }
			set
			{
				if (!objectModel.locked)
				{
					objectModel.extensionId = value; 
				}
			}
		}

		public			GMExtensionFile_Controller (GMExtensionFile_Model _model) : base		(_model) {}
		/// <summary>
		/// Hides the base Clone and casts the result; the as-cast gives null if the base returns
		/// some other type.
		/// </summary>
		public new	GMExtensionFile_Controller Clone () { return base.Clone() as GMExtensionFile_Controller; }
	} //class GMExtensionFile_Controller: ControllerBase


	/// <summary>
	/// Read-only counterpart of the controller over the same model type, with no setters and no
	/// lock checks.
	/// </summary>
	public class GMExtensionFile_View : ViewBase
	{
		private GMExtensionFile_Model objectModel => m_pObject as GMExtensionFile_Model;
		internal override Type ModelType { get { return typeof(GMExtensionFile_Model); } }

		public Type parentType { get { return typeof (ViewBase); } }
		public ViewBase parent { get { return this; } }

		public string filename { get { return objectModel.filename; } }
		public string origname { get { return objectModel.origname; } }
		public string init { get { return objectModel.init; } }
		public string final { get { return objectModel.final; } }
		public int kind { get { return objectModel.kind; } }
		public bool uncompress { get { return objectModel.uncompress; } }
		/// <summary>
		/// Mirrors the controller getter but returns each sub-model's view, again skipping null
		/// entries and keeping null distinct from empty.
		/// </summary>
		public List<GMExtensionFunction_View> functions
		{
			get
			{
				if (objectModel.functions == null)
				{
					return null;
				}

				List <GMExtensionFunction_View> list = new List<GMExtensionFunction_View>();

				foreach (GMExtensionFunction_Model submodel in objectModel.functions)
				{
					if (submodel != null)
					{
						list.Add(submodel.view);
					}
				}

				return list;
			}
		}

		public List<GMExtensionConstant_View> constants
		{
			get
			{
				if (objectModel.constants == null)
				{
					return null;
				}

				List <GMExtensionConstant_View> list = new List<GMExtensionConstant_View>();

				foreach (GMExtensionConstant_Model submodel in objectModel.constants)
				{
					if (submodel != null)
					{
						list.Add(submodel.view);
					}
				}

				return list;
			}
		}

		public List<GMProxyFile_View> ProxyFiles
		{
			get
			{
				if (objectModel.ProxyFiles == null)
				{
					return null;
				}

				List <GMProxyFile_View> list = new List<GMProxyFile_View>();

				foreach (GMProxyFile_Model submodel in objectModel.ProxyFiles)
				{
					if (submodel != null)
					{
						list.Add(submodel.view);
					}
				}

				return list;
			}
		}

		public long copyToTargets { get { return objectModel.copyToTargets; } }
		public List<System.Guid> order
		{
			// Copies the model's order list, as the controller getter does.
			get { return objectModel.order == null ? null : new List<System.Guid>(objectModel.order); }
		}

		public System.Guid extensionId { get { return objectModel.extensionId; } }
		public		GMExtensionFile_View (GMExtensionFile_Model _model) : base		(_model) {}
		public new	GMExtensionFile_View Clone () { return base.Clone() as GMExtensionFile_View; }
	} //class GMExtensionFile_View: ViewBase
} //namespace
