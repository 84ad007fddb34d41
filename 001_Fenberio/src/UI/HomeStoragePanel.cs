/*
 * Shows a home storage's seed container as a grid of slot views, either embedded in another screen
 * or as one shared standalone panel that several owners can hold open at once. Bind attaches a
 * storage and inventory, adopts the slot views already placed under the root, subscribes Refresh
 * to the container's Changed event and draws; Unbind reverses this. Each Refresh draws immediately
 * and again on the next frame. The standalone path finds its panel through a static cache, counts
 * owners in a set, and shows or hides the panel only when the first owner arrives or the last one
 * leaves.
 */
using System.Collections;
using System.Collections.Generic;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 家园仓库面板。
    /// 支持内嵌模式，也支持独立共享仓库模式。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Home Storage Panel")]
    public sealed class HomeStoragePanel : MonoBehaviour
    {
        [Header("仓库 Grid")]
        [SerializeField] private RectTransform slotRoot;
        [SerializeField] private HotbarSlotView slotTemplate;

        [Header("状态")]
        [SerializeField] private TMP_Text statusLabel;

        [Header("独立仓库")]
        [Tooltip("仅独立仓库实例开启。该实例可由杂交和商人界面共享。")]
        [SerializeField] private bool standaloneSharedPanel;
        [SerializeField, HideInInspector] private Button depositSelectedButton;
        [SerializeField, HideInInspector] private TMP_Text selectedSeedLabel;

        public bool IsStandaloneSharedPanel => standaloneSharedPanel;
        /// <summary>
        /// True only for a standalone panel that is active in the hierarchy and held open by at
        /// least one owner.
        /// </summary>
        public bool IsStandaloneVisible => standaloneSharedPanel && gameObject.activeInHierarchy && standaloneOwners.Count > 0;

        private HomeStorage storage;
        private CharacterInventory inventory;
        private readonly List<HotbarSlotView> storageSlots = new List<HotbarSlotView>();
        /// <summary>
        /// Number of slot views found under slotRoot on the first scan; -1 means no scan has run
        /// yet, and ConfigureReferences resets it to force a rescan.
        /// </summary>
        private int authoredSlotCount = -1;
        /// <summary>
        /// True only while the storage accepted authoredSlotCount as its capacity; it then stops
        /// EnsureSlotCount from cloning extra views.
        /// </summary>
        private bool useAuthoredSlotCount;
        private Coroutine deferredVisualRefresh;
        /// <summary>
        /// Owners currently keeping the standalone panel open; being a HashSet, showing twice for
        /// the same owner counts once and a single hide releases it.
        /// </summary>
        private readonly HashSet<object> standaloneOwners = new HashSet<object>();
        private UIPanelSlideTransition standaloneTransition;

        private static HomeStoragePanel cachedStandalonePanel;

        public static HomeStoragePanel FindStandalonePanel() => ResolveStandalone(null);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStandalonePanel()
        {
            // Runs at subsystem registration so a panel reference from an earlier play session is
            // not reused.
            cachedStandalonePanel = null;
        }

        private void OnDestroy()
        {
            if (cachedStandalonePanel == this)
            {
                cachedStandalonePanel = null;
            }

            standaloneOwners.Clear();
            // Detaches the Changed handler so a storage that outlives this panel does not call
            // back into it.
            Unbind();
        }

        /// <summary>
        /// Redraws whenever the panel is re-enabled, since Refresh skips all work while the panel
        /// is inactive.
        /// </summary>
        private void OnEnable() => Refresh();

        public void ConfigureReferences(RectTransform storageRoot, HotbarSlotView template, TMP_Text status)
        {
            slotRoot = storageRoot;
            slotTemplate = template;
            statusLabel = status;
            depositSelectedButton = null;
            selectedSeedLabel = null;
            // Clearing the slot list and setting the count to -1 makes the next
            // InitializeSlotViews rescan the new root.
            authoredSlotCount = -1;
            storageSlots.Clear();
        }

        public void ConfigureStandaloneSharedPanel(bool value)
        {
            standaloneSharedPanel = value;
            if (value)
            {
                // Enabling registers this panel as the cached standalone one; disabling clears the
                // cache only if it points here.
                cachedStandalonePanel = this;
            }
            else if (cachedStandalonePanel == this)
            {
                cachedStandalonePanel = null;
            }
        }

        public static bool TryShowStandalone(
            object owner,
            HomeStorage valueStorage,
            CharacterInventory valueInventory,
            HomeStoragePanel preferredPanel = null)
        {
            var panel = ResolveStandalone(preferredPanel);
            return panel != null && panel.ShowStandalone(owner, valueStorage, valueInventory);
        }

        public static void HideStandalone(object owner, HomeStoragePanel preferredPanel = null)
        {
            var panel = ResolveStandalone(preferredPanel);
            if (panel != null)
            {
                panel.HideStandalone(owner);
            }
        }

        private static HomeStoragePanel ResolveStandalone(HomeStoragePanel preferredPanel)
        {
            // Lookup order: a standalone preferred panel, which also replaces the cache; then the
            // cached panel if it still exists and is standalone; then a scene scan.
            if (preferredPanel != null && preferredPanel.standaloneSharedPanel)
            {
                cachedStandalonePanel = preferredPanel;
                return preferredPanel;
            }

            if (cachedStandalonePanel != null && cachedStandalonePanel.standaloneSharedPanel)
            {
                return cachedStandalonePanel;
            }

            // Passing true includes inactive objects, so a hidden standalone panel is still found
            // and cached.
            var allPanels = FindObjectsOfType<HomeStoragePanel>(true);
            for (int i = 0; i < allPanels.Length; i++)
            {
                var panel = allPanels[i];
                if (panel == null || !panel.standaloneSharedPanel)
                {
                    continue;
                }

                cachedStandalonePanel = panel;
                return panel;
            }

            return null;
        }

        private bool ShowStandalone(object owner, HomeStorage valueStorage, CharacterInventory valueInventory)
        {
            if (!standaloneSharedPanel || owner == null || valueStorage == null || valueInventory == null)
            {
                return false;
            }

            // Only the step from zero owners to one plays the show animation; later owners just
            // rebind or redraw.
            bool wasVisible = standaloneOwners.Count > 0;
            standaloneOwners.Add(owner);

            if (storage != valueStorage || inventory != valueInventory)
            {
                Bind(valueStorage, valueInventory);
            }
            else
            {
                Refresh();
            }

            if (!wasVisible)
            {
                if (standaloneTransition is null)
                {
                    standaloneTransition = UIPanelSlideTransition.GetMounted(gameObject);
                }

                // Animates in play mode, snaps when not playing, and falls back to activating the
                // GameObject when no transition is mounted.
                if (standaloneTransition != null && Application.isPlaying)
                {
                    standaloneTransition.Show();
                }
                else if (standaloneTransition != null)
                {
                    standaloneTransition.ShowImmediately();
                }
                else if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }
            }

            return true;
        }

        private void HideStandalone(object owner)
        {
            if (!standaloneSharedPanel || owner == null)
            {
                return;
            }

            standaloneOwners.Remove(owner);
            if (standaloneOwners.Count > 0)
            {
                return;
            }

            if (standaloneTransition is null)
            {
                standaloneTransition = UIPanelSlideTransition.GetMounted(gameObject);
            }

            if (standaloneTransition != null && Application.isPlaying)
            {
                standaloneTransition.Hide(FinishStandaloneHide);
            }
            else
            {
                standaloneTransition?.HideImmediately();
                FinishStandaloneHide();
            }
        }

        private void FinishStandaloneHide()
        {
            // Checked again because an owner may have shown the panel while the hide animation
            // ran; unbinding then would blank an open panel.
            if (standaloneOwners.Count > 0)
            {
                return;
            }

            Unbind();

            // Without a transition nothing else hides the object, so it is deactivated here.
            if (standaloneTransition == null && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        public void Bind(HomeStorage valueStorage, CharacterInventory valueInventory)
        {
            Unbind();
            storage = valueStorage;
            inventory = valueInventory;
            InitializeSlotViews();
            useAuthoredSlotCount = false;
            // The storage's capacity is changed only when at least one authored view exists; zero
            // authored views leaves it as is.
            if (storage != null && authoredSlotCount > 0)
            {
                // If TrySetSlotCount returns false, the storage keeps its SlotCount and template
                // clones cover the extra slots.
                useAuthoredSlotCount = storage.Seeds.TrySetSlotCount(authoredSlotCount);
                if (!useAuthoredSlotCount)
                {
                    Debug.LogWarning($"{name}: StorageSlots 中配置了 {authoredSlotCount} 个格子，" +
                        $"但当前仓库有超过该数量的非空堆叠，因此保留容量 {storage.Seeds.SlotCount} 以避免丢失物品。", this);
                }
            }
            if (storage != null)
            {
                storage.Seeds.Changed += Refresh;
            }
            Refresh();
        }

        public void Unbind()
        {
            // Stops a pending next-frame redraw so it does not fire after the panel is unbound or
            // rebound.
            if (deferredVisualRefresh != null)
            {
                StopCoroutine(deferredVisualRefresh);
                deferredVisualRefresh = null;
            }
            if (storage != null)
            {
                storage.Seeds.Changed -= Refresh;
            }
            storage = null;
            inventory = null;
            useAuthoredSlotCount = false;
        }

        public void Refresh()
        {
            // Skipped while inactive or unbound; OnEnable and Bind call it again later.
            if (!isActiveAndEnabled || storage == null)
            {
                return;
            }

            RefreshSlotVisuals();
            ScheduleDeferredVisualRefresh();
        }

        private void RefreshSlotVisuals()
        {
            if (!isActiveAndEnabled || storage == null)
            {
                return;
            }

            EnsureSlotCount(storage.Seeds.SlotCount);
            for (int i = 0; i < storageSlots.Count; i++)
            {
                // Surplus views are hidden, not destroyed: 16 views for 10 slots shows indices 0
                // to 9.
                bool active = i < storage.Seeds.SlotCount;
                storageSlots[i].gameObject.SetActive(active);
                if (active)
                {
                    storageSlots[i].BindInventorySlot(i, storage.Seeds, item => item != null, HandleDrop, QuickWithdraw);
                }
            }
        }

        private void ScheduleDeferredVisualRefresh()
        {
            // Restarting the coroutine collapses several Refresh calls in one frame into a single
            // deferred pass.
            if (deferredVisualRefresh != null)
            {
                StopCoroutine(deferredVisualRefresh);
            }

            deferredVisualRefresh = StartCoroutine(RefreshSlotVisualsAfterLayout());
        }

        private IEnumerator RefreshSlotVisualsAfterLayout()
        {
            yield return null;
            // Cleared before redrawing so a later schedule does not try to stop this finished
            // coroutine.
            deferredVisualRefresh = null;

            // Nested slot layout can settle after the first visual pass. Refresh
            // visuals only; rebinding during another layout rebuild can recurse.
            RefreshSlotVisuals();
        }

        public void WarmUp(int slotCount)
        {
            EnsureSlotCount(slotCount);
        }

        private void EnsureSlotCount(int count)
        {
            if (slotRoot == null || slotTemplate == null)
            {
                return;
            }
            InitializeSlotViews();
            // No clones are added while the authored count is in use; otherwise, for example, 12
            // authored views and 20 slots adds 8 clones.
            while (!useAuthoredSlotCount && storageSlots.Count < count)
            {
                var slot = Instantiate(slotTemplate, slotRoot);
                slot.gameObject.SetActive(true);
                storageSlots.Add(slot);
            }
        }

        private void InitializeSlotViews()
        {
            // Scans once; later calls return immediately until ConfigureReferences resets the
            // count to -1.
            if (authoredSlotCount >= 0)
            {
                return;
            }

            storageSlots.Clear();
            if (slotRoot != null)
            {
                var slots = slotRoot.GetComponentsInChildren<HotbarSlotView>(true);
                for (int i = 0; i < slots.Length; i++)
                {
                    var view = slots[i];
                    // The template is excluded so it is never bound or counted as a slot.
                    if (view != null && view != slotTemplate)
                    {
                        storageSlots.Add(view);
                    }
                }
            }

            authoredSlotCount = storageSlots.Count;
        }

        private void HandleDrop(InventoryDragCommit commit, int destinationIndex)
        {
            // Ignores commits without an item; otherwise reports the moved amount and redraws.
            if (commit.Item == null) return;
            SetStatus($"已移动 {commit.Item.DisplayName} x{commit.Amount}。", false);
            Refresh();
        }

        private void QuickWithdraw(int slotIndex)
        {
            if (storage == null || inventory == null)
            {
                return;
            }

            // WithdrawStack returns the amount moved; zero leaves the status label unchanged.
            int moved = storage.WithdrawStack(inventory, slotIndex, false);
            if (moved > 0)
            {
                SetStatus($"已取回 x{moved}。", false);
            }
        }

        private void SetStatus(string message, bool error)
        {
            if (statusLabel == null) return;
            statusLabel.text = message;
            statusLabel.color = error ? new Color(1f, 0.42f, 0.35f) : new Color(0.72f, 0.95f, 0.58f);
        }
    }
}
