using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelmeZa
{
    [Serializable]
    public class ResolutionIglooData
    {
        // The resolution's folder name
        public string m_ResolutionNameInEnum;
        public float m_ReferenceHeight;
    }

    /// <summary>
    /// The resolutions a game ships its animations in, as an asset at IglooPath.RESOLUTION_IGLOO_CONFIG.
    /// Entry 0 is the resolution the animations were made for.
    /// </summary>
    public class ResolutionIglooConfig : ScriptableObject
    {
        public List<ResolutionIglooData> m_ResolutionData = new List<ResolutionIglooData>();

        // Null when the game has no such asset.
        public static ResolutionIglooConfig Instance
        {
            get { return IglooPath.LoadResource<ResolutionIglooConfig>(IglooPath.RESOLUTION_IGLOO_CONFIG); }
        }

        public static List<ResolutionIglooData> ResolutionData
        {
            get { return Instance.m_ResolutionData; }
        }

        // The entry whose reference height is nearest the screen's.
        public static ResolutionIglooData CurrentResolutionData
        {
            get
            {
                ResolutionIglooData lNearest = null;
                foreach (ResolutionIglooData lData in ResolutionData)
                {
                    if (lNearest == null || Math.Abs(lData.m_ReferenceHeight - Screen.height) < Math.Abs(lNearest.m_ReferenceHeight - Screen.height))
                    {
                        lNearest = lData;
                    }
                }
                return lNearest;
            }
        }
    }
}
