/*
 * Initialize puts the arrow at a world position and records the matching local position as its
 * rest point. Update then offsets the arrow vertically from that point by a sine of game time;
 * before Initialize it stays still.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace UI.Widgets.InGame {
    [Serializable]
    public class ArrowAnimationSettings {
        public float bobHeight = 0.25f;
        public float bobsPerSecond = 1f;
    }

    // The arrow over a chased entity: it stands where it is put and bobs.
    public class ChasedFreeRouteArrow : MonoBehaviour {
        public NetworkInstanceId netId;
        private ArrowAnimationSettings _settings;
        private Vector3 _localRest;

        public void Initialize(ArrowAnimationSettings settings, Vector3 position) {
            _settings = settings;
            transform.position = position;
            _localRest = transform.localPosition;
        }

        private void Update() {
            if (_settings != null) {
                // Example: bobHeight 0.25 and bobsPerSecond 1 swing it from 0.25 below to 0.25
                // above rest once each second.
                var bob = (float) Math.Sin(2 * Math.PI * _settings.bobsPerSecond * Time.time) * _settings.bobHeight;
                transform.localPosition = _localRest + Vector3.up * bob;
            }
        }
    }
}
