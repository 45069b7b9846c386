// Stand-in for the host game client, which can't be had: one object that plays the engine's
// player loop and the game's project context. It binds the project-wide services, loads each scene
// with a SceneContext over the scene's container, runs the operations that are started, and plays
// the adventure AI: it moves commanders and wins the first maps, then stalls.
using Fennelia.Cartography;
using Fennelia.Utilities;
using SongsOfConquest.Adventure.Map;
using SongsOfConquest.Client.Battle;
using SongsOfConquest.Client.Battle.AsyncOperations;
using SongsOfConquest.Client.Menu;
using SongsOfConquest.Client.Menu.BugReporting;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Client.Settings;
using SongsOfConquest.Common;
using SongsOfConquest.Common.Adventure;
using SongsOfConquest.Common.Ai;
using SongsOfConquest.Common.Ai.Debug;
using SongsOfConquest.Common.Army;
using SongsOfConquest.Common.Gamestate;
using SongsOfConquest.Common.Gamestate.Facade;
using SongsOfConquest.Common.Lobby;
using SongsOfConquest.Common.Map;
using SongsOfConquest.Server.Adventure.Map.Provider;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

namespace SongsOfConquest.Client.Gamestate {

    /// <summary>
    /// Acts as both the root dependency container and the frame loop: the constructor binds
    /// project-wide services, and Start loads the main menu, initializes every IInitializable, then
    /// captures the tickables once, so Start must precede Run and Stop comes last. Run advances Now
    /// in fixed 0.25 s steps, updating async tasks, the AI, Tick and LateTick in that order, until
    /// the span ends or Application.quitting sets the quit flag. Each scene load gets a child
    /// container (or the one supplied) with that scene's bindings. The AI-versus-host battle loads
    /// at once, while other operations wait in ReadyToFinalize until FinalizeLoading loads the
    /// pending scene. Each of the first MapsTheAiWins adventure loads arms the AI, which acts every
    /// 2 s of game time: three commander moves, then the win; any Single-mode load disarms it.
    /// </summary>
    public class Host : IMenuSystem, ISceneLoader, ITime {
        public const float Step = 0.25f;
        private const string LobbyScene = "AdventureLobbyScene";

        private readonly AsyncTaskProcessor _tasks = new();
        private readonly JsonSerializer _json = new();
        private List<ITickable> _tickables = new();
        private List<ILateTickable> _lateTickables = new();
        private (string Scene, DiContainer Container) _pending;
        private FacadeCommands _ai;
        private int _adventures;
        private int _aiMoves;
        private float _aiClock;
        private bool _quit;

        public Host(ILaunchSettings launchSettings, MainMenuSceneType mainMenu = MainMenuSceneType.Legacy,
                    CloudBuildInfo buildInfo = null) {
            SceneManager.Reset();
            AiDebugLogger.LogMessages.Clear();
            MainMenuSceneUtility.Current = mainMenu;
            SystemInfo.CloudBuildInfo = buildInfo;
            Application.quitting = () => _quit = true;

            Container.BindInstance(launchSettings);
            Container.BindInterfacesAndSelfTo<Host>().FromInstance(this);
            Container.BindInterfacesAndSelfTo<AsyncTaskProcessor>().FromInstance(_tasks);
            Container.BindInterfacesAndSelfTo<JsonSerializer>().FromInstance(_json);
            Container.BindInterfacesAndSelfTo<GameSaver>().FromInstance(new GameSaver(_json, null));
            Container.BindInterfacesAndSelfTo<ClientSettings>().AsSingle();
            Container.BindInterfacesAndSelfTo<FactionLookup>().AsSingle();
            Container.BindInterfacesAndSelfTo<RandomMapGenerator>().AsSingle();
            Container.BindInterfacesAndSelfTo<ArmyFactory>().AsSingle();
            Container.BindInterfacesAndSelfTo<BugReporter>().AsSingle();
        }

        public DiContainer Container { get; } = new DiContainer();
        public float Now { get; private set; }
        public float DeltaTime => Step;
        public SceneLoaderState State { get; private set; }
        public ISceneLoader SceneLoader => this;

        /// <summary>How many adventure maps the AI plays and wins before it stalls.</summary>
        public int MapsTheAiWins { get; set; } = 1;

        /// <summary>Loads the main menu, then initializes, as the game does at start.</summary>
        public void Start() {
            LoadScene(SceneType.MainMenu.SceneName);
            Container.ResolveAll<IInitializable>().ForEach(i => i.Initialize());
            _tickables = Container.ResolveAll<ITickable>();
            _lateTickables = Container.ResolveAll<ILateTickable>();
        }

