/*
 * Reads config.json beside the mod assembly into the static Config when the submodule loads,
 * before any game starts. On each game start it shows a message and, only for campaigns, registers
 * CustomTroopBehavior and the stats model that raises the tier cap.
 */
using System;
using System.IO;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Newtonsoft.Json;
using CustomTroop.Model;

namespace CustomTroop
{
    internal class SubModule : MBSubModuleBase
    {
        /// <summary>
        /// Resolved once from the loaded assembly's folder, so it does not depend on the game's
        /// working directory.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.json");

        public static Config Config { get; private set; }

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            LoadConfig();
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            InformationManager.DisplayMessage(new InformationMessage("CustomTroop OnGameStart"));
            // Other game types get only the message above, with no behavior or model added.
            if (game.GameType is Campaign)
            {
                CampaignGameStarter campaignGameStarter = (CampaignGameStarter)gameStarterObject;
                campaignGameStarter.AddBehavior(new CustomTroopBehavior());
                campaignGameStarter.AddModel(new CustomCharacterStatsModel());
            }
        }

        private static void LoadConfig()
        {
            // With no file, Config is left unassigned, which is null on first load.
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            try
            {
                Config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigFilePath));
            }
            catch
            {
                // Any read or parse failure is rethrown as one generic exception without the inner
                // error attached.
                throw new Exception("Config Encounter Errors.");
            }
        }
    }
}
