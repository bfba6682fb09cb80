using BepInEx;
using BepInEx.Bootstrap;
using TorqueNecklaces;
using Xunit;

// The plug-in is started once, through the loader, as in the game: its Harmony patches are process-wide.
[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture>
{
}

public class PluginFixture
{
    private readonly StringWriter output = new();
    private readonly TextWriter log;

    public PluginFixture()
    {
        log = TextWriter.Synchronized(output);
        Console.SetOut(log);
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Chainloader.Start(typeof(TorqueNecklacesPlugin));
        Plugin = (TorqueNecklacesPlugin)Chainloader.Plugins.Single();
    }

    public TorqueNecklacesPlugin Plugin { get; }

    public string ConfigFile => Path.Combine(Paths.ConfigPath, "Telralix.TorqueNecklaces.cfg");

    // What the plug-in and the game wrote to the console so far.
    public string Log
    {
        get { lock (log) return output.ToString(); }
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }
}
