// The host's part: does what the plug-in loader and the game do, and no more. Creates the plug-in,
// starts the network and the game, spawns the player, runs the game loop and takes typed lines.
//   server [port] | local [port] | client <SteamID> [port] [--vanilla]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;

List<string> words = args.Where(a => a != "--vanilla").ToList();
string mode = words.FirstOrDefault() ?? "local";
bool client = mode == "client", dedicated = mode == "server";
// For a client the port is the word after the ID; otherwise it is the word after the mode. So
// "client 7 2500" and "server 2500" both give 2500, and "server" alone falls back to 2456.
int port = words.Count > (client ? 2 : 1) ? int.Parse(words[client ? 2 : 1]) : 2456;
string steamID = client ? words[1] : "0";

// AddComponent here runs no Awake, so the plug-in's start-up is called by hand, and --vanilla
// leaves the plug-in out.
if (!args.Contains("--vanilla"))
	new GameObject("BepInEx").AddComponent<BuildingProtection.BuildingProtection>().Awake();

Game game = new GameObject("Game").AddComponent<Game>();
ZNet net = new(!client, dedicated, port, steamID, $"Viking {steamID}");
game.Start();

BlockingCollection<string> lines = new();
new Thread(() =>
{
	while (Console.ReadLine() is string line)
		lines.Add(line);
	// ReadLine gives null at the end of input, and completing the collection lets the main loop
	// see IsCompleted.
	lines.CompleteAdding();
}) { IsBackground = true }.Start();

void RunLoop(int milliseconds)
{
	for (int waited = 0; waited < milliseconds; waited += 20)
	{
		net.Update();
		ThreadingHelper.SynchronizingObject.Update();
		Thread.Sleep(20);
	}
}

// A client waits for the server's PeerInfo answer, which sets the server peer ID. A failed connect
// leaves no peers, so the client logs out at once.
while (client && net.m_peers.Count > 0 && ZRoutedRpc.instance.GetServerPeerID() == 0)
	RunLoop(20);
if (client && net.m_peers.Count == 0)
{
	game.Logout();
	return;
}

Player? player = null;
List<Piece> pieces = new();
if (!dedicated)
{
	player = new GameObject("Player").AddComponent<Player>();
	player.OnSpawned();
}
RunLoop(300);

void Report(int n)
{
	Piece piece = pieces[n - 1];
	if (!piece)
	{
		Console.WriteLine($"piece {n}: gone");
		return;
	}
	ZDO zdo = piece.m_nview.GetZDO();
	Fireplace? fire = piece.GetComponent<Fireplace>();
	Console.WriteLine($"piece {n}: health {piece.GetComponent<WearNTear>()!.GetHealth()}, creator {piece.GetCreator()}, " +
					  $"protected {zdo.GetBool("protected")}, removable {piece.m_canBeRemoved}" +
					  (fire != null ? $", fuel {zdo.GetFloat("fuel"):0.0}" : ""));
}

// Puts the player three metres before piece N and the camera on it.
void Aim(int n)
{
	Vector3 target = pieces[n - 1].transform.position;
	player!.transform.position = target - new Vector3(0f, 0f, 3f);
	player.m_eye.position = player.transform.position;
	GameCamera.instance.transform.position = player.transform.position;
}

void Tool() => Console.WriteLine($"stamina {player!.m_stamina}, tool durability {player.GetRightItem().m_durability}");

while (true)
{
	string? line = null;
	while (line == null && !lines.IsCompleted)
	{
		if (!lines.TryTake(out line, 20))
			RunLoop(20);
	}
	// Once input ends, a dedicated server keeps running in one-second turns, and any other mode
	// quits.
	if (line == null && dedicated)
	{
		RunLoop(1000);
		continue;
	}
	if (line == null || line.Trim() == "quit")
		break;

	string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (parts.Length == 0)
		continue;
	int n = parts.Length > 1 && int.TryParse(parts[1], out int number) ? number : 0;
	// The number must name an existing piece. A dedicated server has no player, so there a piece
	// command falls through to chat.
	bool onPiece = player != null && parts[0] is "hit" or "repair" or "remove" or "look" && n >= 1 && n <= pieces.Count;
	if (onPiece && !pieces[n - 1])
	{
		Report(n);
		continue;
	}
	if (onPiece)
		Aim(n);
	switch (parts.FirstOrDefault())
	{
		case "build" when player != null:
			// Pieces stand 3 m apart on the x axis, so the third is built at x = 6.
			player.transform.position = new Vector3(3f * pieces.Count, 0f, 0f);
			pieces.Add(player.PlacePiece($"piece {pieces.Count + 1}", parts.Contains("fire")));
			Report(pieces.Count);
			Tool();
			break;
		case "hit" when onPiece:
			player!.GetHoveringPiece()?.GetComponent<WearNTear>()?.RPC_Damage(0L, 50f);
			Report(n);
			break;
		case "repair" when onPiece:
			player!.Repair();
			Report(n);
			Tool();
			break;
		case "remove" when onPiece:
			player!.RemovePiece();
			Report(n);
			Tool();
			break;
		case "look" when onPiece:
			Hud.instance.UpdateCrosshair(player!);
			Console.WriteLine($"health bar {Hud.instance.m_pieceHealthBar.m_value:0.00}, {Hud.instance.m_pieceHealthBar.m_color}");
			break;
		case "wait" when n > 0:
			for (int second = 0; second < n; second++)
			{
				// Each step moves game time by one second and gives every live piece one second of
				// wear and fire, so "wait 3" runs three steps before reporting.
				Time.time += 1f;
				foreach (Piece piece in pieces.Where(p => p))
				{
					piece.GetComponent<WearNTear>()!.UpdateWear(1f);
					piece.GetComponent<Fireplace>()?.UpdateFireplace(1f);
				}
			}
			for (int i = 1; i <= pieces.Count; i++)
				Report(i);
			break;
		default:
			Chat.instance.TryRunCommand(line);
			break;
	}
	RunLoop(300);
}

if (dedicated)
	net.Shutdown();
else
	game.Logout();
