using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI
{
    public partial class WindowManager
    {
        /// <summary>
        /// Files dropped on the program from the desktop that no gadget took, with the resource
        /// container they were dropped on (null for none).
        /// </summary>
        public delegate void UnhandledOSDrop(IReadOnlyList<string> _files, IResourceContainer _targetContainer);

        public static WeakEventStruct<UnhandledOSDrop> OnUnhandledOSDrop = new WeakEventStruct<UnhandledOSDrop>();
    }
}
