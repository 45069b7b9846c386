/*
 * Exercises the Adventure autoplayer end to end through the Play harness. Each test configures
 * launch settings, advances the host clock with Host.Run, and then inspects the DI containers
 * recorded for each scene load. The tests cover map rotation by name and by random seed, the
 * start-up guards, commander selection across maps, and the inactivity watchdog that files a bug
 * report and then quits.
 */
using System.Text;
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
using SongsOfConquest.Common.Gamestate.Facade;
using SongsOfConquest.Common.Lobby;
using SongsOfConquest.Common.Map;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests {

    public class AdventureTests {
        /// <summary>
        /// Recorded loads are filtered by this scene name, so In(Adventure) lists adventure maps in
        /// the order they loaded.
        /// </summary>
        private static readonly string Adventure = SceneType.Adventure.SceneName;

        [Fact]
        public void Rotation_LoadsTheNamedMapThenFallsBackThenWrapsWithEasyAiTeams() {
            // "Coast" resolves to Crimson Coast and the unknown "Nowhere" falls back to Twin
            // Rivers. With three AI wins, the rotation wraps back to Crimson Coast.
            var play = new Play(new LaunchSettings(AutoplayerType.Adventure, new[] { "Coast", "Nowhere" }), mapsTheAiWins: 3);
            play.Host.Run(30);

            var maps = play.In(Adventure).Select(c => c.Resolve<MapProviderData>().name);
            Assert.Equal(new[] { "Crimson Coast", "Twin Rivers", "Crimson Coast" }, maps);
            var game = play.In("AdventureLobbyScene")[0].Resolve<IGame>();
            // The cast to the concrete facade is needed to reach its State, which the interface
            // does not expose.
            var lobby = ((ServerLobbyFacade)game.server.Context.GetInstance<IServerLobbyFacade>()).State;
            Assert.Equal("Crimson Coast", lobby.MapName);
            foreach (var team in lobby.Teams) {
                // Only team ids 0 to 3 are expected to be filled. For example, team 2 should be
                // "AIPlayer_2", joined, on Easy AI, with a 0.75 income multiplier and a faction
                // from 1 to 3. Every other team should be empty, with faction 0.
                var joined = team.Id < 4;
                Assert.Equal(joined ? "AIPlayer_" + team.Id : null, team.StoredName);
                Assert.Equal(joined, game.client.Teams.All[team.Id].Joined);
                Assert.Equal(joined ? AiMode.Easy : AiMode.None, team.AiMode);
                Assert.Equal(joined ? 0.75f : 0, team.PlayerSettings.IncomeMultiplier);
                Assert.InRange(team.FactionIndex, joined ? 1 : 0, joined ? 3 : 0);
            }
        }

        [Fact]
        public void RandomMaps_TakeTheSeedRotation() {
            // The true flag selects random maps, and the strings "7" and "42" become uint seeds.
            // Three wins give the rotation 7, 42, 7.
            var play = new Play(new LaunchSettings(AutoplayerType.Adventure, null, true, new[] { "7", "42" }), mapsTheAiWins: 3);
            play.Host.Run(30);

            var maps = play.In(Adventure).Select(c => c.Resolve<MapProviderData>()).ToList();
            Assert.Equal(new uint[] { 7, 42, 7 }, maps.Select(m => m.seed));
            Assert.All(maps, m => Assert.StartsWith("Random ", m.name));
        }

        [Fact]
        public void Start_StopsWhenNoFactionIsInTheProfileAndWaitsForALegacyMainMenu() {
            var play = new Play(new LaunchSettings(AutoplayerType.Adventure, new[] { "Coast" }));
            // Clearing the content profile after install but before Run leaves no faction
            // available, so the run is expected to throw.
            play.Host.Container.Resolve<IClientSettings>().Debug.ContentProfile = ContentProfileType.None;
            Assert.Throws<InvalidOperationException>(() => play.Host.Run(5));

            // With the modern menu, the autoplayer is expected to wait, so after five seconds only
            // the initial MainMenu load is recorded.
            play = new Play(new LaunchSettings(AutoplayerType.Adventure, new[] { "Coast" }), menu: MainMenuSceneType.Modern);
            play.Host.Run(5);
            Assert.Equal(new[] { "MainMenu" }, play.Scenes.Select(s => s.Name));
        }

        [Fact]
        public void Play_SelectsMovedCommandersAndLoadsTheNextMapOnAWin() {
            var play = new Play(new LaunchSettings(AutoplayerType.Adventure, new[] { "Highlands", "Coast" }));
            play.Host.Run(15);

            var (first, next) = (play.In(Adventure)[0], play.In(Adventure)[1]);
            // On the first map, the autoplayer should have selected the commander that moved,
            // "Commander 3".
            Assert.Equal("Commander 3", ((SelectionHandler)first.Resolve<ISelectionHandler>()).Selected.Name);
            Assert.Equal("Crimson Coast", next.Resolve<MapProviderData>().name);
            // A move issued through the first map's facade after the next map has loaded must not
            // change the new map's selection.
            first.Resolve<IClientAdventureFacade>().Commands.MoveCommander(new Commander("Late"));
            Assert.Null(((SelectionHandler)next.Resolve<ISelectionHandler>()).Selected);
        }

        [Fact]
        public void Watchdog_ResetsOnCommandsThenReportsAndQuits() {
            // The build info supplies the "Commit Hash" field that the battle variant of this test
            // lacks.
            var build = new CloudBuildInfo { gitHash = "abc123", gitBranch = "" };
            var play = new Play(new LaunchSettings(AutoplayerType.Adventure, new[] { "Coast" }), mapsTheAiWins: 0, buildInfo: build);
            var quitAt = -1f;
            // The quit time is captured in host time so it can be compared with the moment the
            // report was sent.
            Application.quitting += () => quitAt = play.Host.Now;
            play.Host.Run(2);
            var facade = play.In(Adventure)[0].Resolve<IClientAdventureFacade>();
            var report = (BugReporter)play.Host.Container.Resolve<IBugReporter>();
            // This log line should end up as the last entry of the AI log attachment.
            AiDebugLogger.Log("thinking");

            play.Host.Run(800);
            // Issuing a command at about 802 seconds resets the watchdog. No report should appear
            // 800 seconds later, but one should within the following 100, so the silence limit
            // lies between 800 and 900 seconds.
            facade.Commands.Command();
            play.Host.Run(800);
            Assert.False(report.Sent);
            play.Host.Run(100);

            Assert.True(report.Sent);
            Assert.Equal("[AUTOMATIC AI BUG REPORT] Everything stopped on Crimson Coast", report.Title);
            Assert.Equal(new[] { "ContactEmail", "Commit Hash", "Content Profile" }, report.Fields.Keys);
            // IncludeSkirmishMaps is the profile that the installer forces for the Adventure
            // autoplayer.
            Assert.Equal("IncludeSkirmishMaps", report.Fields["Content Profile"]);
            Assert.Equal(BugReporter.AttachmentType.Save, report.Attachments[0].Type);
            Assert.EndsWith(": thinking\n", Encoding.UTF8.GetString(report.Attachments[1].Data));
            var sentAt = play.Host.Now;
            play.Host.Run(100);
            // The game should quit about 30 seconds after the report is sent, allowing one second
            // of slack either way.
            Assert.InRange(quitAt - sentAt, 29, 31);
        }

        [Fact]
        public void Watchdog_InABattleScene_KeepsAliveOnBattleCommandsAndReportsWithoutSaveOrBuild() {
            var play = new Play(new LaunchSettings(AutoplayerType.Adventure, new[] { "Coast" }), mapsTheAiWins: 0);
            play.Host.Run(2);
            // The battle scene is loaded additively on top of the adventure map so that its own
            // command stream can keep the watchdog alive.
            var battle = play.Host.LoadScene(SceneType.Battle.SceneName, null, LoadSceneMode.Additive).Resolve<IClientBattleFacade>();
            var report = (BugReporter)play.Host.Container.Resolve<IBugReporter>();

            play.Host.Run(800);
            battle.Commands.Command();
            play.Host.Run(800);
            Assert.False(report.Sent);
            play.Host.Run(100);

            Assert.EndsWith("stopped on Battlefield", report.Title);
            // With no build info, the commit hash field is absent, and the only attachment is the
            // AI log, with no save.
            Assert.Equal(new[] { "ContactEmail", "Content Profile" }, report.Fields.Keys);
            Assert.Equal(new[] { "aiLog.txt" }, report.Attachments.Select(a => a.Name));
        }
    }

}
