/*
 * Drives the chosen autoplayer from Zenject's tick loop and hands it each loaded scene's DI
 * container. Initialize forces fullscreen and the stats monitor, queues scenes already open, then
 * subscribes to later loads. Tick calls the autoplayer's Update first and then drains the queue,
 * so a scene loaded during a frame reaches the autoplayer on the following Tick. LateTick forwards
 * to LateUpdate, and Dispose removes the load subscription.
 */
using System;
using System.Collections.Generic;
using Zenject;
using UnityEngine;
using UnityEngine.SceneManagement;
using SongsOfConquest.Client.Settings;

namespace SongsOfConquest.Client.Autoplay {

    public class AutoplayerManager : IInitializable, IDisposable, ITickable, ILateTickable {

        private IAutoplayer _autoplayer;
        private DiContainer _projectContainer;
        private IClientSettings _clientSettings;

        /// <summary>
        /// Buffers scenes between Unity's load callback and the next Tick; HandleSceneLoaded fills
        /// it and Tick empties it.
        /// </summary>
        private Queue<Scene> _loadedScenesQueue = new Queue<Scene>();

        [Inject]
        public AutoplayerManager(
            IAutoplayer autoplayer,
            DiContainer projectContainer,
            IClientSettings clientSettings
        ) {
            _autoplayer = autoplayer ?? throw new ArgumentNullException(nameof(autoplayer));
            _projectContainer = projectContainer ?? throw new ArgumentNullException(nameof(projectContainer));
            _clientSettings = clientSettings ?? throw new ArgumentNullException(nameof(clientSettings));
        }

        public void Initialize() {
            SetDefaultAutoplayerSettings();

            // Handle scenes already loaded before setup
            for (int s = 0; s < SceneManager.sceneCount; s++) {
                Scene loadedScene = SceneManager.GetSceneAt(s);
                // The first scene is reported as Single and the rest as Additive, though
                // HandleSceneLoaded ignores the mode.
                HandleSceneLoaded(loadedScene, s > 0 ? LoadSceneMode.Additive : LoadSceneMode.Single);
            }

            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        public void Dispose() {
            // SceneManager.sceneLoaded is static, so without this the disposed manager would keep
            // receiving load events.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode) {
            _loadedScenesQueue.Enqueue(scene);
        }

        private void SetDefaultAutoplayerSettings() {
            _clientSettings.Fullscreen = true;
            _clientSettings.Debug.ShowStatsMonitor = true;
        }

        public void Tick() {
            _autoplayer.Update();

            // Ensure that any scenes which were loaded in the previous tick have
            // their DI containers passed to the autoplayer
            while (_loadedScenesQueue.Count > 0) {
                var scene = _loadedScenesQueue.Dequeue();
                // Stays null when no root object's hierarchy holds a SceneContext, and the
                // autoplayer then receives null for that scene.
                DiContainer sceneContainer = null;

                var rootGameObjects = scene.GetRootGameObjects();
                foreach (var rootGameObject in rootGameObjects) {
                    // The first root object holding a SceneContext wins; contexts under later
                    // roots are not looked at.
                    var zenjectSceneContext = rootGameObject.GetComponentInChildren<SceneContext>();
                    if (zenjectSceneContext != null) {
                        sceneContainer = zenjectSceneContext.Container;
                        break;
                    }
                }

                _autoplayer.HandleSceneLoaded(scene.name, _projectContainer, sceneContainer);
            }
        }

        public void LateTick() {
            _autoplayer.LateUpdate();
        }
    }

}
