using System;

namespace SolbeTec.MVC
{
    /// <summary>
    /// Creates, registers and releases models; registered models are looked up by Guid.
    /// </summary>
    public interface IModelManager
    {
        //
        // create a new model and automatically register it with this model manager 
        //

        T CreateObject<T>(string _name, params object[] _args)
            where T : ModelBase;

        /// <summary>
        /// Same as CreateObject, but creates the object as undoable.
        /// </summary>
        T CreateUndoableObject<T>(string _name, params object[] _args)
            where T : ModelBase;

        //
        // Registers an object previously created with a constructor as a model.
        // It will be destroyed by ReleaseObject
        //

        void RegisterObject(ModelBase _model);

        //
        // release an object that has been registered by the model manager
        //

        bool ReleaseObject(Guid _modelID);

        //
        // returns true if object <id> is registered some model manager.
        //

        bool IsObjectRegistered(Guid _modelId);
    }
}
