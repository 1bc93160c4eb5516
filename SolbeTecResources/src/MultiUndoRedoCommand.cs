/*
 * Bundles a list of undoable commands into one entry, so a single Undo or Redo runs every step in
 * turn and the group is stored and reloaded as JSON under one description. It reports the first
 * step's Context as its own, gives no property locator, and leaves its elementType empty. The
 * serialisation members follow the same pattern as the single-step commands: DataMember fields
 * that Json.NET writes on an opt-in basis, a version string, and Populate, Upgrade and Verify
 * built on Json.NET.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;
using System.Reflection.Metadata.Ecma335;

namespace SolbeTec.Resources
{
    [DataContract]
    public class MultiUndoRedoCommand : IUndoRedoCommand
    {
        /// <summary>
        /// Steps are kept in the order they were first applied. The parameterless constructor
        /// leaves this null until deserialisation or Populate fills it.
        /// </summary>
        [DataMember]
        private IList<IUndoRedoCommand> Commands;
        [DataMember]
        private string Desc;

        public ResourceBase Context
        {
            get
            {
                // An empty list yields null through FirstOrDefault and the null-conditional
                // access, rather than throwing.
                return Commands.FirstOrDefault()?.Context;
            }
        }

        #region Serialisation        
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        public MultiUndoRedoCommand()
        { }

        public MultiUndoRedoCommand(IList<IUndoRedoCommand> _commands, string _undoDescription)
        {
            Commands = _commands;  
            Desc = _undoDescription;
        }

        /// <summary>
        /// Steps run in reverse order for undo and stored order for redo. Null is returned rather than an
        /// anchor, because the steps may touch different objects.
        /// </summary>
        public object Undo()
        {
            // IList has no Reverse method, so this is Enumerable.Reverse, which yields a reversed
            // sequence without reordering the stored list. For steps A, B, C, undo runs C, B, A,
            // and a later Redo still sees A, B, C.
            foreach (var command in Commands.Reverse())
            {
                command.Undo();
            }
            return null;
        }

        public object Redo()
        {
            foreach (var command in Commands)
            {
                command.Redo();
            }
            return null;
        }

        public string Description
        {
            get
            {
                return Desc;
            }
        }

        public ResourceLocator PropertyLocator
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region Serialise

        [DataMember]
        public string elementType
        {
            get
            {
                // This is empty because the group has no type arguments to record.
                return "";
            }
        }

        [DataMember]
        public string resourceVersion
        {
            get
            {
                return version.ToString();
            }
        }

        public SerialiseVersion loadedVersion { get; set; }

        [DataMember]
        public string resourceType
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public string Serialise()
        {
            return JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<MultiUndoRedoCommand>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                // A failure may leave the members read before it already filled. The exception
                // text is shown through MessageIO and turned into false instead of propagating.
                JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
            }
            catch (Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
            return true;
        }

        public string Upgrade(string _object)
        {
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            return _object == Serialise();
        }
        #endregion
    }
}
