/*
 * Asset that holds a list of loading tips edited in the inspector. It has helpers that return the
 * first or a random non-blank tip, and a way to replace the whole list from code.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.UI
{
    [CreateAssetMenu(fileName = "LoadingTips", menuName = "Fenberio/UI/Loading Tips")]
    public sealed class LoadingTipsDefinition : ScriptableObject
    {
        [SerializeField]
        [TextArea(2, 4)]
        private List<string> tips = new List<string>();

        public IReadOnlyList<string> Tips => tips;

        /// <summary>
        /// Counts every entry, blank ones included, and is 0 when the list is null.
        /// </summary>
        public int Count => tips == null ? 0 : tips.Count;

        public string FirstTip
        {
            get
            {
                if (tips == null)
                {
                    return string.Empty;
                }

                // Skips null, empty and whitespace-only entries. If every entry is blank, the
                // result is an empty string rather than null.
                for (int index = 0; index < tips.Count; index++)
                {
                    if (!string.IsNullOrWhiteSpace(tips[index]))
                    {
                        return tips[index];
                    }
                }

                return string.Empty;
            }
        }

        public string GetRandomTip()
        {
            if (tips == null || tips.Count == 0)
            {
                return string.Empty;
            }

            // The integer overload of Random.Range excludes its upper bound, so start is always a
            // valid index. The scan then wraps around from there: with 4 tips and start 3, the
            // order is 3, 0, 1, 2, so each tip is tried once and blank ones are passed over.
            int start = Random.Range(0, tips.Count);
            for (int offset = 0; offset < tips.Count; offset++)
            {
                string candidate = tips[(start + offset) % tips.Count];
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }

        public void ReplaceTips(IReadOnlyList<string> values)
        {
            // The values are copied into a new list, so later changes to the caller's list do not
            // reach the asset. A null argument gives an empty list.
            tips = values == null ? new List<string>() : new List<string>(values);
        }
    }
}
