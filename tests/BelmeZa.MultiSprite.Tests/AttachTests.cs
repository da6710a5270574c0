/*
 * Attaches an animated sprite, a plain Sprite and a GameObject (by the path "arm/hand") to a
 * MultiSpriteBehavior, then checks the mesh vertices, colours and submeshes and the GameObject's
 * transform after each Scene.Step. It also drives the per-path playback calls on the attached
 * sprite, the false results and log lines for unknown paths, and which colour wins. Pixel
 * positions are divided by 100, so an attach point at (200, 100) sits at (2, 1).
 */
using System;
using UnityEngine;
using Xunit;

namespace BelmeZa.Tests
{
    // Body: cell 0 at the origin, attach point "arm" (offset 8, 4; frame colour green) at (2, 1), "hat" (offset 16, 8) at (0, 3).
    // Arm: 2 frames of cell 0, and attach point "hand" turned 90 degrees.
    public class AttachTests
    {
        private static readonly Color32 Green = new Color32(0, 255, 0, 255);

        private static MultiSpriteBehavior Body(Scene aScene, out RData aArm)
        {
            byte[] lBodyIwa = Scene.Iwa(new[] { new[] { new Inst(0, 0, 0), new Inst(-1, 200, 100, new byte[] { 0, 255, 0, 255, 0, 0, 0 }), new Inst(-2, 0, 300) } }, aAttachPoints: new[] { "arm", "hat" });
            // The hand's matrix {0, 1, -1, 0} is a 90 degree turn with unit scale, and the arm's
            // second frame moves cell 0 right by 100 pixels, one unit.
            Inst lHand = new Inst(-1, 0, 0, null, new float[] { 0, 1, -1, 0, 0, 0 });
            aArm = aScene.Anim("anims/arm", Scene.Iwa(new[] { new[] { new Inst(0, 0, 0), lHand }, new[] { new Inst(0, 100, 0), lHand } }, aAttachPoints: new[] { "hand" }));
            MultiSpriteBehavior lBody = aScene.Create(aScene.Anim("anims/body", lBodyIwa), false);
            Assert.True(lBody.AttachMultiSprite("arm", aScene.m_Atlas, aScene.m_Texture, aArm));
            return lBody;
        }

        [Fact]
        public void AttachedSpritesAndGameObjectsFollowTheirAttachPoint()
        {
            using (Scene lScene = new Scene())
            {
                RData lArm;
                MultiSpriteBehavior lBody = Body(lScene, out lArm);
                Texture2D lTexture = (Texture2D)lScene.m_Texture.target;
                Sprite lSprite = Sprite.Create(lTexture, new Rect(0, 0, 32, 16), new Vector2(0.5f, 0.5f), 100);
                Assert.True(lBody.AttachMultiSprite("hat", lSprite, new Material(new Shader("Sprites/Default"))));
                GameObject lGameObject = new GameObject("hand");
                Assert.True(lBody.AttachMultiSprite("arm/hand", lGameObject, 0.5f));
                Scene.Step(lBody);

                Mesh lMesh = Scene.MeshOf(lBody);
                // Vertices 0 to 3 are the body's cell, a 0.16 by 0.08 quad at the origin, in the
                // order bottom left, bottom right, top left, top right.
                Scene.AssertXY(lMesh, 0, 0, 0, 0.16f, 0, 0, 0.08f, 0.16f, 0.08f);
                // The arm's cell, of the same size, spans x 2.08 to 2.24 and y 0.96 to 1.04 around
                // the arm point (2, 1).
                Scene.AssertXY(lMesh, 4, 2.08f, 0.96f, 2.24f, 0.96f, 2.08f, 1.04f, 2.24f, 1.04f);
                // The 32 by 16 pixel hat sprite is 0.32 by 0.16 units, with its bottom left corner
                // on the hat point (0, 3) even though its pivot is the centre.
                Scene.AssertXY(lMesh, 8, 0, 3, 0.32f, 3, 0, 3.16f, 0.32f, 3.16f);
                Assert.Equal(new Vector2(0.5f, 0.5f), lMesh.uv[11]);
                // The hat takes the third submesh, made of its quad's two triangles, and its
                // material slot holds the texture the sprite was cut from.
                Assert.Equal(3, lMesh.subMeshCount);
                Assert.Equal(new[] { 8, 9, 10, 10, 9, 11 }, lMesh.GetTriangles(2));
                Assert.Same(lTexture, lBody.GetComponent<MeshRenderer>().sharedMaterials[2].mainTexture);

                Transform lHand = lGameObject.transform;
                // The hand GameObject is parented to the body, not to the arm; its position is the
                // arm point (2, 1), where the hand sits in arm frame 0, with z set to the 0.5
                // passed in.
                Assert.Same(lBody.transform, lHand.parent);
                Assert.Equal(new Vector3(2, 1, 0.5f), lHand.localPosition);
                // 0.7071 is sin 45 degrees, half of the hand's 90 degree turn about z.
                Assert.Equal(0.7071f, lHand.localRotation.z, 4);
                Assert.Equal(1, lHand.localScale.x, 4);

                Assert.True(lBody.DetachMultiSprite("hat"));
                Assert.True(lBody.DetachMultiSprite("arm/hand"));
                Scene.Step(lBody);
                Assert.Equal(2, Scene.MeshOf(lBody).subMeshCount);
            }
        }

