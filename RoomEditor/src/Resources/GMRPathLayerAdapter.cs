using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Resource object for a path layer in the room editor
    /// </summary>
    public class GMRPathLayerAdapter : GMRLayerAdapter
    {
        #region --- Fields ---

        /// <summary>
        /// Cached path the adapter is subscribed to. It is swapped only together with unsubscribing
        /// the old path and subscribing the new one, so at most one path is ever watched.
        /// </summary>
        private GMPath mPath;

        #endregion

        #region --- Properties ---

        /// <summary>
        /// Curve type
        /// </summary>
        public int kind { get { return mPath == null ? 0 : mPath.kind; } set { if ( mPath != null ) mPath.kind = value; } }

        /// <summary>
        /// Whether the end of the path connects to the start
        /// </summary>
        public bool closed { get { return mPath == null ? false : mPath.closed; } set { if ( mPath != null ) mPath.closed = value; } }

        /// <summary>
        /// Precision of the path. Lower numbers are more coarse.
        /// </summary>
        public int precision { get { return mPath == null ? 0 : mPath.precision; } set { if ( mPath != null ) mPath.precision = value; } }

        #endregion

        #region --- Events ---

        #region --- Constructions ---

        /// <summary>
        /// Constructor
        /// </summary>
        public GMRPathLayerAdapter( ResourceBase _res )
            : base( _res )
        {
            (Resource as GMRPathLayer).StartWatchingForChange( Self_OnChanged );
        }

        /// <summary>
        /// Stop listening to the old path being renamed
        /// </summary>
        public override void Deleted()
        {
            // The base clean-up runs first, then the path subscription is dropped so a deleted
            // layer no longer raises changes when its path is edited.
            base.Deleted();

            if ( mPath != null )
                mPath.StopWatchingForChange( Path_OnChanged );
        }

        /// <summary>
        /// Listen to the path being renamed
        /// </summary>
        public override void Finalise()
        {
            // Finalise is where the path is first cached and watched; before it runs, mPath is
            // null and kind, closed and precision read as defaults and ignore writes.
            GMRPathLayer layer = Resource as GMRPathLayer;

            mPath = layer.pathId;
            if ( mPath != null )
                mPath.StartWatchingForChange( Path_OnChanged );
        }


        #endregion

        #region --- Utils ----

        /// <summary>
        /// Only a pathId change matters here. Other changes on the layer leave the cached path and
        /// its subscription untouched.
        /// </summary>
        private void Self_OnChanged( Object _sender, string _propertyName )
        {
            if ( _sender is GMRPathLayer && _propertyName == "pathId" )
            {
                GMRPathLayer layer = Resource as GMRPathLayer;
                // A reassignment to the same path is skipped, so the path is never subscribed
                // twice.
                if ( layer.pathId != mPath )
                {
                    if ( mPath != null )
                        mPath.StopWatchingForChange( Path_OnChanged );

                    mPath = layer.pathId;

                    if ( mPath != null )
                        mPath.StartWatchingForChange( Path_OnChanged );

                    // The exposed values now come from a different path, or from defaults if it is
                    // null, so all three are re-raised even though the new path itself has not
                    // changed.
                    Throw_Change( "kind", null, true );
                    Throw_Change( "closed", null, true );
                    Throw_Change( "precision", null, true );
                }
            }
        }

        /// <summary>
        /// Forwards only the three path properties this adapter exposes, under the same names.
        /// </summary>
        void Path_OnChanged( Object _sender, string _name )
        {
            // Guards against late events from a path that was already swapped out.
            if ( _sender == mPath )
            {
                if ( _name == "kind" || _name == "closed" || _name == "precision" )
                {
                    Throw_Change( _name, null, true );
                }
            }
        }

        #endregion

        #endregion
    }
}
