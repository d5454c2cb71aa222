// Stand-in for iTween's path helpers (global and static): one Catmull-Rom curve through the points, with extrapolated
// end points. percent runs 0..1 over the curve's segments; lengths are measured over a fixed number of samples a segment.
using System;
using System.Linq;
using UnityEngine;

public static class iTween {
    private const int SamplesPerSegment = 20;

    public static Vector3 PointOnPath(Transform[] path, float percent) => PointOnPath(Positions(path), percent);

    /// <summary>
    /// Here the end points are always extrapolated, even when the first and last points coincide;
    /// iTween's own path helper turns such a path into a closed, looping curve.
    /// </summary>
    public static Vector3 PointOnPath(Vector3[] path, float percent) {
        if (path.Length < 2) {
            return path[0];
        }

        var last = path.Length - 1;
        var section = Math.Clamp((int) Math.Floor(percent * last), 0, last - 1);
        var u = percent * last - section;
        var a = section == 0 ? 2 * path[0] - path[1] : path[section - 1];
        var b = path[section];
        var c = path[section + 1];
        var d = section + 2 <= last ? path[section + 2] : 2 * path[last] - path[last - 1];
        return 0.5f * ((-a + 3 * b - 3 * c + d) * (u * u * u) + (2 * a - 5 * b + 4 * c - d) * (u * u) + (c - a) * u + 2 * b);
    }

    public static float PathLength(Transform[] path) => PathLength(Positions(path));
    public static float PathLength(Vector3[] path) => getPartialPathLength(path, 1);

    public static Vector3[] getPathPoints(Transform[] path) => Samples(Positions(path));

    public static float getPartialPathLength(Vector3[] path, float percent) {
        var lengths = Lengths(Samples(path));
        var position = Math.Clamp(percent, 0, 1) * (lengths.Length - 1);
        var index = (int) position;
        return index >= lengths.Length - 1
            ? lengths[index]
            : lengths[index] + (position - index) * (lengths[index + 1] - lengths[index]);
    }

    // Up to the sampled point nearest to point.
    public static float getPartialPathLength(Transform[] path, Vector3 point) {
        var samples = Samples(Positions(path));
        return Lengths(samples)[Nearest(samples, point)];
    }

    public static float getPathPointPercent(Transform[] path, Vector3 point) => getPathPointPercent(Positions(path), point);

    public static float getPathPointPercent(Vector3[] path, Vector3 point) {
        var samples = Samples(path);
        var lengths = Lengths(samples);
        return lengths[Nearest(samples, point)] / lengths[lengths.Length - 1];
    }

    public static float PathStraightRouteLength(Transform[] path) =>
        Enumerable.Range(1, path.Length - 1).Sum(i => Vector3.Distance(path[i - 1].position, path[i].position));

    // One length a segment between consecutive control points, along the control curve.
    public static float[] PathPartialLengths(Transform[] controlPath) =>
        Partials(Lengths(getPathPoints(controlPath)), controlPath.Select((node, i) => i * SamplesPerSegment));

    // Along the floor path, between the floor points nearest to each control point.
    public static float[] PathPartialLengths(Transform[] controlPath, Vector3[] floorPath) => Partials(
        Lengths(Samples(floorPath)), controlPath.Select(node => Nearest(floorPath, node.position) * SamplesPerSegment));

    public static float[] PathPartialPercents(Transform[] controlPath) => Percents(PathPartialLengths(controlPath));

    public static float[] PathPartialPercents(Transform[] controlPath, Vector3[] floorPath) =>
        Percents(PathPartialLengths(controlPath, floorPath));

    public static bool nearlyEqualFloats(float a, float b, float epsilon = 0.0001f) => Math.Abs(a - b) < epsilon;

    public static void DrawPath(Transform[] path, Color color) => DrawPath(Positions(path), color);

    public static void DrawPath(Vector3[] path, Color color) {
        Gizmos.color = color;
        var samples = Samples(path);
        for (var i = 1; i < samples.Length; i++) {
            Gizmos.DrawLine(samples[i - 1], samples[i]);
        }
    }

    private static Vector3[] Positions(Transform[] path) => path.Select(node => node.position).ToArray();

    // A fixed count a segment, first and last included.
    private static Vector3[] Samples(Vector3[] path) {
        var count = Math.Max(path.Length - 1, 0) * SamplesPerSegment + 1;
        return Enumerable.Range(0, count).Select(i => PointOnPath(path, i / (float) Math.Max(count - 1, 1))).ToArray();
    }

    // The length along the samples up to each of them.
    private static float[] Lengths(Vector3[] samples) {
        var lengths = new float[samples.Length];
        for (var i = 1; i < samples.Length; i++) {
            lengths[i] = lengths[i - 1] + Vector3.Distance(samples[i - 1], samples[i]);
        }

        return lengths;
    }

    private static int Nearest(Vector3[] points, Vector3 point) {
        var nearest = 0;
        for (var i = 1; i < points.Length; i++) {
            if ((points[i] - point).sqrMagnitude < (points[nearest] - point).sqrMagnitude) {
                nearest = i;
            }
        }

        return nearest;
    }

    private static float[] Partials(float[] lengths, System.Collections.Generic.IEnumerable<int> marks) {
        var indexes = marks.ToArray();
        return Enumerable.Range(1, indexes.Length - 1).Select(i => lengths[indexes[i]] - lengths[indexes[i - 1]]).ToArray();
    }

    // Fractions of the whole; the last one makes the float sum 1.
    private static float[] Percents(float[] partials) {
        var total = partials.Sum();
        var percents = partials.Select(partial => partial / total).ToArray();
        var sum = 0f;
        for (var i = 0; i < percents.Length - 1; i++) {
            sum += percents[i];
        }

        percents[percents.Length - 1] = 1 - sum;
        return percents;
    }
}
