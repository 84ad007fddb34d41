/*
 * Binds the Canvas on this object, in Screen Space - Camera mode, to a camera: first a camera with
 * the preferred name, otherwise the last camera in the main camera's URP stack, otherwise the main
 * camera itself. With ExecuteAlways this also runs in edit mode, and Update rebinds whenever the
 * canvas has no camera.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Fenberio.UI
{
    /// <summary>
    /// 绑定只负责“这个 Screen Space - Camera Canvas 用哪个视图相机”。
    ///
    /// 优先使用指定名称的相机；否则在 Universal Additional Camera Data 的 Camera Stack
    /// 中取最后一个相机作为最终输出层。若直接用 Camera.main，它通常只是栈底的
    /// Base 相机，UI 会被后续叠加的相机挡住。
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Canvas))]
    public sealed class FinalCameraCanvas : MonoBehaviour
    {
        [SerializeField] private string preferredCameraName = "UI Camera";
        /// <summary>
        /// The inspector minimum is backed up by the Mathf.Max in RefreshBinding, so values set in
        /// serialized data are still raised to 0.31.
        /// </summary>
        [SerializeField, Min(0.31f)] private float planeDistance = 1f;

        private Canvas targetCanvas;

        private void OnEnable()
        {
            RefreshBinding();
        }

        private void Update()
        {
            // A cheap null check runs every frame; the full camera search happens only when the
            // binding is missing.
            if (targetCanvas == null || targetCanvas.worldCamera == null) RefreshBinding();
        }

        public void RefreshBinding()
        {
            if (targetCanvas == null) targetCanvas = GetComponent<Canvas>();
            if (targetCanvas == null) return;

            if (targetCanvas.renderMode != RenderMode.ScreenSpaceCamera)
                targetCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            targetCanvas.planeDistance = Mathf.Max(0.31f, planeDistance);

            Camera finalCamera = FindPreferredCamera();
            if (finalCamera != null && targetCanvas.worldCamera != finalCamera)
                targetCanvas.worldCamera = finalCamera;
        }

        private Camera FindPreferredCamera()
        {
            // Inactive cameras are included. The first name match wins, and the search order is
            // whatever FindObjectsOfType returns.
            Camera[] cameras = FindObjectsOfType<Camera>(true);
            for (int i = 0; i < cameras.Length; i++)
                if (cameras[i] != null && cameras[i].name == preferredCameraName) return cameras[i];

            // 普通相机兼容场景：没有 URP 相机栈时，直接绑定渲染到屏幕的相机。
            Camera primary = Camera.main;
            if (primary == null) return null;

            var data = primary.GetComponent<UniversalAdditionalCameraData>();
            // The last stacked camera renders last, so a canvas bound to it is drawn above the
            // cameras earlier in the stack.
            if (data != null && data.cameraStack.Count > 0)
                return data.cameraStack[data.cameraStack.Count - 1];

            return primary;
        }
    }
}
