/*
 * After Game.Start, registers routed-RPC handlers for the role this process plays: a server gets
 * the three request handlers in BPServer, a client gets the sync and error handlers in BPClient.
 * The names must match the strings passed to InvokeRoutedRPC by the console command, the spawn
 * patch and BPServer.
 */
using HarmonyLib;

namespace BuildingProtection;

public class GameStartPatches
{
	[HarmonyPatch(typeof(Game), nameof(Game.Start))]
	private static class GameStartRPC
	{

		private static void Postfix()
		{
			BuildingProtection.Log.LogInfo("Registering RPC command handlers");
			if (ZNet.instance.IsServer())
			{
				ZRoutedRpc.instance.Register<ZPackage>("AdminRequest", BPServer.AdminRequest);
				ZRoutedRpc.instance.Register<ZPackage>("ProtectOnRequest", BPServer.ProtectOnRequest);
				ZRoutedRpc.instance.Register<ZPackage>("ProtectOffRequest", BPServer.ProtectOffRequest);
			}
			else
			{
				ZRoutedRpc.instance.Register<ZPackage>("AdminSync", BPClient.AdminSync);
				ZRoutedRpc.instance.Register<ZPackage>("ProtectOnSync", BPClient.ProtectOnSync);
				ZRoutedRpc.instance.Register<ZPackage>("ProtectOffSync", BPClient.ProtectOffSync);
				ZRoutedRpc.instance.Register<ZPackage>("ErrorMsg", BPClient.ErrorMessage);
			}
		}
	}
}
