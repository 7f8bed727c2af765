// Stands in for the game: TaleWorlds.CampaignSystem, only the members the CustomTroop mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
        public static Campaign Current { get; internal set; }
        public string UniqueGameId { get; }
        public CampaignObjectManager CampaignObjectManager { get; } = new CampaignObjectManager();
        public GameModels Models { get; } = new GameModels();

        internal readonly CampaignEvents Events = new CampaignEvents();
        internal readonly InventoryManager InventoryManager = new InventoryManager();
        internal readonly Dictionary<string, GameMenu> Menus = new Dictionary<string, GameMenu>();
        internal readonly Stack<string> MenuHistory = new Stack<string>();
        internal GameMenu CurrentMenu;
        /// <summary>The campaign's clock, in hours since its start.</summary>
        internal double Hours;

        internal Campaign(string uniqueGameId)
        {
            UniqueGameId = uniqueGameId;
            MBTextManager.Variables.Clear();
        }
    }

    public class GameModels
    {
        public DefaultCharacterStatsModel CharacterStatsModel { get; internal set; } = new DefaultCharacterStatsModel();
    }

    public class CampaignObjectManager
    {
        private readonly List<MobileParty> _mobileParties = new List<MobileParty>();

        internal List<MobileParty> MobileParties => _mobileParties;
    }

    public struct CampaignTime
    {
        private readonly double _hours;

        internal CampaignTime(double hours) => _hours = hours;

        public static CampaignTime Now => new CampaignTime(Campaign.Current.Hours);
        public float ElapsedHoursUntilNow => (float)(Campaign.Current.Hours - _hours);
        public float ElapsedDaysUntilNow => ElapsedHoursUntilNow / 24f;
        internal double ToHours => _hours;
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    public class MbEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        /// <summary>
        /// The owner is ignored, so a listener can never be removed. The game keeps the owner so
        /// that the listeners it added can be cleared.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action action) => _listeners.Add(action);

        internal void Invoke() => _listeners.ForEach(l => l());
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();

        public void AddNonSerializedListener(object owner, Action<T> action) => _listeners.Add(action);

        internal void Invoke(T arg) => _listeners.ForEach(l => l(arg));
    }

    /// <summary>
    /// The events of the running campaign; the game fires them.
    /// </summary>
    public class CampaignEvents
    {
        private readonly MbEvent<CampaignGameStarter> _onSessionLaunched = new MbEvent<CampaignGameStarter>();
        private readonly MbEvent _hourlyTick = new MbEvent();
        private readonly MbEvent _onBeforeSave = new MbEvent();

        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => Campaign.Current.Events._onSessionLaunched;
        public static MbEvent HourlyTickEvent => Campaign.Current.Events._hourlyTick;
        public static MbEvent OnBeforeSaveEvent => Campaign.Current.Events._onBeforeSave;
    }

    public class CampaignGameStarter : IGameStarter
    {
        internal readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => Behaviors.Add(campaignBehavior);

        /// <summary>
        /// A model that is not a DefaultCharacterStatsModel is dropped without notice, whereas the
        /// game takes in every model it is given.
        /// </summary>
        public void AddModel(GameModel model)
        {
            if (model is DefaultCharacterStatsModel characterStatsModel)
            {
                Campaign.Current.Models.CharacterStatsModel = characterStatsModel;
            }
        }

        public void AddGameMenu(string menuId, string menuText, GameMenu.OnInitDelegate initDelegate) =>
            Campaign.Current.Menus[menuId] = new GameMenu(menuId, menuText, initDelegate);

        public void AddWaitGameMenu(string idString, string text, GameMenu.OnInitDelegate initDelegate, GameMenuOption.OnConditionDelegate condition, GameMenuOption.OnConsequenceDelegate consequence, GameMenu.OnTickDelegate tick, GameMenu.MenuAndOptionType type) =>
            Campaign.Current.Menus[idString] = new GameMenu(idString, text, initDelegate) { Tick = tick, WaitCondition = condition, WaitConsequence = consequence, Type = type };

        /// <summary>
        /// An index of -1 puts the option last; any other index inserts it at that position.
        /// </summary>
        public void AddGameMenuOption(string menuId, string optionId, string optionText, GameMenuOption.OnConditionDelegate condition, GameMenuOption.OnConsequenceDelegate consequence, bool isLeave = false, int index = -1, bool isRepeatable = false)
        {
            List<GameMenuOption> options = Campaign.Current.Menus[menuId].Options;
            // isLeave and isRepeatable are ignored here. In the game, isLeave marks the option as
            // one that leaves the menu.
            var option = new GameMenuOption(optionId, optionText, condition, consequence);
            options.Insert(index < 0 ? options.Count : Math.Min(index, options.Count), option);
        }
    }

    public class CultureObject : MBObjectBase
    {
        public TextObject Name { get; private set; }
        public bool IsMainCulture { get; private set; }
        public CharacterObject BasicTroop { get; private set; }
        public CharacterObject EliteBasicTroop { get; private set; }

        internal override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            Name = new TextObject(node.Attribute("name")?.Value);
            IsMainCulture = (bool?)node.Attribute("is_main_culture") ?? false;
            BasicTroop = objectManager.ReadObjectReference<CharacterObject>(node.Attribute("basic_troop"));
            EliteBasicTroop = objectManager.ReadObjectReference<CharacterObject>(node.Attribute("elite_basic_troop"));
        }
    }

    public class CharacterObject : BasicCharacterObject
    {
        private MBCharacterSkills DefaultCharacterSkills = new MBCharacterSkills();
        private MBCharacterSkills CharacterSkills;

        public CultureObject Culture { get; set; }
        public CharacterObject[] UpgradeTargets { get; private set; } = new CharacterObject[0];
        public bool IsBasicTroop { get; private set; }
        public Hero HeroObject { get; internal set; }
        public bool IsHero => HeroObject != null;
        public bool IsPlayerCharacter => IsHero && HeroObject == Hero.MainHero;

        /// <summary>
        /// One tier every five levels above level 6, from 1 up to the campaign model's cap.
        /// </summary>
        public int Tier => Math.Min(Campaign.Current.Models.CharacterStatsModel.MaxCharacterTier, Math.Max(1, (Level - 6) / 5));

        /// <summary>
        /// A hero wears the hero's own battle and civilian sets.
        /// </summary>
        public override IEnumerable<Equipment> AllEquipments => IsHero ? new[] { HeroObject.BattleEquipment, HeroObject.CivilianEquipment } : base.AllEquipments;

        public int GetSkillValue(SkillObject skill) => DefaultCharacterSkills.Skills.GetPropertyValue(skill);

        internal void SetSkillValue(SkillObject skill, int value) => DefaultCharacterSkills.Skills.SetPropertyValue(skill, value);

        internal override void Deserialize(MBObjectManager objectManager, XElement node)
        {
            base.Deserialize(objectManager, node);
            Culture = objectManager.ReadObjectReference<CultureObject>(node.Attribute("culture"));
            IsBasicTroop = (bool?)node.Attribute("is_basic_troop") ?? false;
            foreach (XElement skill in node.Element("skills")?.Elements("skill") ?? Enumerable.Empty<XElement>())
            {
                SetSkillValue(objectManager.GetObject<SkillObject>(skill.Attribute("id").Value), (int)skill.Attribute("value"));
            }
            UpgradeTargets = (node.Element("upgrade_targets")?.Elements("upgrade_target") ?? Enumerable.Empty<XElement>())
                .Select(t => objectManager.ReadObjectReference<CharacterObject>(t.Attribute("id"))).ToArray();
        }
    }

    public class Hero : MBObjectBase
    {
        /// <summary>
        /// This has only two states, whereas the game's enum has more, such as Dead and Prisoner.
        /// Because Active is the first value, a new hero's state here is Active.
        /// </summary>
        public enum CharacterStates { Active, Disabled }

        public static Hero MainHero { get; internal set; }
        public CharacterObject CharacterObject { get; }
        public TextObject Name => CharacterObject.Name;
        public bool IsFemale => CharacterObject.IsFemale;
        public bool IsAlive { get; internal set; } = true;
        public object Issue { get; internal set; }
        public CharacterStates HeroState { get; private set; }
        public Equipment BattleEquipment { get; internal set; }
        public Equipment CivilianEquipment { get; internal set; }
        public int Gold { get; internal set; }

        /// <summary>
        /// The clan's companions that are in the main party now.
        /// </summary>
        public IEnumerable<Hero> CompanionsInParty => Clan.PlayerClan.Companions.Where(c => PartyBase.MainParty.MemberRoster.Contains(c.CharacterObject));

        internal Hero(CharacterObject characterObject)
        {
            StringId = characterObject.StringId;
            CharacterObject = characterObject;
            characterObject.HeroObject = this;
            BattleEquipment = new Equipment(characterObject.BattleEquipments.FirstOrDefault() ?? new Equipment());
            CivilianEquipment = new Equipment(characterObject.CivilianEquipments.FirstOrDefault() ?? new Equipment(true));
        }

        public int GetSkillValue(SkillObject skill) => CharacterObject.GetSkillValue(skill);

        public void SetSkillValue(SkillObject skill, int value) => CharacterObject.SetSkillValue(skill, value);

        public void UpdatePlayerGender(bool isFemale) => CharacterObject.UpdatePlayerCharacterBodyProperties(CharacterObject.BodyProperties, CharacterObject.Race, isFemale);

        public void ChangeState(CharacterStates newState) => HeroState = newState;
    }

    public class Kingdom
    {
        public Hero Leader { get; internal set; }
    }

    public class Clan
    {
        public static Clan PlayerClan { get; internal set; }
        public float Influence { get; set; }
        public Kingdom Kingdom { get; internal set; }
        public List<Hero> Companions { get; } = new List<Hero>();
    }
}

namespace TaleWorlds.CampaignSystem.Extensions
{
    public static class Skills
    {
        public static IEnumerable<SkillObject> All => MBObjectManager.Instance.GetObjectTypeList<SkillObject>();
    }

    public static class Items
    {
        public static IEnumerable<ItemObject> All => MBObjectManager.Instance.GetObjectTypeList<ItemObject>();
    }
}

namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class DefaultCharacterStatsModel : GameModel
    {
        public virtual int MaxCharacterTier => 6;
    }
}

namespace TaleWorlds.CampaignSystem.Settlements
{
    public class Settlement : MBObjectBase
    {
        public static Settlement CurrentSettlement { get; internal set; }
        public TextObject Name { get; internal set; }
        public Clan OwnerClan { get; internal set; }
        public bool IsTown { get; internal set; }
        public bool IsCastle { get; internal set; }
    }
}
