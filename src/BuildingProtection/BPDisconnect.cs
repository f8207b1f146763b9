using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

namespace BuildingProtection
{
    /// <summary>
    /// All four patches run before the client leaves a session. They return permission and mode to
    /// their defaults, so the next session starts without the earlier grant.
    /// </summary>
    public class BPDisconnect 
    {
        // client disconnects from server
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class ResetOnDisconnect
        {
            /// <summary>
            /// The dedicated check comes first so the reset, which reads the local player profile,
            /// runs only on an instance that is not dedicated.
            /// </summary>
            private static void Prefix()
            {
                // If this game instance is a dedicated server, we don't need to go any further
                if (ZNet.instance.IsDedicated())
                {
                    return;
                }

                BuildingProtection.isAdmin = false;
                BuildingProtection.Protect = false;
                // CreatorID returns to the local player's own ID, replacing the fixed ID set while
                // protected mode is on.
                BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
            }
        }

        // client quits or select new med
        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        private static class ResetOnLogout
        {
            private static void Prefix()
            {
                // If this game instance is a dedicated server, we don't need to go any further
                if (ZNet.instance.IsDedicated())
                {
                    return;
                }

                BuildingProtection.isAdmin = false;
                BuildingProtection.Protect = false;
                BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
                // Logged after the reset, so both values always print as false.
                BuildingProtection.Log.LogInfo($"Disconnection detected. Protected Building Permission: {BuildingProtection.isAdmin}, BuildingProtection: {BuildingProtection.Protect}");
            }
        }

        // client receives an error from the server
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_Error))]
        private static class ResetOnError
        {
            /// <summary>
            /// An error from the server also clears the grant and the mode.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                // If this game instance is a dedicated server, we don't need to go any further
                if (ZNet.instance.IsDedicated())
                {
                    return;
                }
                BuildingProtection.isAdmin = false;
                BuildingProtection.Protect = false;
                BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
            }
        }

        // network shuts down
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ResetOnShutdown
        {
            /// <summary>
            /// The reset repeats on network shutdown; running it twice leaves the same values.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                // If this game instance is a dedicated server, we don't need to go any further
                if (ZNet.instance.IsDedicated())
                {
                    return;
                }
                BuildingProtection.isAdmin = false;
                BuildingProtection.Protect = false;
                BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
            }
        }
    }
}
