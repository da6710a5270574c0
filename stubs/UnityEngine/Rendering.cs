// Stand-in for the Unity engine (Unity is the host and is not rebuilt here): meshes, renderers,
// materials, textures, text assets and sprites, keeping what they are given so that it can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color32[] m_Colors32 = new Color32[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private readonly List<int[]> m_Triangles = new List<int[]>();

        public Vector3[] vertices
        {
            // The stored array itself is returned, so writes to it change the mesh in this stub;
            // Unity returns a fresh copy on each read.
            get { return m_Vertices; }
            set { m_Vertices = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return m_UV; }
            set { m_UV = (Vector2[])value.Clone(); }
        }

        public Color32[] colors32
        {
            get { return m_Colors32; }
            set { m_Colors32 = (Color32[])value.Clone(); }
        }

        public Vector4[] tangents
        {
            get { return m_Tangents; }
            set { m_Tangents = (Vector4[])value.Clone(); }
        }

        public int subMeshCount
        {
            get { return m_Triangles.Count; }
            set
            {
                while (m_Triangles.Count < value)
                {
                    m_Triangles.Add(new int[0]);
                }
                m_Triangles.RemoveRange(value, m_Triangles.Count - value);
            }
        }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_UV = new Vector2[0];
            m_Colors32 = new Color32[0];
            m_Tangents = new Vector4[0];
            m_Triangles.Clear();
        }

        public void SetTriangles(int[] aTriangles, int aSubMesh)
        {
            // This stub makes no check that the indices fall within the vertex count, unlike
            // Unity, which reports an error.
            m_Triangles[aSubMesh] = (int[])aTriangles.Clone();
        }

        public int[] GetTriangles(int aSubMesh)
        {
            return (int[])m_Triangles[aSubMesh].Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_SharedMaterials = new Material[0];

        public Material[] sharedMaterials
        {
            // The stored array is returned here, whereas Unity returns a copy.
            get { return m_SharedMaterials; }
            set { m_SharedMaterials = (Material[])value.Clone(); }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        // Named as the property, so that an asset's {"name": "..."} builds the Shader.
        public Shader(string name)
        {
            this.name = name;
        }
    }

    public sealed class Material : Object
    {
        public Material(Shader aShader)
        {
            shader = aShader;
        }

        public Material(Material aSource)
        {
            // Only the shader and the main texture are copied, whereas Unity's copy constructor
            // copies all of the material's properties.
            shader = aSource.shader;
            mainTexture = aSource.mainTexture;
        }

        public Shader shader { get; set; }
        public Texture2D mainTexture { get; set; }
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int aWidth, int aHeight)
        {
            width = aWidth;
            height = aHeight;
        }

        public int width { get; private set; }
        public int height { get; private set; }
    }

    public sealed class TextAsset : Object
    {
        internal TextAsset(byte[] aBytes)
        {
            bytes = aBytes;
        }

        public byte[] bytes { get; private set; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float aX, float aY, float aWidth, float aHeight)
        {
            x = aX;
            y = aY;
            width = aWidth;
            height = aHeight;
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Bounds bounds { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // aPivot is in 0..1 of the rect; the bounds are in units, centred on the rect's centre less the pivot.
        public static Sprite Create(Texture2D aTexture, Rect aRect, Vector2 aPivot, float aPixelsPerUnit)
        {
            Bounds lBounds = new Bounds();
            lBounds.size = new Vector3(aRect.width / aPixelsPerUnit, aRect.height / aPixelsPerUnit, 0.0f);
            lBounds.center = new Vector3((0.5f - aPivot.x) * lBounds.size.x, (0.5f - aPivot.y) * lBounds.size.y, 0.0f);
            return new Sprite { texture = aTexture, textureRect = aRect, bounds = lBounds, pixelsPerUnit = aPixelsPerUnit };
        }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        // The sprite's rect in 0..1 texture space, as (xMin, yMin, xMax, yMax).
        public static Vector4 GetInnerUV(Sprite aSprite)
        {
            Rect lRect = aSprite.textureRect;
            float lWidth = aSprite.texture.width;
            float lHeight = aSprite.texture.height;
            return new Vector4(lRect.x / lWidth, lRect.y / lHeight, (lRect.x + lRect.width) / lWidth, (lRect.y + lRect.height) / lHeight);
        }
    }
}
