/*
 * Each LateUpdate, reorders the sibling positions of active child tutorial markers that have a
 * valid target, so that their draw order follows their targets: sorting layer value first, then
 * sorting order, then world Y, with instance ID as the last tie-break.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// 按目标的排序层、排序值与世界 Y 坐标重排子级教程标记的同级顺序。
    /// </summary>
    internal sealed class TutorialTargetIndicatorDepthSorter : MonoBehaviour
    {
        /// <summary>
        /// Reused every frame so that no new list is allocated. It is cleared before each fill.
        /// </summary>
        private readonly List<TutorialPlantTargetIndicatorView> views =
            new List<TutorialPlantTargetIndicatorView>();

        private void LateUpdate()
        {
            views.Clear();
            GetComponentsInChildren(false, views);
            views.RemoveAll(view => view == null || !view.HasValidTarget);
            if (views.Count <= 1) return;

            views.Sort(CompareDepth);
            for (int i = 0; i < views.Count; i++)
            {
                Transform candidate = views[i] != null ? views[i].transform : null;
                // Each sorted position becomes the sibling index, so later entries draw after, and
                // on top of, earlier ones. The index check skips hierarchy writes that would
                // change nothing.
                if (candidate != null && candidate.GetSiblingIndex() != i)
                    candidate.SetSiblingIndex(i);
            }
        }

        private static int CompareDepth(
            TutorialPlantTargetIndicatorView left,
            TutorialPlantTargetIndicatorView right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (left == null) return -1;
            if (right == null) return 1;

            int layer = left.TargetSortingLayerValue.CompareTo(
                right.TargetSortingLayerValue);
            if (layer != 0) return layer;

            int order = left.TargetSortingOrder.CompareTo(right.TargetSortingOrder);
            if (order != 0) return order;

            // 同一排序层中，Y 越高越靠后排列，Y 越低的标记渲染在更上层。
            int y = right.TargetWorldY.CompareTo(left.TargetWorldY);
            // Example: with equal layer and order, a left marker at Y 3 and a right marker at Y 1
            // give 1.CompareTo(3) = -1. The Y 3 marker sorts first and the Y 1 marker draws over
            // it. When Y is equal, the instance ID keeps the order stable from frame to frame.
            return y != 0 ? y : left.GetInstanceID().CompareTo(right.GetInstanceID());
        }
    }
}
