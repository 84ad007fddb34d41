/*
 * Moves between scenes behind a full-screen black overlay, normally passing through an
 * intermediate loading scene. A request by name or build index is checked, stored in static
 * pending fields, and a curtain is created and faded to black before the loading scene loads. A
 * loading view in that scene then claims the target through TryBeginPending and uses
 * RevealLoading, CoverTargetActivation and FinishLoading to fade the shared curtain around its own
 * work. If the loading scene is not in Build Settings, the curtain loads the target itself and
 * fades back out. IsLoading, derived from the static fields, makes new requests be ignored until
 * the transition ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fenberio.UI
{
    public static class SceneTransitionLoader
    {
        /// <summary>
        /// Resources path of the loading view prefab, read here only for its fade durations.
        /// </summary>
        public const string ResourcePath = "UI/SceneTransitionLoading";
        /// <summary>
        /// Requests for this scene are rejected, and if it is absent from Build Settings the
        /// direct-load path is used instead.
        /// </summary>
        public const string TransitionSceneName = "Loading";
        public const string DefaultTitleSceneName = "Title";

        /// <summary>
        /// The view that has claimed the current target; while it is set, further TryBeginPending
        /// calls fail.
        /// </summary>
        private static SceneTransitionLoadingView activeView;
        /// <summary>
        /// Pending target: either a name with index -1, or a null name with an index of 0 or more.
        /// </summary>
        private static string pendingSceneName;
        private static int pendingBuildIndex = -1;
        /// <summary>
        /// Set when a request is accepted and cleared once the target is handed to a view or to a
        /// direct load.
        /// </summary>
        private static bool transitionRequested;
        /// <summary>
        /// Shared overlay, created per request, reused by the view's fades and cleared when the
        /// transition ends.
        /// </summary>
        private static SceneTransitionBlackCurtain blackCurtain;

        /// <summary>
        /// True from the request until both view and curtain are released, so a request made
        /// mid-transition is dropped without a message.
        /// </summary>
        public static bool IsLoading =>
            transitionRequested || activeView != null || blackCurtain != null;

        /// <summary>
        /// Runs at startup before the first scene loads, so static values kept from an earlier play
        /// session cannot leave IsLoading true.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            activeView = null;
            pendingSceneName = null;
            pendingBuildIndex = -1;
            transitionRequested = false;
            blackCurtain = null;
        }

        public static void LoadTitleScene(string sceneName = DefaultTitleSceneName)
        {
            LoadScene(sceneName);
        }

        public static void LoadScene(string sceneName)
        {
            if (IsLoading)
                return;

            // CanStreamedLevelBeLoaded is false for names that are not in Build Settings.
            if (string.IsNullOrWhiteSpace(sceneName) ||
                !Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError(
                    $"[SceneTransitionLoader] Scene '{sceneName}' is not available in Build Settings.");
                return;
            }

            // Case-insensitive, so "loading" is rejected too.
            if (string.Equals(sceneName, TransitionSceneName, System.StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError("[SceneTransitionLoader] The loading scene cannot target itself.");
                return;
            }

            EnterTransitionScene(sceneName, -1);
        }

        public static void LoadScene(int buildIndex)
        {
            if (IsLoading)
                return;

            // Valid indices run from 0 to sceneCountInBuildSettings - 1; with 3 scenes, index 3 is
            // rejected.
            if (buildIndex < 0 || buildIndex >= SceneManager.sceneCountInBuildSettings)
            {
                Debug.LogError(
                    $"[SceneTransitionLoader] Build index " +
                    $"'{buildIndex}' is not available in Build Settings.");
                return;
            }

            // Only the index is known here, so the path is checked: "Assets/Scenes/Loading.unity"
            // matches, while "Assets/Scenes/PreLoading.unity" does not, because of the leading
            // slash.
            var scenePath = SceneUtility.GetScenePathByBuildIndex(buildIndex);
            if (scenePath.EndsWith(
                    "/" + TransitionSceneName + ".unity",
                    System.StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError("[SceneTransitionLoader] The loading scene cannot target itself.");
                return;
            }

            EnterTransitionScene(null, buildIndex);
        }

        private static void EnterTransitionScene(string sceneName, int buildIndex)
        {
            pendingSceneName = sceneName;
            pendingBuildIndex = buildIndex;
            transitionRequested = true;
            // Restores normal time so the next scene does not inherit a paused or slowed
            // timeScale.
            Time.timeScale = 1f;

            // Read from the prefab asset because the loading scene and its view do not exist yet.
            ResolveFadeDurations(out var enterFadeDuration, out var exitFadeDuration);
            blackCurtain = SceneTransitionBlackCurtain.Create();

            if (!Application.CanStreamedLevelBeLoaded(TransitionSceneName))
            {
                Debug.LogWarning(
                    "[SceneTransitionLoader] Scene 'Loading' is missing from Build Settings. " +
                    "Loading without the transition UI.");
                LoadPendingDirectly(enterFadeDuration, exitFadeDuration);
                return;
            }

            // The view in the loading scene will claim the pending target once that scene is
            // running.
            blackCurtain.BeginEnterLoading(TransitionSceneName, enterFadeDuration);
        }

        /// <summary>
        /// Called by a loading view; only the first view to call while a request is pending gets
        /// the target and is started with it.
        /// </summary>
        internal static bool TryBeginPending(SceneTransitionLoadingView view)
        {
            if (view == null ||
                activeView != null ||
                !transitionRequested)
            {
                return false;
            }

            activeView = view;
            var targetScene = pendingSceneName;
            var targetBuildIndex = pendingBuildIndex;
            // The target is consumed here, even when the check below fails.
            ClearPending();
            // Index targets were already range-checked in LoadScene(int), so only a name is
            // checked again.
            var available = targetBuildIndex >= 0 ||
                Application.CanStreamedLevelBeLoaded(targetScene);
            if (!available)
            {
                Debug.LogError(
                    $"[SceneTransitionLoader] Pending scene '{targetScene}' " +
                    "is unavailable.",
                    view);
                activeView = null;
                return false;
            }

            view.Begin(targetScene, targetBuildIndex);
            return true;
        }

        /// <summary>
        /// Clears the slot only when the caller owns it, so an old view cannot release a newer one.
        /// </summary>
        internal static void Release(SceneTransitionLoadingView view)
        {
            if (activeView == view)
                activeView = null;
        }

        /// <summary>
        /// Fades the curtain to transparent to show the loading view; does nothing when no curtain
        /// exists.
        /// </summary>
        internal static IEnumerator RevealLoading(float duration)
        {
            if (blackCurtain == null)
                yield break;

            yield return blackCurtain.FadeTo(0f, duration);
        }

        /// <summary>
        /// A freshly created curtain starts at alpha 0, so it fades in from transparent.
        /// </summary>
        internal static IEnumerator CoverTargetActivation(float duration)
        {
            if (blackCurtain == null)
                blackCurtain = SceneTransitionBlackCurtain.Create();

            yield return blackCurtain.FadeTo(1f, duration);
        }

        /// <summary>
        /// Ends the transition: makes sure the screen is black, hides the view's loading visuals,
        /// fades out, then destroys the curtain and frees the view slot.
        /// </summary>
        internal static IEnumerator FinishLoading(
            SceneTransitionLoadingView view,
            float duration)
        {
            if (blackCurtain == null)
            {
                blackCurtain = SceneTransitionBlackCurtain.Create();
                // A new curtain is snapped straight to black with zero duration, so the hidden
                // visuals are never seen disappearing.
                yield return blackCurtain.FadeTo(1f, 0f);
            }

            if (view != null)
                view.SetLoadingVisualVisible(false);

            // Waits one frame with the screen black so the visibility change takes effect before
            // the fade starts.
            yield return null;

            yield return blackCurtain.FadeTo(0f, duration);
            // The field is cleared before the object is destroyed so IsLoading becomes false once
            // this routine ends.
            var completedCurtain = blackCurtain;
            blackCurtain = null;
            if (completedCurtain != null)
                Object.Destroy(completedCurtain.gameObject);
            if (activeView == view)
                activeView = null;
        }

        /// <summary>
        /// Used when the loading scene is missing; the curtain fades, loads the target itself, and
        /// reports back through the callback.
        /// </summary>
        private static void LoadPendingDirectly(float enterFadeDuration, float exitFadeDuration)
        {
            var targetScene = pendingSceneName;
            var targetBuildIndex = pendingBuildIndex;
            ClearPending();

            blackCurtain.BeginDirectLoad(
                targetScene,
                targetBuildIndex,
                enterFadeDuration,
                exitFadeDuration,
                () =>
                {
                    // The curtain destroys itself right after invoking this, so only the static
                    // reference needs clearing.
                    blackCurtain = null;
                });
        }

        private static void ClearPending()
        {
            transitionRequested = false;
            pendingSceneName = null;
            pendingBuildIndex = -1;
        }

        /// <summary>
        /// Falls back to 0.2 s for both fades when the prefab or its view component cannot be
        /// found.
        /// </summary>
        private static void ResolveFadeDurations(
            out float enterFadeDuration,
            out float exitFadeDuration)
        {
            enterFadeDuration = 0.2f;
            exitFadeDuration = 0.2f;

            var prefab = Resources.Load<GameObject>(ResourcePath);
            var view = prefab != null
                ? prefab.GetComponent<SceneTransitionLoadingView>()
                : null;
            if (view == null)
                return;

            enterFadeDuration = view.EnterBlackFadeDuration;
            exitFadeDuration = view.ExitBlackFadeDuration;
        }
    }

    /// <summary>
    /// Self-contained black overlay that persists across scene loads and fades its CanvasGroup
    /// alpha.
    /// </summary>
    internal sealed class SceneTransitionBlackCurtain : MonoBehaviour
    {
        /// <summary>
        /// Caps progress per frame at 1/30 s, so a 0.5 s hitch during a scene load advances a fade
        /// by only about 0.033 s, and a 0.2 s fade spans at least 6 frames.
        /// </summary>
        private const float MaximumFadeDeltaTime = 1f / 30f;

        private CanvasGroup canvasGroup;

        public static SceneTransitionBlackCurtain Create()
        {
            var curtainObject = new GameObject(
                "SceneTransitionBlackCurtain",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(UnityEngine.UI.CanvasScaler),
                typeof(UnityEngine.UI.GraphicRaycaster),
                typeof(CanvasGroup),
                typeof(SceneTransitionBlackCurtain));
            curtainObject.layer = LayerMask.NameToLayer("UI");
            // Survives the scene change so it covers both the outgoing and the incoming scene.
            DontDestroyOnLoad(curtainObject);

            var canvas = curtainObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // short.MaxValue (32767) places it above canvases using lower sorting orders.
            canvas.sortingOrder = short.MaxValue;

            var scaler = curtainObject.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = UnityEngine.UI.CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            var group = curtainObject.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            // Together with the raycast-target image, this lets the curtain catch pointer input
            // aimed at UI beneath it.
            group.blocksRaycasts = true;
            group.interactable = false;

            var imageObject = new GameObject(
                "Black",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(UnityEngine.UI.Image))
            {
                layer = LayerMask.NameToLayer("UI")
            };
            imageObject.transform.SetParent(curtainObject.transform, false);

            // Stretch anchors with a zero sizeDelta make the image fill the whole canvas.
            var rect = imageObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;

            var image = imageObject.GetComponent<UnityEngine.UI.Image>();
            image.color = Color.black;
            image.raycastTarget = true;

            var curtain = curtainObject.GetComponent<SceneTransitionBlackCurtain>();
            curtain.canvasGroup = group;
            return curtain;
        }

        public void BeginEnterLoading(string loadingSceneName, float duration)
        {
            StartCoroutine(EnterLoadingRoutine(loadingSceneName, duration));
        }

        public void BeginDirectLoad(string sceneName, int buildIndex, float enterDuration, float exitDuration, System.Action completed)
        {
            StartCoroutine(DirectLoadRoutine(sceneName, buildIndex, enterDuration, exitDuration, completed));
        }

        /// <summary>
        /// Fades from the current alpha using unscaled time, so a timeScale of 0 cannot stall it.
        /// At 60 fps, 0 to 1 over 0.2 s reaches 0.5 after 6 frames and ends after 12.
        /// </summary>
        public IEnumerator FadeTo(float targetAlpha, float duration)
        {
            if (canvasGroup == null)
                yield break;

            var startAlpha = canvasGroup.alpha;
            // A zero or negative duration snaps to the target at once.
            if (duration <= 0f)
            {
                canvasGroup.alpha = targetAlpha;
                yield break;
            }

            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Mathf.Min(
                    Mathf.Max(0f, Time.unscaledDeltaTime),
                    MaximumFadeDeltaTime);
                canvasGroup.alpha = Mathf.Lerp(
                    startAlpha,
                    targetAlpha,
                    Mathf.Clamp01(elapsed / duration));
                yield return null;
            }

            // Sets the exact target, since the last Lerp step may fall short of it.
            canvasGroup.alpha = targetAlpha;
        }

        /// <summary>
        /// On success the curtain stays black; the loading view later reveals the scene through
        /// RevealLoading.
        /// </summary>
        private IEnumerator EnterLoadingRoutine(string loadingSceneName, float duration)
        {
            yield return FadeTo(1f, duration);

            var operation = SceneManager.LoadSceneAsync(loadingSceneName);
            if (operation == null)
            {
                Debug.LogError(
                    $"[SceneTransitionBlackCurtain] Failed to load transition " +
                    $"scene '{loadingSceneName}'.",
                    this);
                // Fades back out so the current scene is visible again.
                yield return FadeTo(0f, duration);
                yield break;
            }

            while (!operation.isDone)
                yield return null;
        }

        private IEnumerator DirectLoadRoutine(string sceneName, int buildIndex, float enterDuration, float exitDuration, System.Action completed)
        {
            yield return FadeTo(1f, enterDuration);

            // A build index of 0 or more takes precedence over the name.
            var operation = buildIndex >= 0
                ? SceneManager.LoadSceneAsync(buildIndex)
                : SceneManager.LoadSceneAsync(sceneName);
            if (operation != null)
            {
                while (!operation.isDone)
                    yield return null;
                // Waits an extra frame and then the end of a frame so the new scene has drawn
                // under the black curtain before it is revealed.
                yield return null;
                yield return new WaitForEndOfFrame();
            }
            else
            {
                Debug.LogError(
                    "[SceneTransitionBlackCurtain] Failed to begin direct " +
                    "asynchronous scene loading.",
                    this);
            }

            yield return FadeTo(0f, exitDuration);
            // Invoked before Destroy so the loader drops its reference first.
            completed?.Invoke();
            Destroy(gameObject);
        }
    }
}
