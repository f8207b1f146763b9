// Stand-in for the game's world: the game session, the player and the building tool, pieces with
// their health, wear and fuel kept in each one's ZDO, the crosshair's health bar, the camera, the
// chat and the console. Each hooked method does the game's plain part.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
	private readonly long playerID = Random.Shared.NextInt64(1, long.MaxValue);
	public long GetPlayerID() => playerID;
}

public class Game : MonoBehaviour
{
	public static Game instance = null!;
	private readonly PlayerProfile profile = new();

	public Game() => instance = this;

	public PlayerProfile GetPlayerProfile() => profile;

	/// <summary>Sets up the world, its camera, the chat and the crosshair.</summary>
	public void Start()
	{
		ZNetScene.instance = new ZNetScene();
		GameCamera.instance = new GameObject("Camera").AddComponent<GameCamera>();
		Chat.m_instance = new GameObject("Chat").AddComponent<Chat>();
		Hud.instance = new GameObject("Hud").AddComponent<Hud>();
	}

	/// <summary>Leaves the session.</summary>
	public void Logout() => ZNet.instance.Shutdown();
}

public class ZNetScene : UnityEngine.Object
{
	public static ZNetScene instance = null!;
}

public class GameCamera : MonoBehaviour
{
	public static GameCamera instance = null!;
}

public class ZDO
{
	private readonly Dictionary<int, object> values = new();

	/// <summary>
	/// Uses string.GetHashCode, which .NET randomizes per process, so these hashes hold only within
	/// one run. The game's ZDO keys use a hash that is stable across runs.
	/// </summary>
	public static int GetHash(string name) => name.GetHashCode();

	public void Set(int hash, long value) => values[hash] = value;
	public void Set(string name, float value) => values[GetHash(name)] = value;
	public void Set(string name, bool value) => values[GetHash(name)] = value;
	public long GetLong(int hash) => values.TryGetValue(hash, out object? v) ? (long)v : 0L;
	public float GetFloat(string name, float defaultValue = 0f) => values.TryGetValue(GetHash(name), out object? v) ? (float)v : defaultValue;
	public bool GetBool(string name) => values.TryGetValue(GetHash(name), out object? v) && (bool)v;
}

public class ZNetView : MonoBehaviour
{
	private readonly ZDO zdo = new();
	public bool IsValid() => this;
	// The world is this game's own: every object in it is owned here.
	public bool IsOwner() => true;
	public ZDO GetZDO() => zdo;
}

public class Piece : MonoBehaviour
{
	public static readonly int m_creatorHash = ZDO.GetHash("creator");
	public ZNetView m_nview = null!;
	public bool m_targetNonPlayerBuilt = true;
	public bool m_canBeRemoved = true;

	public void Awake() => m_nview = GetComponent<ZNetView>()!;

	public long GetCreator() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(m_creatorHash) : 0L;

	public void SetCreator(long uid) => m_nview.GetZDO().Set(m_creatorHash, uid);

	public bool IsPlacedByPlayer() => GetCreator() != 0L;

	/// <summary>Gives the building cost back, for a piece that a player placed.</summary>
	public void DropResources()
	{
		if (IsPlacedByPlayer())
			Console.WriteLine($"{gameObject.name}: resources returned");
	}
}

public class WearNTear : MonoBehaviour
{
	public ZNetView m_nview = null!;
	public float m_health = 100f;
	public float m_createTime = -1f;

	public void Awake() => m_nview = GetComponent<ZNetView>()!;

	public float GetHealth() => m_nview.GetZDO().GetFloat("health", m_health);

	public void RPC_Damage(long sender, float damage) => SetHealth(GetHealth() - damage);

	private void SetHealth(float health)
	{
		m_nview.GetZDO().Set("health", health);
		if (health <= 0f)
			Destroy();
	}

	public bool Repair()
	{
		if (GetHealth() >= m_health)
			return false;
		m_nview.GetZDO().Set("health", m_health);
		return true;
	}

	/// <summary>Weather wears a piece by one point a second of game time.</summary>
	public void UpdateWear(float dt)
	{
		if (ShouldUpdate())
			SetHealth(GetHealth() - dt);
	}

	public bool ShouldUpdate() => m_createTime < 0f || Time.time - m_createTime > 30f;

	public void Destroy()
	{
		UnityEngine.Object.Destroy(gameObject);
		Console.WriteLine($"{gameObject.name}: destroyed");
	}
}

public class Fireplace : MonoBehaviour
{
	public ZNetView m_nview = null!;
	public string m_name = "$piece_firepit";
	public float m_startFuel = 3f;
	public float m_maxFuel = 10f;
	public float m_secPerFuel = 5f;
	public bool m_burning;

