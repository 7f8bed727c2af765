/*
 * Recruitment menu tests, each on a new game whose config sets the recruit multiplier to 5 and the
 * noble multiplier to 10. Recruiting is checked against the main party's roster and the player
 * clan's influence. Transfers turn stacks of the party's ordinary troops into the matching custom
 * units, by a chosen amount or all at once.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using Xunit;

namespace Tests;

public class RecruitmentTests
{
    /// <summary>
    /// Troop count of the unit with this id in the main party's member roster, 0 when the party has
    /// none.
    /// </summary>
    private static int Count(string id) => PartyBase.MainParty.MemberRoster.GetTroopCount(TestGame.Unit(id));

    private static TestGame OpenRecruitment()
    {
        var game = new TestGame(config: new { recruitRecruitCostMultiplier = 5, recruitNobleCostMultiplier = 10 });
        game.Go("Manage Custom Troop", "Recruitment Menu");
        return game;
    }

    [Fact]
    public void RecruitingCostsTheUnitsTierTimesItsMultiplierInInfluence()
    {
        using var game = OpenRecruitment();
        game.Choose("Recruit Recruit");
        // Influence starts at 100. The recruit, tier 1 × 5, costs 5 (100 → 95), and the nobleman,
        // tier 2 × 10, costs 20 (95 → 75).
        Assert.Equal((1, 95f), (Count("custom_recruit"), Clan.PlayerClan.Influence));
        game.Choose("Recruit Noble");
        Assert.Equal((1, 75f), (Count("custom_noble_nobleman"), Clan.PlayerClan.Influence));
    }

    [Fact]
    public void TooLittleInfluenceRecruitsNobody()
    {
        using var game = OpenRecruitment();
        // 19 is one below the nobleman's cost of 20, so the choice is refused and neither the
        // roster nor the influence changes.
        Clan.PlayerClan.Influence = 19;
        Assert.Contains("You do not have enough influence to recruit this unit", game.Choose("Recruit Noble"));
        Assert.Equal((0, 19f), (Count("custom_noble_nobleman"), Clan.PlayerClan.Influence));
    }

    [Fact]
    public void TransferMovesTheChosenAmountOfAStackToItsCustomRecruit()
    {
        using var game = OpenRecruitment();
        game.Choose("Transfer To Custom Recruit");
        Assert.Contains("  1. All x 30\n  2. Empire Recruit x 20  [portrait", game.Screen);
        game.Choose("Empire Noble Youth x 10");
        // The amounts offered for a stack of 10 are All, 1, 5 and 10, followed by a free number
        // prompt.
        Assert.Contains("  1. All\n  2. 1\n  3. 5\n  4. 10\n  (a number", game.Screen);
        Assert.Contains("5 of Empire Noble Youth has transfered to Nobleman", game.Choose("5"));
        Assert.Equal((5, 5), (Count("empire_noble_youth"), Count("custom_noble_nobleman")));
        game.Go("Transfer To Custom Recruit", "Empire Recruit x 20", "All");
        Assert.Equal((0, 20), (Count("empire_recruit"), Count("custom_recruit")));
    }

    [Fact]
    public void AllTransfersEveryCountedStackAndNoCustomUnit()
    {
        using var game = OpenRecruitment();
        game.Choose("Recruit Recruit");
        // All x 30 counts only the 20 Empire Recruits and the 10 Noble Youths. The custom recruit
        // bought just before is left out, so custom_recruit ends at 1 + 20 = 21.
        game.Go("Transfer To Custom Recruit", "All x 30");
        Assert.Equal((0, 0), (Count("empire_recruit"), Count("empire_noble_youth")));
        Assert.Equal((21, 10), (Count("custom_recruit"), Count("custom_noble_nobleman")));
    }
}
