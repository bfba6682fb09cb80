// Stand-in for SkillManager: it loads each skill's icon from the calling plug-in and keeps the skills for the host.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SkillManager;

public class Skill
{
    public static readonly List<Skill> Skills = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Skill(string englishName, string icon)
    {
        ItemManager.EmbeddedResource.Load(Assembly.GetCallingAssembly(), icon);
        Icon = icon;
        Name.English(englishName);
        Skills.Add(this);
    }

    public string Icon { get; }
    public LocalizeKey Name { get; } = new();
    public LocalizeKey Description { get; } = new();
    public bool Configurable { get; set; }
}

public class LocalizeKey
{
    public readonly Dictionary<string, string> Texts = new();

    public void English(string text) => Texts["English"] = text;

    public void French(string text) => Texts["French"] = text;
}
