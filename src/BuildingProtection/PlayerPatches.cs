/*
 * After the local player spawns on a non-dedicated instance, sends AdminRequest to the server so
 * BPServer can reply with AdminSync or ErrorMsg; the host of a listen server also marks itself
 * admin directly. The request is not sent unless both ZRoutedRpc and ZNetScene exist.
 */
using HarmonyLib;

namespace BuildingProtection;

public class PlayerPatches
{
	[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
	public static class PlayerOnSpawnPatch
	{

		public static void Postfix()
		{
			if (ZNet.instance.IsDedicated())
				return;

			if (!ZNet.instance.IsDedicated() && ZNet.instance.IsServer())
			{
				BuildingProtection.isAdmin = true;
				BuildingProtection.Log.LogInfo("Local Play Detected. Admin: true");
			}

			if (ZRoutedRpc.instance == null || !ZNetScene.instance)
				return;
			ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "AdminRequest", new ZPackage());
		}
	}
}
