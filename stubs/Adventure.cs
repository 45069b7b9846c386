// Stand-in for the host game's adventure types that src calls: maps and their provider, random
// map templates, factions, the lobby with its server side, the operations, the adventure facade,
// selection and camera.
using Cysharp.Threading.Tasks;
using Fennelia.Networking;
using Fennelia.Utilities;
using SongsOfConquest.Adventure.Map;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Client.Settings;
using SongsOfConquest.Common;
using SongsOfConquest.Common.Adventure;
using SongsOfConquest.Common.Ai;
using SongsOfConquest.Common.Gamestate;
using SongsOfConquest.Common.Lobby;
using SongsOfConquest.Common.Map;

namespace SongsOfConquest.Common.Map {

    public record struct MapProviderData {
        public string name;
        public int playerCount;
        public uint seed;
    }

    public class MapSettings { }

    public interface IRandomMapGenerator { Promise<MapProviderData[]> GetAllRandomMapsData(); }

    public class RandomMapGenerator : IRandomMapGenerator {
        public Promise<MapProviderData[]> GetAllRandomMapsData() => new(new MapProviderData[] {
            new() { name = "Random Islands", playerCount = 4 },
            new() { name = "Random Continents", playerCount = 6 },
            new() { name = "Random Duel", playerCount = 2 }
        });
    }

}

namespace SongsOfConquest.Adventure.Map {

    public record MapMetadata(string Name, int PlayerCount) {
        public int GetTotalPlayerCount() => PlayerCount;
    }

    public record GameMap(MapMetadata Metadata);

    public record Level(GameMap Map) {
        public GameMap GetMap() => Map;
    }

}

namespace SongsOfConquest.Server.Adventure.Map.Provider {

    public interface IAdventureMapProvider {
        UniTask GetInternalSkirmishLevelsData(List<MapProviderData> result);
        UniTask<GameMap> GetLevel(MapProviderData data, FactionType[] factions, CancellationToken cancellation);
    }

    public class AdventureMapProvider : IAdventureMapProvider {
        private static readonly MapProviderData[] _skirmishMaps = {
            new() { name = "DEV_Sandbox", playerCount = 2 },
            new() { name = "Twin Rivers", playerCount = 3 },
            new() { name = "Crimson Coast", playerCount = 4 },
            new() { name = "Highlands", playerCount = 6 }
        };

        public UniTask GetInternalSkirmishLevelsData(List<MapProviderData> result) {
            result.AddRange(_skirmishMaps);
            return UniTask.CompletedTask;
        }

        public UniTask<GameMap> GetLevel(MapProviderData data, FactionType[] factions, CancellationToken cancellation) =>
            UniTask.FromResult(new GameMap(new MapMetadata(data.name, data.playerCount)));
    }

}

namespace SongsOfConquest.Common.Gamestate {

    public enum FactionType { Neutral, Ironhold, Verdant, Duskmere, Experimental }

    public record FactionDefinition(FactionType Type, ContentProfileType ContentProfile);

    public readonly record struct FactionReference(int Id) {
        public FactionType GetAsType() => (FactionType)Id;
    }

    public interface IFactionLookup {
        int FactionCount { get; }
        FactionDefinition GetFaction(int index);
    }

    public class FactionLookup : IFactionLookup {
        private readonly FactionDefinition[] _factions = {
            new(FactionType.Neutral, ContentProfileType.Release),
            new(FactionType.Ironhold, ContentProfileType.Release),
            new(FactionType.Verdant, ContentProfileType.Release),
            new(FactionType.Duskmere, ContentProfileType.IncludeSkirmishMaps),
            new(FactionType.Experimental, ContentProfileType.Development)
        };

        public int FactionCount => _factions.Length;
        public FactionDefinition GetFaction(int index) => _factions[index];
    }

}

namespace SongsOfConquest.Common.Lobby {

    public class PlayerSettings {
        public float IncomeMultiplier { get; set; }

        public void SetFromAiDifficulty(IAiAdventureDifficultySettings settings, AiDifficulty difficulty) =>
            IncomeMultiplier = settings.GetIncomeMultiplier(difficulty);
    }

    public class TeamState {
        public int Id { get; set; }
        public string StoredName { get; set; }
        public AiMode AiMode { get; set; }
        public AiDifficulty AiDifficulty { get; set; }
        public int FactionIndex { get; set; }
        public PlayerSettings PlayerSettings { get; set; } = new();
    }

