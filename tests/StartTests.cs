/*
 * Starts a campaign and checks three things. The module's config.json must reach its static
 * settings, and the campaign's troop file must be written. Every unit in the module file must also
 * be loaded with the same name and level.
 */
using TaleWorlds.CampaignSystem;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void LoadingTheModuleReadsItsConfigAndTheSessionAppliesTheTroopFile()
    {
        using var game = new TestGame("start", new { recruitNobleCostMultiplier = 7.5 });
        // The settings are read by reflection. If more than one assembly named CustomTroop is
        // loaded, the last one in the list is read.
        var config = AppDomain.CurrentDomain.GetAssemblies().Last(a => a.GetName().Name == "CustomTroop").GetType("CustomTroop.SubModule");
        object values = config.GetProperty("Config").GetValue(null);
        Assert.Equal(7.5f, values.GetType().GetProperty("RecruitNobleCostMultiplier").GetValue(values));

        Assert.True(File.Exists(game.CampaignFile));
        Assert.Equal(10, Campaign.Current.Models.CharacterStatsModel.MaxCharacterTier);
        var units = System.Xml.Linq.XDocument.Load(game.ModuleFile).Root.Elements("NPCCharacter").ToList();
        // The module file holds 17 units, the same count that the Select Unit list shows.
        Assert.Equal(17, units.Count);
        foreach (var node in units)
        {
            CharacterObject unit = TestGame.Unit((string)node.Attribute("id"));
            Assert.Equal((string)node.Attribute("name"), unit.Name.ToString());
            Assert.Equal((int)node.Attribute("level"), unit.Level);
        }
        Assert.Contains("Manage Custom Troop", game.Screen); // the behaviour's menus are registered
    }
}
