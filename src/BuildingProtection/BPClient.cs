/*
 * Client-side handlers for messages from the server, which share static state on
 * BuildingProtection. AdminSync sets the isAdmin flag. ProtectOnSync and ProtectOffSync read that
 * flag, so they are denied unless AdminSync has run first in the session. When allowed, they
 * switch Protect and CreatorID and announce the change in chat and as in-world text. ErrorMessage
 * shows a string sent by the server in chat.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;


namespace BuildingProtection
{
    public class BPClient
    {
        public static void AdminSync(long sender, ZPackage pkg)
        {
            // Only calls from the server's peer ID are accepted. The package must also be
            // non-empty, even though its contents are never read here.
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || pkg == null || pkg.Size() <= 0)
            {
                return;
            }
            BuildingProtection.Log.LogInfo("Protected building permissions granted");
            BuildingProtection.isAdmin = true;
        }
        public static void ProtectOnSync(long sender, ZPackage pkg)
        {
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || pkg == null || pkg.Size() <= 0)
            {
                return;
            }
            if (BuildingProtection.isAdmin)
            {
                BuildingProtection.Protect = true;
                // While protection is on, CreatorID holds this fixed value, the same number used
                // as the in-world text sender.
                BuildingProtection.CreatorID = 8008135;
                BuildingProtection.Log.LogInfo("Protected building enabled");
                Chat.m_instance.AddString("Server", "<color=lightblue>Protected building</color> <color=lime>Enabled</color>", Talker.Type.Normal);
                // The local player is looked up through the profile's ID only to get a position
                // for the in-world text.
                var player = Player.GetPlayer(Game.instance.GetPlayerProfile().GetPlayerID());
                Chat.instance.AddInworldText(null, 8008135L, player.transform.localPosition, Talker.Type.Normal, "", "Protected build mode Enabled");
                return;
            }
                BuildingProtection.Log.LogInfo("Protected building denied. You are not permitted.");
                Chat.m_instance.AddString("Server", "<color=lightblue>Protected building</color> <color=red>Denied</color>", Talker.Type.Normal);
                return;
        }
        public static void ProtectOffSync(long sender, ZPackage pkg)
        {
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || pkg == null || pkg.Size() <= 0)
            {
                return;
            }
            if (BuildingProtection.isAdmin)
            {
                BuildingProtection.Protect = false;
                // Turning protection off restores CreatorID to the local player's own ID, matching
                // the reset done on disconnect.
                BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
                BuildingProtection.Log.LogInfo("Protected building disabled");
                Chat.m_instance.AddString("Server", "<color=lightblue>Protected building</color> <color=red>Disabled</color>", Talker.Type.Normal);
                var player = Player.GetPlayer(Game.instance.GetPlayerProfile().GetPlayerID());
                Chat.instance.AddInworldText(null, 8008135L, player.transform.localPosition, Talker.Type.Normal, "", "Protected build mode Disabled");
                return;
            }
                BuildingProtection.Log.LogInfo("Protected building denied. You are not permitted.");
                Chat.m_instance.AddString("Server", "<color=lightblue>Protected building</color> <color=red>Denied</color>", Talker.Type.Normal);
                return;
        }
        public static void ErrorMessage(long sender, ZPackage pkg)
        {
            if (sender != ZRoutedRpc.instance.GetServerPeerID() || pkg == null || pkg.Size() <= 0)
            {
                return;
            }
            string message = pkg.ReadString();
            // An empty string is dropped, so no blank error line appears in chat.
            if (message == "")
            {
                return;
            }
            Chat.m_instance.AddString("ERROR", $"<color=red>{message}</color>", Talker.Type.Normal);
        }
    }
}
