/*
 * Plays an AnimInfo on a MultiSprite. Each Update advances a time position by Time.deltaTime times
 * the time scale, moves one cursor per curve along the keyframe chain, and calls SetFrame when a
 * cursor moved. Play and Stop jump to the start or the end depending on the sign of the time
 * scale. When the position crosses an edge, AnimEdge applies the play mode: loop wraps, once
 * pauses, and ping-pong reverses the sign. RecalcPositions rebuilds the cursors after any jump of
 * the position.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using BelmeZa.Logging;

namespace BelmeZa
{
    public class AnimationController
    {

        public enum PlayMode
        {
            PLAYMODE_ONCE               = 0,
            PLAYMODE_LOOP               = 1,
            PLAYMODE_PING_PONG          = 2,
            PLAYMODE_PING_PONG_LOOP     = 3
        }

        static TaggedLogger m_Logger = TaggedLogger.Get(typeof(AnimationController).ToString());
        private MultiSprite m_MultiSprite;
        private AnimInfo m_AnimInfo;
        private float m_AnimPosition;
        private float m_AnimTimeScale = 1.0f;
        // AnimRuntimes don't keys itself. IE Index is always the same that the one in m_AnimInfo.m_AnimInfo.
        // To read keyframe time, use m_AnimInfo.m_FramePool[m_AnimRun[x].m_CurrentFrame].m_Time
        private AnimRuntime[] m_AnimRun;
        private bool m_IsPaused;
        private bool m_IsStopped = true;
        private PlayMode m_PlayMode = PlayMode.PLAYMODE_LOOP;

        public System.Action OnFirstFrameTriggered;
        public System.Action OnLastFrameTriggered;

        /// <summary>
        /// m_Trigger is true only for curves that have at least one keyframe. The first/last-frame
        /// triggers check it so they never index the pool with NULL_KEY.
        /// </summary>
        private class AnimRuntime
        {
            public bool m_Trigger;
            // Idx frame
            public ushort m_CurrentFrame = AnimInfo.NULL_KEY;
        }

        /// <summary>
        /// Builds the cursors right away at position 0, so the trigger methods always find
        /// m_AnimRun filled.
        /// </summary>
        public AnimationController(MultiSprite aMultiSprite, AnimInfo aAnimInfo, float aAnimTimeScale)
        {
            // An animation controller must be related to an anim info
            if (aAnimInfo == null)
            {
                throw new ArgumentNullException("aAnimInfo");
            }

            m_MultiSprite = aMultiSprite;
            m_AnimInfo = aAnimInfo;
            m_AnimTimeScale = aAnimTimeScale;
            RecalcPositions();
        }

        private bool IsPlaying
        {
            get
            {
                return !m_IsPaused && !m_IsStopped;
            }
        }

        public float AnimTimeScale
        {
            get { return m_AnimTimeScale; }
            set
            {
                m_AnimTimeScale = value;
            }
        }

        public void Destroy()
        {
            m_MultiSprite = null;
            m_AnimInfo = null;
            OnFirstFrameTriggered = null;
            OnLastFrameTriggered = null;
        }

        /// <summary>
        /// Reset triggers the start or end frame using the cursors from the previous
        /// RecalcPositions, and only afterwards rebuilds them for the new position.
        /// </summary>
        public void Play(PlayMode aPlayMode)
        {
            m_PlayMode = aPlayMode;
            m_IsPaused = false;
            m_IsStopped = false;
            Reset();
        }

        /// <summary>
        /// Clears the stopped flag as well, so Resume after Pause continues from the current
        /// position even if the controller had been stopped.
        /// </summary>
        public void Pause()
        {
            m_IsPaused = true;
            m_IsStopped = false;
        }

        public void Resume()
        {
            m_IsPaused = false;
            m_IsStopped = false;
        }
        public void Stop()
        {
            m_IsPaused = false;
            m_IsStopped = true;
            Reset();
        }

        /// <summary>
        /// This force an animations to reset and play at specified FrameIndex.
        /// Because Animinfo translation between FrameIndex and time (at 25 FPS) isn't Bijective animation will be forced to be update again.
        /// That mean, even if the current m_FrameIndex == aFrameIndex MultiSprite.SetFrame will be forced.
        /// It is Designed to help sprite auto-switch from default pose to a "custom attach" pose.
        /// </summary>
        public void SetAnimPosition(ushort aFrameIndex)
        {
            for (int i = 0; i < m_AnimRun.Length; i++)
            {
                AnimRuntime arLoopAnim = m_AnimRun[i];

                for (int j = 0; j < m_AnimInfo.m_FramePool.Count; j++)
                {
                    AnimInfo.KeyFrame framePool = m_AnimInfo.m_FramePool[j];
                    if (framePool.m_CurveIndex == i && framePool.m_Data.m_Index == aFrameIndex)
                    {
                        arLoopAnim.m_CurrentFrame = (ushort)j;
                        m_AnimPosition = framePool.m_Time;
                        m_MultiSprite.SetFrame((ushort)framePool.m_Data.m_Index);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A time scale of zero or below counts as backward, so the position goes to the end and
        /// the last frame is shown. No events are fired here.
        /// </summary>
        private void Reset()
        {
            // Force trigger to set first cell to sprite
            if (m_AnimTimeScale > 0)
            {
                m_AnimPosition = 0;
                TriggerFirstFrame(false);
            }
            else
            {
                m_AnimPosition = m_AnimInfo.m_AnimLen;
                TriggerLastFrame(false);
            }

            RecalcPositions();
        }

        /// <summary>
        /// One runtime is created per curve. A curve without keys keeps the cursor NULL_KEY and
        /// m_Trigger false.
        /// </summary>
        private bool RecalcPositions()
        {
            m_AnimRun = new AnimRuntime[m_AnimInfo.m_AnimCurves.Count];

            // init - goto keys for each curve
            int idx = 0;
            foreach (AnimInfo.AnimCurve animCurve in m_AnimInfo.m_AnimCurves)
            {
                m_AnimRun[idx] = new AnimRuntime();

                ushort prev = AnimInfo.NULL_KEY;
                ushort curr = animCurve.m_KeyFrameHorizontalHead;

                if (curr == AnimInfo.NULL_KEY)
                {
                    if (idx < m_AnimRun.Length)
                    {
                        m_AnimRun[idx].m_CurrentFrame = AnimInfo.NULL_KEY;
                    }
                    idx++;
                    continue;
                }

                // to the end?
                if (m_AnimTimeScale >= 0)
                {
                    // Forward: stops on the last key whose time is strictly before the position,
                    // or on the head if there is none. Example with keys at 0, 0.04 and 0.08:
                    // position 0.05 selects 0.04, position 0 selects the head, and a position past
                    // the end selects the last key.
                    while (curr != AnimInfo.NULL_KEY && m_AnimInfo.m_FramePool[curr].m_Time < m_AnimPosition)
                    {
                        prev = curr;
                        curr = m_AnimInfo.m_FramePool[curr].m_KeyRight;
                    }

                    if (prev != AnimInfo.NULL_KEY)
                    {
                        curr = prev;
                    }

                    if (curr == AnimInfo.NULL_KEY)
                    {
                        curr = prev;
                        if (curr == AnimInfo.NULL_KEY)
                        {
                            throw new Exception("Internal error, seem a curve have no key frames");
                        }
                    }
                }
                // to the start?
                else
                {
                    // Backward: starts from the tail and stops on the earliest key whose time is
                    // after the position, or on the tail if none is after it. Example with keys 0,
                    // 0.04 and 0.08 at position 0.05: this selects 0.08.
                    while (m_AnimInfo.m_FramePool[curr].m_KeyRight != AnimInfo.NULL_KEY)
                    {
                        curr = m_AnimInfo.m_FramePool[curr].m_KeyRight;
                    }

                    while (curr != AnimInfo.NULL_KEY && m_AnimInfo.m_FramePool[curr].m_Time > m_AnimPosition)
                    {
                        prev = curr;
                        curr = m_AnimInfo.m_FramePool[curr].m_KeyLeft;
                    }

                    if (prev != AnimInfo.NULL_KEY)
                    {
                        curr = prev;
                    }

                    if (curr == AnimInfo.NULL_KEY)
                    {
                        curr = prev;
                        if (curr == AnimInfo.NULL_KEY)
                        {
                            throw new Exception("Internal error, seem a curve have no key frames");
                        }
                    }
                }

                if (idx < m_AnimRun.Length)
                {
                    m_AnimRun[idx].m_CurrentFrame = curr;
                    m_AnimRun[idx].m_Trigger = true;
                }

                idx++;
            }

            return true;
        }

        /// <summary>
        /// The position used for edge and key checks is the one set by the previous call; it is
        /// advanced only at the end.
        /// </summary>
        public void Update()
        {
            if (!IsPlaying)
            {
                return;
            }

            bool goOn = false;

            // update keys
            if (m_AnimTimeScale > 0)
            {
                // On reaching the edge, this call runs only AnimEdge. goOn stays false, so no
                // SetFrame is issued from the loop below.
                if (m_AnimPosition >= m_AnimInfo.m_AnimLen)
                {
                    AnimEdge();
                }
                else
                {
                    for (int i = 0; i < m_AnimRun.Length; i++)
                    {
                        AnimRuntime arLoopAnim = m_AnimRun[i];

                        // to the end
                        ushort lastFrame = arLoopAnim.m_CurrentFrame;
                        // The cursor ends on the last key whose time is at or before the position,
                        // and it passes its own key whenever that key is due. Example with keys 0,
                        // 0.04 and 0.08: a cursor on 0.04 at position 0.05 steps to 0.08, stops,
                        // is set back to 0.04, and goOn becomes true. SetFrame is therefore
                        // repeated each Update while the current key holds.
                        while (arLoopAnim.m_CurrentFrame != AnimInfo.NULL_KEY && m_AnimPosition >= m_AnimInfo.m_FramePool[arLoopAnim.m_CurrentFrame].m_Time)
                        {
                            lastFrame = arLoopAnim.m_CurrentFrame;
                            arLoopAnim.m_CurrentFrame = m_AnimInfo.m_FramePool[arLoopAnim.m_CurrentFrame].m_KeyRight;
                            goOn = true;
                        }

                        arLoopAnim.m_CurrentFrame = lastFrame;
                    }
                }
            }
            else
            {
                // Returns early if the edge paused playback, so that a paused controller does not
                // advance its position.
                if (m_AnimPosition <= 0)
                {
                    AnimEdge();
                    if (!IsPlaying)
                    {
                        return;
                    }
                }
                else
                {
                    for (int i = 0; i < m_AnimRun.Length; i++)
                    {
                        AnimRuntime arLoopAnim = m_AnimRun[i];

                        // to start
                        ushort lastFrame = arLoopAnim.m_CurrentFrame;
                        // Keeps the earliest key whose time is after the position. Example with
                        // keys 0.04 and 0.08 at position 0.05: the cursor stays on 0.08.
                        while (arLoopAnim.m_CurrentFrame != AnimInfo.NULL_KEY && m_AnimPosition < m_AnimInfo.m_FramePool[arLoopAnim.m_CurrentFrame].m_Time)
                        {
                            lastFrame = arLoopAnim.m_CurrentFrame;
                            arLoopAnim.m_CurrentFrame = m_AnimInfo.m_FramePool[arLoopAnim.m_CurrentFrame].m_KeyLeft;
                            goOn = true;
                        }

                        arLoopAnim.m_CurrentFrame = lastFrame;
                    }
                }
            }

            // update to screen
            foreach (AnimRuntime arLoopAnim in m_AnimRun)
            {
                ushort cur = arLoopAnim.m_CurrentFrame;
                if (arLoopAnim.m_CurrentFrame != AnimInfo.NULL_KEY)
                {
                    AnimInfo.KeyFrame framePool = m_AnimInfo.m_FramePool[cur];
                    AnimInfo.AnimCurve curve = m_AnimInfo.m_AnimCurves[framePool.m_CurveIndex];
                    switch (curve.m_Interpolation)
                    {
                        case AnimInfo.Interpolation.INTERPOLATION_NONE:
                            // goOn is shared by all curves, so a move on any curve lets every
                            // curve push its current frame.
                            if (goOn)
                            {
                                m_MultiSprite.SetFrame((ushort)framePool.m_Data.m_Index);
                            }
                            break;
                        default:
                            m_Logger.LogWarning("Interpolation not handled + " + curve.m_Interpolation);
                            break;
                    }
                }
            }

            // A negative time scale moves the position toward 0, where the backward edge check
            // fires.
            m_AnimPosition += Time.deltaTime * m_AnimTimeScale;
        }

        /// <summary>
        /// Shows each triggered curve's head keyframe. If there are more curves than runtimes, it
        /// warns and stops rather than indexing past m_AnimRun.
        /// </summary>
        private void TriggerFirstFrame(bool aDispatchEvent)
        {
            // Force trigger to set first cell to sprite
            uint i = 0;
            foreach (AnimInfo.AnimCurve animCurve in m_AnimInfo.m_AnimCurves)
            {
                if (i >= m_AnimRun.Length)
                {
                    m_Logger.LogWarning("Missing trigger for curve " + i + ", maybe you should call UpdateAnimTrigger?");
                    break;
                }
                if (m_AnimRun[i].m_Trigger)
                    m_MultiSprite.SetFrame((ushort)m_AnimInfo.m_FramePool[animCurve.m_KeyFrameHorizontalHead].m_Data.m_Index);
                i++;                
            }

            if (aDispatchEvent && OnFirstFrameTriggered != null)
            {
                OnFirstFrameTriggered();
            }
        }

        private void TriggerLastFrame(bool aDispatchEvent)
        {
            // Force trigger to set last cell to sprite
            uint i = 0;
            foreach (AnimInfo.AnimCurve animCurve in m_AnimInfo.m_AnimCurves)
            {
                ushort curr = animCurve.m_KeyFrameHorizontalHead;
                ushort last = AnimInfo.NULL_KEY;
                // Walks the chain to find the tail, because keyframes store no direct link to the
                // last one.
                while (curr != AnimInfo.NULL_KEY)
                {
                    last = curr;
                    curr = m_AnimInfo.m_FramePool[curr].m_KeyRight;
                }

                if (i >= m_AnimRun.Length)
                {
                    m_Logger.LogWarning("Missing trigger for curve " + i + " , maybe you should call UpdateAnimTrigger?");
                    break;
                }

                // The bound check also rules out NULL_KEY whenever the pool is smaller than 65535
                // entries.
                if (m_AnimRun[i].m_Trigger && last < m_AnimInfo.m_FramePool.Count)
                    m_MultiSprite.SetFrame((ushort)m_AnimInfo.m_FramePool[last].m_Data.m_Index);
                i++;
            }

            if (aDispatchEvent && OnLastFrameTriggered != null)
            {
                OnLastFrameTriggered();
            }
        }

        /// <summary>
        /// Forward ends show the last frame and raise OnLastFrameTriggered; backward ends show the
        /// first frame and raise OnFirstFrameTriggered.
        /// </summary>
        private void AnimEdge()
        {
            switch (m_PlayMode)
            {
                case PlayMode.PLAYMODE_ONCE:
                case PlayMode.PLAYMODE_LOOP:
                    if (m_AnimTimeScale > 0)
                    {
                        TriggerLastFrame(true);
                        m_AnimPosition = 0.0f;
                    }
                    else
                    {
                        TriggerFirstFrame(true);
                        m_AnimPosition = m_AnimInfo.m_AnimLen;
                    }
                    // Once pauses with the position already wrapped. Loop rebuilds the cursors for
                    // the wrapped position.
                    if (m_PlayMode == PlayMode.PLAYMODE_ONCE)
                    {
                        Pause();
                    }
                    else
                    {
                        RecalcPositions();
                    }
                    break;

                case PlayMode.PLAYMODE_PING_PONG:
                case PlayMode.PLAYMODE_PING_PONG_LOOP:
                    if (m_AnimTimeScale > 0)
                    {
                        TriggerLastFrame(true);
                        // Flipping the sign turns the same playback into the backward branch of
                        // Update; both ping-pong modes continue at the far end.
                        m_AnimTimeScale = -m_AnimTimeScale;
                        m_AnimPosition = m_AnimInfo.m_AnimLen;
                        RecalcPositions();
                    }
                    else
                    {
                        TriggerFirstFrame(true);
                        m_AnimTimeScale = -m_AnimTimeScale;
                        m_AnimPosition = 0.0f;
                        // Plain ping-pong pauses after one out-and-back pass, with the time scale
                        // already positive again.
                        if (m_PlayMode == PlayMode.PLAYMODE_PING_PONG)
                        {
                            Pause();
                        }
                        else
                        {
                            RecalcPositions();
                        }
                    }
                    break;
                default:
                    throw new Exception("Invalid play mode");
            }
        }
    }
}
