/*
 * Wraps a spawned free-route entity. The constructor finds the entity's asset type by its prefab
 * name in the route settings and collects its animator, vehicle graphics, sync component and
 * renderers. The renderers give both its world bounds and its extents in its own space. Lights and
 * blinkers go through the graphics descriptor, and blinking runs as a coroutine on the coroutine
 * service that restarts when lightsOption changes. Move puts the entity on a floor point and turns
 * a vehicle's wheels by the distance covered.
 */
using System;
using System.Collections;
using System.Linq;
using TellaDor.Services;
using UnityEngine;
using UnityEngine.Networking;
using VehicleDynamics;

namespace RouteCreator {
    public enum AssetType { car, truck, bicycle, pedrestrian, animal, ball, logsimVehicle }

    public enum LightsOption { none, left, right, both }

    // A free-route vehicle's graphics: its chassis, wheels and lights.
    public class VehicleGraphicsDescriptor : MonoBehaviour {
        public MeshRenderer ChasisRenderer;
        public Transform[] Wheels;
        public GameObject HeadLights;
        public GameObject BrakeLights;
        public GameObject LeftBlinker;
        public GameObject RightBlinker;
    }

    // Syncs an entity's place over the network; Respawn places it at once, as a teleport.
    public class TransformSync : MonoBehaviour {
        public void Respawn(Vector3 position, Quaternion rotation, int teleportId) {
            transform.position = position;
            transform.rotation = rotation;
        }
    }

    // A spawned free-route entity and its motion state.
    public class FreeRouteCharacter {
        /// <summary>
        /// Turns distance into wheel angle: one metre rolls a wheel 1 / 0.35 rad, about 163.7°.
        /// </summary>
        private const float WheelRadius = 0.35f;
        /// <summary>
        /// Each on or off phase of a blinker lasts 0.5 s, so one full blink cycle takes 1 s.
        /// </summary>
        private const float BlinkPeriod = 0.5f;
        private readonly ICoroutineService _coroutineService;
        private readonly Renderer[] _renderers;
        private LightsOption _lightsOption;
        private Coroutine _blinking;
        private float _wheelsRoll;

        public readonly Transform transform;
        public readonly AssetType type;
        public readonly Animator animator;
        public readonly VehicleGraphicsDescriptor graphicsDescriptor;
        public readonly TransformSync transformSync;
        public readonly Vector3 meshExtents;

        public Vector3 speed;
        public Vector3 accel;
        public int accelSign;
        public float distanceTraveled;
        public float lastYRot;
        public float accumPitch;
        public Vector3 prevHorizForward;

        public FreeRouteCharacter(Transform transform, FreeRoutesInstaller.FreeRouteSettings settings,
            ICoroutineService coroutineService) {
            this.transform = transform;
            _coroutineService = coroutineService;
            // Unity appends "(Clone)" to instantiated copies, so removing it recovers the prefab
            // name; First throws if no character option carries that name.
            var prefabName = transform.name.Replace("(Clone)", "");
            type = settings.characterOptions.Values.First(option => option.Item1 == prefabName).Item2;
            animator = transform.GetComponentInChildren<Animator>();
            graphicsDescriptor = transform.GetComponentInChildren<VehicleGraphicsDescriptor>();
            transformSync = transform.GetComponentInChildren<TransformSync>();
            _renderers = transform.GetComponentsInChildren<Renderer>();
            // Half the box size in the entity's own space, computed once here, so later changes to
            // scale or children are not reflected.
            meshExtents = EncapsulateColliderUtility.Encapsulate(transform, _renderers).extents;
        }

        public static bool IsVehicleType(AssetType type) =>
            type == AssetType.car || type == AssetType.truck || type == AssetType.logsimVehicle;

        public GameObject gameObject => transform.gameObject;
        public bool isVehicle => IsVehicleType(type);
        public bool isPedestrian => type == AssetType.pedrestrian;
        public bool isBicycle => type == AssetType.bicycle;
        public Vector3 eulerAngles => transform.eulerAngles;
        /// <summary>
        /// Looks the NetworkIdentity up on every read; an entity without one throws here.
        /// </summary>
        public NetworkInstanceId netId => gameObject.GetComponent<NetworkIdentity>().netId;

        // The world box of its renderers.
        public Bounds Bounds {
            get {
                // Starting from the first renderer's box keeps the world origin out of the result;
                // an entity with no renderers throws at index 0.
                var bounds = _renderers[0].bounds;
                foreach (var renderer in _renderers) {
                    bounds.Encapsulate(renderer.bounds);
                }

                return bounds;
            }
        }

        // The pivot's z offset from the box centre.
        public float PivotZTranslation => -transform.InverseTransformPoint(Bounds.center).z;

        public bool lights {
            get => graphicsDescriptor.HeadLights.activeSelf;
            set => graphicsDescriptor.HeadLights.SetActive(value);
        }

        public void BrakingLightsOn() => graphicsDescriptor.BrakeLights.SetActive(true);
        public void BrakingLightsOff() => graphicsDescriptor.BrakeLights.SetActive(false);

        // The chosen blinkers blink until the option changes.
        public LightsOption lightsOption {
            get => _lightsOption;
            set {
                // Setting the current option again returns early, so a running blink is not
                // restarted.
                if (value == _lightsOption) {
                    return;
                }

                _lightsOption = value;
                if (_blinking != null) {
                    _coroutineService.StopCoroutine(_blinking);
                }

                // Both lamps are switched off before the new coroutine starts, so a blink stopped
                // in its lit phase does not leave a lamp on.
                graphicsDescriptor.LeftBlinker.SetActive(false);
                graphicsDescriptor.RightBlinker.SetActive(false);
                _blinking = value == LightsOption.none ? null : _coroutineService.StartCoroutine(Blink(value));
            }
        }

        private IEnumerator Blink(LightsOption option) {
            // Loops forever, starting lit; only StopCoroutine in the lightsOption setter ends it.
            // With left only the left lamp lights, with right only the right one, and with both
            // the two light together.
            for (var on = true;; on = !on) {
                graphicsDescriptor.LeftBlinker.SetActive(on && option != LightsOption.right);
                graphicsDescriptor.RightBlinker.SetActive(on && option != LightsOption.left);
                yield return new WaitForSeconds(BlinkPeriod);
            }
        }

        // Puts it on the floor point; a vehicle rolls its wheels by the distance moved.
        public void Move(Vector3 floorPosition, bool backwards, bool isPlaying) {
            // The distance is measured before the move. Example: 0.1 m forward adds 0.1 / 0.35 ×
            // 180 / π ≈ 16.4° about each wheel's local X, and a backwards move subtracts it.
            var moved = Vector3.Distance(transform.position, floorPosition);
            transform.position = floorPosition;
            // For non-vehicles, or while not playing, only the position changes and the wheel
            // angle is kept.
            if (isVehicle && isPlaying) {
                _wheelsRoll += (backwards ? -moved : moved) / WheelRadius * 180 / (float) Math.PI;
                foreach (var wheel in graphicsDescriptor.Wheels) {
                    wheel.localRotation = Quaternion.Euler(_wheelsRoll, 0, 0);
                }
            }
        }

        public void WheelsDirReset() {
            _wheelsRoll = 0;
            foreach (var wheel in graphicsDescriptor.Wheels) {
                wheel.localRotation = Quaternion.identity;
            }
        }

        public void StopAnimation() {
            // Unity's implicit bool test, which is false for a missing or destroyed animator.
            if (animator) {
                animator.enabled = false;
            }
        }
    }
}
