// Stand-in for Unity's engine (UnityEngine): renderers as boxes, meshes, gizmos and raycasts. Nothing is drawn.
// The ground is a TerrainCollider: a horizontal plane at its GameObject's height.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public class Renderer : Component {
        public Bounds localBounds;

        // The world box of localBounds under the renderer's transform.
        public Bounds bounds {
            get {
                var result = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
                var e = localBounds.extents;
                for (var i = 0; i < 8; i++) {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    result.Encapsulate(transform.TransformPoint(localBounds.center + corner));
                }

                return result;
            }
        }
    }

    public class MeshRenderer : Renderer {
    }

    public class SkinnedMeshRenderer : Renderer {
    }

    public class SpriteRenderer : Renderer {
        public Sprite sprite;
    }

    public class Sprite : Object {
    }

    public class Mesh : Object {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
    }

    public class Camera : Behaviour {
    }

    public class Animator : Behaviour {
    }

    public class LineRenderer : Renderer {
        private Vector3[] _positions = new Vector3[0];
        public float startWidth;
        public float endWidth;

        public int positionCount {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPositions(Vector3[] positions) =>
            Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));

        // A flat ribbon along the line: two vertices a point, two triangles a segment.
        public void BakeMesh(Mesh mesh, Camera camera) {
            // The camera argument is ignored and the width lies sideways in the horizontal plane,
            // whereas Unity's default alignment turns the ribbon to face the camera.
            var count = _positions.Length;
            var vertices = new Vector3[2 * count];
            var triangles = new List<int>();
            for (var i = 0; i < count; i++) {
                var along = _positions[Math.Min(i + 1, count - 1)] - _positions[Math.Max(i - 1, 0)];
                var width = startWidth + (endWidth - startWidth) * i / Math.Max(count - 1, 1);
                var side = Vector3.Normalize(Vector3.Cross(Vector3.up, along)) * (width / 2);
                vertices[2 * i] = _positions[i] - side;
                vertices[2 * i + 1] = _positions[i] + side;
                if (i > 0) {
                    triangles.AddRange(new[] {2 * i - 2, 2 * i, 2 * i - 1, 2 * i - 1, 2 * i, 2 * i + 1});
                }
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
        }
    }

    // Each call is kept in Drawn.
    public static class Gizmos {
        public static Color color;
        public static readonly List<(Color color, Vector3 from, Vector3 to, float radius)> Drawn =
            new List<(Color color, Vector3 from, Vector3 to, float radius)>();

        public static void DrawLine(Vector3 from, Vector3 to) => Drawn.Add((color, from, to, 0));
        public static void DrawSphere(Vector3 center, float radius) => Drawn.Add((color, center, center, radius));
    }

    public class Collider : Component {
        public bool enabled { get; set; } = true;

        internal virtual bool Hit(Vector3 origin, Vector3 direction, out float distance) {
            distance = 0;
            return false;
        }
    }

    public class TerrainCollider : Collider {
        internal override bool Hit(Vector3 origin, Vector3 direction, out float distance) {
            distance = (transform.position.y - origin.y) / direction.y;
            return direction.y != 0 && distance >= 0;
        }
    }

    // Rays pass through it.
    public class MeshCollider : Collider {
        public Mesh sharedMesh;
    }

    public struct RaycastHit {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics {
        // The nearest enabled collider of an active GameObject on a layer in the mask, within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
            hitInfo = default;
            var ray = Vector3.Normalize(direction);
            var found = false;
            foreach (var collider in Engine.Objects.OfType<Collider>()) {
                if (collider.enabled && collider.gameObject.activeInHierarchy &&
                    (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    collider.Hit(origin, ray, out var distance) && distance <= maxDistance &&
                    (!found || distance < hitInfo.distance)) {
                    hitInfo = new RaycastHit {point = origin + ray * distance, distance = distance, collider = collider};
                    found = true;
                }
            }

            return found;
        }
    }
}
