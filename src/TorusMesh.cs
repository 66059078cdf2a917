/*
 * Builds a torus mesh in the XZ plane around the Y axis, with per-vertex normals and UVs, used for
 * the glowstick loop and the necklace ring.
 */
using UnityEngine;

namespace WelvoLix
{
    public static class TorusMesh
    {
        public static Mesh Create(float majorRadius, float minorRadius, int majorSegments, int minorSegments)
        {
            // Each ring gets one extra vertex and there is one extra ring, duplicating the seam so
            // UVs run from 0 to 1. For example, 20 by 8 segments gives 21 × 9 = 189 vertices and
            // 20 × 8 × 6 = 960 indices. With the default 16-bit indices, the vertex count must
            // stay within 65,535.
            Vector3[] vertices = new Vector3[(majorSegments + 1) * (minorSegments + 1)];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[majorSegments * minorSegments * 6];
            for (int majorIndex = 0; majorIndex <= majorSegments; majorIndex++)
            {
                float major = majorIndex / (float)majorSegments;
                float majorAngle = major * Mathf.PI * 2f;
                Vector3 center = new Vector3(Mathf.Cos(majorAngle) * majorRadius, 0f, Mathf.Sin(majorAngle) * majorRadius);
                for (int minorIndex = 0; minorIndex <= minorSegments; minorIndex++)
                {
                    float minor = minorIndex / (float)minorSegments;
                    float minorAngle = minor * Mathf.PI * 2f;
                    // This normal has unit length, since cos²(minor)·(cos²(major) + sin²(major)) +
                    // sin²(minor) = 1. It therefore also serves as the offset direction from the
                    // tube's centre.
                    Vector3 normal = new Vector3(
                        Mathf.Cos(majorAngle) * Mathf.Cos(minorAngle),
                        Mathf.Sin(minorAngle),
                        Mathf.Sin(majorAngle) * Mathf.Cos(minorAngle));
                    int index = majorIndex * (minorSegments + 1) + minorIndex;
                    vertices[index] = center + normal * minorRadius;
                    normals[index] = normal;
                    uvs[index] = new Vector2(major, minor);
                }
            }
            int triangleIndex = 0;
            // The loops stop one short because b reads the next ring; the extra ring at index
            // majorSegments closes the seam.
            for (int majorIndex = 0; majorIndex < majorSegments; majorIndex++)
            {
                for (int minorIndex = 0; minorIndex < minorSegments; minorIndex++)
                {
                    int a = majorIndex * (minorSegments + 1) + minorIndex;
                    // b is the same minor position on the next major ring. Each quad a, b, b+1,
                    // a+1 becomes two triangles, wound to face outwards along the normals.
                    int b = a + minorSegments + 1;
                    triangles[triangleIndex++] = a;
                    triangles[triangleIndex++] = a + 1;
                    triangles[triangleIndex++] = b;
                    triangles[triangleIndex++] = b;
                    triangles[triangleIndex++] = a + 1;
                    triangles[triangleIndex++] = b + 1;
                }
            }
            Mesh mesh = new Mesh { name = "RaveTorus" };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
