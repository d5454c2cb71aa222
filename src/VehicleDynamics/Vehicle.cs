using UnityEngine;

namespace VehicleDynamics {
    // The user's car. Its model is a blank placeholder: one box of a car's size.
    public class Vehicle {
        public GameObject Model3D { get; }

        public Vehicle() {
            Model3D = new GameObject("UserVehicle");
            var body = Model3D.AddComponent<SkinnedMeshRenderer>();
            body.localBounds = new Bounds(new Vector3(0, 0.75f, 0), new Vector3(1.8f, 1.5f, 4.5f));
            Model3D.AddComponent<VehicleMeshDescriptor>().mainSkinnedMesh = body;
            Model3D.AddComponent<EncapsulateColliderUtility>();
        }

        public T GetComponentInVehicle<T>() => Model3D.GetComponentInChildren<T>();
    }

    public class VehicleMeshDescriptor : MonoBehaviour {
        public SkinnedMeshRenderer mainSkinnedMesh;
    }

    public class EncapsulateColliderUtility : MonoBehaviour {
        // The vehicle's renderers encapsulated in its own local space.
        public Bounds localBounds => Encapsulate(transform, GetComponentsInChildren<Renderer>());

        // The renderers' boxes encapsulated in the local space of space.
        public static Bounds Encapsulate(Transform space, Renderer[] renderers) {
            var local = new Bounds(space.InverseTransformPoint(renderers[0].bounds.center), Vector3.zero);
            foreach (var renderer in renderers) {
                var box = renderer.localBounds;
                for (var i = 0; i < 8; i++) {
                    var corner = new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y,
                        (i & 4) == 0 ? box.min.z : box.max.z);
                    local.Encapsulate(space.InverseTransformPoint(renderer.transform.TransformPoint(corner)));
                }
            }

            return local;
        }
    }
}
