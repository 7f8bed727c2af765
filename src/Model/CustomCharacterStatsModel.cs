/*
 * Raises the maximum troop tier to 10 and keeps all other default character stat rules.
 */
using TaleWorlds.CampaignSystem.GameComponents;

namespace CustomTroop.Model
{
    internal class CustomCharacterStatsModel : DefaultCharacterStatsModel
    {
        public override int MaxCharacterTier => 10;
    }

}
