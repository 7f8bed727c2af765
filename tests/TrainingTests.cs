/*
 * Training tests. Each selects a unit, picks a trainer and a method, then passes hours with wait
 * commands. The method's tier sets the gain per whole day: 1 for Short, 2 for Medium and 3 for
 * Long. The gain is capped by the trainer's own skill. The player trains inside a wait menu, while
 * a companion leaves the party until the days run out, and both kinds of training must survive a
 * save and restart.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using Xunit;

namespace Tests;

public class TrainingTests
{
    /// <summary>
    /// Reads a unit's skill by the skill's string id, such as OneHanded or Bow.
    /// </summary>
    private static int Skill(string unitId, string skillId) => TestGame.Unit(unitId).GetSkillValue(Skills.All.First(s => s.StringId == skillId));

    private static TestGame Train(string unitTitle, string trainer, string method, string campaignId = "test", object config = null)
    {
        // A config passed in replaces this whole default rather than merging with it, so a caller
        // that needs a train time must set that time itself.
        var game = TestGame.WithUnit(unitTitle, campaignId, config ?? new { trainTimeShort = 3, trainTimeMedium = 7, trainTimeLong = 14 });
        game.Go("Train Unit", trainer, method);
        return game;
    }

    [Fact]
    public void ThePlayerTrainsInTheWaitMenuAndTheSkillsAreSaved()
    {
        using var game = Train("Recruit T1", "Player", "Short: 3 Days");
        Assert.Contains("== Training Unit\nProgress: 0%\n  1. Stop Training", game.Screen);
        // Short is 3 days, or 72 hours, so 36 hours show 50% and another 36 end the training.
        game.Type("wait 36");
        Assert.Contains("Progress: 50%", game.Screen);
        string report = game.Type("wait 36");
        // 3 days × tier 1 gives +3 on a One Handed of 20. Two Handed is still listed in the report
        // even with no gain.
        Assert.Contains("Skill Learned From Trainer For 3 Day(s)\nOne Handed: 20 -> 23 ( +3 )\nTwo Handed: 0 -> 0 ( +0 )\n", report);
        Assert.StartsWith("== Custom Troop Menu", game.Screen);
        Assert.Equal(23, Skill("custom_recruit", "OneHanded"));
        game.Type("save");
        // The Bow gain of 3 is read from the saved campaign file, not from the loaded unit.
        var skill = game.Node(game.CampaignFile, "custom_recruit").Element("skills").Elements("skill").Single(s => (string)s.Attribute("id") == "Bow");
        Assert.Equal("3", (string)skill.Attribute("value"));
    }

    [Fact]
    public void ThePlayersTrainingGoesOnAfterASaveAndEndsOnlyInTheWaitMenu()
    {
        using var game = Train("Recruit T1", "Player", "Short: 3 Days", "resumed");
        // 12 hours before the save plus 59 after the restart leave the run at 71 of its 72 hours.
        game.Type("wait 12", "save", "quit");
        game.Restart();
        game.Type("wait 59");
        // The game may fire the hourly event before the wait menu's tick.
        Campaign.Current.Hours += 1;
        CampaignEvents.HourlyTickEvent.Invoke();
        // The report shows the full +3, so the 12 hours spent before the restart count toward the
        // 72.
        Assert.Contains("One Handed: 20 -> 23 ( +3 )", game.Type("wait 1"));
        // After training ends, the player appears in the roster exactly once.
        Assert.Equal(1, PartyBase.MainParty.MemberRoster.GetTroopRoster().Single(e => e.Character == Hero.MainHero.CharacterObject).Number);
        Assert.StartsWith("== Custom Troop Menu", game.Screen);
    }

    [Theory]
    [InlineData("Short: 3 Days", 21)]
    [InlineData("Medium: 7 Days", 22)]
    [InlineData("Long: 14 Days", 23)]
    public void StoppingGivesWholeDaysTimesTheMethodsTier(string method, int oneHanded)
    {
        // 47 hours make one whole day, so the gain is 1 × the method's tier. From a One Handed of
        // 20 that gives 21 for Short, 22 for Medium and 23 for Long.
        using var game = Train("Recruit T1", "Player", method);
        game.Type("wait 47");
        game.Choose("Stop Training");
        Assert.Equal(oneHanded, Skill("custom_recruit", "OneHanded"));
        Assert.StartsWith("== Custom Troop Menu", game.Screen);
    }

    [Fact]
    public void TheGainStopsAtTheTrainersSkillAndSkipsWhereTheUnitIsAbove()
    {
        using var game = Train("Knight T6", "Player", "Long: 14 Days");
        // 336 hours are the full 14 days.
        game.Type("wait 336");
        // One Handed stays at 160, above the player's 80 checked below, so it is skipped. The Bow
        // and Two Handed values rest on the cap at the player's own skills.
        Assert.Equal((30, 160, 0), (Skill("custom_noble_knight", "Bow"), Skill("custom_noble_knight", "OneHanded"), Skill("custom_noble_knight", "TwoHanded")));
        Assert.Equal(80, Hero.MainHero.GetSkillValue(Skills.All.First(s => s.StringId == "OneHanded")));
    }

    [Fact]
    public void ACompanionTrainsAwayFromThePartyAcrossASaveAndComesBack()
    {
        using var game = Train("Recruit T1", "Ira", "Medium: 7 Days", "away");
        Hero ira = Clan.PlayerClan.Companions[0];
        // While training, the companion is out of the main party and disabled.
        Assert.Equal((false, Hero.CharacterStates.Disabled), (PartyBase.MainParty.MemberRoster.Contains(ira.CharacterObject), ira.HeroState));
        game.Type("wait 30", "save", "quit");
        game.Restart();
        ira = Clan.PlayerClan.Companions[0];
        Assert.Equal((false, Hero.CharacterStates.Disabled), (PartyBase.MainParty.MemberRoster.Contains(ira.CharacterObject), ira.HeroState));
        game.Go("Select Unit", "Recruit T1");
        // Medium is 7 × 24 = 168 hours. After 30 hours, 138 are left, which shows as 5 whole days.
        Assert.Contains("Training slot is used. Time left: 5", game.Choose("Train Unit"));
        Assert.DoesNotContain("Ira is back", game.Type("wait 137"));
        // The companion returns at hour 168, one hour after the 167 waited so far.
        Assert.Contains("The training is done. Ira is back", game.Type("wait 1"));
        Assert.Equal((true, Hero.CharacterStates.Active), (PartyBase.MainParty.MemberRoster.Contains(ira.CharacterObject), ira.HeroState));
        // 7 days × tier 2 = +14 on the starting 20.
        Assert.Equal(34, Skill("custom_recruit", "OneHanded"));
    }

    [Fact]
    public void TrainingDebugEndsEveryTrainingEachHour()
    {
        // Companions[1] is the trainer picked here. trainTimeShort is repeated because this config
        // replaces the defaults.
        using var game = Train("Recruit T1", "Bors", "Short: 3 Days", config: new { enableTrainingDebug = true, trainTimeShort = 3 });
        game.Type("wait 1");
        // After one hour, the debug setting has ended the training, so the companion is back and
        // the slot is free.
        Assert.Equal(Hero.CharacterStates.Active, Clan.PlayerClan.Companions[1].HeroState);
        Assert.DoesNotContain("Training slot is used", game.Choose("Train Unit"));
    }
}
