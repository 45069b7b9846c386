/*
 * Runs the Battle autoplayer for 25 seconds and checks that it cycles MainMenu to PostBattle three
 * times. It also checks the gap between scenes and the identical AI-versus-AI settings each
 * post-battle scene receives.
 */
using SongsOfConquest.Client.Battle.AsyncOperations;
using SongsOfConquest.Client.Menu.Loading;
using SongsOfConquest.Client.Settings;
using SongsOfConquest.Common.Ai;
using SongsOfConquest.Common.Army;
using Xunit;

namespace Tests {

    public class BattleTests {
        [Fact]
        public void Battle_LoopsFromMainMenuToPostBattleAndBackEveryTenSeconds() {
            var play = new Play(new LaunchSettings(AutoplayerType.Battle));
            play.Host.Run(25);

            var scenes = play.Scenes.Select(s => s.Name).ToArray();
            Assert.Equal(new[] { "MainMenu", "PostBattle", "MainMenu", "PostBattle", "MainMenu", "PostBattle" }, scenes);
            // When i is 1 and then 3, the loop measures each PostBattle load to the following
            // MainMenu load, which should take 10 to 10.5 seconds.
            for (var i = 1; i < 5; i += 2) {
                var wait = play.Scenes[i + 1].Time - play.Scenes[i].Time;
                Assert.InRange(wait, 10f, 10.5f);
            }
            var army = new Army(50000, 8, TroopUpgradeType.None, TroopUpgradeType.Max);
            foreach (var container in play.In(SceneType.PostBattleOnly.SceneName)) {
                var settings = container.Resolve<AOHostVSAIBattle>().BattleSettings;
                // Both sides are expected to get the same army, with Humanity AI on Normal
                // difficulty.
                Assert.Equal(new AOHostVSAIBattle.Settings {
                    AttackerArmy = army, AttackerAIMode = AiMode.Humanity, AttackerAIDifficulty = AiDifficulty.Normal,
                    DefenderArmy = army, DefenderAIMode = AiMode.Humanity, DefenderAIDifficulty = AiDifficulty.Normal
                }, settings);
                // The settings reach AOHostVSAIBattle but must not remain bound in the post-battle
                // container.
                Assert.False(container.HasBinding<AOHostVSAIBattle.Settings>());
            }
        }
    }

}
