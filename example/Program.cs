// The start: plays the host game. It fills the launch settings from the arguments, installs the
// autoplayer on the host's project container as the game does, then loads the main menu and runs.
//   None | Battle | Adventure [--maps A,B] [--random] [--seeds 7,42]
using SongsOfConquest.Client.Autoplay;
using SongsOfConquest.Client.Gamestate;
using SongsOfConquest.Client.Settings;
using UnityEngine;

var type = Enum.Parse<AutoplayerType>(args.FirstOrDefault() ?? "None", true);
string[] List(string option) => args.SkipWhile(a => a != option).Skip(1).FirstOrDefault()?.Split(',');

var host = new Host(new LaunchSettings(type, List("--maps"), args.Contains("--random"), List("--seeds")));
AutoplayerInstaller.Install(host.Container);
if (!host.Container.HasBinding<AutoplayerManager>()) {
    Debug.Log($"Launch settings name no autoplayer ({type}): nothing is installed.");
    return;
}

host.Start();
// Battle: a fixed span of game time, two battles and more. Adventure: until the watchdog quits.
host.Run(type == AutoplayerType.Battle ? 25 : 3600);
host.Stop();
Debug.Log($"Run ended at {host.Now:0.00}s of game time.");