    public class LobbyState {
        public string MapName { get; set; }
        public List<TeamState> Teams { get; set; } = new();
    }

    public interface ILobbyStateFactory {
        Promise<LobbyState> Create(IGame game, MapProviderData map, Action<LobbyState> onChanged);
    }

    public class LobbyStateFactory : ILobbyStateFactory {
        public Promise<LobbyState> Create(IGame game, MapProviderData map, Action<LobbyState> onChanged) =>
            new(new LobbyState { MapName = map.name, Teams = game.client.Teams.All.Select(t => new TeamState { Id = t.TeamID }).ToList() });
    }

    public interface IServerLobbyFacade { void Deserialize(string json); }

    /// <summary>The server side of the lobby: it reads the JSON into its own lobby state.</summary>
    public class ServerLobbyFacade : IServerLobbyFacade {
        private readonly IJsonSerializer _json;

        public ServerLobbyFacade(IJsonSerializer json) => _json = json;

        public LobbyState State { get; private set; }

        public void Deserialize(string json) {
            State = _json.FromJson<LobbyState>(json);
            UnityEngine.Debug.Log($"Server lobby for {State.MapName}:");
            foreach (var team in State.Teams) {
                UnityEngine.Debug.Log($"  team {team.Id}: {team.StoredName ?? "open"}, {team.AiMode}, {team.AiDifficulty}, " +
                                      $"{(FactionType)team.FactionIndex}, income x{team.PlayerSettings.IncomeMultiplier}");
            }
        }
    }

}

namespace SongsOfConquest.Common.Adventure {

    public enum AdventureGameMode { Player }

    public class LevelStartInfo {
        public AdventureGameMode Mode { get; set; }
        public string AppVersion { get; set; }
        public MapProviderData MapProviderData { get; set; }
    }

    public record Commander(string Name);
    public record OnCommanderMovedPayload(Commander commander);
    public record AdventureGameResult(int WinningTeam);

}

namespace SongsOfConquest.Common.Gamestate.Facade {

    /// <summary>The commands that a facade reports; a move and a win are commands too.</summary>
    public class FacadeCommands {
        public event Action<OnCommanderMovedPayload> OnCommanderMoved;
        public event Action<AdventureGameResult> OnWinConditionComplete;
        public event Action OnAnyCommand;

        public void Command() => OnAnyCommand?.Invoke();

        public void MoveCommander(Commander commander) {
            Command();
            OnCommanderMoved?.Invoke(new OnCommanderMovedPayload(commander));
        }

        public void CompleteWinCondition(AdventureGameResult result) {
            Command();
            OnWinConditionComplete?.Invoke(result);
        }
    }

    public interface IClientAdventureFacade {
        FacadeCommands Commands { get; }
        Level Level { get; }
    }

    public record ClientAdventureFacade(Level Level) : IClientAdventureFacade {
        public FacadeCommands Commands { get; } = new();
    }

}

namespace SongsOfConquest.Client.Adventure.AsyncOperations {

    public record AOLocalAdventure(NetworkLocation Location) : IAsyncOperation {
        public string SceneName => "AdventureLobbyScene";
    }

    public record AOSetupAdventure(IGame Game, NetworkLocation Location, MapProviderData Data, MapSettings MapSettings,
                                   LevelStartInfo StartInfo) : IAsyncOperation {
        public string SceneName => SceneType.Adventure.SceneName;

        public override string ToString() =>
            $"AOSetupAdventure {{ Map = {Data.name}, Seed = {Data.seed}, Players = {Data.playerCount}, Location = {Location}, " +
            $"Mode = {StartInfo.Mode}, AppVersion = {StartInfo.AppVersion} }}";
    }

}

namespace SongsOfConquest.Client.Gamestate {

    public interface ICameraController { }
    public class CameraController : ICameraController { }

    public enum SelectionSource { Player, AI }

    public interface ISelectionHandler { void Select(Commander commander, SelectionSource source); }

    public class SelectionHandler : ISelectionHandler {
        public Commander Selected { get; private set; }

        public void Select(Commander commander, SelectionSource source) {
            Selected = commander;
            UnityEngine.Debug.Log($"Selected {commander.Name} ({source})");
        }
    }

}
