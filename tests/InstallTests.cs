/*
 * Provides the Play harness, which installs the autoplayer the way the game does and records every
 * scene load with its container and host time. Alongside it are tests for AutoplayerInstaller and
 * AutoplayerManager. Play must subscribe to sceneLoaded before Start so that the initial MainMenu
 * load is recorded. Parallel test execution is disabled because tests share the static
 * SceneManager.sceneLoaded and Application.quitting events.
 */
using SongsOfConquest.Client.Autoplay;
using SongsOfConquest.Client.Gamestate;
using SongsOfConquest.Client.Menu;
using SongsOfConquest.Client.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zenject;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {

    /// <summary>The host with the autoplayer installed as the game does it, recording each scene load.</summary>
    public class Play {
        public readonly Host Host;
        /// <summary>
        /// Each entry holds the scene name, its SceneContext container (or null when the first root
        /// object has none) and the host time of the load.
        /// </summary>
        public readonly List<(string Name, DiContainer Container, float Time)> Scenes = new();

        public Play(ILaunchSettings settings, int mapsTheAiWins = 1, MainMenuSceneType menu = MainMenuSceneType.Legacy,
                    CloudBuildInfo buildInfo = null) {
            Host = new Host(settings, menu, buildInfo) { MapsTheAiWins = mapsTheAiWins };
            // Installation happens before Start, matching the game's order, so the installer's
            // settings changes apply at start-up.
            AutoplayerInstaller.Install(Host.Container);
            SceneManager.sceneLoaded += (scene, _) =>
                Scenes.Add((scene.name, scene.GetRootGameObjects()[0].GetComponentInChildren<SceneContext>()?.Container, Host.Now));
            Host.Start();
        }

        /// <summary>
        /// Returns the containers for every load of the named scene in load order, keeping any
        /// nulls. The list is empty if the scene never loaded.
        /// </summary>
        public List<DiContainer> In(string scene) => Scenes.Where(s => s.Name == scene).Select(s => s.Container).ToList();
    }

    public class InstallTests {
        [Fact]
        public void None_InstallsNothing() {
            var host = new Host(new LaunchSettings(AutoplayerType.None));
            AutoplayerInstaller.Install(host.Container);
            host.Start();
            host.Run(5);

            // The None type should bind no manager, leave fullscreen off, and leave no sceneLoaded
            // handler behind.
            Assert.False(host.Container.HasBinding<AutoplayerManager>());
            Assert.False(host.Container.Resolve<IClientSettings>().Fullscreen);
            Assert.Null(SceneManager.sceneLoaded);
        }

        [Fact]
        public void Adventure_BuildsTheManagerAtInstallWithAPlayerNoOtherConsumerResolves() {
            var host = new Host(new LaunchSettings(AutoplayerType.Adventure, new[] { "Coast" }));
            var settings = host.Container.Resolve<IClientSettings>();
            AutoplayerInstaller.Install(host.Container);

            // The content profile is changed during Install itself, but fullscreen and the stats
            // monitor only change at Start.
            Assert.Equal(ContentProfileType.IncludeSkirmishMaps, settings.Debug.ContentProfile);
            // The player is built inside the manager, so neither it nor its concrete type is
            // resolvable from the container.
            Assert.False(host.Container.HasBinding<IAutoplayer>());
            Assert.False(host.Container.HasBinding<HotseatAdventureAutoplayer>());
            host.Start();
            Assert.True(settings.Fullscreen && settings.Debug.ShowStatsMonitor);
            host.Stop();
            // Stopping the host should remove the manager's sceneLoaded handler.
            Assert.Null(SceneManager.sceneLoaded);
        }

        [Fact]
        public void Manager_HandsEachSceneWithItsContainerAfterTheUpdate() {
            var host = new Host(new LaunchSettings(AutoplayerType.None));
            var player = new RecordingPlayer();
            // WhenInjectedInto scopes the recording player to the manager, mirroring how only the
            // manager sees its player.
            host.Container.Bind<IAutoplayer>().FromInstance(player).WhenInjectedInto<AutoplayerManager>();
            host.Container.BindInterfacesAndSelfTo<AutoplayerManager>().AsSingle().NonLazy();
            host.Start();
            var menu = SceneManager.GetSceneAt(0).GetRootGameObjects()[0].GetComponentInChildren<SceneContext>().Container;
            // Loads that happen during Start are not handed over immediately.
            Assert.Empty(player.Calls);

            host.Run(Host.Step);
            SceneManager.LoadScene(new Scene("Credits", new GameObject()), LoadSceneMode.Additive);
            host.Run(Host.Step);

            // The expected order is that each load is delivered between Update and LateUpdate of
            // the next step. The bare Credits object has no SceneContext, so its container is
            // null.
            Assert.Equal(new object[] { "Update", ("MainMenu", menu), "LateUpdate", "Update", ("Credits", (DiContainer)null), "LateUpdate" },
                         player.Calls);
            Assert.Same(host.Container, player.ProjectContainer);
        }

        /// <summary>
        /// Records every callback in call order, with scene loads stored as (name, container)
        /// tuples so they can be compared with the expected sequence.
        /// </summary>
        private class RecordingPlayer : IAutoplayer {
            public readonly List<object> Calls = new();
            public DiContainer ProjectContainer;

            public void HandleSceneLoaded(string sceneName, DiContainer projectContainer, DiContainer sceneContainer) {
                ProjectContainer = projectContainer;
                Calls.Add((sceneName, sceneContainer));
            }

            public void Update() => Calls.Add("Update");
            public void LateUpdate() => Calls.Add("LateUpdate");
        }
    }

}
