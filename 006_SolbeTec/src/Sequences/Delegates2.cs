/*
 * Callback signature taking a float key, a float length and a collection of keyframe channel
 * values.
 */
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
    public delegate void ValueDialogCallback(float _key, float _length, ChannelValueCollection<IKeyframeData> _channels);
}
