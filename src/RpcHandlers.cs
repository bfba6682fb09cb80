/*
 * Runs the per-connection version handshake. The received version string is compared with the
 * local one, and on a mismatch a message is stored for the connect-error panel. The server then
 * rejects a mismatched peer, or adds a matching peer's connection to a shared list that the
 * connection patches consult and prune. A separate helper hashes the running assembly file.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;

namespace TorqueNecklaces;
public static class RpcHandlers
{
    /// <summary>
    /// Holds the server's validated connections. The peer-info patch admits only these, and the
    /// disconnect patch removes them.
    /// </summary>
    public static readonly List<ZRpc> ValidatedPeers = new();

    public static void RPC_TorqueNecklaces_Version(ZRpc rpc, ZPackage pkg)
    {
        string myVersion = TorqueNecklacesPlugin.ModVersion;
        string otherVersion = pkg.ReadString();
        TorqueNecklacesPlugin.TorqueNecklacesLogger.LogInfo(
                $"Version check, local: {myVersion},  remote: {otherVersion}");
        if (otherVersion != myVersion)
        {
            TorqueNecklacesPlugin.ConnectionError =
                $"TorqueNecklaces Installed: {myVersion}\n Needed: {otherVersion}";
            // A client only records the message. The server sends the error that ends the
            // connection.
            if (!ZNet.instance.IsServer()) return; // Client yells at server, server will kick client
            TorqueNecklacesPlugin.TorqueNecklacesLogger.LogWarning(
                $"Peer ({rpc.m_socket.GetHostName()}) has incompatible version, disconnecting...");
            
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        }
        else
        {
            if (!ZNet.instance.IsServer())
            {
                TorqueNecklacesPlugin.TorqueNecklacesLogger.LogInfo("Received same version from server!");
            }
            else
            {
                TorqueNecklacesPlugin.TorqueNecklacesLogger.LogInfo(
                    $"Adding peer ({rpc.m_socket.GetHostName()}) to validated list");
                ValidatedPeers.Add(rpc);
            }
        }
    }

    public static string ComputeHashForMod()
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        // Hashes the whole assembly file on disk. The 32 SHA-256 bytes become 64 uppercase hex
        // characters.
        var hash = sha256.ComputeHash(System.IO.File.ReadAllBytes(System.Reflection.Assembly.GetExecutingAssembly().Location));
        var sb = new System.Text.StringBuilder();
        foreach (var b in hash)
        {
            sb.Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}
