/*
 * Runs the example as separate server and client processes, or against LocalGame's own server, and
 * checks the plug-in's network side. This covers the version check that admits only clients with
 * the plug-in, the grant of protection permission to admins or permitted IDs, and switching
 * protection through the server. It also covers resetting grant and mode on leaving or on a
 * connection error. Each client's first argument is its Steam ID, which the server matches against
 * its adminlist.txt. Process tests wait on printed lines, and every wait also turns the in-process
 * game loop, which lets LocalGame's own server answer.
 */
using System.Linq;
using System.Threading;
using BuildingProtection;
using Xunit;

namespace Tests;

public class NetworkTests
{
	/// <summary>
	/// Each server gets a fresh folder holding the admin list and, where given, the config file, so
	/// no settings carry over between servers.
	/// </summary>
	internal static ExampleProcess Server(int port, string adminList, string? config = null) =>
		new(ExampleProcess.NewFolder(adminList, config), "server", port.ToString());

	/// <summary>
	/// The --vanilla flag gives the client the version test expects to be refused.
	/// </summary>
	internal static ExampleProcess Client(string steamID, int port, bool vanilla = false) =>
		new(ExampleProcess.NewFolder(), vanilla ? ["client", steamID, port.ToString(), "--vanilla"] : ["client", steamID, port.ToString()]);

	[Fact]
	public void Version_check_validates_a_client_with_the_plug_in_and_refuses_one_without()
	{
		// This client joins LocalGame's own server, not a separate server process.
		using (ExampleProcess client = Client("111", LocalGame.Port))
		{
			client.WaitFor("Player");
			Assert.Contains(Peerlist.ValidatedPeers, rpc => rpc.GetSocket().GetHostName() == "111");
			client.Send("quit");
			client.WaitFor("Network shut down");
			// The server drops the peer only as its loop turns. The loop is therefore run until no
			// peer for 111 is left, before checking that the validated list has forgotten it.
			while (ZNet.instance.m_peers.Any(p => p.m_socket.GetHostName() == "111"))
			{
				LocalGame.Update();
				Thread.Sleep(20);
			}
		}
		Assert.DoesNotContain(Peerlist.ValidatedPeers, rpc => rpc.GetSocket().GetHostName() == "111");

		using ExampleProcess vanilla = Client("333", LocalGame.Port, vanilla: true);
		// The vanilla client must fail to connect and shut down without a Player line ever
		// printing.
		vanilla.WaitFor("Connection failed: error 3");
		Assert.DoesNotContain("Player", vanilla.WaitFor("Network shut down"));
	}

	[Fact]
	public void An_admin_is_granted_and_switches_protection_through_the_server()
	{
		int port = LocalGame.FreePort();
		using ExampleProcess server = Server(port, "111");
		server.WaitFor("listening");
		using ExampleProcess admin = Client("111", port);
		using ExampleProcess other = Client("222", port);

		admin.WaitFor("Protected building permissions granted");
		admin.Send("protect on");
		// The in-world note appears at the origin, and the colour tag in the message shows the new
		// state.
		Assert.Contains("[World (0.0, 0.0, 0.0)] Protected build mode Enabled", admin.WaitFor("Protected building</color> <color=lime>Enabled"));
		admin.Send("protect off");
		Assert.Contains("Protected build mode Disabled", admin.WaitFor("Protected building</color> <color=red>Disabled"));

		// 222 is not in adminlist.txt, so it is told it is no admin and its request is denied.
		other.WaitFor("ERROR: <color=red>You aren't an Admin.");
		other.Send("protect on");
		Assert.DoesNotContain("Enabled", other.WaitFor("You aren't a server admin. [Protection request denied]"));

		// Unlike a local game, where a bare protect prints help containing /protect on, the server
		// console must not print that help.
		server.Send("protect");
		server.Send("quit");
		Assert.DoesNotContain("/protect on", server.WaitFor("Network shut down"));
	}

	[Fact]
	public void With_admins_disabled_only_permitted_IDs_are_granted()
	{
		int port = LocalGame.FreePort();
		using ExampleProcess server = Server(port, "111", "[1 - ServerOptions]\nDisable Admins = true\nPermitted IDs = 222, 333\n");
		server.WaitFor("listening");
		using ExampleProcess permitted = Client("222", port);
		using ExampleProcess admin = Client("111", port);

		permitted.WaitFor("Protected building permissions granted");
		admin.WaitFor("Non-permitted player detected: SteamID: 111");
		Assert.DoesNotContain("permissions granted", admin.Output);
	}

	[Fact]
	public void Leaving_the_server_resets_permission_and_mode()
	{
		int port = LocalGame.FreePort();
		// Not under using, because it is disposed by hand once it has quit and before the client
		// builds on its own.
		ExampleProcess server = Server(port, "111");
		server.WaitFor("listening");
		using ExampleProcess admin = Client("111", port);
		admin.Send("protect on");
		admin.WaitFor("Protected building</color> <color=lime>Enabled");

		server.Send("quit");
		admin.WaitFor("Disconnected from the server");
		server.Dispose();
		admin.Send("build");
		// After the disconnect, a piece the former admin builds must not be protected, even though
		// the mode had been on.
		Assert.Contains("protected False", admin.WaitFor("piece 1:"));
		admin.Send("quit");
		admin.WaitFor("Disconnection detected. Protected Building Permission: False, BuildingProtection: False");
	}

	[Fact]
	public void In_a_local_game_protect_switches_at_once()
	{
		Assert.Contains("Protected build mode Enabled", LocalGame.Command("protect on"));
		// CreatorID must follow the mode: the protection ID 8008135 while on, the player's own ID
		// while off.
		Assert.True(BuildingProtection.BuildingProtection.Protect);
		Assert.Equal(8008135L, BuildingProtection.BuildingProtection.CreatorID);

		Assert.Contains("Protected build mode Disabled", LocalGame.Command("protect off"));
		Assert.False(BuildingProtection.BuildingProtection.Protect);
		Assert.Equal(Game.instance.GetPlayerProfile().GetPlayerID(), BuildingProtection.BuildingProtection.CreatorID);
	}

	[Fact]
	public void A_connection_error_clears_grant_and_mode()
	{
		LocalGame.Command("protect on");
		// Error code 3 fed straight to RPC_Error must clear both the grant and the mode, and give
		// CreatorID back to the player.
		ZNet.instance.RPC_Error(null!, 3);
		Assert.False(BuildingProtection.BuildingProtection.isAdmin);
		Assert.False(BuildingProtection.BuildingProtection.Protect);
		Assert.Equal(Game.instance.GetPlayerProfile().GetPlayerID(), BuildingProtection.BuildingProtection.CreatorID);
	}

	[Fact]
	public void The_client_takes_only_a_non_empty_package_from_the_server()
	{
		ZPackage filled = new();
		filled.Write("111");
		long server = ZRoutedRpc.instance.GetServerPeerID();
		// isAdmin is cleared first because the plug-in's state is shared by all tests.
		BuildingProtection.BuildingProtection.isAdmin = false;

		// A package from a peer ID other than the server's, or an empty one from the server, must
		// leave isAdmin false. Only the filled package from the server grants it.
		BPClient.AdminSync(server + 1, filled);
		BPClient.AdminSync(server, new ZPackage());
		Assert.False(BuildingProtection.BuildingProtection.isAdmin);

		BPClient.AdminSync(server, filled);
		Assert.True(BuildingProtection.BuildingProtection.isAdmin);
	}
}
