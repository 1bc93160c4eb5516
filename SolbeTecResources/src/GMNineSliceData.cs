/*
 * Holds the nine-slice settings of a sprite: four edge insets, guide and highlight colours, a
 * highlight style, an on/off flag and one tile mode per slice, and reads and writes them as JSON
 * through Newtonsoft.Json. Each public setter stores its value through the shared Changeable
 * helper and then reports a fixed property name to the Owner, so an editor that owns this object
 * hears about edits. Undo and redo hooks do no work of their own and pass the call up to the
 * Owner. Watchers can subscribe per property name in watchedProperties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Resources
{
    public class GMNineSliceData : IChangeable, IJSONSerialise, ISerialise
    {
        /// <summary>
        /// Written out as resourceVersion; Upgrade expects only this one version.
        /// </summary>
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        /// <summary>
        /// Maps a property name to the callbacks watching it; filled and drained only through the
        /// Changeable helpers below.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties
            = new Dictionary<string, List<ChangedEventCallback>>();
        
        #region Members

        /// <summary>
        /// Backing fields; outside code reaches them only through the properties, whose setters
        /// raise the change notices.
        /// </summary>
        private int mLeft;
        private int mTop;
        private int mRight;
        private int mBottom;
        private uint[] mGuideColour;
        private uint mHighlightColour;
        private eHighlightStyle mHighlightStyle;
        private bool mEnabled;
        /// <summary>
        /// Sized in the constructor to one entry per eSlice value below NumSlice.
        /// </summary>
        private eTileMode[] mTileMode;
        /// <summary>
        ///   <para>Described the left dimension for horizontal pixels that will be drawn contextually.</para>
        /// </summary>
        [DataMember]
        public int left
        {
            get => Changeable.GetValue(mLeft);
            set
            {
                // The Owner is told under its own name, "ninesliceLeft", in addition to whatever
                // the helper raises; the other setters follow the same pattern with their own
                // names.
                Changeable.SetValueAndThrowChangeIn(value, ref mLeft, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceLeft");
            }
        }

        /// <summary>
        ///   <para>Described the top dimension for vertical pixels that will be drawn contextually.</para>
        /// </summary>
        [DataMember]
        public int top
        {
            get => Changeable.GetValue(mTop);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mTop, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceTop");
            }
        }

        /// <summary>
        ///   <para>Described the right dimension for horizontal pixels that will be drawn contextually.</para>
        /// </summary>
        [DataMember]
        public int right
        {
            get => Changeable.GetValue(mRight);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mRight, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceRight");
            }
        }

        /// <summary>
        ///   <para>Described the bottom dimension for vertical pixels that will be drawn contextually.</para>
        /// </summary>
        [DataMember]
        public int bottom
        {
            get => Changeable.GetValue(mBottom);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mBottom, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceBottom");
            }
        }

        /// <summary>
        ///   <para>An array of colours that get tinted over a sprite to describe visual information about Nine-Slicing, and how it is applied, to the user.</para>
        /// </summary>
        [DataMember]
        public uint[] guideColour
        {
            get => Changeable.GetValue(mGuideColour);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mGuideColour, this);
                ((IChangeable)this).Owner?.Throw_Change("guideColour");
            }
        }

        /// <summary>
        ///   <para>The highlight colour for the pieces within a nine slice.</para>
        /// </summary>
        [DataMember]
        public uint highlightColour
        {
            get => Changeable.GetValue(mHighlightColour);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mHighlightColour, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceHighlightColour");
            }
        }

        /// <summary>
        ///   <para>How the nine slice "highlight" should be "highlighted".<br>See enumeration for difference between each style.</br></para>
        /// </summary>
        public enum eHighlightStyle
        {
            Inverted, // Inverts the colour values of the highlighted sprite.
            Overlay, // Uses a solid overlay.
            Pattern // Draws a pattern over the highlighted sprite.
        }

        /// <summary>
        /// Stored and notified like the other properties, under the name "ninesliceHighlightStyle".
        /// </summary>
        [DataMember]
        public eHighlightStyle highlightStyle
        {
            get => Changeable.GetValue(mHighlightStyle);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mHighlightStyle, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceHighlightStyle");
            }
        }

        /// <summary>
        ///   <para>Toggles nine-slicing on or off.</para>
        /// </summary>
        [DataMember]
        public bool enabled
        {
            get => Changeable.GetValue(mEnabled);
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mEnabled, this);
                ((IChangeable)this).Owner?.Throw_Change("ninesliceEnabled");
            }
        }
        #endregion

        #region Functions
        /// <summary>
        ///   <para>Begin constructing a nine slice class.</para>
        /// </summary>
        public GMNineSliceData()
        {
            // Values are set through the properties, so the setters run; Owner is still null here,
            // so the Owner?. calls do nothing.
            guideColour = new uint[4];
            for (int i = 0; i < this.guideColour.Length; i++)
            {
                // Each element write goes into the array the getter returns and does not call the
                // guideColour setter, so no change notice is raised per element.
                this.guideColour[i] = 4294902015U;
            }
            highlightColour = 1728023040U;
            // NumSlice is 5 (Left 0 through Centre 4), so this makes five entries, each defaulting
            // to Stretch, the enum's zero value.
            tileMode = new eTileMode[(int) eSlice.NumSlice];
        }

        public enum eTileMode
        {
            Stretch,
            Repeat,
            Mirror,
            BlankRepeat,
            Hide,
        }

        public enum eSlice
        {
            /// <summary>
            /// None sits at -1 so that Left starts at 0 and the values can index tileMode directly.
            /// </summary>
            None = -1,
            Left,
            Top,
            Right,
            Bottom,
            Centre,
            NumSlice,
        }

        /// <summary>
        ///   <para>Tiling information per slice, as defined by the eTileMode enumeration.</para>
        /// </summary>
        [DataMember]
        public eTileMode[] tileMode
        {
            get => Changeable.GetValue(mTileMode);
            set
            {
                // Unlike the other setters, this calls the "Always" helper and sends no separate
                // named notice to the Owner.
                Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mTileMode, this);
            }
        }

        /// <summary>
        /// Maps a slice to its edge inset, e.g. eSlice.Top gives top; Centre, None and NumSlice
        /// have no inset and give 0.
        /// </summary>
        public int GetGuideValue(eSlice _slice)
        {
            switch (_slice)
            {
                case eSlice.Left:   return left;
                case eSlice.Right:  return right;
                case eSlice.Top:    return top;
                case eSlice.Bottom: return bottom;
                default:            return 0;
            }
        }
        #endregion
        
        #region Resource Information

        [DataMember] public string resourceVersion => version.ToString();
        public SerialiseVersion loadedVersion { get; set; }
        
        [DataMember]
        public string resourceType => GetType().Name;
        #endregion
        
        #region Serialise
        public string Serialise()
        {
            // Uses the shared DefaultSettings so the output matches what Deserialise and Populate
            // read back.
            String toReturn = Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
            return toReturn;
        }

        public object Deserialise(string _object)
        {
            // Builds a fresh instance and leaves this one unchanged; callers get it back typed as
            // object.
            GMNineSliceData data = Newtonsoft.Json.JsonConvert.DeserializeObject<GMNineSliceData>(_object, JSONSerialiseInfo.DefaultSettings);
            return data;
        }

        public bool Populate(string _object)
        {
            try
            {
                // Writes the JSON values into this instance; members set before a failure are not
                // rolled back.
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (Exception e)
            {
                // Any exception is shown to the user and turned into a false result instead of
                // being thrown on.
                MessageIO.ShowError(e.Message);
            }

            return false;
        }

        public string Upgrade(string _object)
        {
            // Parse throws on text that is not a JSON object, so bad input surfaces as an
            // exception here, not as a false result.
            Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(_object);
            //We only have one version so just return it straght back
            return Newtonsoft.Json.JsonConvert.SerializeObject(json, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            string s = this.Serialise();
            // Plain string equality, so JSON that holds the same values but differs in spacing or
            // member order does not match.
            bool matched = _object == s;
            return matched;
        }
        #endregion

        #region Undo
        /// <summary>
        /// Excluded from JSON and from the inspector so that the back link to the parent is not
        /// written out or shown.
        /// </summary>
        [IgnoreDataMember]
        [InspectableIgnore]
        [UndoDisableAttribute]
        public IChangeable Owner { get; set; }
        bool IChangeable.EventsSuppressed { get; set; }

        void IChangeable.PreUndo() { Owner?.PreUndo(); }
        /// <summary>
        /// Returns itself; the actual undo state change is left to the commands stored through the
        /// Owner.
        /// </summary>
        object IChangeable.Undo() { return this; }
        void IChangeable.PostUndo() { Owner?.PostUndo(); }

        void IChangeable.PreRedo() { Owner?.PreRedo(); }
        object IChangeable.Redo() { return this; }
        void IChangeable.PostRedo() { Owner?.PostRedo(); }

        void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
        {
            // A null command is dropped before it reaches the Owner.
            if (_cmd is null) return;
            Owner?.StoreUndoCommand(_cmd);
        }

        public void Throw_Change([CallerMemberName] string _property = null, object _object = null,
            bool _setDirty = true)
        {
            // With no explicit sender, listeners receive this object.
            if (_object == null) _object = this;

            // Local watchers of the property are called first, then the same notice, with the
            // dirty flag, goes up to the Owner.
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);
            Owner?.Throw_Change(_property, _object, _setDirty);
        }

        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
        }
        #endregion
    }
}
