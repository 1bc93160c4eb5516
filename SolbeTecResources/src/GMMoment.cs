/*
 * Pairs a moment number with the GMEvent that runs at it. It has no path of its own, borrows its
 * parent's directory, and passes loading and deletion on to its event.
 */
using SolbeTec.Inspector;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMMoment : ResourceBase
    {
        private int mMoment = 0;
        private GMEvent mEvnt;

        [DataMember]
        public int moment
        {
            get => GetValue(mMoment);
            set => SetValueAndThrowChange(value, ref mMoment);
        }

        [DataMember]
        public GMEvent evnt
        {
            get => GetValue(mEvnt);
            set => SetValueAndThrowChange(value, ref mEvnt);
        }

        public override string GetPath(string _name = null) { return string.Empty; }
        public override string GetDirectory(string _name = null) { return parent?.GetDirectory(_name); }

        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);

            // The event's parent is set before the event's own PostDeserialise runs, and
            // RemoveBadReferences is called only after both.
            evnt.parent = this;
            evnt.PostDeserialise(_project);
            RemoveBadReferences();
        }

        public override void Delete()
        {
            // The event is deleted before the moment itself. A null event is skipped.
            evnt?.Delete();
            base.Delete();
        }
    }
}
