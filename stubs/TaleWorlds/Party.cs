// Stands in for the game: TaleWorlds.CampaignSystem.Party and .Roster, only the members the
// CustomTroop mod calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem.Party
{
    public class PartyBase
    {
        public static PartyBase MainParty => MobileParty.MainParty.Party;
        public TroopRoster MemberRoster { get; } = new TroopRoster();
        public TroopRoster PrisonRoster { get; } = new TroopRoster();
        public ItemRoster ItemRoster { get; private set; } = new ItemRoster();

        public void AddMember(CharacterObject character, int count) => MemberRoster.AddToCounts(character, count);

        public void AddElementToMemberRoster(CharacterObject element, int numberToAdd) => MemberRoster.AddToCounts(element, numberToAdd);
    }

    public class MobileParty
    {
        public static MobileParty MainParty { get; internal set; }
        public PartyBase Party { get; } = new PartyBase();
    }
}

namespace TaleWorlds.CampaignSystem.Roster
{
    /// <summary>
    /// A stack here holds only a character and a count, unlike the game's roster elements, which
    /// also keep the wounded number and experience.
    /// </summary>
    public struct TroopRosterElement
    {
        public CharacterObject Character { get; }
        public int Number { get; }

        internal TroopRosterElement(CharacterObject character, int number)
        {
            Character = character;
            Number = number;
        }
    }

    /// <summary>
    /// Counts troops a stack per character; a stack that falls to 0 is gone.
    /// </summary>
    public class TroopRoster
    {
        private readonly List<TroopRosterElement> _elements = new List<TroopRosterElement>();

        public List<TroopRosterElement> GetTroopRoster() => new List<TroopRosterElement>(_elements);

        public bool Contains(CharacterObject character) => _elements.Any(e => e.Character == character);

        public int GetTroopCount(CharacterObject character) => _elements.FirstOrDefault(e => e.Character == character).Number;

        public void RemoveTroop(CharacterObject troop, int numberToRemove = 1) => AddToCounts(troop, -numberToRemove);

        internal void AddToCounts(CharacterObject character, int count)
        {
            int index = _elements.FindIndex(e => e.Character == character);
            int number = (index < 0 ? 0 : _elements[index].Number) + count;
            if (index < 0)
            {
                if (number > 0) _elements.Add(new TroopRosterElement(character, number));
            }
            else if (number > 0) _elements[index] = new TroopRosterElement(character, number);
            else _elements.RemoveAt(index);
        }

        internal void Clear() => _elements.Clear();
    }

    public struct ItemRosterElement
    {
        public EquipmentElement EquipmentElement { get; }
        public int Amount { get; }

        internal ItemRosterElement(EquipmentElement equipmentElement, int amount)
        {
            EquipmentElement = equipmentElement;
            Amount = amount;
        }
    }

    public class ItemRoster : IEnumerable<ItemRosterElement>
    {
        private readonly List<ItemRosterElement> _elements = new List<ItemRosterElement>();

        public void AddToCounts(ItemObject item, int number)
        {
            int index = _elements.FindIndex(e => e.EquipmentElement.Item == item);
            int amount = (index < 0 ? 0 : _elements[index].Amount) + number;
            if (index >= 0) _elements.RemoveAt(index);
            if (amount > 0) _elements.Insert(index < 0 ? _elements.Count : index, new ItemRosterElement(new EquipmentElement(item), amount));
        }

        public IEnumerator<ItemRosterElement> GetEnumerator() => _elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
