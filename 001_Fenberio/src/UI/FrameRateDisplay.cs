using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Presentation-only frame-rate indicator. It has no built-in geometry or
    /// visuals, so the scene's "Frame Rate Display" root can define its own
    /// text and style. The host GameObject stays active even while the
    /// optional value root is hidden.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Frame Rate Display")]
    public sealed class FrameRateDisplay : MonoBehaviour
    {
        [Header("References")]
        [SerializeField, Tooltip("实际显示 FPS 的视觉根节点。组件宿主自身应保持激活。")] private GameObject displayRoot;
        [SerializeField, Tooltip("用于显示帧数的 TMP 文本。")] private TMP_Text frameRateLabel;

        [Header("Display")]
        [SerializeField, Tooltip("进入运行模式时是否默认显示。")] private bool visibleByDefault;
        [SerializeField, Min(0.05f), Tooltip("帧数文本的刷新间隔，使用不受暂停影响的时间。")]
        private float updateInterval = 0.25f;

        private float elapsedTime;
        private int elapsedFrames;

        /// <summary>
        /// Reports hidden when there is no display root, so Update never samples without one.
        /// </summary>
        public bool IsVisible => displayRoot != null && displayRoot.activeSelf;
        public bool VisibleByDefault => visibleByDefault;
        public GameObject DisplayRoot => displayRoot;
        public TMP_Text FrameRateLabel => frameRateLabel;

        private void Awake()
        {
            // visibleByDefault is applied only here, so a later Configure call does not change
            // visibility by itself.
            SetVisible(visibleByDefault);
        }

        private void Update()
        {
            if (!IsVisible)
                return;

            // Gameplay pauses the scene clock, but FPS is still useful while checking a pause menu.
            elapsedTime += Time.unscaledDeltaTime;
            elapsedFrames++;
            // The Min attribute is enforced only in the Inspector, so the 0.05 s floor is repeated
            // for values set by code.
            if (elapsedTime < Mathf.Max(0.05f, updateInterval))
                return;

            // Averages over the sample window. For example, 15 frames in 0.25 s gives 60.
            float fps = elapsedTime > 0f ? elapsedFrames / elapsedTime : 0f;
            if (frameRateLabel != null)
                frameRateLabel.SetText("FPS: {0:0}", fps);
            ResetSample();
        }

        public void SetVisible(bool visible)
        {
            if (displayRoot != null && displayRoot.activeSelf != visible)
                displayRoot.SetActive(visible);
            // Drops any partial sample so the first reading after showing covers only visible
            // time. The label reads "FPS: --" until that reading arrives.
            ResetSample();

            if (visible && frameRateLabel != null)
            {
                frameRateLabel.text = "FPS: --";
            }
        }

        public void Toggle() => SetVisible(!IsVisible);

        public void Configure(GameObject valueDisplayRoot, TMP_Text valueFrameRateLabel, bool valueVisibleByDefault = false)
        {
            displayRoot = valueDisplayRoot;
            frameRateLabel = valueFrameRateLabel;
            visibleByDefault = valueVisibleByDefault;
        }

        private void ResetSample()
        {
            elapsedTime = 0f;
            elapsedFrames = 0;
        }
    }
}
