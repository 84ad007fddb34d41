/*
 * While enabled, a single RunStatistics component listens to static damage, enemy-defeat and
 * night-start events. It accumulates damage dealt to enemies per source bucket (player, plants,
 * home, other friendly), a per-plant table keyed by plant id plus graft combination, a defeat
 * count, and the distinct appearance ids of non-wild plants at the latest nightfall. Capture turns
 * these into an immutable RunStatisticsSnapshot with a sorted breakdown. CaptureProgress and
 * RestoreProgress copy the same values to and from RunSaveData. For grafted plants the component
 * copies icon pixels into textures it owns and destroys them on reset and destroy.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Farming;
using Fenberio.Farming.Grafting;
using UnityEngine;

namespace Fenberio.Gameplay
{
    /// <summary>
    /// One row of the end-of-run damage table. A null id or name becomes an empty string, and
    /// negative damage becomes 0.
    /// </summary>
    [Serializable]
    public sealed class RunDamageBreakdown
    {
        public RunDamageBreakdown(
            RunDamageSourceKind kind,
            string id,
            string displayName,
            float damage,
            Sprite icon = null)
        {
            Kind = kind;
            Id = id ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Damage = Mathf.Max(0f, damage);
            Icon = icon;
        }

        public RunDamageSourceKind Kind { get; }
        public string Id { get; }
        public string DisplayName { get; }
        public float Damage { get; }
        public Sprite Icon { get; }
    }

    /// <summary>
    /// Read-only statistics built by RunStatistics.Capture; null lists become empty arrays so
    /// readers never need null checks.
    /// </summary>
    public sealed class RunStatisticsSnapshot
    {
        public RunStatisticsSnapshot(
            float totalDamage,
            float playerDamage,
            float homeDamage,
            int enemiesDefeated,
            int dayReached,
            IReadOnlyList<RunDamageBreakdown> damageBreakdown,
            IReadOnlyList<string> lastNightPlantIds = null)
        {
            TotalDamage = Mathf.Max(0f, totalDamage);
            PlayerDamage = Mathf.Max(0f, playerDamage);
            HomeDamage = Mathf.Max(0f, homeDamage);
            EnemiesDefeated = Mathf.Max(0, enemiesDefeated);
            // DayReached is at least 1, matching RunSettlementContext.Day.
            DayReached = Mathf.Max(1, dayReached);
            DamageBreakdown = damageBreakdown ?? Array.Empty<RunDamageBreakdown>();
            LastNightPlantIds = lastNightPlantIds ?? Array.Empty<string>();
        }

        public float TotalDamage { get; }
        public float PlayerDamage { get; }
        public float HomeDamage { get; }
        public int EnemiesDefeated { get; }
        public int DayReached { get; }
        public IReadOnlyList<RunDamageBreakdown> DamageBreakdown { get; }
        public IReadOnlyList<string> LastNightPlantIds { get; }

        /// <summary>
        /// Sums every Plant row whose Id matches, ignoring case. Several rows can share an Id
        /// because RunStatistics splits one species into separate rows per graft combination but
        /// reports the bare PlantId. A blank id returns 0.
        /// </summary>
        public float GetPlantDamage(string plantId)
        {
            if (string.IsNullOrWhiteSpace(plantId))
                return 0f;

            float total = 0f;
            for (int i = 0; i < DamageBreakdown.Count; i++)
            {
                RunDamageBreakdown breakdown = DamageBreakdown[i];
                if (breakdown.Kind == RunDamageSourceKind.Plant
                    && string.Equals(breakdown.Id, plantId, StringComparison.OrdinalIgnoreCase))
                {
                    total += breakdown.Damage;
                }
            }
            return total;
        }

        /// <summary>
        /// Largest single Plant row, not a per-id sum; it is 0 when there are no plant rows. For
        /// example, rows of 30 and 50 for the same id give 50 here, while GetPlantDamage returns
        /// 80.
        /// </summary>
        public float HighestPlantDamage
        {
            get
            {
                float highest = 0f;
                for (int i = 0; i < DamageBreakdown.Count; i++)
                {
                    if (DamageBreakdown[i].Kind == RunDamageSourceKind.Plant)
                    {
                        highest = Mathf.Max(highest, DamageBreakdown[i].Damage);
                    }
                }
                return highest;
            }
        }
    }

    /// <summary>
    /// The negative order makes Unity run this component's callbacks before scripts at the default
    /// order of 0, so Instance and the event handlers are set up early.
    /// </summary>
    [DefaultExecutionOrder(-550)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Gameplay/Run Statistics")]
    public sealed class RunStatistics : MonoBehaviour
    {
        /// <summary>
        /// Running total for one plant key. OwnedIconTexture is set only when Icon was produced by
        /// CloneRuntimeIcon, and it marks the sprite and texture this component must destroy.
        /// </summary>
        private sealed class MutableDamage
        {
            public string Id;
            public string DisplayName;
            public float Damage;
            public Sprite Icon;
            public Texture2D OwnedIconTexture;
        }

        /// <summary>
        /// Keys are the bare plant id or the id plus graft list from BuildPlantDamageKey; the
        /// case-insensitive comparer merges ids that differ only in case.
        /// </summary>
        private readonly Dictionary<string, MutableDamage> plantDamage =
            new Dictionary<string, MutableDamage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Distinct appearance ids in first-seen order, rebuilt at each night start and saved with
        /// the run.
        /// </summary>
        private List<string> lastNightPlantIds = new List<string>();
        private Sprite playerIcon;
        private Sprite homeIcon;
        private Sprite otherFriendlyIcon;

        public static RunStatistics Instance { get; private set; }
        public float TotalDamage { get; private set; }
        public float PlayerDamage { get; private set; }
        public float HomeDamage { get; private set; }
        public float OtherFriendlyDamage { get; private set; }
        public int EnemiesDefeated { get; private set; }

        private void OnEnable()
        {
            // A second enabled copy disables itself without subscribing, so each damage event is
            // counted by one component only.
            if (Instance != null && Instance != this)
            {
                enabled = false;
                return;
            }

            Instance = this;
            // Enabling, or re-enabling, the active instance clears all totals before subscribing.
            ResetRun();
            CharacterHealth.DamageApplied += HandleDamageApplied;
            EnemyRuntimeIdentity.EnemyDefeated += HandleEnemyDefeated;
            TimeController.OnNightStarted += HandleNightStarted;
        }

        private void OnDisable()
        {
            CharacterHealth.DamageApplied -= HandleDamageApplied;
            EnemyRuntimeIdentity.EnemyDefeated -= HandleEnemyDefeated;
            TimeController.OnNightStarted -= HandleNightStarted;
            // Only the owning instance clears Instance, so disabling a rejected duplicate leaves
            // the live one registered.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnDestroy()
        {
            // Frees textures cloned for grafted plant icons; OnDisable does not, so they survive a
            // disable and enable until ResetRun runs.
            ReleaseOwnedPlantIcons();
        }

        /// <summary>
        /// Releasing the icons must happen before plantDamage.Clear, because after the clear the
        /// owned textures can no longer be found.
        /// </summary>
        public void ResetRun()
        {
            ReleaseOwnedPlantIcons();
            TotalDamage = 0f;
            PlayerDamage = 0f;
            HomeDamage = 0f;
            OtherFriendlyDamage = 0f;
            EnemiesDefeated = 0;
            playerIcon = null;
            homeIcon = null;
            otherFriendlyIcon = null;
            plantDamage.Clear();
            lastNightPlantIds.Clear();
        }

        /// <summary>
        /// Saves the numbers and names only, never icons, and skips entries with no positive
        /// damage. The dictionary key is stored next to the id because the two differ for grafted
        /// plants.
        /// </summary>
        public void CaptureProgress(RunSaveData data)
        {
            if (data == null)
                return;

            data.statisticsTotalDamage = TotalDamage;
            data.statisticsPlayerDamage = PlayerDamage;
            data.statisticsHomeDamage = HomeDamage;
            data.statisticsOtherFriendlyDamage = OtherFriendlyDamage;
            data.statisticsEnemiesDefeated = EnemiesDefeated;
            data.plantDamageRows.Clear();
            foreach (KeyValuePair<string, MutableDamage> pair in plantDamage)
            {
                MutableDamage entry = pair.Value;
                if (entry == null || entry.Damage <= 0f)
                    continue;

                data.plantDamageRows.Add(new RunSavePlantDamageRow
                {
                    key = pair.Key,
                    id = entry.Id,
                    displayName = entry.DisplayName,
                    damage = entry.Damage
                });
            }

            data.lastNightPlantIds.Clear();
            data.lastNightPlantIds.AddRange(lastNightPlantIds);
        }

        /// <summary>
        /// Overwrites the current totals and plant table with saved values clamped to non-negative,
        /// skipping null rows and rows with no positive damage. Restored entries have no icon, so
        /// one comes later from AddPlantDamage or ResolvePlantIcon.
        /// </summary>
        public void RestoreProgress(RunSaveData data)
        {
            if (data == null)
                return;

            TotalDamage = Mathf.Max(0f, data.statisticsTotalDamage);
            PlayerDamage = Mathf.Max(0f, data.statisticsPlayerDamage);
            HomeDamage = Mathf.Max(0f, data.statisticsHomeDamage);
            OtherFriendlyDamage = Mathf.Max(0f, data.statisticsOtherFriendlyDamage);
            EnemiesDefeated = Mathf.Max(0, data.statisticsEnemiesDefeated);
            plantDamage.Clear();
            for (int i = 0; i < data.plantDamageRows.Count; i++)
            {
                RunSavePlantDamageRow row = data.plantDamageRows[i];
                if (row == null || row.damage <= 0f)
                    continue;

                // A row with an empty key is filed under its id, or under an empty string when
                // both are missing. The indexer lets a later row with the same key replace an
                // earlier one.
                string key = string.IsNullOrEmpty(row.key) ? row.id ?? string.Empty : row.key;
                plantDamage[key] = new MutableDamage
                {
                    Id = row.id ?? string.Empty,
                    DisplayName = row.displayName ?? string.Empty,
                    Damage = row.damage
                };
            }

            lastNightPlantIds.Clear();
            for (int i = 0; i < data.lastNightPlantIds.Count; i++)
            {
                lastNightPlantIds.Add(data.lastNightPlantIds[i]);
            }
        }

        /// <summary>
        /// Rebuilds the list from PlantInstance.All, skipping null, wild and definition-less plants
        /// and plants with no resolved appearance id. The HashSet drops repeats while the list
        /// keeps first-seen order; for example, plants resolving to A, B, A give [A, B].
        /// </summary>
        private void HandleNightStarted(int day)
        {
            lastNightPlantIds.Clear();
            HashSet<string> appearanceIds = new HashSet<string>();
            IReadOnlyList<PlantInstance> plants = PlantInstance.All;
            for (int i = 0; i < plants.Count; i++)
            {
                PlantInstance plant = plants[i];
                if (plant == null || plant.IsWild)
                    continue;

                PlantDefinition definition = plant.Definition;
                if (definition == null)
                    continue;

                string appearanceId = ResolveAppearanceId(definition);
                if (!string.IsNullOrEmpty(appearanceId) && appearanceIds.Add(appearanceId))
                    lastNightPlantIds.Add(appearanceId);
            }
        }

        /// <summary>
        /// Asks the definition's hybridization settings for the appearance id of its head, body and
        /// root parts. Missing settings or no match yield an empty string, which the caller skips.
        /// </summary>
        private static string ResolveAppearanceId(PlantDefinition definition)
        {
            global::Fenberio.Farming.Hybridization.PlantHybridizationSettings settings = definition.RarityBalanceSettings;
            return settings != null
                && settings.TryGetCombinationAppearanceId(
                    definition.HeadPartAsset,
                    definition.BodyPartAsset,
                    definition.RootPartAsset,
                    out string appearanceID)
                    ? appearanceID
                    : string.Empty;
        }

        /// <summary>
        /// Adds a row for the player, each plant entry, home and other friendly sources, each only
        /// when its damage is positive. Rows are sorted by damage descending, with ties ordered by
        /// ordinal display name; for example, C 90, B 50 and A 50 sort as C, A, B. dayReached is
        /// passed through, and the snapshot clamps it to at least 1.
        /// </summary>
        public RunStatisticsSnapshot Capture(int dayReached)
        {
            List<RunDamageBreakdown> rows = new List<RunDamageBreakdown>();
            // The player's name is read from LocalLeaderboardService at capture time, not when the
            // damage was recorded.
            if (PlayerDamage > 0f)
                rows.Add(new RunDamageBreakdown(RunDamageSourceKind.Player, "player", LocalLeaderboardService.GetPlayerName(), PlayerDamage, ResolvePlayerIcon()));

            foreach (MutableDamage entry in plantDamage.Values)
            {
                if (entry.Damage > 0f)
                    rows.Add(new RunDamageBreakdown(RunDamageSourceKind.Plant, entry.Id, entry.DisplayName, entry.Damage, ResolvePlantIcon(entry)));
            }

            if (HomeDamage > 0f)
                rows.Add(new RunDamageBreakdown(RunDamageSourceKind.Home, "home", "家园", HomeDamage, homeIcon));
            if (OtherFriendlyDamage > 0f)
                rows.Add(new RunDamageBreakdown(RunDamageSourceKind.OtherFriendly, "other", "其他友方单位", OtherFriendlyDamage, otherFriendlyIcon));

            rows.Sort((left, right) =>
            {
                int damageComparison = right.Damage.CompareTo(left.Damage);
                if (damageComparison != 0)
                    return damageComparison;
                return string.CompareOrdinal(left.DisplayName, right.DisplayName);
            });

            return new RunStatisticsSnapshot(
                TotalDamage,
                PlayerDamage,
                HomeDamage,
                EnemiesDefeated,
                dayReached,
                rows,
                lastNightPlantIds);
        }

        /// <summary>
        /// Forwards every CharacterHealth.DamageApplied event to RecordDamage.
        /// </summary>
        private void HandleDamageApplied(CharacterDamageEvent damageEvent)
        {
            RecordDamage(damageEvent);
        }

        /// <summary>
        /// Counts only positive damage to Enemy-faction targets that have a source owner, and the
        /// source's faction picks the bucket. Neutral and Enemy sources return before TotalDamage
        /// changes, so TotalDamage stays the sum of the player, plant, home and other-friendly
        /// totals.
        /// </summary>
        public void RecordDamage(CharacterDamageEvent damageEvent)
        {
            CharacterHealth target = damageEvent.Target;
            CharacterHealth source = damageEvent.SourceOwner;
            if (target == null || target.Faction != CombatFaction.Enemy || source == null || damageEvent.Amount <= 0f)
                return;

            switch (source.Faction)
            {
                case CombatFaction.Player:
                    PlayerDamage += damageEvent.Amount;
                    // The icon is taken from the first player source seen; later sources never
                    // replace it until ResetRun.
                    if (playerIcon == null)
                        playerIcon = FindSourceIcon(source);
                    break;
                case CombatFaction.Plant:
                    AddPlantDamage(source, damageEvent.Amount);
                    break;
                case CombatFaction.Home:
                    HomeDamage += damageEvent.Amount;
                    if (homeIcon == null)
                        homeIcon = FindSourceIcon(source);
                    break;
                case CombatFaction.Neutral:
                case CombatFaction.Enemy:
                    return;
                default:
                    // Any faction not listed above, including values added later, is counted as
                    // other friendly damage.
                    OtherFriendlyDamage += damageEvent.Amount;
                    if (otherFriendlyIcon == null)
                        otherFriendlyIcon = FindSourceIcon(source);
                    break;
            }

            TotalDamage += damageEvent.Amount;
        }

        /// <summary>
        /// Finds the PlantInstance on the source or its parents. The id and display name come from
        /// its definition, falling back to the source GameObject's name when the definition is
        /// missing or the value is blank.
        /// </summary>
        private void AddPlantDamage(CharacterHealth source, float amount)
        {
            PlantInstance plant = source.GetComponent<PlantInstance>();
            if (plant == null)
                plant = source.GetComponentInParent<PlantInstance>();

            PlantDefinition definition = plant != null ? plant.Definition : null;
            string plantId = definition != null && !string.IsNullOrWhiteSpace(definition.PlantId)
                ? definition.PlantId
                : source.name;
            string displayName = definition != null && !string.IsNullOrWhiteSpace(definition.DisplayName)
                ? definition.DisplayName
                : source.name;
            // The graft runtime is read from the plant when one was found; otherwise it is
            // searched upward from the source.
            PlantGraftRuntime graftRuntime = plant != null
                ? plant.GetComponent<PlantGraftRuntime>()
                : source.GetComponentInParent<PlantGraftRuntime>();
            string aggregateKey = BuildPlantDamageKey(plantId, graftRuntime);
            displayName = BuildPlantDamageDisplayName(displayName, graftRuntime);
            bool hasActiveGraft = graftRuntime != null
                && graftRuntime.Grafts != null
                && graftRuntime.Grafts.Count > 0;

            // The first hit for a key creates the entry with its name and icon. Later hits only
            // add damage, keeping the first name and icon.
            if (!plantDamage.TryGetValue(aggregateKey, out MutableDamage entry))
            {
                Sprite sourceIcon = ResolvePlantSourceIcon(plant, source);
                Texture2D ownedTexture = null;
                // A grafted plant gets a pixel copy owned by this component; an ungrafted plant
                // shares its source sprite, which is never destroyed here.
                Sprite entryIcon = hasActiveGraft
                    ? CloneRuntimeIcon(sourceIcon, out ownedTexture)
                    : sourceIcon;
                entry = new MutableDamage
                {
                    Id = plantId,
                    DisplayName = displayName,
                    Icon = entryIcon,
                    OwnedIconTexture = ownedTexture
                };
                plantDamage.Add(aggregateKey, entry);
            }
            else if (entry.Icon == null)
            {
                Sprite sourceIcon = ResolvePlantSourceIcon(plant, source);
                Texture2D ownedTexture = null;
                entry.Icon = hasActiveGraft
                    ? CloneRuntimeIcon(sourceIcon, out ownedTexture)
                    : sourceIcon;
                entry.OwnedIconTexture = ownedTexture;
            }

            entry.Damage += amount;
        }

        /// <summary>
        /// Destroys icons only for entries that own a cloned texture, leaving shared sprites alone.
        /// The entries stay in the dictionary with null icons.
        /// </summary>
        private void ReleaseOwnedPlantIcons()
        {
            foreach (MutableDamage entry in plantDamage.Values)
            {
                if (entry == null || entry.OwnedIconTexture == null)
                    continue;

                if (entry.Icon != null)
                    Destroy(entry.Icon);

                Destroy(entry.OwnedIconTexture);
                entry.Icon = null;
                entry.OwnedIconTexture = null;
            }
        }

        /// <summary>
        /// Copies the sprite's pixel rect into a new RGBA32 texture and wraps it in a new sprite
        /// with matching pivot, pixels per unit and border. It returns the source unchanged, with
        /// ownedTexture null, when there is no texture or reading fails; GetPixels throws
        /// UnityException for unreadable textures.
        /// </summary>
        private static Sprite CloneRuntimeIcon(Sprite source, out Texture2D ownedTexture)
        {
            ownedTexture = null;
            if (source == null || source.texture == null)
                return source;

            try
            {
                Rect rect = source.rect;
                // Rect sizes are rounded to whole pixels and kept at least 1 so the texture
                // constructor and GetPixels get valid sizes.
                int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
                int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
                Color[] pixels = source.texture.GetPixels(
                    Mathf.RoundToInt(rect.x),
                    Mathf.RoundToInt(rect.y),
                    width,
                    height);

                ownedTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = source.name + "_RunIconTexture",
                    filterMode = source.texture.filterMode,
                    wrapMode = TextureWrapMode.Clamp
                };
                ownedTexture.SetPixels(pixels);
                // Apply uploads the pixels. Passing false for makeNoLongerReadable keeps the CPU
                // copy so the texture can still be read.
                ownedTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                // Sprite.pivot is in pixels but Sprite.Create expects a normalized pivot; for
                // example, a pivot of (32, 0) on a 64 by 64 rect becomes (0.5, 0).
                Vector2 pivot = new Vector2(
                    source.pivot.x / rect.width,
                    source.pivot.y / rect.height);
                Sprite sprite = Sprite.Create(
                    ownedTexture,
                    new Rect(0f, 0f, width, height),
                    pivot,
                    source.pixelsPerUnit,
                    0,
                    SpriteMeshType.FullRect,
                    source.border);
                sprite.name = source.name + "_RunIcon";
                return sprite;
            }
            catch (UnityException exception)
            {
                // If SetPixels, Apply or Sprite.Create threw after the texture was created, that
                // texture is destroyed here before falling back to the source sprite.
                if (ownedTexture != null)
                    Destroy(ownedTexture);
                ownedTexture = null;
                Debug.LogWarning(
                    $"[{nameof(RunStatistics)}] Failed to snapshot graft icon '{source.name}': "
                    + exception.Message);
                return source;
            }
        }

        /// <summary>
        /// Ungrafted plants use the bare id, so all of them share one row per species. Each
        /// non-null graft appends "|donorId:part:graftId", with "unknown" for a missing donor. The
        /// order follows Grafts, so the same grafts listed in a different order produce a different
        /// key.
        /// </summary>
        private static string BuildPlantDamageKey(string plantId, PlantGraftRuntime runtime)
        {
            if (runtime == null || runtime.Grafts == null || runtime.Grafts.Count == 0)
                return plantId;

            StringBuilder key = new StringBuilder(plantId);
            for (int i = 0; i < runtime.Grafts.Count; i++)
            {
                ActivePlantPartGraft graft = runtime.Grafts[i];
                if (graft == null)
                    continue;

                key.Append('|')
                    .Append(graft.DonorDefinition != null ? graft.DonorDefinition.PlantId : "unknown")
                    .Append(':')
                    .Append(graft.PartKind)
                    .Append(':')
                    .Append(graft.GraftId);
            }

            return key.ToString();
        }

        /// <summary>
        /// Produces "base + donor·part/donor·part", using a fixed label when a donor name is
        /// missing. When every graft entry is null it returns baseName without the " + " suffix.
        /// </summary>
        private static string BuildPlantDamageDisplayName(string baseName, PlantGraftRuntime runtime)
        {
            if (runtime == null || runtime.Grafts == null || runtime.Grafts.Count == 0)
                return baseName;

            StringBuilder displayName = new StringBuilder(baseName).Append(" + ");
            bool appended = false;
            for (int i = 0; i < runtime.Grafts.Count; i++)
            {
                ActivePlantPartGraft graft = runtime.Grafts[i];
                if (graft == null)
                    continue;

                if (appended)
                    displayName.Append('/');
                string donorName = graft.DonorDefinition != null && !string.IsNullOrWhiteSpace(graft.DonorDefinition.DisplayName)
                    ? graft.DonorDefinition.DisplayName
                    : "未知供体";
                displayName.Append(donorName)
                    .Append('·')
                    .Append(PlantGraftSession.GetPartLabel(graft.PartKind));
                appended = true;
            }

            return appended ? displayName.ToString() : baseName;
        }

        /// <summary>
        /// Prefers the plant's BaseVisualSprite and otherwise uses the first SpriteRenderer found
        /// around the source.
        /// </summary>
        private static Sprite ResolvePlantSourceIcon(PlantInstance plant, CharacterHealth source)
        {
            return plant != null && plant.BaseVisualSprite != null
                ? plant.BaseVisualSprite
                : FindSourceIcon(source);
        }

        /// <summary>
        /// Uses the icon cached from damage events; otherwise it uses the selected skin's sprite
        /// from the default appearance catalog. It returns null if the catalog or skin is missing.
        /// </summary>
        private Sprite ResolvePlayerIcon()
        {
            if (playerIcon != null)
                return playerIcon;

            CharacterAppearanceCatalog appearanceCatalog = CharacterAppearanceCatalog.LoadDefault();
            CharacterSkinDefinition skin = appearanceCatalog != null
                ? appearanceCatalog.FindSkin(CharacterAppearanceSelection.SkinId)
                : null;
            return skin != null ? skin.Sprite : null;
        }

        /// <summary>
        /// Restored entries reach the catalog path: it looks up entry.Id and uses the mature-stage
        /// sprite, or returns null if the id is not found.
        /// </summary>
        private static Sprite ResolvePlantIcon(MutableDamage entry)
        {
            if (entry.Icon != null)
                return entry.Icon;

            PlantCatalog catalog = PlantCatalog.LoadDefault();
            return catalog != null && catalog.TryFind(entry.Id, out PlantDefinition definition)
                ? definition.GetStageSprite(PlantStage.Mature)
                : null;
        }

        private static Sprite FindSourceIcon(CharacterHealth source)
        {
            if (source == null)
                return null;

            // GetComponentInChildren searches the source itself and its children, including
            // inactive ones, before the lookup falls back to parents.
            SpriteRenderer renderer = source.GetComponentInChildren<SpriteRenderer>(true);
            if (renderer == null)
                renderer = source.GetComponentInParent<SpriteRenderer>();
            return renderer != null ? renderer.sprite : null;
        }

        /// <summary>
        /// Counts every EnemyDefeated event, whatever dealt the damage.
        /// </summary>
        private void HandleEnemyDefeated(EnemyRuntimeIdentity enemy)
        {
            EnemiesDefeated++;
        }
    }
}
