/*
 * Runs unattended hotseat adventure games in a loop through the main menu, lobby, adventure and
 * battle scenes, with every team set to easy AI. HandleSceneLoaded only records which state a
 * newly loaded scene maps to, and Update applies that change after ticking the state machine. The
 * enter handlers then resolve their services from the stored scene container. The lobby handler
 * picks the next map from a rotation or takes a random generated map, and LoadMap fills the lobby
 * with AI teams before starting the adventure scene. Winning abandons back to the main menu, which
 * restarts the cycle, and 900 seconds without any command sends a bug report and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using Fennelia.Cartography;
using Fennelia.Utilities;
using Fennelia.Networking;
using SongsOfConquest.Adventure.Map;
using SongsOfConquest.Client.Adventure.AsyncOperations;
using SongsOfConquest.Client.Battle;
using SongsOfConquest.Client.Gamestate;
using SongsOfConquest.Client.Menu;
using SongsOfConquest.Client.Menu.BugReporting;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Client.Settings;
using SongsOfConquest.Common;
using SongsOfConquest.Common.Adventure;
using SongsOfConquest.Common.Ai;
using SongsOfConquest.Common.Ai.Debug;
using SongsOfConquest.Common.Battle.Facade;
using SongsOfConquest.Common.Gamestate;
using SongsOfConquest.Common.Gamestate.Facade;
using SongsOfConquest.Common.Lobby;
using SongsOfConquest.Common.Map;
using SongsOfConquest.Common.Utilities;
using SongsOfConquest.Server.Adventure.Map.Provider;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SongsOfConquest.Client.Autoplay
{
    /// <summary>
    /// Its Update must be called every frame, because both scene finalization and the pending state
    /// changes happen there.
    /// </summary>
    public class HotseatAdventureAutoplayer : IAutoplayer
    {
        /// <summary>
        /// There is one state per handled scene plus two terminal states. None is the start state
        /// and has no handlers.
        /// </summary>
        private enum State
        {
            None,
            MainMenu,
            AdventureLobby,
            Adventure,
            Battle,
            SendBugReport,
            ShutdownApplication
        }

        public const string AutoPlayBugReportKey = "adventureAutoplayBugReport";
        public const string AutoPlayTimescale = "adventureAutoPlayTimescale";
        public const string AutoPlayForceQuickBattle = "adventureAutoPlayForceQuickBattle";

        /// <summary>
        /// This is checked only when the inactivity timer expires. When it is false, the timer just
        /// logs and starts counting again.
        /// </summary>
        private bool _sendBugReportOnTimeout = true;

        private StateMachine<State> _stateMachine = new StateMachine<State>("UnknownGraph");

        /// <summary>
        /// Holds the container of the most recently handled scene. Every handler resolves from it,
        /// so HandleSceneLoaded sets it before the matching state is entered.
        /// </summary>
        private DiContainer _sceneContainer;

        /// <summary>
        /// A pending change written by HandleSceneLoaded and applied in Update. If two scenes load
        /// between Updates, only the last target is kept.
        /// </summary>
        private bool _changeState;
        private State _stateToChange;

        private IAsyncTaskProcessor _taskProcessor;
        private readonly ITime _time;
        private readonly IClientSettings _clientSettings;

        /// <summary>
        /// Map name fragments, used in order through GetNextAdventureMapIndex. The array must be
        /// non-empty when random maps are off, since the index is taken modulo its length.
        /// </summary>
        private string[] _adventureMapRotation;
        private readonly bool _useRandomMaps;
        /// <summary>
        /// This array is optional. Its entries are parsed as unsigned integers, so a non-numeric
        /// entry throws when its turn comes.
        /// </summary>
        private string[] _adventureSeedRotation;
        private ISceneLoader _sceneLoader;
        private readonly IJsonSerializer _jsonSerializer;

        private IClientAdventureFacade _facade;
        private ICameraController _cameraController;
        private IClientBattleFacade _battleFacade;
        private IFactionLookup _factionLookup;
        private IRandomMapGenerator _randomMapGenerator;
        private ICartographyConverter _converter;
        private ILobbyStateFactory _lobbyStateFactory;
        private ISelectionHandler _selectionHandler;

        /// <summary>
        /// Overrides client settings for unattended play before any state runs. Widening the
        /// content profile also changes which factions GetAllAvailableFactionIds accepts and what
        /// the bug report lists.
        /// </summary>
        public HotseatAdventureAutoplayer(
            IAsyncTaskProcessor taskProcessor,
            ITime time,
            IClientSettings clientSettings,
            IFactionLookup factionLookup,
            IRandomMapGenerator randomMapGenerator,
            string[] mapRotation,
            bool useRandomMaps,
            string[] seedRotation,
            ISceneLoader sceneLoader,
            IJsonSerializer jsonSerializer)
        {
            _taskProcessor = taskProcessor;
            _time = time;
            _clientSettings = clientSettings;
            _factionLookup = factionLookup;
            _randomMapGenerator = randomMapGenerator;
            _adventureMapRotation = mapRotation;
            _useRandomMaps = useRandomMaps;
            _adventureSeedRotation = seedRotation;
            _sceneLoader = sceneLoader;
            _jsonSerializer = jsonSerializer;

            _clientSettings.Debug.ContentProfile = ContentProfileType.IncludeSkirmishMaps;
            _clientSettings.CameraFollowHostileCommanders = true;
            _clientSettings.CameraFollowOwnCommanders = true;

            // Adventure and Battle share HandleShutdownTimerUpdate as their per-frame handler, so
            // the inactivity timer only advances in those two states.
            _stateMachine.RegisterState(State.None);
            _stateMachine.RegisterState(
                State.MainMenu,
                HandleMainMenuEnter);
            _stateMachine.RegisterState(
                State.AdventureLobby,
                HandleAdventureLobbyEnter);
            _stateMachine.RegisterState(
                State.Adventure,
                HandleAdventureSceneEnter,
                HandleShutdownTimerUpdate,
                HandleAdventureSceneExit);
            _stateMachine.RegisterState(
                State.Battle,
                HandleBattleSceneEnter,
                HandleShutdownTimerUpdate,
                HandleBattleSceneExit);
            _stateMachine.RegisterState(
                State.SendBugReport,
                SendBugReportEnter);
            _stateMachine.RegisterState(
                State.ShutdownApplication,
                HandleShutdownApplicationEnter);

            _stateMachine.ChangeState(State.None);
        }

        /// <summary>
        /// Maps a loaded scene name to a target state and stores that scene's container. The main
        /// menu only counts when the legacy menu scene type is active, and other scenes leave any
        /// pending change untouched.
        /// </summary>
        public void HandleSceneLoaded(
            string sceneName,
            DiContainer projectContainer,
            DiContainer sceneContainer)
        {
            if (sceneName == SceneType.MainMenu.SceneName
                && MainMenuSceneUtility.GetMainMenuSceneType() == MainMenuSceneType.Legacy)
            {
                _sceneContainer = sceneContainer;
                _stateToChange = State.MainMenu;
                _changeState = true;
            }
            else if (sceneName == "AdventureLobbyScene")
            {
                _sceneContainer = sceneContainer;
                _stateToChange = State.AdventureLobby;
                _changeState = true;
            }
            else if (sceneName == SceneType.Adventure.SceneName)
            {
                _sceneContainer = sceneContainer;
                _stateToChange = State.Adventure;
                _changeState = true;
            }
            else if (sceneName == SceneType.Battle.SceneName)
            {
                _sceneContainer = sceneContainer;
                _stateToChange = State.Battle;
                _changeState = true;
            }
        }

        public void Update()
        {
            // Completes a scene load that is waiting to be finalized, so the loads started by the
            // handlers below do not stall.
            if (_sceneLoader.State == SceneLoaderState.ReadyToFinalize)
            {
                _sceneLoader.FinalizeLoading();
            }

            _stateMachine.Update();

            // The change is applied after the state machine update, so the enter handler runs from
            // Update rather than inside the scene-load callback. By then _sceneContainer already
            // holds the new scene.
            if (_changeState)
            {
                _stateMachine.ChangeState(_stateToChange);
                _changeState = false;
            }
        }

        public void LateUpdate()
        {
        }

        /// <summary>
        /// Starts a local adventure operation from the menu. The scene it leads to is picked up
        /// again through HandleSceneLoaded.
        /// </summary>
        private void HandleMainMenuEnter()
        {
            var menuSystem = _sceneContainer.Resolve<IMenuSystem>();
            menuSystem.SceneLoader.StartAsyncOperation(sceneContainer =>
            {
                sceneContainer.BindInterfacesAndSelfTo<AOLocalAdventure>().AsSingle();
                sceneContainer.Bind<NetworkLocation>().FromInstance(NetworkLocation.Local);
            }, true);
        }

        private void HandleAdventureLobbyEnter()
        {
            _lobbyStateFactory = _sceneContainer.Resolve<ILobbyStateFactory>();
            // The lobby state factory is resolved before the half-second delay so that LoadMap can
            // use it later. Map selection happens only after the delay.
            _taskProcessor.Delay(0.5f, _time).Wait(
                () =>
                {
                    if (_useRandomMaps)
                    {
                        // With seeds [11, 22], successive lobbies get 11, 22, then 11 again. A
                        // null or empty rotation yields a null seed, which SetupAndLoadRandomLevel
                        // replaces with a generated one.
                        var seed = _adventureSeedRotation != null && _adventureSeedRotation.Length > 0
                            ? (uint?)uint.Parse(_adventureSeedRotation[GetNextRandomSeedIndex()])
                            : null;
                        _taskProcessor.Process(SetupAndLoadRandomLevel(seed));
                    }
                    else
                    {
                        _taskProcessor.Process(SetupAndLoadLevel(_adventureMapRotation[GetNextAdventureMapIndex()]));
                    }
                });
        }

        private int _adventureMapRotationIndex;
        private int _adventureSeedRotationIndex;

        /// <summary>
        /// Returns the current position modulo the array length, then advances. For example, a
        /// length of 3 gives 0, 1, 2, 0 on successive calls.
        /// </summary>
        private int GetNextRandomSeedIndex()
        {
            var index = _adventureSeedRotationIndex % _adventureSeedRotation.Length;
            ++_adventureSeedRotationIndex;
            return index;
        }

        private int GetNextAdventureMapIndex()
        {
            var index = _adventureMapRotationIndex % _adventureMapRotation.Length;
            ++_adventureMapRotationIndex;
            return index;
        }

        /// <summary>
        /// Resolves the adventure services and hooks the commands that drive selection, restarting
        /// and inactivity tracking. HandleAdventureSceneExit removes these handlers again, so a
        /// later adventure scene gets no double calls from a stale facade.
        /// </summary>
        private void HandleAdventureSceneEnter()
        {
            _facade = _sceneContainer.Resolve<IClientAdventureFacade>();
            _cameraController = _sceneContainer.Resolve<ICameraController>();
            _converter = _sceneContainer.Resolve<ICartographyConverter>();
            _selectionHandler = _sceneContainer.Resolve<ISelectionHandler>();

            _facade.Commands.OnCommanderMoved += HandleCommanderMoved;
            _facade.Commands.OnWinConditionComplete += HandleWinConditionCompleted;
            _facade.Commands.OnAnyCommand += HandleAnyCommand;

            // Each new scene starts with the full 900-second allowance.
            _shutdownTimer = 0;
        }

        private const float _secondsOfNoActivityBeforeShutdown = 900;
        private float _shutdownTimer;

        /// <summary>
        /// Adds frame time until 900 seconds pass without HandleAnyCommand resetting it; at 0.02 s
        /// per frame that is 45,000 frames. The timer is zeroed before any state change, so with
        /// reporting disabled it simply counts another full period.
        /// </summary>
        private void HandleShutdownTimerUpdate()
        {
            _shutdownTimer += _time.DeltaTime;

            if (_shutdownTimer >= _secondsOfNoActivityBeforeShutdown)
            {
                Debug.LogError(
                    $"The adventure AI have not made a decision during the last {_secondsOfNoActivityBeforeShutdown}s and have probably stopped functioning.");
                _shutdownTimer = 0;

                if (_sendBugReportOnTimeout)
                {
                    _stateMachine.ChangeState(State.SendBugReport);
                }
            }
        }

        private void HandleAnyCommand()
        {
            _shutdownTimer = 0;
        }

        /// <summary>
        /// Selects each commander as it moves, marking the selection as coming from the AI.
        /// </summary>
        private void HandleCommanderMoved(OnCommanderMovedPayload payload)
        {
            _selectionHandler.Select(payload.commander, SelectionSource.AI);
        }

        /// <summary>
        /// Ending the game returns to the main menu scene. HandleSceneLoaded turns that into a new
        /// MainMenu state, and so into a new game.
        /// </summary>
        private void HandleWinConditionCompleted(AdventureGameResult payload)
        {
            _sceneContainer.Resolve<IMenuSystem>().AbandonGame(_sceneContainer.Resolve<IGame>(), SceneType.MainMenu);
        }

        private void HandleAdventureSceneExit()
        {
            _facade.Commands.OnWinConditionComplete -= HandleWinConditionCompleted;
            _facade.Commands.OnCommanderMoved -= HandleCommanderMoved;
            _facade.Commands.OnAnyCommand -= HandleAnyCommand;
            _facade = null;
            _cameraController = null;
            _converter = null;
        }

        /// <summary>
        /// The battle counterpart of the adventure enter handler tracks only commands. Any battle
        /// command also resets the shared inactivity timer.
        /// </summary>
        private void HandleBattleSceneEnter()
        {
            _battleFacade = _sceneContainer.Resolve<IClientBattleFacade>();
            _converter = _sceneContainer.Resolve<ICartographyConverter>();

            _battleFacade.Commands.OnAnyCommand += HandleAnyCommand;
            _shutdownTimer = 0;
        }

        private void HandleBattleSceneExit()
        {
            _battleFacade.Commands.OnAnyCommand -= HandleAnyCommand;
            _battleFacade = null;
            _converter = null;
        }

        /// <summary>
        /// Entered from the inactivity timer. The report is filled in only once BeginBugReport
        /// completes.
        /// </summary>
        private void SendBugReportEnter()
        {
            Debug.Log("Something is wrong. Sending bug report.");
            var bugReporter = _sceneContainer.Resolve<IBugReporter>();
            bugReporter.BeginBugReport().Wait(() => { FinishBugReport(bugReporter); });
        }

        /// <summary>
        /// The title uses the map of whichever facade is bound. If both are bound, the battle
        /// facade is checked last and wins; if neither is, the name stays empty.
        /// </summary>
        private void FinishBugReport(IBugReporter bugReporter)
        {
            var saver = _sceneContainer.Resolve<IGameSaver>();
            var mapName = string.Empty;
            if (_sceneContainer.HasBinding<IClientAdventureFacade>())
            {
                mapName = _sceneContainer.Resolve<IClientAdventureFacade>().Level.GetMap().Metadata.Name;
            }

            if (_sceneContainer.HasBinding<IClientBattleFacade>())
            {
                mapName = _sceneContainer.Resolve<IClientBattleFacade>().Level.GetMap().Metadata.Name;
            }

            bugReporter.SetTitle($"[AUTOMATIC AI BUG REPORT] Everything stopped on {mapName}");
            bugReporter.SetNotesAndReproductionSteps(
                "I was walking around having a good time. Then everything stopped. I'm shutting the application down.");
            bugReporter.SetReportField("ContactEmail", "qa.reports@studio.example");

            var savedata = saver.SerializeForBugreport();
            // The save is attached only when serialization produced some bytes.
            if (savedata != null && savedata.Length > 0)
            {
                bugReporter.AddAttachment(
                    $"AutomaticBugReportSave_{DateTime.Now:yyyyMMdd_HHmm}.sav",
                    BugReporter.AttachmentType.Save,
                    savedata);
            }

            // Joins every AI debug message into "timestamp: message" lines, in the order they are
            // stored.
            var aiLogs = AiDebugLogger.LogMessages
                .Aggregate(string.Empty,
                    (current, logMessage) => current + $"{logMessage.Timestamp}: {logMessage.Message}\n");

            bugReporter.AddAttachment("aiLog.txt", BugReporter.AttachmentType.Text, Encoding.UTF8.GetBytes(aiLogs));

            // The commit and branch fields are added only when build info exists and each value is
            // non-empty.
            var jenkinsInfo = SystemInfo.CloudBuildInfo;
            if (jenkinsInfo != null)
            {
                if (!string.IsNullOrEmpty(jenkinsInfo.gitHash))
                {
                    bugReporter.SetReportField("Commit Hash", jenkinsInfo.gitHash);
                }

                if (!string.IsNullOrEmpty(jenkinsInfo.gitBranch))
                {
                    bugReporter.SetReportField("Git Branch", jenkinsInfo.gitBranch);
                }
            }

            bugReporter.SetReportField("Content Profile", _clientSettings.Debug.ContentProfile.ToString());

            Debug.Log("Bug Report Completed. Sending...");
            // After the send completes, it waits 30 seconds before entering ShutdownApplication,
            // which quits the application.
            bugReporter.EndBugReport(false).Wait(payload =>
            {
                Debug.Log("Bug Report Sent! Shutting Down.");
                _taskProcessor.Delay(30, _time).Wait(() =>
                {
                    _stateMachine.ChangeState(State.ShutdownApplication);
                });
            });
        }

        private void HandleShutdownApplicationEnter()
        {
            Application.Quit();
        }

        /// <summary>
        /// Requests all random map data, takes one entry through Random(), stamps the seed on it
        /// and loads it. The iterator itself yields once and does not wait for the request to
        /// finish.
        /// </summary>
        private IEnumerator SetupAndLoadRandomLevel(uint? seed = null)
        {
            var adventureMapProvider = _sceneContainer.Resolve<IAdventureMapProvider>();
            _randomMapGenerator.GetAllRandomMapsData().Wait((MapProviderData[] result) =>
            {
                var data = result.Random();
                data.seed = seed ?? RandomSeedGenerator.GenerateUint();
                LoadMap(adventureMapProvider, data);
            });

            yield return null;
        }

        private IEnumerator SetupAndLoadLevel(string mapToLoad)
        {
            var adventureMapProvider = _sceneContainer.Resolve<IAdventureMapProvider>();

            // The pooled list goes back to the pool when the iterator ends, so mapsData must not be
            // kept after the method returns.
            using var pooledMapsData = UnityEngine.Pool.CollectionPool<List<MapProviderData>, MapProviderData>.Get(out var mapsData);

            // The provider fills mapsData asynchronously. The loop yields once per frame until it
            // is done, so the list is never read while partly filled.
            var awaiter = adventureMapProvider.GetInternalSkirmishLevelsData(mapsData).GetAwaiter();
            while (!awaiter.IsCompleted)
            {
                yield return null;
            }

            // Maps are matched by substring, so more than one map containing mapToLoad makes
            // SingleOrDefault throw. With no match, the result is replaced by the first map whose
            // name lacks "DEV_".
            var data = mapsData.SingleOrDefault(x => x.name.Contains(mapToLoad));
            if (data.name == null || !data.name.Contains(mapToLoad))
            {
                data = mapsData.First(x => !x.name.Contains("DEV_"));
            }

            LoadMap(adventureMapProvider, data);

            yield return null;
        }

        /// <summary>
        /// Builds the faction list, asks the provider for the level, creates a lobby state,
        /// rewrites every team as an easy AI, pushes the lobby to the server, then starts the
        /// adventure scene. Each step after the level request runs in the completion callback of
        /// the one before it.
        /// </summary>
        private void LoadMap(IAdventureMapProvider adventureMapProvider, MapProviderData data)
        {
            // An empty faction list throws here, since GenerateDistributedRandomFactionIds could
            // never reach eight entries.
            var allAvailableFactionIds = GetAllAvailableFactionIds();
            if (!allAvailableFactionIds.Any())
            {
                throw new InvalidOperationException("No factions available, cannot start the autoplayer");
            }

            var distributedRandomFactionIds = GenerateDistributedRandomFactionIds(allAvailableFactionIds);
            var factionTypes = distributedRandomFactionIds.Select(x => new FactionReference(x).GetAsType()).ToArray();
            Async.FromUniTask(adventureMapProvider.GetLevel(data, factionTypes, default))
                .Wait(map =>
                {
                    // Only teams whose ID is below the map's player count rejoin. With 4 players,
                    // teams with IDs 0 to 3 rejoin and any others stay kicked.
                    var maxTeams = map.Metadata.GetTotalPlayerCount();
                    var menuSystem = _sceneContainer.Resolve<IMenuSystem>();
                    var game = _sceneContainer.Resolve<IGame>();
                    var teamManager = game.client.Teams;
                    _lobbyStateFactory.Create(game, data, (payload => { })).Wait(newLobbyState =>
                    {
                        var lobbyFacade = game.server.Context.GetInstance<IServerLobbyFacade>();
                        var aiAdventureDifficultySettings =
                            game.server.Context.GetInstance<IAiAdventureDifficultySettings>();

                        for (int i = 0; i < teamManager.All.Length; i++)
                        {
                            var team = teamManager.All[i];
                            teamManager.Kick(team.TeamID);
                            if (team.TeamID < maxTeams)
                            {
                                teamManager.Join(team.TeamID);
                                var aiName = "AIPlayer_" + team.TeamID;
                                teamManager.SetName(team.TeamID, aiName);

                                var teamState = newLobbyState.Teams.FirstOrDefault(x => x.Id == team.TeamID);
                                if (teamState != null)
                                {
                                    teamState.StoredName = aiName;
                                    teamState.AiMode = AiMode.Easy;
                                    teamState.AiDifficulty = AiDifficulty.Easy;
                                    // The faction index comes from the team's position i in
                                    // teamManager.All, not from its ID, so teams take consecutive
                                    // entries of the distributed list.
                                    teamState.FactionIndex = distributedRandomFactionIds[i];
                                    teamState.PlayerSettings.SetFromAiDifficulty(aiAdventureDifficultySettings,
                                        teamState.AiDifficulty);
                                }
                            }
                        }

                        // The edited lobby reaches the server by being serialized to JSON and
                        // deserialized into the server lobby facade.
                        lobbyFacade.Deserialize(_jsonSerializer.ToJson(newLobbyState));

                        // Binds the game, the server network location, the chosen map data and the
                        // start info for the new scene. AOSetupAdventure receives a fresh default
                        // MapSettings.
                        menuSystem.SceneLoader.StartAsyncOperation(sceneContainer =>
                        {
                            sceneContainer.Bind<IGame>().FromInstance(game).AsSingle();
                            sceneContainer.Bind<NetworkLocation>().FromInstance(NetworkLocation.Server).AsSingle();
                            sceneContainer.Bind<MapProviderData>().FromInstance(data).AsSingle();
                            sceneContainer.Bind<MapSettings>().FromInstance(new MapSettings()).AsSingle()
                                .WhenInjectedInto<AOSetupAdventure>();

                            sceneContainer.BindInstance(new LevelStartInfo
                            {
                                Mode = AdventureGameMode.Player,
                                AppVersion = Application.version,
                                MapProviderData = data
                            });
                            sceneContainer.BindInterfacesAndSelfTo<AOSetupAdventure>().AsSingle();
                        }, true);
                    });
                });
        }

        /// <summary>
        /// Appends whole shuffled copies of the input until at least eight ids exist, so each block
        /// of the result holds every faction once. For example, 3 factions give 9 ids in three
        /// shuffled rounds.
        /// </summary>
        private List<int> GenerateDistributedRandomFactionIds(List<int> allAvailableFactionIds)
        {
            var distributedRandomFactionIds = new List<int>();
            while (distributedRandomFactionIds.Count < 8)
            {
                allAvailableFactionIds.Shuffle();
                distributedRandomFactionIds.AddRange(allAvailableFactionIds);
            }

            return distributedRandomFactionIds;
        }

        /// <summary>
        /// Collects the faction indices from 1 up to FactionCount minus one whose content profile
        /// is included in the current one; index 0 is never considered. For example, a FactionCount
        /// of 5 checks 1 to 4.
        /// </summary>
        private List<int> GetAllAvailableFactionIds()
        {
            var allAvailableFactions = new List<int>();
            for (int i = 1; i < _factionLookup.FactionCount; i++)
            {
                var factionDefinition = _factionLookup.GetFaction(i);
                if (_clientSettings.Debug.ContentProfile.IsIncludedInProfile(factionDefinition.ContentProfile))
                {
                    allAvailableFactions.Add(i);
                }
            }

            return allAvailableFactions;
        }
    }
}
