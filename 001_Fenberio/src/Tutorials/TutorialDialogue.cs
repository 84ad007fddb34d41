/*
 * Holds serializable tutorial dialogue data: pages that carry text, permitted gameplay actions, a
 * completion target, prompt layout and HUD unlocks, and a collection that stores those pages in
 * one flat list tagged by a placement id. A page decides whether a reported gameplay event
 * completes it through MatchesTargetEvent. It resolves its object target from a direct reference
 * or from a loaded-scene lookup. The collection moves pages out of older nested groups with
 * EnsureFlatList, then builds group views by id on demand for Groups and Find. ReplacePages and
 * EnsureGroupOrder edit the flat list in place.
 */
using System;
using System.Collections.Generic;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// One tutorial text step. Its placement id and display name tie it to a group in the
    /// collection's flat list. Most other fields are authored in the inspector and read back
    /// through clamped or null-safe properties.
    /// </summary>
    [Serializable]
    public sealed class TutorialDialoguePage
    {
        /// <summary>
        /// ResolveObjectiveText returns this for every page without a target, whatever the
        /// objective field holds.
        /// </summary>
        public const string DefaultUntargetedObjective = "点击屏幕跳至下句";

        /// <summary>
        /// Placement key. The collection compares it ordinally, after ConfigurationId trims it,
        /// when it groups, finds, reorders and replaces pages. ConfigurePlacement writes it.
        /// </summary>
        [SerializeField] [HideInInspector] private string configurationId;
        /// <summary>
        /// Read as stored, untrimmed, when it is non-blank; otherwise ConfigurationDisplayName
        /// falls back to the id.
        /// </summary>
        [SerializeField] [HideInInspector] private string configurationDisplayName;
        [SerializeField] [HideInInspector] private MultiPlatformText title;
        /// <summary>
        /// Starts in the shared form. The parameterless constructor and ConfigureSharedBody
        /// reassign it the same way.
        /// </summary>
        [SerializeField] private MultiPlatformText body = MultiPlatformText.Shared();
        [SerializeField]
        [Tooltip("显示本条文本期间允许玩家执行的操作；选择 None 时会冻结玩家输入、日期推进及植物／怪物 Tick，但不会修改 Time.timeScale。")]
        private GameplayAction allowedActions;
        [SerializeField]
        [Tooltip("选择具体操作后，只有收到相同类型且符合指定对象／物品的真实操作事件，才会进入下一条。")]
        private TutorialDialogueTargetType targetType = TutorialDialogueTargetType.None;
        /// <summary>
        /// Direct reference for object targets. ResolveTargetObject uses it only while it belongs
        /// to a valid scene; otherwise it looks the target up by targetObjectName.
        /// </summary>
        [SerializeField] private Transform targetObject;
        [SerializeField]
        [Tooltip("留空表示接受当前步骤正在引导的同类对象；也可填写唯一 GO 名称或完整层级路径。")]
        private string targetObjectName;
        [SerializeField]
        [Tooltip("留空表示接受当前步骤正在引导的同类物品。")]
        private ItemDefinition targetItem;
        [SerializeField] private MultiPlatformText objective;
        [SerializeField]
        [Tooltip("仅“自动下一条”模式使用；左键下一条由玩家确认，不应用此时间限制。")]
        private float minimumDisplayDuration = 2f;
        [SerializeField]
        [Tooltip("相对于 TutorialHUD 中手调气泡框尺寸的倍率。1 表示保持 Prefab 原始大小。")]
        private float promptScale = 1f;
        [SerializeField]
        [Tooltip("相对于 TutorialHUD 中手调气泡框位置的 UI 像素偏移。")]
        private Vector2 promptOffset = Vector2.zero;
        [SerializeField]
        [Tooltip("本条 Text 开始显示时，按场景 GO 路径解锁挂有 TutorialHudUnlockable 的节点。例如 ExplorationHUD/GameplaySpeedControls。")]
        private List<string> hudUnlockPaths = new List<string>();
        /// <summary>
        /// Direct component references. UnlockConfiguredHudElements unlocks them after the
        /// path-based entries. ConfigureHudUnlocks replaces the whole list.
        /// </summary>
        [SerializeField] [HideInInspector] private List<TutorialHudUnlockable> hudUnlocks = new List<TutorialHudUnlockable>();
        [SerializeField]
        [Tooltip("开启后，进入本条 Text 时会立即关闭当前世界右键详情；不会关闭仓库、杂交等业务界面。")]
        private bool dismissWorldDetailsBeforeFocus;
        /// <summary>
        /// The Focus property recreates a default instance whenever this field is null, so callers
        /// never receive null.
        /// </summary>
        [SerializeField]
        private TutorialDialogueFocusConfiguration focus = new TutorialDialogueFocusConfiguration();

        [NonSerialized] private bool hasInspectorAdvanceMode;
        [NonSerialized] private TutorialDialogueAdvanceMode inspectorAdvanceMode;

        public TutorialDialoguePage()
        {
            body = MultiPlatformText.Shared();
        }

        public TutorialDialoguePage(
            MultiPlatformText configuredTitle,
            MultiPlatformText configuredBody,
            MultiPlatformText configuredObjective,
            float duration)
        {
            title = configuredTitle;
            // The body is rebuilt through MultiPlatformText.Shared from the given body's
            // SharedText instead of being assigned directly. Title and objective are assigned as
            // given.
            body = MultiPlatformText.Shared(configuredBody.SharedText);
            objective = configuredObjective;
            // A negative duration is stored as 0; for example, -1.5 becomes 0.
            minimumDisplayDuration = Mathf.Max(0f, duration);
        }

        public string ConfigurationId
        {
            // Null reads as empty and surrounding whitespace is dropped, so an id stored as "
            // intro " groups with "intro".
            get { return configurationId?.Trim() ?? string.Empty; }
        }

        public string ConfigurationDisplayName
        {
            get
            {
                // Fallbacks run in this order: a non-blank stored name as stored, then the trimmed
                // id, then a fixed placeholder label when the id is blank too.
                if (!string.IsNullOrWhiteSpace(configurationDisplayName))
                    return configurationDisplayName;

                return string.IsNullOrWhiteSpace(ConfigurationId)
                    ? "未配置位置"
                    : ConfigurationId;
            }
        }

        public MultiPlatformText Title
        {
            get { return title; }
        }

        public MultiPlatformText Body
        {
            get { return body; }
        }

        public GameplayAction AllowedActions
        {
            get { return allowedActions; }
        }

        public TutorialDialogueTargetType TargetType
        {
            get { return targetType; }
        }

        public bool HasTarget
        {
            get { return targetType != TutorialDialogueTargetType.None; }
        }

        public Transform TargetObject
        {
            get { return targetObject; }
        }

        public string TargetObjectName
        {
            get { return targetObjectName?.Trim() ?? string.Empty; }
        }

        public ItemDefinition TargetItem
        {
            get { return targetItem; }
        }

        public MultiPlatformText Objective
        {
            get { return objective; }
        }

        public string ResolveObjectiveText()
        {
            // Targeted pages read the authored objective. Untargeted pages ignore it, so an
            // objective left on an untargeted page never appears through this method.
            return HasTarget ? objective.GetText() : DefaultUntargetedObjective;
        }

        public float MinimumDisplayDuration
        {
            // Clamped on read as well as in the constructor, because the serialized field can be
            // set directly in the inspector.
            get { return Mathf.Max(0f, minimumDisplayDuration); }
        }

        public float PromptScale
        {
            // Floored at 0.01, so an authored 0 or a negative scale reads as 0.01.
            // ConfigurePromptLayout applies the same floor on write.
            get { return Mathf.Max(0.01f, promptScale); }
        }

        public Vector2 PromptOffset
        {
            get { return promptOffset; }
        }

        public IReadOnlyList<string> HudUnlockPaths
        {
            // A null list is replaced with an empty one on first read, so callers can iterate
            // without null checks. HudUnlocks and Focus do the same.
            get { return hudUnlockPaths ?? (hudUnlockPaths = new List<string>()); }
        }

        public IReadOnlyList<TutorialHudUnlockable> HudUnlocks
        {
            get { return hudUnlocks ?? (hudUnlocks = new List<TutorialHudUnlockable>()); }
        }

        public bool DismissWorldDetailsAtDialogueStart
        {
            // Reads the same flag that ConfigureDismissWorldDetailsAtDialogueStart and both
            // obsolete aliases write.
            get { return dismissWorldDetailsBeforeFocus; }
        }

        public TutorialDialogueFocusConfiguration Focus
        {
            get { return focus ?? (focus = new TutorialDialogueFocusConfiguration()); }
        }

        private void FindTargetObjectInScene()
        {
            string findName = string.IsNullOrWhiteSpace(targetObjectName)
                ? (targetObject != null ? targetObject.name : string.Empty)
                : targetObjectName.Trim();
            Transform found = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(findName, false);
            if (found == null)
            {
                Debug.LogWarning("[Tutorial] 当前已加载 Scene 中没有找到目标 GO：'" + findName + "'.");
                return;
            }

            targetObject = found;
            targetObjectName = findName.Contains("/") ? findName : found.name;
        }

        /// <summary>
        /// Rebuilds the body in shared form from its current SharedText. Returns true when the body
        /// was not shared or when its RawSharedText differed ordinally from SharedText. The body is
        /// reassigned even when the method returns false.
        /// </summary>
        public bool ConfigureSharedBody()
        {
            string text = body.SharedText;
            bool changed = !body.IsShared || !string.Equals(text, body.RawSharedText, StringComparison.Ordinal);
            body = MultiPlatformText.Shared(text);
            return changed;
        }

        /// <summary>
        /// Normalises before comparing: the id is trimmed, with null becoming empty, and a blank
        /// display name falls back to that id. The comparison is ordinal against the raw fields, so
        /// an untrimmed stored id counts as a change. Example: (" intro ", null) stores "intro" and
        /// "intro" and returns true; an identical second call returns false.
        /// </summary>
        public bool ConfigurePlacement(string configuredId, string displayName)
        {
            string normalizedId = configuredId?.Trim() ?? string.Empty;
            string normalizedName = string.IsNullOrWhiteSpace(displayName)
                ? normalizedId
                : displayName.Trim();
            if (string.Equals(configurationId, normalizedId, StringComparison.Ordinal)
                && string.Equals(configurationDisplayName, normalizedName, StringComparison.Ordinal))
            {
                return false;
            }

            configurationId = normalizedId;
            configurationDisplayName = normalizedName;
            return true;
        }

        public bool ConfigureAllowedActions(GameplayAction configuredActions)
        {
            // Equal flags return false without a write, so the result reports only real changes.
            if (allowedActions == configuredActions)
                return false;

            allowedActions = configuredActions;
            return true;
        }

        public bool ConfigurePromptLayout(float configuredScale, Vector2 configuredOffset)
        {
            // The scale gets the same 0.01 floor as PromptScale before the comparison and is
            // compared with Mathf.Approximately. For example, (0, zero) on a page already at 0.01
            // with a zero offset returns false.
            float normalizedScale = Mathf.Max(0.01f, configuredScale);
            if (Mathf.Approximately(promptScale, normalizedScale)
                && promptOffset == configuredOffset)
            {
                return false;
            }

            promptScale = normalizedScale;
            promptOffset = configuredOffset;
            return true;
        }

        public void ConfigureHudUnlocks(IEnumerable<TutorialHudUnlockable> configuredUnlocks)
        {
            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not reach the page. Null clears the list.
            hudUnlocks = configuredUnlocks != null
                ? new List<TutorialHudUnlockable>(configuredUnlocks)
                : new List<TutorialHudUnlockable>();
        }

        public void ConfigureHudUnlockPaths(IEnumerable<string> configuredPaths)
        {
            // Same copy-or-clear rule as ConfigureHudUnlocks, applied to the path list.
            hudUnlockPaths = configuredPaths != null
                ? new List<string>(configuredPaths)
                : new List<string>();
        }

        public void ConfigureDismissWorldDetailsAtDialogueStart(bool enabled)
        {
            dismissWorldDetailsBeforeFocus = enabled;
        }

        /// <summary>
        /// Forwards to the start-time setter; this alias and the one below write the same flag.
        /// </summary>
        [Obsolete("请改用 ConfigureDismissWorldDetailsAtDialogueStart。")]
        public void ConfigureDismissWorldDetailsAtDialogueEnd(bool enabled)
        {
            ConfigureDismissWorldDetailsAtDialogueStart(enabled);
        }

        [Obsolete("请改用 ConfigureDismissWorldDetailsAtDialogueStart。")]
        public void ConfigureDismissWorldDetailsBeforeFocus(bool enabled)
        {
            ConfigureDismissWorldDetailsAtDialogueStart(enabled);
        }

        /// <summary>
        /// Path-based unlocks run first, then the direct references, each in list order, and
        /// animate is passed through unchanged. Empty lists make the call do nothing.
        /// </summary>
        public void UnlockConfiguredHudElements(bool animate = true)
        {
            IReadOnlyList<string> paths = HudUnlockPaths;
            for (int i = 0; i < paths.Count; i++)
                TutorialHudUnlockable.UnlockByGameObjectPath(paths[i], animate);

            IReadOnlyList<TutorialHudUnlockable> runtimeUnlocks = HudUnlocks;
            for (int i = 0; i < runtimeUnlocks.Count; i++)
                TutorialHudUnlockable.UnlockConfiguredReference(runtimeUnlocks[i], animate);
        }

        internal void SetInspectorContext(
            TutorialDialogueAdvanceMode configuredMode,
            UnityEngine.Object configuredOwner)
        {
            hasInspectorAdvanceMode = true;
            inspectorAdvanceMode = configuredMode;
        }

        /// <summary>
        /// Overwrites all four target fields together, so any omitted argument clears the previous
        /// object, name or item. When no name is given, the object's own name is stored, which lets
        /// ResolveTargetObject find the target by name if the reference is not in a valid scene.
        /// </summary>
        public void ConfigureTarget(
            TutorialDialogueTargetType configuredType,
            Transform configuredObject = null,
            string configuredObjectName = null,
            ItemDefinition configuredItem = null)
        {
            targetType = configuredType;
            targetObject = configuredObject;
            targetObjectName = string.IsNullOrWhiteSpace(configuredObjectName)
                ? (configuredObject != null ? configuredObject.name : string.Empty)
                : configuredObjectName.Trim();
            targetItem = configuredItem;
        }

        /// <summary>
        /// The reported type must equal the target type exactly. Object-type targets then need the
        /// reported transform to be the resolved target, a descendant or an ancestor of it, unless
        /// neither an object nor a name is configured. Item-type targets need the same item unless
        /// none is configured. Types in both sets are checked against both; a type in neither set
        /// matches on type alone. A page without a target never matches.
        /// </summary>
        public bool MatchesTargetEvent(
            TutorialDialogueTargetType reportedType,
            Transform reportedObject,
            ItemDefinition reportedItem)
        {
            if (!HasTarget || targetType != reportedType)
                return false;

            if (UsesObjectTarget)
            {
                // Only an explicit object or name makes the object check mandatory. With both
                // empty, any reported object is accepted, including null.
                bool requiresSpecificObject = targetObject != null ||
                    !string.IsNullOrWhiteSpace(targetObjectName);
                Transform resolvedTarget = ResolveTargetObject();
                // A configured target that cannot be found in the loaded scenes rejects the event
                // rather than accepting any object. Example: with target Plot, a report for its
                // child Soil passes through reported.IsChildOf(configured).
                if (requiresSpecificObject &&
                    (resolvedTarget == null || !IsSameObjectOrHierarchy(resolvedTarget, reportedObject)))
                {
                    return false;
                }
            }

            // A null configured item skips this check, so any reported item is accepted, including
            // none.
            if (UsesItemTarget && targetItem != null && targetItem != reportedItem)
                return false;

            return true;
        }

        private bool UsesObjectTarget
        {
            get { return UsesObjectTargetType(targetType); }
        }

        private bool UsesItemTarget
        {
            get { return UsesItemTargetType(targetType); }
        }

        private Transform ResolveTargetObject()
        {
            // The direct reference wins only when it lives in a valid scene. A reference without
            // one, such as a prefab asset, falls through to the name lookup.
            if (targetObject != null && targetObject.gameObject.scene.IsValid())
                return targetObject;

            // The stored name or path takes precedence over the reference's own name, matching the
            // order used by ConfigureTarget.
            string findName = !string.IsNullOrWhiteSpace(targetObjectName)
                ? targetObjectName
                : (targetObject != null ? targetObject.name : string.Empty);
            return TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(findName, false);
        }

        /// <summary>
        /// Accepts equality or an ancestor relation in either direction, so a report for a child of
        /// the target or for a parent that contains it both match. A null configured transform
        /// accepts anything, and a null report is rejected.
        /// </summary>
        private static bool IsSameObjectOrHierarchy(Transform configured, Transform reported)
        {
            if (configured == null)
                return true;
            if (reported == null)
                return false;

            return reported == configured ||
                   reported.IsChildOf(configured) ||
                   configured.IsChildOf(reported);
        }

        /// <summary>
        /// Types whose events are checked against the object target. Several of these also appear
        /// in UsesItemTargetType, and MatchesTargetEvent then checks both the object and the item.
        /// </summary>
        private static bool UsesObjectTargetType(TutorialDialogueTargetType type)
        {
            switch (type)
            {
                case TutorialDialogueTargetType.InteractWithObject:
                case TutorialDialogueTargetType.ViewObjectDetails:
                case TutorialDialogueTargetType.DismissObjectDetails:
                case TutorialDialogueTargetType.GatherObject:
                case TutorialDialogueTargetType.PlantSeed:
                case TutorialDialogueTargetType.CollectWater:
                case TutorialDialogueTargetType.WaterPlot:
                case TutorialDialogueTargetType.FertilizePlant:
                case TutorialDialogueTargetType.HarvestPlant:
                case TutorialDialogueTargetType.DepositToStorage:
                case TutorialDialogueTargetType.ReachArrivalArea:
                case TutorialDialogueTargetType.AutoPlantFromWildIndicator:
                case TutorialDialogueTargetType.AutoPlantFromSeedDrag:
                case TutorialDialogueTargetType.AutoFertilizeFromDrag:
                case TutorialDialogueTargetType.QueueAutomaticGather:
                case TutorialDialogueTargetType.QueueAutomaticInteraction:
                case TutorialDialogueTargetType.QueueAutomaticPickup:
                case TutorialDialogueTargetType.AutoSellFromDrag:
                case TutorialDialogueTargetType.AutoOfferToWellFromDrag:
                case TutorialDialogueTargetType.AutoExchangeWithRiverGodFromDrag:
                case TutorialDialogueTargetType.AutoPlaceToolFromDrag:
                case TutorialDialogueTargetType.AutomaticWateringCompleted:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Types whose events are checked against the item target. A type absent from both lists
        /// matches on its type alone.
        /// </summary>
        private static bool UsesItemTargetType(TutorialDialogueTargetType type)
        {
            switch (type)
            {
                case TutorialDialogueTargetType.CollectDroppedItem:
                case TutorialDialogueTargetType.SelectHotbarItem:
                case TutorialDialogueTargetType.PlantSeed:
                case TutorialDialogueTargetType.CollectWater:
                case TutorialDialogueTargetType.FertilizePlant:
                case TutorialDialogueTargetType.EquipWeapon:
                case TutorialDialogueTargetType.AutoPlantFromWildIndicator:
                case TutorialDialogueTargetType.AutoPlantFromSeedDrag:
                case TutorialDialogueTargetType.AutoFertilizeFromDrag:
                case TutorialDialogueTargetType.AutoSellFromDrag:
                case TutorialDialogueTargetType.AutoOfferToWellFromDrag:
                case TutorialDialogueTargetType.AutoExchangeWithRiverGodFromDrag:
                case TutorialDialogueTargetType.AutoPlaceToolFromDrag:
                    return true;
                default:
                    return false;
            }
        }

        private void SyncTargetName()
        {
            if (targetObject != null)
                targetObjectName = targetObject.name;
        }


        private bool ShouldShowMinimumDisplayDuration()
        {
            return !hasInspectorAdvanceMode ||
                   inspectorAdvanceMode == TutorialDialogueAdvanceMode.Automatic;
        }
    }

    /// <summary>
    /// Ordered flat list of pages, grouped by each page's placement id. The hidden nested group
    /// list is kept for migration and serves as the fallback while no flat data exists. The
    /// revision integers are stored stamps that callers set and read; only flatListRevision changes
    /// behaviour inside this class.
    /// </summary>
    [Serializable]
    public sealed class TutorialDialogueCollection
    {
        /// <summary>
        /// Older nested storage. EnsureFlatList, FindLegacyGroup, ContainsPage and BuildGroupViews
        /// read it, and this class never writes to it.
        /// </summary>
        [SerializeField] [HideInInspector] private List<TutorialDialogueGroup> groups = new List<TutorialDialogueGroup>();
        [SerializeField] private List<TutorialDialoguePage> pages = new List<TutorialDialoguePage>();
        [SerializeField] [HideInInspector] private int contentRevision;
        [SerializeField] [HideInInspector] private int allowedActionsRevision;
        /// <summary>
        /// A non-zero value marks the data as migrated: Find and Groups then ignore the legacy
        /// groups even when pages is empty.
        /// </summary>
        [SerializeField] [HideInInspector] private int flatListRevision;
        [SerializeField] [HideInInspector] private int sharedBodyRevision;
        [NonSerialized] private UnityEngine.Object inspectorOwner;

        public IReadOnlyList<TutorialDialogueGroup> Groups
        {
            // Builds new group objects on every read, so replacing a returned group's pages does
            // not change the collection, although the pages inside are the stored instances. The
            // exception is the case where the legacy list itself is returned.
            get { return BuildGroupViews(); }
        }

        public IReadOnlyList<TutorialDialoguePage> Pages
        {
            get { return pages; }
        }

        public int ContentRevision
        {
            get { return contentRevision; }
        }

        public int AllowedActionsRevision
        {
            get { return allowedActionsRevision; }
        }

        public int FlatListRevision
        {
            get { return flatListRevision; }
        }

        public int SharedBodyRevision
        {
            get { return sharedBodyRevision; }
        }

        private void RemovePageFromInspector(TutorialDialoguePage page)
        {
            if (page == null || pages == null)
                return;
            for (int i = 0; i < pages.Count; i++)
            {
                if (ReferenceEquals(pages[i], page))
                {
                    pages.RemoveAt(i);
                    return;
                }
            }
        }

        public void SetContentRevision(int revision)
        {
            // Negative revisions are stored as 0. The other setters and EnsureFlatList apply the
            // same floor.
            contentRevision = Mathf.Max(0, revision);
        }

        public void SetAllowedActionsRevision(int revision)
        {
            allowedActionsRevision = Mathf.Max(0, revision);
        }

        public void SetSharedBodyRevision(int revision)
        {
            sharedBodyRevision = Mathf.Max(0, revision);
        }

        /// <summary>
        /// Passes the advance mode to each non-null page; a null page list is left alone.
        /// </summary>
        public void PrepareInspector(TutorialDialogueAdvanceMode configuredAdvanceMode,
            UnityEngine.Object configuredOwner = null)
        {
            inspectorOwner = configuredOwner;
            if (pages == null)
                return;
            for (int i = 0; i < pages.Count; i++)
                pages[i]?.SetInspectorContext(configuredAdvanceMode, configuredOwner);
        }

        /// <summary>
        /// One-way migration into the flat list. It is skipped when the stored stamp already
        /// reaches the requested revision and pages exist. Legacy pages are copied only while the
        /// flat list is empty, each tagged with its group's id and display name, and the legacy
        /// groups stay in place. Example: revision 2, stamp 0, no pages and one group "g" with two
        /// pages: pages gains both pages tagged "g", the stamp becomes 2, and the method returns
        /// true.
        /// </summary>
        public bool EnsureFlatList(int revision)
        {
            int normalizedRevision = Mathf.Max(0, revision);
            if (flatListRevision >= normalizedRevision && pages != null)
                return false;

            bool changed = false;
            if (pages == null)
            {
                pages = new List<TutorialDialoguePage>();
                changed = true;
            }

            // A non-empty flat list is never merged with legacy data, so a rerun with a higher
            // revision only raises the stamp.
            if (pages.Count == 0 && groups != null)
            {
                for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    TutorialDialogueGroup group = groups[groupIndex];
                    IReadOnlyList<TutorialDialoguePage> legacyPages = group?.Pages;
                    for (int pageIndex = 0; legacyPages != null && pageIndex < legacyPages.Count; pageIndex++)
                    {
                        TutorialDialoguePage page = legacyPages[pageIndex];
                        if (page == null)
                            continue;
                        page.ConfigurePlacement(group.Id, group.DisplayName);
                        pages.Add(page);
                        changed = true;
                    }
                }
            }

            if (flatListRevision != normalizedRevision)
            {
                flatListRevision = normalizedRevision;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Returns null for a blank id. Once the data is migrated or populated, it builds a fresh
        /// group from every page with the trimmed id, in list order, named after the first match.
        /// Otherwise it looks the id up among the legacy groups. The fresh group is not stored, so
        /// replacing its pages has no effect on the collection.
        /// </summary>
        public TutorialDialogueGroup Find(string groupId)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return null;

            string normalizedId = groupId.Trim();
            if (flatListRevision > 0 || (pages != null && pages.Count > 0))
            {
                List<TutorialDialoguePage> matching = new List<TutorialDialoguePage>();
                string displayName = normalizedId;
                for (int i = 0; pages != null && i < pages.Count; i++)
                {
                    TutorialDialoguePage page = pages[i];
                    if (page == null || !string.Equals(page.ConfigurationId, normalizedId, StringComparison.Ordinal))
                        continue;
                    if (matching.Count == 0)
                        displayName = page.ConfigurationDisplayName;
                    matching.Add(page);
                }
                if (matching.Count == 0)
                    return null;

                TutorialDialogueGroup result = new TutorialDialogueGroup(normalizedId, displayName, null);
                result.ReplacePages(matching);
                return result;
            }

            return FindLegacyGroup(normalizedId);
        }

        /// <summary>
        /// Checks references across both stores, so a page that still lives only in a legacy group
        /// is found.
        /// </summary>
        public bool ContainsPage(TutorialDialoguePage page)
        {
            if (page == null)
                return false;
            if (pages != null)
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    if (ReferenceEquals(pages[i], page))
                        return true;
                }
            }
            if (groups == null)
                return false;
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                IReadOnlyList<TutorialDialoguePage> legacyPages = groups[groupIndex]?.Pages;
                for (int pageIndex = 0; legacyPages != null && pageIndex < legacyPages.Count; pageIndex++)
                {
                    if (ReferenceEquals(legacyPages[pageIndex], page))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a single page under the id only when Find sees nothing for it, so repeated calls
        /// with the same id add at most one page. In legacy mode Find searches the old groups; once
        /// a page is added here, later lookups use the flat list.
        /// </summary>
        public bool EnsureGroup(
            string groupId,
            string displayName,
            MultiPlatformText title,
            MultiPlatformText body,
            MultiPlatformText objective,
            float minimumDisplayDuration)
        {
            if (string.IsNullOrWhiteSpace(groupId) || Find(groupId) != null)
                return false;

            if (pages == null)
                pages = new List<TutorialDialoguePage>();
            TutorialDialoguePage page = new TutorialDialoguePage(
                title, body, objective, minimumDisplayDuration);
            page.ConfigurePlacement(groupId, displayName);
            pages.Add(page);
            return true;
        }

        /// <summary>
        /// Stable reorder: pages whose id appears in orderedGroupIds come first, in that order of
        /// ids and keeping their relative order, followed by all other pages as before. Example:
        /// [B1, A1, B2, C1] with order [A, B] becomes [A1, B1, B2, C1]. Returns false without
        /// writing when nothing moved.
        /// </summary>
        public bool EnsureGroupOrder(IReadOnlyList<string> orderedGroupIds)
        {
            if (pages == null || pages.Count <= 1 || orderedGroupIds == null)
                return false;

            List<TutorialDialoguePage> ordered = new List<TutorialDialoguePage>(pages.Count);
            // Prevents a page from being added twice when an id is listed twice or the same
            // instance appears more than once in pages.
            HashSet<TutorialDialoguePage> added = new HashSet<TutorialDialoguePage>();
            for (int groupIndex = 0; groupIndex < orderedGroupIds.Count; groupIndex++)
            {
                // Ids are compared as given, without trimming, against the trimmed
                // ConfigurationId.
                string id = orderedGroupIds[groupIndex];
                for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
                {
                    TutorialDialoguePage page = pages[pageIndex];
                    if (page != null
                        && string.Equals(page.ConfigurationId, id, StringComparison.Ordinal)
                        && added.Add(page))
                    {
                        ordered.Add(page);
                    }
                }
            }
            for (int i = 0; i < pages.Count; i++)
            {
                TutorialDialoguePage page = pages[i];
                if (page != null && added.Add(page))
                    ordered.Add(page);
            }

            // A count mismatch means null entries or repeated instances were dropped, which also
            // counts as a change.
            bool changed = ordered.Count != pages.Count;
            for (int i = 0; !changed && i < pages.Count; i++)
            {
                if (!ReferenceEquals(pages[i], ordered[i]))
                    changed = true;
            }
            if (!changed)
                return false;

            pages = ordered;
            return true;
        }

        /// <summary>
        /// Swaps all pages of one id for the given pages, placed where the id's first page was, or
        /// at the end when the id is absent. Example: [A1, X, A2, Y] replaced for A with [N1, N2]
        /// gives [N1, N2, X, Y]. Replacement pages are re-tagged with the id and the old first
        /// page's display name, and nulls are dropped. Returns true for any non-blank id, even when
        /// nothing changed.
        /// </summary>
        public bool ReplacePages(string groupId, IEnumerable<TutorialDialoguePage> configuredPages)
        {
            if (string.IsNullOrWhiteSpace(groupId))
                return false;

            string normalizedId = groupId.Trim();
            if (pages == null)
                pages = new List<TutorialDialoguePage>();

            int insertionIndex = pages.Count;
            string displayName = normalizedId;
            for (int i = 0; i < pages.Count; i++)
            {
                TutorialDialoguePage existing = pages[i];
                if (existing != null
                    && string.Equals(existing.ConfigurationId, normalizedId, StringComparison.Ordinal)
                    && insertionIndex == pages.Count)
                {
                    insertionIndex = i;
                    displayName = existing.ConfigurationDisplayName;
                }
            }

            // Every page before the first match is kept, so the index found above still points at
            // the same slot after removal.
            pages.RemoveAll(page => page != null
                && string.Equals(page.ConfigurationId, normalizedId, StringComparison.Ordinal));

            List<TutorialDialoguePage> replacement = configuredPages != null
                ? new List<TutorialDialoguePage>(configuredPages)
                : new List<TutorialDialoguePage>();
            for (int i = replacement.Count - 1; i >= 0; i--)
            {
                TutorialDialoguePage page = replacement[i];
                if (page == null)
                    replacement.RemoveAt(i);
                else
                    page.ConfigurePlacement(normalizedId, displayName);
            }

            // When the id was absent nothing was removed and the index equals Count; the clamp
            // keeps InsertRange within range in every case.
            insertionIndex = Mathf.Clamp(insertionIndex, 0, pages.Count);
            pages.InsertRange(insertionIndex, replacement);
            return true;
        }

        /// <summary>
        /// Groups pages by id in the order each id first appears, and merges pages with the same id
        /// even when other ids sit between them: [A1, B1, A2] gives A(A1, A2) and then B(B1). Pages
        /// with a blank id are left out. With no pages it returns an empty array once migrated, and
        /// the legacy list itself otherwise.
        /// </summary>
        private IReadOnlyList<TutorialDialogueGroup> BuildGroupViews()
        {
            if (pages == null || pages.Count == 0)
                return flatListRevision > 0 ? (IReadOnlyList<TutorialDialogueGroup>)Array.Empty<TutorialDialogueGroup>() : groups;

            List<TutorialDialogueGroup> views = new List<TutorialDialogueGroup>();
            Dictionary<string, TutorialDialogueGroup> byId = new Dictionary<string, TutorialDialogueGroup>(StringComparer.Ordinal);
            Dictionary<string, List<TutorialDialoguePage>> contiguousPagesById = new Dictionary<string, List<TutorialDialoguePage>>(StringComparer.Ordinal);
            for (int i = 0; i < pages.Count; i++)
            {
                TutorialDialoguePage page = pages[i];
                if (page == null || string.IsNullOrWhiteSpace(page.ConfigurationId))
                    continue;

                string id = page.ConfigurationId;
                if (!byId.TryGetValue(id, out TutorialDialogueGroup group))
                {
                    group = new TutorialDialogueGroup(id, page.ConfigurationDisplayName, null);
                    byId.Add(id, group);
                    contiguousPagesById.Add(id, new List<TutorialDialoguePage>());
                    views.Add(group);
                }
                contiguousPagesById[id].Add(page);
            }

            foreach (KeyValuePair<string, TutorialDialogueGroup> pair in byId)
                pair.Value.ReplacePages(contiguousPagesById[pair.Key]);
            return views;
        }

        /// <summary>
        /// Ordinal match on the stored group id, which is not trimmed here; Find has already
        /// trimmed the search id.
        /// </summary>
        private TutorialDialogueGroup FindLegacyGroup(string groupId)
        {
            if (groups == null)
                return null;

            for (int i = 0; i < groups.Count; i++)
            {
                TutorialDialogueGroup group = groups[i];
                if (group != null && string.Equals(group.Id, groupId, StringComparison.Ordinal))
                    return group;
            }

            return null;
        }
    }

    /// <summary>
    /// Named list of pages, used both as the older nested storage and as the temporary view that
    /// the collection returns.
    /// </summary>
    [Serializable]
    public sealed class TutorialDialogueGroup
    {
        [SerializeField] [HideInInspector] private string id;
        [SerializeField] private string displayName;
        [SerializeField] private List<TutorialDialoguePage> pages = new List<TutorialDialoguePage>();

        public TutorialDialogueGroup()
        {
        }

        public TutorialDialogueGroup(
            string groupId,
            string label,
            TutorialDialoguePage initialPage)
        {
            // A null id or label is stored as empty, so Id and DisplayName never return null.
            id = groupId ?? string.Empty;
            displayName = label ?? string.Empty;
            pages = new List<TutorialDialoguePage>();
            if (initialPage != null)
                pages.Add(initialPage);
        }

        public string Id
        {
            get { return id ?? string.Empty; }
        }

        public string DisplayName
        {
            get
            {
                // A blank label falls back to the id, so a group created with an empty label shows
                // its id.
                return string.IsNullOrWhiteSpace(displayName)
                    ? Id
                    : displayName;
            }
        }

        public IReadOnlyList<TutorialDialoguePage> Pages
        {
            get { return pages; }
        }

        /// <summary>
        /// Stores a copy of the sequence, so later changes to the caller's collection do not reach
        /// the group. Null clears the list.
        /// </summary>
        public void ReplacePages(IEnumerable<TutorialDialoguePage> configuredPages)
        {
            pages = configuredPages != null
                ? new List<TutorialDialoguePage>(configuredPages)
                : new List<TutorialDialoguePage>();
        }
    }
}
