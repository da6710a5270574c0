/*
 * Renders a sprite animation into a Mesh owned by this component, through a MultiSprite built from
 * serialized RData (atlas, atlas texture, animation) or from an already loaded TextureAtlas. Awake
 * builds it, and Init also runs in edit mode because of ExecuteInEditMode. Start auto-plays only
 * in play mode, and Update advances the sprite only in play mode. Every public animation, event,
 * frame, attach and colour method first calls ValidateInit, which builds the MultiSprite lazily if
 * it is missing, then forwards to it. Clear and OnDestroy destroy the mesh and the MultiSprite.
 */
using UnityEngine;
using BelmeZa.Logging;
using BelmeZa.Extension.Unity;
using System;

namespace BelmeZa
{
    /// <summary>
    /// Represents class for rendering sprite animations with multiple atlases.
    /// </summary>
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    [ExecuteInEditMode]
    public class MultiSpriteBehavior : MonoBehaviour
    {
        /// <summary>
        /// Atlas data for the parameterless Init, which needs this, the texture data and the
        /// animation data all to contain data.
        /// </summary>
        [SerializeField]
        private RData m_AtlasRData;
        [SerializeField]
        private RData m_AtlasTextureRData;
        [SerializeField]
        private RData m_AnimRData;

        /// <summary>
        /// Created on the first successful Init, assigned to the MeshFilter and reused by later
        /// re-inits and attached sprites, so every MultiSprite here draws into this one mesh.
        /// </summary>
        private Mesh m_Mesh;
        // Rendering Stuffs
        private MultiSprite m_MultiSprite;

        /// <summary>
        /// Also decides whether Init draws at once: when true in play mode, Init skips Draw and
        /// Start calls Play instead.
        /// </summary>
        [SerializeField]
        private bool m_PlayOnStart = true;

        /// <summary>
        /// Mode used by Start's auto-play; every Play overload overwrites it with its argument.
        /// </summary>
        [SerializeField]
        private AnimationController.PlayMode m_PlayMode = AnimationController.PlayMode.PLAYMODE_LOOP;

        /// <summary>
        /// Only Play(PlayMode) and SetAnimTimeScale(float) push this value to the MultiSprite; the
        /// other Play overloads leave the sprite's current scale as it is.
        /// </summary>
        [SerializeField]
        private float m_AnimTimeScale = 1.0f;

        /// <summary>
        /// Makes the resolution scaling in Init() happen at most once per component; Clear does not
        /// reset it, so a later re-init never multiplies the scale again.
        /// </summary>
        private bool m_ResolutionScaled;

        /// <summary>
        /// One logger shared by all instances, tagged with the type name.
        /// </summary>
        private static TaggedLogger m_Logger = TaggedLogger.Get (typeof (MultiSpriteBehavior).ToString ());

        public bool PlayOnStart
        {
            get { return m_PlayOnStart; }
            set { m_PlayOnStart = value; }
        }

        public RData AtlasRData
        {
            get { return m_AtlasRData; }
            set { m_AtlasRData = value; }
        }
        public RData AtlasTextureRData
        {
            get { return m_AtlasTextureRData; }
            set { m_AtlasTextureRData = value; }
        }
        public RData AnimRData
        {
            get { return m_AnimRData; }
            set { m_AnimRData = value; }
        }

        #region MonoBehaviour

        /// <summary>
        /// Runs in edit mode too; with any serialized RData missing, Init returns false here
        /// without logging.
        /// </summary>
        private void Awake ()
        {
            Init ();
        }

        private void Start ()
        {
            // Play goes through ValidateInit, so if Awake's Init failed, initialization is tried
            // once more here.
            if (m_PlayOnStart)
            {
                if (Application.isPlaying)
                    this.Play (m_PlayMode);
            }
        }

        #endregion

        #region Initialize Method.

