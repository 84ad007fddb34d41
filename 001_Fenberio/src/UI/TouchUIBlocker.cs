/*
 * Keeps one static set of claimed finger IDs shared across the whole app, which any caller can
 * claim, release, query or empty.
 */
using System.Collections.Generic;

namespace Fenberio.UI
{
    public static class TouchUIBlocker
    {
        private static readonly HashSet<int> claimedFingers = new HashSet<int>();

        /// <summary>
        /// Claiming an ID twice, or releasing one that is not claimed, changes nothing.
        /// </summary>
        public static void Claim(int fingerId) => claimedFingers.Add(fingerId);
        public static void Release(int fingerId) => claimedFingers.Remove(fingerId);
        public static bool IsClaimed(int fingerId) => claimedFingers.Contains(fingerId);
        public static bool AnyClaimed => claimedFingers.Count > 0;
        public static void ClearAll() => claimedFingers.Clear();
    }
}
