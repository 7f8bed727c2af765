/*
 * Checks how the keep menu leads into the Custom Troop Menu, using a TestGame that each test
 * disposes when it ends. The option must open the menu, and Leave must return to the keep. Once
 * another hero leads the player's kingdom, the option must be gone, unless the config passed to
 * TestGame sets enableCustomUnitWithoutKingdom.
 */
using TaleWorlds.CampaignSystem;
using Xunit;

namespace Tests;

public class ConsoleTests
{
    [Fact]
    public void TheKeepLeadsToTheCustomTroopMenuAndLeaveGoesBack()
    {
        using var game = new TestGame();
        Assert.StartsWith("== Keep of", game.Screen);
        game.Choose("Manage Custom Troop");
        Assert.StartsWith("== Custom Troop Menu", game.Screen);
        Assert.Contains("Select Unit", game.Screen);
        game.Choose("Leave");
        Assert.StartsWith("== Keep of", game.Screen);
    }

    [Fact]
    public void OnlyAKingdomLeaderOrTheConfigGetsTheMenu()
    {
        using (var game = new TestGame())
        {
            // With a companion as kingdom leader, the player is no longer the leader, so only the
            // config can bring the option back after the keep is entered again.
            Clan.PlayerClan.Kingdom.Leader = Clan.PlayerClan.Companions[0];
            game.Go("Back to town", "Go to the keep");
            Assert.DoesNotContain("Manage Custom Troop", game.Screen);
        }
        using (var game = new TestGame(config: new { enableCustomUnitWithoutKingdom = true }))
        {
            Clan.PlayerClan.Kingdom.Leader = Clan.PlayerClan.Companions[0];
            game.Go("Back to town", "Go to the keep");
            Assert.Contains("Manage Custom Troop", game.Screen);
        }
    }
}
