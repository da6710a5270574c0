/*
 * Exercises the reference counting of AnimInfoManager and TextureAtlasManager, the preloading done
 * by MultiSpriteManager, MultiSpriteAnimator's switching by index, the choice of folder and scale
 * from the screen resolution, and the release done by Clear and OnDestroy. Each Get adds a use and
 * each Release removes one; an entry is forgotten at zero, and the next Get loads a new instance.
 * The tests observe this with Assert.Same and Assert.NotSame, or by deleting a file so that only a
 * cached entry can still be returned. Some Gets are released at once, only to keep a reference
 * while leaving the counts balanced.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace BelmeZa.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void AnimationsAndAtlasesAreLoadedOnceAndForgottenWhenReleasedToZero()
        {
            using (Scene lScene = new Scene())
            {
                RData lWalk = lScene.Anim("anims/walk", Scene.Walk(2));
                RData lFound;
                AnimInfo lAnim = AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound);
                // A new RData with the same path and name gets the same instance, and lFound comes
                // back equal to lWalk.
                Assert.Same(lAnim, AnimInfoManager.Instance.GetAnimInfo(new RData(lWalk.path, "walk", typeof(TextAsset)), out lFound));
                Assert.Equal(lWalk, lFound);
                // Two Gets and one Release by RData leave one use, so the next Get still returns
                // the cached instance.
                AnimInfoManager.Instance.ReleaseAnimInfo(lWalk);
                Assert.Same(lAnim, AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound));
                // That Get brought the count back to two; releasing the instance twice reaches
                // zero, so a new AnimInfo is loaded.
                AnimInfoManager.Instance.ReleaseAnimInfo(lAnim);
                AnimInfoManager.Instance.ReleaseAnimInfo(lAnim);
                Assert.NotSame(lAnim, AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound));

                TextureAtlas lAtlas = TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false);
                Assert.Same(lAtlas, TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false));
                // Two cells, as written by the Scene constructor.
                Assert.Equal(2, lAtlas.m_CellCount);
                // The atlas is also released by its texture RData, then twice by instance, with
                // the same counting as the AnimInfo above.
                TextureAtlasManager.Instance.ReleaseTextureAtlas(lScene.m_Texture);
                Assert.Same(lAtlas, TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false));
                TextureAtlasManager.Instance.ReleaseTextureAtlas(lAtlas);
                TextureAtlasManager.Instance.ReleaseTextureAtlas(lAtlas);
                Assert.NotSame(lAtlas, TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false));
            }
        }

        [Fact]
        public void MultiSpriteManagerPreloadsAndUnloads()
        {
            using (Scene lScene = new Scene())
            {
                RData lWalk = lScene.Anim("anims/walk", Scene.Walk(2));
                MultiSpriteManager lManager = MultiSpriteManager.Instance;
                bool lDone = false;
                // PreloadTextureAtlas takes a completion callback, which has run by the time of
                // the assert.
                lManager.PreloadTextureAtlas(lScene.m_Atlas, lScene.m_Texture, () => lDone = true);
                lManager.PreloadAnimInfo(lWalk);
                Assert.True(lDone);

                // Preloaded: found again from another RData naming the same file, with the file gone.
                File.Delete(Path.Combine(Scene.Root, lWalk + ".bytes"));
                // With the walk file deleted, only the AnimInfo cached by the preload can serve
                // this new RData naming the same file.
                MultiSpriteBehavior lSprite = lScene.Create(new RData(lWalk.path, "walk", typeof(TextAsset)), false);
                Assert.Equal(2, lSprite.GetFrameCount());
                // This is the test's own use of the atlas, released further down.
                TextureAtlas lAtlas = TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false);

                // OnDestroy drops the sprite's uses and unloading drops the preload's, so the
                // AnimInfo is gone and reloading the deleted file throws. Assert.Throws needs
                // exactly System.Exception, not a subclass.
                lSprite.gameObject.SendMessage("OnDestroy");
                lManager.UnloadAnimInfo(lWalk);
                RData lFound;
                Assert.Throws<System.Exception>(() => AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound));

                // The callback sets lDone back to false, which shows that PreloadAnimInfo called
                // it.
                lManager.PreloadAnimInfo(lScene.Anim("anims/run", Scene.Walk(3)), () => lDone = false);
                Assert.False(lDone);
                // Unloading drops the preload's use of the atlas and the release drops the test's
                // own Get, reaching zero, so the next Get loads a new atlas.
                lManager.UnloadTextureAtlas(lScene.m_Atlas, lScene.m_Texture);
                TextureAtlasManager.Instance.ReleaseTextureAtlas(lAtlas);
                Assert.NotSame(lAtlas, TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false));

                // Unload all on destroy.
                lManager.gameObject.SendMessage("OnDestroy");
                File.Delete(Path.Combine(Scene.Root, lScene.m_Id, "anims", "run.bytes"));
                // The manager's OnDestroy unloads every preload, so with run's file deleted a Get
                // of run cannot come from the cache and throws.
                Assert.Throws<System.Exception>(() => AnimInfoManager.Instance.GetAnimInfo(new RData(lWalk.path, "run", typeof(TextAsset)), out lFound));
            }
        }

        [Fact]
        public void AnimatorPlaysTheAnimationOfItsIndexOnTheNextUpdate()
        {
            using (Scene lScene = new Scene())
            {
                RData lWalk = lScene.Anim("anims/walk", Scene.Walk(4));
                RData lRun = lScene.Anim("anims/run", Scene.Walk(2));
                GameObject lGameObject = new GameObject("animated");
                MultiSpriteAnimator lAnimator = lGameObject.AddComponent<MultiSpriteAnimator>();
                // The behaviour is taken from the GameObject right after the animator is added, so
                // adding the animator brings the behaviour with it.
                MultiSpriteBehavior lSprite = lGameObject.GetComponent<MultiSpriteBehavior>();
                lSprite.PlayOnStart = false;
                lSprite.Init(lScene.m_Atlas, lScene.m_Texture, lWalk);
                // Index 0 plays walk once; index 1 plays run in a loop.
                lAnimator.m_Animations.Add(new MultiSpriteAnimation { m_AnimationRData = lWalk, m_PlayMode = AnimationController.PlayMode.PLAYMODE_ONCE });
                lAnimator.m_Animations.Add(new MultiSpriteAnimation { m_AnimationRData = lRun, m_PlayMode = AnimationController.PlayMode.PLAYMODE_LOOP });
                // Start is sent to every component on the GameObject, the animator included.
                lGameObject.SendMessage("Start");

                // Setting the index alone changes nothing. One Step, which sends Update to both
                // the animator and the sprite, switches to run.
                lAnimator.m_CurrentAnimationIndex = 1;
                Scene.Step(lAnimator);
                Assert.Equal(lRun, lSprite.AnimRData);
                Assert.Equal(2, lSprite.GetFrameCount());
                // Run has two frames; after frame 1 the loop keeps showing 1, much as the
                // four-frame loop in PlaybackTests comes back on frame 1 rather than 0.
                Assert.Equal(new[] { 0, 1, 1, 1 }, Scene.Frames(lSprite, 4));

                lAnimator.m_CurrentAnimationIndex = 0;
                Scene.Step(lAnimator);
                Assert.Equal(lWalk, lSprite.AnimRData);
                // Walk plays once from frame 0 and holds frame 3.
                Assert.Equal(new[] { 0, 1, 2, 3, 3, 3 }, Scene.Frames(lSprite, 6));
            }
        }

        [Fact]
        public void ScreenResolutionPicksTheAnimationFolderAndScales()
        {
            using (Scene lScene = new Scene())
            {
                // The config and Root are shared between tests, so the flag and the JSON file are
                // undone in the finally block.
                MultiSpriteConfig lConfig = Resources.Load<MultiSpriteConfig>(IglooPath.MULTISPRITE_CONFIG);
                string lResolutions = Path.Combine(Scene.Root, IglooPath.RESOLUTION_IGLOO_CONFIG + ".json");
                // Two resolutions: High with a reference height of 1080, and Low with 540.
                File.WriteAllText(lResolutions, "{\"m_ResolutionData\": [{\"m_ResolutionNameInEnum\": \"High\", \"m_ReferenceHeight\": 1080}, {\"m_ResolutionNameInEnum\": \"Low\", \"m_ReferenceHeight\": 540}]}");
                lConfig.m_UseScreenResolution = true;
                // A screen 600 high is expected to select Low.
                Screen.height = 600;
                try
                {
                    // This walk has cell 0 and an attach-point instance at (100, 200) for the
                    // single attach point "hand".
                    lScene.Anim("anims/Low/Anims/walk", Scene.Iwa(new[] { new[] { new Inst(0, 0, 0), new Inst(-1, 100, 200) } }, aAttachPoints: new[] { "hand" }));
                    RData lLow = lScene.Anim("anims/Low/Anims/run", Scene.Walk(3));
                    // This RData names only anims, yet it resolves to the one walk written, under
                    // anims/Low/Anims. Its two instances give two quads, and the expected scale of
                    // 2 equals 1080 / 540.
                    MultiSpriteBehavior lSprite = lScene.Create(new RData(lScene.m_Id + "/anims", "walk", typeof(TextAsset)), false);
                    Assert.Equal(2, lSprite.GetComponent<MeshFilter>().mesh.vertices.Length / 4);
                    Assert.Equal(Vector3.one * 2, lSprite.transform.localScale);
                    // Initialised again, it is not scaled again.
                    lSprite.Init(lScene.m_Atlas, lScene.m_Texture, lSprite.AnimRData);
                    Assert.Equal(Vector3.one * 2, lSprite.transform.localScale);

                    // An attached GameObject is scaled by the inverse ratio, its z offset too.
                    Transform lChild = new GameObject("child").transform;
                    // The attach point's (100, 200) becomes (1, 2), while the z offset of 0.5 and
                    // the scale are divided by 2, giving 0.25 and 0.5.
                    Assert.True(lSprite.AttachMultiSprite("hand", lChild.gameObject, 0.5f));
                    Scene.Step(lSprite);
                    Assert.Equal(new Vector3(1, 2, 0.25f), lChild.localPosition);
                    Assert.Equal(0.5f, lChild.localScale.x, 4);

                    // A High folder is replaced by the Low one chosen for the screen, so the RData
                    // played equals lLow.
                    lSprite.Play(new RData(lScene.m_Id + "/anims/High/Anims", "run", typeof(TextAsset)), AnimationController.PlayMode.PLAYMODE_LOOP);
                    Assert.Equal(lLow, lSprite.AnimRData);
                    // A name is also looked up in the Low folder.
                    lSprite.Play("walk", AnimationController.PlayMode.PLAYMODE_LOOP);
                    Assert.Equal(lScene.m_Id + "/anims/Low/Anims", lSprite.AnimRData.path);

                    // Preloaded, then unloaded by the same RData: released from the resolution's folder.
                    RData lRun = new RData(lScene.m_Id + "/anims", "run", typeof(TextAsset));
                    // Get and Release keep a reference while leaving only the preload's use.
                    // Unloading by the folder-less RData must reach the entry loaded from Low,
                    // which then has no use left and is unloaded.
                    MultiSpriteManager.Instance.PreloadAnimInfo(lRun);
                    RData lFound;
                    AnimInfo lRunInfo = AnimInfoManager.Instance.GetAnimInfo(lRun, out lFound);
                    AnimInfoManager.Instance.ReleaseAnimInfo(lRunInfo);
                    MultiSpriteManager.Instance.UnloadAnimInfo(lRun);
                    Assert.Null(lRunInfo.m_FramePool);
                    // Unloaded, it is not released again when the manager unloads all.
                    AnimInfo lHeld = AnimInfoManager.Instance.GetAnimInfo(lRun, out lFound);
                    // lHeld holds one use, and the manager's OnDestroy must leave it, so the frame
                    // pool is still loaded afterwards.
                    MultiSpriteManager.Instance.gameObject.SendMessage("OnDestroy");
                    Assert.NotNull(lHeld.m_FramePool);
                }
                finally
                {
                    // Runs even when an assert fails, so later tests see the default config and no
                    // resolution file.
                    lConfig.m_UseScreenResolution = false;
                    File.Delete(lResolutions);
                }
            }
        }

        [Fact]
        public void ClearAndOnDestroyReleaseTheSpriteAndItsMesh()
        {
            using (Scene lScene = new Scene())
            {
                RData lWalk = lScene.Anim("anims/walk", Scene.Walk(2));
                MultiSpriteBehavior lCleared = lScene.Create(lWalk, false);
                MultiSpriteBehavior lDestroyed = lScene.Create(lWalk, false);
                RData lFound;
                // Get then Release only keep references; afterwards each sprite holds one use of
                // the shared AnimInfo and atlas.
                AnimInfo lAnim = AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound);
                AnimInfoManager.Instance.ReleaseAnimInfo(lAnim);
                TextureAtlas lAtlas = TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false);
                TextureAtlasManager.Instance.ReleaseTextureAtlas(lAtlas);

                // Clear empties the mesh and AnimRData, and the AnimInfo stays cached because
                // lDestroyed still uses it.
                lCleared.Clear();
                Assert.Null(lCleared.GetComponent<MeshFilter>().mesh);
                Assert.Null(lCleared.AnimRData);
                Assert.Same(lAnim, AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound));
                AnimInfoManager.Instance.ReleaseAnimInfo(lAnim);

                // After lDestroyed's OnDestroy neither sprite holds a use, so both the AnimInfo
                // and the atlas load anew, which also shows that Clear released lCleared's uses.
                lDestroyed.gameObject.SendMessage("OnDestroy");
                Assert.Null(lDestroyed.GetComponent<MeshFilter>().mesh);
                Assert.NotSame(lAnim, AnimInfoManager.Instance.GetAnimInfo(lWalk, out lFound));
                Assert.NotSame(lAtlas, TextureAtlasManager.Instance.GetTextureAtlas(lScene.m_Atlas, lScene.m_Texture, false));
            }
        }
    }
}
