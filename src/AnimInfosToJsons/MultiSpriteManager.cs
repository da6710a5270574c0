/*
 * Singleton that preloads texture atlases and animation infos in coroutines and keeps what it
 * loaded in two dictionaries until it is unloaded. Loading and release both go through
 * TextureAtlasManager and AnimInfoManager; this class only tracks what it preloaded. Init creates
 * the dictionaries, and OnDestroy releases every entry still tracked.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BelmeZa
{
    [AllalorManager ()]
    [System.Serializable ()]
    public class MultiSpriteManager : MonoSingleton<MultiSpriteManager>
    {
        #region Preloaded References
        /// <summary>
        /// Keyed by the atlas's texture, so two atlases sharing one texture count as one entry.
        /// </summary>
        private Dictionary<Texture2D, TextureAtlas> m_PreloadedTextureAtlases;
        /// <summary>
        /// Keyed by the RData passed to PreloadAnimInfo, which is also the key given back when
        /// releasing.
        /// </summary>
        private Dictionary<RData, AnimInfo> m_PreloadedAnimInfos;
        #endregion

        public MultiSpriteManager ()
            : base ()
        {
        }

        /// <summary>
        /// Creates the empty dictionaries that every preload and unload method reads and writes.
        /// </summary>
        protected override void Init ()
        {
            m_PreloadedTextureAtlases = new Dictionary<Texture2D, TextureAtlas> ();
            m_PreloadedAnimInfos = new Dictionary<RData , AnimInfo> ();
        }

        /// <summary>
        /// The null checks cover a manager whose Init never ran; entries are released before the
        /// dictionaries are dropped, and base.OnDestroy runs last.
        /// </summary>
        protected void OnDestroy ()
        {
            if (m_PreloadedTextureAtlases != null)
            {
                UnloadAllTextureAtlas ();
                m_PreloadedTextureAtlases = null;
            }

            if (m_PreloadedAnimInfos != null)
            {
                UnloadAllAnimInfos ();
                m_PreloadedAnimInfos = null;
            }

            base.OnDestroy ();
        }

        #region Load/Unload TextureAtlas Method
        /// <summary>
        /// Callback form; the overload below returns the Coroutine so a caller can yield on it
        /// instead.
        /// </summary>
        public void PreloadTextureAtlas (RData aAtlasRData, RData aTextureRData, System.Action aCompleteCallback)
        {
            StartCoroutine (PreloadTextureAtlas_Internal (aAtlasRData, aTextureRData, aCompleteCallback));
        }

        public Coroutine PreloadTextureAtlas (RData aAtlasRData, RData aTextureRData)
        {
            return StartCoroutine (PreloadTextureAtlas_Internal (aAtlasRData, aTextureRData, null));
        }

        /// <summary>
        /// Releases through the texture RData and removes the entry keyed by that RData's target
        /// texture.
        /// </summary>
        public void UnloadTextureAtlas (RData aAtlasRData, RData aTextureRData)
        {
            ReleaseTextureAtlas (aTextureRData);
            RemoveTextureAtlasFromDictionary (aTextureRData);
        }

        /// <summary>
        /// Releases each tracked atlas through its own texture RData, then empties the dictionary
        /// in one step, so no entry is removed during the loop.
        /// </summary>
        public void UnloadAllTextureAtlas ()
        {
            foreach (KeyValuePair<Texture2D , TextureAtlas> item in m_PreloadedTextureAtlases)
                ReleaseTextureAtlas (item.Value.m_TextureRData);
            m_PreloadedTextureAtlases.Clear ();
        }

        /// <summary>
        /// Both RData are loaded before the atlas is requested and disposed only once it is
        /// obtained; the callback runs after the atlas is recorded.
        /// </summary>
        private IEnumerator PreloadTextureAtlas_Internal (RData aAtlasRData, RData aTextureRData, System.Action aCompleteCallback)
        {
            yield return aAtlasRData.Load ();
            yield return aTextureRData.Load ();

            TextureAtlas textureAtlas = TextureAtlasManager.Instance.GetTextureAtlas (aAtlasRData, aTextureRData, false);

            aAtlasRData.Dispose ();
            aTextureRData.Dispose ();

            AddTextureAtlasToDictionary (textureAtlas);

            if (aCompleteCallback != null)
                aCompleteCallback ();
        }

        private void ReleaseTextureAtlas (RData aTextureRData)
        {
            TextureAtlasManager.Instance.ReleaseTextureAtlas (aTextureRData);
        }

        /// <summary>
        /// A texture already present keeps its first atlas; a repeated preload adds nothing.
        /// </summary>
        private void AddTextureAtlasToDictionary (TextureAtlas aTextureAtlas)
        {
            Texture2D targetKey = aTextureAtlas.m_Texture;
            if (m_PreloadedTextureAtlases.ContainsKey (targetKey) == false)
                m_PreloadedTextureAtlases.Add (targetKey , aTextureAtlas);
        }

        private void RemoveTextureAtlasFromDictionary (RData aTextureRData)
        {
            Texture2D targetKey = aTextureRData.target as Texture2D;
            if (m_PreloadedTextureAtlases.ContainsKey (targetKey))
                m_PreloadedTextureAtlases.Remove (targetKey);
        } 
        #endregion

        #region Load/Unload AnimInfo Method

        public void PreloadAnimInfo (RData aAnimInfoRData, System.Action aCompleteCallback)
        {
            StartCoroutine (PreloadAnimInfo_Internal (aAnimInfoRData, aCompleteCallback));
        }

        public Coroutine PreloadAnimInfo (RData aAnimInfoRData)
        {
            return StartCoroutine (PreloadAnimInfo_Internal (aAnimInfoRData, null));
        }

        /// <summary>
        /// The entry is keyed by the input RData even though it was disposed just before;
        /// UnloadAnimInfo expects that same RData.
        /// </summary>
        private IEnumerator PreloadAnimInfo_Internal (RData aAnimInfoRData, System.Action aCompleteCallback)
        {
			yield return aAnimInfoRData.Load ();

			RData animRData = null;
			AnimInfo animInfo = AnimInfoManager.Instance.GetAnimInfo (aAnimInfoRData, out animRData);
            aAnimInfoRData.Dispose();

            AddAnimInfoToDictionary(aAnimInfoRData, animInfo);

            if (aCompleteCallback != null)
                aCompleteCallback ();
        }

        public void UnloadAnimInfo (RData aAnimInfoRData)
        {
            ReleaseAnimInfo (aAnimInfoRData);
            RemoveAnimInfoFromDictionary (aAnimInfoRData);
        }

        /// <summary>
        /// Releases each tracked AnimInfo by its key RData, then clears all entries at once.
        /// </summary>
        public void UnloadAllAnimInfos ()
        {
            foreach (KeyValuePair<RData, AnimInfo> item in m_PreloadedAnimInfos)
                ReleaseAnimInfo (item.Key);
            m_PreloadedAnimInfos.Clear ();
        }

        private void ReleaseAnimInfo (RData aAnimInfoRdata)
        {
            AnimInfoManager.Instance.ReleaseAnimInfo (aAnimInfoRdata);
        }

        /// <summary>
        /// The first AnimInfo stored for an RData is kept; a repeated preload adds nothing.
        /// </summary>
        private void AddAnimInfoToDictionary (RData aAnimInfoRData, AnimInfo aAnimInfo)
        {
            if (m_PreloadedAnimInfos.ContainsKey (aAnimInfoRData) == false)
                m_PreloadedAnimInfos.Add (aAnimInfoRData , aAnimInfo);
        }

        private void RemoveAnimInfoFromDictionary (RData aAnimInfoRData)
        {
            if (m_PreloadedAnimInfos.ContainsKey (aAnimInfoRData))
                m_PreloadedAnimInfos.Remove (aAnimInfoRData);
        }

        #endregion
    }
}
