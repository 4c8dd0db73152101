/*
 * Produces a mesh whose data the CPU can read. A readable source is simply instantiated. Otherwise
 * each vertex stream, the index buffer and the submeshes are copied out of GPU buffers into a new
 * mesh, which must match the source bounds before it is returned. Any failure logs a warning,
 * destroys the partial mesh and returns null, so callers must handle null.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peak.Bazooka
{
    internal static class MeshReadback
    {
        /// <summary>
        /// Validation and recalculation are skipped during the raw copies because the data is taken
        /// byte for byte and the bounds are set from the source afterwards.
        /// </summary>
        private const MeshUpdateFlags NoChecks =
            MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds
            | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;

        /// <summary>
        /// Returns a CPU-readable copy of the mesh, or null when it cannot be read back.
        /// </summary>
        /// <remarks>
        /// A mesh without a CPU copy is rebuilt from its GPU vertex and index buffers.  A rebuilt
        /// mesh whose vertices disagree with the source bounds is rejected as well.
        /// </remarks>
        internal static Mesh ReadableCopy(Mesh source)
        {
            if (source.isReadable)
            {
                Mesh copy = UnityEngine.Object.Instantiate(source);
                // Instantiate appends "(Clone)" to the name, so the source name is restored.
                copy.name = source.name;
                return copy;
            }

            Mesh rebuilt = null;
            try
            {
                VertexAttributeDescriptor[] attributes = source.GetVertexAttributes();
                // The stream count is the highest stream index plus one; for example, attributes
                // on streams 0 and 2 give 3, so stream 1 is copied too.
                int vertexStreams = 0;
                foreach (VertexAttributeDescriptor a in attributes)
                    vertexStreams = System.Math.Max(vertexStreams, a.stream + 1);

                rebuilt = new Mesh { name = source.name };
                rebuilt.SetVertexBufferParams(source.vertexCount, attributes);

                for (int stream = 0; stream < vertexStreams; stream++)
                {
                    using (GraphicsBuffer buffer = source.GetVertexBuffer(stream))
                    {
                        // count times stride gives the buffer's full size in bytes.
                        var bytes = new byte[buffer.count * buffer.stride];
                        buffer.GetData(bytes);
                        rebuilt.SetVertexBufferData(bytes, 0, 0, bytes.Length, stream, NoChecks);
                    }
                }

                using (GraphicsBuffer indices = source.GetIndexBuffer())
                {
                    rebuilt.SetIndexBufferParams(indices.count, source.indexFormat);
                    // The element array must match the index format so GetData reads 16-bit or
                    // 32-bit values correctly.
                    if (source.indexFormat == IndexFormat.UInt16)
                    {
                        var values = new ushort[indices.count];
                        indices.GetData(values);
                        rebuilt.SetIndexBufferData(values, 0, 0, values.Length, NoChecks);
                    }
                    else
                    {
                        var values = new uint[indices.count];
                        indices.GetData(values);
                        rebuilt.SetIndexBufferData(values, 0, 0, values.Length, NoChecks);
                    }
                }

                rebuilt.subMeshCount = source.subMeshCount;
                for (int i = 0; i < source.subMeshCount; i++)
                    rebuilt.SetSubMesh(i, source.GetSubMesh(i), NoChecks);

                // Bounds are copied because the NoChecks flags suppressed recalculation.
                rebuilt.bounds = source.bounds;

                // Counts and indices say nothing about whether the floats are the right floats,
                // so the read vertices must match the source bounds.
                Vector3[] read = rebuilt.vertices;
                // Measurement starts at the first vertex with zero size, so the origin is not
                // included unless a vertex lies there.
                var measured = new Bounds(read.Length > 0 ? read[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in read)
                    measured.Encapsulate(v);

                // The tolerance is 2% of the source bounds diagonal plus a small floor; for
                // example, a diagonal of 10 gives 0.2 + 0.001 = 0.201.
                float tolerance = source.bounds.size.magnitude * 0.02f + 0.001f;
                // An empty read is rejected outright, as is a size or centre that drifts beyond
                // the tolerance.
                if (read.Length == 0 ||
                    (measured.size - source.bounds.size).magnitude > tolerance ||
                    (measured.center - source.bounds.center).magnitude > tolerance)
                {
                    Plugin.Log.LogWarning($"Mesh '{source.name}' read back from the GPU does not match its bounds; not used.");
                    UnityEngine.Object.Destroy(rebuilt);
                    return null;
                }

                return rebuilt;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read mesh '{source.name}' back from the GPU: {e.Message}");
                // A mesh created before the exception is destroyed so no half-built mesh is left
                // behind.
                if (rebuilt != null) UnityEngine.Object.Destroy(rebuilt);
                return null;
            }
        }
    }
}
