// Stand-in for the game's network: packages, one TCP socket on the loopback address for each
// connection (a client sends its ID first, then frames of one package each), RPCs on a
// connection, routed RPCs between peers, and ZNet as a server or a client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class ZPackage
{
	private readonly MemoryStream stream;
	private readonly BinaryWriter writer;
	private readonly BinaryReader reader;

	public ZPackage() : this(Array.Empty<byte>()) { }

	public ZPackage(byte[] data)
	{
		stream = new MemoryStream();
		stream.Write(data);
		stream.Position = 0;
		writer = new BinaryWriter(stream);
		reader = new BinaryReader(stream);
	}

	public void Write(string value) => writer.Write(value);
	public void Write(int value) => writer.Write(value);
	public void Write(long value) => writer.Write(value);
	public void Write(bool value) => writer.Write(value);
	public void Write(ZPackage value)
	{
		writer.Write(value.Size());
		writer.Write(value.GetArray());
	}

	public string ReadString() => reader.ReadString();
	public int ReadInt() => reader.ReadInt32();
	public long ReadLong() => reader.ReadInt64();
	public bool ReadBool() => reader.ReadBoolean();
	public ZPackage ReadPackage() => new(reader.ReadBytes(reader.ReadInt32()));

	public int Size() => (int)stream.Length;
	public byte[] GetArray() => stream.ToArray();
}

public interface ISocket
{
	string GetHostName();
}

/// <summary>One TCP connection. A reader thread queues each frame that arrives.</summary>
public class ZSocket : ISocket
{
	private readonly TcpClient client;
	private readonly BinaryWriter writer;
	private readonly string hostName;
	internal readonly ConcurrentQueue<ZPackage> m_received = new();
	internal volatile bool m_closed;

	public ZSocket(TcpClient client, string? hostName = null)
	{
		this.client = client;
		NetworkStream stream = client.GetStream();
		writer = new BinaryWriter(stream);
		BinaryReader reader = new(stream);
		if (hostName == null)
			hostName = reader.ReadString();
		else
			writer.Write(hostName);
		this.hostName = hostName;
		new Thread(() =>
		{
			try
			{
				while (true)
					m_received.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
			}
			catch (Exception) { }
			m_closed = true;
		}) { IsBackground = true }.Start();
	}

	public string GetHostName() => hostName;

	public void Send(ZPackage pkg)
	{
		try
		{
			writer.Write(pkg.Size());
			writer.Write(pkg.GetArray());
		}
		catch (Exception)
		{
			m_closed = true;
		}
	}

	public void Close() => client.Close();
}

public class ZRpc
{
	public readonly ZSocket m_socket;
	private readonly Dictionary<string, Action<ZPackage>> handlers = new();

	public ZRpc(ZSocket socket) => m_socket = socket;

	public ISocket GetSocket() => m_socket;

	/// <summary>
	/// Only int and package arguments are decoded here, while the game's ZRpc takes more types.
	/// </summary>
	public void Register<T>(string name, Action<ZRpc, T> handler) =>
		handlers[name] = pkg => handler(this, (T)(typeof(T) == typeof(int) ? (object)pkg.ReadInt() : pkg.ReadPackage()));

	public void Invoke(string name, params object[] parameters)
	{
		ZPackage pkg = new();
		pkg.Write(name);
		foreach (object parameter in parameters)
		{
			if (parameter is int number)
				pkg.Write(number);
			else
				pkg.Write((ZPackage)parameter);
		}
		m_socket.Send(pkg);
	}

	/// <summary>Runs the handler of each frame that arrived; a name not registered is dropped.</summary>
	public void Update()
	{
		while (m_socket.m_received.TryDequeue(out ZPackage? pkg))
		{
			if (handlers.TryGetValue(pkg.ReadString(), out Action<ZPackage>? handler))
				handler(pkg);
		}
	}
}

public class ZNetPeer
{
	public ZRpc m_rpc;
	public ZSocket m_socket;
	public long m_uid;
	public string m_playerName = "";

	public ZNetPeer(ZSocket socket)
	{
		m_socket = socket;
		m_rpc = new ZRpc(socket);
	}
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance = null!;
	internal readonly long m_id;
	internal long m_serverPeerID;
	private readonly Dictionary<string, Action<long, ZPackage>> handlers = new();

	public ZRoutedRpc(long id, bool server)
	{
		m_id = id;
		if (server)
			m_serverPeerID = id;
	}

	public long GetServerPeerID() => m_serverPeerID;

	public void Register<T>(string name, Action<long, T> handler) =>
		handlers[name] = (sender, pkg) => handler(sender, (T)(object)pkg);

