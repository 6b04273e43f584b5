using System;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = System.Object;

namespace ServerSync
{
    internal abstract class OwnConfigEntryBase
    {
        public object? LocalBaseValue;
        public bool SynchronizedConfig = true;

        public abstract ConfigEntryBase BaseConfig { get; }
    }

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
            if (LocalBaseValue == null)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }

    internal abstract class CustomSyncedValueBase
    {
        public object? LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;

        private object? boxedValue;
        public object BoxedValue
        {
            get => boxedValue!;
            set
            {
                boxedValue = value;
                ValueChanged?.Invoke();
            }
        }

        public event Action? ValueChanged;

        protected bool localIsOwner;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
        {
            Identifier = identifier;
            Type = type;

            configSync.AddCustomValue(this);

            localIsOwner = configSync.IsSourceOfTruth;
            configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
        }
    }

    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value!;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!) : base(configSync, identifier, typeof(T))
        {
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
                LocalBaseValue = value;
            }
        }
    }
}
