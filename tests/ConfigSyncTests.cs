/*
 * Checks config syncing between server and client in two ways. Through example processes, a client
 * takes the server's locked values, follows edits of the server's file and gets its own values
 * back when the server quits. In process, a server Side's values are packed and fed straight into
 * a client Side's RPC_ConfigSync. These in-process tests cover which values a client takes, which
 * it refuses, and how ReleaseServerValues restores its own.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;
using Xunit;

namespace Tests;

public class ConfigSyncTests
{
	[Fact]
	public void A_client_takes_the_locked_server_values_and_gets_its_own_back_on_leaving()
	{
		int port = LocalGame.FreePort();
		using ExampleProcess server = NetworkTests.Server(port, "111", "[1 - ServerOptions]\nDisable Admins = true\n");
		server.WaitFor("listening");
		using ExampleProcess client = NetworkTests.Client("111", port);
		string taken = client.WaitFor("the server's configs are in force (Force Server Configs = true, Disable Admins = true)");
		Assert.DoesNotContain("Permitted IDs", taken);

		server.Send("quit");
		// Quitting the server ends the session, and the client must then put its own values back.
		client.WaitFor("BuildingProtection: own configs restored");
	}

	[Fact]
	public void An_edit_of_the_server_s_file_is_read_and_sent_to_its_clients()
	{
		int port = LocalGame.FreePort();
		using ExampleProcess server = NetworkTests.Server(port, "111");
		server.WaitFor("listening");
		using ExampleProcess client = NetworkTests.Client("111", port);
		client.WaitFor("Protected building permissions granted");

		string file = ExampleProcess.ConfigPath(server.Folder);
		// An edit of the file while the server runs must reach the client. With admins now
		// disabled, admin 111 is refused protection afterwards.
		File.WriteAllText(file, File.ReadAllText(file).Replace("Disable Admins = false", "Disable Admins = true"));
		client.WaitFor("Disable Admins = true)");
		client.Send("protect on");
		client.WaitFor("Your SteamID is not in the Permitted List");
	}

	private sealed class Side
	{
		/// <summary>
		/// Both Sides share the name and versions, so a server Side's package meets the client's
		/// minimum version unless a test lowers it.
		/// </summary>
		public readonly ConfigSync Sync = new("Test") { DisplayName = "Test", CurrentVersion = "1.0.3", MinimumRequiredVersion = "1.0.3" };
		public readonly ConfigEntry<int> Synced, Unsynced;
		public readonly ConfigEntry<bool> Locked;
		public readonly CustomSyncedValue<string> Custom;

		public Side(int value, bool locked)
		{
			ConfigFile file = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cfg"));
			Synced = file.Bind("A", "Synced", value, new ConfigDescription(""));
			Unsynced = file.Bind("A", "Unsynced", value, new ConfigDescription(""));
			Locked = file.Bind("A", "Locked", locked, new ConfigDescription(""));
			Sync.AddConfigEntry(Synced);
			// Marked unsynchronized, so the client keeps its own value for this entry even when
			// the server's values are locked.
			Sync.AddConfigEntry(Unsynced).SynchronizedConfig = false;
			// This entry decides whether the server's values are locked. The client must take them
			// only when it is true.
			Sync.AddLockingConfigEntry(Locked);
			Custom = new CustomSyncedValue<string>(Sync, "custom", $"value {value}");
		}
	}

	/// <summary>
	/// Packs what a server Side would send, as the payload the client RPC receives. The peer
	/// argument is passed as null in these tests.
	/// </summary>
	private static ZPackage Sent(Side server) => new(server.Sync.ServerValues().GetArray());

	[Fact]
	public void Locked_values_are_taken_kept_against_own_edits_and_given_back()
	{
		Side server = new(1, locked: true), client = new(2, locked: false);
		bool? truth = null;
		client.Sync.SourceOfTruthChanged += t => truth = t;

		// Server value 1 must replace client value 2 for the synced entry and the custom value,
		// while the unsynced entry stays 2. The entry becomes read-only, and the event reports
		// false as the client stops being its own source of truth.
		client.Sync.RPC_ConfigSync(null!, Sent(server));
		Assert.Equal(1, client.Synced.Value);
		Assert.Equal(2, client.Unsynced.Value);
		Assert.Equal("value 1", client.Custom.Value);
		Assert.True(client.Synced.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly);
		Assert.False(truth);
		// Local edits made while server values are in force must not show, but they are kept:
		// releasing brings back 3 and "value 3".
		client.Synced.Value = 3;
		client.Custom.AssignLocalValue("value 3");
		Assert.Equal(1, client.Synced.Value);
		Assert.Equal("value 1", client.Custom.Value);

		client.Sync.ReleaseServerValues();
		Assert.Equal(3, client.Synced.Value);
		Assert.Equal("value 3", client.Custom.Value);
		Assert.False(client.Synced.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly);
		Assert.True(truth);
	}

	[Fact]
	public void Unlocked_values_and_a_server_below_the_minimum_version_are_refused()
	{
		Side unlocked = new(1, locked: false), outdated = new(1, locked: true), client = new(2, locked: false);
		client.Sync.RPC_ConfigSync(null!, Sent(unlocked));
		// Lowered after the first package is built, so only the second one carries 1.0.2, below
		// the client's minimum of 1.0.3.
		outdated.Sync.CurrentVersion = "1.0.2";
		client.Sync.RPC_ConfigSync(null!, Sent(outdated));
		// Neither package may be taken: the value stays 2 and the client remains its own source of
		// truth.
		Assert.Equal(2, client.Synced.Value);
		Assert.True(client.Sync.IsSourceOfTruth);
	}
}
