/*
 * Provides the shared test fixtures. A Scene writes an atlas, a texture file and animation files
 * into a fresh folder under Root, returns RData for them, and deletes the folder on Dispose. Iwa
 * serialises frames of Inst through the BigEndian writer into animation bytes, and Walk builds the
 * common moving-cell animation from it. Step, Frames, MeshOf, AssertXY and Log drive and inspect a
 * behaviour: they send Update with a fixed Time.deltaTime, read its mesh and capture console
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// The engine's statics (Time, Application, the managers) are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelmeZa.Tests
{
    // One instance of a frame: a cell (negative: attach point -index-1), a matrix and a colour
    // (null: the identity colour; else modulate r, g, b, a then add r, g, b).
    internal sealed class Inst
    {
        public short m_Cell;
        public float[] m_Mat;
        public byte[] m_Color;

        /// <summary>
        /// Without aMat, the matrix is the identity with translation (aX, aY); the drawing tests
        /// show that 100 translation units become 1 mesh unit.
        /// </summary>
        public Inst(short aCell, float aX, float aY, byte[] aColor = null, float[] aMat = null)
        {
            m_Cell = aCell;
            m_Mat = aMat ?? new float[] { 1, 0, 0, 1, aX, aY };
            m_Color = aColor;
        }
    }

    // Big-endian writer, the order of the .iwa and atlas exporters.
    internal sealed class BigEndian
    {
        public readonly List<byte> m_Bytes = new List<byte>();

        public BigEndian U8(int aValue) { m_Bytes.Add((byte)aValue); return this; }
        /// <summary>
        /// The high byte goes first, and each U8 keeps only the low 8 bits, so a negative value is
        /// written as its 16-bit two's complement, for example -4 as 0xFFFC.
        /// </summary>
        public BigEndian U16(int aValue) { return U8(aValue >> 8).U8(aValue); }
        public BigEndian U32(uint aValue) { return U16((int)(aValue >> 16)).U16((int)aValue); }
        public BigEndian F32(float aValue) { return U32(BitConverter.SingleToUInt32Bits(aValue)); }
        /// <summary>
        /// The length is written as a U16, then one byte per char, so only characters below 256 are
        /// written whole.
        /// </summary>
        public BigEndian Str(string aValue) { U16(aValue.Length); foreach (char c in aValue) U8(c); return this; }
    }

    // A folder of assets under the test Resources folder, named by a fresh id so that no cache is shared between tests.
    internal sealed class Scene : IDisposable
    {
        public const uint MAGIC = 0x41574946;
        /// <summary>
        /// Shared by every Scene in the process; each Scene works in its own m_Id subfolder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "multisprite-tests");
        public readonly string m_Id = Guid.NewGuid().ToString("N");
        public readonly RData m_Atlas;
        public readonly RData m_Texture;

        static Scene()
        {
            // Runs once, before the first Scene, so that RData paths, which begin with an m_Id,
            // are found under Root.
            Resources.Folders.Add(Root);
        }

        // Atlas 64x32: cell 0 plain 16x8 at (0, 0); cell 1 rotated 8x16 at (16, 0), offset (-4, -2).
        public Scene()
        {
            // Some tests turn isPlaying off; each Scene starts with it on.
            Application.isPlaying = true;
            // Atlas layout: the cell count, then for each cell x, y, width, height, a rotated flag
            // and the x, y offset. The offsets -4 and -2 are written as two's complement.
            BigEndian lAtlas = new BigEndian().U16(2);
            lAtlas.U16(0).U16(0).U16(16).U16(8).U8(0).U16(0).U16(0);
            lAtlas.U16(16).U16(0).U16(8).U16(16).U8(1).U16(-4).U16(-2);
            m_Atlas = Write("atlas", lAtlas.m_Bytes.ToArray(), typeof(TextAsset));
            // Only six 32-bit values, the last two being the 64 width and 32 height that the
            // drawing tests read back; no pixel data follows.
            BigEndian lPng = new BigEndian().U32(0x89504E47).U32(0x0D0A1A0A).U32(13).U32(0x49484452).U32(64).U32(32);
            // It has the same name as the atlas data, and Write tells the two apart by type: .png
            // against .bytes.
            m_Texture = Write("atlas", lPng.m_Bytes.ToArray(), typeof(Texture2D));
        }

        /// <summary>
        /// aRealFrames, aFooter and a version below 8 let the header, the footer and the trailing
        /// block differ from the defaults.
        /// </summary>
        public static byte[] Iwa(Inst[][] aFrames, int aVersion = 8, bool aShort = false, string[] aAttachPoints = null, int[] aTimes = null, int aRealFrames = -1, uint aFooter = MAGIC)
        {
            BigEndian lIwa = new BigEndian().U32(MAGIC).U16(aVersion).U8(aShort ? 1 : 0);
            // The first count is aRealFrames when given, else the frame count; the second is
            // always the number of frames actually written.
            lIwa.U32((uint)(aRealFrames < 0 ? aFrames.Length : aRealFrames)).U8(4).U32((uint)aFrames.Length);
            for (int f = 0; f < aFrames.Length; f++)
            {
                // Each frame's time defaults to its index, and four zero floats follow its
                // instance count.
                lIwa.U16(aTimes == null ? f : aTimes[f]).U16(aFrames[f].Length).F32(0).F32(0).F32(0).F32(0);
                foreach (Inst lInst in aFrames[f])
                {
                    lIwa.U16(lInst.m_Cell);
                    foreach (float lValue in lInst.m_Mat)
                    {
                        // With aShort, each matrix value is truncated to a short and takes two
                        // bytes instead of four.
                        if (aShort) lIwa.U16((short)lValue); else lIwa.F32(lValue);
                    }
                    // Flag 1 means no colour block follows; flag 0 is followed by the colour
                    // bytes.
                    lIwa.U8(lInst.m_Color == null ? 1 : 0);
                    foreach (byte lByte in lInst.m_Color ?? new byte[0]) lIwa.U8(lByte);
                }
            }
            aAttachPoints = aAttachPoints ?? new string[0];
            lIwa.U8(aAttachPoints.Length);
            for (int i = 0; i < aAttachPoints.Length; i++)
            {
                // Each attach point is written as its name and its index, then 8 and 4 times its
                // position counted from 1.
                lIwa.Str(aAttachPoints[i]).U16(i).U16(8 * (i + 1)).U16(4 * (i + 1));
            }
            // Version 8 and above appends one more block: a count of 1, the string "dynamic" and a
            // zero.
            if (aVersion >= 8)
            {
                lIwa.U16(1).Str("dynamic").U16(0);
            }
            return lIwa.U32(aFooter).m_Bytes.ToArray();
        }

        // Frame f: cell 0 one unit further right.
        public static byte[] Walk(int aFrames)
        {
            Inst[][] lFrames = new Inst[aFrames][];
            for (int f = 0; f < aFrames; f++)
            {
                // Frame f puts cell 0 at x 100 f, one mesh unit per frame, so Walk(3) gives x 0, 1
                // and 2.
                lFrames[f] = new[] { new Inst(0, 100 * f, 0) };
            }
            return Iwa(lFrames);
        }

        public RData Write(string aPathName, byte[] aBytes, Type aType)
        {
            // Textures go to .png and everything else to .bytes.
            string lFile = Path.Combine(Root, m_Id, aPathName + (aType == typeof(Texture2D) ? ".png" : ".bytes"));
            Directory.CreateDirectory(Path.GetDirectoryName(lFile));
            File.WriteAllBytes(lFile, aBytes);
            // The RData path is the folder relative to Root, with forward slashes. For example,
            // "anims/walk" gives the path m_Id + "/anims" and the name "walk".
            string lPath = Path.GetDirectoryName(Path.Combine(m_Id, aPathName)).Replace('\\', '/');
            return new RData(lPath, Path.GetFileName(aPathName), aType);
        }

        public RData Anim(string aPathName, byte[] aIwa)
        {
            return Write(aPathName, aIwa, typeof(TextAsset));
        }

        public MultiSpriteBehavior Create(RData aAnim, bool aPlayOnStart = true)
        {
            MultiSpriteBehavior lBehavior = new GameObject("sprite").AddComponent<MultiSpriteBehavior>();
            lBehavior.PlayOnStart = aPlayOnStart;
            // PlayOnStart is set before Init, and Create fails the test if Init returns false.
            Assert.True(lBehavior.Init(m_Atlas, m_Texture, aAnim));
            return lBehavior;
        }

        public static void Step(Component aComponent, float aDeltaTime = 0.25f)
        {
            // SendMessage delivers Update to every component on the GameObject, so one Step drives
            // both a sprite and an animator placed on it.
            Time.deltaTime = aDeltaTime;
            aComponent.gameObject.SendMessage("Update");
        }

        // The frames shown after each of aCount updates.
        public static int[] Frames(MultiSpriteBehavior aBehavior, int aCount)
        {
            int[] lFrames = new int[aCount];
            for (int i = 0; i < aCount; i++)
            {
                Step(aBehavior);
                lFrames[i] = aBehavior.GetCurrentFrame();
            }
            return lFrames;
        }

        public static Mesh MeshOf(Component aComponent)
        {
            return aComponent.GetComponent<MeshFilter>().mesh;
        }

        // x, y of aCount vertices from aStart.
        public static void AssertXY(Mesh aMesh, int aStart, params float[] aXY)
        {
            // Checks aXY.Length / 2 vertices from aStart, to 4 decimal places; an odd trailing
            // value is ignored.
            for (int i = 0; i < aXY.Length / 2; i++)
            {
                Assert.Equal(aXY[2 * i], aMesh.vertices[aStart + i].x, 4);
                Assert.Equal(aXY[2 * i + 1], aMesh.vertices[aStart + i].y, 4);
            }
        }

        public static string Log(Action aAction)
        {
            // Console.Out is restored in the finally block even if aAction throws; in that case
            // the exception propagates and nothing is returned.
            TextWriter lOut = Console.Out;
            StringWriter lLog = new StringWriter();
            Console.SetOut(lLog);
            try
            {
                aAction();
            }
            finally
            {
                Console.SetOut(lOut);
            }
            return lLog.ToString();
        }

        public void Dispose()
        {
            // Deletes the whole m_Id folder, including any files a test wrote there.
            Directory.Delete(Path.Combine(Root, m_Id), true);
        }
    }
}
