/*
 * Declares what an animation player offers its callers: starting playback from a resource or an
 * animation description in a given play mode, pausing, resuming and stopping it, changing its
 * speed and frame position, reading its frames, and registering callbacks for its first and last
 * frames.
 */
using System;

namespace BelmeZa.CommonInterface
{
    /// <summary>
    /// What plays an animation and can be driven through an attach point path.
    /// </summary>
    public interface IAnimationPlayable
    {
        void UpdateAnim();
        void Play(RData aAnimRData, AnimationController.PlayMode aPlayMode);
        void Play(AnimInfo aAnimInfo, AnimationController.PlayMode aPlayMode);
        void Pause();
        void Resume();
        void Stop();
        void AddFirstFrameTriggeredEvent(Action aCallback);
        void RemoveFirstFrameTriggeredEvent(Action aCallback);
        void AddLastFrameTriggeredEvent(Action aCallback);
        void RemoveLastFrameTriggeredEvent(Action aCallback);
        void SetAnimTimeScale(float aTimeScale);
        void SetAnimPosition(ushort aIndex);
        int GetCurrentFrame();
        int GetFrameCount();
    }
}
