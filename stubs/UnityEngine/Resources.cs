// Stand-in for the Unity engine (Unity is the host and is not rebuilt here): assets are files under
// the folders of Folders, which starts with the output folder's Resources/. "path.bytes" is a TextAsset,
// "path.png" a Texture2D sized from the PNG header (no pixels are read), "path.json" a ScriptableObject
// of the asked type. The same asset object is returned for the same file and type; a missing file gives null.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        public static readonly List<string> Folders = new List<string> { Path.Combine(AppContext.BaseDirectory, "Resources") };

        private static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        public static Object Load(string aPath, Type aType)
        {
            string lExtension = aType == typeof(TextAsset) ? ".bytes" : aType == typeof(Texture2D) ? ".png" : ".json";
            foreach (string lFolder in Folders)
            {
                string lFile = Path.GetFullPath(Path.Combine(lFolder, aPath + lExtension));
                if (File.Exists(lFile))
                {
                    string lKey = lFile + "|" + aType;
                    Object lAsset;
                    if (!s_Assets.TryGetValue(lKey, out lAsset))
                    {
                        lAsset = Read(lFile, aType);
                        s_Assets.Add(lKey, lAsset);
                    }
                    return lAsset;
                }
            }
            return null;
        }

        public static T Load<T>(string aPath) where T : Object
        {
            return (T)Load(aPath, typeof(T));
        }

        public static ResourceRequest LoadAsync(string aPath, Type aType)
        {
            return new ResourceRequest(Load(aPath, aType));
        }

        private static Object Read(string aFile, Type aType)
        {
            byte[] lBytes = File.ReadAllBytes(aFile);
            if (aType == typeof(TextAsset))
            {
                return new TextAsset(lBytes);
            }
            if (aType == typeof(Texture2D))
            {
                // IHDR: width and height, big-endian, at bytes 16 and 20.
                return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(lBytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(lBytes.AsSpan(20)));
            }
            return (Object)JsonSerializer.Deserialize(lBytes, aType, new JsonSerializerOptions { IncludeFields = true });
        }
    }

    // Already finished: the stand-in loads at once.
    public sealed class ResourceRequest
    {
        internal ResourceRequest(Object aAsset)
        {
            asset = aAsset;
        }

        public Object asset { get; private set; }
    }
}