	/// <summary>To itself it runs at once; a client sends to the server, the server to the target.</summary>
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		ZPackage pkg = new();
		pkg.Write(m_id);
		pkg.Write(targetPeerID);
		pkg.Write(methodName);
		// Only the first parameter is sent, and it must be a package, while the game's routed RPC
		// serializes every parameter.
		pkg.Write((ZPackage)parameters[0]);
		Route(new ZPackage(pkg.GetArray()));
	}

	internal void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg);

	private void Route(ZPackage pkg)
	{
		long sender = pkg.ReadLong();
		long target = pkg.ReadLong();
		string methodName = pkg.ReadString();
		ZPackage parameter = pkg.ReadPackage();
		if (target == m_id)
		{
			if (handlers.TryGetValue(methodName, out Action<long, ZPackage>? handler))
				handler(sender, parameter);
			return;
		}
		ZNetPeer? peer = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(target) : ZNet.instance.m_peers.FirstOrDefault();
		peer?.m_rpc.Invoke("RoutedRPC", pkg);
	}
}

public class ZNet
{
	public static ZNet instance = null!;
	public List<string>? m_adminList;
	public readonly List<ZNetPeer> m_peers = new();
	private readonly bool server;
	private readonly bool dedicated;
	private readonly TcpListener? listener;
	private readonly string playerName;

	/// <summary>
	/// A server listens on the port and reads adminlist.txt from the working folder; a client
	/// connects to this machine's port and presents its ID.
	/// </summary>
	public ZNet(bool server, bool dedicated, int port, string hostName, string playerName)
	{
		instance = this;
		this.server = server;
		this.dedicated = dedicated;
		this.playerName = playerName;
		ZRoutedRpc.instance = new ZRoutedRpc(Random.Shared.NextInt64(1, long.MaxValue), server);
		if (server)
		{
			m_adminList = File.Exists("adminlist.txt")
				? File.ReadAllLines("adminlist.txt").Select(l => l.Trim()).Where(l => l != "").ToList()
				: new List<string>();
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine($"Server listening on port {port}");
			return;
		}
		try
		{
			OnNewConnection(new ZNetPeer(new ZSocket(new TcpClient("127.0.0.1", port), hostName)));
		}
		catch (SocketException)
		{
			Console.WriteLine($"Connection failed: no server on port {port}");
		}
	}

	public bool IsServer() => server;
	public bool IsDedicated() => dedicated;
	public ZNetPeer? GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

	public void OnNewConnection(ZNetPeer peer)
	{
		m_peers.Add(peer);
		peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
		peer.m_rpc.Register<int>("Error", RPC_Error);
		peer.m_rpc.Register<ZPackage>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
		if (!server)
			peer.m_rpc.Invoke("PeerInfo", PeerInfo());
	}

	private ZPackage PeerInfo()
	{
		ZPackage pkg = new();
		pkg.Write(ZRoutedRpc.instance.m_id);
		pkg.Write(playerName);
		return pkg;
	}

	/// <summary>The server takes the peer and answers with its own; the client learns the server's uid.</summary>
	public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
	{
		ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc)!;
		peer.m_uid = pkg.ReadLong();
		peer.m_playerName = pkg.ReadString();
		if (server)
		{
			Console.WriteLine($"Peer {peer.m_socket.GetHostName()} ({peer.m_playerName}) joined");
			rpc.Invoke("PeerInfo", PeerInfo());
			return;
		}
		ZRoutedRpc.instance.m_serverPeerID = peer.m_uid;
		Console.WriteLine("Connected to the server");
	}

	public void RPC_Error(ZRpc rpc, int error)
	{
		if (server)
			return;
		Console.WriteLine($"Connection failed: error {error}");
		Disconnect(m_peers.Find(p => p.m_rpc == rpc)!);
	}

	public void Disconnect(ZNetPeer peer)
	{
		if (!m_peers.Remove(peer))
			return;
		peer.m_socket.Close();
		Console.WriteLine(server ? $"Peer {peer.m_socket.GetHostName()} left" : "Disconnected from the server");
	}

	public void Shutdown()
	{
		foreach (ZNetPeer peer in m_peers.ToList())
			Disconnect(peer);
		listener?.Stop();
		Console.WriteLine("Network shut down");
	}

	/// <summary>One turn of the game loop: takes new connections, runs what arrived, ends closed ones.</summary>
	public void Update()
	{
		while (listener != null && listener.Pending())
			OnNewConnection(new ZNetPeer(new ZSocket(listener.AcceptTcpClient())));
		foreach (ZNetPeer peer in m_peers.ToList())
		{
			peer.m_rpc.Update();
			if (peer.m_socket.m_closed && peer.m_socket.m_received.IsEmpty)
				Disconnect(peer);
		}
	}
}
