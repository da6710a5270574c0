// The example does the engine's part, as Unity would in a game: it creates a GameObject, adds
// MultiSpriteBehavior, calls Start, then Update once a frame, and prints what the mesh holds.
// Usage: Example [RESOURCES_FOLDER ATLAS TEXTURE ANIM [UPDATES]], each asset as path/name in that folder.
using System;
using UnityEngine;

namespace BelmeZa.Example
{
    public static class Program
    {
        public static void Main(string[] aArgs)
        {
            string lAtlas = "Sample/atlas", lTexture = "Sample/atlas", lAnim = "Sample/walk";
            int lUpdates = 12;
            if (aArgs.Length > 0)
            {
                Resources.Folders.Add(aArgs[0]);
                lAtlas = aArgs[1];
                lTexture = aArgs[2];
                lAnim = aArgs[3];
                lUpdates = aArgs.Length > 4 ? int.Parse(aArgs[4]) : lUpdates;
            }

            GameObject lGameObject = new GameObject("MultiSprite");
            MultiSpriteBehavior lBehavior = lGameObject.AddComponent<MultiSpriteBehavior>();
            lBehavior.Init(ToRData(lAtlas, typeof(TextAsset)), ToRData(lTexture, typeof(Texture2D)), ToRData(lAnim, typeof(TextAsset)));
            lGameObject.SendMessage("Start");

            Mesh lMesh = lGameObject.GetComponent<MeshFilter>().mesh;
            for (int i = 1; i <= lUpdates; i++)
            {
                Time.deltaTime = 1.0f / 25.0f;
                lGameObject.SendMessage("Update");

                float lMinX = float.MaxValue, lMaxX = float.MinValue, lMinY = float.MaxValue, lMaxY = float.MinValue;
                foreach (Vector3 lVertex in lMesh.vertices)
                {
                    lMinX = Math.Min(lMinX, lVertex.x);
                    lMaxX = Math.Max(lMaxX, lVertex.x);
                    lMinY = Math.Min(lMinY, lVertex.y);
                    lMaxY = Math.Max(lMaxY, lVertex.y);
                }
                Console.WriteLine($"update {i}: frame {lBehavior.GetCurrentFrame()}, {lMesh.vertices.Length} vertices, {lMesh.subMeshCount} submeshes, x {lMinX:0.00}..{lMaxX:0.00}, y {lMinY:0.00}..{lMaxY:0.00}");
            }
        }

        private static RData ToRData(string aAsset, Type aType)
        {
            int lSlash = aAsset.LastIndexOf('/');
            return new RData(aAsset.Substring(0, lSlash), aAsset.Substring(lSlash + 1), aType);
        }
    }
}
