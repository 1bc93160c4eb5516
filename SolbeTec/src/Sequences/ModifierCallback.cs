namespace SolbeTec.Sequences;

/// <summary>
/// Called by a modifier extension once its editing window has set the modifier up.
/// </summary>
public delegate void ModifierCallback();
