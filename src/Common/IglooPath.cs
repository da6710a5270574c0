using UnityEngine;

namespace BelmeZa
{
    /// <summary>
    /// Where the framework's assets stand, relative to a Resources folder.
    /// </summary>
    public static class IglooPath
    {
        public const string MULTISPRITE_CONFIG = "MultiSpriteConfig";
        public const string RESOLUTION_IGLOO_CONFIG = "ResolutionIglooConfig";

        public static T LoadResource<T>(string aPath) where T : Object
        {
            return Resources.Load<T>(aPath);
        }
    }
}
