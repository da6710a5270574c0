/*
 * Checks what AnimInfo.Load reads from iwa bytes built by Scene.Iwa: key times, each instance's
 * cell or attach point index, its matrices and colours, and the attach point names and offsets. It
 * also checks the exception text for each kind of bad input. An Inst's first number of 0 or more
 * is a cell index, while -1 is attach point 0 and -2 is attach point 1.
 */
using System;
using UnityEngine;
using Xunit;

namespace BelmeZa.Tests
{
    public class AnimInfoTests
    {
        /// <summary>
        /// Seven colour bytes: the first four come back as the modulate colour, and the last three,
        /// divided by 255, as the add colour, so 51, 102, 153 give 0.2, 0.4, 0.6 with alpha 0.
        /// </summary>
        private static readonly byte[] Colored = { 10, 20, 30, 40, 51, 102, 153 };

        [Fact]
        public void Load_ReadsFramesInstancesColoursAndAttachPoints_ScaledByPixelsPerUnit()
        {
            using (Scene lScene = new Scene())
            {
                Inst[][] lFrames =
                {
                    new[] { new Inst(1, 0, 0, Colored, new float[] { 2, 0, 0, 3, 50, -100 }), new Inst(-1, 0, 0) },
                    new[] { new Inst(0, 0, 0) }
                };
                AnimInfo lAnim = new AnimInfo();
                // Key times 0 and 3 over 4 real frames are expected as 0 and 0.75, and the
                // animation length as 1.
                lAnim.Load(lScene.Anim("anims/walk", Scene.Iwa(lFrames, aAttachPoints: new[] { "arm" }, aTimes: new[] { 0, 3 }, aRealFrames: 4)));

                Assert.Equal(2u, lAnim.m_FrameCount);
                Assert.Equal(1.0f, lAnim.m_AnimLen);
                Assert.Equal(new[] { 0.0f, 0.75f }, lAnim.m_FramePool.ConvertAll(lKey => lKey.m_Time));
                Assert.Equal(2u, lAnim.m_MatrixAnimationFrameVec[0].m_InstanceCount);

                AnimInfo.MatrixAnimationFrame lCell = lAnim.m_MatrixAnimationFrameVec[0].m_Frames[0];
                Assert.False(lCell.m_CellIdx.m_IsAttachPoint);
                Assert.Equal(1, lCell.m_CellIdx.m_CellIndex);
                Assert.Equal(new float[] { 2, 0, 0, 3, 50, -100 }, lCell.m_Mat);
                // Every matrix entry, the translation too, is divided by 100 pixels per unit: 2
                // gives 0.02, 50 gives 0.5 and -100 gives -1. Only 5 decimals are compared because
                // these quotients are not exact floats.
                float[] lScaled = { 0.02f, 0, 0, 0.03f, 0.5f, -1f };
                for (int i = 0; i < 6; i++)
                {
                    Assert.Equal(lScaled[i], lCell.m_ScaledMat[i], 5);
                }
                Assert.Equal(new Color32(10, 20, 30, 40), lCell.m_ColorModulate);
                Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 0.0f), lCell.m_ColorAdd);

                AnimInfo.MatrixAnimationFrame lAttach = lAnim.m_MatrixAnimationFrameVec[0].m_Frames[1];
                Assert.True(lAttach.m_CellIdx.m_IsAttachPoint);
                Assert.Equal(0, lAttach.m_CellIdx.m_CellIndex);
                Assert.Equal(0, lAnim.GetAttachPointIndex("arm"));
                Assert.Equal("arm", lAnim.GetAttachPointName(0));
                Assert.Equal(-1, lAnim.GetAttachPointIndex("leg"));
                Assert.Equal(new Vector2(8, 4), lAnim.m_AttachPointOffset[0]);
            }
        }

        [Fact]
        public void Load_Version7ShortMatricesAndIdentityColour()
        {
            Inst[][] lFrames = { new[] { new Inst(-2, 0, 0, null, new float[] { 1024, 0, 0, 2048, 30, -40 }) } };
            string[] lAttachPoints = { "arm", "hat" };
            AnimInfo lAnim = new AnimInfo();
            string lLog = Scene.Log(() => lAnim.Load(Scene.Iwa(lFrames, 7, true, lAttachPoints)));

            AnimInfo.MatrixAnimationFrame lInstance = lAnim.m_MatrixAnimationFrameVec[0].m_Frames[0];
            // In this version 7 file the four linear entries come back divided by 2048, so 1024
            // gives 0.5 and 2048 gives 1, while the translation 30, -40 is kept; an instance with
            // no colour bytes gets white modulate and clear add.
            Assert.Equal(new float[] { 0.5f, 0, 0, 1, 30, -40 }, lInstance.m_Mat);
            Assert.Equal(new Color32(255, 255, 255, 255), lInstance.m_ColorModulate);
            Assert.Equal(Color.clear, lInstance.m_ColorAdd);
            Assert.True(lInstance.m_CellIdx.m_IsAttachPoint);
            Assert.Equal(1, lInstance.m_CellIdx.m_CellIndex);
            Assert.Equal("hat", lAnim.GetAttachPointName(1));
            // Version 7 has no dynamic attach point list: the footer follows the attach points.
            Assert.Equal("", lLog);

            // With a footer of 0 the same load logs the old-format warning instead of staying
            // silent.
            lLog = Scene.Log(() => new AnimInfo().Load(Scene.Iwa(lFrames, 7, true, lAttachPoints, aFooter: 0)));
            Assert.Contains("Using old iwa format file", lLog);
        }

        [Fact]
        public void Load_ThrowsTheMessagesOfTheCode()
        {
            Inst[][] lFrames = { new[] { new Inst(0, 0, 0) } };
            byte[] lWrongMagic = Scene.Iwa(lFrames);
            lWrongMagic[0] = 0;

            // The cast picks the byte-array overload of Load; null and an empty array are expected
            // to give the same message.
            Assert.Equal("Animations data is empty", Assert.Throws<Exception>(() => new AnimInfo().Load((byte[])null)).Message);
            Assert.Equal("Animations data is empty", Assert.Throws<Exception>(() => new AnimInfo().Load(new byte[0])).Message);
            Assert.Equal("Wrong file format or wrong endian.", Assert.Throws<Exception>(() => new AnimInfo().Load(lWrongMagic)).Message);
            Assert.Equal("This implementation can only read iwa version between 7 and 8, but file is: 6.", Assert.Throws<Exception>(() => new AnimInfo().Load(Scene.Iwa(lFrames, 6))).Message);
            Assert.Equal("This implementation can only read iwa version between 7 and 8, but file is: 9.", Assert.Throws<Exception>(() => new AnimInfo().Load(Scene.Iwa(lFrames, 9))).Message);
            Assert.Equal("No Frame !", Assert.Throws<Exception>(() => new AnimInfo().Load(Scene.Iwa(new Inst[0][]))).Message);
            // A missing asset gives "AnimInfo not found:" followed by the asset as folder/name.
            Assert.Equal("AnimInfo not found: anims/none", Assert.Throws<Exception>(() => new AnimInfo().Load(new RData("anims", "none", typeof(TextAsset)))).Message);
        }
    }
}
