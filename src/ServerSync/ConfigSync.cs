/*
 * Shares config values from the server to clients through one RPC per ConfigSync, named after its
 * Name, so both sides must create it with the same name. Harmony patches on ZNet tie it to the
 * life of each connection. On a new connection the server records the peer and sends each
 * instance's package, while a client registers the handler. On disconnect or shutdown, peers are
 * dropped and a client's own values come back. ServerValues writes the package and RPC_ConfigSync
 * reads it field by field in the same order, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync
{
    /// <summary>
    /// Keeps a plug-in's config entries and custom values in step with the server. The server sends
    /// its synchronized values to each client that connects and again when one changes. While the
    /// server's locking entry is true, a client takes them, keeps its own in LocalBaseValue and is no
    /// longer the source of truth; it gets its own back when it leaves the server.
    /// </summary>
    [PublicAPI]
    internal class ConfigSync
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource(nameof(ServerSync));
        /// <summary>
        /// Every ConfigSync constructed in the process. The patches walk this list, and nothing
        /// removes from it.
        /// </summary>
        private static readonly List<ConfigSync> configSyncs = new();
        /// <summary>
        /// Connected clients. It is filled only on the server, so SendToAllPeers sends nothing on a
        /// client.
        /// </summary>
        private static readonly List<ZNetPeer> peers = new();

        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;

        private readonly List<OwnConfigEntryBase> allConfigs = new();
        private readonly List<CustomSyncedValueBase> allCustomValues = new();
        private SyncedConfigEntry<bool>? lockedConfig;
        private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new();
        /// <summary>
        /// Set while this code writes values itself, so the SettingChanged events those writes
        /// raise are ignored rather than sent or kept as the user's own change.
        /// </summary>
        private bool applyingServerValues;

        public bool IsSourceOfTruth { get; private set; } = true;
        public event Action<bool>? SourceOfTruthChanged;

        private string RpcName => $"{Name} ConfigSync";

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = new(configEntry);
            // SetReadOnly needs a ConfigurationManagerAttributes tag on each synced entry. Tags
            // has no setter, so a missing tag is appended through the property's backing field.
            if (!configEntry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any())
            {
                AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField").SetValue(configEntry.Description,
                    configEntry.Description.Tags.Append(new ConfigurationManagerAttributes()).ToArray());
            }
            configEntry.SettingChanged += (_, _) => OnSettingChanged(syncedEntry);
            allConfigs.Add(syncedEntry);
            return syncedEntry;
        }

        public SyncedConfigEntry<bool> AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            // Reuses the entry if it was already added, so the setting is not hooked twice.
            lockedConfig = allConfigs.Find(c => c.BaseConfig == lockingConfig) as SyncedConfigEntry<bool> ?? AddConfigEntry(lockingConfig);
            return lockedConfig;
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            allCustomValues.Add(customValue);
            customValue.ValueChanged += SendToAllPeers;
        }

        /// <summary>
        /// A change of a synchronized entry on the server goes to every peer. A client's own change while the server's value
        /// is in force is kept as its local value, and the server's value stays.
        /// </summary>
        private void OnSettingChanged(OwnConfigEntryBase entry)
        {
            if (applyingServerValues || !entry.SynchronizedConfig)
                return;
            // On a client under a server value, the user's new value becomes the local value and
            // the server's value is written back. With the server at 5 and the user typing 8, the
            // entry shows 5 again, and 8 returns on release.
            if (serverValues.TryGetValue(entry, out string? serverValue))
            {
                entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                applyingServerValues = true;
                entry.BaseConfig.SetSerializedValue(serverValue);
                applyingServerValues = false;
                return;
            }
            SendToAllPeers();
        }

        private void SendToAllPeers()
        {
            foreach (ZNetPeer peer in peers)
                peer.m_rpc.Invoke(RpcName, ServerValues());
        }

        /// <summary>
        /// The layout is: version, lock flag, count of entries, then section, key and value for
        /// each, then count of custom values, then identifier and value for each. Only entries
        /// marked synchronized are sent.
        /// </summary>
        internal ZPackage ServerValues()
        {
            ZPackage pkg = new();
            pkg.Write(CurrentVersion ?? "");
            // Without a locking entry this is false, and clients keep their own values.
            pkg.Write(lockedConfig?.Value ?? false);
            List<OwnConfigEntryBase> synchronized = allConfigs.FindAll(c => c.SynchronizedConfig);
            pkg.Write(synchronized.Count);
            foreach (OwnConfigEntryBase entry in synchronized)
            {
                pkg.Write(entry.BaseConfig.Definition.Section);
                pkg.Write(entry.BaseConfig.Definition.Key);
                pkg.Write(entry.BaseConfig.GetSerializedValue());
            }
            pkg.Write(allCustomValues.Count);
            foreach (CustomSyncedValueBase customValue in allCustomValues)
            {
                pkg.Write(customValue.Identifier);
                pkg.Write(TomlTypeConverter.ConvertToString(customValue.BoxedValue, customValue.Type));
            }
            return pkg;
        }

        internal void RPC_ConfigSync(ZRpc rpc, ZPackage pkg)
        {
            string serverVersion = pkg.ReadString();
            // A version that cannot be parsed is refused too, including the empty one from a
            // server with no CurrentVersion. With a minimum of 1.3, a server at 1.2 is refused
            // while 1.10 passes.
            if (MinimumRequiredVersion != null && (!Version.TryParse(serverVersion, out Version? version) || version < new Version(MinimumRequiredVersion)))
            {
                Log.LogError(
                    $"{DisplayName}: the server has version {serverVersion}, below the minimum required version {MinimumRequiredVersion}; its configs are refused");
                return;
            }
            // When the server is not locked, the client returns to its own values and the rest of
            // the package is left unread.
            if (!pkg.ReadBool())
            {
                ReleaseServerValues();
                return;
            }

            applyingServerValues = true;
            List<string> taken = new();
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                // Entries that the server sends but this side lacks, or has not marked
                // synchronized, are skipped.
                OwnConfigEntryBase? entry = allConfigs.Find(c => c.SynchronizedConfig && c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key);
                if (entry == null)
                    continue;
                // ??= keeps the value from before the first server package, so a later package
                // does not replace the user's own value with an earlier server value.
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                serverValues[entry] = value;
                entry.BaseConfig.SetSerializedValue(value);
                SetReadOnly(entry, true);
                taken.Add($"{key} = {value}");
            }
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                string identifier = pkg.ReadString(), value = pkg.ReadString();
                CustomSyncedValueBase? customValue = allCustomValues.Find(c => c.Identifier == identifier);
                if (customValue == null)
                    continue;
                customValue.LocalBaseValue ??= customValue.BoxedValue;
                customValue.BoxedValue = TomlTypeConverter.ConvertToValue(value, customValue.Type);
                taken.Add($"{identifier} = {value}");
            }
            applyingServerValues = false;

            Log.LogInfo($"{DisplayName}: the server's configs are in force ({string.Join(", ", taken)})");
            // SetSourceOfTruth skips an unchanged state, so the event fires only on the first
            // package that takes over.
            SetSourceOfTruth(false);
        }

        /// <summary>Gives the client its own values back.</summary>
        internal void ReleaseServerValues()
        {
            // Nothing was taken from the server, so there is nothing to give back.
            if (IsSourceOfTruth)
                return;
            // Writing back raises SettingChanged, and the flag keeps OnSettingChanged from
            // treating that as a user change.
            applyingServerValues = true;
            foreach (OwnConfigEntryBase entry in allConfigs.Where(c => c.LocalBaseValue != null))
            {
                entry.BaseConfig.BoxedValue = entry.LocalBaseValue!;
                entry.LocalBaseValue = null;
                SetReadOnly(entry, false);
            }
            foreach (CustomSyncedValueBase customValue in allCustomValues.Where(c => c.LocalBaseValue != null))
            {
                customValue.BoxedValue = customValue.LocalBaseValue!;
                customValue.LocalBaseValue = null;
            }
            applyingServerValues = false;
            // With the map empty, the client's later changes are kept as they are instead of being
            // replaced by the server's value.
            serverValues.Clear();
            Log.LogInfo($"{DisplayName}: own configs restored");
            SetSourceOfTruth(true);
        }

        /// <summary>
        /// First() throws if the tag is missing; AddConfigEntry gives one to each entry it
        /// registers.
        /// </summary>
        private static void SetReadOnly(OwnConfigEntryBase entry, bool readOnly) =>
            entry.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().First().ReadOnly = readOnly;

        private void SetSourceOfTruth(bool truth)
        {
            if (IsSourceOfTruth == truth)
                return;
            IsSourceOfTruth = truth;
            SourceOfTruthChanged?.Invoke(truth);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class RegisterRpcPatch
        {
            /// <summary>
            /// Runs after ZNet.OnNewConnection, so the peer's RPC already exists. The server pushes
            /// each instance's current values to the newcomer, and a client only registers handlers
            /// and waits for the server's package.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer())
                    peers.Add(peer);
                foreach (ConfigSync configSync in configSyncs)
                {
                    if (__instance.IsServer())
                        peer.m_rpc.Invoke(configSync.RpcName, configSync.ServerValues());
                    else
                        peer.m_rpc.Register<ZPackage>(configSync.RpcName, configSync.RPC_ConfigSync);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class DisconnectPatch
        {
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                // As a prefix it runs before ZNet drops the peer. A client then restores its own
                // values in every instance.
                peers.Remove(peer);
                if (!__instance.IsServer())
                    configSyncs.ForEach(c => c.ReleaseServerValues());
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ShutdownPatch
        {
            private static void Prefix()
            {
                // Shutdown ends every connection, so the peer list is emptied and all values held
                // under the server are given back.
                peers.Clear();
                configSyncs.ForEach(c => c.ReleaseServerValues());
            }
        }
    }
}
