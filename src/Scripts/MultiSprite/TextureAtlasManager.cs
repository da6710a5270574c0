/*
 * Shares TextureAtlas objects between their users and counts the uses of each. A get by texture
 * RData reuses the atlas already built for that texture, or builds and loads a new one, and every
 * get adds one use. Each release takes away one use and drops the atlas from the table once none
 * are left, so the next get builds it again. A single process-wide instance holds the table and is
 * made on first access.
 */
using System.Collections.Generic;

namespace BelmeZa
{
    internal class TextureAtlasManager
    {
        private static TextureAtlasManager m_Instance = null;
        // Each atlas and its count of users
        private Dictionary<TextureAtlas, int> m_TextureAtlases = new Dictionary<TextureAtlas, int>();

        public static TextureAtlasManager Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new TextureAtlasManager();
                }
                return m_Instance;
            }
        }

        // Built once per texture RData.
        public TextureAtlas GetTextureAtlas(RData aAtlasRData, RData aTextureRData, bool aForceReload)
        {
            TextureAtlas textureAtlas = FindTextureAtlas(aTextureRData);
            if (textureAtlas == null)
            {
                textureAtlas = new TextureAtlas();
                textureAtlas.Load(aAtlasRData, aTextureRData);
                // A freshly loaded atlas needs no reload, so the force flag is cleared.
                aForceReload = false;
            }
            return GetTextureAtlas(textureAtlas, aForceReload);
        }

        public TextureAtlas GetTextureAtlas(TextureAtlas aTextureAtlas, bool aForceReload)
        {
            int count;
            // A missing key leaves count at 0, so a first get stores 1. After two gets and one
            // release the count is 1.
            m_TextureAtlases.TryGetValue(aTextureAtlas, out count);
            m_TextureAtlases[aTextureAtlas] = count + 1;

            // Reloads the shared atlas in place from the RData it was first loaded with, so every
            // holder of this object sees the new data.
            if (aForceReload)
            {
                aTextureAtlas.Load(aTextureAtlas.m_AtlasRData, aTextureAtlas.m_TextureRData);
            }
            return aTextureAtlas;
        }

        public void ReleaseTextureAtlas(RData aTextureRData)
        {
            ReleaseTextureAtlas(FindTextureAtlas(aTextureRData));
        }

        public void ReleaseTextureAtlas(TextureAtlas aTextureAtlas)
        {
            int count;
            // Releasing a null atlas, or one that is not counted, does nothing, so surplus
            // releases are ignored.
            if (aTextureAtlas != null && m_TextureAtlases.TryGetValue(aTextureAtlas, out count))
            {
                if (--count <= 0)
                {
                    m_TextureAtlases.Remove(aTextureAtlas);
                }
                else
                {
                    m_TextureAtlases[aTextureAtlas] = count;
                }
            }
        }

        private TextureAtlas FindTextureAtlas(RData aTextureRData)
        {
            // A linear search by texture RData. RData.Equals compares the folder, the name and the
            // type, so a new RData for the same texture still finds the atlas.
            foreach (var item in m_TextureAtlases)
            {
                if (Equals(item.Key.m_TextureRData, aTextureRData))
                {
                    return item.Key;
                }
            }
            return null;
        }
    }
}
