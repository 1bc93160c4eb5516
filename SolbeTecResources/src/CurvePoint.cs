/*
 * A curve point: a base point plus two tangents, each stored as a horizontal and a vertical
 * offset, whose property setters report changes through Changeable and whose getters read through
 * it. cptH and cptV turn an offset into an absolute control-point coordinate by adding it to mX or
 * mY, reading the raw fields rather than the properties.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources;

[DataContract]
public class CurvePoint : Point
{
    #region Member Data

    protected float m_th0;
    [DataMember]
    public float th0 { 
        get => Changeable.GetValue<float>(m_th0); 
        set => Changeable.SetValueAndThrowChangeIn<float>(value, ref m_th0, this, nameof(th0), true);
    }

    protected float m_th1;
    [DataMember]
    public float th1 { 
        get => Changeable.GetValue<float>(m_th1); 
        set => Changeable.SetValueAndThrowChangeIn<float>(value, ref m_th1, this, nameof(th1), true);
    }

    protected float m_tv0;
    [DataMember]
    public float tv0 { 
        get => Changeable.GetValue<float>(m_tv0); 
        set => Changeable.SetValueAndThrowChangeIn<float>(value, ref m_tv0, this, nameof(tv0), true);
    }

    protected float m_tv1;
    [DataMember]
    public float tv1 { 
        get => Changeable.GetValue<float>(m_tv1); 
        set => Changeable.SetValueAndThrowChangeIn<float>(value, ref m_tv1, this, nameof(tv1), true);
    }

    /// <summary>
    /// Index 0 selects the first tangent and any other index selects the second; with default
    /// tangents at x = 5, cptH(0) is 6 and cptH(1) is 4.
    /// </summary>
    public float cptH(int _tangentIndex)
    {
        return mX + (_tangentIndex == 0 ? m_th0 : m_th1);
    }

    public float cptV(int _tangentIndex)
    {
        return mY + (_tangentIndex == 0 ? m_tv0 : m_tv1);
    }

    /// <summary>
    /// Sets the same defaults as the (x, y) constructor, one unit either side horizontally with no
    /// vertical offset, writing the fields directly rather than going through the change-reporting
    /// setters.
    /// </summary>
    public void InitialiseTangents()
    {
        m_th0 = 1.0f;
        m_tv0 = 0.0f;
        m_th1 = -1.0f;
        m_tv1 = 0.0f;
    }

    #endregion

    #region Constructors & Copies

    /// <summary>
    /// Leaves all four tangent offsets at zero, so both control points coincide with the point
    /// until InitialiseTangents or the setters give them values.
    /// </summary>
    public CurvePoint() { }

    public CurvePoint(float _x, float _y) : base(_x, _y)
    {
        m_th0 = 1f;
        m_tv0 = 0f;
        m_th1 = -1f;
        m_tv1 = 0f;
    }

    public CurvePoint(float _x, float _y , float _th0, float _tv0, float _th1, float _tv1) : base(_x, _y) 
    {
        m_th0 = _th0;
        m_tv0 = _tv0;
        m_th1 = _th1;
        m_tv1 = _tv1;
    }

    public CurvePoint(CurvePoint _pt) : base(_pt.x, _pt.y)
    {
        m_th0 = _pt.th0;
        m_tv0 = _pt.tv0;
        m_th1 = _pt.th1;
        m_tv1 = _pt.tv1;
    }

    /// <summary>
    /// Copies the tangents from _pt but places the point at the given coordinates, so its control
    /// points keep the same offsets relative to the new position.
    /// </summary>
    public CurvePoint(CurvePoint _pt, float _x, float _y) : base (_x, _y)
    {
        m_th0 = _pt.th0;
        m_tv0 = _pt.tv0;
        m_th1 = _pt.th1;
        m_tv1 = _pt.tv1;
    }

    #endregion
}
