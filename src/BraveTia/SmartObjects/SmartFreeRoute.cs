using UnityEngine;

namespace BraveTia.SmartObjects {
    // Marks a free route's entity as a smart object of the simulation.
    public class SmartFreeRoute : MonoBehaviour {
        public GameObject ParentObject;
    }
}
