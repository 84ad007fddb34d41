/*
 * Runs a modal grafting screen where the player picks a mature, living donor plant and one of its
 * head, body or root parts, previews the subject with that part attached, and confirms the graft.
 * Open takes a session, pauses time, blocks gameplay input, lists donors and selects the first
 * one. Each donor or part choice updates the session and rebuilds the preview through
 * PlantGraftPixelComposer. Confirm passes the session to PlantGraftingService and closes on
 * success. The panel can be hidden and restored around the hybridization shortcut while keeping
 * its session, and closing destroys the preview, clears the donor list and releases the pause.
 */
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Farming;
using Fenberio.Farming.Grafting;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Grafting Panel")]
    public sealed class PlantGraftingPanel : MonoBehaviour, IHybridizationShortcutSuspendable, IEscapeClosableSubInterface
    {
        [SerializeField]
        [HideInInspector]
        private int pixelTransitionWidth = 3;

        /// <summary>
        /// Set by Awake and cleared by OnDestroy only while it still points to this panel; TryOpen
        /// falls back to a scene search whenever it is null.
        /// </summary>
        private static PlantGraftingPanel instance;

        [Header("根节点")]
        [SerializeField]
        private GameObject panelRoot;

        [SerializeField]
        private Button closeButton;

        [SerializeField]
        private Button confirmButton;

        [SerializeField]
        private Button resetButton;

        [SerializeField]
        private TMP_Text statusLabel;

        [Header("目标植物")]
        [SerializeField]
        private TMP_Text subjectNameLabel;

        [SerializeField]
        private Image subjectImage;

        [SerializeField]
        private RectTransform subjectWorkspace;

        [SerializeField]
        private Image fragmentImage;

        [SerializeField]
        private PlantGraftFragmentManipulator fragmentManipulator;

        [SerializeField]
        private Slider rotationSlider;

        [Header("供体植物")]
        [SerializeField]
        private RectTransform donorListRoot;

        [SerializeField]
        private PlantGraftDonorOptionView donorOptionTemplate;

        [SerializeField]
        private TMP_Text donorNameLabel;

        [SerializeField]
        private Image donorImage;

        [SerializeField]
        private PlantGraftCutCanvas cutCanvas;

        [Header("旧版自由切割（仅保留序列化兼容）")]
        [SerializeField]
        private RectTransform probabilityListRoot;

        [SerializeField]
        private PlantGraftProbabilityRowView probabilityRowTemplate;

        /// <summary>
        /// Parallel to donorPlants: the option at index i shows the plant at index i, and both
        /// lists are filled together in RebuildDonorOptions and cleared together in
        /// ClearSpawnedDonorViews.
        /// </summary>
        private readonly List<PlantGraftDonorOptionView> donorOptions = new List<PlantGraftDonorOptionView>();
        private readonly List<PlantInstance> donorPlants = new List<PlantInstance>();
        /// <summary>
        /// One button per entry of partKinds, in the same order; created once by
        /// EnsurePartSelectionButtons and reconfigured on every refresh.
        /// </summary>
        private readonly PlantGraftDonorOptionView[] partOptionViews = new PlantGraftDonorOptionView[3];
        /// <summary>
        /// Fixed Head, Body, Root order, used both to index partOptionViews and as the priority
        /// when a part is picked automatically.
        /// </summary>
        private readonly PlantHybridPartKind[] partKinds =
        {
            PlantHybridPartKind.Head,
            PlantHybridPartKind.Body,
            PlantHybridPartKind.Root
        };
        /// <summary>
        /// Non-null from a successful Open until FinishClose; it survives suspension so
        /// ResumeAfterHybridizationShortcut can show the same graft again.
        /// </summary>
        private PlantGraftSession session;
        private RectTransform partSelectionRoot;
        /// <summary>
        /// Sprite and texture from the last composition; the panel owns both and frees them through
        /// DestroyPreview before they are replaced.
        /// </summary>
        private Sprite previewSprite;
        private Texture2D previewTexture;
        /// <summary>
        /// True while this panel holds one push on GameplayInputGate and has paused time; it guards
        /// against pushing twice or popping without a push.
        /// </summary>
        private bool modalBlockActive;
        private UIPanelSlideTransition panelTransition;
        private bool suspendedForHybridizationShortcut;
        /// <summary>
        /// AcquireModalBlock saves exactly one of these, depending on whether
        /// TimeController.Instance exists at that moment.
        /// </summary>
        private float previousSpeed = 1f;
        private float previousTimeScale = 1f;

        /// <summary>
        /// False while suspended, because suspension releases the modal block.
        /// </summary>
        public bool IsOpenForEscape => modalBlockActive;
        public bool IsSuspendedForHybridizationShortcut => suspendedForHybridizationShortcut;

        /// <summary>
        /// Returns false only when no panel exists in the scene; a session without a subject still
        /// returns true, because Open ignores it without reporting anything.
        /// </summary>
        public static bool TryOpen(PlantGraftSession graftSession)
        {
            if (instance == null)
            {
                // Passing true includes inactive objects, so a panel on a disabled object is still
                // found.
                instance = Object.FindObjectOfType<PlantGraftingPanel>(true);
            }
            if (instance == null)
            {
                return false;
            }
            instance.Open(graftSession);
            return true;
        }

        private void Awake()
        {
            instance = this;
            ResolveRuntimeReferences();
            // Removing before adding leaves exactly one listener even if the handlers were already
            // attached.
            closeButton?.onClick.RemoveListener(Close);
            confirmButton?.onClick.RemoveListener(Confirm);
            closeButton?.onClick.AddListener(Close);
            confirmButton?.onClick.AddListener(Confirm);
            DisableLegacyFreeCutControls();
            EnsurePartSelectionButtons();
            // Starts hidden: the slide transition snaps closed without animation, or the root is
            // deactivated when no transition component is mounted.
            panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            if (panelTransition != null)
            {
                panelTransition.HideImmediately();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
            closeButton?.onClick.RemoveListener(Close);
            confirmButton?.onClick.RemoveListener(Confirm);
            // Keeps a destroyed panel from leaving gameplay input blocked and time stopped; when
            // no block is held this only unregisters from the escape stack.
            ReleaseModalBlock();
            DestroyPreview(restoreSubject: true);
        }

        /// <summary>
        /// Replaces every serialized reference at once. Listeners are detached from the previous
        /// buttons first so they stop calling Close and Confirm, then attached to the new ones; the
        /// transition is looked up again because panelRoot may have changed.
        /// </summary>
        public void ConfigureReferences(
            GameObject root,
            Button close,
            Button confirm,
            Button reset,
            TMP_Text status,
            TMP_Text subjectName,
            Image subject,
            RectTransform workspace,
            Image fragment,
            PlantGraftFragmentManipulator manipulator,
            Slider rotation,
            RectTransform donors,
            PlantGraftDonorOptionView donorTemplate,
            TMP_Text donorName,
            Image donor,
            PlantGraftCutCanvas cutter,
            RectTransform probabilityRoot,
            PlantGraftProbabilityRowView probabilityTemplate)
        {
            closeButton?.onClick.RemoveListener(Close);
            confirmButton?.onClick.RemoveListener(Confirm);
            panelRoot = root;
            closeButton = close;
            confirmButton = confirm;
            resetButton = reset;
            statusLabel = status;
            subjectNameLabel = subjectName;
            subjectImage = subject;
            subjectWorkspace = workspace;
            fragmentImage = fragment;
            fragmentManipulator = manipulator;
            rotationSlider = rotation;
            donorListRoot = donors;
            donorOptionTemplate = donorTemplate;
            donorNameLabel = donorName;
            donorImage = donor;
            cutCanvas = cutter;
            probabilityListRoot = probabilityRoot;
            probabilityRowTemplate = probabilityTemplate;
            closeButton?.onClick.AddListener(Close);
            confirmButton?.onClick.AddListener(Confirm);
            panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
        }

        public void Open(PlantGraftSession graftSession)
        {
            if (graftSession?.Subject == null)
            {
                return;
            }
            // Runs on every open because ConfigureReferences can change panelRoot and donorImage
            // after Awake.
            ResolveRuntimeReferences();
            DisableLegacyFreeCutControls();
            EnsurePartSelectionButtons();
            session = graftSession;
            suspendedForHybridizationShortcut = false;
            // The pause and input block are taken before anything is shown, and the escape
            // registration lets Escape reach CloseFromEscape.
            AcquireModalBlock();
            EscapeSubInterfaceStack.Register(this);
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.Show();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }
            if (subjectNameLabel != null)
            {
                subjectNameLabel.text = "目标：" + (session.Subject.Definition?.DisplayName ?? "成熟植物");
            }
            RebuildDonorOptions();
            // Uses the same filter as RebuildDonorOptions, so the selected donor is the first
            // entry in the list.
            PlantInstance firstDonor = FindFirstDonor();
            if (firstDonor != null)
            {
                SelectDonor(firstDonor);
            }
            else
            {
                SetStatus("没有可用的成熟供体植物。", error: true);
            }
        }

        /// <summary>
        /// With a transition, cleanup waits for FinishClose as the Hide callback, so the pause and
        /// session stay in place while the panel animates out; without one, the root is deactivated
        /// and cleanup runs at once.
        /// </summary>
        public void Close()
        {
            // Cleared first so a panel closed while suspended is not brought back by a later
            // ResumeAfterHybridizationShortcut.
            suspendedForHybridizationShortcut = false;
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.Hide(FinishClose);
                return;
            }
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
            FinishClose();
        }

        public void CloseFromEscape()
        {
            Close();
        }

        /// <summary>
        /// Only an open panel with a session can be suspended. It hides without animation and gives
        /// up the pause, input block and escape registration, but keeps the session, donor list and
        /// preview for resuming.
        /// </summary>
        public void SuspendForHybridizationShortcut()
        {
            if (!modalBlockActive || session == null) return;
            suspendedForHybridizationShortcut = true;
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.HideImmediately();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
            ReleaseModalBlock();
        }

        public void ResumeAfterHybridizationShortcut()
        {
            // The flag is cleared before the subject check, so one suspension can be resumed at
            // most once.
            if (!suspendedForHybridizationShortcut) return;
            suspendedForHybridizationShortcut = false;
            if (session?.Subject == null) return;
            // The preview and donor list reappear as they were before suspension; nothing is
            // rebuilt here.
            AcquireModalBlock();
            EscapeSubInterfaceStack.Register(this);
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.Show();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }
        }

        /// <summary>
        /// Order matters: DestroyPreview restores the subject image through session.Subject, so
        /// session must still be set when it runs.
        /// </summary>
        private void FinishClose()
        {
            ClearSpawnedDonorViews();
            DestroyPreview(restoreSubject: true);
            ReleaseModalBlock();
            session = null;
        }

        private void SelectDonor(PlantInstance donor)
        {
            // Repeats the donor filter, so a stale option for a plant that has died, or for the
            // subject itself, does nothing.
            if (session == null || donor == null || donor == session.Subject || !donor.IsMature || !donor.IsAlive)
            {
                return;
            }
            session.SetDonor(donor);
            if (donorNameLabel != null)
            {
                donorNameLabel.text = "供体：" + (donor.Definition?.DisplayName ?? "成熟植物");
            }
            // Runs after SetDonor because it reads session.Donor; part buttons, donor highlights
            // and preview are refreshed afterwards to reflect the new choice.
            SelectFirstAvailablePart();
            RefreshDonorOptions();
            RefreshPartButtons();
            RebuildPreview();
        }

        private void SelectPart(PlantHybridPartKind kind)
        {
            // Requires a donor; the preview is rebuilt so the newly chosen part shows at once.
            if (session?.Donor == null) return;
            session.SelectPart(kind);
            RefreshPartButtons();
            RebuildPreview();
        }

        /// <summary>
        /// Picks the first kind in Head, Body, Root order whose donor part has a sprite and which
        /// the subject has not grafted yet. Example: donor with head and body sprites, subject
        /// already carrying a head graft, so Body is chosen. When no kind qualifies, no SelectPart
        /// call is made. Expects session and its Donor to be set.
        /// </summary>
        private void SelectFirstAvailablePart()
        {
            PlantGraftRuntime runtime = session.Subject.GetComponent<PlantGraftRuntime>();
            for (int i = 0; i < partKinds.Length; i++)
            {
                PlantHybridPartKind kind = partKinds[i];
                PlantHybridPartAsset part = PlantGraftSession.ResolvePart(session.Donor.Definition, kind);
                if (part == null || part.Sprite == null) continue;
                if (runtime != null && runtime.HasGraft(kind)) continue;
                session.SelectPart(kind);
                return;
            }
        }

        private void RebuildPreview()
        {
            // The old preview is destroyed without restoring the subject image, because a new
            // sprite is assigned below.
            DestroyPreview(restoreSubject: false);
            if (session?.Subject?.Definition == null || session.SelectedDonorPart == null)
            {
                RestoreSubjectImage();
                SetStatus("请选择供体植物和可嫁接部件。", error: true);
                return;
            }
            PlantGraftRuntime runtime = session.Subject.GetComponent<PlantGraftRuntime>();
            // Copies the subject's existing grafts into a new list, then appends the candidate
            // part last as a graft labelled "preview".
            List<ActivePlantPartGraft> grafts = new List<ActivePlantPartGraft>();
            if (runtime != null)
            {
                for (int i = 0; i < runtime.Grafts.Count; i++)
                {
                    grafts.Add(runtime.Grafts[i]);
                }
            }
            grafts.Add(new ActivePlantPartGraft("preview", session.Donor.Definition, session.SelectedDonorPart));
            // The composer returns the sprite and gives out its texture; both are kept so
            // DestroyPreview can free them.
            previewSprite = PlantGraftPixelComposer.Compose(
                session.Subject.Definition,
                grafts,
                session.SeparationAngle,
                out previewTexture,
                session.Subject.Definition.PlantId + "_graft_preview");
            if (subjectImage != null)
            {
                // Falls back to the plant's base sprite when composition returns null.
                subjectImage.sprite = previewSprite != null ? previewSprite : session.Subject.BaseVisualSprite;
                subjectImage.preserveAspect = true;
            }
            if (donorImage != null)
            {
                donorImage.sprite = session.SelectedDonorPart.Sprite;
                donorImage.preserveAspect = true;
                donorImage.enabled = donorImage.sprite != null;
            }
            // When the graft cannot complete, the status shows the session's reason; otherwise it
            // names the part and the separation angle with at most one decimal, so 37.25 shows as
            // 37.3 and 40 as 40.
            bool canComplete = session.CanComplete(out string reason);
            SetStatus(canComplete
                ? $"将供体{PlantGraftSession.GetPartLabel(session.SelectedPartKind)}按连接点嫁接；同类部件夹角 {session.SeparationAngle:0.#}°。"
                : reason, error: !canComplete);
            if (confirmButton != null)
            {
                // Confirm stays disabled when composition failed, even if the session reports the
                // graft as completable.
                confirmButton.interactable = canComplete && previewSprite != null;
            }
        }

        private void Confirm()
        {
            // On failure the panel stays open with the reason in the status line; on success it
            // closes, which clears the session.
            if (!PlantGraftingService.TryComplete(session, out string reason))
            {
                SetStatus(reason, error: true);
                return;
            }
            Debug.Log($"[PlantGraftingPanel] 完成三部件嫁接：{session.SelectedPartKind}", session.Subject);
            Close();
        }

        /// <summary>
        /// Spawns one option per plant in PlantInstance.All that is not null, not the subject,
        /// mature and alive, keeping donorPlants in step; after clearing, it stops when the
        /// template, list root or session is missing.
        /// </summary>
        private void RebuildDonorOptions()
        {
            ClearSpawnedDonorViews();
            if (donorOptionTemplate == null || donorListRoot == null || session == null) return;
            IReadOnlyList<PlantInstance> all = PlantInstance.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlantInstance candidate = all[i];
                if (candidate == null || candidate == session.Subject || !candidate.IsMature || !candidate.IsAlive)
                {
                    continue;
                }
                PlantGraftDonorOptionView view = Object.Instantiate(donorOptionTemplate, donorListRoot);
                view.gameObject.SetActive(true);
                view.Configure(candidate, false, SelectDonor);
                donorOptions.Add(view);
                donorPlants.Add(candidate);
            }
            // Forces the layout group to place the new children now rather than at the next layout
            // pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(donorListRoot);
        }

        private void RefreshDonorOptions()
        {
            for (int i = 0; i < donorOptions.Count; i++)
            {
                PlantInstance plant = i < donorPlants.Count ? donorPlants[i] : null;
                // Marks only the plant equal to the current donor as selected; an index past the
                // end of donorPlants gets a null plant.
                donorOptions[i]?.Configure(plant, plant == session?.Donor, SelectDonor);
            }
        }

        private PlantInstance FindFirstDonor()
        {
            if (session == null) return null;
            IReadOnlyList<PlantInstance> all = PlantInstance.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlantInstance candidate = all[i];
                if (candidate != null && candidate != session.Subject && candidate.IsMature && candidate.IsAlive)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Built once per panel: later calls return as soon as partSelectionRoot exists, even when
        /// no template was available and the strip was left without buttons.
        /// </summary>
        private void EnsurePartSelectionButtons()
        {
            if (partSelectionRoot != null) return;
            Transform parent = donorImage != null ? donorImage.transform.parent : panelRoot?.transform;
            if (parent == null) return;
            GameObject rootObject = new GameObject("PartSelection", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            partSelectionRoot = rootObject.GetComponent<RectTransform>();
            // Passing false keeps the anchor values below relative to the new parent.
            partSelectionRoot.SetParent(parent, false);
            // Anchored to the parent's bottom edge and stretched across it: a width delta of -16
            // leaves 8 units on each side, the strip is 42 high and sits 8 above the bottom.
            partSelectionRoot.anchorMin = new Vector2(0f, 0f);
            partSelectionRoot.anchorMax = new Vector2(1f, 0f);
            partSelectionRoot.pivot = new Vector2(0.5f, 0f);
            partSelectionRoot.anchoredPosition = new Vector2(0f, 8f);
            partSelectionRoot.sizeDelta = new Vector2(-16f, 42f);
            HorizontalLayoutGroup layout = rootObject.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            string[] labels = { "花冠／头部", "茎／身体", "根部／底座" };
            for (int i = 0; i < partOptionViews.Length; i++)
            {
                // Copied per iteration so each click handler reads its own index rather than the
                // shared loop variable.
                int index = i;
                if (donorOptionTemplate == null) break;
                PlantGraftDonorOptionView view = Object.Instantiate(donorOptionTemplate, rootObject.transform);
                view.name = labels[i];
                view.gameObject.SetActive(true);
                // Buttons start empty and unselected; RefreshPartButtons fills them once a donor
                // is chosen.
                view.ConfigurePart(null, labels[i], false, false, () => SelectPart(partKinds[index]));
                partOptionViews[i] = view;
            }
        }

        private void RefreshPartButtons()
        {
            PlantGraftRuntime runtime = session?.Subject != null ? session.Subject.GetComponent<PlantGraftRuntime>() : null;
            string[] labels = { "花冠／头部", "茎／身体", "根部／底座" };
            for (int i = 0; i < partOptionViews.Length; i++)
            {
                PlantGraftDonorOptionView view = partOptionViews[i];
                if (view == null) continue;
                PlantHybridPartKind kind = partKinds[i];
                PlantHybridPartAsset part = PlantGraftSession.ResolvePart(session?.Donor?.Definition, kind);
                // Same rule as SelectFirstAvailablePart: the donor needs a sprite for the part,
                // and the subject must not already carry a graft of that kind.
                bool selectable = part != null && part.Sprite != null && (runtime == null || !runtime.HasGraft(kind));
                int index = i;
                view.ConfigurePart(part, labels[i], session != null && session.SelectedPartKind == kind, selectable, () => SelectPart(partKinds[index]));
            }
        }

        /// <summary>
        /// Disables the cut canvas and fragment manipulator and hides the free-cut widgets,
        /// including the ProbabilityHeader and CutLine objects found by name.
        /// </summary>
        private void DisableLegacyFreeCutControls()
        {
            if (cutCanvas != null) cutCanvas.enabled = false;
            if (fragmentManipulator != null) fragmentManipulator.enabled = false;
            if (fragmentImage != null) fragmentImage.gameObject.SetActive(false);
            if (rotationSlider != null) rotationSlider.gameObject.SetActive(false);
            if (resetButton != null) resetButton.gameObject.SetActive(false);
            if (probabilityListRoot != null) probabilityListRoot.gameObject.SetActive(false);
            Transform legacyProbabilityHeader = panelRoot != null ? FindDescendant(panelRoot.transform, "ProbabilityHeader") : null;
            if (legacyProbabilityHeader != null) legacyProbabilityHeader.gameObject.SetActive(false);

            Transform legacyCutLine = donorImage != null ? FindDescendant(donorImage.transform, "CutLine") : null;
            if (legacyCutLine != null) legacyCutLine.gameObject.SetActive(false);
        }

        /// <summary>
        /// 绑定旧预制体缺失的Inspector引用。
        /// </summary>
        private void ResolveRuntimeReferences()
        {
            // Searches under panelRoot, or under this object when panelRoot is unset, and fills
            // donorImage only while it is still missing.
            Transform root = panelRoot != null ? panelRoot.transform : transform;
            if (donorImage == null)
            {
                donorImage = FindDescendant(root, "DonorImage")?.GetComponent<Image>();
            }
        }

        /// <summary>
        /// Depth-first search that checks root itself first and returns the first match in child
        /// order, or null.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root == null) return null;
            if (root.name == objectName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDescendant(root.GetChild(i), objectName);
                if (found != null) return found;
            }
            return null;
        }

        private void ClearSpawnedDonorViews()
        {
            for (int i = 0; i < donorOptions.Count; i++)
            {
                if (donorOptions[i] != null) Destroy(donorOptions[i].gameObject);
            }
            donorOptions.Clear();
            donorPlants.Clear();
        }

        /// <summary>
        /// Composed sprites and textures are runtime Unity objects, so they are destroyed
        /// explicitly; restoreSubject is false when a new sprite is about to replace the preview.
        /// </summary>
        private void DestroyPreview(bool restoreSubject)
        {
            if (previewSprite != null) Destroy(previewSprite);
            if (previewTexture != null) Destroy(previewTexture);
            previewSprite = null;
            previewTexture = null;
            if (restoreSubject) RestoreSubjectImage();
        }

        private void RestoreSubjectImage()
        {
            // Does nothing without a session subject, which is why callers restore before clearing
            // session.
            if (subjectImage != null && session?.Subject != null)
            {
                subjectImage.sprite = session.Subject.BaseVisualSprite;
                subjectImage.preserveAspect = true;
            }
        }

        private void SetStatus(string message, bool error)
        {
            if (statusLabel == null) return;
            statusLabel.text = message;
            statusLabel.color = error ? new Color(1f, 0.42f, 0.35f, 1f) : new Color(0.9f, 0.85f, 0.7f, 1f);
        }

        /// <summary>
        /// Calling it twice has no further effect. It pushes one modal block and pauses time,
        /// saving the TimeController speed when a controller exists and Time.timeScale otherwise,
        /// so ReleaseModalBlock can restore it.
        /// </summary>
        private void AcquireModalBlock()
        {
            if (modalBlockActive) return;
            modalBlockActive = true;
            GameplayInputGate.PushModalBlock();
            if (TimeController.Instance != null)
            {
                previousSpeed = TimeController.Instance.timeSpeedMultiplier;
                TimeController.Instance.SetSpeed(0f);
            }
            else
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
        }

        /// <summary>
        /// Unregisters from the escape stack even when no block is held, then pops the input block
        /// and restores the saved speed or time scale only if this panel had taken them.
        /// </summary>
        private void ReleaseModalBlock()
        {
            EscapeSubInterfaceStack.Unregister(this);
            if (!modalBlockActive) return;
            modalBlockActive = false;
            GameplayInputGate.PopModalBlock();
            if (TimeController.Instance != null)
            {
                TimeController.Instance.SetSpeed(previousSpeed);
            }
            else
            {
                Time.timeScale = previousTimeScale;
            }
        }
    }
}
