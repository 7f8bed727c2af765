// Stands in for the game: loads the module, starts or loads a campaign in a small world, and plays
// it on a text console (menus, inquiries, the inventory screen, time and saves).
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace Game;

/// <summary>
/// The game around the module. gameRoot holds Modules/ (the built module) and Saves/.
/// </summary>
public sealed class GameHost(string gameRoot, TextWriter output)
{
    private const string CultureId = "empire";
    private readonly List<MBSubModuleBase> _subModules = new();
    private CampaignGameStarter _starter;

    /// <summary>
    /// Loads each module's assembly into a load context of its own, so a game started again in
    /// the same process starts the module afresh; Assembly.Location is the module's file.
    /// </summary>
    private sealed class ModuleLoadContext(string folder) : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(folder, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    private string SavePath(string campaignId) => Path.Combine(gameRoot, "Saves", campaignId + ".json");

    public void Start(string campaignId = null)
    {
        InformationManager.Output = output.WriteLine;
        InformationManager.HideInquiry();
        var objectManager = MBObjectManager.Instance = new MBObjectManager();
        // Only this one module is read, and only the SubModules and Xmls entries of its
        // SubModule.xml; the game reads every enabled module.
        string moduleFolder = Path.Combine(gameRoot, "Modules", "CustomTroop");
        XElement manifest = XDocument.Load(Path.Combine(moduleFolder, "SubModule.xml")).Root;
        foreach (XElement subModule in manifest.Element("SubModules").Elements("SubModule"))
        {
            string binFolder = Path.Combine(moduleFolder, "bin", "Win64_Shipping_Client");
            Assembly assembly = new ModuleLoadContext(binFolder).LoadFromAssemblyPath(Path.Combine(binFolder, subModule.Element("DLLName").Attribute("value").Value));
            var instance = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value), true);
            instance.Load();
            _subModules.Add(instance);
        }
        objectManager.LoadXml(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "World.xml")));
        foreach (XElement node in manifest.Element("Xmls").Elements("XmlNode"))
        {
            objectManager.LoadXml(XDocument.Load(Path.Combine(moduleFolder, "ModuleData", node.Element("XmlName").Attribute("path").Value + ".xml")));
        }

        JsonObject save = campaignId != null && File.Exists(SavePath(campaignId)) ? JsonNode.Parse(File.ReadAllText(SavePath(campaignId))).AsObject() : null;
        var campaign = Campaign.Current = new Campaign(campaignId ?? Guid.NewGuid().ToString("N"));
        TaleWorlds.Core.Game.Current = new TaleWorlds.Core.Game(campaign);
        CreateWorld(objectManager);
        _starter = new CampaignGameStarter();
        AddGameMenus(_starter);
        _subModules.ForEach(m => m.StartGame(TaleWorlds.Core.Game.Current, _starter));
        _starter.Behaviors.ForEach(b => b.RegisterEvents());
        if (save != null)
        {
            Load(save);
        }
        CampaignEvents.OnSessionLaunchedEvent.Invoke(_starter);
        // A new game starts in the keep; a saved one goes back to the menus it was saved in.
        foreach (JsonNode menu in save?["menus"]?.AsArray() ?? new JsonArray("town_keep"))
        {
            GameMenu.SwitchToMenu((string)menu);
        }
        Show();
    }

    /// <summary>
    /// The player's clan rules a kingdom and owns a town; the main party holds the player, two
    /// companions and stacks of a culture's basic and elite basic troops.
    /// </summary>
    private static void CreateWorld(MBObjectManager objectManager)
    {
        Hero NewHero(string id) => (Hero)objectManager.RegisterObject(new Hero(objectManager.GetObject<CharacterObject>(id)));
        Hero player = Hero.MainHero = NewHero("main_hero");
        player.Gold = 20000;
        var clan = Clan.PlayerClan = new Clan { Influence = 100, Kingdom = new Kingdom { Leader = player } };
        clan.Companions.Add(NewHero("companion_ira"));
        clan.Companions.Add(NewHero("companion_bors"));
        var mainParty = MobileParty.MainParty = new MobileParty();
        Campaign.Current.CampaignObjectManager.MobileParties.Add(mainParty);
        PartyBase party = mainParty.Party;
        party.AddMember(player.CharacterObject, 1);
        clan.Companions.ForEach(c => party.AddMember(c.CharacterObject, 1));
        CultureObject culture = objectManager.GetObject<CultureObject>(CultureId);
        party.AddMember(culture.BasicTroop, 20);
        party.AddMember(culture.EliteBasicTroop, 10);
        foreach (string item in new[] { "iron_sword", "spear", "hunting_bow", "nasal_helmet", "grain" })
        {
            party.ItemRoster.AddToCounts(objectManager.GetObject<ItemObject>(item), 2);
        }
        Settlement.CurrentSettlement = new Settlement { StringId = "town_player", Name = new TextObject("Marunath"), IsTown = true, OwnerClan = clan };
    }

    /// <summary>
    /// The game's own menus of the settlement, which the module adds its options to.
    /// </summary>
    private static void AddGameMenus(CampaignGameStarter starter)
    {
        starter.AddGameMenu("town", "Town of " + Settlement.CurrentSettlement.Name, null);
        starter.AddGameMenuOption("town", "town_go_to_keep", "Go to the keep", null, _ => GameMenu.SwitchToMenu("town_keep"));
        starter.AddGameMenu("town_keep", "Keep of " + Settlement.CurrentSettlement.Name, null);
        starter.AddGameMenuOption("town_keep", "town_keep_leave", "Back to town", null, _ => GameMenu.SwitchToMenu("town"));
        starter.AddGameMenu("castle", "Castle", null);
        starter.AddGameMenuOption("castle", "castle_leave", "Leave", null, _ => GameMenu.ExitToLast());
    }

    /// <summary>
    /// Takes one typed line; false once the player quits.
    /// </summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (InformationManager.ShownInquiry is TextInquiryData textInquiry)
        {
            InformationManager.HideInquiry();
            textInquiry.AffirmativeAction?.Invoke(line);
        }
        else if (line == "quit")
        {
            return false;
        }
        else if (line == "save")
        {
            Save();
        }
        else if (words.Length == 2 && words[0] == "wait" && int.TryParse(words[1], out int hours))
        {
            Wait(hours);
        }
        else if (InformationManager.ShownInquiry != null)
        {
            Answer(line);
        }
        else if (TaleWorlds.Core.Game.Current.GameStateManager.ActiveState is InventoryState inventory)
        {
            UseInventory(inventory.InventoryLogic, words);
        }
        else
        {
            ChooseOption(line);
        }
        Show();
        return true;
    }

    private void Answer(string line)
    {
        object inquiry = InformationManager.ShownInquiry;
        int.TryParse(line, out int choice);
        if (inquiry is MultiSelectionInquiryData multi)
        {
            if (line == "cancel")
            {
                InformationManager.HideInquiry();
                multi.NegativeAction?.Invoke(new List<InquiryElement>());
            }
            else if (choice >= 1 && choice <= multi.Elements.Count)
            {
                InformationManager.HideInquiry();
                multi.AffirmativeAction?.Invoke(new List<InquiryElement> { multi.Elements[choice - 1] });
            }
        }
        else if (inquiry is InquiryData data && (choice == 1 || choice == 2))
        {
            InformationManager.HideInquiry();
            (choice == 1 ? data.AffirmativeAction : data.NegativeAction)?.Invoke();
        }
    }

    private static List<GameMenuOption> ShownOptions(GameMenu menu) =>
        menu.Options.Where(o => o.Condition == null || o.Condition(new MenuCallbackArgs(menu))).ToList();

    private void ChooseOption(string line)
    {
        GameMenu menu = Campaign.Current.CurrentMenu;
        List<GameMenuOption> options = ShownOptions(menu);
        if (int.TryParse(line, out int choice) && choice >= 1 && choice <= options.Count)
        {
            options[choice - 1].Consequence?.Invoke(new MenuCallbackArgs(menu));
        }
        else
        {
            output.WriteLine("Type an option's number, wait H, save or quit.");
        }
    }

    /// <summary>
    /// Buying from the left roster costs its price in trade mode; the item goes on the shown hero.
    /// </summary>
    private void UseInventory(InventoryLogic logic, string[] words)
    {
        Hero hero = logic.InitialEquipmentCharacter.HeroObject;
        if (words.Length == 1 && words[0] == "done")
        {
            InventoryManager.Instance.CloseInventoryPresentation();
            return;
        }
        bool civilian = words.Length > 1 && words[1] == "civ";
        string[] rest = words.Skip(civilian ? 2 : 1).ToArray();
        Equipment equipment = civilian ? hero.CivilianEquipment : hero.BattleEquipment;
        if (rest.Length == 0 || !Enum.TryParse(rest[0], true, out EquipmentIndex slot) || slot == EquipmentIndex.ExtraWeaponSlot)
        {
            output.WriteLine("Type equip [civ] SLOT N, unequip [civ] SLOT or done.");
        }
        else if (words[0] == "unequip" && rest.Length == 1)
        {
            // The removed item is simply dropped here, whereas the game's inventory puts an
            // unequipped item back into a roster.
            equipment[(int)slot] = default;
        }
        else if (words[0] == "equip" && rest.Length == 2 && int.TryParse(rest[1], out int n) && n >= 1 && n <= logic.LeftItemRoster.Count())
        {
            EquipmentElement element = logic.LeftItemRoster.ElementAt(n - 1).EquipmentElement;
            int price = InventoryManager.Instance.IsTrading ? logic.GetItemPrice(element) : 0;
            if (Hero.MainHero.Gold < price)
            {
                output.WriteLine("You do not have enough gold.");
                return;
            }
            Hero.MainHero.Gold -= price;
            logic.LeftItemRoster.AddToCounts(element.Item, -1);
            // Any item goes into any slot here, and whatever the slot held is overwritten. The
            // game only accepts an item that suits the slot, and returns the replaced item to a
            // roster.
            equipment[(int)slot] = element;
        }
        else
        {
            output.WriteLine("Type equip [civ] SLOT N, unequip [civ] SLOT or done.");
        }
    }

    /// <summary>
    /// Each hour: the wait menu's tick while its condition holds and, once its progress reaches 1,
    /// its consequence; then the hourly campaign event.
    /// </summary>
    private void Wait(int hours)
    {
        for (int i = 0; i < hours; i++)
        {
            Campaign.Current.Hours += 1;
            GameMenu menu = Campaign.Current.CurrentMenu;
            var args = new MenuCallbackArgs(menu);
            if (menu.Tick != null && menu.WaitCondition?.Invoke(args) != false)
            {
                menu.Tick(args, new CampaignTime(1));
                if (menu.Progress >= 1f) menu.WaitConsequence?.Invoke(args);
            }
            CampaignEvents.HourlyTickEvent.Invoke();
        }
    }

    private void Save()
    {
        // Only the id, the hours, influence, gold, the member roster, hero states, the menu trail
        // and each behaviour's SyncData values are written. The game's own save keeps the whole
        // campaign, including item rosters and equipment, so here those start again as CreateWorld
        // made them.
        CampaignEvents.OnBeforeSaveEvent.Invoke();
        var behaviors = new JsonObject();
        foreach (CampaignBehaviorBase behavior in _starter.Behaviors)
        {
            var values = new JsonObject();
            behavior.SyncData(new SaveStore(values, false));
            behaviors[behavior.GetType().FullName] = values;
        }
        var roster = new JsonObject();
        PartyBase.MainParty.MemberRoster.GetTroopRoster().ForEach(e => roster[e.Character.StringId] = e.Number);
        var heroes = new JsonObject();
        MBObjectManager.Instance.GetObjectTypeList<Hero>().ForEach(h => heroes[h.StringId] = h.HeroState.ToString());
        var save = new JsonObject
        {
            ["id"] = Campaign.Current.UniqueGameId,
            ["hours"] = Campaign.Current.Hours,
            ["influence"] = Clan.PlayerClan.Influence,
            ["gold"] = Hero.MainHero.Gold,
            ["roster"] = roster,
            ["menus"] = new JsonArray(Campaign.Current.MenuHistory.Reverse().Append(Campaign.Current.CurrentMenu.Id).Select(id => (JsonNode)id).ToArray()),
            ["heroes"] = heroes,
            ["behaviors"] = behaviors
        };
        Directory.CreateDirectory(Path.Combine(gameRoot, "Saves"));
        File.WriteAllText(SavePath(Campaign.Current.UniqueGameId), save.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        output.WriteLine("Saved campaign " + Campaign.Current.UniqueGameId);
    }

    private void Load(JsonObject save)
    {
        Campaign.Current.Hours = (double)save["hours"];
        Clan.PlayerClan.Influence = (float)save["influence"];
        Hero.MainHero.Gold = (int)save["gold"];
        PartyBase.MainParty.MemberRoster.Clear();
        foreach (var (id, count) in save["roster"].AsObject())
        {
            PartyBase.MainParty.AddMember(MBObjectManager.Instance.GetObject<CharacterObject>(id), (int)count);
        }
        foreach (var (id, state) in save["heroes"].AsObject())
        {
            MBObjectManager.Instance.GetObject<Hero>(id).ChangeState(Enum.Parse<Hero.CharacterStates>((string)state));
        }
        foreach (CampaignBehaviorBase behavior in _starter.Behaviors)
        {
            if (save["behaviors"][behavior.GetType().FullName] is JsonObject values)
            {
                behavior.SyncData(new SaveStore(values, true));
            }
        }
    }

    /// <summary>
    /// Shows the open inquiry, else the inventory screen, else the current menu.
    /// </summary>
    public void Show()
    {
        switch (InformationManager.ShownInquiry)
        {
            case MultiSelectionInquiryData multi:
                output.WriteLine($"== {multi.Title}: {multi.Description}");
                for (int i = 0; i < multi.Elements.Count; i++)
                {
                    InquiryElement element = multi.Elements[i];
                    output.WriteLine($"  {i + 1}. {element.Title}" + (element.ImageIdentifier == null ? "" : $"  [portrait {element.ImageIdentifier.Id}]"));
                }
                output.WriteLine("  (a number, or cancel)");
                return;
            case InquiryData data:
                output.WriteLine($"== {data.Title}: {data.Text}\n  1. {data.AffirmativeText}\n  2. {data.NegativeText}");
                return;
            case TextInquiryData text:
                output.WriteLine($"== {text.Title}: {text.Text}\n  (type the text)");
                return;
        }
        if (TaleWorlds.Core.Game.Current.GameStateManager.ActiveState is InventoryState inventory)
        {
            ShowInventory(inventory.InventoryLogic);
            return;
        }
        GameMenu menu = Campaign.Current.CurrentMenu;
        output.WriteLine("== " + new TextObject(menu.Text));
        if (menu.Type == GameMenu.MenuAndOptionType.WaitMenuShowOnlyProgressOption)
        {
            output.WriteLine($"Progress: {(int)(Math.Min(1f, menu.Progress) * 100)}%");
        }
        List<GameMenuOption> options = ShownOptions(menu);
        for (int i = 0; i < options.Count; i++)
        {
            output.WriteLine($"  {i + 1}. {new TextObject(options[i].Text)}");
        }
    }

    private void ShowInventory(InventoryLogic logic)
    {
        Hero hero = logic.InitialEquipmentCharacter.HeroObject;
        output.WriteLine($"== Inventory: {logic.LeftRosterName}   (gold {Hero.MainHero.Gold})");
        int n = 1;
        foreach (var element in logic.LeftItemRoster)
        {
            output.WriteLine($"  {n++}. {element.EquipmentElement.Item.Name} x{element.Amount}  {logic.GetItemPrice(element.EquipmentElement)} gold");
        }
        foreach (var (title, equipment) in new[] { ("Battle", hero.BattleEquipment), ("Civilian", hero.CivilianEquipment) })
        {
            output.WriteLine(title + " equipment of " + hero.Name + ":");
            foreach (EquipmentIndex slot in Enum.GetValues<EquipmentIndex>().Where(s => s != EquipmentIndex.ExtraWeaponSlot))
            {
                output.WriteLine($"    {slot}: {equipment[(int)slot].Item?.Name.ToString() ?? "-"}");
            }
        }
        output.WriteLine("  (equip [civ] SLOT N, unequip [civ] SLOT, done)");
    }
}
