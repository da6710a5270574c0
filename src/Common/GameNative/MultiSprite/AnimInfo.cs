/*
 * Parses a binary sprite animation into per-frame lists of placed instances, each with an affine
 * transform, colors and a cell or attach-point reference. It also reads a table of named attach
 * points. While reading, it builds one keyframe per frame in m_FramePool and links them into a
 * left/right chain that hangs off curve 0; AnimationController walks that chain. After parsing,
 * Load converts every transform from pixels to units. The lists are usable only between Load and
 * Unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using AllalorTools.IO;
using BelmeZa.Logging;

namespace BelmeZa
{
    public class AnimInfo
    {
        public enum Interpolation
        {
            INTERPOLATION_NONE      = 0,
            INTERPOLATION_LINEAR    = 1,
            INTERPOLATION_QUADRATIC = 2,
            INTERPOLATION_CUBIC     = 3
        }

        public enum DataType
        {
            DATATYPE_UI32   = 0,
            DATATYPE_1FLOAT = 1,
            DATATYPE_COLOR  = 2,
            DATATYPE_MATRIX = 3
        }

        // An AnimCurve represents a "track" in the animation. id est "Translation", "Scale", "animation"
        public class AnimCurve
        {
            public DataType         m_Type;
            public Interpolation    m_Interpolation;
            public CurveUsage       m_Usage;
            // Represent the first KeyFrame of the track, see "KeyFrame.m_KeyR"
            public ushort           m_KeyFrameHorizontalHead;
            public bool             m_Active;

            public AnimCurve()
            {
                m_Type                      = DataType.DATATYPE_UI32;
                m_Interpolation             = Interpolation.INTERPOLATION_NONE;
                m_Usage                     = CurveUsage.GENERIC;
                m_KeyFrameHorizontalHead    = NULL_KEY;
                m_Active                    = true;
            }
        }

        public class CellIndex
        {
            public bool m_IsAttachPoint;

            // When m_IsAttachPoint = false m_CellIndex is the true animIndex
            // When m_IsAttachPoint = true, m_CellIndex encode the attachpoint informations.
            public short m_CellIndex;
        }

        public class FrameData
        {
            /// <summary>
            /// Index of the matching entry in m_MatrixAnimationFrameVec; the loader sets it equal
            /// to the keyframe's own position in the pool.
            /// </summary>
            public uint m_Index;
            public float[] m_ControlPoint = new float[4]; // pos0 , ctrl0, ctrl1, pos1
            
            public FrameData()
                : this(0)
            { }

            public FrameData(uint aIndex)
            {
                m_Index = aIndex;
            }
        }

        // KeyFrame exists to associate a "Time" (m_Time) to an experience (m_Data), to an AnimCurve
        public class KeyFrame
        {
            public float m_Time;
            public ushort m_CurveIndex;

            /// <summary>
            /// Pool indices of the previous and next keyframe on the same curve, with NULL_KEY
            /// marking either end of the chain.
            /// </summary>
            public ushort m_KeyLeft;
            public ushort m_KeyRight;

            public bool m_Active;
            public FrameData m_Data;

            public KeyFrame()
            {
                m_Time          = 0;
                m_CurveIndex    = 0;
                m_KeyLeft       = NULL_KEY;
                m_KeyRight      = NULL_KEY;
                m_Active        = true;
                m_Data          = new FrameData();
            }
        }

        public class MatrixAnimationFrame
        {
            public CellIndex m_CellIdx = new CellIndex();
            /// <summary>
            /// Raw transform as read from the file, stored as two axis entries per row followed by
            /// the translation (a, b, c, d, tx, ty). ApplyScale fills m_ScaledMat from it in the
            /// same six-entry layout.
            /// </summary>
            public float[] m_Mat = new float[] { 0, 0, 0, 0, 0, 0 };
            public float[] m_ScaledMat = new float[] { 0, 0, 0, 0, 0, 0 };
            public Color m_ColorAdd = new Color();
            public Color32 m_ColorModulate = new Color32();
        }

        public class MatrixAnimationFrameArray
        {
            public uint m_InstanceCount;
            public float[] m_MinMax = new float[] { 0, 0, 0, 0 }; // AABB info
            public List<MatrixAnimationFrame> m_Frames;
        }

        public enum CurveUsage
        {
            GENERIC         = 0,
            CELL_ANIMATION  = 1,
            TRANSLATION_X   = 2,
            TRANSLATION_Y   = 3,
            ROTATION        = 4,
            ANCHOR_X        = 5,
            ANCHOR_Y        = 6,
            SCALE           = 7,
            SCALE_X         = 8,
            SCALE_Y         = 9,
            COLOR           = 10,
            SKEW_X          = 11,
            SKEW_Y          = 12
        }

        /// <summary>
        /// Equals ushort.MaxValue, so valid pool indices run from 0 to 65534.
        /// </summary>
        public const ushort NULL_KEY = 65535;
        /// <summary>
        /// Attach point names of this length or longer are cut to 255 characters when read.
        /// </summary>
        private const ushort ATTACH_POINT_NAME_LIMIT = 256;

        static TaggedLogger m_Logger = TaggedLogger.Get(typeof(AnimInfo).ToString());
        public float m_AnimLen;
        public List<MatrixAnimationFrameArray> m_MatrixAnimationFrameVec;
        public List<KeyFrame> m_FramePool;
        public uint m_FrameCount;
        /// <summary>
        /// Overwritten for every instance read, so after loading it holds the flag of the last
        /// instance in the file.
        /// </summary>
        public byte m_IsIdentityColor;

        // Attach point
        public float[] m_AnimationGlobalMinMax = new float[] { 0, 0, 0, 0 }; // Animation AABB info
        /// <summary>
        /// These two dictionaries map in opposite directions. m_AttachPointOffset is filled in the
        /// same order, one entry per attach point.
        /// </summary>
        public Dictionary<string, short> m_AttachPointIndex = new Dictionary<string, short>();
        public Dictionary<short, string> m_AttachPointIndex_Inverse = new Dictionary<short, string>();
        public List<Vector2> m_AttachPointOffset = new List<Vector2>();
        public List<AnimCurve> m_AnimCurves;

        private byte m_UseShortMatrixByte;
        private uint m_RealFrameCount; // in iw4 Value can exceed m_FrameCount
        private byte m_FPS;

        /// <summary>
        /// Expects the RData target to be a TextAsset and throws if the cast yields null.
        /// </summary>
        public void Load(RData aAnimRData)
        {
            TextAsset lAnimTextAsset = (TextAsset)aAnimRData.target;
            if (lAnimTextAsset == null)
            {
                throw new Exception("AnimInfo not found: " + aAnimRData);
            }
            Load(lAnimTextAsset.bytes);
        }

        /// <summary>
        /// Parsing must come before ApplyScale, because scaling rewrites every instance that
        /// LoadIwa created.
        /// </summary>
        public void Load(byte[] aAnimation)
        {
            if (aAnimation == null || aAnimation.Length == 0)
            {
                throw new Exception("Animations data is empty");
            }
            
            LoadIwa(aAnimation);
            ApplyScale();
        }


        /// <summary>
        /// Reads fields in a fixed order: header, version, matrix encoding flag, frame count for
        /// the length, fps, stored frame count, the frames themselves, attach points, an optional
        /// version-8 block and a footer. Every field is read sequentially, so this order is the
        /// file layout.
        /// </summary>
        private void LoadIwa(byte[] aBytes)
        {
            using (MemoryStream ms = new MemoryStream(aBytes))
            {
                using (EndianBinaryReader br = new EndianBinaryReader(ms))
                {
                    {
                        // m_AnimCurve[0] will always represent frames dispatching
                        // Create m_AnimCurve[0]
                        m_AnimCurves = new List<AnimCurve>(1);
                        // Curve 0 is created before any field is read; every keyframe built below
                        // points to it through m_CurveIndex 0.
                        m_AnimCurves.Add(new AnimCurve());
                        m_AnimCurves[0].m_Interpolation = Interpolation.INTERPOLATION_NONE;
                        m_AnimCurves[0].m_Type = DataType.DATATYPE_MATRIX;
                        m_AnimCurves[0].m_Usage = CurveUsage.CELL_ANIMATION;

                        // Magic value; a mismatch here throws, while the same value at the end
                        // only logs a warning.
                        uint lMagicHeader = br.ReadUInt32();
                        if (lMagicHeader != 1096239430) // IWAS
                        {
                            throw new Exception("Wrong file format or wrong endian.");
                        }
                        ushort Version = br.ReadUInt16();
                        if (Version < 7 || Version > 8)
                        {
                            throw new Exception($"This implementation can only read iwa version between 7 and 8, but file is: {Version}.");
                        }

                        bool lUseShortMatrix = false;
                        m_UseShortMatrixByte = br.ReadByte();
                        // Only the value 1 selects the compact 16-bit matrix encoding.
                        lUseShortMatrix = m_UseShortMatrixByte == 1;

                        m_RealFrameCount = br.ReadUInt32();

                        m_FPS = br.ReadByte();
                        // This is float division, so a zero fps byte yields infinity rather than
                        // throwing. Example: 50 frames at 25 fps give m_AnimLen = 2 seconds.
                        float lFPS_toFloat = 1.0f / m_FPS;

                        // Compute Real anim length base on frame count and fps
                        m_AnimLen = m_RealFrameCount * lFPS_toFloat;

                        // The number of frame records actually stored, which can differ from
                        // m_RealFrameCount used for the length.
                        m_FrameCount = br.ReadUInt32();
                        if (m_FrameCount == 0)
                        {
                            throw new Exception("No Frame !");
                        }

                        m_MatrixAnimationFrameVec = new List<MatrixAnimationFrameArray>(Convert.ToInt32(m_FrameCount));
                        ushort lPrevPool = NULL_KEY;

                        m_FramePool = new List<KeyFrame>(m_MatrixAnimationFrameVec.Count);
                        m_AnimationGlobalMinMax = new float[] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };

                        for (int i = 0; i < m_FrameCount; i++)
                        {
                            // The stored value is a frame number converted to seconds below.
                            // Example: frame 10 at 25 fps gives a time of 0.4.
                            uint lFrameTime = br.ReadUInt16();

                            m_MatrixAnimationFrameVec.Add(new MatrixAnimationFrameArray());
                            MatrixAnimationFrameArray lFrameVec = m_MatrixAnimationFrameVec[i];

                            ushort lInstanceCount = br.ReadUInt16();
                            lFrameVec.m_InstanceCount = lInstanceCount;

                            for (int j = 0; j < 4; j++)
                                lFrameVec.m_MinMax[j] = br.ReadSingle();
                            // Update Global BBox info
                            m_AnimationGlobalMinMax[0] = Math.Min(lFrameVec.m_MinMax[0], m_AnimationGlobalMinMax[0]);
                            m_AnimationGlobalMinMax[1] = Math.Min(lFrameVec.m_MinMax[1], m_AnimationGlobalMinMax[1]);
                            m_AnimationGlobalMinMax[2] = Math.Max(lFrameVec.m_MinMax[2], m_AnimationGlobalMinMax[2]);
                            m_AnimationGlobalMinMax[3] = Math.Max(lFrameVec.m_MinMax[3], m_AnimationGlobalMinMax[3]);

                            List<MatrixAnimationFrame> matrixAnimationFrames = lFrameVec.m_Frames = new List<MatrixAnimationFrame>(Convert.ToInt32(lFrameVec.m_InstanceCount));
                            // Convert.ToUInt16 throws OverflowException if the frame index passes
                            // 65535.
                            ushort lFramePoolId = Convert.ToUInt16(i);
                            m_FramePool.Add(new KeyFrame());
                            KeyFrame framePool = m_FramePool[lFramePoolId];
                            framePool.m_Time = lFrameTime * lFPS_toFloat;
                            framePool.m_CurveIndex = 0; // We use curve[0] for frame management

                            // For each instance in this frame
                            for (int j = 0; j < lFrameVec.m_InstanceCount; j++)
                            {
                                matrixAnimationFrames.Add(new MatrixAnimationFrame());
                                MatrixAnimationFrame lInstance = matrixAnimationFrames[j];

                                short lIdx = br.ReadInt16();
                                // A negative raw index marks an attach point, stored as -raw-1:
                                // raw -1 becomes 0 and raw -3 becomes 2. Non-negative values are
                                // cell indices kept as is.
                                lInstance.m_CellIdx.m_IsAttachPoint = lIdx < 0;

                                if (lInstance.m_CellIdx.m_IsAttachPoint)
                                {
                                    lInstance.m_CellIdx.m_CellIndex = Convert.ToInt16(-lIdx - 1);
                                }
                                else
                                {
                                    lInstance.m_CellIdx.m_CellIndex = lIdx;
                                }

                                // In compact form the four axis entries are fixed-point with 11
                                // fractional bits (raw 2048 becomes 1.0, raw 1024 becomes 0.5),
                                // and the translation is a whole number of pixels.
                                if (lUseShortMatrix)
                                {
                                    short[] lShortMatrix = new short[6];
                                    for (int k = 0; k < 6; k++)
                                    {
                                        lShortMatrix[k] = br.ReadInt16();
                                    }

                                    for (int k = 0; k < 4; k++)
                                    {
                                        lInstance.m_Mat[k] = lShortMatrix[k] * (1f / 2048f);
                                    }

                                    lInstance.m_Mat[4] = lShortMatrix[4];
                                    lInstance.m_Mat[5] = lShortMatrix[5];
                                }
                                else
                                {
                                    for (int k = 0; k < 6; k++)
                                    {
                                        lInstance.m_Mat[k] = br.ReadSingle();
                                    }
                                }

                                // An identity flag of 1 keeps these defaults, white modulation and
                                // zero additive color, and reads no color bytes.
                                lInstance.m_ColorModulate = Color.white;
                                lInstance.m_ColorAdd = Color.clear;
                                m_IsIdentityColor = br.ReadByte();
                                if (m_IsIdentityColor != 1)
                                {
                                    lInstance.m_ColorModulate.r = br.ReadByte();
                                    lInstance.m_ColorModulate.g = br.ReadByte();
                                    lInstance.m_ColorModulate.b = br.ReadByte();
                                    lInstance.m_ColorModulate.a = br.ReadByte();

                                    // Additive channels are scaled to 0..1 (for example 255
                                    // becomes 1.0), and their alpha is always 0.
                                    lInstance.m_ColorAdd.r = br.ReadByte() / 255f;
                                    lInstance.m_ColorAdd.g = br.ReadByte() / 255f;
                                    lInstance.m_ColorAdd.b = br.ReadByte() / 255f;
                                    lInstance.m_ColorAdd.a = 0;
                                }
                            }

                            // Link to keyframe horizontal
                            framePool.m_Data.m_Index = Convert.ToUInt32(i);

                            if (i == 0) // First one
                            {
                                m_AnimCurves[0].m_KeyFrameHorizontalHead = lFramePoolId;
                            }

                            // Doubly links the new keyframe to the previous one, so curve 0 ends
                            // up as a chain ordered by frame number from the head set above.
                            framePool.m_KeyLeft = lPrevPool;
                            if (lPrevPool != NULL_KEY)
                            {
                                m_FramePool[lPrevPool].m_KeyRight = lFramePoolId;
                            }
                            lPrevPool = lFramePoolId;
                        }

                        // -------------- Attach Point -----------------------
                        byte lNumberOfAttachPoint = br.ReadByte();
                        m_AttachPointIndex = new Dictionary<string, short>();
                        m_AttachPointIndex_Inverse = new Dictionary<short, string>();
                        m_AttachPointOffset = new List<Vector2>();
                        for (byte k = 0; k < lNumberOfAttachPoint; k++)
                        {
                            ushort lStrLen = br.ReadUInt16();
                            // The clamp keeps ReadChars at no more than 255 characters for any
                            // declared length.
                            lStrLen = lStrLen >= ATTACH_POINT_NAME_LIMIT ? Convert.ToUInt16(255) : lStrLen;
                            char[] lCharStr = br.ReadChars(lStrLen);
                            short lIndex = br.ReadInt16();
                            // Dictionary.Add throws ArgumentException if a name or an index
                            // repeats.
                            m_AttachPointIndex.Add(new String(lCharStr), lIndex);
                            m_AttachPointIndex_Inverse.Add(lIndex, new String(lCharStr));
                            short lOffsetX = br.ReadInt16();
                            short lOffsetY = br.ReadInt16();
                            m_AttachPointOffset.Add(new Vector2(lOffsetX, lOffsetY));
                        }
                        if (Version >= 8)
                        {
                            // Version 8 adds a list of name/type pairs, which is read through here
                            // so that the footer read comes after it.
                            ushort lDynAttachPointInfoSize = br.ReadUInt16();
                            for (int i = 0; i < lDynAttachPointInfoSize; i++)
                            {
                                string lName = br.ReadString();
                                ushort lType = br.ReadUInt16();
                            }
                        }
                        // A footer mismatch only logs a warning; the data already read is kept.
                        uint lMagicFooter = br.ReadUInt32();
                        if (lMagicFooter != 1096239430) // IWAS
                        {
                            m_Logger.LogWarning("Using old iwa format file, could result in animation error !");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After this call the lookup methods below dereference null dictionaries, so call Load
        /// again before using them.
        /// </summary>
        public void Unload()
        {
            m_MatrixAnimationFrameVec = null;
            m_FramePool = null;
            if (m_AnimationGlobalMinMax != null)
                m_AnimationGlobalMinMax = null;
            m_AnimCurves = null;
            m_AttachPointIndex = null;
            m_AttachPointIndex_Inverse = null;
            m_AttachPointOffset = null;
        }

        /// <summary>
        /// Returns -1 when the name is unknown.
        /// </summary>
        public short GetAttachPointIndex(string aAttachName)
        {
            short value;
            if (m_AttachPointIndex.TryGetValue(aAttachName, out value))
                return value;
            return -1;
        }

        public string GetAttachPointName(short aIndex)
        {
            string value;
            if (m_AttachPointIndex_Inverse.TryGetValue(aIndex, out value))
                return value;
            return null;
        }

        private void ApplyScale()
        {
            // A non-positive pixels-per-unit setting falls back to 0.001, giving f = 1000.
            // Example: 100 pixels per unit gives f = 0.01.
            float pixelUnit = MultiSprite.GetConfig().m_PixelPerUnit > 0 ? MultiSprite.GetConfig().m_PixelPerUnit : 0.001f;
            float f = 1f / pixelUnit;

            // In order to reduce garbage collection use local allocation that will not use heap.
            MultiSpriteMat3x3 matrixAnimationHomogenous_Local = default(MultiSpriteMat3x3);
            // Entries 0 and 4 are set to f below to form the pixel-to-unit scale.
            MultiSpriteMat3x3 homogenousTransformToUnityIdentity = MultiSpriteMat3x3.Identity;

            MultiSpriteMat3x3 scaledMatrixAnimationHomogenous_Local;

            homogenousTransformToUnityIdentity[0] = f;
            homogenousTransformToUnityIdentity[4] = f;

            foreach (MatrixAnimationFrameArray frame in m_MatrixAnimationFrameVec)
            {
                foreach (MatrixAnimationFrame instance in frame.m_Frames)
                {
                    // Expands the six stored values into a 3×3 homogeneous matrix with the
                    // translation in entries 6 and 7, so the library multiply can be used.
                    matrixAnimationHomogenous_Local[0] = instance.m_Mat[0];
                    matrixAnimationHomogenous_Local[1] = instance.m_Mat[1];
                    matrixAnimationHomogenous_Local[2] = 0;

                    matrixAnimationHomogenous_Local[3] = instance.m_Mat[2];
                    matrixAnimationHomogenous_Local[4] = instance.m_Mat[3];
                    matrixAnimationHomogenous_Local[5] = 0;

                    matrixAnimationHomogenous_Local[6] = instance.m_Mat[4];
                    matrixAnimationHomogenous_Local[7] = instance.m_Mat[5];
                    matrixAnimationHomogenous_Local[8] = 1;

                    scaledMatrixAnimationHomogenous_Local = MultiSpriteMat3x3.Multiply(homogenousTransformToUnityIdentity, matrixAnimationHomogenous_Local);

                    // Only entries 0, 1, 3, 4, 6 and 7 of the result are kept, packed back into
                    // the six-entry layout; the constant third column is dropped.
                    instance.m_ScaledMat[0] = scaledMatrixAnimationHomogenous_Local[0];
                    instance.m_ScaledMat[1] = scaledMatrixAnimationHomogenous_Local[1];
                    instance.m_ScaledMat[2] = scaledMatrixAnimationHomogenous_Local[3];
                    instance.m_ScaledMat[3] = scaledMatrixAnimationHomogenous_Local[4];
                    instance.m_ScaledMat[4] = scaledMatrixAnimationHomogenous_Local[6];
                    instance.m_ScaledMat[5] = scaledMatrixAnimationHomogenous_Local[7];
                }
            }
        }
    }
}
