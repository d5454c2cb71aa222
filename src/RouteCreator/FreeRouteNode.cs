/*
 * Keeps all of a route node's data in one Settings object and exposes each field through a
 * property, so copying or replacing that object moves the node's whole state at once. Zenject
 * builds a node through the factory with a position, an id and a route id. The injected route
 * settings supply the starting values and the sprites. Clone takes another node's settings but
 * keeps this node's identity fields, and SetNodeSprites chooses the sprite from the node's first,
 * passive or active state.
 */
using System;
using UnityEngine;
using Zenject;

namespace RouteCreator {
    // A node of a free route: where it is and how the entity drives on from it.
    public class FreeRouteNode : MonoBehaviour {
        [Serializable]
        public class Settings {
            public int Id;
            public bool IsPartOfLineRenderPath;
            public bool IsPasiveNode;
            public Vector3 NodePos;
            public bool Lights;
            public bool BacwardsLights;
            public int BlinkerLights;
            public bool Backwards;
            public bool ForceVehicleSpeed;
            public float forcedSpeed;
            public float MaxSpeed;
            public float AccelerationInms2;
            public float BrakeIntensity;

            /// <summary>
            /// MemberwiseClone makes a shallow copy, and every field here is a value type, so the
            /// copy shares no state with the original.
            /// </summary>
            public Settings Copy() => (Settings) MemberwiseClone();
        }

        public class Factory : PlaceholderFactory<Vector3, int, int, FreeRouteNode> {
        }

        private Settings _settings;
        private FreeRoutesInstaller.FreeRouteSettings _routeSettings;
        private SpriteRenderer _spriteRenderer;

        public int RouteId { get; private set; }

        // A new node's settings start from the route defaults.
        [Inject]
        private void Construct(Vector3 pos, int id, int routeId, FreeRoutesInstaller.FreeRouteSettings routeSettings) {
            _routeSettings = routeSettings;
            // The defaults are copied so that editing this node changes neither the route defaults
            // nor other nodes. This must come before the property setters below, which write into
            // _settings and would throw while it is null.
            _settings = routeSettings.routeDefaultSettings.nodeSettings.Copy();
            Id = id;
            NodePos = pos;
            RouteId = routeId;
            transform.position = pos;
            _spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        }

        /// <summary>
        /// The setter stores the given object without copying it, so the caller's Settings is then
        /// shared with this node.
        /// </summary>
        public Settings GetSettings { get => _settings; set => _settings = value; }
        public int Id { get => _settings.Id; set => _settings.Id = value; }
        public bool IsPartOfLineRenderPath { get => _settings.IsPartOfLineRenderPath; set => _settings.IsPartOfLineRenderPath = value; }
        public bool IsPasiveNode { get => _settings.IsPasiveNode; set => _settings.IsPasiveNode = value; }
        public Vector3 NodePos { get => _settings.NodePos; set => _settings.NodePos = value; }
        public bool Lights { get => _settings.Lights; set => _settings.Lights = value; }
        public bool BacwardsLights { get => _settings.BacwardsLights; set => _settings.BacwardsLights = value; }
        public int BlinkerLights { get => _settings.BlinkerLights; set => _settings.BlinkerLights = value; }
        public bool Backwards { get => _settings.Backwards; set => _settings.Backwards = value; }
        public bool ForceVehicleSpeed { get => _settings.ForceVehicleSpeed; set => _settings.ForceVehicleSpeed = value; }
        public float forcedSpeed { get => _settings.forcedSpeed; set => _settings.forcedSpeed = value; }
        public float MaxSpeed { get => _settings.MaxSpeed; set => _settings.MaxSpeed = value; }
        public float AccelerationInms2 { get => _settings.AccelerationInms2; set => _settings.AccelerationInms2 = value; }
        public float BrakeIntensity { get => _settings.BrakeIntensity; set => _settings.BrakeIntensity = value; }

        /// <summary>
        /// The first node is recognised by Id 0 alone, not by its place in any list.
        /// </summary>
        public bool IsTheFirst() => Id == 0;

        // Takes from's driving and light settings; keeps its own Id, place in the line-render path and passive state.
        public void Clone(FreeRouteNode from, Vector3 pos) {
            // The node's own settings are set aside because the copy replaces them. Example:
            // cloning node 3 from node 1 gives node 1's speeds and lights, but Id 3, node 3's
            // line-render and passive flags, and pos as NodePos.
            var own = _settings;
            _settings = from._settings.Copy();
            Id = own.Id;
            IsPartOfLineRenderPath = own.IsPartOfLineRenderPath;
            IsPasiveNode = own.IsPasiveNode;
            // Only NodePos changes; the transform stays where it was until SetNodeUITransform is
            // called.
            NodePos = pos;
        }

        public void SetNodeUITransform() => transform.position = NodePos;

        /// <summary>
        /// The first-node sprite takes precedence, so a passive node with Id 0 still shows it.
        /// </summary>
        public void SetNodeSprites() => _spriteRenderer.sprite = IsTheFirst()
            ? _routeSettings.firstNodeSprite
            : IsPasiveNode ? _routeSettings.passiveNodeSprite : _routeSettings.activeNodeSprite;
    }
}
