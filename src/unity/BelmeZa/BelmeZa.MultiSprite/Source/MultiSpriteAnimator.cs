/*
 * Each frame, Update truncates the editable m_CurrentAnimationIndex to int and, when it differs
 * from the index last played, forwards that entry's data and play mode to the sibling
 * MultiSpriteBehavior.
 */
using System.Collections.Generic;
using BelmeZa.CommonInterface;
using UnityEngine;

namespace BelmeZa
{   
    [System.Serializable]
    public class MultiSpriteAnimation
    {
        public RData m_AnimationRData;
        public AnimationController.PlayMode m_PlayMode;        
    }
    
    [RequireComponent(typeof(MultiSpriteBehavior))]   
    public class MultiSpriteAnimator : MonoBehaviour
    {
        private MultiSpriteBehavior m_MultiSpriteBehavior;
        
        public List<MultiSpriteAnimation> m_Animations = new List<MultiSpriteAnimation>();
        /// <summary>
        /// Truncated before use, so 1.7 selects entry 1; the starting -1 equals
        /// m_PlayingAnimationIndex, so nothing plays.
        /// </summary>
        public float m_CurrentAnimationIndex = -1;
        private int m_PlayingAnimationIndex = -1;

        // Use this for initialization
        void Start()
        {
            m_MultiSpriteBehavior = GetComponent<MultiSpriteBehavior>();
        }

        // Update is called once per frame
        void Update()
        {
            if (HasChanged())
            {
                PlayAnimation((int) m_CurrentAnimationIndex);
            }
        }

        private bool HasChanged()
        {
            return !(m_PlayingAnimationIndex == (int) m_CurrentAnimationIndex);
        }

        private void PlayAnimation(int aIndex)
        {
            // An out-of-range index leaves m_PlayingAnimationIndex unchanged, so this check
            // repeats every frame without playing.
            if (aIndex > -1 && aIndex < m_Animations.Count)
            {
                m_PlayingAnimationIndex = aIndex;
                var animation = m_Animations[aIndex];
                m_MultiSpriteBehavior.Play(animation.m_AnimationRData, animation.m_PlayMode);
            }
        }
    }
}
