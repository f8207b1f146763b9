/*
 * Wraps a BepInEx ConfigEntry, reading and writing its value directly. Adds a LocalBaseValue slot
 * and a SynchronizedConfig flag that defaults to true.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    internal abstract class OwnConfigEntryBase
    {
        public object? LocalBaseValue;
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // A null LocalBaseValue means no local value is held aside, so the config entry itself
            // is written. Otherwise only the held-aside value is replaced.
            if (LocalBaseValue is null)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }
}
