/*
 * Server-side handlers for three routed RPCs from clients: an admin check sent on spawn, and
 * requests to turn protected building on or off. Each handler returns at once when not running as
 * server, looks up the sending peer and takes its socket host name as the player ID. It then
 * decides using the Disable Admins setting, the comma-separated Permitted IDs list and the server
 * admin list. A granted request is answered with AdminSync, ProtectOnSync or ProtectOffSync
 * carrying that ID, and a refusal with ErrorMsg carrying text. In the protect handlers, the host
 * of a non-dedicated server instead has the static flags in BuildingProtection set directly.
 */
using HarmonyLib;

namespace BuildingProtection;

public class BPServer
{

	/// <summary>
	/// Compares the ID with each comma-separated entry of PermittedID after trimming, so "123, 456"
	/// permits "456". The comparison is exact and case-sensitive, and a null or empty ID is never
	/// permitted.
	/// </summary>
	private static bool IsPermitted(string stringID)
	{
		if (string.IsNullOrEmpty(stringID))
			return false;

		foreach (string id in BuildingProtection.PermittedID.Value.Split(','))
		{
			if (id.Trim() == stringID)
				return true;
		}

		return false;
	}

	/// <summary>
	/// The checks run in order. With Disable Admins on, only permitted IDs pass; everyone else gets
	/// ErrorMsg and the handler stops. A permitted ID gets AdminSync and stops before the admin
	/// list is consulted. Otherwise an admin-list member gets AdminSync and a non-member gets
	/// ErrorMsg. pkg is not read.
	/// </summary>
	public static void AdminRequest(long sender, ZPackage pkg)
	{
		if (!ZNet.instance.IsServer())
			return;

		ZNetPeer peer = ZNet.instance.GetPeer(sender);
		if (peer != null)
		{
			// The host name of the peer's socket serves as the player ID in every check and reply
			// below.
			string stringID = peer.m_rpc.GetSocket().GetHostName();
			if (BuildingProtection.DisableAdmin.Value && !IsPermitted(stringID))
			{
				ZPackage zpackage = new();
				zpackage.Write("Non-permitted player detected: SteamID: " + stringID + ", " +
				               "PlayerName: " + peer.m_playerName + " [Protected Building access denied]");
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
				return;
			}

			if (IsPermitted(stringID))
			{
				BuildingProtection.Log.LogInfo("Permitted Player Detected: SteamID: " + stringID + ", " +
				                               "PlayerName: " + peer.m_playerName + 
				                               " [Protected Building access granted]");
				ZPackage zpackage = new();
				zpackage.Write(stringID);
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AdminSync", zpackage);
				return;
			}

			// On a server that is not dedicated, this sets the local isAdmin flag whichever peer
			// sent the request.
			if (!ZNet.instance.IsDedicated() && ZNet.instance.IsServer())
			{
				BuildingProtection.isAdmin = true;
				BuildingProtection.Log.LogInfo("Local Play Detected. Admin: true");
			}

			if (ZNet.instance.m_adminList.Contains(stringID) && !BuildingProtection.DisableAdmin.Value)
			{
				BuildingProtection.Log.LogInfo("Admin Detected: SteamID: " + stringID + ", PlayerName: " + peer.m_playerName);
				ZPackage zpackage = new();
				zpackage.Write(stringID);
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AdminSync", zpackage);
			}

			if (!BuildingProtection.DisableAdmin.Value && !IsPermitted(stringID) && 
				(ZNet.instance.m_adminList == null || !ZNet.instance.m_adminList.Contains(stringID)))
			{
				ZPackage zpackage = new();
				if (ZNet.instance.m_adminList == null)
					zpackage.Write("This server has no admins setup in adminlist.txt [Protection request denied]");
				if (!ZNet.instance.m_adminList.Contains(stringID))
					zpackage.Write("You aren't an Admin.");
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
			}
		}
		else
		{
			// A sender with no known peer is refused.
			ZPackage zpackage = new();
			zpackage.Write("You aren't an Admin.");
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
		}
	}

