/*
 * Wraps a GMAction_Model in two classes: a controller whose setters write into the model and a
 * view that can only read it. Both classes cast the base class's m_pObject to GMAction_Model on
 * every access rather than keeping their own typed copy. Most properties pass one value straight
 * through. The argument list is translated instead: model items become controllers or views on
 * read, and the controller's setter looks each controller's model up by id before storing the
 * list.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Core.Undo;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{

	#region Controller

// ------------------------------------------------------------------------------
[Inspectable("GMAction", null, 1102, IsLocalised = false)]
public class GMAction_Controller: ControllerBase
{


	/// <summary>
	/// Uses an "as" cast, so this is null when m_pObject is not a GMAction_Model, and every
	/// property below would then throw NullReferenceException.
	/// </summary>
	private GMAction_Model objectModel
	{
		get { return m_pObject as GMAction_Model; }
	}

	//must be added on each controller implementation.
	internal override Type ModelType { get { return typeof(GMAction_Model); } }
	

	public GMAction_View view 
	{ 
		// Returns the view attached to the same model, or null if that view is not a
		// GMAction_View.
		get { return m_pObject.view as GMAction_View; } 
	}
 
 
	public Type parentType 
	{ 
		get { return typeof(ControllerBase); } 
	}
 
	/// <summary>
	/// Returns this instance itself, so parent and parentType describe the base class without
	/// pointing at another object.
	/// </summary>
	public ControllerBase parent 
	{ 
		get { return this; } 
	}
 

	////////////////////////////////////////////////////////
	// Fields ...

	[Inspectable("libId", "Inspector_Tooltip_libId", 1131, IsLocalised = false)]
	public int libId { get {return objectModel.libId;} 
		// A write is dropped without any error while the model is locked, but reads still work;
		// every setter in this class follows this pattern.
		set { if (!objectModel.locked) objectModel.libId = value; } }
	[Inspectable("actionId", "Inspector_Tooltip_actionId", 1141, IsLocalised = false)]
	public int actionId { get {return objectModel.actionId;} 
		set { if (!objectModel.locked) objectModel.actionId = value; } }
	[Inspectable("kind", "Inspector_Tooltip_kind", 1151, IsLocalised = false)]
	public eAction kind { get {return objectModel.kind;} 
		set { if (!objectModel.locked) objectModel.kind = value; } }
	[Inspectable("userelative", "Inspector_Tooltip_userelative", 1161, IsLocalised = false)]
	public bool userelative { get {return objectModel.userelative;} 
		set { if (!objectModel.locked) objectModel.userelative = value; } }
	[Inspectable("isquestion", "Inspector_Tooltip_isquestion", 1171, IsLocalised = false)]
	public bool isquestion { get {return objectModel.isquestion;} 
		set { if (!objectModel.locked) objectModel.isquestion = value; } }
	[Inspectable("useapplyto", "Inspector_Tooltip_useapplyto", 1181, IsLocalised = false)]
	public bool useapplyto { get {return objectModel.useapplyto;} 
		set { if (!objectModel.locked) objectModel.useapplyto = value; } }
	[Inspectable("exetype", "Inspector_Tooltip_exetype", 1191, IsLocalised = false)]
	public eExecuteTypes exetype { get {return objectModel.exetype;} 
		set { if (!objectModel.locked) objectModel.exetype = value; } }
	[Inspectable("functionname", "Inspector_Tooltip_functionname", 1201, IsLocalised = false)]
	public string functionname { get {return objectModel.functionname;} 
		set { if (!objectModel.locked) objectModel.functionname = value; } }
	[Inspectable("whoName", "Inspector_Tooltip_whoName", 1211, IsLocalised = false)]
	public string whoName { get {return objectModel.whoName;} 
		set { if (!objectModel.locked) objectModel.whoName = value; } }
	[Inspectable("who", "Inspector_Tooltip_who", 1221, IsLocalised = false)]
	public int who { get {return objectModel.who;} 
		set { if (!objectModel.locked) objectModel.who = value; } }
	[Inspectable("relative", "Inspector_Tooltip_relative", 1231, IsLocalised = false)]
	public bool relative { get {return objectModel.relative;} 
		set { if (!objectModel.locked) objectModel.relative = value; } }
	[Inspectable("isnot", "Inspector_Tooltip_isnot", 1241, IsLocalised = false)]
	public bool isnot { get {return objectModel.isnot;} 
		set { if (!objectModel.locked) objectModel.isnot = value; } }
	[Inspectable("arguments", "Inspector_Tooltip_arguments", 1251, IsLocalised = false)]
	public List<GMArgument_Controller> arguments 
	{
		get 
		{
			// A null model list is returned as null rather than as an empty list.
			if (objectModel.arguments == null) return null; 
			//create the controller list.
			List<GMArgument_Controller> controllers = new List<GMArgument_Controller>();
			foreach (GMArgument_Model item in objectModel.arguments)
			{
				// Null entries are skipped, so the result can be shorter than the model's list;
				// for example, [a, null, b] yields two controllers.
				if (item is null) continue;
				controllers.Add(item.controller); 
			}
			return controllers;
		}
		set 
		{
			// While the model is locked, the whole assignment is ignored, including clearing the
			// list to null.
			if (!objectModel.locked) 
			{
				if (value == null) 
				{
					objectModel.arguments = null; 
					return;
				}
				//create the object list
				List<GMArgument_Model> list = new List<GMArgument_Model>();
				foreach (GMArgument_Controller item in value)
				{
					// Each controller is mapped back to a model by looking up its id in the model
					// manager, so the stored list holds the manager's model objects and not the
					// controllers passed in.
					list.Add(m_pObject.ModelManager.FindObject<GMArgument_Model>(item.id));

				}
				// The model receives a newly built list; the caller's list is not kept.
				objectModel.arguments = list;
			}
		}
	}

	////////////////////////////////////////////////////////

	//Constructor
	public GMAction_Controller(GMAction_Model _model): base(_model) {}
		 
	public new GMAction_Controller Clone()
	{
		// Hides the base Clone with a version that returns this type. The cast throws
		// InvalidCastException if the base returns some other controller type.
		return (GMAction_Controller)base.Clone();
	}



};
#endregion //Controller


#region View

/// <summary>
/// Read-only counterpart of the controller: each property reads the current model value, and none
/// of them has a setter or checks the lock.
/// </summary>
public class GMAction_View: ViewBase
{
	
	private GMAction_Model objectModel
	{
		get { return m_pObject as GMAction_Model; }
	}

	//must be added on each view implementation.
	internal override Type ModelType { get { return typeof(GMAction_Model); } }
	

	public Type parentType 
	{ 
		get { return typeof(ViewBase); } 
	}
 
	/// <summary>
	/// Like the controller's parent, this returns the instance itself.
	/// </summary>
	public ViewBase parent 
	{ 
		get { return this; } 
	}
 

	////////////////////////////////////////////////////////
	// Fields ...

	public int libId { get {return objectModel.libId;} 
	}
	public int actionId { get {return objectModel.actionId;} 
	}
	public eAction kind { get {return objectModel.kind;} 
	}
	public bool userelative { get {return objectModel.userelative;} 
	}
	public bool isquestion { get {return objectModel.isquestion;} 
	}
	public bool useapplyto { get {return objectModel.useapplyto;} 
	}
	public eExecuteTypes exetype { get {return objectModel.exetype;} 
	}
	public string functionname { get {return objectModel.functionname;} 
	}
	public string whoName { get {return objectModel.whoName;} 
	}
	public int who { get {return objectModel.who;} 
	}
	public bool relative { get {return objectModel.relative;} 
	}
	public bool isnot { get {return objectModel.isnot;} 
	}
	public List<GMArgument_View> arguments 
	{
			get 
		{
			// Builds the view list the same way the controller builds its controller list: null
			// stays null and null items are skipped.
			if (objectModel.arguments == null) return null; 
			//create the view list.
			List<GMArgument_View> views = new List<GMArgument_View>();
			foreach (GMArgument_Model item in objectModel.arguments)
			{
				if (item is null) continue;
				// Each item's own view object is added, so these are the same view instances the
				// models hold, not copies.
				views.Add(item.view); 
			}
			return views;
		}
	}

	////////////////////////////////////////////////////////

	//Constructor
	public GMAction_View(GMAction_Model _model): base (_model) {}


		public new GMAction_View Clone()
	{
		// Narrows the base Clone result to GMAction_View, and throws InvalidCastException if the
		// base returns another type.
		return (GMAction_View)base.Clone();
	}



};
#endregion //View

}
