/*
 * Keeps one object per integer id in a lock-free singly linked list whose head is swapped
 * atomically. NeedObject returns the stored object for an id, or makes one with new() and prepends
 * it through ImmutableInterlocked.Update. CanDoWithoutObject only reads. Nodes are only ever
 * prepended, never changed or unlinked, so readers walk a snapshot without locks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.Immutable;

namespace SolbeTec.Core.Utils
{
    public class GMFieldList
    {
       
        /// <summary>
        /// Newest node, or null while empty; only replaced by an atomic swap, so any node reached
        /// from it stays valid.
        /// </summary>
        private ExtensionFieldListHead<object> List;

        

        /// <summary>
        /// Nodes are immutable, so a published node can be read by any thread without
        /// synchronization.
        /// </summary>
        private class ExtensionFieldListHead<TField>
        {
            public readonly int FieldId;
            public readonly TField ExtensionField;
            public readonly ExtensionFieldListHead<TField> Previous;

            public ExtensionFieldListHead(int fieldId, TField value, ExtensionFieldListHead<TField> link)
            {
                FieldId = fieldId;
                ExtensionField = value;
                Previous = link;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsEmpty()
        {
            return List == null;
        }

        public TFieldType NeedObject<TFieldType>(int fieldId) where TFieldType : class, new()
        {
            var obj = Lookup(fieldId);
            if (obj != null)
                return (TFieldType)obj;

            // Made outside the update delegate, which may run more than once under contention, so
            // each call builds one instance.
            var initialValue = new TFieldType();

            ImmutableInterlocked.Update(ref List, (oldList) =>
            {
                // Another thread may have added this id since the first lookup; returning oldList
                // unchanged keeps its object and drops this call's instance.
                if (LookupFieldNameInSpecificList(fieldId, oldList) != null)
                    return oldList;

                return new ExtensionFieldListHead<object>(fieldId, initialValue, oldList);
            });

            // Reads again rather than returning initialValue, so every racing caller gets the one
            // object that was stored.
            obj = Lookup(fieldId);
            if (obj != null)
                return (TFieldType)obj;

            throw new Exception("Expected field to be present as we just added it?");
        }



        /// <summary>
        /// Never creates a value; returns null when the id is absent.
        /// </summary>
        /// <summary>
        /// The weak event kept in this slot; its event object is made on the first listener.
        /// </summary>
        public WeakEventLazy<T> Bind<T>(int fieldId) where T : class => new WeakEventLazy<T>(this, fieldId);

        /// <summary>
        /// Returns null when the id is absent; a stored object of another type makes the cast
        /// throw.
        /// </summary>
        public TFieldType CanDoWithoutObject<TFieldType>(int fieldId) where TFieldType : class, new()
        {
            var obj = Lookup(fieldId);
            if (obj != null)
                return (TFieldType)obj;


           
            return default(TFieldType);
        }


        private object Lookup(int fieldId)
        {
            return LookupFieldNameInSpecificList(fieldId, List);
        }

        private static object LookupFieldNameInSpecificList(int fieldId, ExtensionFieldListHead<Object> list)
        {
            // Walks newest to oldest and returns the first match; the recheck in NeedObject keeps
            // ids unique.
            for (;;)
            {
                if (list == null)
                {
                    return null;
                }

                if (list.FieldId == fieldId)
                {
                    return list.ExtensionField;
                }

                list = list.Previous;
            }
        }


    }
}
