/*
 * Maps a 0–1 slider onto the active camera's normalized zoom. On enable, the slider takes the
 * camera's current zoom, and after that each value change is pushed to whichever CameraFollow3D is
 * on the active camera. Pressing and releasing the slider claims and releases that pointer id with
 * TouchUIBlocker.
 */
using Fenberio.Exploration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 把 Slider 与 CameraFollow3D 绑定：拖动条直接更新相机距离。
    /// </summary>
    [AddComponentMenu("Fenberio/UI/Camera Zoom Slider Binding")]
    [RequireComponent(typeof(Slider))]
    public sealed class CameraZoomSliderBinding : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private Slider slider;

        private void Awake()
        {
            slider = GetComponent<Slider>();
            // 滑块控件本身只负责视觉呈现，自定义映射在 OnSliderChanged 里做。
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            // With navigation off, keyboard or gamepad navigation cannot select or move the
            // slider.
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
        }

        private void OnEnable()
        {
            if (slider == null) return;
            // 启用时同步相机当前距离，避免一上场条形就跳变。
            var follow = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            // The value is set before the listener is added, so this initial sync does not write
            // back to the camera.
            if (follow != null) slider.value = follow.GetZoomNormalized();

            slider.onValueChanged.AddListener(OnSliderChanged);
        }

        private void OnDisable()
        {
            if (slider == null) return;
            slider.onValueChanged.RemoveListener(OnSliderChanged);
        }

        private void OnSliderChanged(float t)
        {
            // The camera is looked up on every change so a switch of active camera is followed.
            // With no camera, the change is dropped.
            var follow = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            if (follow != null) follow.SetZoomNormalized(t);
        }

        /// <summary>
        /// Claims by pointer id, so each touch is released only by its own pointer-up.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) => TouchUIBlocker.Claim(eventData.pointerId);
        public void OnPointerUp(PointerEventData eventData) => TouchUIBlocker.Release(eventData.pointerId);
    }
}
