// The start: one console program that plays the host's part (Unity's, and the Training Manager's or the scenario's calls).
//   author FILE X,Z X,Z ...   a route through the points on the ground, closed and written to FILE
//   run FILE... [SECONDS]     the saved routes played in the simulation, a line per route each second
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using RouteCreator;
using TellaDor;
using TellaDor.Services;
using TellaDor.Services.TrainingManager;
using UnityEngine;
using UnityEngine.Networking;
using VehicleDynamics;
using Zenject;

// Each frame advances the engine by 0.02 s, so 50 frames make one simulated second.
const float frameSeconds = 0.02f;
IHeadTrackingService headTracking = new FakeHeadTrackingService();
headTracking.OnServiceReady += service => Console.WriteLine($"{service.ServiceName} ready");
headTracking.GlobalInitialization();

// The ground object, on the layer named by LayerKeys.GROUND and with a terrain collider, exists
// before either mode installs its services.
var ground = new GameObject("Ground") {layer = LayerMask.NameToLayer(LayerKeys.GROUND)};
ground.AddComponent<TerrainCollider>();
// One serializer serves both modes: author writes a whole route with it, and run reads only the
// routeData back out of each file.
var serializer = new XmlSerializer(typeof(FreeRouteController));

if (args.Length >= 4 && args[0] == "author") {
    // Each argument after the file name is an X,Z pair parsed with the invariant culture, so the
    // decimal separator is '.' on every machine, and Y is set to 0. For example "3.5,-2" gives
    // (3.5, 0, -2); a pair without a comma throws at xz[1].
    var points = args.Skip(2).Select(point => point.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
        .Select(xz => new Vector3(xz[0], 0, xz[1])).ToArray();
    var manager = Install(SimulatorModes.Mode.TrainingManager).Resolve<TrainingManagerEditorFreeRouteManager>();
    var route = manager.CreateFreeRoute(points[0]);
    foreach (var point in points.Skip(1)) {
        route.CreateFreeRouteNode(point);
    }

    route.EditionStatus = false;
    using (var writer = XmlWriter.Create(args[1], new XmlWriterSettings {Indent = true})) {
        serializer.Serialize(writer, route);
    }

    Console.WriteLine($"{route.routeData.name}: {route.routeData.nodes.NodeCount} nodes, {route.routeData.prefab}, written to {args[1]}");
}
else if (args.Length >= 2 && args[0] == "run") {
    // A numeric last argument sets the run length, otherwise it is 10 s; "run a.xml 30" runs for
    // 30 s.
    var seconds = float.TryParse(args.Last(), NumberStyles.Float, CultureInfo.InvariantCulture, out var given) ? given : 10;
    var initSettings = new Dictionary<string, TMFreeRouteData>();
    // Arguments that name no existing file, including a numeric seconds argument, are skipped
    // without any message.
    foreach (var file in args.Skip(1).Where(File.Exists)) {
        using var reader = XmlReader.Create(file);
        var data = ((FreeRouteController) serializer.Deserialize(reader)).routeData;
        // Routes are keyed by their saved name, so of two files with the same route name only the
        // later one is kept.
        initSettings[data.name] = data;
    }

    var container = Install(SimulatorModes.Mode.Simulation);
    new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
    var car = new Vehicle();
    // The car is positioned first because setting MainVehicle on VehicleService calls its ready
    // subscribers at once, so they already see it at (-5, 0, 0).
    car.Model3D.transform.position = new Vector3(-5, 0, 0);
    ((VehicleService) container.Resolve<IVehicleService>()).MainVehicle = car;
    var manager = container.Resolve<FreeRouteRuntimeManager>();
    manager._initSettings = initSettings;
    Engine.Tick(frameSeconds);
    foreach (var name in initSettings.Keys) {
        manager.Enable(name, true);
        manager.PlayRoute(name);
    }

    // Runs while frame × 0.02 ≤ seconds + 0.001; the margin keeps float rounding from dropping the
    // last frame. For 10 s this is frames 1 to 500, which print at 1 s through 10 s.
    for (var frame = 1; frame * frameSeconds <= seconds + 1e-3f; frame++) {
        Engine.Tick(frameSeconds);
        if (frame % 50 == 0) {
            foreach (var name in initSettings.Keys) {
                var route = manager._freeRoutes[name];
                Console.WriteLine($"{frame * frameSeconds:F0}s {name}: at {route._character.transform.position}, " +
                                  $"{manager.GetEntitySpeed(name)} km/h, node {route.CurrentNode}, " +
                                  $"{manager.GetDistanceToUserVehicle(name)} m to the car");
            }
        }
    }
}
else {
    Console.Error.WriteLine("usage: author FILE X,Z X,Z [X,Z ...] | run FILE... [SECONDS]");
    return 1;
}

return 0;

// Each call builds a fresh container. The mode must be set on the installer before InstallBindings
// binds that mode's services.
static DiContainer Install(SimulatorModes.Mode mode) {
    var container = new DiContainer();
    var installer = container.InstantiateComponent<FreeRoutesInstaller>(new GameObject("FreeRoutesInstaller"));
    installer.mode = mode;
    installer.InstallBindings();
    return container;
}
