/*
 * Holds data-contract types that copy an anim curve into plain serialisable form. The CurveLibrary
 * constructor that takes a GMAnimCurve walks its channels in order, turning each into a
 * LibCurveChannel with the channel's name and a new list of LibCurvePoint values. The
 * parameterless constructor leaves curves null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Core.CoreOS.Input;
using CorePlugins.Attributes;
using Graphics;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    [DataContract]
    internal class LibCurveChannel
    {
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public List<LibCurvePoint> points { get; set; }
    }

    [DataContract]
    internal class CurveLibrary
    {
        [DataMember]
        public List<LibCurveChannel> curves;

        public CurveLibrary() { }

        public CurveLibrary(Resources.GMAnimCurve _animCurve)
        {
            // The list capacity is preset to the channel count, and channel order is kept.
            curves = new List<LibCurveChannel>(_animCurve.channels.Count);
            foreach (var chan in _animCurve.channels)
            {
                var libChan = new LibCurveChannel();
                libChan.name = chan.name;
                // Copies x, y, th0, tv0, th1 and tv1 of each point, in that order, into a new
                // LibCurvePoint, building a fresh list rather than sharing the channel's own.
                libChan.points = chan.points.Select((_pt) => new LibCurvePoint(_pt.x, _pt.y, _pt.th0, _pt.tv0, _pt.th1, _pt.tv1)).ToList();
                curves.Add(libChan);
            }
        }
    }
}
