/*
 * Drives one free route: routeData holds the route's nodes and settings, the route's curve is
 * projected onto the ground, and a spawned character is moved along that ground path each frame.
 * Editing calls such as CreateFreeRouteNode, InsertNodeInPoint, DeleteNode and the per-node
 * setters change routeData while EditionStatus is true. Setting EditionStatus to false runs
 * OnRouteClosed, which builds _floorPath, the path length and the per-segment percentages that
 * GetCurrentNode, UpdateDeltaPath and FindFloorAndRotation later read. Play resets the character
 * to the first node and starts Update, which advances pathPosition, a 0–1 fraction of the ground
 * path, and applies the current node's speed, braking, lights and direction. Route data is saved
 * and loaded as XML under a FreeRouteData element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using BraveTia.Extensions;
using BraveTia.SmartObjects;
using RouteCreator;
using TellaDor;
using TellaDor.Services;
using TellaDor.Services.TrainingManager;
using UI.Widgets.InGame;
using UnityEngine;
using UnityEngine.Networking;
using Zenject;

/* TMFreeRouteData contains all persistent attributes saved for each free route 
 * All the functions withn FreeRouteController script are the ones in charge of the free route general settings eg. route entity type, route 3 lights, set accelleration in mS or in meters
 * One instanece of FreeRouteController is created for each new free route in Training manager
 */

namespace RouteCreator {
    public partial class FreeRouteController : IXmlSerializable, IInitializable {
        /// <summary>
        /// Optional injections: the Training Manager paths use _frManager and _lineRenderFactory,
        /// and the runtime paths use _frRuntimeManager. Initialize picks the ground layer mask from
        /// whichever manager matches the current simulator mode.
        /// </summary>
        [InjectOptional] private TrainingManagerEditorFreeRouteManager _frManager;
        [InjectOptional] private FreeRouteLineRenderer.FreeRouteLineRendererFactory _lineRenderFactory;
        [InjectOptional] private FreeRouteRuntimeManager _frRuntimeManager;
        [InjectOptional] private ArrowAnimationSettings _arrowAnimSettings;
        [InjectOptional] private DiContainer _container;
        [Inject] private FreeRoutesInstaller.FreeRouteSettings _settings;
        [Inject] public IGameObjectCreationService _goCreationService;
        [Inject] private SimulatorModes.ISimulatorModes simMode;
        [Inject] private ICoroutineService coroutineService;
        /// <summary>
        /// Persistent state of the route, including its nodes, control and line-renderer paths,
        /// floor points, character position and prefab name. ReadXml and
        /// InitCreatedFromFactoryFreeRoute replace it as a whole.
        /// </summary>
        public TMFreeRouteData routeData { get; set; }
        /// <summary>
        /// Wraps the spawned entity's transform. It is replaced every time InstantiateByName spawns
        /// an entity, and the previous character's game object is destroyed first.
        /// </summary>
        public FreeRouteCharacter _character;

        /// <summary>
        /// Clearing the flag runs OnRouteClosed again on every clear, rebuilding the floor path and
        /// path metrics, so node edits must be finished before it is set false. While it is false,
        /// the node-editing calls return without doing anything.
        /// </summary>
        public bool EditionStatus {
            get => _editionStatus;
            set {
                _editionStatus = value;
                if (!_editionStatus) {
                    OnRouteClosed();
                }
            }
        }

        /// <summary>
        /// Normalized progress along _floorPath, from 0 at the start to 1 at the end. Update either
        /// wraps it back to 0 or pins it at 1, depending on routeData.loop.
        /// </summary>
        private float pathPosition;
        /// <summary>
        /// Turning playback on also re-enables a pedestrian's animator if it was disabled. Turning
        /// it off leaves the animator alone; Stop handles stopping the animation.
        /// </summary>
        public bool IsPlaying {
            get => _isPlaying;
            set {
                _isPlaying = value;
                if (_isPlaying && _character.isPedestrian && !_character.animator.enabled) {
                    _character.animator.enabled = true;
                }
            }
        }

        /// <summary>
        /// Index of the node whose segment holds the character. It is recomputed every frame from
        /// the distance traveled, and that node's settings drive speed, lights and direction.
        /// </summary>
        public int CurrentNode { get; private set; }

        private RaycastHit hit;
        private RaycastHit hit2;
        /// <summary>
        /// Downward ray length used by SetFloorPath. It is reset to 32 at the start of each call
        /// and doubled while searching for ground.
        /// </summary>
        private float rayLength;
        /// <summary>
        /// Total length of _floorPath. Speeds and distances are divided by it to turn them into
        /// path fractions.
        /// </summary>
        private float pathLength;
        private float pathStraightRouteLength;
        /// <summary>
        /// True when routeData contains nodes inserted off the line-renderer curve. It decides
        /// which iTween overloads compute the segment lengths and percentages.
        /// </summary>
        private bool _nodesInserted;
        private readonly float brakingDecelerationInms2;
        private float _deltaPath;
        private bool _editionStatus;
        private bool _isPlaying;

        /// <summary>
        /// Length of each segment between consecutive control nodes, with the matching fractions of
        /// the whole path in _routePartialPercents. Both arrays are filled in OnRouteClosed.
        /// </summary>
        private float[] _routePartialPaths;
        private float[] _routePartialPercents;


        private int _groundLayerMask;
        public bool _isClosed;

        public bool IsCharacterVisible { get; set; }
        /// <summary>
        /// Set in SetFloorPath as the largest drop from a curve point to its ground hit, plus the
        /// final upward ray offset.
        /// </summary>
        public float _rayCastMaxLenght;
        /// <summary>
        /// Path fraction ahead of the character that FindFloorAndRotation uses as the look target.
        /// </summary>
        private float lookAheadAmount;

        /// <summary>
        /// True for a route loaded from saved data. Such a route reuses its stored floor points and
        /// character position instead of raycasting for them again.
        /// </summary>
        public bool _isRouteSetFromSerialized;

        private Mesh _mesh;

