/*
 * Immutable pairing of chosen module names and the remember-selection choice.
 */
using System.Collections.Generic;

namespace SolbeTec.GUI;

internal record RuntimeModulesSelectionData
(
    IEnumerable<string> selectedModules,
    bool rememberSelection
);