	/// <summary>
	/// The order decides the outcome. With Disable Admins on, the Permitted IDs list alone decides.
	/// Next, the host's own request on a non-dedicated server is applied locally with no reply.
	/// Otherwise only IDs on the server admin list get ProtectOnSync.
	/// </summary>
	public static void ProtectOnRequest(long sender, ZPackage pkg)
	{
		if (!ZNet.instance.IsServer())
			return;

		ZNetPeer peer = ZNet.instance.GetPeer(sender);
		if (peer != null)
		{
			string stringID = peer.m_rpc.GetSocket().GetHostName();

			if (BuildingProtection.DisableAdmin.Value && !IsPermitted(stringID))
			{
				ZPackage zpackage = new();
				zpackage.Write("Your SteamID is not in the Permitted List [Protection request denied]");
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
				return;
			}

			if (BuildingProtection.DisableAdmin.Value && IsPermitted(stringID))
			{
				BuildingProtection.Log.LogInfo("Protected building enabled on: SteamID: " + stringID + ", PlayerName: " + peer.m_playerName);
				ZPackage zpackage = new();
				zpackage.Write(stringID);
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ProtectOnSync", zpackage);
				return;
			}

			// GetServerPeerID equals sender only for a request from this process. The host then
			// switches Protect on and sets CreatorID to 8008135, the same value protected pieces
			// carry, which lets WearNTear.Destroy proceed on them.
			if (!ZNet.instance.IsDedicated() && ZNet.instance.IsServer() && ZRoutedRpc.instance.GetServerPeerID() == sender)
			{
				BuildingProtection.isAdmin = true;
				BuildingProtection.Protect = true;
				BuildingProtection.CreatorID = 8008135L;
				BuildingProtection.Log.LogInfo("Protected building enabled");
				return;
			}

			if (ZNet.instance.m_adminList == null || !ZNet.instance.m_adminList.Contains(stringID))
			{
				ZPackage zpackage = new();
				if (ZNet.instance.m_adminList == null)
					zpackage.Write("This server has no admins setup in adminlist.txt [Protection request denied]");
				if (!ZNet.instance.m_adminList.Contains(stringID))
					zpackage.Write("You aren't a server admin. [Protection request denied]");
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
				return;
			}

			// Reached only by a sender whose ID is on the server admin list.
			BuildingProtection.Log.LogInfo("Protected building enabled on: SteamID: " + stringID + ", PlayerName: " + peer.m_playerName);
			ZPackage syncPackage = new();
			syncPackage.Write(stringID);
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ProtectOnSync", syncPackage);
		}
		else
		{
			ZPackage zpackage = new();
			zpackage.Write("NULL peer info issue detected. [Protection request denied]");
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
		}
	}

	/// <summary>
	/// Follows the same decision order as ProtectOnRequest, but answers with ProtectOffSync and
	/// turns Protect off locally for the host.
	/// </summary>
	public static void ProtectOffRequest(long sender, ZPackage pkg)
	{
		if (!ZNet.instance.IsServer())
			return;

		ZNetPeer peer = ZNet.instance.GetPeer(sender);
		if (peer != null)
		{
			string stringID = peer.m_rpc.GetSocket().GetHostName();

			if (BuildingProtection.DisableAdmin.Value && !IsPermitted(stringID))
			{
				ZPackage zpackage = new();
				zpackage.Write("Your SteamID is not in the Permitted List [Protection request denied]");
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
				return;
			}

			if (BuildingProtection.DisableAdmin.Value && IsPermitted(stringID))
			{
				BuildingProtection.Log.LogInfo("Protected building disabled on: SteamID: " + stringID + ", PlayerName: " + peer.m_playerName);
				ZPackage zpackage = new();
				zpackage.Write(stringID);
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ProtectOffSync", zpackage);
				return;
			}

			if (!ZNet.instance.IsDedicated() && ZNet.instance.IsServer() && ZRoutedRpc.instance.GetServerPeerID() == sender)
			{
				BuildingProtection.isAdmin = true;
				BuildingProtection.Protect = false;
				// Setting CreatorID back to the local player's ID makes WearNTear.Destroy refuse
				// pieces whose creator is 8008135 again.
				BuildingProtection.CreatorID = Game.instance.GetPlayerProfile().GetPlayerID();
				BuildingProtection.Log.LogInfo("Protected building disabled");
				return;
			}

			if (ZNet.instance.m_adminList == null || !ZNet.instance.m_adminList.Contains(stringID))
			{
				ZPackage zpackage = new();
				if (ZNet.instance.m_adminList == null)
					zpackage.Write("This server has no admins setup in adminlist.txt [Protection request denied]");
				if (!ZNet.instance.m_adminList.Contains(stringID))
					zpackage.Write("You aren't a server admin. [Protection request denied]");
				ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
				return;
			}

			BuildingProtection.Log.LogInfo("Protected building disabled on: SteamID: " + stringID + ", PlayerName: " + peer.m_playerName);
			ZPackage syncPackage = new();
			syncPackage.Write(stringID);
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ProtectOffSync", syncPackage);
		}
		else
		{
			ZPackage zpackage = new();
			zpackage.Write("NULL peer info issue detected. [Protection request denied]");
			ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ErrorMsg", zpackage);
			return;
		}
	}
}