        /// <summary>
        /// Projects each sampled point of the line-renderer curve straight down onto the ground
        /// layer, giving the floor path the character actually travels. Each point first gets a
        /// 32-unit ray cast from 1 unit above it. On a miss, the start height and ray length both
        /// double until the ray hits or the length reaches 1000, and the doubled values carry over
        /// to later points. If a point still misses, the method logs and returns without touching
        /// routeData.floorPoints or _floorPath.
        /// </summary>
        private void SetFloorPath() {
            Vector3[] controlPoints = iTween.getPathPoints(routeData.LineRendererPath);
             List<float> distances = new List<float>();
             List<Vector3> hitPointList = new List<Vector3>();
            var raycastUpwards = 1;
            RaycastHit hit;
            var point = Vector3.zero;
            rayLength = 32f;

            //Activate all trafic coliders in the scena
            Collider[] allTerrains = Resources.FindObjectsOfTypeAll(typeof(TerrainCollider)) as Collider[];
            // Disabled terrain colliders are switched on so the rays can hit them. They are
            // remembered so that only these colliders are switched back off afterwards.
            var inactiveTerrainColliders = new List<Collider>();
            foreach (TerrainCollider terrain in allTerrains) {
                if (terrain.enabled == false) {
                    terrain.enabled = true;
                    inactiveTerrainColliders.Add(terrain);
                }
            }
            
            
            foreach (Vector3 controlPoint in controlPoints) {
                var hitWithGround = false;
                if (Physics.Raycast(controlPoint + raycastUpwards * Vector3.up, -Vector3.up, out hit, rayLength,
                    _groundLayerMask)) {
                    point = hit.point;
                    hitWithGround = true;
                }

                if (!hitWithGround) {
                    // Height and length double together, so the height always stays below the
                    // length and the 1000 limit is what ends a miss. Example: a point 40 units
                    // above ground misses the first ray (1 up, length 32), then retries from 2 up
                    // with length 64 and hits.
                    do {
                        raycastUpwards *= 2;
                        rayLength *= 2;
                        hitWithGround = Physics.Raycast(controlPoint + raycastUpwards * Vector3.up, -Vector3.up, out hit,
                            rayLength, _groundLayerMask);
                    } while (!hitWithGround & raycastUpwards < rayLength & rayLength < 1000);

                    if (!hitWithGround) {
                        Debug.LogError($"Raycast did not hit for point {controlPoint}");
                        return;
                    }

                    point = hit.point;
                }

                // Drops are kept squared, so only the largest one needs a square root when
                // _rayCastMaxLenght is computed.
                var sqrMagnitudeDistance = (controlPoint - point).sqrMagnitude;
                distances.Add(sqrMagnitudeDistance);
                hitPointList.Add(point);
            }

            // The ground points go into routeData so they are saved and reused on reload, and into
            // _floorPath for playback.
            routeData.floorPoints = hitPointList;
            _floorPath = hitPointList.ToArray();
            // Example: a largest drop of 9 units (81 squared) with a search height still at 1
            // gives 10.
            _rayCastMaxLenght = (float) Math.Sqrt(distances.Max()) + raycastUpwards;
            

           // disable Inactive Colliders
            inactiveTerrainColliders.ForEach(col => col.enabled = false);
        }

        /// <summary>
        /// Places the character behind the first node, on the side opposite the second node, then
        /// drops it to the ground and faces it toward the first node. It needs at least two nodes,
        /// which is why callers run it once the second node exists. Pedestrians and animals stand
        /// 2.5 units back and balls 3 units; every other type is offset using its mesh depth.
        /// </summary>
        public void SetCharacterInitPosAndRot() {
            Vector3 initialNormalizedDirection = (routeData.nodes[1].NodePos - routeData.nodes[0].NodePos).normalized;
            // The character's current Euler angles are saved into routeData before it is moved and
            // re-aimed below.
            routeData.characterRotation = _character.eulerAngles;
            switch (_character.type) {
                case AssetType.pedrestrian:
                    _character.transform.position =
                        routeData.nodes.ControlPath[0].position - initialNormalizedDirection * 2.5f;
                    break;
                case AssetType.ball:
                    _character.transform.position =
                        routeData.nodes.ControlPath[0].position - initialNormalizedDirection * 3;
                    break;
                case AssetType.animal:
                    _character.transform.position =
                        routeData.nodes.ControlPath[0].position - initialNormalizedDirection * 2.5f;
                    break;
                default:
                    var charRenderMesh = _character.gameObject.transform.GetComponentInChildren<MeshRenderer>();
                    var distance = charRenderMesh.bounds.size.z;
                    // Mesh depth below 2.5 becomes 2.5; otherwise it becomes depth plus 1.
                    // Example: a 4.2-unit vehicle gives 5.2, and the offset then adds 1 and
                    // subtracts the pivot's z translation, so a pivot of 0 places it 6.2 units
                    // back.
                    distance = distance < 2.5f ? 2.5f : charRenderMesh.bounds.size.z + 1f;
                    _character.transform.position =
                        routeData.nodes.ControlPath[0].position - initialNormalizedDirection * (distance + 1f - _character.PivotZTranslation);
                    break;
            }

            // New routes raycast down from 10 units above the spot, doubling the ray length from 1
            // until ground is hit, with 512 as the longest ray. Loaded routes take the saved
            // position instead.
            if (!_isRouteSetFromSerialized) {
                var raycastDistance = 1;
                while (!Physics.Raycast(_character.transform.position + new Vector3(0, 10, 0), Vector3.down, out hit,
                           raycastDistance, _groundLayerMask) && raycastDistance < 500) {
                    raycastDistance *= 2;
                }

                _character.transform.position = hit.point;
            }
            else {
                _character.transform.position = routeData.characterPosition;
            }

            // Saved back, so a later load of this route reuses this exact position.
            routeData.characterPosition = _character.transform.position;

            // _initDir points from the character to the first node. ResetRoute and the first
            // look-at in FindFloorAndRotation reuse it as the starting heading.
            _initDir = routeData.nodes[0].NodePos - _character.transform.position;


            _character.transform.rotation = Quaternion.LookRotation(_initDir);

            _character.lastYRot = _character.transform.rotation.eulerAngles.y;
        }

