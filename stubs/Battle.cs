// Stand-in for the host game's battle types that src calls: armies, the AI-versus-AI battle
// operation and the battle scene's facade.
using SongsOfConquest.Adventure.Map;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Common.Ai;
using SongsOfConquest.Common.Army;
using SongsOfConquest.Common.Battle.Facade;
using SongsOfConquest.Common.Gamestate.Facade;

namespace SongsOfConquest.Common.Army {

    public enum TroopUpgradeType { None, Upgraded, Max }

    public record Army(int Budget, int StackCount, TroopUpgradeType MinUpgrade, TroopUpgradeType MaxUpgrade);

    public interface IArmyFactory {
        Army Create(int budget, int stackCount, TroopUpgradeType minUpgrade, TroopUpgradeType maxUpgrade);
    }

    public class ArmyFactory : IArmyFactory {
        public Army Create(int budget, int stackCount, TroopUpgradeType minUpgrade, TroopUpgradeType maxUpgrade) =>
            new(budget, stackCount, minUpgrade, maxUpgrade);
    }

}

namespace SongsOfConquest.Client.Battle.AsyncOperations {

    public record AOHostVSAIBattle(AOHostVSAIBattle.Settings BattleSettings) : IAsyncOperation {
        public string SceneName => SceneType.PostBattleOnly.SceneName;

        public record Settings {
            public Army AttackerArmy { get; set; }
            public AiMode AttackerAIMode { get; set; }
            public AiDifficulty AttackerAIDifficulty { get; set; }
            public Army DefenderArmy { get; set; }
            public AiMode DefenderAIMode { get; set; }
            public AiDifficulty DefenderAIDifficulty { get; set; }
        }
    }

}

namespace SongsOfConquest.Common.Battle.Facade {

    public interface IClientBattleFacade {
        FacadeCommands Commands { get; }
        Level Level { get; }
    }

}

namespace SongsOfConquest.Client.Battle {

    public record ClientBattleFacade(Level Level) : IClientBattleFacade {
        public FacadeCommands Commands { get; } = new();
    }

}
