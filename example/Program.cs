// The host: does the part of the BepInEx loader and of the game for the plug-in, then drives the game's
// side from commands read from standard input. Run it as `server` (the default) or `client`.
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using ItemManager;
using SkillManager;
using TorqueNecklaces;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Any first argument other than "client", or none at all, runs the host as the server.
bool server = args.FirstOrDefault() != "client";
// This must come before Chainloader.Start, because the plug-in's constructor builds its .cfg path
// from Paths.ConfigPath when it is created.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
// Start adds the plug-in as a component of the manager object, and AddComponent runs its Awake at
// once. Whatever the plug-in registers while it wakes is therefore already in the item and skill
// lists read below.
Chainloader.Start(typeof(TorqueNecklacesPlugin));

// Only one plug-in type was started, so index 0 is that plug-in.
var plugin = Chainloader.Plugins[0];
Console.WriteLine($"Loaded {plugin.Info.Name} {plugin.Info.Version} ({plugin.Info.GUID}) as {(server ? "server" : "client")}");
foreach (var item in Item.RegisteredItems)
{
    // Costs joins all pairs with spaces. For example, requirements (Wood, 2) and (Coal, 5) print
    // as "Wood 2 Coal 5".
    string Costs(RequiredResourceList list) => string.Join(" ", list.Requirements.Select(r => $"{r.Item} {r.Amount}"));
    // With no station the line reads "no recipe". Otherwise each station prints, for example, "S
    // level 2 (max 4)", and the max part appears only when MaximumRequiredStationLevel is set.
    string recipe = item.Crafting.Stations.Count == 0 ? "no recipe" : string.Join(", ",
        item.Crafting.Stations.Select(s => $"{s.Station} level {s.Level}{(item.MaximumRequiredStationLevel is int max ? $" (max {max})" : "")}"))
        + $": {Costs(item.RequiredItems)}; upgrade {Costs(item.RequiredUpgradeItems)}; makes {item.CraftAmount}";
    Console.WriteLine($"Item {item.Prefab.name}: {recipe}{(Jewelcrafting.API.Jewelry.Contains(item.Prefab) ? ", jewelry" : "")}");
}
foreach (var skill in Skill.Skills)
    Console.WriteLine($"Skill {skill.Name.Texts["English"]} / {skill.Name.Texts["French"]} ({skill.Icon}" +
        $"{(skill.Configurable ? ", configurable" : "")}): {skill.Description.Texts["English"]} / {skill.Description.Texts["French"]}");

