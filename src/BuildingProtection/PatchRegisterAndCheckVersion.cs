/*
 * Version handshake. On every new connection, each end registers BPVersionCheck and sends its
 * GUID-plus-version string. A server that receives a matching string records the peer's ZRpc as
 * validated. The server then refuses RPC_PeerInfo from peers that are not validated, and drops
 * peers from the list when they disconnect.
 */
using HarmonyLib;
using System.Collections.Generic;
using BepInEx.Logging;

namespace BuildingProtection;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
public static class RegisterAndCheckVersion
{
	private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
		// Registered before sending so that the other side's string, sent the same way, has a
		// handler here.
		peer.m_rpc.Register<ZPackage>(nameof(Peerlist.BPVersionCheck), Peerlist.BPVersionCheck);
		ZPackage zpackage = new ZPackage();
		zpackage.Write($"{BuildingProtection.ModGUID}{BuildingProtection.ModVersion}");
		peer.m_rpc.Invoke(nameof(Peerlist.BPVersionCheck), zpackage);
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
public static class VerifyClient
{
	private static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
    {
		// Returning false skips ZNet.RPC_PeerInfo, so an unvalidated peer does not complete the
		// join; the Error RPC with code 3 is sent to it first.
		if (__instance.IsServer() && !Peerlist.ValidatedPeers.Contains(rpc))
        {
			BuildingProtection.Log.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) never sent BuildingProtection plugin version, disconnecting");
			rpc.Invoke("Error", 3);
            return false;
        }

        return true;
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
public static class RemoveDisconnectedPeerFromVerified
{
	private static void Prefix(ZNetPeer peer, ref ZNet __instance)
    {
		if (!__instance.IsServer())
			return;
		// Keeps the list from holding the ZRpc objects of closed connections.
		Peerlist.ValidatedPeers.Remove(peer.m_rpc);
    }
}

public static class Peerlist
{
	public static readonly List<ZRpc> ValidatedPeers = new();

	public static void BPVersionCheck(ZRpc rpc, ZPackage pkg)
	{
		// GUID and version must both match exactly, e.g. the GUID followed directly by 1.0.3. A
		// client ignores a mismatch; only the server disconnects the peer.
		if (pkg.ReadString() != $"{BuildingProtection.ModGUID}{BuildingProtection.ModVersion}")
		{
			if (!ZNet.instance.IsServer())
				return;
			BuildingProtection.Log.LogWarning($"Peer ({rpc.m_socket.GetHostName()}) does not have " +
			                                  "the correct version of BuildingProtection installed, disconnecting");
			rpc.Invoke("Error", 3);
		}

		else if (ZNet.instance.IsServer())
		{
			BuildingProtection.Log.LogInfo($"Peer ({rpc.m_socket.GetHostName()}) has BuildingProtection installed, " +
			                               "adding to ValidatedPeers");
			ValidatedPeers.Add(rpc);
		}
	}
}
