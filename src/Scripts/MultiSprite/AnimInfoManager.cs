/*
 * Caches loaded AnimInfo objects by RData with a reference count, so repeated requests share one
 * loaded instance and it is unloaded only when the last holder releases it. When
 * MultiSprite.UseMultiSpriteResolution() is on, GetAnimInfo and ReleaseAnimInfo both remap an
 * RData onto the current resolution's Anims folder, so callers may pass either the original or the
 * remapped RData. Outside the editor, those remapped RData values are themselves cached by path
 * and name. One shared instance is created lazily through Instance, and Reset drops every cached
 * AnimInfo whatever its count.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BelmeZa
{
    internal class AnimInfoManager
    {
        /// <summary>
        /// Pairs an AnimInfo with how many GetAnimInfo calls currently hold it; the count starts at
        /// 1 because an entry is created for its first request.
        /// </summary>
        private class AnimInfoCount
        {
            public AnimInfo m_AnimInfo;
            public int m_Count = 1;

            public AnimInfoCount(AnimInfo animInfo)
            {
                m_AnimInfo = animInfo;
            }
        }

        private static AnimInfoManager m_Instance = null;
        /// <summary>
        /// Maps "path/name" to the RData already rewritten for the current resolution; it is filled
        /// only outside the editor and is not cleared by Reset.
        /// </summary>
        private Dictionary<string, RData> m_RDataResolutionMap = new Dictionary<string, RData>();
        /// <summary>
        /// Keys are the resolution-adjusted RData, so lookups depend on how RData compares as a
        /// dictionary key.
        /// </summary>
        private Dictionary<RData, AnimInfoCount> m_AnimInfos = new Dictionary<RData, AnimInfoCount>();

        public static AnimInfoManager Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new AnimInfoManager();
                }
                return m_Instance;
            }
        }

        public void Reset()
        {
            // Unloads every entry regardless of its count, so AnimInfo objects handed out earlier
            // are no longer loaded after this.
            foreach (var item in m_AnimInfos)
            {
                item.Value.m_AnimInfo.Unload();
            }
            m_AnimInfos.Clear();
        }

        /// <summary>
        /// Resolves the RData, then either bumps the count of a cached AnimInfo or loads a new one
        /// with count 1; the resolved RData comes back through the out parameter so the caller can
        /// release under the same key.
        /// </summary>
        public AnimInfo GetAnimInfo(RData aAnimRData, out RData aRDataWithCorrectResoluton)
        {
            var animInfoRData = MultiSprite.UseMultiSpriteResolution() ?
                GetRDataWithCurrentResolution(aAnimRData.path, aAnimRData.name, aAnimRData.type) :
                aAnimRData;
            AnimInfoCount animInfoCount;
            if (m_AnimInfos.TryGetValue(animInfoRData, out animInfoCount))
            {
                animInfoCount.m_Count++;
                aRDataWithCorrectResoluton = animInfoRData;
                return animInfoCount.m_AnimInfo;
            }

            AnimInfo newAnimInfo = new AnimInfo();
            newAnimInfo.Load(animInfoRData);
            m_AnimInfos.Add(animInfoRData, new AnimInfoCount(newAnimInfo));
            aRDataWithCorrectResoluton = animInfoRData;
            return newAnimInfo;
        }

        private RData GetRDataWithCurrentResolution(string aPath, string aName, System.Type aType)
        {
            var cacheKey = string.Format(@"{0}/{1}", aPath, aName);
            RData resolutionRData;
            // In the editor the remap is rebuilt on every call and is neither read from nor stored
            // in the cache.
            if (!Application.isEditor && m_RDataResolutionMap.TryGetValue(cacheKey, out resolutionRData))
            {
                return m_RDataResolutionMap[cacheKey];
            }

            var rdataResolution = new RData(GetPathWithCurrentResolution(aPath), aName, aType);
            if (!Application.isEditor)
            {
                m_RDataResolutionMap.Add(cacheKey, rdataResolution);
            }
            return rdataResolution;
        }

        /// <summary>
        /// Example with current resolution R2 and R1 also configured: "A/R2/Anims" is returned
        /// unchanged; "A/R1/Anims" loses "/Anims" and then "/R1" to give "A", and becomes
        /// "A/R2/Anims"; a plain "A" becomes "A/R2/Anims".
        /// </summary>
        private string GetPathWithCurrentResolution(string aPath)
        {
            var currentResolutionName = ResolutionIglooConfig.CurrentResolutionData.m_ResolutionNameInEnum;
            if (aPath.EndsWith(string.Format(@"/{0}/Anims", currentResolutionName)))
            {
                return aPath;
            }

            // Only a path ending in a configured resolution name plus /Anims has its last two
            // segments stripped before the current name is added.
            if (EndsWithExistingResolution(aPath))
            {
                var pathToFileAsset = aPath.Substring(0, aPath.LastIndexOf(@"/", System.StringComparison.InvariantCulture));
                return string.Format(@"{0}/{1}/Anims", pathToFileAsset.Substring(0, pathToFileAsset.LastIndexOf(@"/", System.StringComparison.InvariantCulture)), currentResolutionName);
            }
            return string.Format(@"{0}/{1}/Anims", aPath, currentResolutionName);
        }

        private bool EndsWithExistingResolution(string aPath)
        {
            // A path must end in /Anims before any configured resolution name is checked in front
            // of it.
            if (!aPath.EndsWith(@"/Anims")) return false;
            foreach (var iteratedResolution in ResolutionIglooConfig.ResolutionData)
            {
                if (aPath.EndsWith(string.Format(@"/{0}/Anims", iteratedResolution.m_ResolutionNameInEnum)))
                {
                    return true;
                }
            }
            return false;
        }

        public void ReleaseAnimInfo(RData aAnimRData)
        {
            // An RData asked of GetAnimInfo is held under the current resolution's, as GetAnimInfo found it.
            if (!m_AnimInfos.ContainsKey(aAnimRData) && MultiSprite.UseMultiSpriteResolution())
            {
                aAnimRData = GetRDataWithCurrentResolution(aAnimRData.path, aAnimRData.name, aAnimRData.type);
            }
            // An RData that was never acquired, or has already been fully released, is ignored
            // without error.
            if (m_AnimInfos.ContainsKey(aAnimRData))
            {
                AnimInfoCount animInfoCount = m_AnimInfos[aAnimRData];
                // Decrements first; at zero the AnimInfo is unloaded and its entry removed, so the
                // next GetAnimInfo loads it again.
                if (--animInfoCount.m_Count <= 0)
                {
                    m_AnimInfos[aAnimRData].m_AnimInfo.Unload();
                    m_AnimInfos.Remove(aAnimRData);
                }
            }
        }

        /// <summary>
        /// Finds the entry by comparing its AnimInfo with == and releases one count under that
        /// entry's key.
        /// </summary>
        public void ReleaseAnimInfo(AnimInfo aAnimInfo)
        {
            foreach (var item in m_AnimInfos)
            {
                if (item.Value.m_AnimInfo == aAnimInfo)
                {
                    ReleaseAnimInfo(item.Key);
                    // The inner release may remove the entry, so leaving the loop here avoids
                    // continuing to enumerate a modified dictionary.
                    break;
                }
            }
        }

    }
}
