// Stand-in for the Jewelcrafting plug-in, which this one hard-depends on: it records jewelry and hands out
// its gem-cutting table.
using UnityEngine;

namespace Jewelcrafting;

public static class API
{
    public static readonly List<GameObject> Jewelry = new();

    private static readonly GameObject gemcuttersTable = new("gemcutters_table");

    public static void MarkJewelry(GameObject prefab) => Jewelry.Add(prefab);

    public static GameObject GetGemcuttersTable() => gemcuttersTable;
}
