/*
 * Moves a transform under a new parent through Transform.SetParent, passing on the caller's choice
 * of whether its world position stays.
 */
using UnityEngine;

namespace BelmeZa.Extension.Unity
{
    public static class TransformExtension
    {
        public static void ChangeParentExt(this Transform aTransform, Transform aParent, bool aWorldPositionStays)
        {
            aTransform.SetParent(aParent, aWorldPositionStays);
        }
    }
}
