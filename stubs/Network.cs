// Stand-ins for the game's network classes: the two ends of a connection call each other in one process,
// with no sockets; each end gets its own copy of a package, as if it had come over the wire.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(string data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public string ReadString() => m_reader.ReadString();

    public long ReadLong() => m_reader.ReadInt64();

    public byte[] GetArray() => m_stream.ToArray();
}

public class ZSocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) => m_hostName = hostName;

    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new();
    private ZRpc m_remote = null!;

    public ZRpc(ZSocket socket) => m_socket = socket;

    public ZSocket m_socket;

    public static void Connect(ZRpc one, ZRpc other)
    {
        one.m_remote = other;
        other.m_remote = one;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, parameter) => f(rpc, (T)parameter);

    // Runs the handler registered under that name at the other end, with that end's ZRpc; an unknown name is dropped.
    public void Invoke(string method, params object[] parameters)
    {
        // Only the first argument reaches the handler, and only a ZPackage is copied. The game's
        // ZRpc serializes every argument into one package sent over its socket.
        object parameter = parameters[0] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[0];
        if (m_remote.m_functions.TryGetValue(method, out var function)) function(m_remote, parameter);
    }
}

public class ZNetPeer
{
    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;

    public ZRpc m_rpc;
    public long m_uid;
}

public class ZNet
{
    public static ZNet instance = null!;

    /// <summary>
    /// The game's enum has further error values after ErrorVersion. The first four match, so
    /// ErrorVersion is 3 in both.
    /// </summary>
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion }

    public static ConnectionStatus m_connectionStatus;

    public readonly List<ZNetPeer> m_peers = new();

    private readonly bool m_isServer;

    public ZNet(bool isServer)
    {
        m_isServer = isServer;
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (!IsServer()) peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        m_peers.Find(p => p.m_rpc == rpc)!.m_uid = pkg.ReadLong();
        if (!IsServer()) m_connectionStatus = ConnectionStatus.Connected;
        Console.WriteLine($"ZNet: peer {rpc.m_socket.GetHostName()} connected");
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        FejdStartup.instance.ShowConnectError();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        Console.WriteLine($"ZNet: peer {peer.m_rpc.m_socket.GetHostName()} disconnected");
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance = null!;

    public readonly long m_id = Random.Shared.NextInt64(1, long.MaxValue);

    // A client's only peer is its server.
    public long GetServerPeerID() => ZNet.instance.IsServer() ? m_id : ZNet.instance.m_peers[0].m_uid;

    // A call to this peer itself has no handler here and is dropped.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        ZNet.instance.m_peers.Find(p => p.m_uid == targetPeerID)?.m_rpc.Invoke(methodName, parameters);
}

public class FejdStartup
{
    public static FejdStartup instance = null!;

    public GameObject m_connectionFailedPanel = new("ConnectionFailedPanel");
    public TMP_Text m_connectionFailedError = new();

    public FejdStartup()
    {
        instance = this;
        m_connectionFailedPanel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = ZNet.m_connectionStatus == ZNet.ConnectionStatus.ErrorVersion
            ? "Incompatible version"
            : "Connection failed";
    }
}
