/*
 * Drives a MultiSpriteBehavior by hand through Scene.Frames, one 0.25 s Update at a time, and
 * checks the frame shown after each step. It covers play on start, pause, resume, stop, time
 * scale, each play mode, backward play and restarting. The first update after Play shows frame 0,
 * and an end reached holds its frame for at least one more update, so the expected arrays repeat
 * values at the ends. First-frame and last-frame events are counted through callbacks.
 */
using Xunit;

namespace BelmeZa.Tests
{
    // Walk: 4 frames at 4 fps (frame times 0, 0.25, 0.5, 0.75; length 1); each update is 0.25 s.
    public class PlaybackTests
    {
        [Fact]
        public void StartPlaysOnStartAndUpdateMovesTheFrames()
        {
            using (Scene lScene = new Scene())
            {
                // PlayOnStart stays true, so the Start message begins a loop.
                MultiSpriteBehavior lSprite = lScene.Create(lScene.Anim("anims/walk", Scene.Walk(4)));
                int lLast = 0;
                lSprite.AddLastFrameTriggeredEvent(() => lLast++);
                lSprite.gameObject.SendMessage("Start");

                // After 3 is shown twice, the loop comes back on frame 1 and fires the last-frame
                // event once.
                Assert.Equal(new[] { 0, 1, 2, 3, 3, 1 }, Scene.Frames(lSprite, 6));
                Assert.Equal(1, lLast);
                // The frame shown is 1, whose cell begins at x 1.
                Scene.AssertXY(Scene.MeshOf(lSprite), 0, 1, 0, 1.16f, 0);

                lSprite.Pause();
                Assert.Equal(new[] { 1, 1 }, Scene.Frames(lSprite, 2));
                lSprite.Resume();
                Assert.Equal(new[] { 2 }, Scene.Frames(lSprite, 1));

                // Stop goes back to frame 0 and stays there.
                lSprite.Stop();
                Assert.Equal(new[] { 0, 0 }, Scene.Frames(lSprite, 2));

                // Twice the time scale makes each 0.25 s update advance two frame times, so the
                // frames shown are 0, then 2.
                lSprite.SetAnimTimeScale(2);
                lSprite.Play(AnimationController.PlayMode.PLAYMODE_LOOP);
                Assert.Equal(new[] { 0, 2 }, Scene.Frames(lSprite, 2));

                lSprite.SetFrame(1);
                Assert.Equal(1, lSprite.GetCurrentFrame());
                Assert.Equal(4, lSprite.GetFrameCount());
            }
        }

        /// <summary>
        /// Each row gives the mode, the frames after each update, then the last-frame and
        /// first-frame event counts. Ping-pong holds 3 for four updates before turning back, and
        /// only the ping-pong modes fire the first-frame event, on returning to 0.
        /// </summary>
        [Theory]
        [InlineData(AnimationController.PlayMode.PLAYMODE_ONCE, new[] { 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 3 }, 1, 0)]
        [InlineData(AnimationController.PlayMode.PLAYMODE_LOOP, new[] { 0, 1, 2, 3, 3, 1, 2, 3, 3, 1, 2 }, 2, 0)]
        [InlineData(AnimationController.PlayMode.PLAYMODE_PING_PONG, new[] { 0, 1, 2, 3, 3, 3, 3, 2, 0, 0, 0 }, 1, 1)]
        [InlineData(AnimationController.PlayMode.PLAYMODE_PING_PONG_LOOP, new[] { 0, 1, 2, 3, 3, 3, 3, 2, 0, 1, 2 }, 1, 1)]
        public void EachPlayModeAtItsEdges(AnimationController.PlayMode aMode, int[] aFrames, int aLastEvents, int aFirstEvents)
        {
            using (Scene lScene = new Scene())
            {
                MultiSpriteBehavior lSprite = lScene.Create(lScene.Anim("anims/walk", Scene.Walk(4)), false);
                int lFirst = 0, lLast = 0;
                lSprite.AddFirstFrameTriggeredEvent(() => lFirst++);
                lSprite.AddLastFrameTriggeredEvent(() => lLast++);
                lSprite.Play(aMode);

                Assert.Equal(aFrames, Scene.Frames(lSprite, aFrames.Length));
                Assert.Equal(aLastEvents, lLast);
                Assert.Equal(aFirstEvents, lFirst);
                // Once and ping-pong pause at their end; the loops go on.
                int[] lNext = Scene.Frames(lSprite, 8);
                // Over eight more updates, all the frames are equal only when play has stopped at
                // an end.
                Assert.Equal(aMode == AnimationController.PlayMode.PLAYMODE_ONCE || aMode == AnimationController.PlayMode.PLAYMODE_PING_PONG, System.Array.TrueForAll(lNext, lFrame => lFrame == lNext[0]));
            }
        }

        [Fact]
        public void NegativeTimeScalePlaysBackwardsToTheFirstFrame()
        {
            using (Scene lScene = new Scene())
            {
                MultiSpriteBehavior lSprite = lScene.Create(lScene.Anim("anims/walk", Scene.Walk(4)), false);
                int lFirst = 0;
                lSprite.AddFirstFrameTriggeredEvent(() => lFirst++);
                // With a negative scale, Play starts on the last frame, which shows before any
                // update.
                lSprite.SetAnimTimeScale(-1);
                lSprite.Play(AnimationController.PlayMode.PLAYMODE_ONCE);

                Assert.Equal(3, lSprite.GetCurrentFrame());
                // Frame 3 holds for three updates, then come 2 and 0, firing the first-frame event
                // once.
                Assert.Equal(new[] { 3, 3, 3, 2, 0, 0, 0 }, Scene.Frames(lSprite, 7));
                Assert.Equal(1, lFirst);
            }
        }

        [Fact]
        public void PlayAgainInTheMiddleRestartsFromTheFirstFrame()
        {
            using (Scene lScene = new Scene())
            {
                MultiSpriteBehavior lSprite = lScene.Create(lScene.Anim("anims/walk", Scene.Walk(4)), false);
                lSprite.Play(AnimationController.PlayMode.PLAYMODE_LOOP);
                Assert.Equal(new[] { 0, 1, 2 }, Scene.Frames(lSprite, 3));

                // Play in the middle of the loop starts over from frame 0.
                lSprite.Play(AnimationController.PlayMode.PLAYMODE_LOOP);
                Assert.Equal(new[] { 0, 1, 2 }, Scene.Frames(lSprite, 3));
            }
        }
    }
}
