/*
 * Contract for tags applied to sequence tracks. Each tag supplies localised text, an icon and a
 * type id. It reports whether it suits a multi-selection and begins editing with a completion
 * callback.
 */
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMX;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
    public interface ITag
    {
        string LocalisedName { get; }
        string LocalisedDescription { get; }
        string Icon { get; }
        bool Vectorized { get; }
        int UniqueTagTypeId { get; }

        ITag DeepClone();

        bool CanApplyToMultiselection(IEnumerable<GMBaseTrack_Controller> _tracks);

        void BeginEdit(IWindowInterface _interface, GMBaseTrack_Controller[] _tracks, EmptyCallback setupComplete);
    }
}