        /// <summary>
        /// Builds from an already loaded atlas and animation RData. It returns false and changes
        /// nothing when the atlas is null or the RData holds no data. It neither stores the
        /// arguments in the serialized fields nor applies resolution scaling.
        /// </summary>
        public bool Init (TextureAtlas aAtlas, RData aAnimRData)
        {
            if (aAtlas != null && RData.ContainsData (aAnimRData))
            {
                // The mesh is created only once and kept across re-inits; only the MultiSprite is
                // replaced.
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh ();
                    GetComponent<MeshFilter> ().mesh = m_Mesh;
                }

                // The previous MultiSprite is destroyed before it is replaced, so only one root
                // sprite is owned at a time.
                if (m_MultiSprite != null)
                    m_MultiSprite.Destroy ();

                m_MultiSprite = new MultiSprite ();
                m_MultiSprite.Init (GetComponent<Renderer> () as MeshRenderer, m_Mesh, aAtlas, aAnimRData);

                // Draws at once when no auto-play will follow (edit mode, or PlayOnStart off);
                // otherwise Start's Play takes over.
                if (false == m_PlayOnStart || false == Application.isPlaying)
                    m_MultiSprite.Draw ();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same steps as the RData overload, but takes a ready AnimInfo; it fails when either
        /// argument is null.
        /// </summary>
        public bool Init (TextureAtlas aAtlas, AnimInfo aAnim)
        {
            if (aAtlas != null && aAnim != null)
            {
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh ();
                    GetComponent<MeshFilter> ().mesh = m_Mesh;
                }

                if (m_MultiSprite != null)
                    m_MultiSprite.Destroy ();

                m_MultiSprite = new MultiSprite ();
                m_MultiSprite.Init (GetComponent<Renderer> () as MeshRenderer, m_Mesh, aAtlas, aAnim);

                if (false == m_PlayOnStart || false == Application.isPlaying)
                    m_MultiSprite.Draw ();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the three RData into the serialized fields before building, so later ValidateInit
        /// rebuilds and the inspector use these values.
        /// </summary>
        public bool Init (RData aAtlasRData, RData aAtlasTextureRData, RData aAnimRData)
        {
            m_AtlasRData = aAtlasRData;
            m_AtlasTextureRData = aAtlasTextureRData;
            m_AnimRData = aAnimRData;
            return Init ();
        }

        /// <summary>
        /// The only Init path that applies resolution scaling. It fails, leaving mesh and sprite
        /// untouched, unless all three fields contain data.
        /// </summary>
        public bool Init ()
        {
            if (RData.ContainsData (m_AtlasRData) && RData.ContainsData (m_AtlasTextureRData) && RData.ContainsData (m_AnimRData))
            {
				if (m_Mesh == null)
				{
					m_Mesh = new Mesh ();
					GetComponent<MeshFilter> ().mesh = m_Mesh;
				}
            
				if (m_MultiSprite != null)
					m_MultiSprite.Destroy ();
				m_MultiSprite = new MultiSprite ();
				m_MultiSprite.Init (GetComponent<Renderer> () as MeshRenderer, m_Mesh, m_AtlasRData, m_AtlasTextureRData, m_AnimRData);

				if (false == m_PlayOnStart || false == Application.isPlaying)
					m_MultiSprite.Draw ();

                // Scales the transform by the first resolution entry's reference height over the
                // current one. For example, with 1080 and 720 the ratio is 1.5 and each localScale
                // axis is multiplied by 1.5. Equal heights or a zero height leave the scale as it
                // is, and the flag is set first so those cases are not retried.
                if (MultiSprite.UseMultiSpriteResolution () && false == m_ResolutionScaled)
                {
                    m_ResolutionScaled = true;
                    float initialReferenceHeight = ResolutionIglooConfig.ResolutionData[0].m_ReferenceHeight;
                    float currentReferenceHeight = ResolutionIglooConfig.CurrentResolutionData.m_ReferenceHeight;
                    if (initialReferenceHeight != currentReferenceHeight && initialReferenceHeight != 0 && currentReferenceHeight != 0)
                    {
                        float ratio = initialReferenceHeight / currentReferenceHeight;
                        gameObject.transform.localScale = new Vector3 (gameObject.transform.localScale.x * ratio, gameObject.transform.localScale.y * ratio, gameObject.transform.localScale.z * ratio);
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike OnDestroy, this clears what was drawn before destroying the sprite and nulls the
        /// three RData fields. A later call that goes through ValidateInit therefore fails to
        /// initialize until new data is set through Init(RData, RData, RData) or the properties.
        /// </summary>
        public void Clear ()
        {
            if (m_MultiSprite != null)
            {
                m_MultiSprite.ClearDraw ();
                m_MultiSprite.Destroy ();
                m_MultiSprite = null;
            }

            m_AtlasRData = null;
            m_AtlasTextureRData = null;
            m_AnimRData = null;

            if (m_Mesh != null)
            {
                // Detaches the mesh from the filter before DestroyImmediate so the filter keeps no
                // reference to a destroyed mesh.
                GetComponent<MeshFilter> ().mesh = null;
                DestroyImmediate (m_Mesh);
                m_Mesh = null;
            }
        }
        
        #endregion

        #region Change To OnDestroy
        /// <summary>
        /// Frees the mesh and the sprite but, unlike Clear, keeps the RData fields and does not
        /// call ClearDraw.
        /// </summary>
        private void OnDestroy ()
        {
            GetComponent<MeshFilter> ().mesh = null;
            if (m_Mesh != null)
                DestroyImmediate (m_Mesh);
            m_Mesh = null;

            if (m_MultiSprite != null)
            {
                m_MultiSprite.Destroy ();
                m_MultiSprite = null;
            }
        }
        #endregion

        /// <summary>
        /// In edit mode the sprite is never advanced; only the Draw in Init shows it.
        /// </summary>
        private void Update ()
        {
            if (Application.isPlaying)
            {
                if (m_MultiSprite != null)
                    m_MultiSprite.Update ();
            }
        }

        #region AnimationMethod

        /// <summary>
        /// Lazy initialization used by every public animation method. On failure it logs the atlas
        /// and animation RData, and m_MultiSprite stays null, so the next call tries again.
        /// </summary>
        private void ValidateInit ()
        {
            if (m_MultiSprite == null)
            {
                bool initialized = Init ();
                if (false == initialized)
                    m_Logger.LogFormat ( LogType.Error , "Multisprite initialization failed. AtlasRData: '{0}', AnimRData: '{1}'." , m_AtlasRData , m_AnimRData );
            }                
        }

        /// <summary>
        /// The only Play overload that reapplies the stored time scale before playing.
        /// </summary>
        public void Play (AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();

            m_PlayMode = aPlayMode;
            m_MultiSprite.SetAnimTimeScale (m_AnimTimeScale);
            m_MultiSprite.Play (aPlayMode);
        }

        public void Play (string aAnimName, AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();
            m_PlayMode = aPlayMode;
            m_MultiSprite.Play (aAnimName, aPlayMode);
            // Copies the sprite's current animation RData back, so a later Init() rebuild uses the
            // animation now playing.
            m_AnimRData = m_MultiSprite.CurrentAnimRData;
        }

        public void Play (RData aAnimRData, AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();
            m_PlayMode = aPlayMode;
            m_MultiSprite.Play (aAnimRData, aPlayMode);
            m_AnimRData = m_MultiSprite.CurrentAnimRData;
        }

        /// <summary>
        /// Unlike the name and RData overloads, this leaves m_AnimRData unchanged.
        /// </summary>
        public void Play (AnimInfo aAnimInfo, AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();
            m_PlayMode = aPlayMode;
            m_MultiSprite.Play (aAnimInfo, aPlayMode);
        }

        /// <summary>
        /// The attach-point overloads act on the sprite found at that path, yet still overwrite the
        /// root's stored play mode.
        /// </summary>
        public void Play (string aAttachPointPath, string aAnimName, AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();
            m_PlayMode = aPlayMode;
            m_MultiSprite.Play (aAttachPointPath, aAnimName, aPlayMode);
        }

        public void Play (string aAttachPointPath, RData aAnimRData, AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();
            m_PlayMode = aPlayMode;
            m_MultiSprite.Play (aAttachPointPath, aAnimRData, aPlayMode);
        }

        public void Play (string aAttachPointPath, AnimInfo aAnimInfo, AnimationController.PlayMode aPlayMode)
        {
            ValidateInit ();
            m_PlayMode = aPlayMode;
            m_MultiSprite.Play (aAttachPointPath, aAnimInfo, aPlayMode);
        }

        /// <summary>
        /// Pause, Resume and Stop without a path act on the root MultiSprite; the path overloads
        /// act on the attached sprite at that path.
        /// </summary>
        public void Pause ()
        {
            ValidateInit ();
            m_MultiSprite.Pause ();
        }

        public void Pause (string aAttachPointPath)
        {
            ValidateInit ();
            m_MultiSprite.Pause (aAttachPointPath);
        }

        public void Resume ()
        {
            ValidateInit ();
            m_MultiSprite.Resume ();
        }

        public void Resume (string aAttachPointPath)
        {
            ValidateInit ();
            m_MultiSprite.Resume (aAttachPointPath);
        }

        public void Stop ()
        {
            ValidateInit ();
            m_MultiSprite.Stop ();
        }

        public void Stop (string aAttachPointPath)
        {
            ValidateInit ();
            m_MultiSprite.Stop (aAttachPointPath);
        }

        /// <summary>
        /// Callbacks are registered on the current MultiSprite; a later re-init creates a new one
        /// without them.
        /// </summary>
        public void AddFirstFrameTriggeredEvent (Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.AddFirstFrameTriggeredEvent (aCallback);
        }

        public void AddFirstFrameTriggeredEvent (string aAttachPointPath, Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.AddFirstFrameTriggeredEvent (aAttachPointPath, aCallback);
        }

        public void RemoveFirstFrameTriggeredEvent (Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.RemoveFirstFrameTriggeredEvent (aCallback);
        }

        public void RemoveFirstFrameTriggeredEvent (string aAttachPointPath, Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.RemoveFirstFrameTriggeredEvent (aAttachPointPath, aCallback);
        }

        public void AddLastFrameTriggeredEvent (Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.AddLastFrameTriggeredEvent (aCallback);
        }

        public void AddLastFrameTriggeredEvent (string aAttachPointPath, Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.AddLastFrameTriggeredEvent (aAttachPointPath, aCallback);
        }

        public void RemoveLastFrameTriggeredEvent (Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.RemoveLastFrameTriggeredEvent (aCallback);
        }

        public void RemoveLastFrameTriggeredEvent (string aAttachPointPath, Action aCallback)
        {
            ValidateInit ();
            m_MultiSprite.RemoveLastFrameTriggeredEvent (aAttachPointPath, aCallback);
        }

        /// <summary>
        /// The value is stored so that a later Play(PlayMode) reapplies it; the attach-point
        /// overload below does not store it.
        /// </summary>
        public void SetAnimTimeScale (float aTimeScale)
        {
            ValidateInit ();
            m_AnimTimeScale = aTimeScale;
            m_MultiSprite.SetAnimTimeScale (m_AnimTimeScale);
        }

        public void SetAnimTimeScale (string aAttachPointPath, float aTimeScale)
        {
            ValidateInit ();
            m_MultiSprite.SetAnimTimeScale (aAttachPointPath, aTimeScale);
        }

        /// <summary>
        /// The frame is cast to ushort without a check, so values outside 0..65535 wrap: -1 becomes
        /// 65535 and 70000 becomes 4464.
        /// </summary>
        public void SetFrame (int aFrame)
        {
            ValidateInit ();
            m_MultiSprite.SetAnimPosition ((ushort) aFrame);
        }

        public void SetFrame (string aAttachPointPath, int aFrame)
        {
            ValidateInit ();
            m_MultiSprite.SetAnimPosition (aAttachPointPath, (ushort)aFrame);
        }

        /// <summary>
        /// Returns the frame from the root MultiSprite; the overload with a path asks the attached
        /// sprite at that path.
        /// </summary>
        public int GetCurrentFrame()
        {
            ValidateInit ();
            return m_MultiSprite.GetCurrentFrame ();
        }

        public int GetCurrentFrame(string aAttachPointPath)
        {
            ValidateInit();
            return m_MultiSprite.GetCurrentFrame(aAttachPointPath);
        }

        public int GetFrameCount()
        {
            ValidateInit();
            return m_MultiSprite.GetFrameCount();
        }

        public int GetFrameCount(string aAttachPointPath)
        {
            ValidateInit();
            return m_MultiSprite.GetFrameCount(aAttachPointPath);
        }


        // Attaching-related methods
        public bool AttachMultiSprite (string aAttachPointPath, RData aAtlasRData, RData aTextureRData, RData aAnimRData)
        {
            ValidateInit ();
            
            // The attached sprite is built on this component's own renderer and shared mesh, which
            // ValidateInit has just ensured exist when init succeeded.
            MultiSprite newSprite = new MultiSprite ();
            newSprite.Init (GetComponent<Renderer> () as MeshRenderer, m_Mesh, aAtlasRData, aTextureRData, aAnimRData);
            return m_MultiSprite.AttachMultiSprite (aAttachPointPath, newSprite);
        }

        public bool AttachMultiSprite (string aAttachPointPath, TextureAtlas aTextureAtlas, RData aAnimRData)
        {
            ValidateInit ();

            MultiSprite newSprite = new MultiSprite ();
            newSprite.Init (GetComponent<Renderer> () as MeshRenderer, m_Mesh, aTextureAtlas, aAnimRData);
            return m_MultiSprite.AttachMultiSprite (aAttachPointPath, newSprite);
        }

        public bool AttachMultiSprite(string aAttachPointPath, TextureAtlas aTextureAtlas, AnimInfo aAnimInfo)
        {
            ValidateInit();

            MultiSprite newSprite = new MultiSprite();
            newSprite.Init(GetComponent<Renderer>() as MeshRenderer, m_Mesh, aTextureAtlas, aAnimInfo);
            return m_MultiSprite.AttachMultiSprite(aAttachPointPath, newSprite);
        }

        public bool AttachMultiSprite (string aAttachPointPath, Sprite aSprite, Material aMaterial)
        {
            ValidateInit ();
            // A plain Sprite and Material are wrapped in an AttachSprite rather than a
            // MultiSprite.
            return m_MultiSprite.AttachMultiSprite (aAttachPointPath, new AttachSprite (aSprite, aMaterial));
        }

        public bool AttachMultiSprite(string aAttachPointPath, GameObject aGameObject, float aZOffset)
        {
            ValidateInit();

            // The GameObject is moved under this transform before it is registered, so it follows
            // this object; the z offset is passed to the attach point.
            Transform targetTransform = aGameObject.transform;
            targetTransform.ChangeParentExt(this.transform, false);
            return m_MultiSprite.AttachMultiSprite(aAttachPointPath, new AttachGameObject(targetTransform, aZOffset));
        }

        /// <summary>
        /// Returns the MultiSprite's own result for the path.
        /// </summary>
        public bool DetachMultiSprite (string aAttachPointPath)
        {
            ValidateInit ();
            return m_MultiSprite.DetachMultiSprite (aAttachPointPath);
        }

        public bool SetAttachPointColor (string aAttachPointPath, Color aColor)
        {
            ValidateInit ();
            return m_MultiSprite.SetAttachPointColor (aAttachPointPath, aColor);
        }

        /// <summary>
        /// The flag is forwarded, and decides whether sprites attached at points also get the
        /// colour.
        /// </summary>
        public void SetMultiSpriteColor(Color aColor, bool aRecursiveInAttachPoints)
        {
            ValidateInit();
            m_MultiSprite.SetMultiSpriteColor(aColor, aRecursiveInAttachPoints);
        }

        #endregion
    }
}
