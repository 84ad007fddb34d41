/*
 * Shakes the active camera by adding a Perlin-noise offset to its position in LateUpdate and
 * taking that offset back off in the next Update or on disable, so the camera's own movement never
 * builds on an old shake. The static Request picks CameraFollow3D.ActiveCamera or else
 * Camera.main, adds this component if it is missing, and calls Play. Play turns the component on.
 * LateUpdate turns it off again once the time runs out.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Exploration/Camera Screen Shake")]
    public sealed class CameraScreenShake : MonoBehaviour
    {
        private float duration;
        private float remaining;
        private float strength;
        private float frequency;
        private float noiseSeed;
        private Vector3 appliedOffset;

        /// <summary>
        /// Requests with no duration or no strength are ignored before any component is looked up
        /// or added.
        /// </summary>
        public static void Request(float shakeDuration, float shakeStrength, float shakeFrequency)
        {
            if (shakeDuration <= 0f || shakeStrength <= 0f)
                return;

            Camera activeCamera = CameraFollow3D.ActiveCamera;
            if (activeCamera == null)
                activeCamera = Camera.main;
            if (activeCamera == null)
                return;

            var shake = activeCamera.GetComponent<CameraScreenShake>();
            if (shake == null)
                shake = activeCamera.gameObject.AddComponent<CameraScreenShake>();

            shake.Play(shakeDuration, shakeStrength, shakeFrequency);
        }

        public void Play(float shakeDuration, float shakeStrength, float shakeFrequency)
        {
            duration = Mathf.Max(0.01f, shakeDuration);
            // Overlapping shakes keep the longer remaining time and the stronger strength, but
            // duration takes the new value. With 2 s left and a new 0.5 s shake,
            // remaining/duration is 4, clamped to 1, so strength holds at full until the last 0.5
            // s.
            remaining = Mathf.Max(remaining, duration);
            strength = Mathf.Max(strength, Mathf.Max(0f, shakeStrength));
            frequency = Mathf.Max(0.1f, shakeFrequency);
            noiseSeed = Random.Range(0f, 1000f);
            enabled = true;
        }

        private void Update()
        {
            RemoveAppliedOffset();
        }

        private void LateUpdate()
        {
            if (remaining <= 0f)
            {
                // Resetting strength lets the next Play start from the new strength instead of the
                // old peak.
                strength = 0f;
                enabled = false;
                return;
            }

            // Unscaled time keeps the shake running when the game is paused with a time scale of
            // zero.
            remaining = Mathf.Max(0f, remaining - Time.unscaledDeltaTime);
            float strengthNormalized = duration > 0f ? Mathf.Clamp01(remaining / duration) : 0f;
            // The falloff is quadratic: halfway through, the shake has a quarter of its strength.
            float currentStrength = strength * strengthNormalized * strengthNormalized;
            float noiseTime = Time.unscaledTime * frequency;
            // Perlin output of about 0 to 1 is mapped to -1 to 1. The offset seed for y keeps it
            // apart from x.
            float x = Mathf.PerlinNoise(noiseSeed, noiseTime) * 2f - 1f;
            float y = Mathf.PerlinNoise(noiseSeed + 37.2f, noiseTime) * 2f - 1f;
            appliedOffset = (transform.right * x + transform.up * y) * currentStrength;
            transform.position += appliedOffset;
        }

        private void OnDisable()
        {
            RemoveAppliedOffset();
        }

        private void RemoveAppliedOffset()
        {
            if (appliedOffset == Vector3.zero)
                return;

            transform.position -= appliedOffset;
            appliedOffset = Vector3.zero;
        }
    }
}
