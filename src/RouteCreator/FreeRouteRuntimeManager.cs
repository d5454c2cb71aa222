/*
 * Runs the free-route characters at runtime and exposes per-route controls. Routes are stored by
 * name in _freeRoutes, are advanced each frame while playing, and are driven through the TM
 * interaction methods, which edit the data of the current node or read live speed and
 * acceleration. Once both the user vehicle and the route entities are flagged ready, a 20-point
 * horizontal perimeter and cumulative angle table is built for each vehicle. These tables are used
 * to pick the closest perimeter points between the user vehicle and an entity, which gives a
 * rounded gap distance and an overtake distance. A server message handler resends arrow/entity id
 * pairs to the other clients.
 */
using CommonGenius.Collections;
using MojoSharp.Machine;
using MojoSharp.MachineCommands;
using OdinSerializer.Utilities;
using TellaDor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using VehicleDynamics;
using Zenject;
using ZenFulcrum.EmbeddedBrowser;
using Random = UnityEngine.Random;

namespace RouteCreator {
    public partial class FreeRouteRuntimeManager : MonoBehaviour {
        #region service injections
        [Inject] private IVehicleService _vehicleService;
        [Inject] private INetworkMessageService networkMessageService;
        #endregion

        private bool _startFreeRoutes;
        public bool startFreeRoutes {
            get {
                return _startFreeRoutes;
            }
            set {
                _startFreeRoutes = value;
            }
        }

        public List<FreeRouteController> _freeRoutesList = new List<FreeRouteController>();
        /// <summary>
        /// Read both by route name and by position (_freeRoutes[i]); GetRouteIndex turns a name
        /// into that position, and the position indexes the per-route perimeter arrays, so entry
        /// order must stay stable while those arrays are in use.
        /// </summary>
        public CommonGenius.Collections.OrderedDictionary<string, FreeRouteController> _freeRoutes = new CommonGenius.Collections.OrderedDictionary<string, FreeRouteController>(); //storage of created routes

        public Dictionary<string, TMFreeRouteData> _initSettings; //Settings for each route when initializing the runtime manager
        
        [HideInInspector]
        public bool _hasCollided; //useful for the TM to know if the route collided with the vehicle

        /// <summary>
        /// Filled in Start from three named layers; until then it is 0, which matches no layer.
        /// </summary>
        [HideInInspector]
        public int groundLayerMask = 0;

        public MojoSharp.Machine.FreeRoute mojoHandlerRef;
        #region distance calculator variables
        private VehicleMeshDescriptor _vMeshDescriptor;
        private SkinnedMeshRenderer _vMainSkinnedMesh;

        private Transform _userVehicleTransform;

        /// <summary>
        /// Cumulative angle in degrees for each of the user vehicle's 20 perimeter points, produced
        /// by HorizontalPerimeterAngles and searched by GetNearestPoint.
        /// </summary>
        private float[] _userVehiclePerimeterAngles;
        /// <summary>
        /// One row per route position: vehicles get 20 cumulative angles, other characters a single
        /// 0 entry.
        /// </summary>
        private float[][] _frcharacterPerimeterAngles;

        private bool _userVehicleReady = false;
        /// <summary>
        /// Midpoint height between the user vehicle mesh center and an entity's center; it is
        /// rewritten on every distance or overtake evaluation, so it holds the value for the last
        /// route evaluated.
        /// </summary>
        private float _averageVehicleHeight;
        /// <summary>
        /// Local z, in the user vehicle transform's frame, of the user vehicle's front-center
        /// perimeter point; GetOvertakeDistance subtracts it so that overtake distance is measured
        /// from the vehicle's front.
        /// </summary>
        private float _transfToMeshNorthPointUVDistance;
        /// <summary>
        /// Setting either readiness flag while the other is already true rebuilds all perimeter
        /// data, and this happens again on every later set, not only on the first one.
        /// </summary>
        public bool UserVehicleReady {
            get {
                return _userVehicleReady;
            }
            set {
                _userVehicleReady = value;
                if (UserVehicleReady && FrEntitiesReady) {
                    DistanceToUserVehicleSettings();
                }
            }
        }
        private bool _frEntityReady = false;
        public bool FrEntitiesReady {
            get {
                return _frEntityReady;
            }
            set {
                _frEntityReady = value;
                if (UserVehicleReady && FrEntitiesReady) {
                    DistanceToUserVehicleSettings();
                }
            }
        }
        /// <summary>
        /// uv selects the user vehicle (its transform and collider bounds), FrEntity selects the
        /// character of a named route.
        /// </summary>
        public enum TargetType { uv, FrEntity}
        #endregion

