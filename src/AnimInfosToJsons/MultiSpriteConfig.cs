/*
 * Unity ScriptableObject asset holding settings: a default shader, a resolution flag, pixels per
 * unit and two sizing flags.
 */
using UnityEngine;

namespace BelmeZa
{
    public class MultiSpriteConfig : ScriptableObject
    {
        public Shader m_DefaultShader;
        public bool m_UseScreenResolution;
        public float m_PixelPerUnit = 100.0f;
        public bool m_ForcePowerOfTwo = true;
        public bool m_ForceSquare = true;
    }
}
