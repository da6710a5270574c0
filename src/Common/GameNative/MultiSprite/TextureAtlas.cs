using System;
using System.IO;
using UnityEngine;
using AllalorTools.IO;

namespace BelmeZa
{
    /// <summary>
    /// A texture and the cells cut in it, read from the atlas data file: a cell count, then per cell
    /// x, y, width, height (pixels, y from the texture's top), rotated and offsets.
    /// </summary>
    public class TextureAtlas
    {
        public class Cell
        {
            public ushort m_X;
            public ushort m_Y;
            public ushort m_Width;
            public ushort m_Height;
            public byte m_Rotated; // 1 = rotated
            public short m_OffsetX;
            public short m_OffsetY;
        }

        public RData m_AtlasRData;
        public RData m_TextureRData;
        public Texture2D m_Texture;
        public Material m_Material;
        public ushort m_CellCount;
        public Cell[] m_Cells;

        public void Load(RData aAtlasRData, RData aTextureRData)
        {
            // A missing asset passes the cast as null and is reported below; an asset of another
            // type makes the cast itself throw.
            TextAsset lAtlasTextAsset = (TextAsset)aAtlasRData.target;
            if (lAtlasTextAsset == null)
            {
                throw new Exception("TextureAtlas not found: " + aAtlasRData);
            }

            m_AtlasRData = aAtlasRData;
            m_TextureRData = aTextureRData;
            m_Texture = (Texture2D)aTextureRData.target;
            // A reload keeps the material that the renderers already hold.
            if (m_Material == null)
            {
                m_Material = new Material(MultiSprite.GetDefaultShader());
            }
            m_Material.mainTexture = m_Texture;

            using (EndianBinaryReader lReader = new EndianBinaryReader(new MemoryStream(lAtlasTextAsset.bytes)))
            {
                // The count is a ushort, so an atlas holds at most 65535 cells; each cell takes 13
                // bytes, so two cells read 2 + 26 = 28 bytes.
                m_CellCount = lReader.ReadUInt16();
                m_Cells = new Cell[m_CellCount];
                for (int i = 0; i < m_CellCount; i++)
                {
                    // Initializer members are read in the order written, which must follow the
                    // file layout; swapping two lines misreads every cell.
                    m_Cells[i] = new Cell
                    {
                        m_X = lReader.ReadUInt16(),
                        m_Y = lReader.ReadUInt16(),
                        m_Width = lReader.ReadUInt16(),
                        m_Height = lReader.ReadUInt16(),
                        m_Rotated = lReader.ReadByte(),
                        m_OffsetX = lReader.ReadInt16(),
                        m_OffsetY = lReader.ReadInt16()
                    };
                }
            }
        }
    }
}
