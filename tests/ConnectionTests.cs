/*
 * Checks the plug-in's version handshake over the in-process network. Each test makes a fresh ZNet
 * as server or client and connects a ScriptedPeer, whose far end records every call it receives.
 * It then checks those calls, the uid that PeerInfo sets, RpcHandlers.ValidatedPeers and the
 * shared log. In every test the installed version is 2.3.0.
 */
using TorqueNecklaces;
using Xunit;

[Collection("plugin")]
public class ConnectionTests(PluginFixture fixture)
{
    // The other end of a new connection, scripted as in the example: it records each call it receives.
    private class ScriptedPeer
    {
        public readonly List<string> Received = new();
        public readonly ZNetPeer Peer;
        public readonly ZRpc Remote = new(new ZSocket("scripted"));

        /// <summary>
        /// The ends are linked before the handlers are registered and before OnNewConnection, so
        /// calls the plug-in makes during the connection are recorded. The version, if any, is sent
        /// last.
        /// </summary>
        public ScriptedPeer(string host, string? version)
        {
            Peer = new ZNetPeer(new ZRpc(new ZSocket(host)));
            ZRpc.Connect(Peer.m_rpc, Remote);
            Remote.Register<ZPackage>("TorqueNecklaces_VersionCheck", (_, pkg) => Received.Add("version " + pkg.ReadString()));
            Remote.Register<int>("Error", (_, error) => Received.Add("Error " + (ZNet.ConnectionStatus)error));
            Remote.Register<ZPackage>("TorqueNecklacesRequestAdminSync", (_, _) => Received.Add("TorqueNecklacesRequestAdminSync"));
            ZNet.instance.OnNewConnection(Peer);
            if (version == null) return;
            var package = new ZPackage();
            package.Write(version);
            Remote.Invoke("TorqueNecklaces_VersionCheck", package);
        }

        public void SendPeerInfo(long uid)
        {
            var package = new ZPackage();
            package.Write(uid);
            Remote.Invoke("PeerInfo", package);
        }
    }

    [Fact]
    public void Server_validates_a_peer_of_the_same_version_and_lets_its_peer_info_through()
    {
        // A new ZNet replaces ZNet.instance, and with it the peer list, so earlier tests' peers
        // are gone.
        new ZNet(true);
        var peer = new ScriptedPeer("same", "2.3.0");
        Assert.Contains(peer.Peer.m_rpc, RpcHandlers.ValidatedPeers);
        peer.SendPeerInfo(7);
        Assert.Equal(7, peer.Peer.m_uid);
        // The peer received only the server's own version, with no Error.
        Assert.Equal(["version 2.3.0"], peer.Received);
    }

    [Fact]
    public void Server_sends_the_version_error_to_a_peer_of_another_version_and_refuses_its_peer_info()
    {
        new ZNet(true);
        var peer = new ScriptedPeer("other", "2.2.0");
        Assert.Equal("TorqueNecklaces Installed: 2.3.0\n Needed: 2.2.0", TorqueNecklacesPlugin.ConnectionError);
        peer.SendPeerInfo(8);
        Assert.Equal(0, peer.Peer.m_uid);
        // One ErrorVersion answers the mismatched version, and a second answers the refused
        // PeerInfo, as the log line confirms.
        Assert.Equal(["version 2.3.0", "Error ErrorVersion", "Error ErrorVersion"], peer.Received);
        Assert.Contains("Peer (other) never sent version or couldn't due to previous disconnect, disconnecting", fixture.Log);
    }

    [Fact]
    public void Server_refuses_peer_info_without_a_version_also_after_a_disconnect()
    {
        new ZNet(true);
        var peer = new ScriptedPeer("silent", null);
        peer.SendPeerInfo(9);
        // With no version sent, the only Error comes when PeerInfo is refused.
        Assert.Equal(["version 2.3.0", "Error ErrorVersion"], peer.Received);
        var again = new ScriptedPeer("again", "2.3.0");
        ZNet.instance.Disconnect(again.Peer);
        // Disconnecting removes the peer from the validated set. Reconnecting without resending a
        // version leaves its uid at 0.
        Assert.DoesNotContain(again.Peer.m_rpc, RpcHandlers.ValidatedPeers);
        ZNet.instance.OnNewConnection(again.Peer);
        again.SendPeerInfo(10);
        Assert.Equal(0, again.Peer.m_uid);
    }

    [Fact]
    public void Client_shows_the_version_error_from_the_server_on_the_connect_error_panel()
    {
        new ZNet(false);
        var startup = new FejdStartup();
        var server = new ScriptedPeer("server", "2.2.0");
        // Connecting with another version does not show the panel. Only the server's Error call
        // does.
        Assert.False(startup.m_connectionFailedPanel.activeSelf);
        server.Remote.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        Assert.True(startup.m_connectionFailedPanel.activeSelf);
        Assert.Equal("Incompatible version\nTorqueNecklaces Installed: 2.3.0\n Needed: 2.2.0", startup.m_connectionFailedError.text);
        Assert.Equal((15f, 25f), (startup.m_connectionFailedError.fontSizeMin, startup.m_connectionFailedError.fontSizeMax));
    }

    [Fact]
    public void Client_of_the_same_version_asks_the_server_for_its_configs_after_its_peer_info()
    {
        new ZNet(false);
        var server = new ScriptedPeer("server", "2.3.0");
        Assert.Contains("Received same version from server!", fixture.Log);
        // A client does not add its server to ValidatedPeers.
        Assert.DoesNotContain(server.Peer.m_rpc, RpcHandlers.ValidatedPeers);
        server.SendPeerInfo(42);
        // On a client, GetServerPeerID reads the uid of the first peer, which PeerInfo has just
        // set.
        Assert.Equal(42, ZRoutedRpc.instance.GetServerPeerID());
        Assert.Equal(["version 2.3.0", "TorqueNecklacesRequestAdminSync"], server.Received);
    }
}
