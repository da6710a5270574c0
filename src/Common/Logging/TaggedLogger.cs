/*
 * Prefixes each message with its tag in brackets and routes it to Debug.Log, LogWarning or
 * LogError by level. Loggers are made only through Get, which builds a new instance on every call.
 */
using UnityEngine;

namespace BelmeZa.Logging
{
    /// <summary>
    /// Writes "[tag] message" to the Unity log at the level asked.
    /// </summary>
    public class TaggedLogger
    {
        private string m_Tag;

        private TaggedLogger(string aTag)
        {
            m_Tag = aTag;
        }

        public static TaggedLogger Get(string aTag)
        {
            return new TaggedLogger(aTag);
        }

        public void LogFormat(LogType aLogType, string aFormat, params object[] aArgs)
        {
            string lMessage = "[" + m_Tag + "] " + string.Format(aFormat, aArgs);
            // Only Log and Warning have their own branch; Error, Assert and Exception all go to
            // Debug.LogError.
            switch (aLogType)
            {
                case LogType.Log:
                    Debug.Log(lMessage);
                    break;
                case LogType.Warning:
                    Debug.LogWarning(lMessage);
                    break;
                default:
                    Debug.LogError(lMessage);
                    break;
            }
        }

        public void LogWarning(string aMessage)
        {
            // The message is passed as an argument to a "{0}" format, so any braces in it are
            // printed as they are and not read as format items.
            LogFormat(LogType.Warning, "{0}", aMessage);
        }

        public void LogError(string aMessage)
        {
            LogFormat(LogType.Error, "{0}", aMessage);
        }
    }
}