	public void Awake()
	{
		m_nview = GetComponent<ZNetView>()!;
		// This stub fills the fuel on every Awake, whereas the game's Fireplace writes the start
		// fuel only when the ZDO holds no fuel yet.
		m_nview.GetZDO().Set("fuel", m_startFuel);
		UpdateState();
	}

	/// <summary>Burns the fuel as time passes.</summary>
	public void UpdateFireplace(float dt)
	{
		m_nview.GetZDO().Set("fuel", MathF.Max(0f, m_nview.GetZDO().GetFloat("fuel") - dt / m_secPerFuel));
		UpdateState();
	}

	public void UpdateState() => m_burning = m_nview.GetZDO().GetFloat("fuel") > 0f;
}

public class ItemDrop
{
	public class ItemData
	{
		public float m_durability = 100f;
		public SharedData m_shared = new();

		public class SharedData
		{
			public Attack m_attack = new();
		}
	}
}

public class Attack
{
	public float m_attackStamina = 5f;
}

public class Player : MonoBehaviour
{
	public static Player? m_localPlayer;
	public Transform m_eye = new();
	public int m_removeRayMask = 1;
	public float m_maxPlaceDistance = 5f;
	public float m_stamina = 100f;
	private readonly ItemDrop.ItemData hammer = new();

	public static Player? GetPlayer(long playerID) =>
		m_localPlayer != null && Game.instance.GetPlayerProfile().GetPlayerID() == playerID ? m_localPlayer : null;

	public void OnSpawned()
	{
		m_localPlayer = this;
		Console.WriteLine($"Player {Game.instance.GetPlayerProfile().GetPlayerID()} spawned");
	}

	public ItemDrop.ItemData GetRightItem() => hammer;

	public void UseStamina(float amount) => m_stamina = MathF.Min(100f, m_stamina - amount);

	public Piece? GetHoveringPiece() =>
		Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 50f, m_removeRayMask)
			? hit.collider.GetComponentInParent<Piece>()
			: null;

	/// <summary>Makes a piece two metres before the player, a fireplace if asked.</summary>
	public Piece PlacePiece(string name, bool fireplace)
	{
		GameObject obj = new(name);
		obj.transform.position = transform.position + transform.forward * 2f;
		obj.AddComponent<ZNetView>();
		obj.AddComponent<Collider>();
		Piece piece = obj.AddComponent<Piece>();
		piece.Awake();
		WearNTear wear = obj.AddComponent<WearNTear>();
		wear.Awake();
		wear.m_createTime = Time.time;
		if (fireplace)
			obj.AddComponent<Fireplace>().Awake();
		piece.SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
		UseTool();
		return piece;
	}

	public void Repair()
	{
		GetHoveringPiece()?.GetComponent<WearNTear>()?.Repair();
		UseTool();
	}

	/// <summary>Removes the piece that the camera's ray meets, where it can be removed.</summary>
	public void RemovePiece()
	{
		if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 50f, m_removeRayMask)
			&& Vector3.Distance(hit.point, m_eye.position) < m_maxPlaceDistance
			&& hit.collider.GetComponentInParent<Piece>() is Piece piece && piece.m_canBeRemoved)
		{
			piece.DropResources();
			piece.GetComponent<WearNTear>()!.Destroy();
		}
		UseTool();
	}

	private void UseTool()
	{
		UseStamina(hammer.m_shared.m_attack.m_attackStamina);
		hammer.m_durability -= 1f;
	}
}

public class GuiBar
{
	public float m_value;
	public Color m_color = new(1f, 1f, 1f);
	public void SetValue(float value) => m_value = value;
	public void SetColor(Color color) => m_color = color;
}

public class Hud : MonoBehaviour
{
	public static Hud instance = null!;
	public GuiBar m_pieceHealthBar = new();

	/// <summary>Shows the health of the piece under the crosshair.</summary>
	public void UpdateCrosshair(Player player)
	{
		WearNTear? wear = player.GetHoveringPiece()?.GetComponent<WearNTear>();
		if (wear != null)
			m_pieceHealthBar.SetValue(wear.GetHealth() / wear.m_health);
	}
}

public class Talker
{
	public enum Type { Normal }
}

public class Terminal : MonoBehaviour
{
	public void AddString(string text) => Console.WriteLine($"[Console] {text}");

	public void TryRunCommand(string text) => AddString($"Unknown command: {text}");
}

public class Chat : Terminal
{
	public static Chat m_instance = null!;
	public static Chat instance => m_instance;

	public void AddString(string user, string text, Talker.Type type) => Console.WriteLine($"[Chat] {user}: {text}");

	public void AddInworldText(GameObject? go, long senderID, Vector3 position, Talker.Type type, string user, string text) =>
		Console.WriteLine($"[World {position}] {text}");
}
