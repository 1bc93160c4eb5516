/*
 * Attribute that tags an inspector member with the name of the track it modifies.
 */
using System;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class InspectorModifiesTrackAttribute : Attribute
{
    public string TrackName { get; set; }

    public InspectorModifiesTrackAttribute(string trackName)
    {
        TrackName = trackName;
    }
}
