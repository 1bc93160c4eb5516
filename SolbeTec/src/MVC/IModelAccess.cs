/*
 * Interface through which models expose identity, state and lifecycle events while staying
 * reference types. Listeners subscribe to WeakEvent properties for destroy, dispose, delete,
 * restore, change and replace notifications. The delegate types declared here fix each handler's
 * arguments. Delete starts removal, and the deleted and locked flags report the model's state.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC
{
    /// <summary>
    /// MVCLevel reports which of these three layers an object belongs to.
    /// </summary>
    public enum eMVCLevel
    {
        eModel,
        eController,
        eView
    }

    public delegate void RestoreEventCallback(object _sender, object _userData);
    /// <summary>
    /// Handlers receive the name of the property that changed.
    /// </summary>
    public delegate void ChangedEventCallback(object _sender, string _propertyName);
    public delegate void DeleteEventCallback(object _sender);
    public delegate void ReplacedEventCallback(object _sender, object _replacement);

    /// <summary>
    /// Provides access to the components of a model
    /// maintains the modelbase as a reference type
    /// while allowing access to methods that raise events
    /// </summary>
    public interface IModelAccess : System.ICloneable
    {
        WeakEvent<DeleteEventCallback> OnDestroy
        {
            get;
            set;
        }

        WeakEvent<DeleteEventCallback> OnDispose
        {
            get;
            set;
        }

        WeakEvent<DeleteEventCallback> OnDelete
        {
            get;
            set;
        }

        WeakEvent<RestoreEventCallback> OnRestore
        {
            get;
            set;
        }

        WeakEvent<ChangedEventCallback> OnChange
        {
            get;
            set;
        }

        WeakEvent<ReplacedEventCallback> OnReplaced
        {
            get;
            set;
        }

        /// <summary>
        /// Outer key is a string and inner key a Guid, each mapping to a ConfigDelta.
        /// </summary>
        Dictionary<string, Dictionary<Guid, ConfigDelta>> GetConfigDeltasForSave();

        Guid id
        {
            get;
        }

        string modelName
        {
            get;
        }

        bool locked
        {
            get;
        }

        bool deleted
        {
            get;
        }

        eMVCLevel MVCLevel
        {
            get;
        }

        void Delete();
    }
}
