/*
 * Checks that a MultiSpriteBehavior builds its first frame's mesh as soon as it is initialised,
 * and that Play switches animations by name, by RData or by AnimInfo. The first test runs four
 * initialisation paths: Init with three RData, the inspector fields followed by Awake, Init with a
 * loaded TextureAtlas and an RData, and Init with a TextureAtlas and an AnimInfo. AssertDrawn
 * holds the one mesh and material expected for the two-cell frame from TwoCells, so every path
 * must produce exactly the same result.
 */
using System;
using UnityEngine;
using Xunit;

namespace BelmeZa.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// Seven bytes, read by the Inst rule: the first four modulate r, g, b, a and the last
        /// three are added. They give the half-transparent red vertex colour and the 0.2, 0.4, 0.6
        /// tangent checked in AssertDrawn (51 / 255 = 0.2).
        /// </summary>
        private static readonly byte[] Colored = { 255, 0, 0, 128, 51, 102, 153 };

        // Cell 0 (plain) at (1, 0) with its own colour; cell 1 (rotated) at (0, 1).
        private static byte[] TwoCells()
        {
            return Scene.Iwa(new[] { new[] { new Inst(0, 100, 0, Colored), new Inst(1, 0, 100) } });
        }

        private static void AssertDrawn(MultiSpriteBehavior aSprite)
        {
            Mesh lMesh = Scene.MeshOf(aSprite);
            // Vertices are in units of 100. Cell 0's 16x8 pixels at (100, 0) span x 1 to 1.16 and
            // y 0 to 0.08. Rotated cell 1 at (0, 100) is 8 wide and 16 tall and is shifted by its
            // (-4, -2) offset, so it spans x -0.04 to 0.04 and y 0.98 to 1.14.
            Scene.AssertXY(lMesh, 0, 1, 0, 1.16f, 0, 1, 0.08f, 1.16f, 0.08f, -0.04f, 0.98f, 0.04f, 0.98f, -0.04f, 1.14f, 0.04f, 1.14f);
            // On the 64x32 texture cell 0 covers u 0 to 0.25 and v 0.75 to 1. Cell 1's four uvs
            // come in a turned order and cover u 0.25 to 0.5 over the same rows.
            Assert.Equal(new[] { new Vector2(0, 0.75f), new Vector2(0.25f, 0.75f), new Vector2(0, 1), new Vector2(0.25f, 1),
                new Vector2(0.25f, 1), new Vector2(0.25f, 0.75f), new Vector2(0.5f, 1), new Vector2(0.5f, 0.75f) }, lMesh.uv);
            // Only cell 0's instance carries a colour block; the instance without one gets opaque
            // white and a zero tangent.
            Color32 lWhite = new Color32(255, 255, 255, 255), lRed = new Color32(255, 0, 0, 128);
            Assert.Equal(new[] { lRed, lRed, lRed, lRed, lWhite, lWhite, lWhite, lWhite }, lMesh.colors32);
            Assert.Equal(new Vector4(0.2f, 0.4f, 0.6f, 0), lMesh.tangents[0]);
            Assert.Equal(Vector4.zero, lMesh.tangents[4]);
            Assert.Equal(1, lMesh.subMeshCount);
            // Two triangles per quad, with the second quad's indices offset by its four vertices,
            // all in the one submesh drawn with the single material.
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 3, 4, 5, 6, 6, 5, 7 }, lMesh.GetTriangles(0));
            Material lMaterial = Assert.Single(aSprite.GetComponent<MeshRenderer>().sharedMaterials);
            Assert.Equal("Sprites/Default", lMaterial.shader.name);
            // 64 is the width written into the Scene's texture file.
            Assert.Equal(64, lMaterial.mainTexture.width);
        }

        [Fact]
        public void EachInitDrawsTheFirstFrameAtOnceWhenNotPlayingOnStart()
        {
            using (Scene lScene = new Scene())
            {
                RData lAnim = lScene.Anim("anims/cells", TwoCells());
                // First path: Init with the atlas, texture and animation RData.
                AssertDrawn(lScene.Create(lAnim, false));

                // The inspector path: the three RData set, then Awake.
                MultiSpriteBehavior lSprite = new GameObject("inspector").AddComponent<MultiSpriteBehavior>();
                lSprite.AtlasRData = lScene.m_Atlas;
                lSprite.AtlasTextureRData = lScene.m_Texture;
                lSprite.AnimRData = lAnim;
                // Awake runs while Application.isPlaying is false; the flag then goes back to
                // true, as the Scene constructor set it.
                Application.isPlaying = false;
                lSprite.gameObject.SendMessage("Awake");
                Application.isPlaying = true;
                AssertDrawn(lSprite);

                TextureAtlas lAtlas = new TextureAtlas();
                lAtlas.Load(lScene.m_Atlas, lScene.m_Texture);
                lSprite = new GameObject("atlas and RData").AddComponent<MultiSpriteBehavior>();
                lSprite.PlayOnStart = false;
                // Init from an already loaded TextureAtlas.
                Assert.True(lSprite.Init(lAtlas, lAnim));
                AssertDrawn(lSprite);
                // A null animation RData makes Init return false.
                Assert.False(lSprite.Init(lAtlas, (RData)null));

                // Last path: an AnimInfo loaded straight from the bytes.
                AnimInfo lAnimInfo = new AnimInfo();
                lAnimInfo.Load(TwoCells());
                lSprite = new GameObject("atlas and AnimInfo").AddComponent<MultiSpriteBehavior>();
                lSprite.PlayOnStart = false;
                Assert.True(lSprite.Init(lAtlas, lAnimInfo));
                AssertDrawn(lSprite);
            }
        }

        [Fact]
        public void PlayByNameRDataOrAnimInfoSwitchesTheAnimation()
        {
            using (Scene lScene = new Scene())
            {
                RData lWalk = lScene.Anim("anims/walk", Scene.Walk(4));
                RData lRun = lScene.Anim("anims/run", Scene.Iwa(new[] { new[] { new Inst(0, 0, 300) }, new[] { new Inst(0, 0, 400) } }));
                MultiSpriteBehavior lSprite = lScene.Create(lWalk, false);
                RData lFound;
                // Taking and at once releasing the walk AnimInfo keeps a reference to check after
                // the switch, while leaving its use count where the sprite put it.
                AnimInfo lWalkInfo = AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound);
                AnimInfoManager.Instance.ReleaseAnimInfo(lWalkInfo);

                // Run is written in the same anims folder as walk, where the name is looked up.
                lSprite.Play("run", AnimationController.PlayMode.PLAYMODE_LOOP);
                Scene.Step(lSprite);
                // The animation played before is released: its last user, it is unloaded.
                Assert.Null(lWalkInfo.m_FramePool);
                Assert.Equal(lRun, lSprite.AnimRData);
                Assert.Equal(2, lSprite.GetFrameCount());
                // One vertex is checked: run's frame 0 puts cell 0 at (0, 300), so y is 3.
                Scene.AssertXY(Scene.MeshOf(lSprite), 0, 0, 3);

                lSprite.Play(lWalk, AnimationController.PlayMode.PLAYMODE_LOOP);
                // Two updates reach frame 1, whose cell sits at x 1.
                Assert.Equal(new[] { 0, 1 }, Scene.Frames(lSprite, 2));
                Assert.Equal(lWalk, lSprite.AnimRData);
                Scene.AssertXY(Scene.MeshOf(lSprite), 0, 1, 0);

                lSprite.Play(LoadAnimInfo(TwoCells()), AnimationController.PlayMode.PLAYMODE_LOOP);
                Scene.Step(lSprite);
                Assert.Equal(1, lSprite.GetFrameCount());
                // TwoCells has one frame of two instances, so the mesh holds two quads of four
                // vertices each.
                Assert.Equal(2, Scene.MeshOf(lSprite).vertices.Length / 4);

                // Without an animation folder (Init with an AnimInfo) a name cannot be played.
                TextureAtlas lAtlas = new TextureAtlas();
                lAtlas.Load(lScene.m_Atlas, lScene.m_Texture);
                lSprite.Init(lAtlas, LoadAnimInfo(TwoCells()));
                // Record.Exception absorbs a throw, if there is one, so the test depends only on
                // the message written to the console, which Scene.Log captures.
                string lLog = Scene.Log(() => Record.Exception(() => lSprite.Play("run", AnimationController.PlayMode.PLAYMODE_LOOP)));
                Assert.Contains("You cannot use AnimName if you didn't set the AnimPath", lLog);
            }
        }

        /// <summary>
        /// Builds an AnimInfo from raw bytes with no RData, so it has no animation folder.
        /// </summary>
        private static AnimInfo LoadAnimInfo(byte[] aIwa)
        {
            AnimInfo lAnimInfo = new AnimInfo();
            lAnimInfo.Load(aIwa);
            return lAnimInfo;
        }
    }
}
