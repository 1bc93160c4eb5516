/*
 * Provides inspector extensions for room UI containers and, via a subclass, flex panels. The
 * container extension has no editor resource. When a UI layer's runtimeDraw changes, it adds the
 * parent and the owning room UI to the undo set. It deactivates the inspector when the first
 * target's owning UI layer is locked. It disables alignContent unless some flex target wraps. The
 * flex panel subclass acts as a proxy for positionType and resets the four position offsets when
 * leaving static positioning.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

using System.Linq;



namespace SolbeTec.Plugins.RoomEditor;

class RoomUIConInspectorExt : InspectorResourceExt
{
    public override Type SupportedType => typeof(GMRUIContainer);

    public override ResourceBase EditorResource(object _targets) => null;

    public override IEnumerable<object> GetExtraUndoObjects(object _target, string _propName)
    {
        // Changing runtimeDraw also records the parent and owning room UI for undo. Either one is
        // skipped when null, so the returned list may be empty but is never null in this branch.
        if (_target is GMRUILayer element && _propName == "runtimeDraw")
        {
            List<object> retList = new List<object>();
            if (element.parent != null)
            {
                retList.Add(element.parent);
            }
            GMRoomUI roomUIRes = element.OwnerRoomUI;
            if (roomUIRes != null)
            {
                retList.Add(roomUIRes);
            }

            return retList;
        }

        return null;
    }


    public override void Update(IInspectorModule _module, System.Collections.Generic.IList<object> _targets)
    {
        // Only the first target decides the lock state; targets that are not containers skip this
        // step.
        GMRUIContainer container = _targets.FirstOrDefault() as GMRUIContainer;

        if (container != null)
        {
            var layout = YogaNodeManager.GetOwnerUILayer(container);
            if (layout != null)
            {
                _module.Deactivate(layout.IsLocked);
            }
        }
        
        var flexItems = _targets.OfType<IFlexCommon>();
        if (flexItems.Any())
        {
            // alignContent stays enabled when at least one selected flex item wraps; for example,
            // one NoWrap item plus one Wrap item keeps it enabled.
            bool anyWrap = flexItems.Any((_fc) => _fc.flexWrap != Yoga.YGWrap.YGWrapNoWrap);

            _module.DisableProperty("alignContent", !anyWrap, true);
        }
    }
}



class RoomUIFlexPanelInspectorExt : RoomUIConInspectorExt, IInspectorProxy
{
    GMRFlexPanel m_flexPanel;

    public override Type SupportedType => typeof(GMRFlexPanel);


    #region IInspectorProxy

    public object Target
    {
        get => m_flexPanel;
        set => m_flexPanel = value as GMRFlexPanel;
    }


    public IEnumerable<object> GetUndoObjects(object _target) => null;

    #endregion


    [Inspectable("Flex_PositionType", Category = "Inspector_Category_Properties", Order = 310, LocalisedDescription = "Flex_TT_PositionType", Separator = true)]
    public Yoga.YGPositionType positionType { 
        // With no panel set, the property reports Absolute.
        get => m_flexPanel?.positionType ?? Yoga.YGPositionType.YGPositionTypeAbsolute;
        set
        {
            if (m_flexPanel != null)
            {
                var oldPosType = m_flexPanel.positionType;
                if (value != oldPosType)
                {
                    // Leaving static positioning resets all four offsets to default FlexValue, so
                    // the new position type starts without offsets carried over.
                    if (oldPosType == Yoga.YGPositionType.YGPositionTypeStatic)
                    {
                        m_flexPanel.positionLeft = new FlexValue();
                        m_flexPanel.positionRight = new FlexValue();
                        m_flexPanel.positionTop = new FlexValue();
                        m_flexPanel.positionBottom = new FlexValue();
                    }

                    m_flexPanel.positionType = value;
                }
            }
        }
    }
}