        [Fact]
        public void PerPathCallsReachTheAttachedSpriteAndAnUnknownPathIsLogged()
        {
            using (Scene lScene = new Scene())
            {
                RData lArm;
                MultiSpriteBehavior lBody = Body(lScene, out lArm);
                lBody.Play("arm", "arm", AnimationController.PlayMode.PLAYMODE_LOOP);
                int lFirst = 0, lLast = 0;
                Action lOnFirst = () => lFirst++, lOnLast = () => lLast++;
                lBody.AddFirstFrameTriggeredEvent("arm", lOnFirst);
                lBody.AddLastFrameTriggeredEvent("arm", lOnLast);
                Assert.Equal(2, lBody.GetFrameCount("arm"));

                Assert.Equal(new[] { 0, 1, 1 }, Array.ConvertAll(new int[3], i => { Scene.Step(lBody); return lBody.GetCurrentFrame("arm"); }));
                Assert.Equal(1, lLast);
                // Frame 1 moves the arm's cell one unit right, so vertex 4's x goes from 2.08 to
                // 3.08.
                Scene.AssertXY(Scene.MeshOf(lBody), 4, 3.08f, 0.96f);

                lBody.Pause("arm");
                Scene.Step(lBody);
                lBody.SetFrame("arm", 0);
                Scene.Step(lBody);
                Assert.Equal(0, lBody.GetCurrentFrame("arm"));
                lBody.Resume("arm");
                // Played backwards with the last-frame handler removed, two steps leave the
                // first-frame count at 1 and the last-frame count unchanged.
                lBody.SetAnimTimeScale("arm", -1);
                lBody.RemoveLastFrameTriggeredEvent("arm", lOnLast);
                Scene.Step(lBody);
                Scene.Step(lBody);
                Assert.Equal(1, lFirst);
                Assert.Equal(1, lLast);
                lBody.RemoveFirstFrameTriggeredEvent("arm", lOnFirst);

                lBody.SetAnimTimeScale("arm", 1);
                // Play also takes an RData; in once mode two steps end on frame 1, and after Stop
                // the next step reads frame 0.
                lBody.Play("arm", lArm, AnimationController.PlayMode.PLAYMODE_ONCE);
                Scene.Step(lBody);
                Scene.Step(lBody);
                Assert.Equal(1, lBody.GetCurrentFrame("arm"));
                lBody.Stop("arm");
                Scene.Step(lBody);
                Assert.Equal(0, lBody.GetCurrentFrame("arm"));

                // Unknown paths read 0 and log "Children not found:" with the whole path, also
                // where only a later part is unknown, as in "arm/leg".
                string lLog = Scene.Log(() =>
                {
                    Assert.Equal(0, lBody.GetCurrentFrame("leg"));
                    Assert.Equal(0, lBody.GetFrameCount("arm/leg"));
                    Assert.Equal(0, lBody.GetCurrentFrame("hat/feather"));
                });
                Assert.Contains("Children not found: leg.", lLog);
                Assert.Contains("Children not found: hat/feather.", lLog);
                Assert.Contains("Children not found: arm/leg.", lLog);
                Assert.False(lBody.AttachMultiSprite("leg", new GameObject("leg"), 0));
                Assert.False(lBody.DetachMultiSprite("leg"));
                Assert.False(lBody.SetAttachPointColor("leg", Color.white));
            }
        }

        [Fact]
        public void ColoursOverrideBeforeTheFrameColourBeforeTheInstanceColour()
        {
            using (Scene lScene = new Scene())
            {
                RData lArm;
                MultiSpriteBehavior lBody = Body(lScene, out lArm);
                Scene.Step(lBody);
                Color32 lWhite = new Color32(255, 255, 255, 255);
                // A cell without colour bytes draws white, while the arm's cell takes the green
                // frame colour of the arm attach point.
                Assert.Equal(lWhite, Scene.MeshOf(lBody).colors32[0]);
                Assert.Equal(Green, Scene.MeshOf(lBody).colors32[4]);

                Assert.True(lBody.SetAttachPointColor("arm", Color.clear));
                Scene.Step(lBody);
                Assert.Equal(new Color32(0, 0, 0, 0), Scene.MeshOf(lBody).colors32[4]);

                // With false, SetMultiSpriteColor recolours the body's own cells but keeps the
                // attach point colour; with true the arm turns blue as well.
                lBody.SetMultiSpriteColor(new Color(1, 0, 0, 1), false);
                Scene.Step(lBody);
                Assert.Equal(new Color32(255, 0, 0, 255), Scene.MeshOf(lBody).colors32[0]);
                Assert.Equal(new Color32(0, 0, 0, 0), Scene.MeshOf(lBody).colors32[4]);

                lBody.SetMultiSpriteColor(new Color(0, 0, 1, 1), true);
                Scene.Step(lBody);
                Assert.Equal(new Color32(0, 0, 255, 255), Scene.MeshOf(lBody).colors32[0]);
                Assert.Equal(new Color32(0, 0, 255, 255), Scene.MeshOf(lBody).colors32[4]);

                // A still sprite with nothing attached is redrawn in the new colour.
                MultiSpriteBehavior lStill = lScene.Create(lArm, false);
                lStill.SetMultiSpriteColor(new Color(0, 0, 1, 1), false);
                Scene.Step(lStill);
                Assert.Equal(new Color32(0, 0, 255, 255), Scene.MeshOf(lStill).colors32[0]);
            }
        }
    }
}
