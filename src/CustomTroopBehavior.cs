/*
 * Adds a campaign behavior that lets the player edit a family of custom troops from a town keep or
 * castle menu, and keeps a per-campaign XML copy of their settings in step with the live game
 * objects. On session launch it loads that XML, reapplies each stored troop's name, gender, face,
 * group, skills and equipment, and then registers the menus. Menu options act on one troop held in
 * the static selectedUnit field, and most editing methods read that field rather than a parameter,
 * so a troop must be selected first. Equipment editing borrows the player hero: its inventory,
 * skills, gender and equipment are swapped for the troop's before the inventory screen opens, and
 * InventoryDoneLogic restores them. Training records a trainer, a troop and a duration that
 * SyncData saves, and it ends either from the wait menu or from the hourly tick. Many changes
 * reach non-public engine members through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using Newtonsoft.Json.Linq;

using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.CampaignSystem.GameMenus;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

using CustomTroop.CustomClass;

namespace CustomTroop
{
    /// <summary>
    /// All state lives in static fields, so every instance of this behavior shares the same
    /// selection, training state and player backups.
    /// </summary>
    class CustomTroopBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Holds both the campaign XML and the troop file XML. It is created in InitXml on session
        /// launch, and the editing methods use it to store each change.
        /// </summary>
        private static XmlManager xmlManager;

        /// <summary>
        /// While one of these ids is selected, the Remove Troop option is hidden, so these troops
        /// cannot be deleted from the menu.
        /// </summary>
        private static List<string> CORE_UNIT_LIST = new List<string>() { "custom_recruit",
                "custom_infantry",
                "custom_archer",
                "custom_trained_infantry",
                "custom_veteran_infantry",
                "custom_heavy_infantry",
                "custom_spearman",
                "custom_cavalry",
                "custom_heavy_cavalry",
                "custom_bowman",
                "custom_heavy_bowman",
                "custom_marksman",
                "custom_noble_nobleman",
                "custom_noble_recruit",
                "custom_noble_squire",
                "custom_noble_man_at_arms",
                "custom_noble_knight"};

        /// <summary>
        /// The troop the menu options act on. Null means nothing is selected, which hides every
        /// option that needs a troop. Leave, RemoveTroop and InitAllUnitSetting set it back to
        /// null.
        /// </summary>
        private static CharacterObject selectedUnit;
        /// <summary>
        /// Index of the chosen equipment set, used in both the battle list and the civilian list.
        /// -1 means none is chosen. The "+" entry in SelectEquipmentSet leaves it at -100, which
        /// also fails every check of set &gt; -1.
        /// </summary>
        private static int set = -1;

        /// <summary>
        /// Training state: isTraining blocks a second training, trainingDuration is measured in
        /// hours, and the next three fields record which troop is trained, by whom and since when.
        /// SyncData saves all five.
        /// </summary>
        private static bool isTraining = false;
        private static float trainingDuration;
        private static CharacterObject trainingUnit;
        private static CampaignTime startTimeOfTraining;
        private static Hero trainer = null;

        /// <summary>
        /// Copy of the inventory screen's initial equipment dictionary. It is taken before the
        /// player's entry is replaced with the troop's and put back by ResetPlayerEquipment.
        /// </summary>
        private static Dictionary<CharacterObject, Equipment[]> playerEquipment;
        /// <summary>
        /// Player gender and skills saved before the equipment screen opens and restored by
        /// InventoryDoneLogic. playerSkill holds one record per skill in Skills.All order, and
        /// ResetPlayerSkill depends on that order.
        /// </summary>
        private static bool playerIsFemale;
        private static List<SkillRecord> playerSkill = new List<SkillRecord>();
        /// <summary>
        /// The player party's item roster, taken out while the equipment screen is open.
        /// GetItemPool also reads it when only the player's inventory is allowed.
        /// </summary>
        private static ItemRoster inventoryBackUp;

        /// <summary>
        /// Item pool switches for the equipment screen. They start from the config and are flipped
        /// by the Manage Item Pool menu. SyncData does not include them.
        /// </summary>
        private static bool itemPoolHasCraftedEquipment = SubModule.Config.EnableCraftedEquipment;
        private static bool itemPoolHasNonCraftedEquipment = true;
        private static bool itemPoolLimitByUnitTier = SubModule.Config.EquipmentLimitByUnitTier;
        private static bool itemPoolOnlyPlayerInventory = SubModule.Config.OnlyUserInventoryEquipment;

        /// <summary>
        /// Three listeners are registered: menus are built on session launch, the hourly training
        /// check is added only when training is enabled in the config, and the XML is written
        /// before each game save.
        /// </summary>
        public override void RegisterEvents()
        {
            try
            {
                CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, new Action<CampaignGameStarter>(AddCustomTroopMenu));
                if (SubModule.Config.EnableTrainUnit)
                {
                    try
                    {
                        CampaignEvents.HourlyTickEvent.AddNonSerializedListener(this, new Action(CountHeroTrainingEnd));
                    }
                    catch (Exception ex)
                    {
                        InformationManager.DisplayMessage(new InformationMessage("TrainingUnit Error: " + ex.Message + ex.InnerException.Message));
                    }
                }
                // Writes the campaign XML on every game save, so edits whose paths did not call
                // SaveChangeToXml themselves still reach the file.
                CampaignEvents.OnBeforeSaveEvent.AddNonSerializedListener(this, new Action(SaveChangeToXml));
            }
            catch (Exception ex)
            {
                InformationManager.DisplayMessage(new InformationMessage("CustomTroop Error: " + ex.Message + ex.InnerException.Message));
            }

        }

        /// <summary>
        /// Order matters here. The campaign file path must be set before the campaign XML is loaded
        /// or created, and the XML must exist before InitAllUnitSetting reads troop settings from
        /// it.
        /// </summary>
        private void InitXml()
        {
            xmlManager = new XmlManager();
            xmlManager.SetCampaignFilePath(Campaign.Current);
            xmlManager.SetCampaignCustomTroopXml();
            xmlManager.CreateXmlIfNeeded();
            InitAllUnitSetting();
        }

        /// <summary>
        /// Reapplies every stored troop's settings to its live CharacterObject, and skips any id
        /// with no matching object. selectedUnit is set around each troop because ChangeGender,
        /// ChangeGroup and the equipment call read the static selection instead of a parameter. It
        /// is cleared afterwards, so the menu opens with nothing selected.
        /// </summary>
        private void InitAllUnitSetting()
        {
            List<string> troopIdList = xmlManager.GetAllCustomTroopId();
            foreach (string id in troopIdList)
            {
                CharacterObject unit = GetCharacterObject(id);
                if (unit != null)
                {
                    selectedUnit = unit;
                    InitUnitName(unit);
                    InitUnitGender(unit);
                    InitUnitFace(unit);
                    InitUnitGroup(unit);
                    InitUnitSkill(unit);
                    InitUnitEquipment(unit);
                    selectedUnit = null;
                }

            }
        }

        /// <summary>
        /// Sets the in-game name from the XML through the reflective ChangeUnitName.
        /// </summary>
        private void InitUnitName(CharacterObject unit)
        {
            string newName = XmlManager.GetUnitName(xmlManager.GetCampaignXml(), unit.StringId);
            ChangeUnitName(unit, newName);
        }

        /// <summary>
        /// ChangeGender sets IsFemale to the opposite of its argument, so the stored flag is
        /// negated here to leave the troop with exactly the stored gender. For example, a stored
        /// female flag of true is passed as false, and IsFemale ends up true.
        /// </summary>
        private void InitUnitGender(CharacterObject unit)
        {
            bool isFemale = XmlManager.GetIsUnitFemale(xmlManager.GetCampaignXml(), unit.StringId);
            ChangeGender(!isFemale);
        }

        /// <summary>
        /// The XML holds a body property template id. ChangeFace looks it up, assigns it, and
        /// writes the same id back to the XML.
        /// </summary>
        private void InitUnitFace(CharacterObject unit)
        {
            string templateId = XmlManager.GetUnitFace(xmlManager.GetCampaignXml(), unit.StringId);
            ChangeFace(unit, templateId);
        }

        /// <summary>
        /// The stored group name goes through ChangeGroup, which works on selectedUnit. That is why
        /// InitAllUnitSetting sets the selection first.
        /// </summary>
        private void InitUnitGroup(CharacterObject unit)
        {
            string groupName = XmlManager.GetUnitGroup(xmlManager.GetCampaignXml(), unit.StringId);
            ChangeGroup(groupName);
        }

        /// <summary>
        /// Only skills that have a record in the XML are changed, and records are matched to skills
        /// by StringId. Any other skill keeps the value the troop already had.
        /// </summary>
        private void InitUnitSkill(CharacterObject unit)
        {
            List<SkillRecord> skillList = XmlManager.GetUnitSkill(xmlManager.GetCampaignXml(), unit.StringId);
            foreach (SkillObject skill in Skills.All.ToList())
            {
                SkillRecord record = skillList.FirstOrDefault(x => x.skill.Equals(skill.StringId));
                if (record != null)
                {
                    SetSkillValue(unit, skill, record.value);
                }
            }
        }

        /// <summary>
        /// Rebuilds the equipment from scratch. First it creates as many empty battle and civilian
        /// sets as the XML counts, then it fills each recorded slot. A record whose item id
        /// resolves to no ItemObject is skipped, so that slot stays empty.
        /// </summary>
        private void InitUnitEquipment(CharacterObject unit)
        {
            List<EquipmentRecord> list = XmlManager.GetUnitEquipmentId(xmlManager.GetCampaignXml(), unit.StringId);

            CreateEmptyEquipmentForInit(unit);
            for (int i = 0; i < list.Count; i++)
            {
                ItemObject item = GetItemObject(list[i].itemId);
                if (item != null)
                {
                    // selectedUnit is the same object as unit here, because InitAllUnitSetting set
                    // it before this call.
                    ChangeUnitEquipment(selectedUnit, list[i].index, item, list[i].equipmentSet, list[i].isCivilan);
                }
            }
        }

        /// <summary>
        /// Writes the campaign XML to its own file. When the campaign path is empty it returns
        /// without writing anything.
        /// </summary>
        private void SaveChangeToXml()
        {
            string path = xmlManager.GetCampaignFilePath();
            if (path.Equals(""))
            {
                return;
            }
            xmlManager.SaveXml(path);
        }

        private bool isUnitSelected()
        {
            return selectedUnit != null;
        }

        /// <summary>
        /// Runs on session launch, so InitXml loads and applies the XML before any menu exists. The
        /// entry option appears in a town keep or a castle only when the player's clan owns the
        /// settlement and IsIndependentKingdom allows it.
        /// </summary>
        private void AddCustomTroopMenu(CampaignGameStarter campaignGameStarter)
        {
            InitXml();
            campaignGameStarter.AddGameMenuOption("town_keep", "custom_troop_keep", "{=custom_troop_keep}Manage Custom Troop", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                return IsIndependentKingdom() && IsTown() && IsOwnedSettlement();
            },
            args =>
            {
                GameMenu.SwitchToMenu("custom_troop_menu");
            },
            false, 1, false);

            campaignGameStarter.AddGameMenuOption("castle", "custom_troop_keep", "{=custom_troop_keep}Manage Custom Troop", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                return IsIndependentKingdom() && IsCastle() && IsOwnedSettlement();
            },
            args =>
            {
                GameMenu.SwitchToMenu("custom_troop_menu");
            },
            false, 1, false);
            // The menu text includes {unit_info}, which UpdateTextVariables fills when the menu is
            // initialized and after each change.
            campaignGameStarter.AddGameMenu("custom_troop_menu", "{=custom_troop_menu}Custom Troop Menu\n{unit_info}", args => UpdateTextVariables());

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_select", "{=custom_troop_menu_select}Select Unit", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return true;
            },
            args =>
            {
                // Opens the troop picker. Picking a troop sets selectedUnit and enables the
                // options below.
                DisplayUnitList();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_rename_unit", "{=custom_troop_menu_rename_unit}Rename Unit", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected();
            },
            args =>
            {
                GetInputName();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_change_face", "{=custom_troop_menu_change_face}Change Face", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected();
            },
            args =>
            {
                SelectChangeFaceMode();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_change_gender", "{=custom_troop_menu_change_gender}Change Gender", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected();
            },
            args =>
            {
                // Passing the current IsFemale makes ChangeGender flip it. For example, a male
                // troop (false) becomes female, and the XML receives "F".
                ChangeGender(selectedUnit.IsFemale);
                AfterChange();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_change_group", "{=custom_troop_menu_change_group}Change Group", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected();
            },
            args =>
            {
                SelectGroup();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_leave", "{=custom_troop_menu_leave}Leave", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Leave;
                return true;
            },
            args =>
            {
                // Leaving clears the selection and returns to the keep menu of a town or to the
                // castle menu, matching the current settlement.
                selectedUnit = null;
                if (IsTown())
                {
                    GameMenu.SwitchToMenu("town_keep");
                }
                else if (IsCastle())
                {
                    GameMenu.SwitchToMenu("castle");
                }
            },
            false, 0);

            // The optional sections are added after the base options. The config flags decide
            // which sections exist for the whole session.
            if (SubModule.Config.EnableManageEquipment) ShowManageEquipmentOption(campaignGameStarter);
            ShowUpgradePathManageMenu(campaignGameStarter);

            ShowItemPoolManageMenu(campaignGameStarter);
            if (SubModule.Config.EnableInfluenceRecruit || SubModule.Config.EnableTranferToCustomUnit) ShowRecruitmentOption(campaignGameStarter);
            if (SubModule.Config.EnableTrainUnit) ShowTrainingMenu(campaignGameStarter);
        }

        /// <summary>
        /// The submenu is built when either config flag is on, so each option's condition checks
        /// its own flag again to hide the one that is off.
        /// </summary>
        private void ShowRecruitmentOption(CampaignGameStarter campaignGameStarter)
        {
            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_recruitment", "{=custom_troop_menu_recruitment}Recruitment Menu", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                return true;
            },
            args =>
            {
                GameMenu.SwitchToMenu("custom_troop_menu_recruitment_menu");
            },
            false, -1, false);

            campaignGameStarter.AddGameMenu("custom_troop_menu_recruitment_menu", "{=custom_troop_menu_recruitment}Recruitment Menu", args => UpdateTextVariables());

            campaignGameStarter.AddGameMenuOption("custom_troop_menu_recruitment_menu", "custom_troop_menu_recruit_custom_recruit", "{=custom_troop_menu_recruit_custom_recruit}Recruit Recruit", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return SubModule.Config.EnableInfluenceRecruit;
            },
            args =>
            {
                // Both recruit options call RecruitUnit with a fixed custom id. The noble option
                // pays with the noble cost multiplier.
                RecruitUnit("custom_recruit");
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu_recruitment_menu", "custom_troop_menu_recruit_custom_noble", "{=custom_troop_menu_recruit_custom_noble}Recruit Noble", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return SubModule.Config.EnableInfluenceRecruit;
            },
            args =>
            {
                RecruitUnit("custom_noble_nobleman");
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu_recruitment_menu", "custom_troop_menu_transfer_to_custom_recruit", "{=custom_troop_menu_transfer_to_custom_recruit}Transfer To Custom Recruit", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return SubModule.Config.EnableTranferToCustomUnit;
            },
            args =>
            {
                GetTransferUnit();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu_recruitment_menu", "custom_troop_menu_leave", "{=custom_troop_menu_leave}Leave", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Leave;
                return true;
            },
            args =>
            {
                GameMenu.SwitchToMenu("custom_troop_menu");
            },
            false, 0);
        }

        /// <summary>
        /// Manage Equipment needs both a selected troop and a chosen set; without a set it only
        /// shows a message. Delete Equipment Set is shown only once a set is chosen.
        /// </summary>
        private void ShowManageEquipmentOption(CampaignGameStarter campaignGameStarter)
        {
            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_select_equipment_set", "{=custom_troop_menu_select_equipment_set}Select Equipment Set", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected();
            },
            args =>
            {
                SelectEquipmentSet();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_manage_equipment", "{=custom_troop_menu_manage_equipment}Manage Equipment", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected();
            },
            args =>
            {
                // set stays -1 after a new troop is picked and -100 after cloning with "+", so
                // either case ends in the message branch.
                if (set > -1)
                {
                    InventoryScreenForEqupimentSelection();
                }
                else
                {
                    string str = "{=custom_troop_menu_invaild_set}Please select equipment set to take action";
                    DisplayMessage(str);
                }
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_delete_equipment_set", "{=custom_troop_menu_delete_equipment_set}Delete Equipment Set", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return isUnitSelected() && set > -1;
            },
            args =>
            {
                DeleteEquipmentSet(selectedUnit);
                UpdateTextVariables();
            },
            false, -1, false);
        }

        /// <summary>
        /// Each item pool option flips one static switch and refreshes {item_pool_setting}, so the
        /// menu header shows the new values.
        /// </summary>
        private void ShowItemPoolManageMenu(CampaignGameStarter campaignGameStarter)
        {
            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_manage_item_pool_keep", "{=custom_troop_manage_item_pool_keep}Manage Item Pool", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                return true;
            },
            args =>
            {
                GameMenu.SwitchToMenu("custom_troop_manage_item_pool_menu");
            },
            false, -1, false);
            campaignGameStarter.AddGameMenu("custom_troop_manage_item_pool_menu", "{=custom_troop_manage_item_pool_menu}Manage Item Pool Menu\n{item_pool_setting}", args => UpdateTextVariables());

            campaignGameStarter.AddGameMenuOption("custom_troop_manage_item_pool_menu", "custom_troop_manage_item_pool_limit", "{=custom_troop_manage_item_pool_limit}Equipment For Selection Limit By Unit Tier", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Craft;
                return true;
            },
            args =>
            {
                SetItemPoolLimitByUnitTier();
                UpdateTextVariables();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_manage_item_pool_menu", "custom_troop_manage_item_pool_crafted", "{=custom_troop_manage_item_pool_crafted}Crafted Equipment For Selection", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Craft;
                return true;
            },
            args =>
            {
                SetItemPoolCraft();
                UpdateTextVariables();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_manage_item_pool_menu", "custom_troop_manage_item_pool_native", "{=custom_troop_manage_item_pool_native}Non-crafted Equipment For Selection", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Craft;
                return true;
            },
            args =>
            {
                SetItemPoolNonCraft();
                UpdateTextVariables();
            },
            false, 0);

            campaignGameStarter.AddGameMenuOption("custom_troop_manage_item_pool_menu", "custom_troop_manage_item_pool_player", "{=custom_troop_manage_item_pool_player}Only Equipment From Player Inventory For Selection", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Craft;
                return true;
            },
            args =>
            {
                SetItemPoolOnlyPlayerInventory();
                UpdateTextVariables();
            },
            false, 0);

            campaignGameStarter.AddGameMenuOption("custom_troop_manage_item_pool_menu", "custom_troop_menu_leave", "{=custom_troop_menu_leave}Leave", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Leave;
                return true;
            },
            args =>
            {
                GameMenu.SwitchToMenu("custom_troop_menu");
            },
            false, 0);
        }

        /// <summary>
        /// Adds the Train Unit option and the wait menu used when the player hero is the trainer.
        /// </summary>
        private void ShowTrainingMenu(CampaignGameStarter campaignGameStarter)
        {
            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_menu_train_unit", "{=custom_troop_menu_train_unit}Train Unit", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Trade;
                return SubModule.Config.EnableTrainUnit && isUnitSelected();
            },
            args =>
            {
                if (isTraining)
                {
                    // trainingDuration is in hours, so it is divided by 24 before the elapsed days
                    // are subtracted, and the result is truncated. A 168 hour training checked
                    // after 2.5 days shows 4.
                    string str = "{=custom_troop_menu_is_training}Training slot is used. Time left: " + ((int)(trainingDuration / 24 - startTimeOfTraining.ElapsedDaysUntilNow)).ToString();
                    DisplayMessage(str);
                }
                else ProcessTrainUnit();
            },
            false, -1, false);

            // The target waiting time is the duration in hours. The tick sets progress to elapsed
            // hours over duration, so 36 of 72 hours shows as half done.
            campaignGameStarter.AddWaitGameMenu("custom_troop_training_unit_wait", "{=custom_troop_training_unit_wait}Training Unit", args =>
            {
                args.MenuContext.GameMenu.SetTargetedWaitingTimeAndInitialProgress(trainingDuration, 0f);
            },
            args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Wait;
                return true;
            },
            args =>
            {
                // Ends the training through OnTrainingEnd, which applies the skill gains and
                // clears the training state.
                OnTrainingEnd();
            },
            (args, dt) =>
            {
                args.MenuContext.GameMenu.SetProgressOfWaitingInMenu(startTimeOfTraining.ElapsedHoursUntilNow / trainingDuration);
            }, GameMenu.MenuAndOptionType.WaitMenuShowOnlyProgressOption);

            // Stopping early still calls OnTrainingEnd. TrainUnit scales gains by whole elapsed
            // days, so leaving after 2 of 7 days grants two days of gains.
            campaignGameStarter.AddGameMenuOption("custom_troop_training_unit_wait", "custom_troop_training_unit_wait_leave", "{=custom_troop_training_unit_wait_leave}Stop Training", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Leave;
                return true;
            },
            args =>
            {
                OnTrainingEnd();
                GameMenu.SwitchToMenu("custom_troop_menu");
            },
            false, -1, false);

        }

        /// <summary>
        /// Adds the options that build upgrade paths and remove troops.
        /// </summary>
        private void ShowUpgradePathManageMenu(CampaignGameStarter campaignGameStarter)
        {
            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_add_upgrade_path", "{=custom_troop_add_upgrade_path}Add Upgrade Path", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                // A troop can have at most two upgrade targets. With none or one, a new troop can
                // still be added.
                return isUnitSelected() && (selectedUnit.UpgradeTargets?.Length ?? 0) < 2;
            },
            args =>
            {
                GetInputNewUnitName();
            },
            false, -1, false);

            campaignGameStarter.AddGameMenuOption("custom_troop_menu", "custom_troop_remove_troop", "{=custom_troop_remove_troop}Remove Troop", args =>
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                // Core troops listed in CORE_UNIT_LIST never show the remove option.
                return isUnitSelected() && !CORE_UNIT_LIST.Contains(selectedUnit.StringId);
            },
            args =>
            {
                ConfirmRemoveTroop(selectedUnit);
            },
            false, -1, false);
        }

        /// <summary>
        /// Text entry for a new display name. Confirming renames the selected troop, writes the XML
        /// and redraws the menu.
        /// </summary>
        private void GetInputName()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select_info}Choose the unit you want to modify", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            var inquiry = new TextInquiryData(title.ToString(), text.ToString(), true, true, confirm.ToString(), cancel.ToString(), (string name) =>
            {
                RenameUnit(name);
                AfterChange();
            }, () =>
            {
                InformationManager.HideInquiry();
            });
            InformationManager.ShowTextInquiry(inquiry, false);
        }

        /// <summary>
        /// Changes the live name and the XML entry together, and writes the file at once instead of
        /// waiting for the next game save.
        /// </summary>
        private void RenameUnit(string name)
        {
            ChangeUnitName(selectedUnit, name);
            xmlManager.RenameUnit(xmlManager.GetCampaignXml(), selectedUnit.StringId, name);
            SaveChangeToXml();
        }

        /// <summary>
        /// Looks up the object registered under the selected troop's id and sets IsFemale to the
        /// negation of the argument through reflection. The XML gets "M" when the argument is true
        /// and "F" otherwise, so the stored letter matches the new value. Body properties are then
        /// refreshed for the new gender.
        /// </summary>
        private void ChangeGender(bool isFemale)
        {
            BasicCharacterObject player = MBObjectManager.Instance.GetObject<BasicCharacterObject>(selectedUnit.StringId);
            var prop = Util.GetInstanceProperty<BasicCharacterObject>(player, "IsFemale");
            prop.SetValue(player, !isFemale);
            xmlManager.ChangeUnitGender(xmlManager.GetCampaignXml(), selectedUnit.StringId, isFemale ? "M" : "F");
            UpdateBodyProperties(selectedUnit);
        }

        /// <summary>
        /// This is the first of two steps. It asks whether the face applies to all custom troops or
        /// only the selected one, and passes the chosen identifier, "all" or "selected", on to
        /// SelectCultureFace.
        /// </summary>
        private void SelectChangeFaceMode()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select}Select", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetChangeFaceMode(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> mode) =>
            {
                SelectCultureFace(mode[0].Identifier.ToString());
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        private List<InquiryElement> GetChangeFaceMode()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            list.Add(new InquiryElement("all", "All Unit", null));
            list.Add(new InquiryElement("selected", "Selected Unit", null));
            return list;
        }

        private void SelectCultureFace(string mode)
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select}Select", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetCulturedFace(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> culture) =>
            {
                // In "all" mode, every custom troop id from the XML that resolves to an object
                // gets the same template. Any other mode changes only the selected troop.
                if (mode.Equals("all"))
                {
                    List<string> troopIdList = xmlManager.GetAllCustomTroopId();
                    foreach (string id in troopIdList)
                    {
                        CharacterObject unit = GetCharacterObject(id);
                        if (unit != null)
                        {
                            ChangeFace(unit, culture[0].Identifier.ToString());
                        }
                    }
                }
                else
                {
                    ChangeFace(selectedUnit, culture[0].Identifier.ToString());
                }
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// Identifiers are body property template ids made of the "fighter_" prefix and a culture
        /// suffix, such as "fighter_empire". ChangeFace looks them up by that id.
        /// </summary>
        private List<InquiryElement> GetCulturedFace()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            string faceInitial = "fighter_";
            list.Add(new InquiryElement(faceInitial + "custom", "Custom", null));
            list.Add(new InquiryElement(faceInitial + "empire", "Empire", null));
            list.Add(new InquiryElement(faceInitial + "aserai", "Aserai", null));
            list.Add(new InquiryElement(faceInitial + "sturgia", "Sturgia", null));
            list.Add(new InquiryElement(faceInitial + "vlandia", "Vlandia", null));
            list.Add(new InquiryElement(faceInitial + "khuzait", "Khuzait", null));
            return list;
        }

        /// <summary>
        /// Records the template id in the XML, then replaces the troop's BodyPropertyRange with the
        /// template of that id through reflection, and refreshes body properties.
        /// </summary>
        private void ChangeFace(CharacterObject unit, string faceTemplateId)
        {
            var prop = Util.GetInstanceProperty<CharacterObject>(unit, "BodyPropertyRange");
            MBBodyProperty face = MBObjectManager.Instance.GetObject<MBBodyProperty>(faceTemplateId);
            xmlManager.ChangeUnitFace(xmlManager.GetCampaignXml(), unit.StringId, faceTemplateId);
            prop.SetValue(unit, face);
            UpdateBodyProperties(unit);
        }

        /// <summary>
        /// Calls UpdatePlayerCharacterBodyProperties with the range maximum and then with the
        /// minimum, each time passing the troop's current race and gender.
        /// </summary>
        private void UpdateBodyProperties(CharacterObject unit)
        {
            unit.UpdatePlayerCharacterBodyProperties(unit.BodyPropertyRange.BodyPropertyMax, unit.Race, unit.IsFemale);
            unit.UpdatePlayerCharacterBodyProperties(unit.BodyPropertyRange.BodyPropertyMin, unit.Race, unit.IsFemale);
        }

        private void SelectGroup()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            // The prompt shows the troop's current formation class by name.
            TextObject text = new TextObject("Current: " + selectedUnit.DefaultFormationClass.ToString(), null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetGroup(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> group) =>
            {
                ChangeGroup(group[0].Identifier.ToString());
                AfterChange();
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// Offers the first four FormationClass values in enum order, by name. A name already in
        /// the list is not added twice. The name is both the identifier and the label, and it is
        /// later passed to ChangeGroup.
        /// </summary>
        private List<InquiryElement> GetGroup()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            List<FormationClass> formationList = Enum.GetValues(typeof(FormationClass)).Cast<FormationClass>().ToList();
            for (int i = 0; i < 4; i++)
            {
                if (list.FirstOrDefault(x => x.Identifier.Equals(formationList[i].GetName())) != null)
                {
                    continue;
                }
                list.Add(new InquiryElement(formationList[i].GetName(), formationList[i].GetName(), null));
            }
            return list;
        }

        /// <summary>
        /// Writes the group name to the XML first, then asks the non-public
        /// FetchDefaultFormationGroup to map the name to a group number. A negative result leaves
        /// the live troop unchanged, although the XML already holds the new name. Otherwise
        /// DefaultFormationGroup is set to that number and DefaultFormationClass to the same number
        /// cast to FormationClass.
        /// </summary>
        private void ChangeGroup(string newGroup)
        {
            xmlManager.ChangeUnitGroup(xmlManager.GetCampaignXml(), selectedUnit.StringId, newGroup);
            int groupValue = (int)typeof(BasicCharacterObject).GetMethod("FetchDefaultFormationGroup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(selectedUnit, new object[] { newGroup });
            if (groupValue > -1)
            {
                selectedUnit.DefaultFormationGroup = groupValue;
                var prop = Util.GetInstanceProperty<CharacterObject>(selectedUnit, "DefaultFormationClass");
                prop.SetValue(selectedUnit, (FormationClass)selectedUnit.DefaultFormationGroup);
            }
        }

        /// <summary>
        /// The influence cost is tier times a config multiplier: the noble multiplier for
        /// custom_noble_nobleman and the recruit multiplier for anything else. A tier 1 recruit
        /// with a multiplier of 10 costs 10 influence. One troop joins the main party only if the
        /// payment succeeds, and an unregistered id does nothing.
        /// </summary>
        private void RecruitUnit(string unitId)
        {
            CharacterObject unit = GetCharacterObject(unitId);
            if (unit != null)
            {
                float cost = 1;
                if (unitId.Equals("custom_noble_nobleman")) cost = unit.Tier * SubModule.Config.RecruitNobleCostMultiplier;
                else cost = unit.Tier * SubModule.Config.RecruitRecruitCostMultiplier;
                if (InfluenceTransaction(cost))
                {
                    PartyBase.MainParty.AddMember(unit, 1);
                }
            }
        }

        /// <summary>
        /// The transfer flow has three steps: pick a troop type or All, then an amount, then
        /// TransferUnit moves the troops. The picked identifier is a CharacterObject, or null for
        /// the All entry.
        /// </summary>
        private void GetTransferUnit()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select}Select", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetUnitToTransfer(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> selected) =>
            {
                GetTransferUnitAmount((CharacterObject)GetSelectedItem(selected));
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// Lists main party troops whose id does not contain "custom_" and that are basic troops or
        /// some culture's elite basic troop, each with its count. The All entry is inserted first
        /// with a null identifier and the summed count, so 12 of one type and 5 of another give
        /// "All x 17".
        /// </summary>
        private List<InquiryElement> GetUnitToTransfer()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            int amount = 0;
            foreach (TroopRosterElement unit in PartyBase.MainParty.MemberRoster.GetTroopRoster().Where(x => x.Character != null && !x.Character.StringId.Contains("custom_")))
            {
                CharacterObject c = unit.Character;
                ImageIdentifier i = new ImageIdentifier(CharacterCode.CreateFrom(unit.Character));
                if (c.IsBasicTroop || IsEliteBasicTroop(c))
                {
                    list.Add(new InquiryElement(c, c.Name?.ToString() + " x " + unit.Number.ToString(), i));
                    amount += unit.Number;
                }
            }
            list.Insert(0, new InquiryElement(null, "All x " + amount.ToString(), null));
            return list;
        }

        /// <summary>
        /// A null troop means All: every eligible stack is moved in full, passing amount 0. The
        /// characters are gathered into lists before any transfer, because TransferUnit changes the
        /// roster being read.
        /// </summary>
        private void GetTransferUnitAmount(CharacterObject unit)
        {
            if (unit == null)
            {
                List<CharacterObject> basicList = new List<CharacterObject>();
                List<TroopRosterElement> tlist = PartyBase.MainParty.MemberRoster.GetTroopRoster().Where(x => x.Character != null && !x.Character.StringId.Contains("custom_") && (x.Character.IsBasicTroop || IsEliteBasicTroop(x.Character))).ToList();
                foreach (var character in tlist)
                {
                    basicList.Add(character.Character);
                }
                foreach (var ch in basicList)
                {
                    TransferUnit(ch, 0);
                }
            }
            else
            {
                TextObject title = new TextObject("{=custom_troop_select}Select", null);
                TextObject text = new TextObject("{=custom_troop_select}Select", null);
                TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
                TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
                MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetUnitAmount(unit), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> amount) =>
                {
                    TransferUnit(unit, (int)GetSelectedItem(amount));
                }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
            }
        }

        /// <summary>
        /// Identifier 0 stands for All. Then each of 1, 5, 10, 20, 50 and 100 is offered when the
        /// stack has at least that many, so a stack of 12 offers All, 1, 5 and 10.
        /// </summary>
        private List<InquiryElement> GetUnitAmount(CharacterObject unit)
        {
            List<InquiryElement> list = new List<InquiryElement>();
            TroopRosterElement tunit = PartyBase.MainParty.MemberRoster.GetTroopRoster().First(x => x.Character == unit);
            list.Add(new InquiryElement(0, "All", null));
            if (tunit.Number >= 1)
            {
                list.Add(new InquiryElement(1, 1.ToString(), null));
            }
            if (tunit.Number >= 5)
            {
                list.Add(new InquiryElement(5, 5.ToString(), null));
            }
            if (tunit.Number >= 10)
            {
                list.Add(new InquiryElement(10, 10.ToString(), null));
            }
            if (tunit.Number >= 20)
            {
                list.Add(new InquiryElement(20, 20.ToString(), null));
            }
            if (tunit.Number >= 50)
            {
                list.Add(new InquiryElement(50, 50.ToString(), null));
            }
            if (tunit.Number >= 100)
            {
                list.Add(new InquiryElement(100, 100.ToString(), null));
            }
            return list;
        }

        /// <summary>
        /// Converts troops of one type into a custom troop: elite basic troops become
        /// custom_noble_nobleman and all others become custom_recruit. Amount 0 moves the whole
        /// stack, counted from the roster when the call runs. If either custom id is not
        /// registered, nothing changes. The message names the amount, the source troop and the
        /// target.
        /// </summary>
        private void TransferUnit(CharacterObject unit, int amount)
        {
            PartyBase mainParty = PartyBase.MainParty;
            CharacterObject rUnit = MBObjectManager.Instance.GetObject<CharacterObject>("custom_recruit");
            if (rUnit == null)
            {
                return;
            }
            CharacterObject nUnit = MBObjectManager.Instance.GetObject<CharacterObject>("custom_noble_nobleman");
            if (nUnit == null)
            {
                return;
            }
            string str = "{=custom_troop_menu_unit_transfered}{amount} of {unit} has transfered to {custom_recruit}";
            TextObject text = new TextObject(str);
            text.SetTextVariable("unit", unit.Name);
            // The target is chosen by the same elite test GetUnitToTransfer used, so nobles and
            // recruits are kept apart.
            CharacterObject targetUnit = IsEliteBasicTroop(unit) ? nUnit : rUnit;
            if (amount == 0)
            {
                TroopRosterElement t = mainParty.MemberRoster.GetTroopRoster().First(x => x.Character == unit);
                mainParty.AddElementToMemberRoster(unit, -t.Number);
                mainParty.AddElementToMemberRoster(targetUnit, t.Number);
                text.SetTextVariable("amount", t.Number);
            }
            else
            {
                mainParty.AddElementToMemberRoster(unit, -amount);
                mainParty.AddElementToMemberRoster(targetUnit, amount);
                text.SetTextVariable("amount", amount);
            }
            text.SetTextVariable("custom_recruit", targetUnit.Name);
            InformationManager.DisplayMessage(new InformationMessage(text.ToString()));
        }

        /// <summary>
        /// Returns true when any main culture names this troop as its EliteBasicTroop. The culture
        /// list is rebuilt on every call.
        /// </summary>
        private bool IsEliteBasicTroop(CharacterObject unit)
        {
            List<CultureObject> cultureList = new List<CultureObject>();
            foreach (var culture in MBObjectManager.Instance.GetObjectTypeList<CultureObject>())
            {
                if (culture.IsMainCulture && !cultureList.Contains(culture))
                {
                    cultureList.Add(culture);
                }
            }
            return cultureList.FirstOrDefault(x => x.EliteBasicTroop == unit) != null;
        }

        /// <summary>
        /// Refreshes the text variables, then switches to the custom troop menu again so its header
        /// is redrawn.
        /// </summary>
        private void AfterChange()
        {
            UpdateTextVariables();
            RefreshMenu();
        }

        private void UpdateTextVariables()
        {
            MBTextManager.SetTextVariable("unit_info", DisplayUnitInfo());
            MBTextManager.SetTextVariable("item_pool_setting", DisplayItemPoolSetting());
        }

        /// <summary>
        /// Builds localizable text with {name}, {level}, {gender}, {group} and {set} filled in.
        /// Equipment lines are added only when a set is chosen and the troop has battle equipment,
        /// and each filled slot is listed under its name from XmlManager.equipmentSlot. With no
        /// selection, the result is empty text.
        /// </summary>
        private string DisplayUnitInfo()
        {
            string str = "";
            TextObject unitInfo = new TextObject("");
            if (isUnitSelected())
            {
                str += "{=custom_troop_selected_name}Name: {name}\n";
                str += "{=custom_troop_selected_level}Level: {level}\n";
                str += "{=custom_troop_selected_gender}Gender: {gender}\n";
                str += "{=custom_troop_selected_group}Group: {group}\n";
                str += "{=custom_troop_selected_equipment_set}Equipment Set: {set}\n";
                if (set > -1)
                {
                    Equipment eq = null;
                    if (selectedUnit.BattleEquipments.ToList().Count > 0)
                    {
                        eq = selectedUnit.BattleEquipments.ToList()[set];
                    }
                    if (eq != null)
                    {
                        for (int i = 0; i < XmlManager.equipmentSlot.Length; i++)
                        {
                            if (eq[i].Item != null)
                            {
                                str += XmlManager.equipmentSlot[i] + " : " + eq[i].Item.Name?.ToString() + "\n";
                            }
                        }
                    }
                }
                unitInfo = new TextObject(str);
                unitInfo.SetTextVariable("name", selectedUnit.Name);
                unitInfo.SetTextVariable("level", selectedUnit.Level);
                unitInfo.SetTextVariable("gender", selectedUnit.IsFemale ? "F" : "M");
                // The group number is shown as "Skirmisher" when it equals that enum value, and
                // otherwise as the name of the FormationClass with the same number.
                unitInfo.SetTextVariable("group", selectedUnit.DefaultFormationGroup == (int)FormationClass.Skirmisher ? "Skirmisher" : ((FormationClass)selectedUnit.DefaultFormationGroup).ToString());
                unitInfo.SetTextVariable("set", set);
            }
            return unitInfo.ToString();
        }

        /// <summary>
        /// Shows the four item pool switches as lines of True or False.
        /// </summary>
        private string DisplayItemPoolSetting()
        {
            string str = "";

            str += "Item Limit By Unit Tier" + ": " + itemPoolLimitByUnitTier.ToString() + "\n";
            str += "Non Crafted Item" + ": " + itemPoolHasNonCraftedEquipment.ToString() + "\n";
            str += "Crafted Item" + ": " + itemPoolHasCraftedEquipment.ToString() + "\n";
            str += "Only Player Inventory" + ": " + itemPoolOnlyPlayerInventory.ToString() + "\n";

            TextObject itemPoolSettingInfo = new TextObject(str);
            return itemPoolSettingInfo.ToString();
        }

        /// <summary>
        /// Picking a troop also resets set to -1, so the set index chosen for the previous troop
        /// does not carry over.
        /// </summary>
        private void DisplayUnitList()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select_info}Choose the unit you want to modify", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetCustomUnit(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> unit) =>
            {
                selectedUnit = (CharacterObject)GetSelectedItem(unit);
                set = -1;
                AfterChange();
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// Lists the XML troop ids that resolve to objects, each labelled with its name, "T" and
        /// its tier. The list is sorted by tier and then by formation class name, both descending
        /// and both compared as strings. If the comparison throws, the exception is swallowed and
        /// the list is returned as it stands.
        /// </summary>
        private List<InquiryElement> GetCustomUnit()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            List<string> customUnitList = xmlManager.GetAllCustomTroopId();
            foreach (var id in customUnitList)
            {
                CharacterObject u = MBObjectManager.Instance.GetObject<CharacterObject>(id);
                ImageIdentifier i = (u == null ? null : new ImageIdentifier(CharacterCode.CreateFrom(u)));
                if (u != null)
                {
                    list.Add(new InquiryElement(u, u.Name.ToString() + " T" + u.Tier.ToString(), i));
                }
            }
            try
            {
                list.Sort(delegate (InquiryElement x, InquiryElement y)
                {
                    var xU = (CharacterObject)x.Identifier;
                    var yU = (CharacterObject)y.Identifier;
                    int res = string.Compare(yU.Tier.ToString(), xU.Tier.ToString());
                    if (res != 0) return res;
                    return string.Compare(yU.DefaultFormationClass.ToString(), xU.DefaultFormationClass.ToString());
                });
            }
            catch { }
            return list;
        }

        #region Util

        /// <summary>
        /// Builds the items offered on the equipment screen. With only-player-inventory on, the
        /// pool is the player's saved roster, which ClearPlayerInventory stored just before.
        /// Otherwise it holds non-crafted items (minus animals, banners, goods and invalid items)
        /// and player-crafted items, each group added only if its switch is on. With both switches
        /// off the pool is empty.
        /// </summary>
        private List<ItemObject> GetItemPool()
        {
            List<ItemObject> itemPool = new List<ItemObject>();

            if (itemPoolOnlyPlayerInventory)
            {
                foreach (var item in inventoryBackUp)
                {
                    itemPool.Add(item.EquipmentElement.Item);
                }
            }
            else
            {
                List<ItemObject> list = Items.All.Where(x => x.Type != ItemObject.ItemTypeEnum.Animal && x.Type != ItemObject.ItemTypeEnum.Banner && x.Type != ItemObject.ItemTypeEnum.Goods && x.Type != ItemObject.ItemTypeEnum.Invalid).ToList();
                List<ItemObject> nonCraftedList = list.Where(x => !x.IsCraftedByPlayer).ToList();
                List<ItemObject> craftedList = Items.All.Where(x => x.IsCraftedByPlayer).ToList();

                if (itemPoolHasNonCraftedEquipment)
                {
                    itemPool.AddRange(nonCraftedList);
                }
                if (itemPoolHasCraftedEquipment)
                {
                    itemPool.AddRange(craftedList);
                }
            }
            if (itemPoolLimitByUnitTier)
            {
                // The tier limit drops items whose tier, cast to int, is above the selected
                // troop's tier.
                itemPool = itemPool.Where(x => (int)x.Tier <= selectedUnit.Tier).ToList();
            }
            return itemPool;
        }

        /// <summary>
        /// Each of these setters flips one switch. The new value applies the next time the
        /// equipment screen builds its pool.
        /// </summary>
        private void SetItemPoolNonCraft()
        {
            itemPoolHasNonCraftedEquipment = !itemPoolHasNonCraftedEquipment;
        }

        private void SetItemPoolCraft()
        {
            itemPoolHasCraftedEquipment = !itemPoolHasCraftedEquipment;
        }

        private void SetItemPoolLimitByUnitTier()
        {
            itemPoolLimitByUnitTier = !itemPoolLimitByUnitTier;
        }

        private void SetItemPoolOnlyPlayerInventory()
        {
            itemPoolOnlyPlayerInventory = !itemPoolOnlyPlayerInventory;
        }

        /// <summary>
        /// Builds the inventory logic. Its left side is an item roster holding three of each pool
        /// item when equipment is managed, and nothing otherwise. Reflection then sets
        /// InventoryManager's private mode to Trade, its current logic to this one, and its done
        /// callback to InventoryDoneLogic, so closing the screen runs that method.
        /// InventoryDoneLogic calls this again without the pool, which replaces the logic and
        /// installs the callback once more.
        /// </summary>
        private InventoryLogic newCustomInventoryLogic(bool isManaingEquipment = false)
        {
            ItemRoster itemRoster = new ItemRoster();
            if (isManaingEquipment)
            {
                List<ItemObject> itemPool = GetItemPool();
                foreach (var item in itemPool)
                {
                    itemRoster.AddToCounts(item, 3);
                }
            }

            InventoryLogic inventoryLogic = new InventoryLogic(null);
            CharacterObject playerCharacter = Hero.MainHero.CharacterObject;
            MobileParty mainParty = MobileParty.MainParty;
            CustomMarketData marketData = new CustomMarketData();
            InventoryManager.InventoryCategoryType inventoryCategoryType = InventoryManager.InventoryCategoryType.None;
            TextObject leftRosterName = new TextObject(selectedUnit.Name?.ToString() + " : " + selectedUnit.DefaultFormationClass.ToString());
            inventoryLogic.Initialize(itemRoster, mainParty, true, true, playerCharacter, inventoryCategoryType, marketData, false, leftRosterName, null, null);
            var modeField = Util.GetInstanceField<InventoryManager>(InventoryManager.Instance, "_currentMode");
            modeField.SetValue(InventoryManager.Instance, InventoryMode.Trade);
            var logicField = Util.GetInstanceField<InventoryManager>(InventoryManager.Instance, "_inventoryLogic");
            logicField.SetValue(InventoryManager.Instance, inventoryLogic);
            var doneLogicField = Util.GetInstanceField<InventoryManager>(InventoryManager.Instance, "_doneLogicExtrasDelegate");
            InventoryManager.DoneLogicExtrasDelegate handler = InventoryDoneLogic;
            doneLogicField.SetValue(InventoryManager.Instance, handler);
            return inventoryLogic;
        }

        /// <summary>
        /// Order matters here. The inventory is taken out first so that GetItemPool, called inside
        /// newCustomInventoryLogic, reads the stored roster. Skills and gender change before the
        /// screen opens. The troop's equipment goes in last, because it rewrites the initial
        /// equipment of the logic created here.
        /// </summary>
        private void InventoryScreenForEqupimentSelection()
        {
            ClearPlayerInventory();
            ChangePlayerSkillToUnit();
            ChangePlayerGender();
            InventoryLogic inventoryLogic = newCustomInventoryLogic(true);
            InventoryState inventoryState = Game.Current.GameStateManager.CreateState<InventoryState>();
            inventoryState.InitializeLogic(inventoryLogic);
            Game.Current.GameStateManager.PushState(inventoryState);
            ChangePlayerEquipmentToUnit(inventoryLogic);
        }

        /// <summary>
        /// Reads the logic's private _partyInitialEquipment and takes its first property, a
        /// dictionary from character to Equipment array. A copy goes into playerEquipment. The
        /// dictionary is then replaced by one holding only the player character, mapped to copies
        /// of the troop's battle and civilian sets at index set, and the logic is reset.
        /// </summary>
        private void ChangePlayerEquipmentToUnit(InventoryLogic inventoryLogic)
        {
            object playerInitialEquipment = GetPartyInitialEquipment(inventoryLogic);
            var prop = playerInitialEquipment.GetType().GetProperties().FirstOrDefault();
            Dictionary<CharacterObject, Equipment[]> dict = new Dictionary<CharacterObject, Equipment[]>();
            if (prop != null)
            {
                dict = (Dictionary<CharacterObject, Equipment[]>)prop.GetValue(playerInitialEquipment);
                playerEquipment = new Dictionary<CharacterObject, Equipment[]>(dict);
            }
            Dictionary<CharacterObject, Equipment[]> newDict = new Dictionary<CharacterObject, Equipment[]>();
            foreach (var kvp in dict)
            {
                if (kvp.Key.IsPlayerCharacter)
                {
                    newDict.Add(kvp.Key, new Equipment[] { new Equipment(selectedUnit.BattleEquipments.ToList()[set]), new Equipment(selectedUnit.CivilianEquipments.ToList()[set]) });
                }
            }

            prop.SetValue(playerInitialEquipment, newDict);
            inventoryLogic.Reset();
        }

        /// <summary>
        /// Saves the player's gender and switches it only when it differs from the troop's.
        /// </summary>
        private void ChangePlayerGender()
        {
            Hero player = Hero.MainHero;
            playerIsFemale = player.IsFemale;
            if (playerIsFemale != selectedUnit.IsFemale)
                player.UpdatePlayerGender(selectedUnit.IsFemale);
        }

        /// <summary>
        /// Switches back only when the current gender differs from the saved one.
        /// </summary>
        private void ResetPlayerGender()
        {
            Hero player = Hero.MainHero;
            if (playerIsFemale != player.IsFemale)
                player.UpdatePlayerGender(playerIsFemale);
        }

        private object GetPartyInitialEquipment(InventoryLogic inventoryLogic)
        {
            FieldInfo fieldInfo = Util.GetInstanceField<InventoryLogic>(inventoryLogic, "_partyInitialEquipment");
            return fieldInfo.GetValue(inventoryLogic);
        }

        /// <summary>
        /// Puts the saved dictionary back into the logic's initial equipment object, through the
        /// same first property.
        /// </summary>
        private void ResetPlayerEquipment(InventoryLogic inventoryLogic)
        {
            object playerInitialEquipment = GetPartyInitialEquipment(inventoryLogic);
            var prop = playerInitialEquipment.GetType().GetProperties().FirstOrDefault();
            if (prop != null) prop.SetValue(playerInitialEquipment, playerEquipment);
        }

        /// <summary>
        /// Saves each player skill in Skills.All order, then sets the player's value to the troop's
        /// value for that skill.
        /// </summary>
        private void ChangePlayerSkillToUnit()
        {
            playerSkill.Clear();
            Hero player = Hero.MainHero;
            foreach (var skill in Skills.All.ToList())
            {
                playerSkill.Add(new SkillRecord(skill.StringId, player.GetSkillValue(skill)));
                player.SetSkillValue(skill, selectedUnit.GetSkillValue(skill));
            }
        }

        /// <summary>
        /// Restores by position, applying a record only when its skill id matches the skill at the
        /// same index. This depends on Skills.All keeping its order between the two calls.
        /// </summary>
        private void ResetPlayerSkill()
        {
            List<SkillObject> list = Skills.All.ToList();
            Hero player = Hero.MainHero;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].StringId.Equals(playerSkill[i].skill))
                {
                    player.SetSkillValue(list[i], playerSkill[i].value);
                }
            }
        }

        /// <summary>
        /// Keeps the party's current item roster in inventoryBackUp and gives the party a new,
        /// empty one through the ItemRoster property, set by reflection.
        /// </summary>
        private void ClearPlayerInventory()
        {
            PartyBase mainParty = PartyBase.MainParty;
            inventoryBackUp = mainParty.ItemRoster;
            var prop = Util.GetInstanceProperty<PartyBase>(mainParty, "ItemRoster");
            prop.SetValue(mainParty, new ItemRoster());
        }

        private void ResetPlayerInventory()
        {
            PartyBase mainParty = PartyBase.MainParty;
            var prop = Util.GetInstanceProperty<PartyBase>(mainParty, "ItemRoster");
            prop.SetValue(mainParty, inventoryBackUp);
        }

        /// <summary>
        /// Runs when the equipment screen closes. It reads the player character's resulting
        /// equipment through a fresh logic and writes every slot into the selected troop at the
        /// current set. Only then does it restore the player's equipment dictionary, skills, gender
        /// and inventory, and redraw the menu.
        /// </summary>
        private void InventoryDoneLogic()
        {
            InventoryLogic inventoryLogic = newCustomInventoryLogic();
            List<EquipmentRecord> equitmentSet = GetNewEquipment(inventoryLogic);
            foreach (var e in equitmentSet)
            {
                ChangeUnitEquipment(selectedUnit, e.index, GetItemObject(e.itemId), e.equipmentSet, e.isCivilan);
            }
            ResetPlayerEquipment(inventoryLogic);
            ResetPlayerSkill();
            ResetPlayerGender();
            ResetPlayerInventory();
            inventoryLogic.Reset();
            AfterChange();
        }

        /// <summary>
        /// Makes one record per slot for each Equipment of the player character, in AllEquipments
        /// order. Empty slots get a record with an empty id, so cleared slots are written too.
        /// Every record targets the current set. The civilian flag turns on at the first civilian
        /// Equipment and stays on for every Equipment after it.
        /// </summary>
        private List<EquipmentRecord> GetNewEquipment(InventoryLogic inventoryLogic)
        {
            bool isCivilan = false;
            List<Equipment> eqSet = ((BasicCharacterObject)inventoryLogic.InitialEquipmentCharacter).AllEquipments.ToList();
            List<EquipmentRecord> eqList = new List<EquipmentRecord>();
            foreach (Equipment eq in eqSet)
            {
                if (eq.IsCivilian)
                {
                    isCivilan = true;
                }
                for (int i = 0; i < XmlManager.equipmentSlot.Length; i++)
                {
                    if (eq[i].Item != null)
                    {
                        eqList.Add(new EquipmentRecord(i, eq[i].Item.StringId, set, isCivilan));
                    }
                    else
                    {
                        eqList.Add(new EquipmentRecord(i, "", set, isCivilan));
                    }
                }
            }
            return eqList;
        }

        /// <summary>
        /// Identifiers are set indices, plus -100 for "+". Choosing "+" clones the first battle and
        /// civilian sets into a new pair, and set stays at -100, so a set must be picked again
        /// before equipment can be managed.
        /// </summary>
        private void SelectEquipmentSet()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select}Select", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetEquipmentSetNumberOption(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> selectedSet) =>
            {
                set = (int)GetSelectedItem(selectedSet);
                if (set == -100)
                {
                    CloneUnitEquipment(selectedUnit);
                }
                AfterChange();
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// Set 0 cannot be deleted. Otherwise the battle and civilian Equipment at index set are
        /// removed by reference, the remaining equipment becomes the troop's roster, the selection
        /// goes back to -1, and SaveChangeToXml runs.
        /// </summary>
        private void DeleteEquipmentSet(CharacterObject unit)
        {
            if (set == 0)
            {
                InformationManager.DisplayMessage(new InformationMessage("{=custom_troop_menu_delete_equipment_set_error}Cannot delete equipment set 0"));
            }
            else
            {
                List<Equipment> newAllSet = new List<Equipment>();
                Equipment battleE = selectedUnit.BattleEquipments.ToList()[set];
                Equipment civE = selectedUnit.CivilianEquipments.ToList()[set];

                foreach (var e in selectedUnit.AllEquipments.ToList())
                {
                    if (e == battleE || e == civE)
                    {
                        continue;
                    }
                    newAllSet.Add(e);
                }
                UpdateSelectedUnitEquipment(unit, newAllSet);
                set = -1;
                SaveChangeToXml();
            }
        }

        /// <summary>
        /// Appends copies of the first battle set and the first civilian set, so the new pair takes
        /// the next index. A troop with sets 0 and 1 gains set 2.
        /// </summary>
        private void CloneUnitEquipment(CharacterObject unit)
        {
            Equipment CE = selectedUnit.AllEquipments.First(x => x.IsCivilian).Clone();
            Equipment BE = selectedUnit.AllEquipments.First(x => !x.IsCivilian).Clone();

            List<Equipment> list = selectedUnit.AllEquipments.ToList();
            list.Add(BE);
            list.Add(CE);
            UpdateSelectedUnitEquipment(unit, list);
            SaveChangeToXml();
        }

        /// <summary>
        /// Gives the troop as many empty battle and civilian pairs as the XML counts for its id,
        /// and at least one pair when the count is 0. new Equipment(true) creates the civilian
        /// half.
        /// </summary>
        private void CreateEmptyEquipmentForInit(CharacterObject unit)
        {
            List<Equipment> eqSet = new List<Equipment>();
            int setNumber = XmlManager.GetEquipmentSetNumber(xmlManager.GetCampaignXml(), unit.StringId);
            if (setNumber == 0) setNumber = 1;
            for (int i = 0; i < setNumber; i++)
            {
                eqSet.Add(new Equipment());
                eqSet.Add(new Equipment(true));
            }
            UpdateSelectedUnitEquipment(unit, eqSet);

        }

        /// <summary>
        /// Offers one entry per set counted in the XML, then "+": two sets give "0", "1" and "+".
        /// </summary>
        private List<InquiryElement> GetEquipmentSetNumberOption()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            int lenSet = XmlManager.GetEquipmentSetNumber(xmlManager.GetCampaignXml(), selectedUnit.StringId);
            for (int i = 0; i < lenSet; i++)
            {
                list.Add(new InquiryElement(i, i.ToString(), null));
            }
            list.Add(new InquiryElement(-100, "+", null));
            return list;
        }

        /// <summary>
        /// Splits the troop's equipment into civilian and battle lists and writes the element into
        /// the given slot of the set with that index in the matching list. It then rebuilds the
        /// roster with the battle sets first and the civilian sets after. A null item clears the
        /// slot. set and slot must be valid indices for those lists.
        /// </summary>
        private void ChangeUnitEquipment(CharacterObject unit, int slot, ItemObject item, int set, bool isCivilian = false)
        {
            List<Equipment> eqListC = unit.AllEquipments.Where(x => x.IsCivilian).ToList();
            List<Equipment> eqListB = unit.AllEquipments.Where(x => !x.IsCivilian).ToList();
            EquipmentElement eE = item == null ? new EquipmentElement() : new EquipmentElement(item);
            if (isCivilian)
            {
                eqListC[set][slot] = eE;
            }
            else
            {
                eqListB[set][slot] = eE;
            }
            eqListB.AddRange(eqListC);
            UpdateSelectedUnitEquipment(unit, eqListB);

        }

        /// <summary>
        /// Replaces the troop's whole equipment roster. A new MBEquipmentRoster gets the list in
        /// its private _equipments, it is stored in the troop's private _equipmentRoster, and
        /// InitializeEquipmentsOnLoad is called on the troop.
        /// </summary>
        private void UpdateSelectedUnitEquipment(CharacterObject unit, List<Equipment> equipments)
        {
            MBEquipmentRoster newRoster = new MBEquipmentRoster();
            var value = new MBList<Equipment>(equipments);
            FieldInfo equipmentsField = Util.GetInstanceField<MBEquipmentRoster>(newRoster, "_equipments");
            equipmentsField.SetValue(newRoster, value);
            FieldInfo rosterField = Util.GetInstanceField<BasicCharacterObject>(unit, "_equipmentRoster");
            rosterField.SetValue(unit, newRoster);
            unit.InitializeEquipmentsOnLoad(unit);
        }

        /// <summary>
        /// Lists the main hero first, then the companions in the party. Each identifier is the
        /// Hero.
        /// </summary>
        private List<InquiryElement> GetHeroAsTrainer()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            List<Hero> companions = Hero.MainHero.CompanionsInParty.ToList();
            companions.Insert(0, Hero.MainHero);
            foreach (var companion in companions)
            {
                ImageIdentifier i = new ImageIdentifier(CharacterCode.CreateFrom(companion.CharacterObject));
                list.Add(new InquiryElement(companion, companion.Name.ToString(), i));
            }
            return list;
        }

        /// <summary>
        /// Identifiers are durations in hours (config days × 24); a 3 day method gives 72. The
        /// labels show days. GetTrainingMethodTier compares against the same products.
        /// </summary>
        private List<InquiryElement> GetTrainingMethod()
        {
            List<InquiryElement> list = new List<InquiryElement>();
            int hoursPerDay = 24;
            float trainTimeShort = SubModule.Config.TrainTimeShort;
            float trainTimeMedium = SubModule.Config.TrainTimeMedium;
            float trainTimeLong = SubModule.Config.TrainTimeLong;
            TextObject Short = new TextObject("{=custom_troop_training_method_option_short}Short");
            TextObject Medium = new TextObject("{=custom_troop_training_method_option_medium}Medium");
            TextObject Long = new TextObject("{=custom_troop_training_method_option_long}Long");
            TextObject days = new TextObject("{=custom_troop_training_method_days}Days");
            list.Add(new InquiryElement(trainTimeShort * hoursPerDay, Short + ": " + trainTimeShort.ToString() + " " + days, null));
            list.Add(new InquiryElement(trainTimeMedium * hoursPerDay, Medium + ": " + trainTimeMedium.ToString() + " " + days, null));
            list.Add(new InquiryElement(trainTimeLong * hoursPerDay, Long + ": " + trainTimeLong.ToString() + " " + days, null));
            return list;
        }

        private void ProcessTrainUnit()
        {
            SelectTrainer();
        }

        /// <summary>
        /// Choosing a trainer leads on to SelectTrainingMethod with that hero.
        /// </summary>
        private void SelectTrainer()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select_trainer}Choose companion as trainer", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetHeroAsTrainer(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> hero) =>
            {
                SelectTrainingMethod((Hero)GetSelectedItem(hero));
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// On confirm, the start time, duration, trainer and troop are recorded before the trainer
        /// leaves or the wait menu opens, and isTraining is set last. The player hero trains in the
        /// wait menu. A companion is sent away and comes back through the hourly check.
        /// </summary>
        private void SelectTrainingMethod(Hero hero)
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_select_training_method}Select training method", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title.ToString(), text.ToString(), GetTrainingMethod(), true, 1, 1, confirm.ToString(), cancel.ToString(), (List<InquiryElement> days) =>
            {
                startTimeOfTraining = CampaignTime.Now;
                trainingDuration = (float)GetSelectedItem(days);
                trainer = hero;
                trainingUnit = selectedUnit;
                if (hero == Hero.MainHero)
                {
                    GameMenu.SwitchToMenu("custom_troop_training_unit_wait");
                }
                else
                {
                    SendOutHero(hero);
                }
                isTraining = true;
            }, (List<InquiryElement> noItems) => { InformationManager.HideInquiry(); }, "", false), false);
        }

        /// <summary>
        /// Uses the trainer field, which SelectTrainingMethod set just before, for the message. It
        /// removes one of the hero from the main party and disables the hero until
        /// CountHeroTrainingEnd brings them back.
        /// </summary>
        private void SendOutHero(Hero hero)
        {
            string str = "{=custom_troop_menu_trainer_is_gone}{trainer} is assigned as trainer";
            TextObject text = new TextObject(str);
            text.SetTextVariable("trainer", trainer.Name);
            InformationManager.DisplayMessage(new InformationMessage(text.ToString()));
            PartyBase.MainParty.AddMember(hero.CharacterObject, -1);
            hero.ChangeState(Hero.CharacterStates.Disabled);
        }

        private void CountHeroTrainingEnd()
        {

            // Hourly check of a companion's training; the player's ends in the wait menu. Once the
            // elapsed hours reach the duration, the trainer is returned to the party and made
            // active again, and the training is finished.
            if (isTraining && trainer != Hero.MainHero && startTimeOfTraining.ElapsedHoursUntilNow >= trainingDuration)
            {
                string str = "{=custom_troop_menu_trainer_is_back}The training is done. {trainer} is back";
                TextObject text = new TextObject(str);
                text.SetTextVariable("trainer", trainer.Name);
                InformationManager.DisplayMessage(new InformationMessage(text.ToString()));
                PartyBase.MainParty.AddMember(trainer.CharacterObject, 1);
                trainer.ChangeState(Hero.CharacterStates.Active);
                OnTrainingEnd();
            }
            // With training debug on, each hour re-activates every disabled living companion with
            // no issue and clears the training state. Any training still running is then dropped
            // without gains.
            if (SubModule.Config.EnableTrainingDebug)
            {
                foreach (Hero hero in Clan.PlayerClan.Companions)
                {
                    if (hero.HeroState == Hero.CharacterStates.Disabled && hero.IsAlive && hero.Issue == null)
                    {
                        hero.ChangeState(Hero.CharacterStates.Active);
                    }
                }
                isTraining = false;
                trainer = null;
                trainingUnit = null;
            }



        }

        /// <summary>
        /// The gain per skill is whole elapsed days times the method tier, capped at the trainer's
        /// value. Skills where the troop already exceeds the trainer are skipped. For example, 5
        /// days at tier 2 gives +10, so a skill of 40 with a trainer at 45 becomes 45. The changes
        /// are shown in an inquiry.
        /// </summary>
        private void TrainUnit()
        {
            string str = "{=custom_troop_train_report_title}Skill Learned From Trainer For " + ((int)startTimeOfTraining.ElapsedDaysUntilNow).ToString() + " Day(s)";
            TextObject msg = new TextObject(str);

            string txt = "";
            foreach (SkillObject skill in Skills.All.ToList())
            {
                // Elapsed days are truncated, so 4.9 days counts as 4.
                int trainingTier = (int)startTimeOfTraining.ElapsedDaysUntilNow * GetTrainingMethodTier();
                int unitSkillPreTraining = trainingUnit.GetSkillValue(skill);
                int trainerSkill = trainer.GetSkillValue(skill);
                if (unitSkillPreTraining > trainerSkill)
                {
                    continue;
                }
                int skillAfterTraining = unitSkillPreTraining + trainingTier > trainerSkill ? trainerSkill : unitSkillPreTraining + trainingTier;
                SetSkillValue(trainingUnit, skill, skillAfterTraining);
                txt += skill.Name?.ToString() + ": " + unitSkillPreTraining.ToString() + " -> " + skillAfterTraining.ToString() + " ( +" + (skillAfterTraining - unitSkillPreTraining).ToString() + " )\n";
            }
            InformationManager.ShowInquiry(new InquiryData(msg.ToString(), txt, true, false, "OK", "", null, null), true);
        }

        private int GetTrainingMethodTier()
        {
            // trainingDuration is in hours and the config values are in days, so the days are
            // compared in hours. For example a 3 day Short (72h) is below a 7 day Medium and gets
            // tier 1.
            if (trainingDuration >= SubModule.Config.TrainTimeLong * 24) return 3;
            else if (trainingDuration >= SubModule.Config.TrainTimeMedium * 24) return 2;
            else return 1;
        }

        /// <summary>
        /// TrainUnit must run before the fields are cleared, because it reads trainer, trainingUnit
        /// and startTimeOfTraining.
        /// </summary>
        private void OnTrainingEnd()
        {
            TrainUnit();
            // ExitToLast leaves the training wait menu, where only the player's training ends.
            if (trainer == Hero.MainHero) GameMenu.ExitToLast();
            SaveChangeToXml();
            isTraining = false;
            trainer = null;
            trainingUnit = null;
        }

        /// <summary>
        /// Writes into the troop's DefaultCharacterSkills field, read by reflection.
        /// </summary>
        private void SetSkillValue(CharacterObject unit, SkillObject skill, int value)
        {
            var skillsField = Util.GetInstanceField<CharacterObject>(unit, "DefaultCharacterSkills");
            MBCharacterSkills skills = (MBCharacterSkills)skillsField.GetValue(unit);
            skills.Skills.SetPropertyValue(skill, value);
        }

        /// <summary>
        /// Text entry for the new troop's name, which is passed to ManageUpgradePath.
        /// </summary>
        private void GetInputNewUnitName()
        {
            TextObject title = new TextObject("{=custom_troop_select}Select", null);
            TextObject text = new TextObject("{=custom_troop_new_unit_name}New Unit Name", null);
            TextObject confirm = new TextObject("{=custom_troop_confirm}Confirm", null);
            TextObject cancel = new TextObject("{=custom_troop_cancel}Cancel", null);
            var inquiry = new TextInquiryData(title.ToString(), text.ToString(), true, true, confirm.ToString(), cancel.ToString(), (string name) =>
            {
                ManageUpgradePath(name);
            }, () =>
            {
                InformationManager.HideInquiry();
            });
            InformationManager.ShowTextInquiry(inquiry, false);
        }

        /// <summary>
        /// The id is "custom_" plus the name in lower case with spaces turned into underscores, so
        /// "Heavy Guard" becomes "custom_heavy_guard". The new troop starts with no upgrade
        /// targets, the fighter_custom face, the selected troop's culture, and fresh skill storage.
        /// </summary>
        private CharacterObject CreateCharacterObject(string unitName)
        {
            string tid = "custom_" + unitName.Replace(' ', '_').ToLower();
            CharacterObject newU = MBObjectManager.Instance.CreateObject<CharacterObject>(tid);
            var prop = Util.GetInstanceProperty<CharacterObject>(newU, "UpgradeTargets");
            prop.SetValue(newU, new CharacterObject[] { });
            prop = Util.GetInstanceProperty<CharacterObject>(newU, "BodyPropertyRange");
            prop.SetValue(newU, MBObjectManager.Instance.GetObject<MBBodyProperty>("fighter_custom"));
            newU.StringId = tid;
            ChangeUnitName(newU, unitName);
            newU.Culture = selectedUnit.Culture;
            // Level is five above the selected troop's, and each skill the selected troop has
            // above 0 is copied plus 50: level 11 with skill 30 becomes 16 and 80.
            newU.Level = selectedUnit.Level + 5;
            var skillsField = Util.GetInstanceField<CharacterObject>(newU, "CharacterSkills");
            skillsField.SetValue(newU, new MBCharacterSkills());
            foreach (var s in Skills.All.ToList())
            {
                if (selectedUnit.GetSkillValue(s) > 0) SetSkillValue(newU, s, selectedUnit.GetSkillValue(s) + 50);
            }
            // CreateEmptyEquipmentForInit reads the set count for the new id from the XML and
            // creates at least one empty pair.
            CreateEmptyEquipmentForInit(newU);
            return newU;
        }

        /// <summary>
        /// Order: the object is created, its XML entry is added under the selected troop's id, and
        /// then the upgrade target link is added.
        /// </summary>
        private void ManageUpgradePath(string newUnitName)
        {
            CharacterObject newUnit = CreateCharacterObject(newUnitName);
            xmlManager.AddUnitToXml(xmlManager.GetCampaignXml(), selectedUnit.StringId, newUnit);
            AddUpgradePath(newUnit);
        }

        /// <summary>
        /// Keeps only the first existing target and appends the new troop. The menu allows this
        /// only with fewer than two targets, so the result has one or two.
        /// </summary>
        private void AddUpgradePath(CharacterObject newUnit)
        {
            List<CharacterObject> list = new List<CharacterObject>();
            var prop = Util.GetInstanceProperty<CharacterObject>(selectedUnit, "UpgradeTargets");
            CharacterObject t1 = (selectedUnit.UpgradeTargets?.Length ?? 0) > 0 ? selectedUnit.UpgradeTargets[0] : null;
            if (t1 != null) list.Add(t1);
            list.Add(newUnit);
            prop.SetValue(selectedUnit, list.ToArray());
        }

        /// <summary>
        /// Deletion happens only after confirmation, and cancelling does nothing.
        /// </summary>
        private void ConfirmRemoveTroop(CharacterObject unit)
        {
            InformationManager.ShowInquiry(new InquiryData("Confirm", "Delete " + unit.Name?.ToString(), true, true, "Confirm", "Cancel", () => RemoveTroop(unit), null, ""), true);
        }

        /// <summary>
        /// Removes a troop everywhere. It is dropped from the upgrade targets of each custom troop
        /// that points to it (matched by StringId), from those parents' paths in both XML
        /// documents, from every mobile party, and from both documents, each written to its file at
        /// once. The selection is then cleared.
        /// </summary>
        private void RemoveTroop(CharacterObject deleteUnit)
        {
            List<CharacterObject> updateCustomUnitList = new List<CharacterObject>();
            foreach (string id in xmlManager.GetAllCustomTroopId())
            {
                CharacterObject unit = GetCharacterObject(id);
                if (unit != null && (unit.UpgradeTargets?.Length ?? 0) > 0)
                {
                    if (unit.UpgradeTargets.Contains(deleteUnit))
                    {
                        updateCustomUnitList.Add(unit);
                        var prop = Util.GetInstanceProperty<CharacterObject>(unit, "UpgradeTargets");
                        prop.SetValue(unit, unit.UpgradeTargets.Where(x => !x.StringId.Equals(deleteUnit.StringId)).ToArray());
                    }
                }
            }
            if (updateCustomUnitList.Count > 0)
            {
                foreach (CharacterObject parentNode in updateCustomUnitList)
                {
                    // For each parent, the origin XML is written to the troop file path and the
                    // campaign XML to the campaign path.
                    XDocument o = xmlManager.RemoveUpgradePathFromXml(xmlManager.GetOriginXml(), parentNode, deleteUnit);
                    o.Save(xmlManager.GetTroopFilePath());
                    o = xmlManager.RemoveUpgradePathFromXml(xmlManager.GetCampaignXml(), parentNode, deleteUnit);
                    o.Save(xmlManager.GetCampaignFilePath());
                }
            }
            RemoveUnitFromMap(deleteUnit);
            XDocument d = xmlManager.RemoveUnitFromXml(xmlManager.GetOriginXml(), deleteUnit);
            d.Save(xmlManager.GetTroopFilePath());
            d = xmlManager.RemoveUnitFromXml(xmlManager.GetCampaignXml(), deleteUnit);
            d.Save(xmlManager.GetCampaignFilePath());
            selectedUnit = null;
            AfterChange();
        }

        /// <summary>
        /// Reads CampaignObjectManager's private _mobileParties list and removes every member and
        /// prisoner of this troop from each party.
        /// </summary>
        private void RemoveUnitFromMap(CharacterObject unit)
        {
            FieldInfo fieldInfo = Util.GetInstanceField<CampaignObjectManager>(Campaign.Current.CampaignObjectManager, "_mobileParties");
            List<MobileParty> parties = (List<MobileParty>)fieldInfo.GetValue(Campaign.Current.CampaignObjectManager);
            foreach (MobileParty party in parties)
            {
                PartyBase partyBase = party.Party;
                if (partyBase.MemberRoster.Contains(unit))
                {
                    partyBase.MemberRoster.RemoveTroop(unit, partyBase.MemberRoster.GetTroopCount(unit));
                }
                if (partyBase.PrisonRoster.Contains(unit))
                {
                    partyBase.PrisonRoster.RemoveTroop(unit, partyBase.PrisonRoster.GetTroopCount(unit));
                }
            }
        }

        /// <summary>
        /// Each inquiry here passes 1 and 1 as its selection counts, so the first element is the
        /// choice.
        /// </summary>
        private object GetSelectedItem(List<InquiryElement> list)
        {
            return list[0].Identifier;
        }
        #endregion

        #region Internal
        /// <summary>
        /// These split a troop's sets the same way ChangeUnitEquipment does. GetTroopEquipment
        /// returns one element per slot named in XmlManager.equipmentSlot.
        /// </summary>
        internal static List<Equipment> GetTroopEquipmentSet(CharacterObject unit)
        {
            return unit.AllEquipments.Where(x => !x.IsCivilian).ToList();
        }

        internal static List<Equipment> GetTroopCivEquipmentSet(CharacterObject unit)
        {
            return unit.AllEquipments.Where(x => x.IsCivilian).ToList();
        }

        internal static List<EquipmentElement> GetTroopEquipment(Equipment equipment)
        {
            List<EquipmentElement> list = new List<EquipmentElement>();
            for (int i = 0; i < XmlManager.equipmentSlot.Length; i++)
                list.Add(equipment[i]);
            return list;
        }

        internal static CharacterObject GetCharacterObject(string unitId)
        {
            return MBObjectManager.Instance.GetObject<CharacterObject>(unitId);
        }

        internal ItemObject GetItemObject(string itemId)
        {
            return MBObjectManager.Instance.GetObject<ItemObject>(itemId);
        }
        #endregion

        #region Influence
        /// <summary>
        /// Deducts only when the clan has at least the amount. A cost of 10 with exactly 10
        /// influence succeeds and leaves 0. Otherwise it shows a message and returns false.
        /// </summary>
        private bool InfluenceTransaction(float amount)
        {
            if (IsEnoughInfluence(amount))
            {
                DeductInfluence(amount);
                return true;
            }
            else
            {
                string str = "{=custom_troop_not_enough_influence}You do not have enough influence to recruit this unit";
                DisplayMessage(str);
                return false;
            }
        }

        private bool IsEnoughInfluence(float amount)
        {
            return Clan.PlayerClan.Influence >= amount;
        }

        private void DeductInfluence(float amount)
        {
            Clan.PlayerClan.Influence = Clan.PlayerClan.Influence - amount;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// The string goes through TextObject, so a "{=...}" key in a message is handled before
        /// display.
        /// </summary>
        private void DisplayMessage(string str)
        {
            TextObject textObject = new TextObject(str);
            InformationManager.DisplayMessage(new InformationMessage(textObject.ToString()));
        }

        /// <summary>
        /// Returns true when the player hero leads the clan's kingdom, and false when there is no
        /// kingdom. When the config allows custom troops without a kingdom, it always returns true.
        /// </summary>
        private bool IsIndependentKingdom()
        {
            bool isIndependent = Clan.PlayerClan.Kingdom?.Leader == Hero.MainHero;
            if (SubModule.Config.EnableCustomUnitWithoutKingdom)
            {
                isIndependent = true;
            }
            return isIndependent;
        }

        /// <summary>
        /// This check and the two below read Settlement.CurrentSettlement, so they serve menu
        /// conditions while the player is in a settlement.
        /// </summary>
        private bool IsOwnedSettlement()
        {
            return Settlement.CurrentSettlement.OwnerClan == Clan.PlayerClan;
        }

        private bool IsTown()
        {
            return Settlement.CurrentSettlement.IsTown;
        }

        private bool IsCastle()
        {
            return Settlement.CurrentSettlement.IsCastle;
        }
        /// <summary>
        /// Switching to the custom troop menu redraws it, and its initializer calls
        /// UpdateTextVariables.
        /// </summary>
        private void RefreshMenu()
        {
            GameMenu.SwitchToMenu("custom_troop_menu");
        }

        /// <summary>
        /// Calls the non-public SetName through reflection.
        /// </summary>
        private void ChangeUnitName(CharacterObject unit, string name)
        {
            typeof(BasicCharacterObject).GetMethod("SetName", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(unit, new object[] { new TextObject(name) });
        }
        #endregion
        /// <summary>
        /// Saves the training state with the game, so a companion's training can end after loading.
        /// The selection, the set index and the item pool switches are not saved.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("customTroopIsTraining", ref isTraining);
            dataStore.SyncData("customTroopTrainingDuration", ref trainingDuration);
            dataStore.SyncData("customTroopStartTimeOfTraining", ref startTimeOfTraining);
            dataStore.SyncData("customTroopTrainingUnit", ref trainingUnit);
            dataStore.SyncData("customTroopTrainer", ref trainer);
        }
    }
}
