/*
 * Wrappers that ServerSync uses to track a value next to a separate local copy. SyncedConfigEntry
 * forwards Value to a BepInEx entry, while CustomSyncedValue keeps it boxed in its base class.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }

        /// <summary>
        /// New entries are synchronized by default; SyncedConfig in Mod also sets this explicitly.
        /// </summary>
        public bool SynchronizedConfig = true;
        public object LocalBaseValue;
    }

    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public override ConfigEntryBase BaseConfig => SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // A null LocalBaseValue means the live value is in use, so Value is written. Otherwise
            // only LocalBaseValue changes and Value stays as it is.
            if (LocalBaseValue == null)
                Value = value;
            else
                LocalBaseValue = value;
        }
    }

    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
        {
            Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // This is the same split, but keyed on localIsOwner instead of a null check.
            if (localIsOwner)
                Value = value;
            else
                LocalBaseValue = value;
        }
    }
}
