/*
 * Holds the Kinect v2 joint hierarchy as a fixed parent-to-children table keyed by joint index.
 * Lookups work either on raw indices or on JointType values, which are cast to and from indices.
 * The tree starts at key 0, with spine, left leg and right leg branches, and runs through the arms
 * to the hands and thumbs. Leaf joints have empty child lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Kinect;

namespace cymeRo.Kinect2.Tracking
{
    public static class K2BodyModel
    {
        /// <summary>
        /// Root used for tree walks, such as the rotation pass in K2TrackingProvider.
        /// </summary>
        public const int RootJointType = (int)JointType.SpineBase;

        public static IEnumerable<JointType> GetChildJointTypes(JointType jointType)
        {
            return GetChildJointIndexes(jointType.ToJointIndex())
                .Select(ji => ToJointType(ji));
        }

        public static IEnumerable<int> GetChildJointIndexes(int jointIndex)
        {
            // An index that is not a key of the table throws KeyNotFoundException. The returned
            // list is the table's own list.
            return kinect2Children[jointIndex];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static JointType ToJointType(int jointIndex)
        {
            return (JointType)jointIndex;
        }

        /// <summary>
        /// There are 25 keys, 0 through 24, so every joint index appears once. Each non-root joint
        /// is listed as a child exactly once, which makes the table a tree reachable from 0.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, List<int>> kinect2Children =
            new Dictionary<int, List<int>>
            {
                {0, new List<int> { 1, 12, 16 }},
                {1, new List<int> { 20 }},
                {20, new List<int> { 2, 4, 8 }},
                {2, new List<int> { 3 }},
                {3, new List<int>()},
                {4, new List<int> { 5 }},
                {5, new List<int> { 6 }},
                {6, new List<int> { 7, 22 }},
                {7, new List<int> { 21 }},
                {21, new List<int>()},
                {22, new List<int>()},
                {8, new List<int> { 9 }},
                {9, new List<int> { 10 }},
                {10, new List<int> { 11, 24 }},
                {11, new List<int> { 23 }},
                {23, new List<int>()},
                {24, new List<int>()},
                {12, new List<int> { 13 }},
                {13, new List<int> { 14 }},
                {14, new List<int> { 15 }},
                {15, new List<int>()},
                {16, new List<int> { 17 }},
                {17, new List<int> { 18 }},
                {18, new List<int> { 19 }},
                {19, new List<int>()},
            };
    }
}
