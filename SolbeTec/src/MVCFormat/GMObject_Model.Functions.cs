using System;
using System.Collections.Generic;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The object functions its controller and view forward to: children (objects naming this one
	/// as parent), events (own and inherited), the default physics shape and variables.
	/// </summary>
	public partial class GMObject_Model
	{
		public Guid spriteId { get { return spriteModelView?.id ?? Guid.Empty; } }
		public Guid maskSpriteId { get { return maskSpriteView?.id ?? Guid.Empty; } }
		public Guid parentObjectId { get { return parentObjectView?.id ?? Guid.Empty; } }

		/// <summary>
		/// Tells the children that this object (their parent) changed, so inherited events and
		/// variables are looked up again.
		/// </summary>
		public void ChildrenUpdated()
		{
			foreach (GMObject_View child in RetrieveChildren())
			{
				(child.BaseModel as GMObject_Model)?.Throw_OnChange("parentObjectView");
			}
		}

		/// <summary>
		/// The project's objects whose parent is this object.
		/// </summary>
		public List<GMObject_View> RetrieveChildren()
		{
			List<GMObject_View> children = new List<GMObject_View>();
			foreach (GMObject_Controller obj in ResourceManager.RetrieveResourceListByType<GMObject_Controller>())
			{
				GMObject_Model model = obj.BaseModel as GMObject_Model;
				if (model != null && model != this && model.parentObjectView != null && model.parentObjectView.id == id)
				{
					children.Add(model.view);
				}
			}
			return children;
		}

		/// <summary>
		/// The nearest parent's event matching _event; _parentObject is the parent holding it.
		/// A parent chain that loops back ends the search.
		/// </summary>
		public GMEvent_View FindInheritedEvent(GMEvent_Controller _event, out GMObject_View _parentObject)
		{
			_parentObject = null;
			if (_event == null) { return null; }
			HashSet<Guid> seen = new HashSet<Guid> { id };
			GMObject_Model parent = parentObjectView?.BaseModel as GMObject_Model;
			while (parent != null && seen.Add(parent.id))
			{
				GMEvent_Controller found = parent.FindEvent(_event.eventtype, _event.enumb, _event.collisionObjectView);
				if (found != null)
				{
					_parentObject = parent.view;
					return found.view;
				}
				parent = parent.parentObjectView?.BaseModel as GMObject_Model;
			}
			return null;
		}

		/// <summary>
		/// For event type 4 (collision) the collision object is matched instead of the sub-event
		/// number, and a null collision object never matches.
		/// </summary>
		public GMEvent_Controller FindEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject)
		{
			List<GMEvent_Model> list = eventList;
			if (list == null) { return null; }
			foreach (GMEvent_Model ev in list)
			{
				if (ev == null || ev.eventtype != _eventNum) { continue; }
				if (_eventNum == 4)
				{
					if (_collisionObject != null && ev.collisionObjectView == _collisionObject) { return ev.controller; }
				}
				else if (ev.enumb == _subEventNum)
				{
					return ev.controller;
				}
			}
			return null;
		}

		/// <summary>
		/// An event that already matches is returned, so no duplicate is created.
		/// </summary>
		public GMEvent_Controller AddNewEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject, object _undoContext)
		{
			GMEvent_Controller found = FindEvent(_eventNum, _subEventNum, _collisionObject);
			if (found != null) { return found; }
			GMEvent_Model ev = new GMEvent_Model(Guid.NewGuid(), ModelManager);
			ev.eventtype = _eventNum;
			ev.enumb = _subEventNum;
			ev.collisionObjectView = _collisionObject;
			List<GMEvent_Model> list = new List<GMEvent_Model>(eventList ?? new List<GMEvent_Model>());
			list.Add(ev);
			eventList = list;
			return ev.controller;
		}

		/// <summary>
		/// A box shape (physicsShape 1) over the sprite's size, or 32x32 without a sprite.
		/// </summary>
		public void SetDefaultPhysicsShape()
		{
			GMSprite_Model sprite = spriteModelView?.BaseModel as GMSprite_Model;
			float width = sprite != null ? sprite.width : 32;
			float height = sprite != null ? sprite.height : 32;
			List<GMPoint_Model> points = new List<GMPoint_Model>();
			float[,] corners = { { 0, 0 }, { width, 0 }, { width, height }, { 0, height } };
			for (int i = 0; i < 4; ++i)
			{
				GMPoint_Model p = new GMPoint_Model(Guid.NewGuid(), ModelManager);
				p.x = corners[i, 0];
				p.y = corners[i, 1];
				points.Add(p);
			}
			physicsShape = 1;
			physicsShapePoints = points;
		}

		/// <summary>
		/// True when no variable of this object other than _except is named _name.
		/// </summary>
		public bool IsPropertyNameUnique(string _name, GMObjectProperty_Controller _except)
		{
			List<GMObjectProperty_Model> list = properties;
			if (list == null) { return true; }
			foreach (GMObjectProperty_Model prop in list)
			{
				if (prop != null && prop.controller != _except && prop.varName == _name) { return false; }
			}
			return true;
		}

		/// <summary>
		/// Adds a new variable (its constructor gives it a locally unique name).
		/// </summary>
		public GMObjectProperty_Controller AddNewProperty()
		{
			GMObjectProperty_Model prop = new GMObjectProperty_Model(Guid.NewGuid(), ModelManager, id);
			List<GMObjectProperty_Model> list = new List<GMObjectProperty_Model>(properties ?? new List<GMObjectProperty_Model>());
			list.Add(prop);
			properties = list;
			return prop.controller;
		}

		/// <summary>
		/// Overrides the variable _propertyId of the (parent) object _objectId in this object; an
		/// existing override of it is returned.
		/// </summary>
		public GMOverriddenProperty_Controller OverrideProperty(Guid _propertyId, Guid _objectId)
		{
			List<GMOverriddenProperty_Model> list = overriddenProperties ?? new List<GMOverriddenProperty_Model>();
			foreach (GMOverriddenProperty_Model existing in list)
			{
				if (existing != null && existing.propertyId == _propertyId && existing.objectId == _objectId) { return existing.controller; }
			}
			GMOverriddenProperty_Model over = new GMOverriddenProperty_Model(Guid.NewGuid(), ModelManager);
			over.propertyId = _propertyId;
			over.objectId = _objectId;
			list = new List<GMOverriddenProperty_Model>(list);
			list.Add(over);
			overriddenProperties = list;
			return over.controller;
		}
	}
}
