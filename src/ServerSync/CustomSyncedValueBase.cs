/*
 * Holds a value boxed under a string identifier and registers itself with a ConfigSync when
 * constructed. Each assignment through BoxedValue raises ValueChanged. Whether a local assignment
 * replaces the value or is only kept in LocalBaseValue depends on whether this side is currently
 * the source of truth.
 */
using System;
using JetBrains.Annotations;

namespace ServerSync
{
    internal abstract class CustomSyncedValueBase
    {
        public object? LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;

        private object? boxedValue;

        protected bool localIsOwner;

        public event Action? ValueChanged;

        public object BoxedValue
        {
            get => boxedValue!;
            set
            {
                boxedValue = value;
                ValueChanged?.Invoke();
            }
        }

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
        {
            Identifier = identifier;
            Type = type;
            configSync.AddCustomValue(this);
            localIsOwner = configSync.IsSourceOfTruth;
            // Keeps localIsOwner in step with later changes of the ConfigSync's IsSourceOfTruth,
            // not just its value at construction.
            configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
        }
    }
    
    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            // The cast throws if something other than a T was stored in BoxedValue.
            get => (T)BoxedValue;
            set => BoxedValue = value!;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!) : base(configSync, identifier, typeof(T))
        {
            // This goes through BoxedValue, so ValueChanged is raised during construction too.
            Value = value;
        }

        public void AssignLocalValue(T value)
        {
            if (localIsOwner)
            {
                Value = value;
            }
            else
            {
                // When this side is not the owner, the value is held aside and BoxedValue and
                // ValueChanged are left untouched.
                LocalBaseValue = value;
            }
        }
    }
}
