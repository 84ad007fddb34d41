/*
 * Serializable pair of a spawn point id and a display label; the getters trim whitespace and fall
 * back to the id when the label is blank.
 */
using System;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [Serializable]
    public sealed class TutorialNightSpawnPointGuide
    {
        [SerializeField] private string spawnPointId;
        [SerializeField] private string displayName;

        /// <summary>
        /// A null id reads as an empty string.
        /// </summary>
        public string SpawnPointId => spawnPointId?.Trim() ?? string.Empty;
        public string DisplayName => string.IsNullOrWhiteSpace(displayName)
            ? SpawnPointId
            : displayName.Trim();

        public TutorialNightSpawnPointGuide(string id, string label)
        {
            spawnPointId = id;
            displayName = label;
        }
    }
}
