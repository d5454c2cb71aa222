/*
 * Prepares the dependency container for the free routes. It fills a GameObjectCreationService's
 * prefab table with blank placeholder entities and builds a chase arrow, all under one inactive
 * Prefabs object, then binds the settings, services and factories. Placeholder, Box and Part build
 * those objects bottom up, each parented before it is returned. The mode decides which manager is
 * bound: the Training Manager editor manager in TrainingManager mode, the runtime manager in any
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TellaDor;
using TellaDor.Services;
using TellaDor.Services.TrainingManager;
using UI.Widgets.InGame;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

namespace RouteCreator {
    [Serializable]
    public class RouteDefaultSettings {
        public AssetType FreeRouteEntityType = AssetType.car;
        /// <summary>
        /// Speeds are in metres per second: 30 / 3.6 turns 30 km/h into about 8.33 m/s.
        /// </summary>
        public float initialSpeed = 30 / 3.6f;
        public bool loop;

        /// <summary>
        /// Defaults for new nodes: 50 / 3.6 caps speed at about 13.9 m/s (50 km/h), with an
        /// AccelerationInms2 of 1.
        /// </summary>
        public FreeRouteNode.Settings nodeSettings = new FreeRouteNode.Settings {
            IsPartOfLineRenderPath = true, MaxSpeed = 50 / 3.6f, AccelerationInms2 = 1
        };
    }

    // Binds what the free routes inject, for the mode that the simulator runs in.
    public class FreeRoutesInstaller : MonoInstaller {
        [Serializable]
        public class FreeRouteSettings {
            // Display name: (prefab name, kind).
            public Dictionary<string, (string, AssetType)> characterOptions = new Dictionary<string, (string, AssetType)> {
                {"Car", ("FreeRouteCar", AssetType.car)},
                {"Truck", ("FreeRouteTruck", AssetType.truck)},
                {"Bicycle", ("FreeRouteBicycle", AssetType.bicycle)},
                {"Pedestrian", ("FreeRoutePedestrian", AssetType.pedrestrian)},
                {"Dog", ("FreeRouteDog", AssetType.animal)},
                {"Ball", ("FreeRouteBall", AssetType.ball)},
                {"LogSim car", ("LogSimCar", AssetType.logsimVehicle)}
            };

            public RouteDefaultSettings routeDefaultSettings = new RouteDefaultSettings();
            /// <summary>
            /// Replaced in InstallBindings by a box that carries ChasedFreeRouteArrow.
            /// </summary>
            public GameObject chaseArrowIndication;
            public Sprite firstNodeSprite = new Sprite();
            public Sprite activeNodeSprite = new Sprite();
            public Sprite passiveNodeSprite = new Sprite();
        }

        /// <summary>
        /// Picks the manager that InstallBindings binds, and is handed to SimulatorModes.
        /// </summary>
        public SimulatorModes.Mode mode;
        public FreeRouteSettings settings = new FreeRouteSettings();

        public override void InstallBindings() {
            var creationService = new GameObjectCreationService();
            // The holder is deactivated first, so every placeholder parented under it stays
            // inactive in the hierarchy even though its own flag is active.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            // The table is keyed by prefab name (Item1), not by the display name the options are
            // listed under.
            foreach (var option in settings.characterOptions.Values) {
                creationService.Prefabs[option.Item1] = Placeholder(option.Item1, option.Item2, prefabs);
            }

            settings.chaseArrowIndication = Box("ChaseArrow", new Vector3(0.5f, 1, 0.5f), prefabs);
            settings.chaseArrowIndication.AddComponent<ChasedFreeRouteArrow>();

            Container.BindInstance(settings);
            Container.Bind<SimulatorModes.ISimulatorModes>().FromInstance(new SimulatorModes(mode));
            Container.Bind<IGameObjectCreationService>().FromInstance(creationService);
            // CoroutineService is a component, so it gets a new GameObject of its own, made once
            // when first resolved.
            Container.Bind<ICoroutineService>().To<CoroutineService>().FromNewComponentOnNewGameObject().AsSingle();
            Container.Bind<INetworkMessageService>().To<NetworkMessageService>().AsSingle();
            Container.Bind<IVehicleService>().To<VehicleService>().AsSingle();
            Container.BindInstance(new ArrowAnimationSettings());
            // Nodes and line renderers are components, so each one the factories create gets a new
            // GameObject.
            Container.BindFactory<Vector3, int, int, FreeRouteNode, FreeRouteNode.Factory>().FromNewComponentOnNewGameObject();
            Container.BindFactory<FreeRouteLineRenderer, FreeRouteLineRenderer.FreeRouteLineRendererFactory>()
                .FromNewComponentOnNewGameObject();
            // Only one manager is bound, so only that one can be injected in a given mode.
            if (mode == SimulatorModes.Mode.TrainingManager) {
                Container.Bind<TrainingManagerEditorFreeRouteManager>().FromNewComponentOnNewGameObject().AsSingle();
            }
            else {
                Container.Bind<FreeRouteRuntimeManager>().FromNewComponentOnNewGameObject().AsSingle();
            }
        }

        // A blank placeholder for an entity asset: a box of a plausible size and the parts that its kind needs.
        private static GameObject Placeholder(string name, AssetType type, GameObject prefabs) {
            // Sizes are width, height, length. A car, and any kind not listed, such as
            // logsimVehicle, gets 1.8 x 1.5 x 4.5.
            var prefab = Box(name, type switch {
                AssetType.truck => new Vector3(2.5f, 3.5f, 9),
                AssetType.bicycle => new Vector3(0.6f, 1.7f, 1.8f),
                AssetType.pedrestrian => new Vector3(0.5f, 1.8f, 0.3f),
                AssetType.animal => new Vector3(0.4f, 0.6f, 1),
                AssetType.ball => new Vector3(0.3f, 0.3f, 0.3f),
                _ => new Vector3(1.8f, 1.5f, 4.5f)
            }, prefabs);
            prefab.AddComponent<TransformSync>();
            if (type == AssetType.pedrestrian || type == AssetType.animal) {
                prefab.AddComponent<Animator>();
            }

            if (FreeRouteCharacter.IsVehicleType(type)) {
                var graphics = prefab.AddComponent<VehicleGraphicsDescriptor>();
                graphics.ChasisRenderer = prefab.GetComponent<MeshRenderer>();
                // Four separate active children, all named Wheel.
                graphics.Wheels = Enumerable.Range(0, 4).Select(i => Part("Wheel", prefab, true).transform).ToArray();
                graphics.HeadLights = Part("HeadLights", prefab, false);
                graphics.BrakeLights = Part("BrakeLights", prefab, false);
                graphics.LeftBlinker = Part("LeftBlinker", prefab, false);
                graphics.RightBlinker = Part("RightBlinker", prefab, false);
            }

            return prefab;
        }

        private static GameObject Box(string name, Vector3 size, GameObject parent) {
            var box = Part(name, parent, true);
            // Bounds centred at half the height put the box's base on the object's origin: a car
            // 1.5 tall spans y 0 to 1.5.
            box.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.up * (size.y / 2), size);
            box.AddComponent<NetworkIdentity>();
            return box;
        }

        private static GameObject Part(string name, GameObject parent, bool active) {
            var part = new GameObject(name);
            // With false, the local transform is kept, so a new part sits at its parent's origin.
            part.transform.SetParent(parent.transform, false);
            part.SetActive(active);
            return part;
        }
    }
}
