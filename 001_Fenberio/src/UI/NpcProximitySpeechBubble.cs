/*
 * Shows a speech balloon on this object while a player is within a radius measured on the movement
 * plane, and hides it once the player moves away. Each frame Update finds a player, throttling
 * scene searches while none is cached, and passes it to RefreshForPlayer, which compares the
 * planar distance with the trigger radius and switches the view. EnsureView creates the view
 * lazily: it reuses a child named "NpcSpeechBubble", otherwise instantiates the prefab, otherwise
 * builds one in code. Configure can run before or after the first frame, because it also resolves
 * the view.
 */
using Fenberio.Exploration;
using UnityEngine;
using Sirenix.OdinInspector;

namespace Fenberio.UI
{
    /// <summary>Adds a walk-up dialogue balloon to an arbitrary world entity.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/NPC Proximity Speech Bubble")]
    public sealed class NpcProximitySpeechBubble : MonoBehaviour
    {
        /// <summary>
        /// Unscaled seconds that Update waits between scene searches while it has no usable player.
        /// </summary>
        private const float PlayerResolveInterval = 0.5f;

        [SerializeField, TextArea] private string content;
        [SerializeField, Min(0.1f)] private float triggerRadius = 2.4f;
        /// <summary>
        /// Added to the trigger radius only while the balloon is visible, so a player standing
        /// right at the edge does not make it flicker on and off.
        /// </summary>
        [SerializeField, Min(0f)] private float exitRadiusPadding = 0.25f;
        [SerializeField] private Vector3 localOffset = new Vector3(0f, 1.5f, 0f);

        private TMPro.TMP_FontAsset font;
        private NpcSpeechBubbleView viewPrefab;
        private NpcSpeechBubbleView bubbleView;
        /// <summary>
        /// Set once EnsureView adopts an existing child. After that, Configure keeps the child's
        /// position and ignores its offset argument.
        /// </summary>
        private bool usesAuthoredViewOffset;
        private Transform player;
        /// <summary>
        /// Unscaled time before which Update will not search the scene again.
        /// </summary>
        private float nextPlayerResolveTime;

        public string Content => content;
        /// <summary>
        /// Uses the same 0.1 floor that Configure applies, so a smaller serialized value still
        /// gives a usable radius.
        /// </summary>
        public float TriggerRadius => Mathf.Max(0.1f, triggerRadius);
        public Vector3 LocalOffset => localOffset;
        public bool IsBubbleVisible => bubbleView != null && bubbleView.IsVisible;
        public NpcSpeechBubbleView BubbleView => bubbleView;

        public void Configure(string bubbleContent, float radius, Vector3 offset, TMPro.TMP_FontAsset bubbleFont)
        {
            Configure(bubbleContent, radius, offset, bubbleFont, null);
        }

        public void Configure(
            string bubbleContent,
            float radius,
            Vector3 offset,
            TMPro.TMP_FontAsset bubbleFont,
            NpcSpeechBubbleView bubbleViewPrefab)
        {
            content = bubbleContent ?? string.Empty;
            triggerRadius = Mathf.Max(0.1f, radius);
            font = bubbleFont;
            viewPrefab = bubbleViewPrefab;
            // The view must be resolved before the offset check, because adopting an existing
            // child is what sets usesAuthoredViewOffset and overwrites localOffset.
            EnsureView();

            if (!usesAuthoredViewOffset)
                localOffset = offset;

            bubbleView.SetContent(content, font);
            bubbleView.SetLocalOffset(localOffset);
            // Blank content hides the balloon at once, with no fade.
            if (string.IsNullOrWhiteSpace(content))
                bubbleView.SetVisible(false, true);
        }

        private void Update()
        {
            // With blank content the balloon stays hidden and no player search runs.
            if (string.IsNullOrWhiteSpace(content))
            {
                bubbleView?.SetVisible(false);
                return;
            }

            // Recover automatically if the cached hero is unloaded or recreated.
            if (player == null || !player.gameObject.activeInHierarchy)
            {
                // Example: a search at time 3.0 sets the next allowed search to 3.5. Frames in
                // between return without refreshing, so the balloon keeps its last state.
                if (Time.unscaledTime < nextPlayerResolveTime) return;

                nextPlayerResolveTime = Time.unscaledTime + PlayerResolveInterval;
                var interaction = FindObjectOfType<CharacterInteraction>();
                // If no CharacterInteraction exists, player stays null and RefreshForPlayer hides
                // the balloon.
                player = interaction != null ? interaction.transform : null;
            }

            RefreshForPlayer(player);
        }

        private void OnDisable()
        {
            // Hides at once, skipping the fade.
            bubbleView?.SetVisible(false, true);
        }

        public void RefreshForPlayer(Transform targetPlayer)
        {
            EnsureView();
            // The argument replaces the cached player, so an outside caller also changes which
            // player Update uses on later frames.
            player = targetPlayer;
            if (targetPlayer == null || string.IsNullOrWhiteSpace(content))
            {
                bubbleView.SetVisible(false);
                return;
            }

            var movementPlane = MovementPlaneUtility.Resolve(this);
            // Example: with radius 2.4 and padding 0.25, the balloon appears at a distance of 2.4
            // and stays until the distance passes 2.65.
            var hysteresis = TriggerRadius + (bubbleView.IsVisible ? exitRadiusPadding : 0f);
            var inRange = MovementPlaneUtility.Distance(
                transform.position,
                targetPlayer.position,
                movementPlane) <= hysteresis;

            // SetVisible ignores a repeated value, so calling this every frame does not restart
            // the tween.
            bubbleView.SetVisible(inRange);
        }

        private void EnsureView()
        {
            if (bubbleView != null) return;

            // Prefab instances and views built in code get this same name, so a fresh component
            // instance finds an existing child instead of creating another.
            var existingChild = transform.Find("NpcSpeechBubble");
            bubbleView = existingChild != null ? existingChild.GetComponent<NpcSpeechBubbleView>() : null;
            if (bubbleView != null)
            {
                // The serialized instance owns its presentation; preserve its editor-authored position
                // instead of moving the balloon.
                usesAuthoredViewOffset = true;
                // The adopted child's position becomes the offset that later Configure calls keep.
                localOffset = bubbleView.transform.localPosition;
            }

            if (bubbleView == null && viewPrefab != null)
            {
                // Prefer an authored visual prefab, but keep the runtime NPC component self-contained so
                // already placed scenes continue to work even while the prefab asset is unavailable.
                bubbleView = Instantiate(viewPrefab, transform);
                bubbleView.name = "NpcSpeechBubble";
            }

            // The code-built fallback uses the current localOffset and font.
            if (bubbleView == null)
                bubbleView = NpcSpeechBubbleView.Create(transform, localOffset, font);

            // Every newly resolved view gets the current content and starts hidden with no
            // animation.
            bubbleView.SetContent(content, font);
            bubbleView.SetVisible(false, true);
        }

        private void OnDrawGizmosSelected()
        {
            // Draws only the trigger radius, not the padded exit radius, as a 64-segment circle.
            Gizmos.color = new Color(1f, 0.78f, 0.3f, 0.8f);
            MovementPlaneUtility.DrawWireCircle(
                transform.position,
                TriggerRadius,
                MovementPlaneUtility.Resolve(this),
                64);
        }
    }
}
