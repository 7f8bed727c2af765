/*
 * Drives the Custom Troop equipment menus through TestGame and checks the unit custom_recruit,
 * both as an object and as its node in TestGame's campaign file. Each test starts from a game with
 * that unit made by TestGame.WithUnit, then picks or adds sets by their menu labels. Sets come as
 * battle and civilian pairs, so adding or deleting changes both lists together. The tests compare
 * the twelve slots of the sets, the player's own state around the equipment screen, the item pool
 * settings, and a saved set after Restart.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using Xunit;

namespace Tests;

public class EquipmentTests
{
    /// <summary>
    /// Gives the item ids of slots 0 to 11, with null for an empty slot, so two sets compare slot
    /// by slot; in the commands below, slot 0 is Item0, 6 Body, 7 Leg and 9 Cape.
    /// </summary>
    private static string[] Items(Equipment equipment) => Enumerable.Range(0, 12).Select(i => equipment[i].Item?.StringId).ToArray();

    /// <summary>
    /// Counts the EquipmentRoster entries under custom_recruit whose civilian attribute is "false";
    /// an entry without the attribute is not counted.
    /// </summary>
    private static int BattleSets(TestGame game) =>
        game.Node(game.CampaignFile, "custom_recruit").Element("Equipments").Elements("EquipmentRoster").Count(r => (string)r.Attribute("civilian") == "false");

    [Fact]
    public void SelectEquipmentSetShowsTheSetAndPlusAddsACloneOfTheFirstPair()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        // The screen for set 0 lists only the filled slots: the club in Item0, the tunic in Body
        // and the shoes in Leg.
        game.Go("Select Equipment Set", "0");
        Assert.Contains("Equipment Set: 0\nItem0 : Wooden Club\nBody : Linen Tunic\nLeg : Wrapped Shoes\n", game.Screen);
        // "+" adds a new pair whose battle set holds the same items as set 0, and the campaign
        // file node must show the second battle set as well.
        game.Go("Select Equipment Set", "+");
        CharacterObject unit = TestGame.Unit("custom_recruit");
        Assert.Equal(2, unit.BattleEquipments.Count());
        Assert.Equal(2, unit.CivilianEquipments.Count());
        Assert.Equal(Items(unit.BattleEquipments.First()), Items(unit.BattleEquipments.Last()));
        Assert.Equal(2, BattleSets(game));
        game.Choose("Select Equipment Set");
        // Sets are listed by index and "+" comes last, so with two sets "+" is entry 3.
        Assert.Contains("  1. 0\n  2. 1\n  3. +\n", game.Screen);
    }

    [Fact]
    public void ManageEquipmentEditsTheChosenSetAndGivesThePlayerBackTheirOwn()
    {
        using var game = TestGame.WithUnit("Recruit T1", "equip");
        // Change Gender comes before the set choice so the test can see the player turn female on
        // the equipment screen and male again after done.
        game.Go("Change Gender", "Select Equipment Set", "+", "Select Equipment Set", "1");
        Hero player = Hero.MainHero;
        SkillObject oneHanded = Skills.All.First(s => s.StringId == "OneHanded");
        // These are taken before the screen opens, so the player's own items and the same roster
        // object can be compared after it closes.
        string[] playerBattle = Items(player.BattleEquipment);
        var playerItems = PartyBase.MainParty.ItemRoster;

        game.Choose("Manage Equipment");
        Assert.Contains("  2. Iron Sword x3  180 gold", game.Screen);
        Assert.True(player.IsFemale);
        // On the screen the player has the unit's One Handed value of 20 and an empty item roster;
        // after done, the player's 80 and the original roster come back.
        Assert.Equal(20, player.GetSkillValue(oneHanded));
        Assert.Empty(PartyBase.MainParty.ItemRoster);
        // "equip Item0 2" puts entry 2, the Iron Sword, into slot 0; "unequip Leg" empties slot 7;
        // "equip civ Cape 10" puts entry 10 into slot 9 of the civilian set.
        game.Type("equip Item0 2", "unequip Leg", "equip civ Cape 10", "done");

        CharacterObject unit = TestGame.Unit("custom_recruit");
        // Only set 1 changes: the sword is in slot 0, the tunic stays in slot 6 and slot 7 is
        // empty, while set 0 keeps its club.
        Assert.Equal(new[] { "iron_sword", null, null, null, null, null, "linen_tunic", null, null, null, null, null }, Items(unit.BattleEquipments.ElementAt(1)));
        Assert.Equal("wool_cape", unit.CivilianEquipments.ElementAt(1)[9].Item.StringId);
        Assert.Equal("wooden_club", unit.BattleEquipments.ElementAt(0)[0].Item.StringId);
        // Gold falls by the price of each item equipped, 20000 - 180 for the sword - 75 for the
        // cape, and the shoes that were taken off give nothing back.
        Assert.Equal(20000 - 180 - 75, player.Gold);
        Assert.Equal(playerBattle, Items(player.BattleEquipment));
        Assert.False(player.IsFemale);
        Assert.Equal(80, player.GetSkillValue(oneHanded));
        Assert.Same(playerItems, PartyBase.MainParty.ItemRoster);

        // After save and quit, Restart reloads the unit, so the sword and cape of set 1 must come
        // back from the saved data.
        game.Type("save", "quit");
        game.Restart();
        Assert.Equal("iron_sword", TestGame.Unit("custom_recruit").BattleEquipments.ElementAt(1)[0].Item.StringId);
        Assert.Equal("wool_cape", TestGame.Unit("custom_recruit").CivilianEquipments.ElementAt(1)[9].Item.StringId);
    }

    [Fact]
    public void DeleteEquipmentSetRemovesTheChosenPairAndTheLaterOnesMoveDown()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        // Adds sets 1 and 2, then gives set 2 a sword in slot 0 so it can be told apart after the
        // deletion.
        game.Go("Select Equipment Set", "+", "Select Equipment Set", "+", "Select Equipment Set", "2", "Manage Equipment");
        game.Type("equip Item0 2", "done");
        // Deleting set 1 leaves set 0 and the former set 2, which moves down to index 1 with its
        // sword, and the selection goes back to -1.
        game.Go("Select Equipment Set", "1", "Delete Equipment Set");
        CharacterObject unit = TestGame.Unit("custom_recruit");
        Assert.Equal(2, unit.BattleEquipments.Count());
        Assert.Equal(2, unit.CivilianEquipments.Count());
        Assert.Equal("iron_sword", unit.BattleEquipments.ElementAt(1)[0].Item.StringId);
        Assert.Equal(2, BattleSets(game));
        Assert.Contains("Equipment Set: -1", game.Screen);
    }

    [Fact]
    public void SetZeroCannotBeDeletedAndNoSetCannotBeManaged()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        // With no set selected, Manage Equipment only shows a message and opens no game state.
        Assert.Contains("Please select equipment set to take action", game.Choose("Manage Equipment"));
        Assert.Null(TaleWorlds.Core.Game.Current.GameStateManager.ActiveState);
        game.Go("Select Equipment Set", "0");
        // Set 0 is refused, so the unit keeps its single battle set.
        Assert.Contains("Cannot delete equipment set 0", game.Choose("Delete Equipment Set"));
        Assert.Single(TestGame.Unit("custom_recruit").BattleEquipments);
    }

    [Fact]
    public void TheItemPoolSettingsShapeTheNextEquipmentScreen()
    {
        using var game = TestGame.WithUnit("Recruit T1");
        game.Go("Select Equipment Set", "0", "Manage Equipment");
        // By default the Steel Sword stays out of the pool; the settings shown below reveal that
        // the tier limit starts on and crafted items start off.
        Assert.DoesNotContain("Steel Sword", game.Screen);
        game.Type("done");
        // Turning the tier limit off and crafted items on gives the four values checked next.
        game.Go("Manage Item Pool", "Equipment For Selection Limit By Unit Tier", "Crafted Equipment For Selection");
        Assert.Contains("Item Limit By Unit Tier: False\nNon Crafted Item: True\nCrafted Item: True\nOnly Player Inventory: False", game.Screen);
        game.Go("Leave", "Manage Equipment");
        Assert.Contains("Steel Sword", game.Screen);
        Assert.Contains("Crafted Blade", game.Screen);
        // Grain stays out of this pool but shows up once only the player's inventory is used.
        Assert.DoesNotContain("Grain", game.Screen);
        game.Type("done");
        game.Go("Manage Item Pool", "Non-crafted Equipment For Selection", "Leave", "Manage Equipment");
        // With non-crafted items off, the Crafted Blade is entry 1 and the last item before the
        // Battle section.
        Assert.Contains("  1. Crafted Blade x3  2700 gold\nBattle", game.Screen);
        game.Type("done");
        game.Go("Manage Item Pool", "Only Equipment From Player Inventory For Selection", "Leave", "Manage Equipment");
        // With only the player's inventory, the list holds the player's own goods, Grain among
        // them as entry 5, and leaves out the crafted blade.
        Assert.Contains("  1. Iron Sword x3", game.Screen);
        Assert.Contains("  5. Grain x3", game.Screen);
        Assert.DoesNotContain("Crafted Blade", game.Screen);
    }
}
