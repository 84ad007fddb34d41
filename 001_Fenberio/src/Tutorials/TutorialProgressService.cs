/*
 * Stores per-tutorial completion in PlayerPrefs under a fixed prefix plus the trimmed id, ignoring
 * empty or whitespace ids.
 */
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Stores completion by tutorial id.
    /// </summary>
    public static class TutorialProgressService
    {
        private const string Prefix = "Fenberio.Tutorial.Completed.";

        public static bool IsCompleted(string tutorialId)
        {
            return !string.IsNullOrWhiteSpace(tutorialId)
                && PlayerPrefs.GetInt(Prefix + tutorialId.Trim(), 0) != 0;
        }

        public static void SetCompleted(string tutorialId, bool completed)
        {
            if (string.IsNullOrWhiteSpace(tutorialId))
            {
                return;
            }

            // Trimming means " intro " and "intro" share one key.
            string key = Prefix + tutorialId.Trim();
            if (completed)
            {
                PlayerPrefs.SetInt(key, 1);
            }
            else
            {
                // Not completed removes the key, and IsCompleted then reads the default 0; Save
                // writes the change to disk right away.
                PlayerPrefs.DeleteKey(key);
            }
            PlayerPrefs.Save();
        }
    }
}
