// Stands in for the game: TaleWorlds.CampaignSystem.GameMenus, only the members the CustomTroop
// mod calls, and the moves between menus.
using System.Collections.Generic;

namespace TaleWorlds.CampaignSystem.GameMenus
{
    public class MenuContext
    {
        public GameMenu GameMenu { get; }

        internal MenuContext(GameMenu gameMenu) => GameMenu = gameMenu;
    }

    public class MenuCallbackArgs
    {
        public GameMenuOption.LeaveType optionLeaveType;

        public MenuContext MenuContext { get; }

        internal MenuCallbackArgs(GameMenu gameMenu) => MenuContext = new MenuContext(gameMenu);
    }

    public class GameMenuOption
    {
        public enum LeaveType { Wait, Leave, Manage, Trade, Craft }

        public delegate bool OnConditionDelegate(MenuCallbackArgs args);

        public delegate void OnConsequenceDelegate(MenuCallbackArgs args);

        internal readonly string Id, Text;
        internal readonly OnConditionDelegate Condition;
        internal readonly OnConsequenceDelegate Consequence;

        internal GameMenuOption(string id, string text, OnConditionDelegate condition, OnConsequenceDelegate consequence)
        {
            Id = id;
            Text = text;
            Condition = condition;
            Consequence = consequence;
        }
    }

    public class GameMenu
    {
        public enum MenuAndOptionType { RegularMenuOption, WaitMenuShowOnlyProgressOption }

        public delegate void OnInitDelegate(MenuCallbackArgs args);

        public delegate void OnTickDelegate(MenuCallbackArgs args, CampaignTime dt);

        internal readonly string Id, Text;
        internal readonly OnInitDelegate Init;
        internal readonly List<GameMenuOption> Options = new List<GameMenuOption>();
        internal OnTickDelegate Tick;
        internal GameMenuOption.OnConditionDelegate WaitCondition;
        internal GameMenuOption.OnConsequenceDelegate WaitConsequence;
        internal MenuAndOptionType Type;
        internal float Progress;

        internal GameMenu(string id, string text, OnInitDelegate init)
        {
            Id = id;
            Text = text;
            Init = init;
        }

        /// <summary>
        /// This stub ignores targetedWaitingTime and stores only the initial progress, unlike the
        /// game, which keeps the targeted waiting time as well.
        /// </summary>
        public void SetTargetedWaitingTimeAndInitialProgress(float targetedWaitingTime, float initialProgress) => Progress = initialProgress;

        public void SetProgressOfWaitingInMenu(float progress) => Progress = progress;

        /// <summary>
        /// Enters the menu and runs its init; the menu left behind is remembered for ExitToLast.
        /// </summary>
        public static void SwitchToMenu(string menuId)
        {
            Campaign campaign = Campaign.Current;
            if (campaign.CurrentMenu != null && campaign.CurrentMenu.Id != menuId)
            {
                campaign.MenuHistory.Push(campaign.CurrentMenu.Id);
            }
            Enter(campaign.Menus[menuId]);
        }

        /// <summary>
        /// Goes back to the menu the player came from; with none, the player stays.
        /// </summary>
        public static void ExitToLast()
        {
            Campaign campaign = Campaign.Current;
            if (campaign.MenuHistory.Count > 0)
            {
                Enter(campaign.Menus[campaign.MenuHistory.Pop()]);
            }
        }

        private static void Enter(GameMenu menu)
        {
            Campaign.Current.CurrentMenu = menu;
            menu.Init?.Invoke(new MenuCallbackArgs(menu));
        }
    }
}
