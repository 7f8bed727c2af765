/*
 * Prices every item as its base value times the configured upgrade cost multiplier, truncated to
 * an int, for both overloads. Trading party, merchant and buy or sell direction do not affect the
 * result.
 */
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;

namespace CustomTroop.CustomClass
{
    internal class CustomMarketData : IMarketData
    {
        public int GetPrice(ItemObject item, MobileParty tradingParty, bool isSelling, PartyBase merchantParty)
        {
            return (int)(item.Value * SubModule.Config.UpgradeCostMultiplier);
        }

        public int GetPrice(EquipmentElement itemRosterElement, MobileParty tradingParty, bool isSelling, PartyBase merchantParty)
        {
            return (int)(itemRosterElement.Item.Value * SubModule.Config.UpgradeCostMultiplier);
        }
    }
}
