/*
 * Fills the height profile that CloudShadows uploads by sorting the dome's vertices into radial
 * bins around the vertical axis.
 */
using UnityEngine;

namespace ValheimVisuals
{
    /// <summary>
    /// Radial height profile of a cloud dome mesh, shared with the shader as a float
    /// array: the mean vertex height per radial bin, with empty bins interpolated.
    /// </summary>
    internal static class DomeProfile
    {
        // Returns the mesh radius (max horizontal distance from the axis), or 1 for a
        // degenerate mesh.
        public static float Build(Vector3[] vertices, float[] profile)
        {
            // Two passes over the vertices: the first finds the largest horizontal radius, the
            // second puts each vertex in bin round(r / radius × (samples − 1)). With 33 samples, a
            // vertex at half the radius lands in bin 16.
            var samples = profile.Length;
            float radius = 0;
            foreach (var v in vertices)
            {
                radius = Mathf.Max(radius, Mathf.Sqrt(v.x * v.x + v.z * v.z));
            }

            // If every vertex lies on the axis, or there are none, the profile is flat at zero.
            if (radius <= 0f)
            {
                for (var i = 0; i < samples; i++)
                {
                    profile[i] = 0f;
                }
                return 1f;
            }

            var sum = new float[samples];
            var count = new int[samples];
            foreach (var v in vertices)
            {
                var i = Mathf.Clamp(
                    Mathf.RoundToInt(Mathf.Sqrt(v.x * v.x + v.z * v.z) / radius * (samples - 1)),
                    0, samples - 1);
                sum[i] += v.y;
                count[i]++;
            }

            var last = -1;
            for (var i = 0; i < samples; i++)
            {
                if (count[i] == 0)
                {
                    continue;
                }
                profile[i] = sum[i] / count[i];
                // Bins before the first filled one copy its value, and later gaps are interpolated
                // linearly; with bins 2 and 5 filled, bin 3 lies a third of the way between them.
                if (last < 0)
                {
                    for (var j = 0; j < i; j++) profile[j] = profile[i];
                }
                else
                {
                    for (var j = last + 1; j < i; j++)
                    {
                        profile[j] = Mathf.Lerp(profile[last], profile[i], (float)(j - last) / (i - last));
                    }
                }
                last = i;
            }

            // Trailing empty bins repeat the last filled value.
            for (var j = last + 1; j < samples; j++)
            {
                profile[j] = profile[last];
            }

            return radius;
        }
    }
}
