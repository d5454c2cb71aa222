/*
 * Sets up each test's scene and moves routes between the Training Manager editor and the
 * simulation runtime. Install builds a ground object and a fresh Zenject container from
 * FreeRoutesInstaller for one mode. Simulate authors a route, passes it through XML, and hands the
 * loaded data to the runtime manager with a user car in place. Ground, Car and Settings are static
 * and are replaced on every install, and the assembly attribute turns off parallel test runs. Run
 * advances time in 0.02 s frames, and Errors captures what an action writes to Console.Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RouteCreator;
using TellaDor;
using TellaDor.Services;
using TellaDor.Services.TrainingManager;
using UnityEngine;
using UnityEngine.Networking;
using VehicleDynamics;
using Xunit;
using Zenject;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    // The host's part, as the example plays it: a ground, the installer, the engine's frames.
    public static class Host {
        /// <summary>
        /// Tests look routes up by this name: the first route created after an install gets it, and
        /// the next one gets FreeRoute_2.
        /// </summary>
        public const string Name = "FreeRoute_1";
        /// <summary>
        /// Seconds per engine tick, so Run(1) is 50 ticks.
        /// </summary>
        public const float Frame = 0.02f;
        /// <summary>
        /// Three nodes along +z, 50 m apart, 100 m in all.
        /// </summary>
        public static readonly Vector3[] Straight = {new Vector3(0, 0, 0), new Vector3(0, 0, 50), new Vector3(0, 0, 100)};
        /// <summary>
        /// Shared by Save and Load, so a route goes out and comes back through the same
        /// FreeRouteController mapping.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(FreeRouteController));
        /// <summary>
        /// Replaced by each Install; tests disable or destroy it to check route projection without
        /// a ground hit.
        /// </summary>
        public static GameObject Ground;
        public static Vehicle Car;
        public static FreeRoutesInstaller.FreeRouteSettings Settings;

        /// <summary>
        /// installer.mode must be set before InstallBindings, and Settings is read only after it.
        /// The ground goes on the GROUND layer with a TerrainCollider so that route projection has
        /// something to hit.
        /// </summary>
        public static DiContainer Install(SimulatorModes.Mode mode) {
            Engine.Reset();
            Ground = new GameObject("Ground") {layer = LayerMask.NameToLayer(LayerKeys.GROUND)};
            Ground.AddComponent<TerrainCollider>();
            var container = new DiContainer();
            var installer = container.InstantiateComponent<FreeRoutesInstaller>(new GameObject("Installer"));
            installer.mode = mode;
            installer.InstallBindings();
            Settings = installer.settings;
            return container;
        }

        public static TrainingManagerEditorFreeRouteManager TrainingManager() =>
            Install(SimulatorModes.Mode.TrainingManager).Resolve<TrainingManagerEditorFreeRouteManager>();

        /// <summary>
        /// points[0] starts the route and every later point appends a node, so an empty array
        /// throws. Setting EditionStatus to false closes the route (the tests then see _isClosed).
        /// </summary>
        public static FreeRouteController Author(TrainingManagerEditorFreeRouteManager manager, params Vector3[] points) {
            var route = manager.CreateFreeRoute(points[0]);
            for (var i = 1; i < points.Length; i++) {
                route.CreateFreeRouteNode(points[i]);
            }

            route.EditionStatus = false;
            return route;
        }

        public static string Save(FreeRouteController route) {
            var writer = new StringWriter();
            Serializer.Serialize(writer, route);
            return writer.ToString();
        }

        /// <summary>
        /// Only routeData is kept; the runtime manager is given the data, not the controller.
        /// </summary>
        public static TMFreeRouteData Load(string xml) =>
            ((FreeRouteController) Serializer.Deserialize(new StringReader(xml))).routeData;

        // A route authored in the Training Manager, saved, and created by the runtime manager with the user's car at carAt.
        public static FreeRouteRuntimeManager Simulate(Action<FreeRouteController> edit, Vector3 carAt, params Vector3[] points) {
            // With no points given, the route uses Straight.
            var route = Author(TrainingManager(), points.Length > 0 ? points : Straight);
            // The edit runs before saving, so its settings reach the runtime only through the XML.
            edit?.Invoke(route);
            var data = Load(Save(route));
            // A second install, in simulation mode, replaces Ground and Settings.
            var container = Install(SimulatorModes.Mode.Simulation);
            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            Car = new Vehicle();
            // The car's position is set before the first tick, so distance checks start from
            // carAt.
            Car.Model3D.transform.position = carAt;
            ((VehicleService) container.Resolve<IVehicleService>()).MainVehicle = Car;
            var manager = container.Resolve<FreeRouteRuntimeManager>();
            // Keyed by the route's saved name, which is Name for the first route.
            manager._initSettings = new Dictionary<string, TMFreeRouteData> {[data.name] = data};
            // One frame lets the manager build its routes; the tests check UserVehicleReady and
            // FrEntitiesReady right after this.
            Engine.Tick(Frame);
            return manager;
        }

        public static FreeRouteRuntimeManager Play(Action<FreeRouteController> edit = null, params Vector3[] points) {
            var manager = Simulate(edit, new Vector3(-10, 0, 0), points);
            manager.Enable(Name, true);
            manager.PlayRoute(Name);
            return manager;
        }

        /// <summary>
        /// Ticks round(seconds / Frame) frames: Run(2.5f) is 125 ticks and Run(0.3f) is 15.
        /// </summary>
        public static void Run(float seconds) {
            for (var frame = 0; frame < Math.Round(seconds / Frame); frame++) {
                Engine.Tick(Frame);
            }
        }

        /// <summary>
        /// The old writer is restored in finally, so if the action throws, Console.Error is still
        /// put back and the exception leaves without a result.
        /// </summary>
        public static string Errors(Action action) {
            var console = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try {
                action();
            }
            finally {
                Console.SetError(console);
            }

            return errors.ToString();
        }
    }
}
