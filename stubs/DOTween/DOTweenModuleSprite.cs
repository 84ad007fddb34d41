// Stand-in for DOTween's sprite module shortcuts (SpriteRenderer).
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModuleSprite
    {
        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration)
            => DOTween.To(() => target.color, x => target.color = x, endValue, duration).SetTarget(target);

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
            => DOTween.To(() => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, endValue, duration).SetTarget(target);
    }
}