// These constructors set ZNet.instance, ZRoutedRpc.instance and FejdStartup.instance. The connect,
// disconnect and panel steps in the loop read them, so both must exist before the first command.
new ZNet(server);
new FejdStartup();
var player = new GameObject("Player").AddComponent<Player>();
// Entries are keyed by host name. A new host's uid is the current count plus 100, so the first
// host gets 100 and the second 101.
var peers = new Dictionary<string, (ZNetPeer Peer, ZRpc Remote, long Uid)>();
string? line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries keeps runs of spaces from making empty words, and a blank line gives no
    // words and is skipped.
    var word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (word.Length == 0) continue;
    try
    {
        switch (word[0])
        {
            case "equip":
                player.m_utilityItem = new ItemDrop.ItemData { m_shared = { m_name = word[1], m_armor = float.Parse(word[2]) } };
                break;
            case "effect": player.m_seman.AddStatusEffect(word[1]); break;
            case "clear": player.m_seman.RemoveAllStatusEffects(); break;
            // The :0.## format prints at most two decimals, so 12.5 prints as 12.5 and 3 prints as
            // 3.
            case "armor": Console.WriteLine($"Body armor: {player.GetBodyArmor():0.##}"); break;
            case "hit":
                // Damage is read as health before minus health after, so anything that changes the
                // hit shows up. For example, health 1000 and a hit of 50 that lands unchanged
                // print 50.
                float health = player.health;
                player.RPC_Damage(0, new HitData { m_damage = float.Parse(word[1]) });
                Console.WriteLine($"Damage taken: {health - player.health:0.##}");
                break;
            case "crouch":
                player.m_crouching = true;
                player.m_crouchSpeed = float.Parse(word[1]);
                // UpdateWalking only sets m_currentSpeed while crouching, which is why m_crouching
                // is set first. A dt of 1 moves the position by exactly one speed.
                player.UpdateWalking(1f);
                Console.WriteLine($"Crouch speed: {player.m_currentSpeed:0.##}");
                break;
            case "config":
                // Enumerating the ConfigFile yields definition and entry pairs, deconstructed
                // here.
                foreach (var (definition, entry) in plugin.Config)
                    Console.WriteLine($"[{definition.Section}] {definition.Key} = {entry.BoxedValue}");
                break;
            case "connect":
                string host = word[1];
                // The scripted peer at the other end prints each call it receives.
                var local = new ZRpc(new ZSocket(host));
                // The remote end's socket is named after this host's own role, so calls arriving
                // at the other end report where they came from.
                var remote = new ZRpc(new ZSocket(server ? "server" : "client"));
                // Connect links the two ends, so an Invoke on one runs a handler registered on the
                // other.
                ZRpc.Connect(local, remote);
                remote.Register<ZPackage>("TorqueNecklaces_VersionCheck", (_, pkg) => Console.WriteLine($"{host} received version {pkg.ReadString()}"));
                remote.Register<int>("Error", (_, error) => Console.WriteLine($"{host} received Error {(ZNet.ConnectionStatus)error}"));
                remote.Register<ZPackage>("TorqueNecklacesRequestAdminSync", (_, _) => Console.WriteLine($"{host} received TorqueNecklacesRequestAdminSync"));
                peers[host] = (new ZNetPeer(local), remote, peers.Count + 100);
                // OnNewConnection registers PeerInfo, and on a client also Error, on the local
                // end. This lets the remote's Invoke of those names reach ZNet.
                ZNet.instance.OnNewConnection(peers[host].Peer);
                // The optional third word is sent as the peer's version, the way a connecting peer
                // announces itself.
                if (word.Length > 2)
                {
                    var version = new ZPackage();
                    version.Write(word[2]);
                    remote.Invoke("TorqueNecklaces_VersionCheck", version);
                }
                break;
            case "peerinfo":
                var info = new ZPackage();
                // RPC_PeerInfo reads this uid back with ReadLong and stores it on the matching
                // peer.
                info.Write(peers[word[1]].Uid);
                peers[word[1]].Remote.Invoke("PeerInfo", info);
                break;
            // The status travels as an int. Only a client's ZNet registers Error, so on a server
            // the call reaches no ZNet handler.
            case "error": peers[word[1]].Remote.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion); break;
            case "disconnect":
                // ZNet must drop the peer before the host entry is removed, because the entry
                // holds the only reference to it.
                ZNet.instance.Disconnect(peers[word[1]].Peer);
                peers.Remove(word[1]);
                break;
            default:
                Console.WriteLine("Commands: equip NAME ARMOUR, effect NAME, clear, armor, hit DAMAGE, crouch SPEED, config, " +
                    "connect HOST [VERSION], peerinfo HOST, error HOST, disconnect HOST");
                break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException)
    {
        // A missing word (IndexOutOfRangeException), a malformed number (FormatException) or an
        // unknown host (KeyNotFoundException) prints the message, and the loop reads on. Any other
        // exception ends the host.
        Console.WriteLine($"{line}: {e.Message}");
    }
    // Once each command has run, a connect error raised during it is printed once. The panel is
    // then hidden so the next command reports only its own errors.
    var panel = FejdStartup.instance.m_connectionFailedPanel;
    if (panel.activeSelf) Console.WriteLine($"Connect error panel: {FejdStartup.instance.m_connectionFailedError.text}");
    panel.SetActive(false);
}
// The game destroys its plug-ins on quit.
UnityEngine.Object.Destroy(Chainloader.ManagerObject);
