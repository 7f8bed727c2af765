// Stands in for the game: TaleWorlds.CampaignSystem.Inventory and .GameState, only the members the
// CustomTroop mod calls.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem.Inventory
{
    public enum InventoryMode { Default, Trade }

    public class InventoryManager
    {
        public enum InventoryCategoryType { None }

        public delegate void DoneLogicExtrasDelegate();

        private InventoryMode _currentMode;
        private InventoryLogic _inventoryLogic;
        private DoneLogicExtrasDelegate _doneLogicExtrasDelegate;

        public static InventoryManager Instance => Campaign.Current.InventoryManager;

        internal bool IsTrading => _currentMode == InventoryMode.Trade;

        /// <summary>
        /// Runs the done logic it holds, then leaves the inventory screen.
        /// </summary>
        internal void CloseInventoryPresentation()
        {
            _doneLogicExtrasDelegate?.Invoke();
            _doneLogicExtrasDelegate = null;
            _currentMode = InventoryMode.Default;
            Game.Current.GameStateManager.PopState();
        }
    }

    /// <summary>
    /// The battle and civilian sets of the party's heroes when the inventory was opened.
    /// </summary>
    public class PartyEquipment
    {
        public Dictionary<CharacterObject, Equipment[]> CharacterEquipments { get; set; }

        internal PartyEquipment(PartyBase party) =>
            CharacterEquipments = party.MemberRoster.GetTroopRoster().Where(e => e.Character.IsHero)
                .ToDictionary(e => e.Character, e => new[] { new Equipment(e.Character.HeroObject.BattleEquipment), new Equipment(e.Character.HeroObject.CivilianEquipment) });
    }

    public class InventoryLogic
    {
        private PartyEquipment _partyInitialEquipment;

        internal PartyBase MerchantParty { get; }
        internal ItemRoster LeftItemRoster { get; private set; }
        internal MobileParty OwnerParty { get; private set; }
        internal IMarketData MarketData { get; private set; }
        internal TextObject LeftRosterName { get; private set; }

        public CharacterObject InitialEquipmentCharacter { get; private set; }

        public InventoryLogic(PartyBase merchantParty) => MerchantParty = merchantParty;

        /// <summary>
        /// This stub keeps only the item roster, party, character, market data and roster name. It
        /// ignores isTrading, the other flags and the left troop rosters, which the game's logic
        /// uses to set up the screen.
        /// </summary>
        public void Initialize(ItemRoster leftItemRoster, MobileParty party, bool isTrading, bool isSpecialActionsPermitted, CharacterObject initialCharacterOfRightRoster, InventoryManager.InventoryCategoryType merchantItemType, IMarketData marketData, bool useBasePrices, TextObject leftRosterName, TroopRoster leftMemberRoster, TroopRoster leftPrisonRoster)
        {
            LeftItemRoster = leftItemRoster;
            OwnerParty = party;
            InitialEquipmentCharacter = initialCharacterOfRightRoster;
            MarketData = marketData;
            LeftRosterName = leftRosterName;
            _partyInitialEquipment = new PartyEquipment(party.Party);
        }

        /// <summary>
        /// Puts the heroes' equipment back to the initial sets.
        /// </summary>
        public void Reset()
        {
            // Only the heroes' equipment is restored in this stub, unlike the game's reset, which
            // also undoes the item and gold changes made on the screen.
            foreach (var entry in _partyInitialEquipment.CharacterEquipments)
            {
                entry.Key.HeroObject.BattleEquipment = new Equipment(entry.Value[0]);
                entry.Key.HeroObject.CivilianEquipment = new Equipment(entry.Value[1]);
            }
        }

        internal int GetItemPrice(EquipmentElement element) => MarketData.GetPrice(element, OwnerParty, false, MerchantParty);
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class InventoryState : TaleWorlds.Core.GameState
    {
        internal Inventory.InventoryLogic InventoryLogic { get; private set; }

        public void InitializeLogic(Inventory.InventoryLogic inventoryLogic) => InventoryLogic = inventoryLogic;
    }
}
