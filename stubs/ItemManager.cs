// Stand-in for ItemManager: it loads the calling plug-in's asset bundle and keeps every item with its recipe
// for the host.
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ItemManager;

public class Item
{
    public static readonly List<Item> RegisteredItems = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item(string assetBundleFileName, string prefabName)
    {
        EmbeddedResource.Load(Assembly.GetCallingAssembly(), assetBundleFileName);
        // The bundle is a blank placeholder, so its prefab is a blank object with an item named after it.
        Prefab = new GameObject(prefabName);
        Prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = prefabName;
        RegisteredItems.Add(this);
    }

    public GameObject Prefab { get; }
    public CraftingStationList Crafting { get; } = new();
    public int? MaximumRequiredStationLevel { get; set; }
    public RequiredResourceList RequiredItems { get; } = new();
    public RequiredResourceList RequiredUpgradeItems { get; } = new();
    public int CraftAmount { get; set; } = 1;
}

public class CraftingStationList
{
    public readonly List<(string Station, int Level)> Stations = new();

    public void Add(string customTable, int level) => Stations.Add((customTable, level));
}

public class RequiredResourceList
{
    public readonly List<(string Item, int Amount)> Requirements = new();

    public void Add(string itemName, int amount) => Requirements.Add((itemName, amount));
}

internal static class EmbeddedResource
{
    // A resource the plug-in does not embed fails, as a missing file does in the game.
    internal static void Load(Assembly assembly, string name)
    {
        string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n == name || n.EndsWith("." + name))
            ?? throw new FileNotFoundException($"{name} is not embedded in {assembly.GetName().Name}");
        using var stream = assembly.GetManifestResourceStream(resource)!;
    }
}
