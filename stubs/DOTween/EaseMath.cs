// Stand-in for DOTween's ease equations: each ease computed from its standard formula.
using System;

namespace DG.Tweening
{
    internal static class EaseMath
    {
        private const float HalfPi = MathF.PI * 0.5f;

        /// <summary>Eased progress for time t in [0, 1]. overshoot is the Back overshoot or the Elastic
        /// amplitude; period is the Elastic period (0 = default).</summary>
        internal static float Evaluate(Ease ease, float t, float overshoot, float period)
        {
            if (t <= 0f) return ease == Ease.INTERNAL_Zero ? 1f : 0f;
            if (t >= 1f) return 1f;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - MathF.Cos(t * HalfPi);
                case Ease.OutSine: return MathF.Sin(t * HalfPi);
                case Ease.InOutSine: return -0.5f * (MathF.Cos(MathF.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f + 4f * (t - 1f) * (t - 1f) * (t - 1f);
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: { float u = t - 1f; return 1f - u * u * u * u; }
                case Ease.InOutQuart: return t < 0.5f ? 8f * t * t * t * t : 1f - 8f * MathF.Pow(t - 1f, 4f);
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: return 1f + MathF.Pow(t - 1f, 5f);
                case Ease.InOutQuint: return t < 0.5f ? 16f * MathF.Pow(t, 5f) : 1f + 16f * MathF.Pow(t - 1f, 5f);
                case Ease.InExpo: return MathF.Pow(2f, 10f * (t - 1f));
                case Ease.OutExpo: return 1f - MathF.Pow(2f, -10f * t);
                case Ease.InOutExpo: return t < 0.5f ? 0.5f * MathF.Pow(2f, 20f * t - 10f) : 1f - 0.5f * MathF.Pow(2f, -20f * t + 10f);
                case Ease.InCirc: return 1f - MathF.Sqrt(1f - t * t);
                case Ease.OutCirc: return MathF.Sqrt(1f - (t - 1f) * (t - 1f));
                case Ease.InOutCirc:
                    return t < 0.5f ? 0.5f * (1f - MathF.Sqrt(1f - 4f * t * t))
                                    : 0.5f * (MathF.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)) + 1f);
                case Ease.InElastic: return 1f - OutElastic(1f - t, overshoot, period);
                case Ease.OutElastic: return OutElastic(t, overshoot, period);
                case Ease.InOutElastic:
                    return t < 0.5f ? 0.5f * (1f - OutElastic(1f - 2f * t, overshoot, period))
                                    : 0.5f * OutElastic(2f * t - 1f, overshoot, period) + 0.5f;
                case Ease.InBack: { float s = overshoot; return t * t * ((s + 1f) * t - s); }
                case Ease.OutBack: { float s = overshoot, u = t - 1f; return u * u * ((s + 1f) * u + s) + 1f; }
                case Ease.InOutBack:
                {
                    float s = overshoot * 1.525f;
                    return t < 0.5f ? 0.5f * (4f * t * t * ((s + 1f) * 2f * t - s))
                                    : 0.5f * ((2f * t - 2f) * (2f * t - 2f) * ((s + 1f) * (2f * t - 2f) + s) + 2f);
                }
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? 0.5f * (1f - OutBounce(1f - 2f * t)) : 0.5f * OutBounce(2f * t - 1f) + 0.5f;
                // In this stub the Flash eases are plain linear. DOTween makes them flash back and
                // forth, with overshoot as the number of flashes and period as their power.
                case Ease.Flash: case Ease.InFlash: case Ease.OutFlash: case Ease.InOutFlash: return t;
                case Ease.INTERNAL_Zero: return 1f;
                // INTERNAL_Custom also lands here and eases as OutQuad. DOTween runs the tween's
                // custom ease function for it instead.
                default: return -t * (t - 2f); // Unset: DOTween's default, OutQuad
            }
        }

        private static float OutElastic(float t, float amplitude, float period)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float p = period > 0f ? period : 0.3f;
            float a = amplitude;
            float s;
            if (a < 1f) { a = 1f; s = p / 4f; }
            else s = p / (2f * MathF.PI) * MathF.Asin(1f / a);
            return a * MathF.Pow(2f, -10f * t) * MathF.Sin((t - s) * (2f * MathF.PI) / p) + 1f;
        }

        private static float OutBounce(float t)
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1f / d) return n * t * t;
            if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d;
            return n * t * t + 0.984375f;
        }
    }
}