        /// <summary>
        /// Checks the computed path data and returns true only when all five tests pass. The
        /// segment percentages must sum to less than 1.001. The path lengths must match exactly
        /// unless nodes were inserted. The partial lengths must sum exactly to pathLength. Each
        /// control point's step along the curve must equal its partial length. No control point may
        /// lie earlier on the curve than the one before it.
        /// </summary>
        private bool iTweenMethodsDebug() {
            var rayCastDistances = new List<float>();
            var pointsAreAppendedSequentially = true;
            for (var i = 1; i < routeData.ControlPath.Length; i++) {
                var firstDistance = iTween.getPartialPathLength(routeData.LineRendererPath,
                    routeData.ControlPath[i].position);
                var secondDistance = iTween.getPartialPathLength(routeData.LineRendererPath,
                    routeData.ControlPath[i - 1].position);

                rayCastDistances.Add(firstDistance - secondDistance);
                if (secondDistance > firstDistance & pointsAreAppendedSequentially) {
                    pointsAreAppendedSequentially = false;
                }
            }

            var sumOfPartialPaths = _routePartialPercents.ToList().Sum();
            var firstTest = sumOfPartialPaths - 1 < .001f;

            var secondTest = _nodesInserted
                             || iTween.PathLength(routeData.ControlPath) == iTween.PathLength(routeData.LineRendererPath);

            var thirdTest = _routePartialPaths.ToList().Sum() == pathLength;

            // Stays false when there are no differences to compare, so a control path with a
            // single point fails this test.
            var fourthTest = false;
            var k = 0;
            foreach (var value in rayCastDistances) {
                if (value != _routePartialPaths[k]) {
                    fourthTest = false;
                    break;
                }

                fourthTest = true;
                k++;
            }

            var results = new List<bool> {firstTest, fourthTest, thirdTest, secondTest, pointsAreAppendedSequentially};
            return !results.Contains(false);
        }

        /// <summary>
        /// Rebuilds what playback needs from the current nodes: the floor path, either restored
        /// from saved points or raycast anew, its total length, the straight-line length of the
        /// control path, and the per-segment lengths and percentages. With fewer than two nodes it
        /// stops after the floor path, leaving the metrics unset and _isClosed unchanged. In
        /// Training Manager mode it then refreshes the node UI, the line renderer and the node
        /// sprites, and the line renderer reads _floorPath.
        /// </summary>
        public void OnRouteClosed() {
            if (_isRouteSetFromSerialized) {
                _floorPath = routeData.floorPoints.ToArray();
            } else {
                // Pre-sized to the number of curve samples before SetFloorPath replaces it with
                // the projected points.
                _floorPath = new Vector3[iTween.getPathPoints(routeData.LineRendererPath).Length];
                SetFloorPath();
            }

            if (routeData.nodes.NodeCount < 2) {
                return;
            }

            pathLength = iTween.PathLength(_floorPath);
            pathStraightRouteLength = iTween.PathStraightRouteLength(routeData.ControlPath);
            _nodesInserted = routeData.nodes.NodesInserted();
            // With inserted nodes, segment lengths are measured against the floor path, since
            // inserted nodes sit on floor-path points rather than on the line-renderer curve.
            _routePartialPaths = _nodesInserted
                ? iTween.PathPartialLengths(routeData.ControlPath, _floorPath)
                : iTween.PathPartialLengths(routeData.ControlPath);
            _routePartialPercents = _nodesInserted
                ? iTween.PathPartialPercents(routeData.ControlPath, _floorPath)
                : iTween.PathPartialPercents(routeData.ControlPath);

            if (simMode.IsTrainingManagerMode()) {
                routeData.nodes.ForEach(node => node.SetNodeUITransform());
                RouteLineRendererSet();
                routeData.nodes.ForEach(node => node.SetNodeSprites());
            }

            _isClosed = true;
        }

