/*
 * Names a resource by folder, name and type, and loads it through Resources, caching the loaded
 * object until Dispose clears it. The load path is ToString, "folder/name". Equality and hashing
 * use the folder, the name and the type but not the cached object, so two RData that name the same
 * asset match as dictionary keys.
 */
using System;
using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// Names a resource (its folder, its name and its type) and loads it through Resources.
    /// </summary>
    [Serializable]
    public class RData : IDisposable
    {
        [SerializeField]
        private string m_Path;
        [SerializeField]
        private string m_Name;
        /// <summary>
        /// Only the folder and the name carry [SerializeField]; the type is set by the constructor.
        /// </summary>
        private Type m_Type;
        private UnityEngine.Object m_Target;

        public RData(string aPath, string aName, Type aType)
        {
            m_Path = aPath;
            m_Name = aName;
            m_Type = aType;
        }

        public string path { get { return m_Path; } }
        public string name { get { return m_Name; } }
        public Type type { get { return m_Type; } }

        public UnityEngine.Object target
        {
            get
            {
                // Loads synchronously on the first read, and again whenever the cache is null, for
                // example after Dispose or after a load that found nothing.
                if (m_Target == null)
                {
                    m_Target = Resources.Load(ToString(), m_Type);
                }
                return m_Target;
            }
        }

        public static bool ContainsData(RData aRData)
        {
            // An RData whose name is null or empty counts as holding no resource, whatever its
            // folder.
            return aRData != null && !string.IsNullOrEmpty(aRData.m_Name);
        }

        // What a coroutine yields on until the asset is loaded.
        public ResourceRequest Load()
        {
            // Unlike target, this leaves the cache unfilled.
            return Resources.LoadAsync(ToString(), m_Type);
        }

        public void Dispose()
        {
            m_Target = null;
        }

        public override bool Equals(object aOther)
        {
            RData lOther = aOther as RData;
            return lOther != null && m_Path == lOther.m_Path && m_Name == lOther.m_Name && m_Type == lOther.m_Type;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_Path, m_Name, m_Type);
        }

        public override string ToString()
        {
            return m_Path + "/" + m_Name;
        }
    }
}
