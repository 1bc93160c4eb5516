/*
 * Gives editing access to one animation curve channel's model for the inspector. Each getter reads
 * the model directly, and each setter first checks the model's locked flag and returns silently
 * when it is set. The points property turns the model's list of GMCurvePoint_Model into a list of
 * their controllers when read and, when assigned, merges the incoming controllers into the
 * existing points by id, so that matching point objects stay the same instances.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Inspector;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

    [InspectableAttribute("GMAnimCurveChannel", null, IsLocalised = false)]
    public class GMAnimCurveChannel_Controller : ControllerBase
    {
        private GMAnimCurveChannel_Model objectModel
        {
            get {
                return m_pObject as GMAnimCurveChannel_Model;
            }
        }
    
        internal override Type ModelType
        {
            get {
                return typeof(GMAnimCurveChannel_Model);
            }
        }
    
        public GMAnimCurveChannel_View view
        {
            get {
                return m_pObject.view as GMAnimCurveChannel_View;
            }
        }
    
        public Type parentType
        {
            get {
                return typeof(ControllerBase);
            }
        }
    
        public ControllerBase parent
        {
            get {
                return this;
            }
        }
    
        
            /// <summary>
            /// A locked model ignores the assignment with no exception or return signal, so the
            /// caller cannot tell from the setter that nothing changed.
            /// </summary>
            [InspectableAttribute("description", "Inspector_Tooltip_description", IsLocalised = false ) ]
            public string description
            {
                get { return objectModel.description; }
                set {
                    if (objectModel.locked)
                        return;
                    objectModel.description = value;
                }
            }
        
            [InspectableAttribute("function", "Inspector_Tooltip_function", IsLocalised = false ) ]
            public eAnimCurveType function
            {
                get { return objectModel.function; }
                set {
                    if (objectModel.locked)
                        return;
                    objectModel.function = value;
                }
            }
        
            [InspectableAttribute("iterations", "Inspector_Tooltip_iterations", IsLocalised = false ) ]
            public ushort iterations
            {
                get { return objectModel.iterations; }
                set {
                    if (objectModel.locked)
                        return;
                    objectModel.iterations = value;
                }
            }
        
            /// <summary>
            /// Each read builds a new list of each point's cached controller, so adding to or
            /// removing from the returned list does not touch the model; the edited list must be
            /// assigned back.
            /// </summary>
            [InspectableAttribute("points", "Inspector_Tooltip_points", IsLocalised = false ) ]
            public List<GMCurvePoint_Controller> points
            {
                get {
                    if(objectModel.points == null)
                        return null;
                    var children = new List<GMCurvePoint_Controller>(objectModel.points.Count);
                    foreach(var model in objectModel.points )
                        children.Add( model.controller );
                    return children;
                }
                set {
                    if (objectModel.locked)
                        return;
                    // Assigning null clears the model's list outright instead of merging.
                    if(value == null)
                        objectModel.points = null;
                    else
                    {
						// A new list is built rather than editing the model's list in place, so
						// the model sees one assignment of the finished result.
						var new_points = new List<GMCurvePoint_Model> (value.Count);
						foreach (var newModel in value)
						{
							// Yields null if the model currently has no points list.
							GMCurvePoint_Model oldModel = objectModel.points?.Find(_model => _model.id == newModel.model.id);
							// An existing point is reused only when one with the same id exists
							// and the incoming model does not report OwnsSubMVCModel; its fields
							// are then overwritten in place and the old instance is kept in the
							// list.
							if (oldModel != null && !newModel.model.OwnsSubMVCModel())
							{
								oldModel.OverwriteWithModel(newModel.model);
								new_points.Add(oldModel);
							}
							else
							{
								// Unmatched points, or ones that own a sub-model, are adopted
								// after being given a fresh Guid, which changes the caller's model
								// object itself. Example: existing [A, B] and incoming [A2 with
								// A's id, C] give [A updated from A2, C with a new id]; B is left
								// out.
								newModel.model.Id = Guid.NewGuid();
								new_points.Add(newModel.model);
							}
						}
						// Goes through the model's points setter, which raises a single change for
						// the whole list.
						objectModel.points = new_points;
                    }
                }
            }
        
        public GMAnimCurveChannel_Controller(GMAnimCurveChannel_Model _model)
            : base(_model)
        {
        }
        
        /// <summary>
        /// Narrows the base clone to this type; a different runtime type would make the cast throw.
        /// </summary>
        public GMAnimCurveChannel_Controller Clone()
        {
            return (GMAnimCurveChannel_Controller)base.Clone();
        }
    }
