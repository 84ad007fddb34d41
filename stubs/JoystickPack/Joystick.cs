// Stand-in for the Joystick Pack's Joystick: an on-screen stick whose Direction follows the pointer dragged over its background.
using UnityEngine;
using UnityEngine.EventSystems;

public class Joystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [SerializeField] private float handleRange = 1f;
    [SerializeField] private float deadZone;
    [SerializeField] private protected RectTransform background;
    [SerializeField] private RectTransform handle;

    private Vector2 input = Vector2.zero;

    public Vector2 Direction => input;

    private protected virtual void Start()
    {
        if (background == null)
            background = transform as RectTransform;
        if (handle != null)
        {
            Vector2 center = new Vector2(0.5f, 0.5f);
            handle.anchorMin = center;
            handle.anchorMax = center;
            handle.pivot = center;
            handle.anchoredPosition = Vector2.zero;
        }
    }

    public virtual void OnPointerDown(PointerEventData eventData) => OnDrag(eventData);

    /// <summary>Direction is the pointer's offset from the background's centre over its radius, clipped to length 1.</summary>
    public void OnDrag(PointerEventData eventData)
    {
        RectTransform area = background != null ? background : transform as RectTransform;
        if (area == null || eventData == null)
            return;
        // Without a parent Canvas the handle offset is left unscaled; the Joystick Pack's own
        // class logs an error from Start when it finds no Canvas.
        Canvas canvas = GetComponentInParent<Canvas>();
        Vector2[] corners = UnityEngine.UI.GraphicRaycaster.ScreenCorners(area, null);
        Vector2 min = corners[0];
        Vector2 max = corners[2];
        Vector2 position = (min + max) * 0.5f;
        Vector2 radius = (max - min) * 0.5f;
        if (radius.x <= 0f || radius.y <= 0f)
            return;
        Vector2 offset = eventData.position - position;
        // Both axes always count: there are no axis options or snapping as in the pack's class.
        input = new Vector2(offset.x / radius.x, offset.y / radius.y);
        HandleInput(input.magnitude, input.normalized);
        if (handle != null)
            handle.anchoredPosition = new Vector2(input.x * radius.x * handleRange, input.y * radius.y * handleRange) / (canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f);
    }

    private protected virtual void HandleInput(float magnitude, Vector2 normalised)
    {
        if (magnitude > deadZone)
        {
            if (magnitude > 1)
                input = normalised;
        }
        else
        {
            input = Vector2.zero;
        }
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
        input = Vector2.zero;
        if (handle != null)
            handle.anchoredPosition = Vector2.zero;
    }
}