        public delegate void resetEntityColliderStack();
        public resetEntityColliderStack resetColliderStack;
        /// <summary>
        /// Inactive parent for hidden characters; IsCharacterActive treats any character parented
        /// here as not active.
        /// </summary>
        private GameObject disabledEntitiesPool;
        public Vector3 PoolPos {
            get {
                return disabledEntitiesPool.transform.position;
            }
        }
        [HideInInspector]
        public bool isFinalizedScene = false;
        private bool _vehiclesReady = false;
        /// <summary>
        /// Read by OnFrArrowSettingsRequested as arrow id (key) to entity id (value).
        /// </summary>
        public Dictionary<NetworkInstanceId, NetworkInstanceId> netIdsSync = new Dictionary<NetworkInstanceId, NetworkInstanceId>();
        private void Start() {
            // Each NameToLayer result is shifted into a single bit; OR-ing the three bits gives
            // one mask that matches ground, sand terrain or terrain.
            int groundOnlyLayerMask = 1 << LayerMask.NameToLayer(LayerKeys.GROUND);
            int sandTerrainLayerMask = 1 << LayerMask.NameToLayer(LayerKeys.SAND_TERRAIN);
            int terrainLayerMask = 1 << LayerMask.NameToLayer(LayerKeys.TERRAIN);
            groundLayerMask = groundOnlyLayerMask | sandTerrainLayerMask | terrainLayerMask;
            // Runs when the vehicle service reports ready; with no main vehicle it returns without
            // setting UserVehicleReady, so perimeter setup keeps waiting.
            _vehicleService.SubscribeVehicleReady(delegate {
                if (_vehicleService.MainVehicle == null)
                    return;
                _vMeshDescriptor = _vehicleService.MainVehicle.GetComponentInVehicle<VehicleMeshDescriptor>();
                _vMainSkinnedMesh = _vMeshDescriptor.mainSkinnedMesh;
                _userVehicleTransform = _vehicleService.MainVehicle.Model3D.transform;
                UserVehicleReady = true;
            });

            // The pool is created before CreateSavedRoutes so that routes can park characters in
            // it; it is placed far away and deactivated, which also hides its children.
            disabledEntitiesPool = new GameObject("FreeRouteEntityPool");
            disabledEntitiesPool.transform.position = new Vector3(5000, 5000, 5000);
            disabledEntitiesPool.SetActive(false);
            CreateSavedRoutes();
        }
        public void AddToDisabledEntitiesPool(Transform transf) {
            disabledEntitiesPool.transform.AddChildAndResetItsLocalPositionAndRotation(transf);
        }
        /// <summary>
        /// After this both collections are null, so any method that reads them must not run once
        /// the component is destroyed.
        /// </summary>
        private void OnDestroy() {
            _freeRoutes.Clear();
            _freeRoutes = null;
            _freeRoutesList.Clear();
            _freeRoutesList = null;
        }
        private int GetRouteIndex(string routeName) {
            return _freeRoutes.IndexOfKey(routeName);
        }
        /// <summary>
        /// Only routes that are playing get their Update; the readiness cache is refreshed every
        /// frame.
        /// </summary>
        private void Update() {
            foreach (var route in _freeRoutes) {
                if (route.Value.IsPlaying) {
                    route.Value.Update();
                }
            }
            _vehiclesReady = UserVehicleReady && FrEntitiesReady;
        }

        #region TM interactions
        /// <summary>
        /// Starting a route clears the shared collision flag.
        /// </summary>
        public void PlayRoute(string routeName) {
            _freeRoutes[routeName].Play();
            _hasCollided = false;
        }
        public void StopRoute(string routeName) {
            _freeRoutes[routeName].Stop();
        }

        public void ResumeRoute(string routeName) {
            _freeRoutes[routeName].Resume();
        }
        /// <summary>
        /// FirstOrDefault yields a default pair with a null Value when no route owns this
        /// transform, which the null check turns into a no-op.
        /// </summary>
        public void StopRouteOnHit(Transform character) {
            FreeRouteController hitRoute = _freeRoutes.FirstOrDefault(route => route.Value._character.transform == character).Value;
            if (ObjectUtil.IsNotNull(hitRoute)) {
                hitRoute.Stop();
            }
        }

        public string GetEntitiy(string routeName) {
            return _freeRoutes[routeName].routeData.prefab;
        }

        /// <summary>
        /// Swapping the prefab changes the character's extents, so its perimeter is rebuilt if
        /// perimeter data already exists.
        /// </summary>
        public void SetEntity(string routeName, string prefabName) {
            _freeRoutes[routeName].SetEntity(prefabName);
            if (UserVehicleReady && FrEntitiesReady) {
                SetVehiclesPerimeter(routeName);
            }
        }

        /// <summary>
        /// Stored speed is in m/s and is returned in km/h: 10 m/s × 3.6 = 36 km/h.
        /// </summary>
        public float GetInitialSpeed(string routeName) {
            return _freeRoutes[routeName].routeData.initialSpeed * 3.6f;
        }

        /// <summary>
        /// 0.27777778 is 1/3.6, so 36 km/h is stored as 10 m/s.
        /// </summary>
        public void SetInititalSpeed(string routeName, float initSpeed) {
            _freeRoutes[routeName].routeData.initialSpeed = initSpeed * 0.27777778f;
        }

        public bool IsPlaying(string routeName) {
            return _freeRoutes[routeName].IsPlaying;
        }

        public bool GetLoop(string routeName) {
            return _freeRoutes[routeName].routeData.loop;
        }

        public void SetLoop(string routeName, bool loop) {
            _freeRoutes[routeName].routeData.loop = loop;
        }

        public void ResetRoute(string routeName) {
            _freeRoutes[routeName].ResetRoute();
            _hasCollided = false;
        }

