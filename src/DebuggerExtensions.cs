/*
 * Small helpers: parenting a transform at its parent's origin, a null-or-empty test for
 * collections, and a copy of part of an array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RhinoXDebugger
{
    public static class DebuggerExtensions
    {
        /// <summary>
        /// Parents the transform and puts it at the parent's origin, unrotated.
        /// </summary>
        public static void SetParentAtIdentityPosition(this Transform transform, Transform parent)
        {
            transform.SetParent(parent, false);
            // The local position and rotation are reset after parenting, so the child sits exactly
            // at the parent's origin whatever it held before.
            transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        public static T[] ToArray<T>(this T[] array, int offset, int length)
        {
            var copy = new T[length];
            // Array.Copy throws if offset plus length passes the end of the source. For example,
            // offset 2 and length 3 copy elements 2, 3 and 4.
            Array.Copy(array, offset, copy, 0, length);
            return copy;
        }
    }
}
