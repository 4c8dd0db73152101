// Stand-in for the game engine's rendering, audio, particles, animation and resources
// (UnityEngine, UnityEngine.Rendering). Nothing is drawn or played: each part keeps its state.
// Meshes keep vertices, sub-mesh triangles and bounds; a mesh that is not readable keeps its data
// only in its GPU buffers, which can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [SerializeField] Material[] m_Materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, even an unknown one, unlike Unity, whose Shader.Find
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        Dictionary<string, object> properties = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.properties = new Dictionary<string, object>(properties);
            return copy;
        }

        /// <summary>
        /// True only for a property set earlier through one of the setters, unlike Unity, which
        /// asks whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void SetColor(string property, Color value) => properties[property] = value;
        public Color GetColor(string property) => properties.TryGetValue(property, out object v) && v is Color c ? c : default;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetTextureScale(string property, Vector2 value) => properties[property + "_ST.scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => properties[property + "_ST.offset"] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored, so pixels are always kept as Color32 and
        /// no mip levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public bool isReadable { get; private set; } = true;

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Takes the size from a PNG image's header; false for data that is not a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            // Only the size is read from the header, and the pixels stay zeroed, unlike Unity,
            // which decodes the image, fills the pixels and also accepts JPG data.
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            pixels = new Color32[width * height];
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        List<int[]> submeshes = new() { new int[0] };
        VertexAttributeDescriptor[] attributes = { new(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0) };
        int[] indexBuffer = new int[0];

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Length;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.positions = (Vector3[])positions.Clone();
            copy.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            copy.attributes = (VertexAttributeDescriptor[])attributes.Clone();
            return copy;
        }

        void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException($"Not allowed to access the data of mesh '{name}': it is not readable.");
        }

        public Vector3[] vertices
        {
            get
            {
                CheckReadable();
                return (Vector3[])positions.Clone();
            }
            set
            {
                positions = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh)
        {
            CheckReadable();
            return (int[])submeshes[submesh].Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            submeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 p in positions) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>Hands the data to the GPU; with markNoLongerReadable the CPU copy is given up.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])attributes.Clone();

        /// <summary>
        /// Only positions are kept afterwards, so data for other attributes is dropped, unlike
        /// Unity, which stores every declared attribute.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.attributes = (VertexAttributeDescriptor[])attributes.Clone();
            positions = new Vector3[vertexCount];
        }

        int Stride(int stream) => attributes.Where(a => a.stream == stream).Sum(a => a.Size);

        int PositionOffset(out int stream)
        {
            int offset = 0;
            stream = -1;
            foreach (VertexAttributeDescriptor a in attributes)
            {
                if (a.attribute == VertexAttribute.Position)
                {
                    stream = a.stream;
                    return attributes.TakeWhile(b => b.attribute != VertexAttribute.Position).Where(b => b.stream == a.stream).Sum(b => b.Size);
                }
            }
            return offset;
        }

        /// <summary>
        /// The buffer is a snapshot built at call time, with only position bytes filled, unlike
        /// Unity's GPU buffer, which reflects later changes to the mesh.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            int stride = Stride(index);
            var bytes = new byte[stride * positions.Length];
            int offset = PositionOffset(out int stream);
            if (stream == index)
                for (int v = 0; v < positions.Length; v++)
                    for (int axis = 0; axis < 3; axis++)
                        BitConverter.TryWriteBytes(bytes.AsSpan(v * stride + offset + axis * 4), positions[v][axis]);
            return new GraphicsBuffer(bytes, positions.Length, stride);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            byte[] bytes = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).ToArray();
            int stride = Stride(stream);
            int offset = PositionOffset(out int positionStream);
            if (positionStream != stream || stride == 0) return;
            int first = meshBufferStart * Marshal.SizeOf<T>() / stride;
            for (int v = 0; v < bytes.Length / stride && first + v < positions.Length; v++)
                positions[first + v] = new Vector3(
                    BitConverter.ToSingle(bytes, v * stride + offset),
                    BitConverter.ToSingle(bytes, v * stride + offset + 4),
                    BitConverter.ToSingle(bytes, v * stride + offset + 8));
        }

        /// <summary>
        /// Built from the sub-mesh triangles, not from data written with SetIndexBufferData, so
        /// such data appears only after SetSubMesh copies it over.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = submeshes.SelectMany(s => s).ToArray();
            byte[] bytes = indexFormat == IndexFormat.UInt16
                ? MemoryMarshal.AsBytes(all.Select(i => (ushort)i).ToArray().AsSpan()).ToArray()
                : MemoryMarshal.AsBytes(all.Select(i => (uint)i).ToArray().AsSpan()).ToArray();
            return new GraphicsBuffer(bytes, all.Length, indexFormat == IndexFormat.UInt16 ? 2 : 4);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            indexBuffer = new int[indexCount];
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            for (int i = 0; i < count; i++)
                indexBuffer[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
        }

        public SubMeshDescriptor GetSubMesh(int index) =>
            new(submeshes.Take(index).Sum(s => s.Length), submeshes[index].Length);

        /// <summary>
        /// The flags are ignored and bounds are never recalculated here, unlike Unity, which
        /// recalculates them unless DontRecalculateBounds is passed.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) =>
            submeshes[index] = indexBuffer.Skip(desc.indexStart).Take(desc.indexCount).ToArray();
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            this.data = data;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array target) => Buffer.BlockCopy(data, 0, target, 0, Math.Min(data.Length, Buffer.ByteLength(target)));

        /// <summary>
        /// Does nothing here; in Unity, Dispose releases the GPU buffer.
        /// </summary>
        public void Dispose() { }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        Particle[] particles = new Particle[0];

        public struct Particle
        {
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) => this.constant = constant;
        }

        public bool isPlaying { get; private set; }
        public int particleCount => particles.Length;

        public void Play() => isPlaying = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles = new Particle[0];
        }

        public int GetParticles(Particle[] target)
        {
            int n = Math.Min(target.Length, particles.Length);
            Array.Copy(particles, target, n);
            return n;
        }

        public void SetParticles(Particle[] source, int size) => particles = source.Take(size).ToArray();
    }

    public class ParticleSystemForceField : Behaviour
    {
        [field: SerializeField] public ParticleSystem.MinMaxCurve gravity { get; set; } = new(1f);
    }

    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; }
        [field: SerializeField] public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public AudioClip lastOneShot { get; private set; }

        void OnEnable()
        {
            if (playOnAwake) Play();
        }

        void OnDisable() => isPlaying = false;

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot) => lastOneShot = oneShot;
    }

    public class Animator : Behaviour
    {
        public readonly List<string> triggers = new();
        /// <summary>
        /// Each call appends, duplicates included, and nothing clears the list, unlike Unity, where
        /// a trigger is a single flag that a transition resets.
        /// </summary>
        public void SetTrigger(string trigger) => triggers.Add(trigger);
    }

    /// <summary>The assets the game ships in its resources, loaded by path.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();

        /// <summary>Where the host puts what the game's resources hold.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out Object asset) && asset != null ? asset as T : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8 }
    public enum IndexFormat { UInt16, UInt32 }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public int stream;

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        internal int Size => dimension * (format == VertexAttributeFormat.Float32 ? 4 : format == VertexAttributeFormat.Float16 ? 2 : 1);
    }

    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;

        public SubMeshDescriptor(int indexStart, int indexCount)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
        }
    }
}
