/*
 * Tests of adding a unit above a selected one and removing it again. AddRoyalGuardAbove selects
 * the parent, chooses Add Upgrade Path and types the new unit's name. The checks cover the loaded
 * CharacterObjects, the upgrade tree, and both the module's troop file and the campaign's own
 * file, including after a save and restart.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using Xunit;

namespace Tests;

public class UpgradePathTests
{
    private static TestGame AddRoyalGuardAbove(string parentTitle, string campaignId = "test")
    {
        var game = TestGame.WithUnit(parentTitle, campaignId);
        game.Choose("Add Upgrade Path");
        game.Type("Royal Guard");
        return game;
    }

    /// <summary>
    /// Returns the ids of a unit node's upgrade targets. The files write these ids with an
    /// NPCCharacter. prefix.
    /// </summary>
    private static string[] Targets(System.Xml.Linq.XElement node) =>
        node.Element("upgrade_targets").Elements("upgrade_target").Select(t => (string)t.Attribute("id")).ToArray();

    [Fact]
    public void AddUpgradePathCreatesTheUnitAboveTheSelectedOneInBothFiles()
    {
        using var game = AddRoyalGuardAbove("Archer T2", "path");
        CharacterObject parent = TestGame.Unit("custom_archer"), unit = TestGame.Unit("custom_royal_guard");
        // Level 21 is 5 above the Archer's 16. The new unit takes the empire culture and the
        // custom face.
        Assert.Equal(("Royal Guard", 21, "empire", "fighter_custom"), (unit.Name.ToString(), unit.Level, unit.Culture.StringId, unit.BodyPropertyRange.StringId));
        foreach (SkillObject skill in Skills.All)
        {
            int before = parent.GetSkillValue(skill);
            // Each skill the parent has above zero is raised by 50, and skills at zero stay at
            // zero.
            Assert.Equal(before > 0 ? before + 50 : 0, unit.GetSkillValue(skill));
        }
        Assert.Equal((1, 1), (unit.BattleEquipments.Count(), unit.CivilianEquipments.Count()));
        // The new unit is added after the parent's existing target and does not replace it.
        Assert.Equal(new[] { "custom_bowman", "custom_royal_guard" }, parent.UpgradeTargets.Select(t => t.StringId));
        foreach (string file in new[] { game.ModuleFile, game.CampaignFile })
        {
            var node = game.Node(file, "custom_royal_guard");
            // In each file, the new node is written right after its parent's node.
            Assert.Equal("custom_archer", (string)((System.Xml.Linq.XElement)node.PreviousNode).Attribute("id"));
            Assert.Equal("21", (string)node.Attribute("level"));
            Assert.Empty(Targets(node));
            Assert.Equal(new[] { "NPCCharacter.custom_bowman", "NPCCharacter.custom_royal_guard" }, Targets(game.Node(file, "custom_archer")));
        }
        game.Choose("Select Unit");
        // The new unit is one tier above its T2 parent.
        Assert.Contains("Royal Guard T3", game.Screen);
        game.Type("cancel", "save", "quit");
        game.Restart();
        Assert.Equal("custom_royal_guard", TestGame.Unit("custom_archer").UpgradeTargets[1].StringId);
        // The sum grows by 150, that is 50 for each of the archer's three nonzero skills, so the
        // raised skills come back from the saved file after the restart.
        Assert.Equal(Skills.All.Sum(TestGame.Unit("custom_archer").GetSkillValue) + 150, Skills.All.Sum(TestGame.Unit("custom_royal_guard").GetSkillValue));
    }

    [Fact]
    public void AUnitAddedAboveTierSixIsTierSeven()
    {
        using var game = AddRoyalGuardAbove("Knight T6");
        game.Choose("Select Unit");
        // Tier 7 is one above the parent's 6. Because the list is sorted by descending tier, the
        // new unit comes first.
        Assert.Contains("  1. Royal Guard T7  [portrait", game.Screen);
    }

    [Fact]
    public void RemoveTroopTakesTheUnitOutOfPartiesTheTreeAndBothFiles()
    {
        using var game = AddRoyalGuardAbove("Knight T6");
        CharacterObject unit = TestGame.Unit("custom_royal_guard");
        // Four are added to the party and two as prisoners, so the removal must clear both
        // rosters.
        PartyBase.MainParty.AddMember(unit, 4);
        PartyBase.MainParty.PrisonRoster.AddToCounts(unit, 2);
        game.Go("Select Unit", "Royal Guard T7", "Remove Troop");
        // Answering 2 keeps the troop and goes back to its details. Answering 1, below, removes
        // it.
        game.Type("2");
        Assert.Contains("Name: Royal Guard", game.Screen);
        Assert.True(PartyBase.MainParty.MemberRoster.Contains(unit));
        game.Choose("Remove Troop");
        game.Type("1");
        Assert.False(PartyBase.MainParty.MemberRoster.Contains(unit));
        Assert.False(PartyBase.MainParty.PrisonRoster.Contains(unit));
        // The knight's only upgrade target was the new unit, so its list is now empty.
        Assert.Empty(TestGame.Unit("custom_noble_knight").UpgradeTargets);
        foreach (string file in new[] { game.ModuleFile, game.CampaignFile })
        {
            Assert.Null(game.Node(file, "custom_royal_guard"));
            Assert.Empty(Targets(game.Node(file, "custom_noble_knight")));
        }
        // Once the unit is gone, no unit details are shown.
        Assert.DoesNotContain("Name:", game.Screen);
    }

    [Fact]
    public void ACoreUnitCannotBeRemoved()
    {
        // A unit from the module's own list can take a new upgrade path but does not offer Remove
        // Troop.
        using var game = TestGame.WithUnit("Knight T6");
        Assert.Contains("Add Upgrade Path", game.Screen);
        Assert.DoesNotContain("Remove Troop", game.Screen);
    }
}
