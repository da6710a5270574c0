using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// The one live component of type T, made on a GameObject of its own when first asked for.
    /// </summary>
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        private static T m_Instance = null;

        public static T Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return m_Instance;
            }
        }

        private void Awake()
        {
            m_Instance = (T)this;
            Init();
        }

        protected virtual void Init()
        {
        }

        protected virtual void OnDestroy()
        {
            if (m_Instance == this)
            {
                m_Instance = null;
            }
        }
    }
}
