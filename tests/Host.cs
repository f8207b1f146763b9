using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

// The plug-in's state is static: the tests share one loaded plug-in and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One player's own world in the test process, started as the example starts it: the plug-in
/// loaded, a non-dedicated server listening on a free port, the game started and the player spawned.
/// </summary>
public static class LocalGame
{
	public static readonly int Port = FreePort();
	public static readonly Player Player;
	private static int built;

	static LocalGame()
	{
		if (Directory.Exists(Paths.ConfigPath))
			Directory.Delete(Paths.ConfigPath, true);
		new GameObject("BepInEx").AddComponent<BuildingProtection.BuildingProtection>().Awake();
		new GameObject("Game").AddComponent<Game>();
		_ = new ZNet(true, false, Port, "0", "Viking");
		Game.instance.Start();
		Player = new GameObject("Player").AddComponent<Player>();
		Player.OnSpawned();
	}

	public static int FreePort()
	{
		TcpListener listener = new(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>One turn of the game loop.</summary>
	public static void Update()
	{
		ZNet.instance.Update();
		ThreadingHelper.SynchronizingObject.Update();
	}

	public static string Capture(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter output = new();
		Console.SetOut(output);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	public static string Command(string text) => Capture(() => Chat.instance.TryRunCommand(text));

	public static Piece Build(bool fireplace = false)
	{
		Player.transform.position = new Vector3(3f * built++, 0f, 0f);
		return Player.PlacePiece("piece", fireplace);
	}

	/// <summary>Puts the player three metres before the piece and the camera on it.</summary>
	public static void Aim(Piece piece)
	{
		Player.transform.position = piece.transform.position - new Vector3(0f, 0f, 3f);
		Player.m_eye.position = Player.transform.position;
		GameCamera.instance.transform.position = Player.transform.position;
	}

	public static void Wait(int seconds, params Piece[] pieces)
	{
		for (int second = 0; second < seconds; second++)
		{
			Time.time += 1f;
			foreach (Piece piece in pieces)
			{
				piece.GetComponent<WearNTear>()!.UpdateWear(1f);
				piece.GetComponent<Fireplace>()?.UpdateFireplace(1f);
			}
		}
	}
}

/// <summary>The example started as its own process, in a folder of its own, with typed lines.</summary>
public sealed class ExampleProcess : IDisposable
{
	private readonly Process process;
	private readonly StringBuilder output = new();

	public readonly string Folder;

	public ExampleProcess(string folder, params string[] arguments)
	{
		Folder = folder;
		ProcessStartInfo start = new("dotnet")
		{
			WorkingDirectory = folder,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			UseShellExecute = false,
		};
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
		foreach (string argument in arguments)
			start.ArgumentList.Add(argument);
		process = Process.Start(start)!;
		process.OutputDataReceived += (_, e) =>
		{
			lock (output)
				output.AppendLine(e.Data);
		};
		process.BeginOutputReadLine();
	}

	/// <summary>A new folder, with an adminlist.txt and a config file where they are given.</summary>
	public static string NewFolder(string? adminList = null, string? config = null)
	{
		string folder = Directory.CreateTempSubdirectory("example").FullName;
		if (adminList != null)
			File.WriteAllText(Path.Combine(folder, "adminlist.txt"), adminList);
		if (config != null)
		{
			Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
			File.WriteAllText(ConfigPath(folder), config);
		}
		return folder;
	}

	public static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "GartaZo.BuildingProtection.cfg");

	public string Output
	{
		get
		{
			lock (output)
				return output.ToString();
		}
	}

	public void Send(string line) => process.StandardInput.WriteLine(line);

	/// <summary>Waits until the output holds the text, running the test's own game loop meanwhile.</summary>
	public string WaitFor(string text)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while (!Output.Contains(text))
		{
			Assert.True(clock.Elapsed.TotalSeconds < 20, $"'{text}' did not show in:\n{Output}");
			LocalGame.Update();
			Thread.Sleep(20);
		}
		return Output;
	}

	public void Dispose()
	{
		if (!process.HasExited)
			process.Kill();
		process.WaitForExit();
	}
}
