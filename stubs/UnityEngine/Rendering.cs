// Stand-in for the Unity engine: cameras, textures, materials and meshes. There is no renderer: each frame a camera
// with a target texture clears it to its background colour, and that is all it draws.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }

        public float depth { get; set; }

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public int cullingMask { get; set; } = -1;

        public RenderTexture targetTexture { get; set; }

        public bool forceIntoRenderTexture { get; set; }

        // 60 degrees vertical field of view, square aspect, near 0.3, far 1000.
        public Matrix4x4 projectionMatrix { get; set; } = new Matrix4x4
        {
            [0, 0] = 1.7320508f, [1, 1] = 1.7320508f, [2, 2] = -1.0006002f, [2, 3] = -0.6001801f, [3, 2] = -1f
        };

        /// <summary>The corners of the viewport at distance z, in camera space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            var m = projectionMatrix;
            float X(float ndc) => z * (ndc + m[0, 2]) / m[0, 0];
            float Y(float ndc) => z * (ndc + m[1, 2]) / m[1, 1];
            float left = X(viewport.x * 2 - 1), right = X((viewport.x + viewport.width) * 2 - 1);
            float bottom = Y(viewport.y * 2 - 1), top = Y((viewport.y + viewport.height) * 2 - 1);
            outCorners[0] = new Vector3(left, bottom, z);
            outCorners[1] = new Vector3(left, top, z);
            outCorners[2] = new Vector3(right, top, z);
            outCorners[3] = new Vector3(right, bottom, z);
        }
    }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];

        public int width { get; private set; }

        public int height { get; private set; }

        internal void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    /// <summary>Pixels are kept as RGB24 (alpha is dropped from the raw data), rows bottom-up.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public static Texture2D blackTexture => new Texture2D(4, 4, TextureFormat.RGB24, false);

        public bool Resize(int width, int height)
        {
            Reinitialize(width, height);
            return true;
        }

        public Color[] GetPixels()
        {
            return Array.ConvertAll(pixels, p => (Color)p);
        }

        public void SetPixels(Color[] colors)
        {
            CheckLength(colors.Length);
            pixels = Array.ConvertAll(colors, c => (Color32)c);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors.Length);
            pixels = (Color32[])colors.Clone();
        }

        void CheckLength(int length)
        {
            if (length != pixels.Length)
            {
                throw new UnityException("Texture2D.SetPixels: size of data to be filled was larger than the pixel count");
            }
        }

        public void Apply()
        {
        }

        /// <summary>Copies the source rectangle of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var row = 0; row < (int)source.height; row++)
            {
                Array.Copy(from.pixels, ((int)source.y + row) * from.width + (int)source.x, pixels, (destY + row) * width + destX, (int)source.width);
            }
        }

        public byte[] GetRawTextureData()
        {
            var data = new byte[pixels.Length * 3];
            for (var i = 0; i < pixels.Length; i++)
            {
                data[i * 3] = pixels[i].r;
                data[i * 3 + 1] = pixels[i].g;
                data[i * 3 + 2] = pixels[i].b;
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < pixels.Length * 3)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(data[i * 3], data[i * 3 + 1], data[i * 3 + 2], 255);
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            Reinitialize(width, height);
        }

        public static RenderTexture active { get; set; }

        public bool Create()
        {
            return true;
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public Texture mainTexture { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }

        public Vector3[] normals { get; set; }

        public Vector2[] uv { get; set; }

        public int[] triangles { get; set; }

        public void UploadMeshData(bool markNoLongerReadable)
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        /// <summary>One material: there is no per-renderer copy.</summary>
        public Material material { get; set; }

        public Material sharedMaterial { get => material; set => material = value; }
    }

    public class MeshRenderer : Renderer
    {
    }
}
