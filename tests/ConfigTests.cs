/*
 * Drives the plug-in through its config file, its keyboard shortcut extensions and its mod hash.
 * The tests share one plug-in through the "plugin" collection fixture. Each file edit is undone at
 * the end, and the test waits until the lock reads On again so the next test starts from the same
 * state.
 */
using System.Security.Cryptography;
using BepInEx.Configuration;
using TorqueNecklaces;
using UnityEngine;
using Xunit;
using Toggle = TorqueNecklaces.TorqueNecklacesPlugin.Toggle;

[Collection("plugin")]
public class ConfigTests(PluginFixture fixture)
{
    /// <summary>
    /// Single requires the config to hold exactly one entry, whose value is the lock toggle.
    /// </summary>
    private object Locked => fixture.Plugin.Config.Single().Value.BoxedValue;

    private void Edit(Func<string, string> edit, Action check)
    {
        string original = File.ReadAllText(fixture.ConfigFile);
        File.WriteAllText(fixture.ConfigFile, edit(original));
        check();
        File.WriteAllText(fixture.ConfigFile, original);
        PluginFixture.WaitFor(() => Locked.Equals(Toggle.On));
    }

    [Fact]
    public void An_edit_of_the_config_file_is_reloaded()
    {
        Edit(text => text.Replace("Lock Configuration = On", "Lock Configuration = Off"),
            () => PluginFixture.WaitFor(() => Locked.Equals(Toggle.Off)));
    }

    [Fact]
    public void A_malformed_config_file_is_reported_and_the_values_are_kept()
    {
        int before = fixture.Log.Length;
        Edit(text => text.Replace("Lock Configuration = On", "Lock Configuration Off"), () =>
        {
            // The report comes after the write rather than at once, so the test waits for it in
            // the log written since the edit.
            PluginFixture.WaitFor(() => fixture.Log[before..].Contains("Please check your config entries for spelling and format!"));
            Assert.Contains("There was an issue loading your Telralix.TorqueNecklaces.cfg", fixture.Log[before..]);
            Assert.Equal(Toggle.On, Locked);
        });
    }

    [Fact]
    public void Destroying_the_plugin_saves_the_config_file()
    {
        // The file is deleted first, so finding it afterwards shows that destroying the plug-in
        // wrote it.
        File.Delete(fixture.ConfigFile);
        UnityEngine.Object.Destroy(fixture.Plugin);
        Assert.Contains("Lock Configuration = On", File.ReadAllText(fixture.ConfigFile));
    }

    [Fact]
    public void A_shortcut_fires_only_with_its_main_key_and_every_modifier()
    {
        var shortcut = new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift);
        Input.HeldKeys.Add(KeyCode.K);
        Input.DownKeys.Add(KeyCode.K);
        // K is down and held, but LeftShift is not, so neither check fires.
        Assert.False(shortcut.IsKeyDown() || shortcut.IsKeyHeld());
        Input.HeldKeys.Add(KeyCode.LeftShift);
        Assert.True(shortcut.IsKeyDown() && shortcut.IsKeyHeld());
        Input.DownKeys.Clear();
        // Clearing DownKeys leaves K held, so the shortcut counts as held but not as newly down.
        Assert.False(shortcut.IsKeyDown());
        Assert.True(shortcut.IsKeyHeld());
        Input.HeldKeys.Add(KeyCode.None);
        Input.DownKeys.Add(KeyCode.None);
        // A shortcut with KeyCode.None fires neither way, even while None is in both sets.
        Assert.False(new KeyboardShortcut(KeyCode.None).IsKeyDown() || new KeyboardShortcut(KeyCode.None).IsKeyHeld());
        Input.HeldKeys.Clear();
    }

    [Fact]
    public void The_mod_hash_is_the_sha256_of_the_plugin_assembly_in_uppercase_hex()
    {
        string file = typeof(TorqueNecklacesPlugin).Assembly.Location;
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))), RpcHandlers.ComputeHashForMod());
    }
}
