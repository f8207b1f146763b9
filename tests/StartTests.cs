/*
 * Checks that loading the plug-in wrote its config file, with the general section, the defaults
 * for Force Server Configs and Disable Admins, and the Permitted IDs placeholder. It also checks
 * that a bare protect command prints the help for both switches.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace Tests;

public class StartTests
{
	[Fact]
	public void Awake_writes_the_config_and_the_console_patch_gives_the_help()
	{
		string help = LocalGame.Command("protect");

		string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "GartaZo.BuildingProtection.cfg"));
		Assert.Contains("[0 - General]", config);
		Assert.Contains("Force Server Configs = true", config);
		Assert.Contains("## Allows server to disable admin's ability to toggle protected building", config);
		Assert.Contains("Disable Admins = false", config);
		Assert.Contains("Permitted IDs = steamIDs", config);
		Assert.Contains("/protect on </color><color=silver>- enables protected building", help);
		Assert.Contains("/protect off </color><color=silver>- disables protected building", help);
	}
}
