/*
 * Runs an unattended loop of battles by reacting to scene loads. Loading the main-menu scene
 * starts an async scene operation that binds a host-versus-AI battle, with both armies built by
 * the army factory and given AI settings. Loading the post-battle scene starts a ten-second
 * countdown in game time, then abandons the game toward the main menu so the cycle can repeat.
 * Scene-load callbacks only record a pending state, and Update applies it to the state machine
 * during the frame loop.
 */
using Fennelia.Networking;
using Fennelia.Utilities;
using SongsOfConquest.Client.Battle.AsyncOperations;
using SongsOfConquest.Client.Menu;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Common;
using SongsOfConquest.Common.Ai;
using SongsOfConquest.Common.Army;
using Zenject;

namespace SongsOfConquest.Client.Autoplay
{
    public interface IAutoplayer
    {
       void HandleSceneLoaded(string sceneName, DiContainer projectContainer, DiContainer sceneContainer);
       void Update();
       void LateUpdate();
    }

    public class HotseatBattleAutoplayer : IAutoplayer
    {
        public const string AutoPlayTimescale = "adventureAutoPlayTimescale";
        
        private readonly float _editorPlayTimescale;

        /// <summary>
        /// Holds three states registered in the constructor; None has no enter or update handlers,
        /// so the machine idles until a recognized scene loads.
        /// </summary>
        private StateMachine<State> _stateMachine = new StateMachine<State>("UnknownGraph", false);

        private IArmyFactory _armyFactory;
        private ITime _time;
        private DiContainer _sceneContainer;
        /// <summary>
        /// Set together with _stateToChange by HandleSceneLoaded and cleared by Update once the
        /// switch is applied.
        /// </summary>
        private bool _changeState;
        private State _stateToChange;
        /// <summary>
        /// Counts down in seconds of ITime.DeltaTime and is reset to ten seconds on each
        /// post-battle entry.
        /// </summary>
        private float _postBattleTimer = _postBattleTimeSeconds;
        private const float _postBattleTimeSeconds = 10;

        public HotseatBattleAutoplayer(IArmyFactory armyFactory, ITime time)
        {
            _armyFactory = armyFactory;
            _time = time;
            _stateMachine.RegisterState(State.None);
            _stateMachine.RegisterState(State.MainMenu, HandleMainMenuEnter);
            _stateMachine.RegisterState(State.PostBattle, HandlePostBattleEnter, HandlePostBattleUpdate);
            _stateMachine.ChangeState(State.None);
        }

        public void HandleSceneLoaded(string sceneName, DiContainer projectContainer, DiContainer sceneContainer)
        {
            // Any other scene name leaves the pending flag alone, so the current state carries on.
            if (sceneName == SceneType.MainMenu.SceneName)
            {
                _sceneContainer = sceneContainer;
                _stateToChange = State.MainMenu;
                _changeState = true; 
            } 
            else if (sceneName == SceneType.PostBattleOnly.SceneName)
            {
                _sceneContainer = sceneContainer;
                _stateToChange = State.PostBattle;
                _changeState = true;
            }
        }

        public void Update()
        {
            _stateMachine.Update();
            
            // The current state is ticked before the switch, so a pending change takes effect
            // after this frame's update.
            if (_changeState)
            {
                _stateMachine.ChangeState(_stateToChange);
                _changeState = false;
            }
        }

        public void LateUpdate()
        {
        }

        private void HandleMainMenuEnter()
        {
            var menuSystem = _sceneContainer.Resolve<IMenuSystem>();
            menuSystem.SceneLoader.StartAsyncOperation (x =>
            {
                int startingMoney = 50000;
                AOHostVSAIBattle.Settings battleSettings = new AOHostVSAIBattle.Settings();
                // Both armies come from identical factory arguments, starting from the same 50000
                // money value.
                battleSettings.AttackerArmy = _armyFactory.Create(startingMoney, 8, TroopUpgradeType.None, TroopUpgradeType.Max);
                battleSettings.AttackerAIMode = AiMode.Humanity;
                battleSettings.AttackerAIDifficulty = AiDifficulty.Normal;

                battleSettings.DefenderArmy = _armyFactory.Create(startingMoney, 8, TroopUpgradeType.None, TroopUpgradeType.Max);
                battleSettings.DefenderAIMode = AiMode.Humanity;
                battleSettings.DefenderAIDifficulty = AiDifficulty.Normal;

                // WhenInjectedInto limits this settings instance to AOHostVSAIBattle rather than
                // any class in the container.
                x.Bind<AOHostVSAIBattle.Settings>().FromInstance(battleSettings).AsSingle().WhenInjectedInto<AOHostVSAIBattle>();
                x.BindInterfacesAndSelfTo<AOHostVSAIBattle>().AsSingle();
            }, true);
        }

        private void HandlePostBattleEnter()
        {
            _postBattleTimer = _postBattleTimeSeconds;
        }
        
        private void HandlePostBattleUpdate()
        {
            // With 0.5-second frames, ten seconds runs out after 20 updates.
            _postBattleTimer -= _time.DeltaTime;
            if (_postBattleTimer <= 0)
            {
                // Pushes the timer far above zero so the abandon call fires only once
                // while the scene unloads; HandlePostBattleEnter resets it to ten seconds on the
                // next post-battle scene.
                _postBattleTimer = 9999f;
                var menuSystem = _sceneContainer.Resolve<IMenuSystem>();
                // When the main-menu scene loads again, HandleSceneLoaded queues the MainMenu
                // state and another battle starts.
                menuSystem.AbandonGame(_sceneContainer.Resolve<IGame>(), SceneType.MainMenu, null);
            }
        }

        private enum State
        {
            None,
            MainMenu,
            PostBattle
        }
    }
}
