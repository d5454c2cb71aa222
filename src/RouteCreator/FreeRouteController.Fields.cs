using UnityEngine;
using Zenject;

namespace RouteCreator {
    public partial class FreeRouteController {
        [Inject] private FreeRouteNode.Factory _nodeFactory;
        private Vector3[] _floorPath;
        private Vector3 floorPosition;
        private Vector3 _lookTarget;
        private Vector3 _initDir;

        public FreeRouteController() {
            brakingDecelerationInms2 = -8f; // a full brake, times the node's BrakeIntensity from 0 to 1
            lookAheadAmount = 0.01f; // the path fraction ahead that the entity looks at
        }
    }
}
