/*
 * Intercepts console text that begins with "protect". On the host of a non-dedicated server,
 * "protect on" and "protect off" set Protect and CreatorID locally and print feedback. On a client
 * they send ProtectOnRequest or ProtectOffRequest to the server, whose reply arrives through
 * BPClient. Any other "protect" text prints a help listing.
 */
using HarmonyLib;
using UnityEngine;

namespace BuildingProtection;

public class TerminalPatches
{
	[HarmonyPatch(typeof(Terminal), "TryRunCommand")]
	public static class PatchTerminal
	{

		public static bool Prefix(ref Terminal __instance, ref string text)
		{
			// Returning false skips the original TryRunCommand on a dedicated server.
			if (ZNet.instance.IsDedicated())
				return false;

			if (text.ToLower().StartsWith("protect"))
			{
				// on stays true only when the second word is neither "on" nor "off", e.g.
				// "protect" or "protect x", and in that case the help text is printed.
				bool on = true;
				string[] toggle = text.ToLower().Split(' ');
				if (toggle.Length > 1 && toggle[1] == "on")
				{
					on = false;
					if (ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
					{
						BuildingProtection.isAdmin = true;
						BuildingProtection.Protect = true;
						// Setting CreatorID to 8008135 lets this host destroy protected pieces
						// while Protect is on.
						BuildingProtection.CreatorID = 8008135L;
						__instance.AddString("<color=lightblue>Protected building is</color> <color=lime>Enabled</color>");
						Player localPlayer = Player.GetPlayer(Game.instance.GetPlayerProfile().GetPlayerID());
						Chat.instance.AddInworldText(null, 8008135L, localPlayer.transform.localPosition, Talker.Type.Normal, "", "Protected build mode Enabled");
					}
					else
					{
						ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "ProtectOnRequest", new ZPackage());
					}
				}
				if (toggle.Length > 1 && toggle[1] == "off")
				{
					on = false;
					if (ZNet.instance.IsServer() && !ZNet.instance.IsDedicated())
					{
						BuildingProtection.isAdmin = true;
						BuildingProtection.Protect = false;
						BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
						__instance.AddString("<color=lightblue>Protected building is</color> <color=red>Disabled</color>");
						Player localPlayer = Player.GetPlayer(Game.instance.GetPlayerProfile().GetPlayerID());
						Chat.instance.AddInworldText(null, 8008135L, localPlayer.transform.localPosition, Talker.Type.Normal, "", "Protected build mode Disabled");
					}
					else
					{
						ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "ProtectOffRequest", new ZPackage());
					}
				}

				if (on)
				{
					__instance.AddString("<color=yellow>BuildingProtection</color><color=lime> Admin </color><color=lightblue>Commands</color>");
					__instance.AddString("<color=lightblue>/protect on </color><color=silver>- enables protected building</color>");
					__instance.AddString("<color=lightblue>/protect off </color><color=silver>- disables protected building</color>");
				}
				// Returning false stops the game from also running the text as an ordinary
				// command.
				return false;
			}
			return true;
		}
	}
}
