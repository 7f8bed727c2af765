// Stands in for the game: TaleWorlds.Core, only the members the CustomTroop mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public abstract class GameType { }

    public interface IGameStarter { }

    public abstract class GameModel { }

    public class Game
    {
        public static Game Current { get; internal set; }
        public GameType GameType { get; }
        public GameStateManager GameStateManager { get; } = new GameStateManager();

        internal Game(GameType gameType) => GameType = gameType;
    }

    public class GameState { }

    public class GameStateManager
    {
        private readonly Stack<GameState> _states = new Stack<GameState>();

        public T CreateState<T>() where T : GameState, new() => new T();

        /// <summary>
        /// This only pushes the state. The game's PushState also initialises and activates the
        /// state and tells its listeners.
        /// </summary>
        public void PushState(GameState gameState) => _states.Push(gameState);

        internal void PopState() => _states.Pop();

        internal GameState ActiveState => _states.Count > 0 ? _states.Peek() : null;
    }

    public enum FormationClass { Infantry, Ranged, Cavalry, HorseArcher, Skirmisher, HeavyInfantry, LightCavalry, HeavyCavalry }

    public static class FormationClassExtensions
    {
        public static string GetName(this FormationClass formationClass) => formationClass.ToString();
    }

    public class SkillObject : MBObjectBase
    {
        public TextObject Name { get; private set; }

        internal override void Deserialize(MBObjectManager objectManager, XElement node) => Name = new TextObject(node.Attribute("name")?.Value);
    }

    public class ItemObject : MBObjectBase
    {
        public enum ItemTypeEnum { Invalid, Horse, OneHandedWeapon, TwoHandedWeapon, Polearm, Arrows, Bow, Shield, HeadArmor, BodyArmor, LegArmor, HandArmor, Cape, HorseHarness, Goods, Animal, Banner }

        public enum ItemTiers { Tier0, Tier1, Tier2, Tier3, Tier4, Tier5, Tier6 }

        public TextObject Name { get; private set; }
        public int Value { get; private set; }
        public ItemTypeEnum Type { get; private set; }
        public ItemTiers Tier { get; private set; }
        public bool IsCraftedByPlayer { get; private set; }

        internal override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            Name = new TextObject(node.Attribute("name")?.Value);
            Value = (int?)node.Attribute("value") ?? 0;
            Type = (ItemTypeEnum)Enum.Parse(typeof(ItemTypeEnum), node.Attribute("type")?.Value ?? "Invalid");
            Tier = (ItemTiers)((int?)node.Attribute("tier") ?? 0);
            IsCraftedByPlayer = (bool?)node.Attribute("crafted") ?? false;
        }
    }

    public struct EquipmentElement
    {
        public ItemObject Item { get; }

        public EquipmentElement(ItemObject item) => Item = item;
    }

    /// <summary>
    /// Slot positions of an Equipment, named as the game's XML names them.
    /// </summary>
    internal enum EquipmentIndex { Item0, Item1, Item2, Item3, ExtraWeaponSlot, Head, Body, Leg, Gloves, Cape, Horse, HorseHarness }

    public class Equipment
    {
        internal const int SlotCount = 12;
        private readonly EquipmentElement[] _elements = new EquipmentElement[SlotCount];

        public bool IsCivilian { get; }

        public Equipment() : this(false) { }

        public Equipment(bool isCivilian) => IsCivilian = isCivilian;

        public Equipment(Equipment equipment) : this(equipment.IsCivilian) => equipment._elements.CopyTo(_elements, 0);

        public EquipmentElement this[int index]
        {
            get => _elements[index];
            set => _elements[index] = value;
        }

        public Equipment Clone() => new Equipment(this);
    }

    public class MBEquipmentRoster
    {
        private MBList<Equipment> _equipments;

        public MBEquipmentRoster() : this(new MBList<Equipment>()) { }

        internal MBEquipmentRoster(MBList<Equipment> equipments) => _equipments = equipments;

        internal IReadOnlyList<Equipment> AllEquipments => _equipments;
    }

    public class MBCharacterSkills
    {
        public CharacterSkillValues Skills { get; } = new CharacterSkillValues();
    }

    public class CharacterSkillValues
    {
        private readonly Dictionary<SkillObject, int> _values = new Dictionary<SkillObject, int>();

        public void SetPropertyValue(SkillObject skill, int value) => _values[skill] = value;

        internal int GetPropertyValue(SkillObject skill) => _values.TryGetValue(skill, out int value) ? value : 0;
    }

    public class BodyProperties
    {
        internal string Key;

        internal static BodyProperties Read(XElement node) => new BodyProperties { Key = node?.Attribute("key")?.Value };
    }

    public class MBBodyProperty : MBObjectBase
    {
        public BodyProperties BodyPropertyMin { get; private set; }
        public BodyProperties BodyPropertyMax { get; private set; }

        internal override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            BodyPropertyMin = BodyProperties.Read(node.Element("BodyPropertiesMin"));
            BodyPropertyMax = BodyProperties.Read(node.Element("BodyPropertiesMax"));
        }
    }

    public class BasicCharacterObject : MBObjectBase
    {
        private MBEquipmentRoster _equipmentRoster = new MBEquipmentRoster();
        private List<Equipment> _battleEquipments = new List<Equipment>();
        private List<Equipment> _civilianEquipments = new List<Equipment>();

        public TextObject Name { get; private set; } = new TextObject("");
        public bool IsFemale { get; private set; }
        public int Level { get; set; }
        public int Race { get; }
        public int DefaultFormationGroup { get; set; }
        public FormationClass DefaultFormationClass { get; protected set; }
        public MBBodyProperty BodyPropertyRange { get; protected set; }
        internal BodyProperties BodyProperties { get; private set; }

        public virtual IEnumerable<Equipment> AllEquipments => _equipmentRoster.AllEquipments;
        public IEnumerable<Equipment> BattleEquipments => _battleEquipments;
        public IEnumerable<Equipment> CivilianEquipments => _civilianEquipments;

        private void SetName(TextObject name) => Name = name;

        /// <summary>
        /// The group number of a formation class name, or -1 for a name it does not know.
        /// </summary>
        private int FetchDefaultFormationGroup(string innerText) =>
            Enum.TryParse(innerText, true, out FormationClass formationClass) && Enum.IsDefined(typeof(FormationClass), formationClass) ? (int)formationClass : -1;

        /// <summary>
        /// Rebuilds the battle and civilian set lists from the character's equipment roster.
        /// </summary>
        public void InitializeEquipmentsOnLoad(BasicCharacterObject character)
        {
            _battleEquipments = character.AllEquipments.Where(e => !e.IsCivilian).ToList();
            _civilianEquipments = character.AllEquipments.Where(e => e.IsCivilian).ToList();
        }

        public void UpdatePlayerCharacterBodyProperties(BodyProperties properties, int race, bool isFemale)
        {
            // The race argument is ignored and Race keeps its default, whereas the game sets the
            // character's race as well.
            BodyProperties = properties;
            IsFemale = isFemale;
        }

        internal override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            Name = new TextObject(node.Attribute("name")?.Value);
            Level = (int?)node.Attribute("level") ?? 1;
            IsFemale = (bool?)node.Attribute("is_female") ?? false;
            DefaultFormationGroup = Math.Max(0, FetchDefaultFormationGroup(node.Attribute("default_group")?.Value ?? ""));
            DefaultFormationClass = (FormationClass)DefaultFormationGroup;
            BodyPropertyRange = objectManager.ReadObjectReference<MBBodyProperty>(node.Element("face")?.Element("face_key_template")?.Attribute("value"));
            BodyProperties = BodyPropertyRange?.BodyPropertyMin;
            var sets = new MBList<Equipment>();
            foreach (XElement roster in node.Element("Equipments")?.Elements("EquipmentRoster") ?? Enumerable.Empty<XElement>())
            {
                var equipment = new Equipment((bool?)roster.Attribute("civilian") ?? false);
                foreach (XElement element in roster.Elements("equipment"))
                {
                    var slot = (EquipmentIndex)Enum.Parse(typeof(EquipmentIndex), element.Attribute("slot").Value);
                    equipment[(int)slot] = new EquipmentElement(objectManager.ReadObjectReference<ItemObject>(element.Attribute("id")));
                }
                sets.Add(equipment);
            }
            _equipmentRoster = new MBEquipmentRoster(sets);
            InitializeEquipmentsOnLoad(this);
        }
    }

    public class CharacterCode
    {
        internal string Code { get; private set; }

        /// <summary>
        /// Here the code is a plain string of id, sex and body key. The game's code encodes the
        /// character's body, equipment and more, for drawing a portrait.
        /// </summary>
        public static CharacterCode CreateFrom(BasicCharacterObject character) =>
            new CharacterCode { Code = character.StringId + (character.IsFemale ? "/F/" : "/M/") + character.BodyProperties?.Key };
    }

    public class ImageIdentifier
    {
        internal string Id { get; }

        public ImageIdentifier(CharacterCode characterCode) => Id = characterCode.Code;
    }

    public class InquiryElement
    {
        public object Identifier { get; }
        public string Title { get; }
        public ImageIdentifier ImageIdentifier { get; }

        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier)
        {
            Identifier = identifier;
            Title = title;
            ImageIdentifier = imageIdentifier;
        }
    }

    public class MultiSelectionInquiryData
    {
        internal readonly string Title, Description;
        internal readonly List<InquiryElement> Elements;
        internal readonly Action<List<InquiryElement>> AffirmativeAction, NegativeAction;

        /// <summary>
        /// The exit flag, the selection limits, the button texts, the sound path and the search
        /// flag are all dropped. The host therefore takes exactly one element per answer, where the
        /// game lets the player pick between the minimum and maximum counts.
        /// </summary>
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements, bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText, string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction, string soundEventPath = "", bool isSeachAvailable = false)
        {
            Title = titleText;
            Description = descriptionText;
            Elements = inquiryElements;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }
    }

    public static class MBInformationManager
    {
        /// <summary>
        /// The pause flag is ignored; the inquiry is only stored, so that the host can show it and
        /// answer it.
        /// </summary>
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false) => InformationManager.ShownInquiry = data;
    }

    public interface IMarketData
    {
        int GetPrice(ItemObject item, MobileParty tradingParty, bool isSelling, PartyBase merchantParty);

        int GetPrice(EquipmentElement itemRosterElement, MobileParty tradingParty, bool isSelling, PartyBase merchantParty);
    }
}
