/*
 * Holds serializable settings that tell a tutorial dialogue page what to focus on, and resolves
 * them at run time to live transforms in loaded scenes. Each target keeps both a direct reference
 * and a name or hierarchy path. The reference is used when it lies in a loaded scene; otherwise
 * the name is searched with FindLoadedSceneTarget, which the collect-water step also calls to find
 * page targets. The main configuration has a focus type and one target. In Ui mode it also uses a
 * list of extra UI targets, each resolved the same way but limited to RectTransforms, and all are
 * merged into one list without duplicates.
 */
using System;
using System.Collections.Generic;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// One extra UI focus target: a direct reference plus a name or path used to find the object
    /// again when the reference is not a RectTransform in a loaded scene.
    /// </summary>
    [Serializable]
    public sealed class TutorialDialogueUiFocusTarget
    {
        [SerializeField] private Transform target;
        [SerializeField]
        [Tooltip(
            "可填写唯一 UI GO 名称；重名时填写从 Scene 根节点开始的完整层级路径。")]
        private string targetName;

        public Transform Target => target;

        /// <summary>
        /// Trimmed, and never null even when the serialized field is null.
        /// </summary>
        public string TargetName => targetName?.Trim() ?? string.Empty;

        public bool HasConfiguration =>
            target != null || !string.IsNullOrWhiteSpace(targetName);

        /// <summary>
        /// Returns the direct reference only if it is a RectTransform in a valid, loaded scene.
        /// Otherwise it searches by the configured name, or the reference's own name when the name
        /// is blank. With neither, the search gets an empty name and returns null.
        /// </summary>
        public RectTransform ResolveTarget()
        {
            if (target is RectTransform rectTransform &&
                rectTransform.gameObject.scene.IsValid() &&
                rectTransform.gameObject.scene.isLoaded)
            {
                return rectTransform;
            }

            return TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    string.IsNullOrWhiteSpace(targetName)
                        ? (target != null ? target.name : string.Empty)
                        : targetName,
                    requireRectTransform: true)
                as RectTransform;
        }

        /// <summary>
        /// A blank name takes the reference's name, or is stored as empty when the reference is
        /// also missing. A non-blank name is stored trimmed.
        /// </summary>
        public void Configure(Transform directTarget, string goName)
        {
            target = directTarget;
            targetName = string.IsNullOrWhiteSpace(goName)
                ? (directTarget != null ? directTarget.name : string.Empty)
                : goName.Trim();
        }

        /// <summary>
        /// Swaps the reference for a loaded-scene match. A requested path containing '/' is kept as
        /// typed; a plain name is replaced by the found object's name. With no match it logs a
        /// warning and leaves both fields unchanged.
        /// </summary>
        private void FindTargetInScene()
        {
            var requestedName = string.IsNullOrWhiteSpace(targetName)
                ? (target != null ? target.name : string.Empty)
                : targetName.Trim();
            var foundTarget =
                TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    requestedName,
                    requireRectTransform: true);
            if (foundTarget == null)
            {
                Debug.LogWarning(
                    "[Tutorial] 当前已加载 Scene 中没有找到 UI GO：'" +
                        requestedName + "'.");
                return;
            }

            target = foundTarget;
            targetName = requestedName.Contains("/")
                ? requestedName
                : foundTarget.name;
        }

        /// <summary>
        /// Overwrites any typed name or path with the reference's plain object name.
        /// </summary>
        private void SyncNameFromTarget()
        {
            if (target != null)
            {
                targetName = target.name;
            }
        }
    }


    /// <summary>
    /// Focus settings for one dialogue page: a focus type, a main target, and extra UI targets that
    /// only count when the type is Ui.
    /// </summary>
    [Serializable]
    public sealed class TutorialDialogueFocusConfiguration
    {
        [SerializeField] private TutorialDialogueFocusType focusType;
        [SerializeField] private Transform target;
        [SerializeField]
        [Tooltip("可填写唯一 GO 名称；重名时可填写从 Scene 根节点开始的完整层级路径，"
            + "例如 ExplorationHUD/Home/Image。")]
        private string targetName;
        [SerializeField]
        private List<TutorialDialogueUiFocusTarget> additionalUiTargets =
            new List<TutorialDialogueUiFocusTarget>();

        public TutorialDialogueFocusType FocusType => focusType;

        public Transform Target => target;

        public string TargetName => targetName?.Trim() ?? string.Empty;

        /// <summary>
        /// Recreates the list if serialization left it null, so callers never receive null.
        /// </summary>
        public IReadOnlyList<TutorialDialogueUiFocusTarget> AdditionalUiTargets =>
            additionalUiTargets ??= new List<TutorialDialogueUiFocusTarget>();

        /// <summary>
        /// Only the Transform and Ui focus types need a target; every other type, None included,
        /// does not.
        /// </summary>
        public bool RequiresTarget =>
            focusType == TutorialDialogueFocusType.Transform ||
                focusType == TutorialDialogueFocusType.Ui;

        /// <summary>
        /// True when the main target has a reference or a non-blank name, or when any extra UI
        /// entry does. Null entries in the list are skipped.
        /// </summary>
        public bool HasAnyTargetConfiguration
        {
            get
            {
                if (target != null || !string.IsNullOrWhiteSpace(targetName))
                {
                    return true;
                }

                if (additionalUiTargets == null)
                {
                    return false;
                }

                for (var index = 0; index < additionalUiTargets.Count; index++)
                {
                    if (additionalUiTargets[index]?.HasConfiguration == true)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private bool UsesTarget => RequiresTarget;

        private bool UsesMultipleUiTargets =>
            focusType == TutorialDialogueFocusType.Ui;

        private void FindTargetInScene()
        {
            var requestedName = string.IsNullOrWhiteSpace(targetName)
                ? (target != null ? target.name : string.Empty)
                : targetName.Trim();
            // Only Ui focus limits the search to RectTransforms.
            var foundTarget = FindLoadedSceneTarget(
                requestedName,
                focusType == TutorialDialogueFocusType.Ui);
            if (foundTarget == null)
            {
                Debug.LogWarning(
                    "[Tutorial] 当前已加载 Scene 中没有找到 GO：'" +
                        targetName + "'.");
                return;
            }

            target = foundTarget;
            targetName = requestedName.Contains("/")
                ? requestedName
                : foundTarget.name;
        }

        /// <summary>
        /// Prefers the direct reference when it is in a loaded scene (and is a RectTransform in Ui
        /// mode). Otherwise it searches by name, so the result can be null.
        /// </summary>
        public Transform ResolveTarget()
        {
            var requireCanvasElement =
                focusType == TutorialDialogueFocusType.Ui;
            if (IsLoadedSceneTarget(target, requireCanvasElement))
            {
                return target;
            }

            var requestedName = string.IsNullOrWhiteSpace(targetName)
                ? (target != null ? target.name : string.Empty)
                : targetName;
            return FindLoadedSceneTarget(requestedName, requireCanvasElement);
        }

        /// <summary>
        /// Returns an empty list for any type other than Ui. Otherwise the main target comes first,
        /// then the extras in list order, with nulls and repeats dropped: two entries that resolve
        /// to the same object yield one element.
        /// </summary>
        public IReadOnlyList<RectTransform> ResolveUiTargets()
        {
            var resolved = new List<RectTransform>();
            if (focusType != TutorialDialogueFocusType.Ui)
            {
                return resolved;
            }

            AddUnique(resolved, ResolveTarget() as RectTransform);
            if (additionalUiTargets == null)
            {
                return resolved;
            }

            for (var index = 0; index < additionalUiTargets.Count; index++)
            {
                AddUnique(resolved, additionalUiTargets[index]?.ResolveTarget());
            }

            return resolved;
        }

        /// <summary>
        /// Appends an entry whatever the focus type is. ResolveUiTargets reads the extra targets
        /// only while the type is Ui.
        /// </summary>
        public void AddUiTarget(Transform directTarget, string goName = null)
        {
            additionalUiTargets ??=
                new List<TutorialDialogueUiFocusTarget>();
            var entry = new TutorialDialogueUiFocusTarget();
            entry.Configure(directTarget, goName);
            additionalUiTargets.Add(entry);
        }

        /// <summary>
        /// Applies only while the type is None and nothing is configured anywhere, extra UI entries
        /// included. Returns whether anything was written, and leaves the extra list untouched.
        /// </summary>
        public bool ConfigureIfUnset(
            TutorialDialogueFocusType type,
            Transform directTarget,
            string goName)
        {
            if (focusType != TutorialDialogueFocusType.None ||
                HasAnyTargetConfiguration)
            {
                return false;
            }

            focusType = type;
            target = directTarget;
            targetName = string.IsNullOrWhiteSpace(goName)
                ? (directTarget != null ? directTarget.name : string.Empty)
                : goName.Trim();
            return true;
        }

        /// <summary>
        /// Overwrites the type and main target unconditionally. Switching to any type other than Ui
        /// empties the extra UI targets, while Ui keeps the existing ones.
        /// </summary>
        public void Configure(
            TutorialDialogueFocusType type,
            Transform directTarget,
            string goName)
        {
            focusType = type;
            target = directTarget;
            targetName = string.IsNullOrWhiteSpace(goName)
                ? (directTarget != null ? directTarget.name : string.Empty)
                : goName.Trim();

            if (type != TutorialDialogueFocusType.Ui)
            {
                additionalUiTargets?.Clear();
            }
        }

        /// <summary>
        /// Scans every Transform, including inactive ones, keeping only those in loaded scenes and,
        /// when required, RectTransforms. An exact ordinal name match returns at once; otherwise
        /// the first path match is kept as a fallback. For example, "Home/Image" matches an Image
        /// under ExplorationHUD/Home, because "ExplorationHUD/Home/Image" ends with "/Home/Image".
        /// Which of several matches wins follows FindObjectsOfType's order.
        /// </summary>
        internal static Transform FindLoadedSceneTarget(
            string goName,
            bool requireRectTransform = false)
        {
            if (string.IsNullOrWhiteSpace(goName))
            {
                return null;
            }

            var requestedName = goName.Trim();
            var loadedTargets = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            Transform pathMatch = null;
            for (var index = 0; index < loadedTargets.Length; index++)
            {
                var candidate = loadedTargets[index];
                if (!IsLoadedSceneTarget(candidate, requireRectTransform))
                {
                    continue;
                }

                if (string.Equals(
                        candidate.name,
                        requestedName,
                        StringComparison.Ordinal))
                {
                    return candidate;
                }

                if (pathMatch == null &&
                    PathsMatch(BuildHierarchyPath(candidate), requestedName))
                {
                    pathMatch = candidate;
                }
            }

            return pathMatch;
        }

        private static bool IsLoadedSceneTarget(
            Transform candidate,
            bool requireRectTransform)
        {
            // Rejects null references and objects outside a valid, loaded scene, such as assets
            // that have not been instantiated.
            if (candidate == null ||
                !candidate.gameObject.scene.IsValid() ||
                !candidate.gameObject.scene.isLoaded)
            {
                return false;
            }

            return !requireRectTransform || candidate is RectTransform;
        }

        /// <summary>
        /// Joins names from the root down with '/', for example "ExplorationHUD/Home/Image". The
        /// scene name is not included.
        /// </summary>
        private static string BuildHierarchyPath(Transform targetTransform)
        {
            if (targetTransform == null)
            {
                return string.Empty;
            }

            var path = targetTransform.name;
            for (var parent = targetTransform.parent;
                 parent != null;
                 parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return path;
        }

        /// <summary>
        /// Both sides are normalized first, so clone suffixes and slashes at the ends do not block
        /// a match.
        /// </summary>
        private static bool PathsMatch(
            string candidatePath,
            string configuredPath)
        {
            var normalizedCandidate = NormalizeHierarchyPath(candidatePath);
            var normalizedConfigured = NormalizeHierarchyPath(configuredPath);
            if (string.Equals(
                    normalizedCandidate,
                    normalizedConfigured,
                    StringComparison.Ordinal))
            {
                return true;
            }

            // Allow a concise tail path such as "Image" or "Home/Image" while
            // still requiring path-segment boundaries.
            return normalizedCandidate.EndsWith(
                "/" + normalizedConfigured,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes "(Clone)" wherever it appears, so "Panel(Clone)/Image" becomes "Panel/Image",
        /// then trims whitespace and the slashes at either end.
        /// </summary>
        private static string NormalizeHierarchyPath(string path)
        {
            return (path ?? string.Empty)
                .Trim()
                .Replace("(Clone)", string.Empty)
                .Trim('/');
        }

        /// <summary>
        /// A linear Contains check keeps each RectTransform once, in order of first appearance.
        /// </summary>
        private static void AddUnique(
            ICollection<RectTransform> targets,
            RectTransform candidate)
        {
            if (candidate == null || targets.Contains(candidate))
            {
                return;
            }

            targets.Add(candidate);
        }

        /// <summary>
        /// Overwrites any typed name or path with the main target's plain object name.
        /// </summary>
        private void SyncNameFromTarget()
        {
            if (target != null)
            {
                targetName = target.name;
            }
        }
    }
}
