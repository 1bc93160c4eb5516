using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Utils;

public delegate void SequencePlaybackDelegate(GMSequence _sequence);
