// Stand-in for the host game's settings, menu, loading, game and AI types that src calls: plain
// declarations, with the small working parts that the host's services need.
using Fennelia.Utilities;
using SongsOfConquest.Client.Settings;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Common;
using Zenject;

namespace SongsOfConquest.Client.Settings {

    public enum AutoplayerType { None, Battle, Adventure }
    public enum ContentProfileType { None, Release, IncludeSkirmishMaps, Development }

    public interface ILaunchSettings {
        AutoplayerType AutoplayerType { get; }
        string[] AutoHotseatAdventureMaps { get; }
        bool AutoHotseatUseRandomMaps { get; }
        string[] AutoHotseatAdventureSeeds { get; }
    }

    public record LaunchSettings(
        AutoplayerType AutoplayerType,
        string[] AutoHotseatAdventureMaps = null,
        bool AutoHotseatUseRandomMaps = false,
        string[] AutoHotseatAdventureSeeds = null) : ILaunchSettings;

    public class DebugSettings {
        public bool ShowStatsMonitor { get; set; }
        public ContentProfileType ContentProfile { get; set; } = ContentProfileType.Release;
    }

    public interface IClientSettings {
        bool Fullscreen { get; set; }
        DebugSettings Debug { get; }
        bool CameraFollowHostileCommanders { get; set; }
        bool CameraFollowOwnCommanders { get; set; }
    }

    public class ClientSettings : IClientSettings {
        public bool Fullscreen { get; set; }
        public DebugSettings Debug { get; } = new();
        public bool CameraFollowHostileCommanders { get; set; }
        public bool CameraFollowOwnCommanders { get; set; }
    }

}

namespace SongsOfConquest.Common.Utilities {

    public static class ContentProfileExtensions {
        /// <summary>A profile includes the content of its own level and of the levels below.</summary>
        public static bool IsIncludedInProfile(this ContentProfileType profile, ContentProfileType content) => content <= profile;
    }

}

namespace SongsOfConquest.Common {

    public interface IGame {
        GameClient client { get; }
        GameServer server { get; }
    }

    /// <summary>A local game: the client's teams, and a server whose context holds its services.</summary>
    public class Game : IGame {
        public Game(params object[] serverServices) => server = new GameServer(new ServerContext(serverServices));

        public GameClient client { get; } = new();
        public GameServer server { get; }
    }

    public class GameClient { public TeamManager Teams { get; } = new(); }
    public record GameServer(ServerContext Context);

    public class ServerContext {
        private readonly object[] _services;

        public ServerContext(object[] services) => _services = services;

        public T GetInstance<T>() => _services.OfType<T>().First();
    }

    public record Team(int TeamID) {
        public string Name { get; set; }
        public bool Joined { get; set; }
    }

    public class TeamManager {
        public Team[] All { get; } = Enumerable.Range(0, 8).Select(id => new Team(id)).ToArray();

        public void Kick(int teamId) => All[teamId].Joined = false;
        public void Join(int teamId) => All[teamId].Joined = true;
        public void SetName(int teamId, string name) => All[teamId].Name = name;
    }

}

namespace SongsOfConquest.Common.Ai {

    public enum AiMode { None, Easy, Humanity }
    public enum AiDifficulty { Easy, Normal, Hard }

    public interface IAiAdventureDifficultySettings { float GetIncomeMultiplier(AiDifficulty difficulty); }

    public class AiAdventureDifficultySettings : IAiAdventureDifficultySettings {
        public float GetIncomeMultiplier(AiDifficulty difficulty) => 0.75f + 0.25f * (int)difficulty;
    }

}

namespace SongsOfConquest.Common.Ai.Debug {

    public record LogMessage(DateTime Timestamp, string Message);

    public static class AiDebugLogger {
        public static readonly List<LogMessage> LogMessages = new();

        public static void Log(string message) => LogMessages.Add(new LogMessage(DateTime.Now, message));
    }

}

namespace SongsOfConquest.Client.Menu {

    public enum MainMenuSceneType { Legacy, Modern }

    public static class MainMenuSceneUtility {
        public static MainMenuSceneType Current;

        public static MainMenuSceneType GetMainMenuSceneType() => Current;
    }

    public interface IMenuSystem {
        ISceneLoader SceneLoader { get; }
        void AbandonGame(IGame game, SceneType scene, Action onAbandoned = null);
    }

}

namespace SongsOfConquest.Client.Menu.Loading {

    public record SceneType(string SceneName) {
        public static readonly SceneType MainMenu = new("MainMenu");
        public static readonly SceneType Adventure = new("Adventure");
        public static readonly SceneType Battle = new("Battle");
        public static readonly SceneType PostBattleOnly = new("PostBattle");
    }

    public enum SceneLoaderState { Idle, ReadyToFinalize }

    public interface ISceneLoader {
        SceneLoaderState State { get; }
        void FinalizeLoading();
        void StartAsyncOperation(Action<DiContainer> install, bool useLoadingScreen);
    }

    /// <summary>An operation that the scene loader resolves from the container it installed; it leads to a scene.</summary>
    public interface IAsyncOperation { string SceneName { get; } }

}
