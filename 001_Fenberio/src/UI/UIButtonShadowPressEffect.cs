/*
 * While the left pointer is held down, moves the button's RectTransform by the distance of its
 * first non-Outline Shadow and sets the distance of every non-Outline Shadow to zero, so the face
 * seems to sink onto its shadow. OnPointerDown captures the original position and distances.
 * Pointer up, pointer exit, cancel, OnDisable, and the Selectable turning inactive or
 * non-interactable (checked in Update) all call RestoreVisualState. It writes the captured values
 * back once and clears isPressed. ResolveReferences refills the shadow list only while the button
 * is not pressed, which keeps that list aligned by index with the captured distances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 按钮按下的投影动效。按下时按投影距离偏移整个按钮并将投影距离清零，控件模型本身不缩放、不变色。
    /// 释放、光标离开、失效或禁用时立即还原。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Button Shadow Press Effect")]
    public sealed class UIButtonShadowPressEffect : MonoBehaviour,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerExitHandler,
        ICancelHandler
    {
        private Selectable selectable;
        private RectTransform rectTransform;

        // 被管理的投影层及其原始距离。
        private readonly List<Shadow> managedShadows = new List<Shadow>();
        /// <summary>
        /// Matches managedShadows by index: entry i holds the distance that shadow i had at press
        /// time, or zero if that shadow was null.
        /// </summary>
        private readonly List<Vector2> capturedShadowDistances = new List<Vector2>();
        private Vector2 capturedAnchoredPosition;
        private bool isPressed;

        /// <summary>当前是否处于按下状态。</summary>
        public bool IsPressed => isPressed;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
        }

        private void Update()
        {
            if (!isPressed) return;

            // 异常清理：按钮被外部切换为不可用、隐藏或禁用时，立即归还完整状态。
            if (selectable == null || !selectable.IsActive() || !selectable.IsInteractable())
                RestoreVisualState();
        }

        private void OnDisable()
        {
            RestoreVisualState();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the left button starts a press. A null event is handled as a left press.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;

            ResolveReferences();
            // A second press while already pressed is ignored, so the first capture is what gets
            // restored rather than the zeroed state. With no managed shadow there is no sink
            // distance to use.
            if (isPressed || selectable == null || rectTransform == null ||
                !selectable.IsActive() || !selectable.IsInteractable() || managedShadows.Count == 0)
            {
                return;
            }

            // 捕获后清零距离只影响按钮自身投影层。
            capturedAnchoredPosition = rectTransform.anchoredPosition;
            capturedShadowDistances.Clear();
            for (int i = 0; i < managedShadows.Count; i++)
            {
                Shadow shadow = managedShadows[i];
                Vector2 distance = shadow != null ? shadow.effectDistance : Vector2.zero;
                capturedShadowDistances.Add(distance);
                if (shadow != null) shadow.effectDistance = Vector2.zero;
            }

            // Example: an anchored position of (10, 20) with a first shadow distance of (2, -2)
            // moves the button to (12, 18), where that shadow was drawn.
            isPressed = true;
            // 以第一层投影距离作为按钮主体的下沉量，避免主体与投影发生分离。
            rectTransform.anchoredPosition = capturedAnchoredPosition + capturedShadowDistances[0];
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            RestoreVisualState();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            RestoreVisualState();
        }

        public void OnCancel(BaseEventData eventData)
        {
            RestoreVisualState();
        }

        /// <summary>惰性解析引用，并在未按下时刷新投影层列表。避免把描边误当作投影。</summary>
        private void ResolveReferences()
        {
            if (selectable == null) selectable = GetComponent<Selectable>();
            if (rectTransform == null) rectTransform = transform as RectTransform;
            // The list must not change while pressed, or the restore would pair captured distances
            // with the wrong shadows.
            if (isPressed) return;

            managedShadows.Clear();
            // Outline 是 Shadow 子类，需排除避免改变描边。
            Shadow[] shadows = GetComponents<Shadow>();
            for (int i = 0; i < shadows.Length; i++)
            {
                if (shadows[i] != null && !(shadows[i] is Outline))
                    managedShadows.Add(shadows[i]);
            }
        }

        /// <summary>还原按下状态捕获的位置与全部捕获的投影距离，可重复调用。</summary>
        private void RestoreVisualState()
        {
            if (!isPressed) return;

            if (rectTransform != null)
                rectTransform.anchoredPosition = capturedAnchoredPosition;

            // Taking the minimum keeps the index inside both lists if their lengths differ.
            int count = Mathf.Min(managedShadows.Count, capturedShadowDistances.Count);
            for (int i = 0; i < count; i++)
            {
                if (managedShadows[i] != null)
                    managedShadows[i].effectDistance = capturedShadowDistances[i];
            }
            capturedShadowDistances.Clear();

            isPressed = false;
        }
    }
}
