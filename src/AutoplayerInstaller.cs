/*
 * Sets up autoplay dependency injection only when the launch settings request an autoplayer. It
 * binds the battle or adventure implementation as a singleton visible only to AutoplayerManager.
 * It then binds the manager itself.
 */
using Zenject;
using SongsOfConquest.Client.Settings;

namespace SongsOfConquest.Client.Autoplay {

    public class AutoplayerInstaller : Installer<AutoplayerInstaller> {

        [Inject]
        ILaunchSettings _launchSettings;

        public override void InstallBindings() {
            if (_launchSettings.AutoplayerType != AutoplayerType.None) {
                switch (_launchSettings.AutoplayerType) {
                    case AutoplayerType.Battle:
                        Container.BindInterfacesAndSelfTo<HotseatBattleAutoplayer>().AsSingle()
                            .WhenInjectedInto<AutoplayerManager>();
                        break;
                    case AutoplayerType.Adventure:
                        // WithArguments feeds the three launch-setting values to the adventure
                        // autoplayer's constructor, matched by type, alongside whatever else
                        // Zenject injects.
                        Container.BindInterfacesAndSelfTo<HotseatAdventureAutoplayer>().AsSingle()
                            .WithArguments(_launchSettings.AutoHotseatAdventureMaps,
                                           _launchSettings.AutoHotseatUseRandomMaps,
                                           _launchSettings.AutoHotseatAdventureSeeds)
                            .WhenInjectedInto<AutoplayerManager>();
                        break;
                }

                // NonLazy makes Zenject construct the manager during installation; nothing else
                // requests it, so without this it would never run.
                Container.BindInterfacesAndSelfTo<AutoplayerManager>().AsSingle().NonLazy();
            }
        }
    }

}
