/*
 * Turns each saved route setting into a FreeRouteController made by the injected container, so its
 * injected members are filled. Saved nodes are replayed and Initialize and SetEntity run while
 * EditionStatus is true, then the character is hidden. Network messages are subscribed to last,
 * once every route exists.
 */
using UnityEngine;
using Zenject;

namespace RouteCreator {
    public partial class FreeRouteRuntimeManager {
        [Inject] private DiContainer _container;
        private Vector3[][] _frcharacterPerimeterLocalPoints;
        private Vector3[] _userVehiclePerimeterLocalPoints;

        // Creates the saved routes with their entities, which wait in the disabled pool until Enable.
        private void CreateSavedRoutes() {
            foreach (var savedRoute in _initSettings.Values) {
                var route = _container.Instantiate<FreeRouteController>();
                route.routeData = savedRoute;
                route._isRouteSetFromSerialized = true;
                route.EditionStatus = true;
                foreach (var node in savedRoute.nodeSettings) {
                    route.InitializeFreeRouteNode(node.NodePos, node.Id, savedRoute.id, node);
                }

                route.Initialize();
                route.SetEntity(savedRoute.prefab);
                route.EditionStatus = false;
                route.SetCharacterVisible(false);
                // A second route with the same name replaces the first in the map, while the list
                // keeps both.
                _freeRoutes[savedRoute.name] = route;
                _freeRoutesList.Add(route);
            }

            FrEntitiesReady = _freeRoutesList.Count > 0;
            SubscribeToNetMessages();
        }
    }
}
