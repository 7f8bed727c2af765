// Stands in for the game: TaleWorlds.MountAndBlade, only the members the CustomTroop mod calls.
using TaleWorlds.Core;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }

        protected virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }

        internal void Load() => OnSubModuleLoad();

        internal void StartGame(Game game, IGameStarter gameStarter) => OnGameStart(game, gameStarter);
    }
}
