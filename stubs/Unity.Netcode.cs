// Stands in for Netcode for GameObjects: a host and its clients joined over TCP on 127.0.0.1,
// carrying named messages.
namespace Unity.Netcode;

using System.Collections.Generic;
using System.IO;

public enum NetworkDelivery
{
    ReliableSequenced,
}

public class NetworkClient
{
}

public class NetworkBehaviour : UnityEngine.MonoBehaviour
{
    // The ship's network objects are spawned while a session runs.
    public bool IsSpawned => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;
}

public class NetworkManager : UnityEngine.MonoBehaviour
{
    public const ulong ServerClientId = 0;
    // The connection to each peer by client id; a client's one peer is the host.
    internal readonly Dictionary<ulong, BinaryWriter> Peers = new();
    // Filled by the connections' threads and emptied by Update, so that messages arrive in a frame.
    private readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> inbox = new();

    public static NetworkManager Singleton { get; private set; }
    public bool IsListening { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsConnectedClient { get; private set; }
    public CustomMessagingManager CustomMessagingManager { get; private set; }
    /// <summary>
    /// On a client this stays empty here, while Netcode throws when a client reads
    /// ConnectedClients.
    /// </summary>
    public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();

    public event System.Action<ulong> OnClientConnectedCallback;

    private void Awake() => Singleton = this;

    public void StartHost(ushort port)
    {
        System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, port);
        listener.Start();
        Begin(true);
        // The host's own id is added without raising OnClientConnectedCallback, and a client never
        // raises it; Netcode raises it for the host's own client and on a client once connected.
        ConnectedClients[ServerClientId] = new NetworkClient();
        new System.Threading.Thread(() =>
        {
            for (ulong next = ServerClientId + 1; ; next++)
            {
                ulong id = next;
                Stream stream = listener.AcceptTcpClient().GetStream();
                inbox.Enqueue(() =>
                {
                    Peers[id] = new BinaryWriter(stream);
                    ConnectedClients[id] = new NetworkClient();
                    OnClientConnectedCallback?.Invoke(id);
                });
                Listen(id, stream);
            }
        }) { IsBackground = true }.Start();
    }

    public void StartClient(ushort port)
    {
        System.Net.Sockets.TcpClient client = new();
        client.Connect(System.Net.IPAddress.Loopback, port);
        Peers[ServerClientId] = new BinaryWriter(client.GetStream());
        Begin(false);
        Listen(ServerClientId, client.GetStream());
    }

    private void Begin(bool server)
    {
        IsListening = true;
        IsServer = server;
        // Set at once here, where Netcode sets it only after the server has approved the
        // connection.
        IsConnectedClient = true;
        CustomMessagingManager = new CustomMessagingManager(this);
    }

    private void Listen(ulong peer, Stream stream) => new System.Threading.Thread(() =>
    {
        BinaryReader reader = new(stream);
        try
        {
            while (true)
            {
                string name = reader.ReadString();
                byte[] data = reader.ReadBytes(reader.ReadInt32());
                inbox.Enqueue(() => CustomMessagingManager.Deliver(peer, name, data));
            }
        }
        catch (IOException)
        {
            inbox.Enqueue(() => { Peers.Remove(peer); ConnectedClients.Remove(peer); });
        }
    }) { IsBackground = true }.Start();

    private void Update()
    {
        while (inbox.TryDequeue(out System.Action action)) action();
    }

    internal void Send(ulong peer, string name, byte[] data)
    {
        if (!Peers.TryGetValue(peer, out BinaryWriter writer)) return;
        // A peer that has gone stays listed until its connection's thread sees it, and writes to it may fail.
        try
        {
            writer.Write(name);
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
        }
        catch (IOException) { }
    }
}

public class CustomMessagingManager
{
    private readonly NetworkManager manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    /// <summary>
    /// The delivery kind is ignored; every message goes in order over the one TCP stream, unlike
    /// Netcode, where it picks the transport channel.
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        manager.Send(clientId, messageName, messageStream.ToArray());

    // From the host this reaches every client; the host's own handlers are not called.
    public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        foreach (ulong clientId in new List<ulong>(manager.Peers.Keys))
            manager.Send(clientId, messageName, messageStream.ToArray());
    }

    internal void Deliver(ulong sender, string name, byte[] data)
    {
        if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(data));
    }
}

public class FastBufferWriter : System.IDisposable
{
    private readonly byte[] buffer;
    private int position;

    public FastBufferWriter(int size, Collections.Allocator allocator) => buffer = new byte[size];

    public void WriteValueSafe(int value) => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(Reserve(sizeof(int)), value);

    // Characters are written two bytes each, as the plug-in asks.
    public void WriteValueSafe(string s, bool oneByteChars)
    {
        WriteValueSafe(s.Length);
        foreach (char c in s) System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(Reserve(sizeof(char)), c);
    }

    /// <summary>
    /// Does nothing here; Netcode's writer frees its native buffer on Dispose.
    /// </summary>
    public void Dispose() { }

    internal byte[] ToArray() => buffer[..position];

    private System.Span<byte> Reserve(int bytes)
    {
        if (position + bytes > buffer.Length) throw new System.OverflowException("Writing past the end of the buffer");
        position += bytes;
        return new System.Span<byte>(buffer, position - bytes, bytes);
    }
}

public class FastBufferReader
{
    private readonly byte[] data;
    private int position;

    public FastBufferReader(byte[] data) => this.data = data;

    public bool TryBeginRead(int bytes) => bytes >= 0 && position + bytes <= data.Length;

    public void ReadValueSafe(out int value) =>
        value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(Take(sizeof(int)));

    /// <summary>
    /// The flag is ignored and two bytes are read per character; Netcode reads one byte per
    /// character when it is true.
    /// </summary>
    public void ReadValueSafe(out string s, bool oneByteChars)
    {
        ReadValueSafe(out int length);
        char[] chars = new char[length];
        for (int i = 0; i < length; i++)
            chars[i] = (char)System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(Take(sizeof(char)));
        s = new string(chars);
    }

    private System.ReadOnlySpan<byte> Take(int bytes)
    {
        if (!TryBeginRead(bytes)) throw new System.OverflowException("Reading past the end of the buffer");
        position += bytes;
        return new System.ReadOnlySpan<byte>(data, position - bytes, bytes);
    }
}
