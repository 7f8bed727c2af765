using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Game;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ObjectSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A copy of the built module in a folder of its own, played through the stand-in game as a user
/// types.
/// </summary>
public sealed class TestGame : IDisposable
{
    private readonly StringWriter _output = new();
    private int _read;

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "customtroop-" + Guid.NewGuid().ToString("N"));
    public string CampaignId { get; }
    public string Screen { get; private set; } = "";
    private string ModuleFolder => Path.Combine(Root, "Modules", "CustomTroop");
    public string ModuleFile => Path.Combine(ModuleFolder, "ModuleData", "custom_troop.xml");
    public string CampaignFile => Path.Combine(ModuleFolder, "ModuleData", "CampaignSave", CampaignId + "_custom_troop.xml");

    public TestGame(string campaignId = "test", object config = null)
    {
        CampaignId = campaignId;
        string built = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(built, "game", "Modules", "CustomTroop")))
        {
            built = Path.GetDirectoryName(built.TrimEnd('/'));
        }
        CopyFolder(Path.Combine(built, "game", "Modules", "CustomTroop"), ModuleFolder);
        string configPath = Path.Combine(ModuleFolder, "bin", "Win64_Shipping_Client", "config.json");
        JsonObject values = JsonNode.Parse(File.ReadAllText(configPath)).AsObject();
        foreach (var property in config?.GetType().GetProperties() ?? [])
        {
            values[property.Name] = JsonValue.Create(property.GetValue(config));
        }
        File.WriteAllText(configPath, values.ToJsonString());
        Restart();
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains("CampaignSave")))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Starts the game again on this campaign id, as a user does after quitting.
    /// </summary>
    public void Restart()
    {
        Host = new GameHost(Root, _output);
        Host.Start(CampaignId);
        Read();
    }

    public GameHost Host { get; private set; }

    private string Read()
    {
        string all = _output.ToString();
        string text = all.Substring(_read);
        _read = all.Length;
        int screen = text.LastIndexOf("== ", StringComparison.Ordinal);
        if (screen >= 0) Screen = text.Substring(screen);
        return text;
    }

    /// <summary>
    /// Types each line; returns all that the game printed meanwhile.
    /// </summary>
    public string Type(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Execute(line);
        }
        return Read();
    }

    /// <summary>
    /// Types the number of the shown option or element with this title.
    /// </summary>
    public string Choose(string title)
    {
        Match match = Regex.Match(Screen, @"^\s+(\d+)\. " + Regex.Escape(title) + @"(\s|$)", RegexOptions.Multiline);
        Assert.True(match.Success, $"'{title}' is not shown in:\n{Screen}");
        return Type(match.Groups[1].Value);
    }

    /// <summary>
    /// Follows a path of titles, e.g. "Manage Custom Troop", "Select Unit", "Recruit T1".
    /// </summary>
    public string Go(params string[] titles) => string.Concat(titles.Select(Choose));

    /// <summary>
    /// A new game in the Custom Troop Menu with this unit selected.
    /// </summary>
    public static TestGame WithUnit(string unitTitle, string campaignId = "test", object config = null)
    {
        var game = new TestGame(campaignId, config);
        game.Go("Manage Custom Troop", "Select Unit", unitTitle);
        return game;
    }

    public static CharacterObject Unit(string id) => MBObjectManager.Instance.GetObject<CharacterObject>(id);

    public XElement Node(string file, string id) =>
        XDocument.Load(file).Root.Elements("NPCCharacter").FirstOrDefault(n => (string)n.Attribute("id") == id);

    public void Dispose() => Directory.Delete(Root, true);
}