        /// <summary>
        /// List.Find returns null when no route has this id.
        /// </summary>
        public FreeRouteController GetFrcFromRouteId(int routeId) {
            return _freeRoutesList.Find(x => x.routeData.id == routeId);
        }

        /// <summary>
        /// Walks forward from the node after currentNode and clones each node from the one before
        /// it while passing back its own position, so the settings cascade from currentNode to
        /// every later node and only positions stay per node.
        /// </summary>
        public void SetNextNodesAsPrevious(string routeName, int currentNode) {
            for (int i = currentNode + 1; i < _freeRoutes[routeName].routeData.nodes.NodeCount; i++) {
                Vector3 nodePos = _freeRoutes[routeName].routeData.nodes[i].NodePos;
                _freeRoutes[routeName].routeData.nodes[i].Clone(_freeRoutes[routeName].routeData.nodes[i - 1], nodePos);
            }
        }

        /// <summary>
        /// Like every setter below, it cascades the current node's existing settings to all later
        /// nodes first, then changes the current node only.
        /// </summary>
        public void SetRouteLights(string routeName, bool lights) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);

            _freeRoutes[routeName].routeData.nodes[curr].Lights = lights;
        }

        public void SetRouteBlinkerLights(string routeName, int blinkerLights) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);

            _freeRoutes[routeName].routeData.nodes[curr].BlinkerLights = blinkerLights;
        }

        public void SetRouteBackwardsLights(string routeName, bool backwardsLights) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            _freeRoutes[routeName].routeData.nodes[curr].BacwardsLights = backwardsLights;

        }

        /// <summary>
        /// Convert.ToBoolean accepts a bool, a number or a "true"/"false" string; a null argument
        /// gives false.
        /// </summary>
        public void SetRouteBackwards(string routeName, object backwards) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            _freeRoutes[routeName].routeData.nodes[curr].Backwards = Convert.ToBoolean(backwards);
        }

        /// <summary>
        /// Besides flagging forced speed, it starts playback when the route is stopped.
        /// </summary>
        public void SetRouteIsForcedSpeed(string routeName, object isForcedSpeed) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            _freeRoutes[routeName].routeData.nodes[curr].ForceVehicleSpeed = Convert.ToBoolean(isForcedSpeed);
            if (!_freeRoutes[routeName].IsPlaying) {
                _freeRoutes[routeName].IsPlaying = true;
            }
        }

        /// <summary>
        /// The km/h argument becomes m/s (54 → 15) and forced speed is switched on; playback starts
        /// if the route was stopped.
        /// </summary>
        public void SetRouteToForcedSpeed(string routeName, object speed) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            _freeRoutes[routeName].routeData.nodes[curr].ForceVehicleSpeed = true;
            float newSpeed = Convert.ToSingle(speed) / 3.6f;
            _freeRoutes[routeName].routeData.nodes[curr].forcedSpeed = newSpeed;

            if (!_freeRoutes[routeName].IsPlaying) {
                _freeRoutes[routeName].IsPlaying = true;
            }
        }

        /// <summary>
        /// The km/h argument is stored as m/s on the current node, e.g. 90 → 25.
        /// </summary>
        public void SetRouteMaxSpeed(string routeName, object speed) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            float newSpeed = Convert.ToSingle(speed) / 3.6f;
            _freeRoutes[routeName].routeData.nodes[curr].MaxSpeed = newSpeed;
        }

        /// <summary>
        /// The value is stored without unit conversion, unlike the speed setters; playback starts
        /// if the route was stopped.
        /// </summary>
        public void SetRouteAcceleration(string routeName, object accel) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            _freeRoutes[routeName].routeData.nodes[curr].AccelerationInms2 = Convert.ToSingle(accel);
            
            if (!_freeRoutes[routeName].IsPlaying) {
                _freeRoutes[routeName].IsPlaying = true;
            }
        }

        public void SetRouteBrakeIntensity(string routeName, object brakeIntensity) {
            int curr = _freeRoutes[routeName].CurrentNode;
            SetNextNodesAsPrevious(routeName, curr);
            _freeRoutes[routeName].routeData.nodes[curr].BrakeIntensity = Convert.ToSingle(brakeIntensity);
        }

        /// <summary>
        /// This getter and the ones below read the node the route is currently on, not a route-wide
        /// value.
        /// </summary>
        public bool GetEntityLights(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].Lights;
        }

        public int GetEntityBlinkerLights(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].BlinkerLights;
        }

        public bool GetEntityBackwardsLights(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].BacwardsLights;
        }

        public bool GetEntityBackwards(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].Backwards;
        }

        public bool GetEntityIsForcedSpeed(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].ForceVehicleSpeed;
        }

        /// <summary>
        /// Live speed in km/h rounded to one decimal: 12.5 m/s → 45.0.
        /// </summary>
        public float GetEntitySpeed(string routeName) {
            float speed = (float)Math.Round(_freeRoutes[routeName]._character.speed.magnitude * 3.6, 1);
            return speed;
        }

        /// <summary>
        /// Converts the node's stored m/s back to km/h.
        /// </summary>
        public float getEntityMaxSpeed(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].MaxSpeed * 3.6f;
        }

        /// <summary>
        /// The magnitude is rounded to one decimal and then signed: magnitude 2.34 with accelSign
        /// -1 returns -2.3.
        /// </summary>
        public float GetEntityAccel(string routeName) {
            float accelMagnitude = (float)Math.Round(_freeRoutes[routeName]._character.accel.magnitude, 1);
            float sign = _freeRoutes[routeName]._character.accelSign;
            return sign * accelMagnitude;
        }

        public float GetEntityBrakeIntensity(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].BrakeIntensity;
        }

        public bool GetEntityIsPasive(string routeName) {
            int curr = _freeRoutes[routeName].CurrentNode;
            return _freeRoutes[routeName].routeData.nodes[curr].IsPasiveNode;
        }

        /// <summary>
        /// Restores the values captured by StoreInitSettingsForAllRoutes.
        /// </summary>
        public void ResetRouteToSavedSettings(string routeName) {
            _freeRoutes[routeName].routeData.resetToInitValues();
        }

        /// <summary>
        /// Snapshots each route's current data so that ResetRouteToSavedSettings can restore it.
        /// </summary>
        public void StoreInitSettingsForAllRoutes() {
            _freeRoutes.Values.ToList().ForEach(delegate (FreeRouteController route) {
                route.routeData.createInitDataStruct();
            });
        }

        /// <summary>
        /// The flag is shared by all routes; routeName is not read.
        /// </summary>
        public bool GetEntityHasCollided(string routeName) {
            return _hasCollided;
        }

        /// <summary>
        /// Changes visibility and records the new state on the controller.
        /// </summary>
        public void Enable(string routeName, bool enable) {
            _freeRoutes[routeName].SetCharacterVisible(enable);
            _freeRoutes[routeName].IsCharacterVisible = enable;
        }
        #endregion


        /// <summary>
        /// Allocates one perimeter row per route (20 entries for vehicles, 1 otherwise), fills the
        /// rows through SetVehiclesPerimeter, which also fills the user vehicle's points, and then
        /// caches the local z of the user vehicle's front-center point.
        /// </summary>
        private void DistanceToUserVehicleSettings() {
            _frcharacterPerimeterLocalPoints = new Vector3[_freeRoutesList.Count][];
            _frcharacterPerimeterAngles = new float[_freeRoutesList.Count][];
            for (int i = 0; i < _freeRoutesList.Count; i++) {
                if (_freeRoutes[i]._character.isVehicle) {
                    _frcharacterPerimeterLocalPoints[i] = new Vector3[20];
                    _frcharacterPerimeterAngles[i] = new float[20];
                } else {
                    _frcharacterPerimeterLocalPoints[i] = new Vector3[1];
                    _frcharacterPerimeterAngles[i] = new float[1];
                }
                SetVehiclesPerimeter(_freeRoutes[i].routeData.name);
            }
            // Point 0 is the front-center perimeter point; placed at the mesh bounds center along
            // the vehicle's forward and right axes, it is converted to the transform's local z so
            // GetOvertakeDistance can measure from the front of the mesh rather than from the
            // transform origin.
            Vector3 uvFirstPeriVect = _userVehiclePerimeterLocalPoints[0];
            Vector3 uvMeshNorthPointUV = _vMeshDescriptor.mainSkinnedMesh.bounds.center + _userVehicleTransform.forward * uvFirstPeriVect.z + _userVehicleTransform.right * uvFirstPeriVect.x;
            _transfToMeshNorthPointUVDistance = _userVehicleTransform.InverseTransformPoint(uvMeshNorthPointUV).z;
        }
        /// <summary>
        /// Rebuilds the user vehicle's perimeter every call, then the perimeter of this route's
        /// character, at the route's position in _freeRoutes.
        /// </summary>
        private void SetVehiclesPerimeter(string routeName) {
            int routeIndex = GetRouteIndex(routeName);
            //set the user vehicle points and angles
            _userVehiclePerimeterLocalPoints = HorizontalPerimeterPoints(TargetType.uv);
            _userVehiclePerimeterAngles = HorizontalPerimeterAngles(TargetType.uv);
            if (_freeRoutes[GetRouteIndex(routeName)]._character.isVehicle) {
                _frcharacterPerimeterLocalPoints[routeIndex] = HorizontalPerimeterPoints(TargetType.FrEntity, routeName);
                _frcharacterPerimeterAngles[routeIndex] = HorizontalPerimeterAngles(TargetType.FrEntity, routeName);
            } else {
                // Non-vehicles are treated as one point at their origin, which relies on the
                // length-1 rows allocated in DistanceToUserVehicleSettings.
                _frcharacterPerimeterLocalPoints[routeIndex][0] = Vector3.zero;
                _frcharacterPerimeterAngles[routeIndex][0] = 0f;
            }
        }

        /// <summary>
        /// Returns 20 points on the horizontal rectangle given by the half-extents, at height 0 in
        /// local space, starting at front center and going round the left side, the rear, the right
        /// side and back to the front.
        /// </summary>
        private Vector3[] HorizontalPerimeterPoints(TargetType targetType, string routeName = null) {
            if (targetType == TargetType.FrEntity && string.IsNullOrEmpty(routeName)) {
                Debug.LogError("Horizontal perimeter called without specifying the route name. Need route name to know the character's perimeter points");
                return new Vector3[1];
            }
            //points
            Vector3[] hPPoints = new Vector3[20];
            //bounds

            #region vehcile bounds
            Vector3 vehicleCollider = _vehicleService.MainVehicle.GetComponentInVehicle<EncapsulateColliderUtility>().localBounds.extents;
            #endregion

            // The user vehicle uses its encapsulating collider's local extents; an entity uses its
            // character's mesh extents.
            Vector3 chBoundsExtents = targetType == TargetType.uv ? vehicleCollider : _freeRoutes[routeName]._character.meshExtents;
            Transform characterTransform = targetType == TargetType.uv ? _userVehicleTransform : _freeRoutes[routeName]._character.transform;

            float heightOffset = 0f;

            //points
            hPPoints[0] = new Vector3(0f, heightOffset, chBoundsExtents.z);
            // With extents x=1, z=2: point 1 is (-0.5,0,2), point 2 the front-left corner
            // (-1,0,2), points 3–7 step down the left side by z/3, point 8 is the rear-left
            // corner, points 9–11 cross the rear, 12 is rear-right, 13–17 run up the right side
            // and 18–19 return along the front.
            hPPoints[1] = new Vector3(chBoundsExtents.x * -1f / 2, heightOffset, chBoundsExtents.z);
            hPPoints[2] = new Vector3(chBoundsExtents.x * -1f, heightOffset, chBoundsExtents.z);
            hPPoints[3] = new Vector3(chBoundsExtents.x * -1f, heightOffset, chBoundsExtents.z * 2 / 3);
            hPPoints[4] = new Vector3(chBoundsExtents.x * -1f, heightOffset, chBoundsExtents.z * 1 / 3);
            hPPoints[5] = new Vector3(chBoundsExtents.x * -1f, heightOffset, 0f);
            hPPoints[6] = new Vector3(chBoundsExtents.x * -1f, heightOffset, chBoundsExtents.z * -1 / 3);
            hPPoints[7] = new Vector3(chBoundsExtents.x * -1f, heightOffset, chBoundsExtents.z * -2 / 3);
            hPPoints[8] = new Vector3(chBoundsExtents.x * -1f, heightOffset, chBoundsExtents.z * -1);
            hPPoints[9] = new Vector3(chBoundsExtents.x * -1f / 2, heightOffset, chBoundsExtents.z * -1);
            hPPoints[10] = new Vector3(0f, heightOffset, chBoundsExtents.z * -1);
            hPPoints[11] = new Vector3(chBoundsExtents.x * 1 / 2, heightOffset, chBoundsExtents.z * -1);
            hPPoints[12] = new Vector3(chBoundsExtents.x, heightOffset, chBoundsExtents.z * -1);
            hPPoints[15] = new Vector3(chBoundsExtents.x, heightOffset, 0f);
            hPPoints[13] = new Vector3(chBoundsExtents.x, heightOffset, chBoundsExtents.z * -2 / 3);
            hPPoints[14] = new Vector3(chBoundsExtents.x, heightOffset, chBoundsExtents.z * -1 / 3);
            hPPoints[16] = new Vector3(chBoundsExtents.x, heightOffset, chBoundsExtents.z * 1 / 3);
            hPPoints[17] = new Vector3(chBoundsExtents.x, heightOffset, chBoundsExtents.z * 2 / 3);
            hPPoints[18] = new Vector3(chBoundsExtents.x, heightOffset, chBoundsExtents.z);
            hPPoints[19] = new Vector3(chBoundsExtents.x / 2, heightOffset, chBoundsExtents.z);

            return hPPoints;
        }
        /// <summary>
        /// Each entry is a running total of the angles between consecutive perimeter point vectors
        /// seen from the local origin, so entry i holds the angle of point i+1 and the last entry
        /// closes the loop at about 360. With extents x=1, z=2: 14.04, 26.57, 36.87 … 90 at index 4
        /// (the left midpoint) … 360 at index 19.
        /// </summary>
        private float[] HorizontalPerimeterAngles(TargetType targetType, string routeName = null) {
            float[] hPAngles = new float[20];
            Vector3[] horPoints = targetType == TargetType.uv ? _userVehiclePerimeterLocalPoints : _frcharacterPerimeterLocalPoints[GetRouteIndex(routeName)];
            Vector3 point0;
            Vector3 point1;
            float angle = 0f;
            for (int i = 0; i <= horPoints.Length - 2; i++) {
                point0 = horPoints[i];
                point1 = horPoints[i + 1];
                angle += Vector3.Angle(point0, point1);
                hPAngles[i] = angle;
            }

            // The closing step adds the angle from the last point back to point 0, so the table
            // covers the full turn.
            point0 = horPoints[horPoints.Length - 1];
            point1 = horPoints[0];
            angle += Vector3.Angle(point0, point1);
            hPAngles[horPoints.Length - 1] = angle;

            return hPAngles;
        }

        /// <summary>
        /// For FrEntity it returns the user vehicle mesh center in the character's local space. For
        /// uv it returns, in the user vehicle's local space, the point at the rear center of the
        /// vehicle entity (perimeter point 10) at the average height, or a non-vehicle character's
        /// position.
        /// </summary>
        private Vector3 GetOvertakeEvaluationLocalPoint(TargetType target, int routeIndex) {
            Vector3 overtakedEvalPos;

            if (target == TargetType.FrEntity) {
                //this is the transform point of _userVehicle.bounds.center
                overtakedEvalPos = _freeRoutes[routeIndex]._character.transform.InverseTransformPoint(_vMeshDescriptor.mainSkinnedMesh.bounds.center);
            } else {
                Vector3 chGraphicDescPos = _freeRoutes[routeIndex]._character.isVehicle ? _freeRoutes[routeIndex]._character.graphicsDescriptor.ChasisRenderer.bounds.center : _freeRoutes[routeIndex]._character.transform.position;
                // Side effect: this updates the shared average height used later by the distance
                // calculations.
                _averageVehicleHeight = (_vMeshDescriptor.mainSkinnedMesh.bounds.center.y + chGraphicDescPos.y) / 2;
                Vector3 characterMeshTransformLocalPoint = _freeRoutes[routeIndex]._character.isVehicle ? _frcharacterPerimeterLocalPoints[routeIndex][10] : _freeRoutes[routeIndex]._character.transform.position;
                Vector3 characterMeshTransformPoint = new Vector3(chGraphicDescPos.x, _averageVehicleHeight, chGraphicDescPos.z) + _freeRoutes[routeIndex]._character.transform.forward * characterMeshTransformLocalPoint.z + _freeRoutes[routeIndex]._character.transform.right * characterMeshTransformLocalPoint.x;
                Vector3 characterMeshTransf = _freeRoutes[routeIndex]._character.isVehicle ? characterMeshTransformPoint : _freeRoutes[routeIndex]._character.transform.position;
                overtakedEvalPos = _userVehicleTransform.InverseTransformPoint(characterMeshTransf);
            }
            return overtakedEvalPos;
        }


        /// <summary>
        /// Returns the bearing of the other object around the target: 0 straight ahead, rising
        /// toward the left, 90 left, 180 behind, 270 right. This matches the ordering of the
        /// perimeter angle tables.
        /// </summary>
        private float GetHorizontalAngle(TargetType targetType, string routeName = null) {
            if (targetType == TargetType.FrEntity && string.IsNullOrEmpty(routeName)) {
                Debug.LogError("gethorizontalAngle called without specifying the route name. Need route name to know the character's perimeter points");
                return 0f;
            }
            float angle = 0;

            Vector3 startPoint;
            Vector3 endPoint;

            int routeIndex = GetRouteIndex(routeName);
            // Vehicle entities are measured from their chassis render bounds center, other
            // characters from their transform position.
            Vector3 targetMeshCenter = _freeRoutes[routeIndex]._character.isVehicle ? _freeRoutes[routeIndex]._character.graphicsDescriptor.ChasisRenderer.bounds.center : _freeRoutes[routeIndex]._character.transform.position;

            if (targetType == TargetType.uv) {
                startPoint = _vMainSkinnedMesh.bounds.center;
                endPoint = targetMeshCenter;
            } else {
                startPoint = targetMeshCenter;
                endPoint = _vMainSkinnedMesh.bounds.center;
            }
            Vector3 horVector = endPoint - startPoint;

            Vector3 pUp = targetType == TargetType.uv ? _userVehicleTransform.up : _freeRoutes[routeIndex]._character.transform.up;
            Vector3 pForw = targetType == TargetType.uv ? _userVehicleTransform.forward : _freeRoutes[routeIndex]._character.transform.forward;

            // Removes the component along the reference up axis so that height differences do not
            // change the angle.
            Vector3 horVectProj = horVector - (Vector3.Dot(horVector, pUp) * pUp);
            angle = Vector3.Angle(pForw, horVectProj);
            // Vector3.Angle only gives 0–180, so the side is taken from the sign of the evaluation
            // point's local x: negative (left) keeps the angle, otherwise it becomes 360 minus it.
            // An object at 90° on the right gives 270.
            angle = Math.Sign(GetOvertakeEvaluationLocalPoint(targetType, routeIndex).x) == -1 ? angle : 360 - angle;
            return angle;
        }

        /// <summary>
        /// Does the same setup as the vehicle-ready callback in Start.
        /// </summary>
        private void InitUserVehicle() {
            if (_vehicleService.MainVehicle == null)
                return;
            _vMeshDescriptor = _vehicleService.MainVehicle.GetComponentInVehicle<VehicleMeshDescriptor>();
            _vMainSkinnedMesh = _vMeshDescriptor.mainSkinnedMesh;
            _userVehicleTransform = _vehicleService.MainVehicle.Model3D.transform;
            UserVehicleReady = true;
        }

        /// <summary>
        /// Gizmo view of both perimeters per route: the nearest point chosen by GetNearestPoint is
        /// white and the rest green, drawn at the shared mid-chassis height, or at the user mesh
        /// height when the character is inactive.
        /// </summary>
        private void drawEntitiesPerimeterPoints() {
            foreach (var route in _freeRoutes) {
                int pointIndex = 0;
                int nPointUser = GetNearestPoint(TargetType.uv, route.Key);
                int nPointEntity = GetNearestPoint(TargetType.FrEntity, route.Key);
                int routeIndex = GetRouteIndex(route.Value.routeData.name);

                Vector3 frEntityBoundCenter = _freeRoutes[routeIndex]._character.isVehicle ? _freeRoutes[routeIndex]._character.graphicsDescriptor.ChasisRenderer.bounds.center : _freeRoutes[routeIndex]._character.transform.position;
                float frEntityMiddleOfChassisHeight = IsCharacterActive(route.Value.routeData.name) ? ((_vMainSkinnedMesh.bounds.center.y + frEntityBoundCenter.y) / 2) : _vMainSkinnedMesh.bounds.center.y;

                foreach (Vector3 point in _userVehiclePerimeterLocalPoints) {
                    if (nPointUser != pointIndex) {
                        Gizmos.color = Color.green;
                    }
                    else {
                        Gizmos.color = Color.white;
                    }
                    Gizmos.DrawSphere(new Vector3(_vMainSkinnedMesh.bounds.center.x, frEntityMiddleOfChassisHeight, _vMainSkinnedMesh.bounds.center.z) + _userVehicleTransform.forward * point.z + _userVehicleTransform.right * point.x, 0.1f);
                    pointIndex++;
                }
                pointIndex = 0;
                foreach (var frcPoint in _frcharacterPerimeterLocalPoints[GetRouteIndex(route.Key)]) {
                    if (nPointEntity != pointIndex) {
                        Gizmos.color = Color.green;
                    }
                    else {
                        Gizmos.color = Color.white;
                    }
                    FreeRouteCharacter activeCharacter = _freeRoutes[GetRouteIndex(route.Key)]._character;
                    Gizmos.DrawSphere(new Vector3(frEntityBoundCenter.x, frEntityMiddleOfChassisHeight, frEntityBoundCenter.z) + activeCharacter.transform.forward * frcPoint.z + activeCharacter.transform.right * frcPoint.x, 0.1f);
                    pointIndex++;
                }
            }
            //draw center point
            for (int i = 0; i < _freeRoutes.Count; i++) {
                Vector3 frEntityBoundCenter = _freeRoutes[i]._character.isVehicle ? _freeRoutes[i]._character.graphicsDescriptor.ChasisRenderer.bounds.center : _freeRoutes[i]._character.transform.position;
                Vector3 frEntityAroundMiddle = _freeRoutes[i]._character.isVehicle ? _frcharacterPerimeterLocalPoints[i][10] : _freeRoutes[i]._character.transform.position;
                Vector3 frEntityAroundMiddlePoint = new Vector3(frEntityBoundCenter.x, _averageVehicleHeight, frEntityBoundCenter.z) + _freeRoutes[i]._character.transform.forward * frEntityAroundMiddle.z + _freeRoutes[i]._character.transform.forward * frEntityAroundMiddle.x;
                Vector3 finalFrEntityPoint = _freeRoutes[i]._character.isVehicle ? frEntityAroundMiddlePoint : _freeRoutes[i]._character.transform.position;
                Gizmos.color = Color.blue;
                Gizmos.DrawSphere(finalFrEntityPoint, 0.1f);
            }
        }

        /// <summary>
        /// Blue is the user mesh bounds center, green the transform origin and yellow the cached
        /// front point along forward.
        /// </summary>
        private void drawCenterAndUVNorthPoint() {
            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(_vMeshDescriptor.mainSkinnedMesh.bounds.center, 0.1f);
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(_userVehicleTransform.position, 0.1f);
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(_userVehicleTransform.position + _transfToMeshNorthPointUVDistance * _userVehicleTransform.forward, 0.1f);
        }

        /// <summary>
        /// Finds the first cumulative angle at or above the current bearing, falling back to the
        /// last angle, then looks half the gap to the next entry ahead to decide whether to step
        /// one index on. Example with the x=1, z=2 table and bearing 20: the first entry ≥20 is
        /// 26.57 at index 1; the half gap to 36.87 is -5.15; 20 is not above 21.42, so index 1 is
        /// returned.
        /// </summary>
        private int GetNearestPoint(TargetType targetType, string routeName) {
            if (targetType == TargetType.FrEntity && string.IsNullOrEmpty(routeName)) {
                Debug.LogError("gethorizontalAngle called without specifying the route name. Need route name to know the character's perimeter points");
                return 0;
            }
            // A non-vehicle entity has only one perimeter point, so its nearest point is always
            // index 0.
            if (!_freeRoutes[GetRouteIndex(routeName)]._character.isVehicle && targetType == TargetType.FrEntity) {
                return 0;
            }
            float[] pointAngles = targetType == TargetType.uv ? _userVehiclePerimeterAngles : _frcharacterPerimeterAngles[GetRouteIndex(routeName)];
            float currentAngle = GetHorizontalAngle(targetType, routeName);

            float minimumAngle = 0f;
            try {
                minimumAngle = pointAngles.FirstOrDefault(angle => angle >= currentAngle, pointAngles.Last());
            } catch (Exception e) {
                Debug.LogError(currentAngle.ToString());
                Debug.LogError(string.Format("Error finding angle: \n {0}", e));
            }

            // Array.IndexOf returns the first index holding that angle value.
            int number = Array.IndexOf(pointAngles, minimumAngle);
            int upperIndex = number == 19 ? 0 : number + 1;
            float interv = (pointAngles[number] - pointAngles[upperIndex]) / 2;
            if (currentAngle > pointAngles[number] + interv) {
                number++;
            }
            return number;
        }

        /// <summary>
        /// Always false once the scene is finalized; otherwise a character counts as active unless
        /// it is parented to the disabled pool.
        /// </summary>
        private bool IsCharacterActive(string routeName) {
            bool isCharacterActive = false;
            if (!isFinalizedScene) {
                isCharacterActive = _freeRoutes[routeName]._character.transform.parent != disabledEntitiesPool.transform;
            }
            return isCharacterActive;
        }
        /// <summary>
        /// Distance between the nearest perimeter points of the user vehicle and the entity, both
        /// laid out from their mesh centers along their own forward and right axes at a shared mid
        /// height; an inactive character gives 0.
        /// </summary>
        public float GetDistanceToUserVehicle(string routeName) {
            if (!IsCharacterActive(routeName)) {
                return 0f;
            }else {
            int routeIndex = GetRouteIndex(routeName);

            Vector3 chGraphicDescPos = _freeRoutes[routeIndex]._character.isVehicle ? _freeRoutes[routeIndex]._character.graphicsDescriptor.ChasisRenderer.bounds.center : _freeRoutes[routeIndex]._character.transform.position;

            #region vehicle mesh points
            int nearestPointInUserVehicle = GetNearestPoint(TargetType.uv, routeName);
            // Both points use the same average height so the result measures only the horizontal
            // gap.
            _averageVehicleHeight = (_vMainSkinnedMesh.bounds.center.y + chGraphicDescPos.y) / 2;
            Vector3 userVehIntervPoint = _userVehiclePerimeterLocalPoints[nearestPointInUserVehicle];
            Vector3 userVehicleNearestPoint = new Vector3(_vMainSkinnedMesh.bounds.center.x, _averageVehicleHeight, _vMainSkinnedMesh.bounds.center.z) + _userVehicleTransform.forward * userVehIntervPoint.z + _userVehicleTransform.right * userVehIntervPoint.x;

            #endregion
            #region entity mesh points
            int nearestPointInCharacter = GetNearestPoint(TargetType.FrEntity, routeName);
            Vector3 frcCharPointInMeters = _frcharacterPerimeterLocalPoints[GetRouteIndex(routeName)][nearestPointInCharacter];
            Vector3 frcIntervPoint = new Vector3(chGraphicDescPos.x, _averageVehicleHeight, chGraphicDescPos.z) + _freeRoutes[routeIndex]._character.transform.forward * frcCharPointInMeters.z + _freeRoutes[routeIndex]._character.transform.right * frcCharPointInMeters.x;
            #endregion


            // Rounded to centimetres: 3.456 m → 3.46.
            float dist = (float)Math.Round(Vector3.Distance(userVehicleNearestPoint, frcIntervPoint) * 100) / 100;
            return dist;
            }
        }

        /// <summary>
        /// How far the rear of the entity lies ahead of the user vehicle's front, along the user
        /// vehicle's forward axis: local z 5.30 minus front offset 2.10 gives 3.20, and negative
        /// values mean the entity's rear is behind that front; an inactive character gives 0.
        /// </summary>
        public float GetOvertakeDistance(string routeName) {
            if (!IsCharacterActive(routeName)) {
                return 0f;
            }else {
            int routeIndex = GetRouteIndex(routeName);
            Vector3 overtakeEvalPoint = GetOvertakeEvaluationLocalPoint(TargetType.uv, routeIndex);
            float z = overtakeEvalPoint.z;
            float overtakeDistance = (float)Math.Round((z - _transfToMeshNorthPointUVDistance) * 100) / 100;
            return overtakeDistance;
            }
        }

        public void SetChasedGizmosActive(string routeName ,bool gizmosActive) {
            _freeRoutes[routeName].SetChasedGizmosActive(gizmosActive);
        }

        /// <summary>
        /// Must be called for the server to answer arrow init-settings requests.
        /// </summary>
        public void SubscribeToNetMessages() {
            networkMessageService.RegisterServerMessageHandler(NetMessageType.FREEROUTEARROW_INITSETTINGS_REQUEST, OnFrArrowSettingsRequested);

        }
        /// <summary>
        /// Replies to any request by resending every stored arrow/entity pair.
        /// </summary>
        private void OnFrArrowSettingsRequested(NetworkMessage message) {
            foreach (var possessedCharacter in netIdsSync) {
                SyncSpecificArrowHierarchyOnSpawn(possessedCharacter.Key, possessedCharacter.Value);
            }
        }

        /// <summary>
        /// Finds the route whose character has entityId and sends its type and bicycle flag with
        /// both ids to the other clients; it logs and sends nothing when no character matches.
        /// </summary>
        public void SyncSpecificArrowHierarchyOnSpawn(NetworkInstanceId arrowId, NetworkInstanceId entityId) {
            FreeRouteController controller = _freeRoutes.FirstOrDefault(route => route.Value._character.netId == entityId).Value;
            FreeRouteCharacter character = controller != null ? controller._character : null;
            if (character == null) {
                Debug.LogError(string.Format("character not fould for the net instance id {0}", entityId));
                return;
            }
            FreeRouteArrowNetMessage msg = new FreeRouteArrowNetMessage(arrowId, entityId, character.type, character.isBicycle);
            networkMessageService.ServerSendMessageToOthers(NetMessageType.FREEROUTEARROW_INITSETTINGS_RESPONSE, msg);
        }
    }
}