        /// <summary>
        /// Loads the named entity and network-spawns it. On spawn, it moves the entity to the first
        /// node, applies the simulation creator template unless the entity is a logsim vehicle, and
        /// wraps it as the new _character after destroying the old one. It then runs onSpawned.
        /// Because _character is replaced inside these callbacks, work that needs the new character
        /// belongs in onSpawned, as in SetEntity.
        /// </summary>
        public void InstantiateByName(string name, Action onSpawned = null) {
            try {
                _goCreationService.GetEntity(name,
                    loadedObject => _goCreationService.NetCreate(loadedObject,
                        spawned => {
                            Debug.Log("Object spawned: " + spawned.name);
                            spawned.transform.position = routeData.nodes[0].NodePos;
                            var isLogSimAsset = IsLogSimType(name);
                            if (!isLogSimAsset) {
                                CreatorTemplates.Instantiate(spawned, SimulatorModes.Mode.Simulation);
                            }

                            if (ObjectUtil.IsNotNull(_character)) {
                                UnityEngine.Object.DestroyImmediate(_character.gameObject);
                            }

                            _character = new FreeRouteCharacter(spawned.transform, _settings, coroutineService);
                            onSpawned?.Invoke();
                        }));
            }
            catch (Exception e) {
                Debug.LogError("Unable to instantantiate free route's character! You probably need to assign asset bundle to prefab: " + name);
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Reports whether the named character option has the logsimVehicle asset type. A name with
        /// no matching option makes First throw, which is caught and reported as false.
        /// </summary>
        private bool IsLogSimType(string name) {
            try {
                var selectedEntity = _settings.characterOptions.First(option => {
                    return option.Value.Item1 == name;
                });
                return selectedEntity.Value.Item2 == AssetType.logsimVehicle;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Takes the ground layer mask from the editor manager in Training Manager mode, and from
        /// the runtime manager otherwise. The raycasts in SetFloorPath and
        /// SetCharacterInitPosAndRot filter by this mask. Only the editor path creates _mesh, which
        /// RouteLineRendererSet bakes into.
        /// </summary>
        public void Initialize() {
            if (simMode.IsTrainingManagerMode()) {
                _groundLayerMask = _frManager.groundLayerMask;
                _mesh = new Mesh();
            }
            else {
                _groundLayerMask = _frRuntimeManager.groundLayerMask;
            }
        }

        /// <summary>
        /// Sets up a brand-new route. It opens edition, builds routeData with a generated id and
        /// name, adds the first node at initPos, spawns the first character option whose type
        /// matches the default entity type, and selects the first node in the editor. A single node
        /// does not trigger SetCharacterInitPosAndRot, so Initialize can come last here.
        /// </summary>
        public void InitCreatedFromFactoryFreeRoute(Vector3 initPos) {
            // Must be set before CreateFreeRouteNode, which does nothing while edition is off.
            EditionStatus = true;
            // The route id is the int hash code of a new GUID. It keys the route's line renderer
            // and appears in node names.
            var id = Guid.NewGuid().GetHashCode();
            var generatedName = _frManager.GenerateName();
            routeData = new TMFreeRouteData(initPos, id, _settings.routeDefaultSettings, generatedName);
            CreateFreeRouteNode(initPos);
            // Takes the first option whose asset type equals the default entity type; the option's
            // first item is the prefab name.
            var prefab = _settings.characterOptions.FirstOrDefault(entity => {
                return entity.Value.Item2 == _settings.routeDefaultSettings.FreeRouteEntityType;
            }).Value.Item1;
            routeData.prefab = prefab;
            InstantiateByName(prefab);
            _frManager._selectedNode = routeData.nodes[0];
            Initialize();
        }

        /// <summary>
        /// Appends a node at pos with an id equal to the current node count, so ids match list
        /// indexes while nodes are only appended. Adding the second node creates the first segment
        /// direction, so the character is placed at that point.
        /// </summary>
        public void CreateFreeRouteNode(Vector3 pos) {
            if (!EditionStatus) {
                return;
            }

            var id = routeData.nodes.NodeCount;
            var routeId = routeData.id;
            var node = _nodeFactory.Create(pos, id, routeId);
            node.transform.position = pos;
            node.NodePos = pos;
            node.name = $"tmFreeRouteNode_{id}_fromRoute_{routeId}";
            routeData.nodes.Add(node);


            if (routeData.nodes.NodeCount == 2) {
                SetCharacterInitPosAndRot();
            }
        }

        /// <summary>
        /// Recreates a node from saved settings by copying them onto the node instead of setting
        /// NodePos. Its game-object name depends on whether it was on the line-renderer curve or
        /// inserted later, using the same names NodeIdsReset gives. Does nothing while edition is
        /// off.
        /// </summary>
        public void InitializeFreeRouteNode(Vector3 pos, int nodeId, int routeId, FreeRouteNode.Settings serializedNode) {
            if (!EditionStatus) {
                return;
            }

            var node = _nodeFactory.Create(pos, nodeId, routeId);
            node.transform.position = pos;
            node.name = (serializedNode.IsPartOfLineRenderPath
                ? $"tmFreeRouteNode_{serializedNode.Id}_fromRoute_{routeData.id}"
                : $"InsertedNode_{serializedNode.Id}_fromRoute_{routeData.id}");
            node.GetSettings = serializedNode;
            routeData.nodes.Add(node);
        }


        /// <summary>
        /// Editor gizmos: the line-renderer curve is drawn in blue and the ground-projected path in
        /// green.
        /// </summary>
        public void OnDrawGizmos() {
            if (ObjectUtil.IsNotNull(routeData.ControlPath)) {
                iTween.DrawPath(routeData.LineRendererPath, Color.blue);
            }

            if (ObjectUtil.IsNotNull(_floorPath) && _floorPath.Length != 0) {
                iTween.DrawPath(_floorPath, Color.green);
            }
        }

        private Vector3 GetPointOnPath(Transform[] path, float percent) {
            return iTween.PointOnPath(path, percent);
        }

        /// <summary>
        /// One playback step: compute speed from the current node, turn it into a path-fraction
        /// step, then advance pathPosition. UpdateDeltaPath reads the speed just computed, so the
        /// order matters.
        /// </summary>
        private void UpdateMovement() {
            UpdateCharacterMovement();
            UpdateDeltaPath();
            pathPosition += _deltaPath;
        }

        /// <summary>
        /// Inclusive running sum of array[0..node]. GetCurrentNode uses it as the path fraction
        /// where segment node ends.
        /// </summary>
        private float SumOfElementsUntilSelfNodeIncluded(float[] array, int node) {
            var sum = 0f;
            for (var i = 0; i <= node; i++) {
                sum += array[i];
            }

            return sum;
        }

        /// <summary>
        /// Returns the first segment whose cumulative percentage reaches pathPos. Example: with
        /// percents {0.25, 0.5, 0.25} and pathPos 0.6, 0.6 is past 0.25 but not past 0.75, so node
        /// 1 is returned.
        /// </summary>
        private int GetCurrentNode(float pathPos) {
            var node = 0;
            while (pathPos > SumOfElementsUntilSelfNodeIncluded(_routePartialPercents, node)) {
                node++;
            }

            return node;
        }

        /// <summary>
        /// Sets this frame's acceleration and speed from the node under the character. Acceleration
        /// along forward is braking deceleration times brake intensity plus the node's
        /// acceleration. It applies only while moving, at the path start, or when the node's
        /// acceleration is nonzero; otherwise the character is held still. Forced-speed nodes set
        /// speed directly. Otherwise speed grows by accel × deltaTime up to MaxSpeed, and anything
        /// above MaxSpeed is clamped to MaxSpeed − 0.1.
        /// </summary>
        private void UpdateCharacterMovement() {
            // Dividing distance by path length gives the fraction traveled, and % 1 keeps it below
            // 1 on looping routes. Example: 150 of 200 units gives 0.75.
            CurrentNode = GetCurrentNode(_character.distanceTraveled / pathLength % 1);
            // True when the node's net acceleration is negative, meaning it brakes harder than it
            // accelerates.
            var brakingTest = ((brakingDecelerationInms2 * routeData.nodes[CurrentNode].BrakeIntensity) +
                               routeData.nodes[CurrentNode].AccelerationInms2) < 0;
            if (!routeData.nodes[CurrentNode].ForceVehicleSpeed) {
                if (_character.speed.magnitude > 0.1f || iTween.nearlyEqualFloats(pathPosition, 0) ||
                    routeData.nodes[CurrentNode].AccelerationInms2 !=
                    0)
                {
                    _character.accel = _character.transform.forward *
                                       ((brakingDecelerationInms2 * routeData.nodes[CurrentNode].BrakeIntensity) +
                                        routeData.nodes[CurrentNode].AccelerationInms2);
                    _character.accelSign = Math.Sign(Vector3.Dot(_character.accel, _character.transform.forward));
                }
                else {
                    _character.accel = Vector3.zero;
                    _character.speed = Vector3.zero;
                }
            }

            var lastFrameSpeed = _character.speed;
            //Get movement direction
            _character.speed = _character.transform.forward * _character.speed.magnitude;
            //Start movement
            if (pathPosition == 0) {
                // At the very start, speed is reset to the route's initial speed, whatever the
                // node settings produced.
                _character.speed = _character.transform.forward * routeData.initialSpeed;
            }

            if (routeData.nodes[CurrentNode].ForceVehicleSpeed) {
                _character.speed = _character.transform.forward * routeData.nodes[CurrentNode].forcedSpeed;
            }


            if (_character.speed.magnitude <= routeData.nodes[CurrentNode].MaxSpeed &&
                !routeData.nodes[CurrentNode].ForceVehicleSpeed) {
                // Stops the route when braking and last frame's velocity points opposite the
                // facing, with a cosine within 0.01 of −1. This keeps braking from carrying on
                // past zero speed.
                if (brakingTest && iTween.nearlyEqualFloats(
                        (Vector3.Dot(lastFrameSpeed, _character.transform.forward)) /
                        lastFrameSpeed.magnitude, -1, 0.01f)) {
                    Stop();
                }
                else {
                    _character.speed += _character.accel * Time.deltaTime;
                }
            }
            else if (_character.speed.magnitude > routeData.nodes[CurrentNode].MaxSpeed &&
                     !routeData.nodes[CurrentNode].ForceVehicleSpeed) {
                _character.speed = Vector3.Normalize(_character.speed) *
                                   (routeData.nodes[CurrentNode].MaxSpeed - 0.1f);
            }
        }

        /// <summary>
        /// Turns speed into a pathPosition step. normVelocity is speed divided by path length, and
        /// the first estimate is normVelocity × deltaTime. That estimate is scaled by the intended
        /// speed over the speed measured between the current and estimated floor points. Example:
        /// speed 10, length 100 and dt 0.02 give an estimate of 0.002; if the points are 0.25
        /// apart, the measured speed is 12.5, so the step becomes 0.0016.
        /// </summary>
        private void UpdateDeltaPath() {
            var normVelocity = (routeData.nodes[CurrentNode].ForceVehicleSpeed)
                ? (routeData.nodes[CurrentNode].forcedSpeed) / pathLength
                : _character.speed.magnitude / pathLength;

            if (normVelocity != 0) {
                var totalTrajectoryTimeSec = pathLength * normVelocity;
                var estimatedDeltaPath = normVelocity * Time.deltaTime;
                var estimatedNextPointOnPath = iTween.PointOnPath(_floorPath, pathPosition + estimatedDeltaPath);
                var currentPointOnPath = iTween.PointOnPath(_floorPath, pathPosition);
                var distanceBetweenPoints =
                    Vector3.Magnitude(estimatedNextPointOnPath - currentPointOnPath) / Time.deltaTime;
                var error = totalTrajectoryTimeSec / distanceBetweenPoints;
                _deltaPath = estimatedDeltaPath * error;
            }
            else {
                // A stopped character does not advance along the path.
                _deltaPath = 0;
            }
        }

        /// <summary>
        /// Finds the ground point for pathPosition and the point the character should face. Away
        /// from the ends, the target lies lookAheadAmount further along the path, or back along it
        /// for Backwards nodes. Near the end, the target is projected past the end along the last
        /// stretch's direction. Near the start, the first call after a reset faces along _initDir,
        /// and later calls face a fixed early point.
        /// </summary>
        private void FindFloorAndRotation() {
            // Example: 0.4 stays 0.4, and exactly 1 stays 1 instead of wrapping to 0.
            var pathPosMod = pathPosition != 1 ? pathPosition % 1 : 1;

            floorPosition = iTween.PointOnPath(_floorPath, pathPosMod);


            var backwardsMultiplier = routeData.nodes[CurrentNode].Backwards ? -1 : 1;
            //Update the look at target
            if (pathPosMod - lookAheadAmount >= 0 && pathPosMod + lookAheadAmount <= 1) {
                _lookTarget = iTween.PointOnPath(_floorPath, pathPosMod + lookAheadAmount * backwardsMultiplier);
            }
            // pathPos past the end of the path
            else if (pathPosMod + lookAheadAmount > 1) {
                var directionPost = Vector3.Normalize(iTween.PointOnPath(_floorPath, 1) -
                                                      iTween.PointOnPath(_floorPath, pathPosMod - lookAheadAmount));
                // Project the direction from the current point to the desintation point of the path.
                _lookTarget = iTween.PointOnPath(_floorPath, pathPosMod) +
                              directionPost * lookAheadAmount * backwardsMultiplier;
            }

            // Applies only before the first full lap, because pathPosition must still be below 1.
            if (pathPosMod - lookAheadAmount < 0 && pathPosition < 1) {
                // Since pathPosMod is a remainder after subtraction it never can really be 0 even though in the beginning of the path, lets try this fix
                if (!_firstLookAt) {
                    _lookTarget = floorPosition + _initDir * lookAheadAmount * backwardsMultiplier;
                    _firstLookAt = true;
                    return;
                }

                _lookTarget = backwardsMultiplier == 1
                    ? iTween.PointOnPath(_floorPath, lookAheadAmount)
                    : iTween.PointOnPath(_floorPath, 0);
            }
        }

        /// <summary>
        /// Per-frame playback that runs only while playing. It measures distance from the position
        /// before this step, advances movement, copies the current node's lights onto vehicles,
        /// handles the path end, then places and orients the character. Looping routes restart from
        /// the first node with its backwards and speed settings once pathPosition passes 1. Other
        /// routes pin pathPosition at 1 and stop, re-enabling the route line in Training Manager
        /// mode.
        /// </summary>
        public void Update() {
            if (_isPlaying)
            {
                _character.distanceTraveled = iTween.getPartialPathLength(_floorPath, pathPosition);
                UpdateMovement();

                //Vehicle lightning
                if (_character.isVehicle) {
                    _character.lights = routeData.nodes[CurrentNode].Lights;
                    // Any positive brake intensity turns the brake lights on.
                    if (routeData.nodes[CurrentNode].BrakeIntensity > 0) {
                        _character.BrakingLightsOn();
                    }
                    else {
                        _character.BrakingLightsOff();
                    }

                    // The node stores blinkers as an int that is cast directly to LightsOption.
                    _character.lightsOption = (LightsOption) routeData.nodes[CurrentNode].BlinkerLights;
                }

                if (routeData.loop) {
                    if (pathPosition > 1) {
                        pathPosition = 0;
                        _character.distanceTraveled = 0;
                        SetCharacterInitPosAndRot();
                        if (routeData.nodes[0].Backwards) {
                            _character.transform.rotation =
                                Quaternion.LookRotation(-_character.transform.forward);
                        }

                        _character.speed = routeData.nodes[0].ForceVehicleSpeed
                            ? _character.transform.forward * routeData.nodes[0].forcedSpeed
                            : _character.transform.forward * routeData.initialSpeed;
                    }
                    else if (pathPosition < 0) {
                        // A negative position wraps forward by one lap.
                        pathPosition++;
                    }
                }
                else if (pathPosition > 1) {
                    // Pinned to exactly 1 so that Stop sees the end of the path and applies the
                    // last node's lights.
                    pathPosition = 1;
                    _character.speed = Vector3.zero;
                    Stop();
                    if (simMode.IsTrainingManagerMode()) {
                        _frManager.SetRouteLineRendererEnabled(this, true);
                    }
                }

                FindFloorAndRotation();
                _character.Move(floorPosition, routeData.nodes[CurrentNode].Backwards, IsPlaying);
                
                _character.transform.LookAt(_lookTarget);
                // In simulation modes, a frame at the path start passes the starting pose to the
                // character's transform sync Respawn.
                if (pathPosition == 0 && _character.gameObject.activeInHierarchy &&
                    !simMode.IsTrainingManagerMode()) {
                    _character.transformSync.Respawn(routeData.nodes[0].NodePos, _character.transform.rotation, 0);
                }
            }
        }

        /// <summary>
        /// Consumes the wrapper's start element, deserializes the inner FreeRouteData element into
        /// routeData, then consumes the closing element. It mirrors WriteXml, which writes only the
        /// FreeRouteData element inside the wrapper the outer serializer provides.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            reader.ReadStartElement();

            var xRoot = new XmlRootAttribute("FreeRouteData");
            var serializer = new XmlSerializer(typeof(TMFreeRouteData), xRoot);
            routeData = (TMFreeRouteData) serializer.Deserialize(reader);
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer) {
            var xRoot = new XmlRootAttribute("FreeRouteData");
            var serializer = new XmlSerializer(typeof(TMFreeRouteData), xRoot);
            serializer.Serialize(writer, routeData);
        }

        private bool _firstLookAt;

        /// <summary>
        /// IXmlSerializable implementations return null here.
        /// </summary>
        public XmlSchema GetSchema() {
            return null;
        }


        /// <summary>
        /// Hides the character while ResetRoute moves it to the start, restores the visibility
        /// chosen in IsCharacterVisible, then starts playback through the IsPlaying setter.
        /// </summary>
        public void Play() {
            SetCharacterVisible(false);
            ResetRoute();
            SetCharacterVisible(IsCharacterVisible);
            IsPlaying = true;
        }

        /// <summary>
        /// Clears _isPlaying directly, bypassing the setter. A vehicle stopped exactly at the end
        /// takes its lights and blinkers from the last node rather than from CurrentNode.
        /// </summary>
        public void Stop() {
            _isPlaying = false;
            if (_character.isVehicle && pathPosition == 1) {
                _character.lights = routeData.nodes[routeData.nodes.NodeCount - 1].Lights;
                _character.lightsOption =
                    (LightsOption) routeData.nodes[routeData.nodes.NodeCount - 1].BlinkerLights;
            }

            _character.StopAnimation();
        }

        /// <summary>
        /// Continues from the current pathPosition without resetting. It bypasses the IsPlaying
        /// setter, so a disabled pedestrian animator stays disabled.
        /// </summary>
        public void Resume() {
            _isPlaying = true;
        }

        /// <summary>
        /// Returns the character to the first node at starting speed, facing _initDir, or the
        /// reverse if the first node is Backwards. It clears path progress, the current node and
        /// the first-look flag. The speed vector is aimed before the rotation changes, so only its
        /// magnitude matters; UpdateCharacterMovement re-aims it along forward. Vehicles also reset
        /// their yaw, pitch, horizontal heading and wheel direction.
        /// </summary>
        public void ResetRoute() {
            _character.speed = Vector3.zero;
            _character.accel = Vector3.zero;
            _character.transform.position = routeData.nodes[0].NodePos;

            // In simulation modes, a visible character is respawned at the first node through its
            // transform sync.
            if (!simMode.IsTrainingManagerMode()) {
                if (IsCharacterVisible) {
                    _character.transformSync.Respawn(routeData.nodes[0].NodePos, _character.transform.rotation, 0);
                }
            }

            _character.speed = routeData.nodes[0].ForceVehicleSpeed
                ? _character.transform.forward * routeData.nodes[0].forcedSpeed
                : _character.transform.forward * routeData.initialSpeed;
            var backwardsMultiplier = routeData.nodes[0].Backwards ? -1 : 1;
            _character.transform.rotation = Quaternion.LookRotation(backwardsMultiplier * _initDir);
            _character.distanceTraveled = 0;
            pathPosition = 0;
            _firstLookAt = false;
            CurrentNode = 0;

            if (_character.isVehicle) {
                _character.lastYRot = _character.transform.rotation.eulerAngles.y;
                _character.accumPitch = 0;
                _character.prevHorizForward = _character.transform.forward;
                _character.prevHorizForward.y = 0;
                _character.WheelsDirReset();
            }
        }

        /// <summary>
        /// Renumbers nodes to their list index and renames them to match. DeleteNode and
        /// InsertNodeInPoint rely on this to keep ids usable as indexes.
        /// </summary>
        public void NodeIdsReset() {
            for (var i = 0; i < routeData.nodes.NodeCount; i++) {
                routeData.nodes[i].Id = i;
                routeData.nodes[i].gameObject.name = routeData.nodes[i].IsPartOfLineRenderPath
                    ? $"tmFreeRouteNode_{i}_fromRoute_{routeData.id}"
                    : $"InsertedNode_{i}_fromRoute_{routeData.id}";
            }
        }

        /// <summary>
        /// Before removing a node, activates the node that takes over from it: deleting the first
        /// node activates node 1, and deleting an active node activates the one after it. Ids are
        /// then renumbered. Example: deleting active node 2 of 5 clears IsPasiveNode on node 3,
        /// which becomes node 2.
        /// </summary>
        public void DeleteNode(FreeRouteNode node) {
            if (node.IsTheFirst() && routeData.nodes.NodeCount > 1) {
                routeData.nodes.Find(nodeElement => nodeElement.Id == 1).IsPasiveNode = false;
            }

            if (!node.IsPasiveNode && node.Id + 1 < routeData.nodes.NodeCount) {
                routeData.nodes[node.Id + 1].IsPasiveNode = false;
            }

            routeData.nodes.Remove(node);
            NodeIdsReset();
        }

        /// <summary>
        /// Each setter here writes one value into routeData and then calls SetDirty on the node
        /// collection.
        /// </summary>
        public void SetRouteName(string name) {
            routeData.name = name;
            routeData.nodes.SetDirty();
        }

        /// <summary>
        /// Stores the prefab name and respawns the character. Once spawned in simulation mode, the
        /// character gets a SmartFreeRoute component through the DI container if it has none.
        /// SetCharacterInitPosAndRot runs right after InstantiateByName returns, on whatever
        /// _character refers to at that point.
        /// </summary>
        public void SetEntity(string entity) {
            routeData.prefab = entity;
            Action callback = () => {
                var charShouldBeCreated = ObjectUtil.IsNull(_character.gameObject.GetComponent<SmartFreeRoute>());
                var runningOnSim = simMode.IsSimulationMode();
                if (charShouldBeCreated && runningOnSim) {
                    _container.InstantiateComponent<SmartFreeRoute>(_character.gameObject).ParentObject =
                        _character.gameObject;
                }

                routeData.nodes.SetDirty();
            };
            InstantiateByName(entity, callback);
            if (routeData.nodes.NodeCount >= 2) {
                SetCharacterInitPosAndRot();
            }
        }

        /// <summary>
        /// node is a list index, which matches node ids after NodeIdsReset.
        /// </summary>
        public void SetLights(int node, bool value) {
            routeData.nodes[node].Lights = value;
            routeData.nodes.SetDirty();
        }

        public void SetBackwardsLights(int node, bool value) {
            routeData.nodes[node].BacwardsLights = value;
            routeData.nodes.SetDirty();
        }

        public void SetBlinkerLights(int node, int value) {
            routeData.nodes[node].BlinkerLights = value;
            routeData.nodes.SetDirty();
        }

        public void SetBackwards(int node, bool value) {
            routeData.nodes[node].Backwards = value;
            routeData.nodes.SetDirty();
        }

        public void SetForceSpeedBool(int node, bool value) {
            routeData.nodes[node].ForceVehicleSpeed = value;
            routeData.nodes.SetDirty();
        }

        public void SetForcedSpeed(int node, float value) {
            routeData.nodes[node].forcedSpeed = value;
            routeData.nodes.SetDirty();
        }

        public void SetMaxSpeed(int node, float value) {
            routeData.nodes[node].MaxSpeed = value;
            routeData.nodes.SetDirty();
        }

        public void SetAcceleration(int node, float value) {
            routeData.nodes[node].AccelerationInms2 = value;
            routeData.nodes.SetDirty();
        }

        public void SetBrakeIntensity(int node, float value) {
            routeData.nodes[node].BrakeIntensity = value;
            routeData.nodes.SetDirty();
        }

        public void SetPassive(int node, bool value) {
            routeData.nodes[node].IsPasiveNode = value;
            routeData.nodes.SetDirty();
        }

        /// <summary>
        /// Creates the route's line renderer on first use, keyed by route id in the editor manager.
        /// It then draws _floorPath at width 1, bakes the line into _mesh from the manager's
        /// camera, and assigns that mesh to the line's mesh collider.
        /// </summary>
        public void RouteLineRendererSet() {
            if (!_frManager._lineRenderers.ContainsKey(routeData.id)) {
                _frManager._lineRenderers[routeData.id] = _lineRenderFactory.Create();
                var gameObject = _frManager._lineRenderers[routeData.id].gameObject;
                gameObject.name += "_Route_" + routeData.id;
            }

            var lineRenderer = _frManager._lineRenderers[routeData.id]._unityEngineLineRender;
            lineRenderer.startWidth = 1f;
            lineRenderer.endWidth = 1f;
            var meshCollider = _frManager._lineRenderers[routeData.id]._meshCollider;

            lineRenderer.positionCount = _floorPath.Length;
            lineRenderer.SetPositions(_floorPath);
            lineRenderer.BakeMesh(_mesh, _frManager._cam);
            meshCollider.sharedMesh = _mesh;
        }

        /// <summary>
        /// Returns the floor-path point with the smallest squared distance to the given point.
        /// Because points are dictionary keys, duplicate points collapse into one entry. An empty
        /// floor path makes Aggregate throw.
        /// </summary>
        private Vector3 GetNearestPathPoint(Vector3 rayCastHitPoint) {
            var distancesToPoint = new Dictionary<Vector3, float>();
            _floorPath.ToList().ForEach(point => {
                distancesToPoint[point] = (point - rayCastHitPoint).sqrMagnitude;
            });

            return distancesToPoint.Aggregate((l, r) => l.Value < r.Value ? l : r).Key;
        }

        //Gives back the indexes of the touching nodes
        //Ignore first/last 
        private Tuple<int, int> GetNeighborNodeIndexes(Vector3 clickedPoint) {
            // Finds the two node indexes a clicked point lies between by comparing the nearest
            // floor point's path fraction with cumulative segment percentages. Returns (-1, -1)
            // when that point is a control point or when no segment matches, for example at an
            // exact boundary. Example: with cumulative {0.3, 0.7, 1.0} and fraction 0.5, i = 0
            // matches, giving 2 and 3, which the final minus one turns into (1, 2).
            var nearestPathPoint = GetNearestPathPoint(clickedPoint);
            if (routeData.ControlPath.Select(element => element.position).Contains(nearestPathPoint)) {
                return new Tuple<int, int>(-1, -1);
            }

            var nearestPathPointPercentage = iTween.getPathPointPercent(_floorPath, nearestPathPoint);
            var percentageSum = 0f;
            var listOfPercentages = new List<float>();
            foreach (var partialPath in _routePartialPercents.ToList()) {
                percentageSum += partialPath;
                listOfPercentages.Add(percentageSum);
            }

            var leftIndex = -1;
            var rightIndex = -1;
            // A fraction inside the first segment ends up as nodes 0 and 1 after the final minus
            // one.
            if (nearestPathPointPercentage > 0 & nearestPathPointPercentage < listOfPercentages.ElementAt(0)) {
                leftIndex = 1;
                rightIndex = 2;
            }
            else {
                for (var i = 0; i < listOfPercentages.Count() - 1; i++) {
                    if (listOfPercentages.ElementAt(i) < nearestPathPointPercentage &&
                        nearestPathPointPercentage < listOfPercentages.ElementAt(i + 1)) {
                        leftIndex = i + 2;
                        rightIndex = i + 3;
                        break;
                    }
                }
            }

            if (leftIndex == -1 || rightIndex == -1) {
                Debug.LogError("Neighbor index find in path error");

                return new Tuple<int, int>(-1, -1);
            }

            return new Tuple<int, int>(leftIndex - 1, rightIndex - 1);
        }


        /// <summary>
        /// Logs, at error level, where the floor point nearest to point falls as a fraction of the
        /// control path.
        /// </summary>
        public void DebugLogNearestPointAndPercentage(Vector3 point) {
            var nearestPathPoint = GetNearestPathPoint(point);
            Debug.LogError(iTween.getPathPointPercent(routeData.ControlPath, nearestPathPoint).ToString());
        }

        /// <summary>
        /// Inserts a passive node at the floor point nearest the click, between the neighbors found
        /// by GetNeighborNodeIndexes. It copies settings via Clone from the node at node.Id − 1 and
        /// marks the new node as off the line-renderer curve. It is inserted at the right
        /// neighbor's index, and NodeIdsReset then renumbers every node.
        /// </summary>
        public void InsertNodeInPoint(Vector3 clickedPoint) {
            if (!EditionStatus) {
                return;
            }

            var clickedNodes = GetNeighborNodeIndexes(clickedPoint);
            if (clickedNodes.Equals(new Tuple<int, int>(-1, -1))) {
                return;
            }

            var id = clickedNodes.Item2;
            var routeId = routeData.id;

            var nearestPoint = GetNearestPathPoint(clickedPoint);
            var node = _nodeFactory.Create(nearestPoint, id, routeId);
            node.transform.position = nearestPoint;
            node.IsPasiveNode = true;

            if (routeData.nodes.NodeCount == 2) {
                SetCharacterInitPosAndRot();
            }

            node.Clone(routeData.nodes[node.Id - 1], nearestPoint);
            node.IsPartOfLineRenderPath = false;
            routeData.nodes.Insert(clickedNodes.Item2, node);
            NodeIdsReset();
        }

        /// <summary>
        /// In simulation modes, showing the character resets it to the start if playback has not
        /// begun and detaches it from any parent. Hiding hands its transform to the runtime
        /// manager's disabled-entities pool. In Training Manager mode, the game object is just
        /// activated or deactivated.
        /// </summary>
        public void SetCharacterVisible(bool visible) {
            if (!simMode.IsTrainingManagerMode()) {
                if (visible) {
                    if (pathPosition == 0 && !_isPlaying) {
                        ResetRoute();
                    }

                    if (ObjectUtil.IsNotNull(_character.transform.parent)) {
                        _character.transform.parent = null;
                    }
                }
                else {
                    _frRuntimeManager.AddToDisabledEntitiesPool(_character.transform);
                }
            }
            else {
                _character.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Set only once the arrow has spawned, and it keeps further calls from spawning another.
        /// </summary>
        private bool isChased;

        private ChasedFreeRouteArrow chaseArrow;

        /// <summary>
        /// Turning the gizmo on spawns the chase arrow over the network and parents it to the
        /// character. The arrow is raised above the character's bounds center by both half-heights,
        /// so it sits on top of the character, and the arrow-to-character net ids are recorded in
        /// the runtime manager. With exactly two players, the arrow's hierarchy is synced right
        /// away. Turning it off clears the flag, removes the id pair and destroys the arrow.
        /// </summary>
        public void SetChasedGizmosActive(bool gizmosActive) {
            if (gizmosActive && !isChased) {
                try {
                    _goCreationService.NetCreate(_settings.chaseArrowIndication, spawned => {
                        chaseArrow = spawned.GetComponent<ChasedFreeRouteArrow>();
                        chaseArrow.netId = spawned.GetComponent<NetworkIdentity>().netId;
                        chaseArrow.transform.SetParent(_character.transform);
                        var arrowHeightOnTopOfChar =
                            chaseArrow.GetComponentInChildren<MeshRenderer>().bounds.extents.y +
                            _character.Bounds.extents.y;
                        var heightVector = _character.Bounds.center + (new Vector3(0, arrowHeightOnTopOfChar, 0));
                        chaseArrow.Initialize(_arrowAnimSettings, heightVector);
                        isChased = true;
                        _frRuntimeManager.netIdsSync[chaseArrow.netId] = _character.netId;

                        if (NetworkManager.singleton.numPlayers == 2) {
                            _frRuntimeManager.SyncSpecificArrowHierarchyOnSpawn(chaseArrow.netId, _character.netId);
                        }
                    });
                }
                catch (Exception e) {
                    Debug.LogError("Unable to instantantiate arrow! You probably need to assign asset bundle to prefab: " + _settings.chaseArrowIndication.name);
                    Debug.LogError(e);
                }
            }
            else if (!gizmosActive) {
                isChased = false;
                // Unity's bool conversion is false for an arrow that never spawned or was already
                // destroyed.
                if (chaseArrow) {
                    _frRuntimeManager.netIdsSync.Remove(chaseArrow.netId);
                    UnityEngine.Object.Destroy(chaseArrow.gameObject);
                }
            }
        }
    }
}
