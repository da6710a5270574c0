/*
 * Turns a Unity Sprite into one textured quad that is appended to a shared MeshInfo on each Draw.
 * The constructor copies the given material and points it at the sprite's texture. It also
 * precomputes the quad size, corner UVs and a local matrix placing the sprite rect's lower-left
 * corner relative to its pivot, all in configured pixel units. Draw combines that matrix with the
 * parent matrix, writes four vertices with UVs and neutral colours, and adds two triangles as a
 * submesh using the copied material. The copy belongs to this object and is destroyed in Destroy;
 * child attachment calls are refused with an error log.
 */
using UnityEngine;
using UnityEngine.Sprites;
using BelmeZa.Logging;

namespace BelmeZa
{
    public class AttachSprite : AbstractMultiSpriteAttachable
    {
        private static TaggedLogger m_Logger = TaggedLogger.Get(typeof(AttachSprite).ToString());

        private Sprite m_Sprite;
        /// <summary>
        /// Private copy of the constructor's material, so setting its texture leaves the passed
        /// material unchanged.
        /// </summary>
        private Material m_Material;
        
        private Vector2[] m_UV;
		private Vector3 m_Size = new Vector3();
		private int[] m_Triangles = new int[6];
        private AbstractMultiSpriteAttachable.Quad m_Quad = new AbstractMultiSpriteAttachable.Quad();

        private bool m_IsDirty;
        /// <summary>
        /// Local placement of the sprite: no rotation or scale, and a translation to the rect's
        /// lower-left corner in pixel units.
        /// </summary>
        private MultiSpriteMat3x3 m_SymbolMatrix = new MultiSpriteMat3x3();
        private float m_TempFloat;
        /// <summary>
        /// Scratch copy, so combining with the parent matrix never alters m_SymbolMatrix between
        /// draws.
        /// </summary>
        private float[] m_TempMatrix = new float[9];
        private Vector3 m_TempVector3;
        private Vector2 m_TempVector2;
        private Color32 m_TempColor32 = new Color32(255, 255, 255, 255);
        private Vector4 m_TempVector4 = Vector4.zero;

        public AttachSprite(Sprite aSprite, Material aMaterial)
        {
            m_Sprite = aSprite;
            
            m_Material = new Material(aMaterial);

            ConvertSprite();
            m_IsDirty = true;
        }

        private void ConvertSprite()
        {
            m_Quad = new Quad();
            Texture2D texture = m_Sprite.texture;
            Rect textureRect = m_Sprite.textureRect;
            
            // Bounds are in Unity units; multiplying by the configured pixels per unit puts the
            // size, and the offset below, in MultiSprite's pixel units.
            m_Size = m_Sprite.bounds.size;
            m_Size *= MultiSprite.GetConfig().m_PixelPerUnit;

            // GetInnerUV gives xMin, yMin, xMax, yMax; the corners are stored as (min,min),
            // (max,min), (min,max), (max,max), the vertex order the triangles in Draw index.
            Vector4 innerUV = DataUtility.GetInnerUV(m_Sprite);
            m_UV = new Vector2[] { new Vector2(innerUV.x, innerUV.y), new Vector2(innerUV.z, innerUV.y), new Vector2(innerUV.x, innerUV.w), new Vector2(innerUV.z, innerUV.w) };

            m_Material.mainTexture = texture;

            m_SymbolMatrix[0] = 1; m_SymbolMatrix[1] = 0; m_SymbolMatrix[2] = 0;
            m_SymbolMatrix[3] = 0; m_SymbolMatrix[4] = 1; m_SymbolMatrix[5] = 0;

            // The translation is the bounds centre minus half the rect, which is the rect's
            // lower-left corner measured from the pivot. Example: a 100 by 50 pixel rect at 100
            // pixels per unit with centre (0,0) gives (-0.5,-0.25), which becomes (-50,-25) if the
            // config also uses 100.
            m_SymbolMatrix[6] = -(textureRect.width / 2.0f / m_Sprite.pixelsPerUnit) + m_Sprite.bounds.center.x;
            m_SymbolMatrix[7] = -(textureRect.height / 2.0f / m_Sprite.pixelsPerUnit) + m_Sprite.bounds.center.y;
            m_SymbolMatrix[6] *= MultiSprite.GetConfig().m_PixelPerUnit;
            m_SymbolMatrix[7] *= MultiSprite.GetConfig().m_PixelPerUnit;
            m_SymbolMatrix[8] = 1;
        }

        public override void Destroy()
        {
            m_Sprite = null;
            Object.DestroyImmediate(m_Material);
            m_Material = null;
        }
        
