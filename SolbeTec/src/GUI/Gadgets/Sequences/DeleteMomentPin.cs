/*
 * Declares the callback type that is handed the moment pin to delete.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;

namespace SolbeTec.GUI.Gadgets.Sequences;
public delegate void DeleteMomentPin(MomentPin _pin);
