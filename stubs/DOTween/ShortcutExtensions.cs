// Stand-in for DOTween's shortcut extensions on Transform, Material and Component (DG.Tweening.ShortcutExtensions).
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => DOTween.To(() => target.localScale, x => target.localScale = x, endValue, duration).SetTarget(target);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        /// <summary>
        /// snapping is ignored here and in DOLocalMove; DOTween rounds the position to whole
        /// numbers when it is true.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.position, x => target.position = x, endValue, duration).SetTarget(target);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.localPosition, x => target.localPosition = x, endValue, duration).SetTarget(target);

        public static Tweener DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => DOTween.To(() => target.rotation, x => target.rotation = x, endValue, duration).SetTarget(target);

        public static Tweener DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => DOTween.To(() => target.localRotation, x => target.localRotation = x, endValue, duration).SetTarget(target);

        /// <summary>Punches localScale by punch and returns to the start.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => DOTween.Punch(() => target.localScale, x => target.localScale = x, punch, duration, vibrato, elasticity).SetTarget(target);

        /// <summary>Punches the local rotation (Euler degrees) and returns to the start.</summary>
        public static Tweener DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => DOTween.Punch(() => target.localEulerAngles, x => target.localEulerAngles = x, punch, duration, vibrato, elasticity).SetTarget(target);

        /// <summary>Kills the tweens whose target is this component (DOTween shortcuts set it).</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

    }
}
