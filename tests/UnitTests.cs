/*
 * Tests of the per-unit actions under Manage Custom Troop: listing and selecting units, renaming,
 * and changing face, gender and formation group. Each change is checked both on the loaded
 * CharacterObject and in the campaign's troop file. The last test restarts to show that only the
 * campaign that saved its file gets the changes back.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using Xunit;

namespace Tests;

public class UnitTests
{
    [Fact]
    public void SelectUnitListsTheUnitsByTierAndShowsTheChosenOne()
    {
        using var game = new TestGame();
        game.Go("Manage Custom Troop", "Select Unit");
        // Each unit row ends with its tier and a portrait marker. There must be 17 captured tiers,
        // and they must come in descending order.
        var tiers = System.Text.RegularExpressions.Regex.Matches(game.Screen, @" T(\d+)  \[portrait ").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.Equal(17, tiers.Count);
        Assert.Equal(tiers.OrderByDescending(t => t), tiers);
        game.Choose("Archer T2");
        // The detail block is matched as one string, so the order of its lines matters.
        Assert.Contains("Name: Archer\nLevel: 16\nGender: M\nGroup: Ranged\nEquipment Set: -1", game.Screen);
        Assert.Contains("Rename Unit", game.Screen);
    }

    [Fact]
    public void RenameUnit()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        game.Choose("Rename Unit");
        game.Type("Levy");
        Assert.Equal("Levy", TestGame.Unit("custom_recruit").Name.ToString());
        Assert.Equal("Levy", (string)game.Node(game.CampaignFile, "custom_recruit").Attribute("name"));
    }

    [Fact]
    public void ChangeFaceOfTheSelectedUnitOrOfAll()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        // Changing only the selected unit leaves custom_archer on fighter_custom.
        game.Go("Change Face", "Selected Unit", "Sturgia");
        Assert.Equal("fighter_sturgia", TestGame.Unit("custom_recruit").BodyPropertyRange.StringId);
        Assert.Equal("fighter_custom", TestGame.Unit("custom_archer").BodyPropertyRange.StringId);
        // The file stores the template id with a BodyProperty. prefix.
        Assert.Equal("BodyProperty.fighter_sturgia", (string)game.Node(game.CampaignFile, "custom_recruit").Element("face").Element("face_key_template").Attribute("value"));
        // Each culture in this list is applied to all units. The template id is fighter_ followed
        // by the culture name in lower case.
        foreach (string culture in new[] { "Empire", "Aserai", "Vlandia", "Khuzait", "Custom" })
        {
            game.Go("Change Face", "All Unit", culture);
            Assert.All(new[] { "custom_recruit", "custom_archer", "custom_noble_knight" },
                id => Assert.Equal("fighter_" + culture.ToLower(), TestGame.Unit(id).BodyPropertyRange.StringId));
        }
    }

    [Fact]
    public void ChangeGenderTogglesIt()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        // The option toggles, so choosing it a second time must give back male, in memory and in
        // the file.
        game.Choose("Change Gender");
        Assert.True(TestGame.Unit("custom_recruit").IsFemale);
        Assert.Contains("Gender: F", game.Screen);
        Assert.Equal("true", (string)game.Node(game.CampaignFile, "custom_recruit").Attribute("is_female"));
        game.Choose("Change Gender");
        Assert.False(TestGame.Unit("custom_recruit").IsFemale);
        Assert.Equal("false", (string)game.Node(game.CampaignFile, "custom_recruit").Attribute("is_female"));
    }

    [Fact]
    public void ChangeGroupOffersTheFirstFourClasses()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        game.Choose("Change Group");
        // HorseArcher is the fourth and last group offered, right before the number prompt.
        Assert.Contains("  4. HorseArcher\n  (a number", game.Screen);
        game.Choose("HorseArcher");
        CharacterObject unit = TestGame.Unit("custom_recruit");
        Assert.Equal(FormationClass.HorseArcher, unit.DefaultFormationClass);
        // The group number is the value of FormationClass.HorseArcher, which is 3.
        Assert.Equal(3, unit.DefaultFormationGroup);
        Assert.Contains("Group: HorseArcher", game.Screen);
        Assert.Equal("HorseArcher", (string)game.Node(game.CampaignFile, "custom_recruit").Attribute("default_group"));
    }

    [Fact]
    public void ASavedCampaignReplaysItsTroopFileAfterARestartAndANewOneDoesNot()
    {
        using var game = TestGame.WithUnit("Recruit T1", "kept");
        game.Choose("Rename Unit");
        game.Type("Levy");
        game.Go("Change Face", "Selected Unit", "Khuzait");
        // Change Gender flips the unit to female, then Change Group picks Ranged from its submenu.
        game.Go("Change Gender", "Change Group", "Ranged");
        game.Type("save", "quit");
        game.Restart();
        CharacterObject unit = TestGame.Unit("custom_recruit");
        Assert.Equal(("Levy", "fighter_khuzait", true, FormationClass.Ranged), (unit.Name.ToString(), unit.BodyPropertyRange.StringId, unit.IsFemale, unit.DefaultFormationClass));
        // The saved node also carries the unit's equipment roster.
        Assert.NotNull(game.Node(game.CampaignFile, "custom_recruit").Element("Equipments").Element("EquipmentRoster"));

        // A second host on the same folder starts campaign "other", which has no saved troop file,
        // and its output is discarded. The unit is therefore back to its module defaults: Recruit,
        // fighter_custom and male.
        new Game.GameHost(game.Root, TextWriter.Null).Start("other");
        unit = TestGame.Unit("custom_recruit");
        Assert.Equal(("Recruit", "fighter_custom", false), (unit.Name.ToString(), unit.BodyPropertyRange.StringId, unit.IsFemale));
    }
}
