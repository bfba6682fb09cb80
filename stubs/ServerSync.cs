// Stand-in for ServerSync: it syncs nothing over the network, it only records the entries it is given.
using BepInEx.Configuration;

namespace ServerSync;

public class ConfigSync
{
    public ConfigSync(string name)
    {
    }

    public string? DisplayName { get; set; }
    public string? CurrentVersion { get; set; }
    public string? MinimumRequiredVersion { get; set; }

    public ConfigEntryBase? LockingEntry { get; private set; }

    public readonly List<ConfigEntryBase> Entries = new();

    public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => LockingEntry = lockingConfig;

    public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        Entries.Add(configEntry);
        return new SyncedConfigEntry<T>();
    }
}

public class SyncedConfigEntry<T>
{
    public bool SynchronizedConfig { get; set; } = true;
}