        internal override void Draw(int aSubMeshId, ref MeshInfo aMeshVertexInfo)
        {
            // Room for four more vertices is made first; m_VertexCount is then read as the index
            // of the first new vertex and is advanced only after they are written.
            aMeshVertexInfo.Extend(4);

            var vertexStartIdInMesh = aMeshVertexInfo.m_VertexCount;

            for (int i = 0; i < 9; i++)
            {
                m_TempMatrix[i] = m_SymbolMatrix[i];
            }

            // Multiplies the parent matrix by the symbol matrix as 2D affine transforms;
            // m_TempFloat holds each new first-row value because the old one is still needed for
            // the second row. Without a parent, the symbol matrix is used as is.
            if (m_ParentMatrix != null)
            {
                m_TempFloat = m_ParentMatrix[0] * m_TempMatrix[0] + m_ParentMatrix[3] * m_TempMatrix[1];
                m_TempMatrix[1] = m_ParentMatrix[1] * m_TempMatrix[0] + m_ParentMatrix[4] * m_TempMatrix[1];
                m_TempMatrix[0] = m_TempFloat;
                m_TempFloat = m_ParentMatrix[0] * m_TempMatrix[3] + m_ParentMatrix[3] * m_TempMatrix[4];
                m_TempMatrix[4] = m_ParentMatrix[1] * m_TempMatrix[3] + m_ParentMatrix[4] * m_TempMatrix[4];
                m_TempMatrix[3] = m_TempFloat;
                m_TempFloat = m_ParentMatrix[0] * m_TempMatrix[6] + m_ParentMatrix[3] * m_TempMatrix[7] + m_ParentMatrix[6];
                m_TempMatrix[7] = m_ParentMatrix[1] * m_TempMatrix[6] + m_ParentMatrix[4] * m_TempMatrix[7] + m_ParentMatrix[7];
                m_TempMatrix[6] = m_TempFloat;
            }

            // Passes the combined matrix, the quad size and this attachable's position offset to
            // the quad, whose four corners are read back below.
            m_Quad.FastUpdateValue(m_TempMatrix, m_Size.x, m_Size.y, 0 + m_PositionOffset.x, 0 + m_PositionOffset.y);

            for (int i = 0; i < 4; i++)
            {
                m_TempVector3.x = m_Quad.m_Vertices[i].x;
                m_TempVector3.y = m_Quad.m_Vertices[i].y;
                m_TempVector3.z = m_Quad.m_Vertices[i].z;
                aMeshVertexInfo.m_Vertices[vertexStartIdInMesh + i] = m_TempVector3;

                m_TempVector2.x = m_UV[i].x;
                m_TempVector2.y = m_UV[i].y;
                aMeshVertexInfo.m_UVs[vertexStartIdInMesh + i] = m_TempVector2;

                // A white modulate colour and a zero add colour leave the texture untinted.
                aMeshVertexInfo.m_ColorModulate[vertexStartIdInMesh + i] = m_TempColor32;
                aMeshVertexInfo.m_ColorAdd[vertexStartIdInMesh + i] = m_TempVector4;
            }

            // Two triangles, (0,1,2) and (2,1,3), relative to the first new vertex; with a start
            // of 8 they are 8,9,10 and 10,9,11.
            m_Triangles[0] = vertexStartIdInMesh;
            m_Triangles[1] = vertexStartIdInMesh + 1;
            m_Triangles[2] = vertexStartIdInMesh + 2;
            m_Triangles[3] = vertexStartIdInMesh + 2;
            m_Triangles[4] = vertexStartIdInMesh + 1;
            m_Triangles[5] = vertexStartIdInMesh + 3;

            aMeshVertexInfo.m_VertexCount += 4;
            aMeshVertexInfo.AddSubMesh(m_Material, m_Triangles, m_Triangles.Length);

            // Cleared after drawing, so the sprite reports dirty only until its first Draw.
            m_IsDirty = false;
        }

        internal override bool ValidateIsDirty()
        {
            return m_IsDirty;
        }

        internal override AbstractMultiSpriteAttachable GetChildren(string aAttachPointPath)
        {
            return null;
        }

        public override bool AttachMultiSprite(string aAttachPointPath, AbstractMultiSpriteAttachable aMultiSprite)
        {
            m_Logger.LogError("AttachSprite cannot attach children.");
            return false;
        }

        public override bool DetachMultiSprite(string aAttachPointPath)
        {
            m_Logger.LogError("AttachSprite cannot attach children.");
            return false;
        }

        public override bool SetAttachPointColor(string aAttachPointPath, Color aColor)
        {
            m_Logger.LogError("AttachSprite cannot attach children.");
            return false;
        }

        /// <summary>
        /// Colour effects are not applied; Draw always writes neutral colours.
        /// </summary>
        internal override void SetFrameColorEffect(Color aColor)
        {
        }

        internal override void SetOverrideColorEffect(Color aColor, bool aRecursiveInAttachPoints = false)
        {
        }
    }
}
