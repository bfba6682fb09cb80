// Stand-in for LocalizationManager: the plug-in ships no translation files, so there is nothing to load.
namespace LocalizationManager;

public static class Localizer
{
    public static void Load() =>
        BepInEx.Logging.Logger.CreateLogSource("Localizer").LogInfo("No translation files are shipped; nothing to load");
}
