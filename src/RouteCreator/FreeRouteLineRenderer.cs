using UnityEngine;
using Zenject;

namespace RouteCreator {
    // The line that shows a closed route in the Training Manager, with a collider to click on it.
    public class FreeRouteLineRenderer : MonoBehaviour {
        public LineRenderer _unityEngineLineRender;
        public MeshCollider _meshCollider;

        public class FreeRouteLineRendererFactory : PlaceholderFactory<FreeRouteLineRenderer> {
        }

        private void Awake() {
            _unityEngineLineRender = gameObject.AddComponent<LineRenderer>();
            _meshCollider = gameObject.AddComponent<MeshCollider>();
        }
    }
}