        /// <summary>Runs frames for the given game time, or until the application quits.</summary>
        public void Run(float seconds) {
            for (var end = Now + seconds; !_quit && Now < end;) {
                Now += Step;
                _tasks.Update();
                PlayAi();
                _tickables.ForEach(t => t.Tick());
                _lateTickables.ForEach(t => t.LateTick());
            }
        }

        public void Stop() => Container.ResolveAll<IDisposable>().ForEach(d => d.Dispose());

        /// <summary>Binds the scene's own services into its container, then loads it with that SceneContext.</summary>
        public DiContainer LoadScene(string name, DiContainer container = null, LoadSceneMode mode = LoadSceneMode.Single) {
            container ??= Container.CreateSubContainer();
            if (mode == LoadSceneMode.Single) _ai = null;
            if (name == LobbyScene) {
                container.BindInterfacesAndSelfTo<LobbyStateFactory>().AsSingle();
                container.BindInterfacesAndSelfTo<AdventureMapProvider>().AsSingle();
                container.Bind<IGame>().FromInstance(new Game(new ServerLobbyFacade(_json), new AiAdventureDifficultySettings()));
            } else if (name == SceneType.Adventure.SceneName) {
                var map = new AdventureMapProvider().GetLevel(container.Resolve<MapProviderData>(), null, default).GetAwaiter().GetResult();
                var facade = new ClientAdventureFacade(new Level(map));
                container.BindInterfacesAndSelfTo<ClientAdventureFacade>().FromInstance(facade);
                container.BindInterfacesAndSelfTo<GameSaver>().FromInstance(new GameSaver(_json, map));
                container.BindInterfacesAndSelfTo<CameraController>().AsSingle();
                container.BindInterfacesAndSelfTo<CartographyConverter>().AsSingle();
                container.BindInterfacesAndSelfTo<SelectionHandler>().AsSingle();
                (_ai, _aiMoves, _aiClock) = (++_adventures <= MapsTheAiWins ? facade.Commands : null, 0, 0);
            } else if (name == SceneType.Battle.SceneName) {
                var facade = new ClientBattleFacade(new Level(new GameMap(new MapMetadata("Battlefield", 2))));
                container.BindInterfacesAndSelfTo<ClientBattleFacade>().FromInstance(facade);
                container.BindInterfacesAndSelfTo<CartographyConverter>().AsSingle();
            } else if (name == SceneType.PostBattleOnly.SceneName) {
                container.Bind<IGame>().FromInstance(new Game());
            }
            Say($"Scene loaded: {name}");
            SceneManager.LoadScene(new Scene(name, new GameObject(new SceneContext(container))), mode);
            return container;
        }

        /// <summary>Installs on a new child container and runs the operation bound there. The AI battle is decided at once;
        /// the lobby and adventure loads wait at ReadyToFinalize.</summary>
        public void StartAsyncOperation(Action<DiContainer> install, bool useLoadingScreen) {
            var container = Container.CreateSubContainer();
            install(container);
            var operation = container.Resolve<IAsyncOperation>();
            Say($"Operation started: {operation}");
            if (operation is AOHostVSAIBattle) LoadScene(operation.SceneName, container);
            else (_pending, State) = ((operation.SceneName, container), SceneLoaderState.ReadyToFinalize);
        }

        public void FinalizeLoading() {
            State = SceneLoaderState.Idle;
            LoadScene(_pending.Scene, _pending.Container);
        }

        public void AbandonGame(IGame game, SceneType scene, Action onAbandoned = null) {
            Say($"Game abandoned, back to {scene.SceneName}");
            LoadScene(scene.SceneName);
            onAbandoned?.Invoke();
        }

        /// <summary>The AI takes a turn every 2 s: three commander moves, then the win.</summary>
        private void PlayAi() {
            if (_ai == null || (_aiClock += Step) < 2) return;
            _aiClock = 0;
            if (++_aiMoves <= 3) {
                var commander = new Commander($"Commander {_aiMoves}");
                AiDebugLogger.Log($"{commander.Name} moves");
                _ai.MoveCommander(commander);
            } else {
                AiDebugLogger.Log("Win condition complete");
                Say("The AI wins the map");
                _ai.CompleteWinCondition(new AdventureGameResult(0));
            }
        }

        private void Say(string line) => Debug.Log($"[{Now,7:0.00}s] {line}");
    }

}
