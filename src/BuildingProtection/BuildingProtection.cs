/*
 * BepInEx plugin entry point that binds the configuration, applies the Harmony patches in this
 * assembly and holds the static state that the patch and RPC classes share. Config entries are
 * registered with ServerSync so that server values can be pushed to clients. A file watcher
 * reloads the config when the file changes on disk. Protect, isAdmin, CreatorID and CreatorSwitch
 * are plain static fields written by the RPC handlers, the terminal command and the patches.
 */
using JetBrains.Annotations;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace BuildingProtection;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class BuildingProtection : BaseUnityPlugin
{
	public const string ModName = "BuildingProtection";

	public const string ModVersion = "1.0.3";

	public const string Author = "GartaZo";

	public const string ModGUID = $"{Author}.{ModName}";

	private readonly Harmony _harmony = new(ModGUID);

	private static BuildingProtection? _instance;

	private static readonly string ConfigFileName = $"{ModGUID}.cfg";

	private static readonly string ConfigFileFullPath =
		$"{Paths.ConfigPath}{Path.DirectorySeparatorChar}{ConfigFileName}";

	private static readonly string PluginFilePath =
		$"{Paths.PluginPath}{Path.DirectorySeparatorChar}{Author}{Path.DirectorySeparatorChar}";

	public static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);
	private static readonly ConfigSync ConfigSync = new(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

	private static ConfigEntry<bool> serverConfigLocked = null!;
	public static ConfigEntry<bool> DisableAdmin = null!;
	public static ConfigEntry<string> PermittedID = null!;

	/// <summary>
	/// Whether pieces placed or repaired now are stamped as protected, and whether build tools have
	/// their stamina and durability restored; read by the piece patches.
	/// </summary>
	public static bool Protect;
	public static bool isAdmin;
	/// <summary>
	/// Compared with the fixed creator value 8008135: while the two are equal, WearNTear.Destroy is
	/// allowed on pieces carrying that creator.
	/// </summary>
	public static long CreatorID;
	/// <summary>
	/// One-shot flag, set before DropResources on a piece whose creator is 8008135 and cleared by
	/// the next IsPlacedByPlayer call, which then runs its original check.
	/// </summary>
	public static bool CreatorSwitch;
	public static string ConnectionError;

	[UsedImplicitly]
	public void Awake()
    {
		_instance = this;

		// When true, this locking entry lets the server force its synced values onto clients.
		serverConfigLocked = config("0 - General", "Force Server Configs", true,
			"Force server config to clients\nNOTE: This plugin does almost nothing when playing on a server that doesn't have it installed\nThis includes connecting to another player's game. It is required on all clients to work");
		_ = ConfigSync.AddLockingConfigEntry(serverConfigLocked);

		// When true, BPServer grants protected building only to IDs in Permitted IDs and ignores
		// the admin list.
		DisableAdmin = config("1 - ServerOptions", "Disable Admins", false,
			"Allows server to disable admin's ability to toggle protected building\n" +
			"By default, ALL server admins have access to protected building mode\n" +
			"To specify ONLY specific players, add them to the option below and set this to false\n");

		// The final false keeps this list out of server sync, so each side reads its own file;
		// only the server's copy is consulted by BPServer.
		PermittedID = config("1 - ServerOptions", "Permitted IDs", "steamIDs",
			"SteamID's permitted to access protected building mode\n" +
			"IDs should be seperated by commas such as:\n" +
			"12345678,87654321,01234567,76543210\n", false);

		// Applies every [HarmonyPatch] class in this assembly; OnDestroy reverses this with
		// UnpatchSelf.
		_harmony.PatchAll(Assembly.GetExecutingAssembly());
		SetupWatcher();
    }

    [UsedImplicitly]
    public void OnDestroy()
    {
	    _instance = null;
	    _harmony.UnpatchSelf();
	}

    private void SetupWatcher()
    {
	    // Watches only this plugin's config file name under the BepInEx config folder.
	    // SynchronizingObject routes the events through BepInEx's threading helper so that
	    // Config.Reload runs there.
	    FileSystemWatcher watcher = new(Paths.ConfigPath, ConfigFileName);
	    watcher.Changed += ReadConfigValues;
	    watcher.Created += ReadConfigValues;
	    watcher.Renamed += ReadConfigValues;
	    watcher.IncludeSubdirectories = true;
	    watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
	    watcher.EnableRaisingEvents = true;
    }

    private void ReadConfigValues(object sender, FileSystemEventArgs e)
    {
	    // A rename or deletion can leave no file behind, in which case there is nothing to reload.
	    if (!File.Exists(ConfigFileFullPath)) return;
	    try
	    {
		    Log.LogDebug("ReadConfigValues called");
		    Config.Reload();
	    }
	    catch
	    {
		    Log.LogError($"There was an issue loading your {ConfigFileName}");
		    Log.LogError("Please check your config entries for spelling and format!");
	    }
    }

    #region ConfigOptions

    /// <summary>
    /// Appends "[Server Synced]" or "[Not Server Synced]" to the description, binds the entry, and
    /// registers it with ConfigSync. The SynchronizedConfig flag controls whether the server's
    /// value overrides the client's.
    /// </summary>
    private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
    {
	    ConfigDescription extendedDescription =
		    new(
			    description.Description +
			    (synchronizedSetting ? " [Server Synced]" : " [Not Server Synced]"),
			    description.AcceptableValues, description.Tags);
	    ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

	    SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
	    syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

	    return configEntry;
    }

    private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => config(group, name, value, new ConfigDescription(description), synchronizedSetting);

    #endregion
}
