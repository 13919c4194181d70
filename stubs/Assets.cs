// A plain stand-in of the engine (UnityEngine) for running the script outside it: meshes, textures, curves,
// shaders, materials and GPU buffers. There is no GPU and no asset database: nothing is rendered or dispatched.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles,
        Points
    }

    public enum TextureFormat
    {
        RGBA32,
        RGBAFloat
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Mesh : Object
    {
        int[] m_indices = new int[0];
        MeshTopology m_topology;

        /// <summary>
        /// These properties keep and hand out the array itself, so writing to an element changes
        /// the mesh. Unity's getters return a copy, and a change is kept only by setting the
        /// property again.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];

        public int[] triangles
        {
            get { return m_indices; }
            set { SetIndices(value, MeshTopology.Triangles, 0); }
        }

        public void SetVertices(Vector3[] inVertices)
        {
            vertices = inVertices;
        }

        /// <summary>
        /// Any channel sets uv here. In Unity, channel 0 is uv and the other channels fill the
        /// other UV sets.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs)
        {
            uv = uvs;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            this.triangles = triangles;
        }

        // One submesh is kept. As in the engine, indices beyond the vertices are refused.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (Array.Exists(indices, index => index >= vertices.Length))
            {
                return;
            }
            m_indices = indices;
            m_topology = topology;
        }

        public int[] GetIndices(int submesh)
        {
            return m_indices;
        }

        public MeshTopology GetTopology(int submesh)
        {
            return m_topology;
        }

        // No normals are kept: nothing here reads them.
        public void RecalculateNormals()
        {
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format is ignored and pixels keep full floats. Unity's RGBA32 stores 8 bits a
        /// channel, which clamps values to 0..1.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            m_pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return m_pixels[Wrap(y, height) * width + Wrap(x, width)];
        }

        // Texel centres sit at (i + 0.5) / size.
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f;
            float y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            var bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), x - x0);
            var top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), x - x0);
            return Color.Lerp(bottom, top, y - y0);
        }

        // Uploads to the GPU in the engine.
        public void Apply()
        {
        }

        int Wrap(int i, int size)
        {
            return wrapMode == TextureWrapMode.Repeat ? (i % size + size) % size : Mathf.Clamp(i, 0, size - 1);
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys { get; set; }
        public int length { get { return keys.Length; } }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        // Piecewise linear between the keys, held at the first and last key outside them.
        public float Evaluate(float time)
        {
            // Keyframes here carry no tangents. Unity interpolates with key tangents, so between
            // keys its curves can differ from this; only curves built with Linear match, because
            // Linear sets tangents for a straight line.
            int i = 0;
            while (i < keys.Length && keys[i].time < time)
            {
                ++i;
            }
            if (i == 0 || i == keys.Length)
            {
                return keys[Math.Min(i, keys.Length - 1)].value;
            }
            var a = keys[i - 1];
            var b = keys[i];
            return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id))
            {
                id = s_propertyIds.Count;
                s_propertyIds.Add(name, id);
            }
            return id;
        }

        /// <summary>
        /// Any name gives a shader here. Unity's Shader.Find returns null when no such shader
        /// exists.
        /// </summary>
        public static Shader Find(string name)
        {
            return Resources.Load<Shader>(name);
        }
    }

    public class ComputeShader : Object
    {
        readonly Dictionary<string, int> m_kernels = new Dictionary<string, int>();

        /// <summary>
        /// Every name, defined or not, gets the next index on its first lookup. Unity returns the
        /// index of a kernel the shader defines and fails for any other name.
        /// </summary>
        public int FindKernel(string name)
        {
            if (!m_kernels.TryGetValue(name, out int index))
            {
                index = m_kernels.Count;
                m_kernels.Add(name, index);
            }
            return index;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_handles = new Dictionary<(Type, string), Object>();

        // No asset database: one handle a path.
        public static T Load<T>(string path) where T : Object, new()
        {
            if (!s_handles.TryGetValue((typeof(T), path), out var handle))
            {
                handle = new T { name = path };
                s_handles.Add((typeof(T), path), handle);
            }
            return (T)handle;
        }
    }

    public class Material : Object
    {
        readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public void EnableKeyword(string keyword)
        {
            m_keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            m_keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return m_keywords.Contains(keyword);
        }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value)
        {
            m_values[nameID] = value;
        }

        public void SetInt(int nameID, int value)
        {
            m_values[nameID] = value;
        }

        public void SetBuffer(int nameID, ComputeBuffer value)
        {
            m_values[nameID] = value;
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_values[nameID] = value;
        }

        public float GetFloat(int nameID)
        {
            return (float)m_values[nameID];
        }

        public Texture GetTexture(int nameID)
        {
            return (Texture)m_values[nameID];
        }
    }

    // Holds its data as bytes, as the GPU does: an array of any blittable element type writes or reads them.
    public class ComputeBuffer
    {
        byte[] m_data;

        public ComputeBuffer(int count, int stride)
        {
            this.count = count;
            m_data = new byte[count * stride];
        }

        public int count { get; }

        public void SetData(Array data)
        {
            Copy(data, true);
        }

        public void GetData(Array data)
        {
            Copy(data, false);
        }

        public void Release()
        {
            m_data = null;
        }

        public bool IsValid()
        {
            return m_data != null;
        }

        void Copy(Array data, bool toBuffer)
        {
            int length = Math.Min(m_data.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()));
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            if (toBuffer)
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), m_data, 0, length);
            }
            else
            {
                Marshal.Copy(m_data, 0, handle.AddrOfPinnedObject(), length);
            }
            handle.Free();
        }
    }
}
