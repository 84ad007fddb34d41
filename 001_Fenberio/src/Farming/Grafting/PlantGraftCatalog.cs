/*
 * Holds the list of graft definitions and the angle used to spread parts after a three-part graft.
 * The asset is loaded once from Resources and cached in a static field. Callers get the shared
 * instance through Load, then ask Find for the first definition that matches a subject and donor
 * plant.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming.Grafting
{
    [CreateAssetMenu(fileName = "PlantGraftCatalog", menuName = "Fenberio/Farming/Plant Graft Catalog")]
    public sealed class PlantGraftCatalog : ScriptableObject
    {
        private const string ResourcesPath = "Catalogs/PlantGraftCatalog";
        private static PlantGraftCatalog cached;

        [SerializeField, HideInInspector] private List<PlantGraftDefinition> grafts = new();

        [Header("三部件嫁接")]
        [SerializeField, Range(0f, 180f), Tooltip("嫁接后同类原部件与新部件之间的夹角。两者分别围绕原部件角度旋转 -夹角/2 与 +夹角/2。")]
        private float partSeparationAngle = 30f;

        public IReadOnlyList<PlantGraftDefinition> Grafts => grafts;
        /// <summary>
        /// Clamped again on read because the Range attribute only limits inspector edits, so
        /// callers always get a value from 0 to 180.
        /// </summary>
        public float PartSeparationAngle => Mathf.Clamp(partSeparationAngle, 0f, 180f);

        public static PlantGraftCatalog Load()
        {
            // A failed load leaves the cache null, so the next call tries Resources again.
            if (cached == null)
            {
                cached = Resources.Load<PlantGraftCatalog>(ResourcesPath);
            }
            return cached;
        }

        public PlantGraftDefinition Find(PlantDefinition subject, PlantDefinition donor)
        {
            for (int i = 0; i < grafts.Count; i++)
            {
                PlantGraftDefinition graft = grafts[i];
                // Null entries are skipped, and list order decides which match wins when several
                // definitions fit the same pair.
                if (graft != null && graft.Matches(subject, donor))
                    return graft;
            }
            return null;
        }
    }
}
