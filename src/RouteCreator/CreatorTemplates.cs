using System;
using TellaDor;
using UnityEngine;

namespace RouteCreator {
    public static class CreatorTemplates {
        // Sets a spawned creator asset up for the mode: a child named after a mode stays active only in that mode.
        public static void Instantiate(GameObject asset, SimulatorModes.Mode mode) {
            for (var i = 0; i < asset.transform.childCount; i++) {
                var child = asset.transform.GetChild(i).gameObject;
                if (Enum.TryParse(child.name, out SimulatorModes.Mode childMode)) {
                    child.SetActive(childMode == mode);
                }
            }
        }
    }
}
